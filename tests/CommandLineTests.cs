/*
 * End-to-end tests that run the built collector exe in a child Mono process through Collect, which
 * requires exit code 0, then open the single zip left in the target folder. The first test uses
 * the stub logs and server config beside the test binaries and checks entries and summary text.
 * The second copies the exe into a fresh folder tree to check where server logs are found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SC.Tools.CollectServerLog.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void CollectsNewestLogsAndSummaryIntoZip()
        {
            // The exe's folder holds Logs/, the server's config and the console's Logs from stubs/.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string logsDir = Path.Combine(exeDir, "Logs");
            // Server.log gets the newest write time, so it ranks ahead of every OldNN file made
            // below.
            File.SetLastWriteTimeUtc(Path.Combine(logsDir, "Server.log"), DateTime.UtcNow);
            for (int i = 0; i < 20; i++)
            {
                string oldLog = Path.Combine(logsDir, string.Format("Old{0:00}.log", i));
                File.WriteAllText(oldLog, "Error\tan older error\n");
                // Old00 is one hour old and Old19 twenty, giving the order Server.log, Old00 …
                // Old19; the assertions below expect the first 20 of these, Server.log plus Old00
                // to Old18, and not Old19, the 21st.
                File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddHours(-1 - i));
            }
            string target = Collect(exeDir);
            using (ZipArchive zip = ZipFile.OpenRead(Directory.GetFiles(target, "PELMEZA_Diagnosis_Info_*.zip").Single()))
            {
                string[] names = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("ConsoleLogs/Console.log", names);
                Assert.Contains("ServerLogs/Server.log", names);
                Assert.Contains("ServerLogs/Old18.log", names);
                Assert.DoesNotContain("ServerLogs/Old19.log", names);
                Assert.Equal(20, names.Count(n => n.StartsWith("ServerLogs/") && n.EndsWith(".log")));

                string summary;
                using (StreamReader reader = new StreamReader(zip.GetEntry("ServerSystemInfo.txt").Open()))
                    summary = reader.ReadToEnd();
                Assert.Contains("Host name: " + Environment.MachineName, summary);
                Assert.Contains("\tServer address: localhost", summary);
                Assert.Contains("\tClient communication port: 8530", summary);
                Assert.Contains("\tServer administration port: 8531", summary);
                Assert.Contains("Management Server version: 1.0.0.0", summary);
                // The expected last error is the one from Server.log, not the "an older error"
                // line written into every OldNN file.
                Assert.EndsWith("Latest Error: " + Environment.NewLine + "Error\tFailed to load {config}" + Environment.NewLine +
                                "   at SC.Server.Settings.Load()" + Environment.NewLine +
                                "   at SC.Server.Service.Start()" + Environment.NewLine, summary);
            }
            Directory.Delete(target, true);
        }

        [Fact]
        public void CollectsServerLogsFromTheServiceBuildFolderWhenNoLogsFolderIsBesideTheExe()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string exeDir = Directory.CreateDirectory(Path.Combine(root, "CollectServerLog", "bin", "Debug")).FullName;
            // Only the assemblies and the CollectServerLog.exe files are copied, so no Logs folder
            // sits beside the exe in this tree.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "CollectServerLog.exe*")))
                File.Copy(file, Path.Combine(exeDir, Path.GetFileName(file)));
            // The service's Logs folder sits in a sibling build tree under the same root,
            // mirroring the exe's own bin/Debug layout.
            string serviceLogs = Directory.CreateDirectory(Path.Combine(root, "SC.Server.WindowsService", "bin", "Debug", "Logs")).FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Server.log"), Path.Combine(serviceLogs, "Server.log"));

            string target = Collect(exeDir);
            using (ZipArchive zip = ZipFile.OpenRead(Directory.GetFiles(target, "PELMEZA_Diagnosis_Info_*.zip").Single()))
                Assert.Contains("ServerLogs/Server.log", zip.Entries.Select(e => e.FullName));
            Directory.Delete(target, true);
            Directory.Delete(root, true);
        }

        // Runs the command-line start of the exe in exeDir and returns the folder it wrote the zip to.
        private static string Collect(string exeDir)
        {
            string target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(exeDir, "CollectServerLog.exe"), target)) { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono match paths case-insensitively and accept backslashes, and
            // XDG_DATA_HOME points the child's per-user data folder at the test output folder.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_DATA_HOME"] = AppDomain.CurrentDomain.BaseDirectory;
            Process process = Process.Start(start);
            // Waits at most 60 seconds, so a hung child fails the test instead of blocking the
            // run.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
            return target;
        }
    }
}
