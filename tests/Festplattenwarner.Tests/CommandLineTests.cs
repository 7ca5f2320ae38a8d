/*
 * Runs the built executable under mono as a separate process from a fresh temporary folder and
 * checks its help text, its exit codes and the files it writes. Each test gets its own copy of the
 * program, because xUnit creates a new instance of the class per test. The program's data then
 * lands in a "data" folder beside that copy, where Data builds paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The random Guid keeps the copies of concurrent or repeated tests apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "festplattenwarner-cli-" + Guid.NewGuid().ToString("N"));

        public CommandLineTests()
        {
            // Only the exe and its config are copied, and the assertions below look for settings,
            // history and backups under this folder rather than the build output.
            var built = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "Festplattenwarner.exe", "Festplattenwarner.exe.config" })
            {
                File.Copy(Path.Combine(built, name), Path.Combine(folder, name));
            }
        }

        private string Data(string name)
        {
            return Path.Combine(folder, "data", name);
        }

        private int Run(string argument, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Festplattenwarner.exe") + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child. A run that takes more than 60 seconds fails the test.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), argument + " did not end");
                return process.ExitCode;
            }
        }

        [Fact]
        public void HelpPrintsTheParameters()
        {
            string output;
            Assert.Equal(0, Run("--help", out output));
            Assert.Contains("--check-once", output);
            Assert.Contains("--remove-autostart", output);
        }

        [Fact]
        public void CheckOnceExitsTwoOnAWarningAndZeroWithout()
        {
            string output;
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            // With MinFreePercent at 100, every drive is below its threshold, including the root
            // "/" under Linux, so --check-once must exit with 2.
            File.WriteAllText(Data("settings.json"), "{\"MinFreeGB\":0,\"MinFreePercent\":100,\"Language\":\"en\"}");
            Assert.Equal(2, Run("--check-once", out output));
            Assert.Contains("Drive      Free GB", output);
            Assert.Contains("/ ", output);
            Assert.Contains("Warnings:", output);
            // Each run appends one history line for "/", so after the second run there are exactly
            // two.
            Assert.Single(File.ReadAllLines(Data("drive-history.jsonl")), l => l.Contains("\"Drive\":\"/\""));
            Assert.Contains(Directory.GetDirectories(Data("backups")), d => d.EndsWith("-cli-check"));

            // With both thresholds at 0, nothing can warn and the exit code is 0.
            File.WriteAllText(Data("settings.json"), "{\"MinFreeGB\":0,\"MinFreePercent\":0,\"Language\":\"en\"}");
            Assert.Equal(0, Run("--check-once", out output));
            Assert.Contains("No warning.", output);
            Assert.Equal(2, File.ReadAllLines(Data("drive-history.jsonl")).Count(l => l.Contains("\"Drive\":\"/\"")));
        }

        [Fact]
        public void InstallAndRemoveAutostartSetTheSettingAndTheRunValue()
        {
            string output;
            Assert.Equal(0, Run("--install-autostart", out output));
            Assert.True(SimpleJson.ReadSettings(File.ReadAllText(Data("settings.json"))).StartWithWindows);
            // The Run value must quote the copied exe's path and pass --autostart.
            Assert.Contains(Path.Combine(folder, "Festplattenwarner.exe") + "\" --autostart", RunValue());

            Assert.Equal(0, Run("--remove-autostart", out output));
            Assert.Contains("Autostart disabled.", output);
            Assert.False(SimpleJson.ReadSettings(File.ReadAllText(Data("settings.json"))).StartWithWindows);
            Assert.Null(RunValue());
        }

        /// <summary>
        /// Returns null when either the Run key or the value is missing, which is how removal is
        /// verified.
        /// </summary>
        private static string RunValue()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                return key == null ? null : key.GetValue("Festplattenwarner") as string;
            }
        }
    }
}
