/*
 * Checks that a chosen folder holds the supported Steam build of the game and reports the gallery
 * override state, then switches that override on or off. Inspect runs its checks in a fixed order
 * and stops at the first failure, returning an Inspection whose Message and Detail go to the
 * window as they stand. SetEnabled calls Inspect again before writing, so a state shown earlier
 * can't lead to a write for a wrong build or while the game runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SpiteTrainer
{
    // What the window shows of one game folder.
    public class Inspection
    {
        public readonly bool Valid;
        public readonly bool Enabled;
        public readonly bool Running;
        public readonly string Message;
        public readonly string Detail;

        public Inspection(bool valid, bool enabled, bool running,
            string message, string detail)
        {
            Valid = valid;
            Enabled = enabled;
            Running = running;
            Message = message;
            Detail = detail;
        }

        /// <summary>
        /// Returns a result that is invalid, disabled and not running, with the given message and a
        /// fixed retry hint as detail.
        /// </summary>
        public static Inspection Error(string message)
        {
            return new Inspection(false, false, false, message,
                "检查失败，请确认游戏目录后点击“刷新状态”重试。");
        }
    }

    internal static class Backend
    {
        private const string ExecutableName = "SPITE.exe";
        private const string ProcessName = "SPITE";
        private const string SupportedBuild = "24894626";
        private const string SteamManifestName = "appmanifest_4242290.acf";

        public static Inspection Inspect(string directory)
        {
            if (!File.Exists(Path.Combine(directory, ExecutableName)))
                return new Inspection(false, false, false, "未在该目录中找到游戏",
                    "目录中没有 " + ExecutableName + "，请选择 SPITE 的安装目录。");

            // The game folder is steamapps/common/SPITE; Steam's manifest is in steamapps.
            string manifest = Path.Combine(directory, "..", "..", SteamManifestName);
            // A missing manifest yields Match.Empty, whose Success is false, so a missing file and
            // a file without a buildid field both end in the same message. Only the first quoted
            // run of digits after "buildid" is used.
            Match build = File.Exists(manifest)
                ? Regex.Match(File.ReadAllText(manifest), "\"buildid\"\\s+\"(\\d+)\"",
                    RegexOptions.IgnoreCase)
                : Match.Empty;
            if (!build.Success)
                return new Inspection(false, false, false, "无法确认游戏版本",
                    "未找到 Steam 清单 " + SteamManifestName + " 中的版本号。");
            if (build.Groups[1].Value != SupportedBuild)
                return new Inspection(false, false, false, "游戏版本不受支持",
                    "检测到 Steam Build " + build.Groups[1].Value +
                    "，本工具仅支持 Build " + SupportedBuild + "。");

            // Matches any process with that name on the machine, wherever it was started from, so
            // a copy outside the chosen folder also counts as running.
            bool running = Process.GetProcessesByName(ProcessName).Length > 0;
            // The override state is read from the default database path, not from the chosen
            // directory.
            bool enabled = NativeGalleryOverrideReader.Read(
                NativeGalleryOverrideReader.GetDefaultDbPath());
            return new Inspection(true, enabled, running,
                enabled ? "全 CG + Scene 已开启" : "全 CG + Scene 未开启",
                running ? "游戏正在运行，请先关闭游戏再开启或关闭。"
                    : "版本匹配：Steam Build " + SupportedBuild + "。");
        }

        public static void SetEnabled(string directory, bool enabled)
        {
            Inspection state = Inspect(directory);
            if (!state.Valid || state.Running)
                throw new InvalidOperationException(state.Message + Environment.NewLine + state.Detail);
            string dbRoot = NativeGalleryOverrideReader.GetDefaultDbPath();
            // A missing or empty database folder is refused rather than created, so the writer
            // only ever appends to a database that already exists.
            if (!Directory.Exists(dbRoot) || !NativeGalleryOverrideReader.HasDatabaseArtifacts(dbRoot))
                throw new InvalidOperationException("未找到游戏的本地存储数据库，请先启动一次游戏再试。");
            NativeGalleryOverrideWriter.Write(dbRoot, enabled);
        }
    }
}
