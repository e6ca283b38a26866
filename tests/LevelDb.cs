/*
 * Drives a real LevelDB through Python so that tests can build databases and read them back
 * independently of the code under test.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SpiteTrainer.Tests
{
    // Test data is made and checked by a real LevelDB: Debian's python3-plyvel.
    internal static class LevelDb
    {
        /// <summary>
        /// The script comes from stdin ("-") and gets the database path as argv[1]; K is the
        /// override key, available to every snippet.
        /// </summary>
        const string Prelude = @"import os, sys, plyvel
os.makedirs(sys.argv[1], exist_ok=True)
db = plyvel.DB(sys.argv[1], create_if_missing=True)
K = b'_spite-app://localhost\x00\x01gallery_unlock_all_override'
";

        // Runs the Python statements on the database at dbPath; returns what they print.
        public static string Run(string dbPath, string code)
        {
            var info = new ProcessStartInfo("/usr/bin/python3", "- \"" + dbPath + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var python = Process.Start(info))
            {
                // db.close() is appended so the database is flushed and unlocked before the next
                // open.
                python.StandardInput.Write(Prelude + code + "\ndb.close()\n");
                python.StandardInput.Close();
                string output = python.StandardOutput.ReadToEnd();
                string error = python.StandardError.ReadToEnd();
                python.WaitForExit();
                // A failing script surfaces as an exception that carries its stderr.
                if (python.ExitCode != 0) throw new InvalidOperationException(error);
                return output.Trim();
            }
        }

        public static string TempDir()
        {
            // A GUID keeps every test's directory apart.
            string path = Path.Combine(Path.GetTempPath(), "spite-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
