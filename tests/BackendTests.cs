/*
 * Runs Backend against a copy of the test game folder in a fresh temp directory, with the database
 * path redirected into that copy. The tests check its refusals, and they check that what it writes
 * is read back both by the reader and by a real LevelDB. The constructor runs before each test, so
 * every test starts from an unmodified copy. Tests that reopen the database with Python mimic the
 * game's next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SpiteTrainer.Tests
{
    // One class, so its tests never run beside each other: they point
    // XDG_CONFIG_HOME (Mono's ApplicationData) at their own copy of the stand-in.
    public class BackendTests
    {
        readonly string root = LevelDb.TempDir();
        readonly string game, dbPath;

        public BackendTests()
        {
            // The copied tree holds the game under steamapps/common/SPITE, so Inspect's two-level
            // step up finds the copied manifest in root/steamapps.
            CopyTree(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"), root);
            game = Path.Combine(root, "steamapps", "common", "SPITE");
            // This is set before dbPath is read, so dbPath lands in this test's copy.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            dbPath = NativeGalleryOverrideReader.GetDefaultDbPath();
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        [Fact]
        public void Inspect_StandIn_IsMatchingVersionWithOverrideOff()
        {
            Inspection s = Backend.Inspect(game);
            Assert.True(s.Valid);
            Assert.False(s.Enabled);
            Assert.False(s.Running);
        }

        [Fact]
        public void Inspect_NoExecutableOrOtherBuild_IsNotValid()
        {
            string acf = Path.Combine(root, "steamapps", "appmanifest_4242290.acf");
            // Changing only the build id keeps the manifest readable, so Inspect fails at the
            // version check and reports the number it found.
            File.WriteAllText(acf, File.ReadAllText(acf).Replace("24894626", "23000001"));
            Inspection other = Backend.Inspect(game);
            Assert.False(other.Valid);
            Assert.Contains("23000001", other.Detail);

            // The executable check runs first, so the missing-game message wins here even though
            // the build is also wrong.
            File.Delete(Path.Combine(game, "SPITE.exe"));
            Inspection missing = Backend.Inspect(game);
            Assert.False(missing.Valid);
            Assert.Contains("未在该目录中找到游戏", missing.Message);
        }

        [Fact]
        public void Inspect_GameRunning_SaysSo()
        {
            string fake = Path.Combine(root, "SPITE");
            // A copy of sleep named SPITE gets that process name; it lives outside the game
            // folder, which the running check ignores.
            File.Copy("/bin/sleep", fake);
            using (Process process = Process.Start(fake, "30"))
            {
                // Killing in finally ends the 30-second process even when an assertion fails.
                try
                {
                    Inspection s = Backend.Inspect(game);
                    Assert.True(s.Running);
                    Assert.Contains("请先关闭游戏", s.Detail);
                }
                finally { process.Kill(); }
            }
        }

        [Fact]
        public void SetEnabled_EnableThenDisable_ReadFollows()
        {
            Backend.SetEnabled(game, true);
            Assert.True(NativeGalleryOverrideReader.Read(dbPath));
            // Disabling appends a deletion, so Read must honour the later record over the earlier
            // put.
            Backend.SetEnabled(game, false);
            Assert.False(NativeGalleryOverrideReader.Read(dbPath));
        }

        [Fact]
        public void SetEnabled_AfterGameReopened_LevelDbSeesNewestWrite()
        {
            Backend.SetEnabled(game, true);
            // Opening and closing with no code moves the log into a table. The next write must
            // then carry a sequence above the table's entries, which comes from the manifest's
            // last sequence.
            LevelDb.Run(dbPath, "");  // as the game's next start: the log becomes a table
            Backend.SetEnabled(game, false);
            Assert.False(NativeGalleryOverrideReader.Read(dbPath));
            // None means the key is absent, so the appended deletion shadows the put now held in
            // the table.
            Assert.Equal("None", LevelDb.Run(dbPath, "print(db.get(K))"));
            Backend.SetEnabled(game, true);
            Assert.Equal("b'\\x01true'", LevelDb.Run(dbPath, "print(db.get(K))"));
        }

        [Theory]
        [InlineData(3)]   // the block's tail is padded with zeros
        [InlineData(30)]  // the record is split into FIRST and LAST pieces
        public void SetEnabled_LogEndNearBlockBoundary_LevelDbSeesIt(int gap)
        {
            // Opening the stand-in moves its log into a table and starts an empty log;
            // one record of 7 + 23 + n bytes then ends it gap bytes before 32 KiB.
            LevelDb.Run(dbPath, "db.put(b'filler', b'x' * " + (32768 - gap - 30) + ")");
            // The 23 is the 12-byte batch header, one tag byte, one key-length byte, the six-byte
            // key and a three-byte value length. With gap 3 there is no room for a 7-byte header,
            // so the writer pads; with gap 30 the header leaves 23 payload bytes before the split.
            Assert.Contains(Directory.GetFiles(dbPath, "*.log"),
                log => new FileInfo(log).Length == 32768 - gap);
            Backend.SetEnabled(game, true);
            Assert.True(NativeGalleryOverrideReader.Read(dbPath));
            Assert.Equal("b'\\x01true'", LevelDb.Run(dbPath, "print(db.get(K))"));
        }

        [Fact]
        public void SetEnabled_NoGameOrNoDatabase_Refuses()
        {
            // root holds no SPITE.exe, so Inspect fails. After the database is deleted, the game
            // check passes and the missing database stops the write.
            Assert.Throws<InvalidOperationException>(() => Backend.SetEnabled(root, true));
            Directory.Delete(dbPath, true);
            Assert.Throws<InvalidOperationException>(() => Backend.SetEnabled(game, true));
        }
    }
}
