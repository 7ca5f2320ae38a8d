/*
 * Round-trips the app's stored data through disk: settings JSON, an import from a legacy config,
 * the history JSONL file, the JSON table export and log rotation. Each test first calls
 * TestData.FreshRoot, so every file lands in an empty temp folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class StorageTests
    {
        [Fact]
        public void SavedSettingsComeBackUnchangedUnderAGermanCulture()
        {
            TestData.FreshRoot();
            // Saves the thread culture so that the finally block can restore it for later tests.
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma. Culture-sensitive formatting would store 7.25 as
            // "7,25", and the check on the raw file below catches that.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var settings = new AppSettings
                {
                    MinFreeGB = 12.5,
                    MinFreePercent = 7.25,
                    CheckIntervalMinutes = 360,
                    AlertCooldownMinutes = 90,
                    AutoEmptyRecycleBinOnLowSpace = true,
                    StartWithWindows = false,
                    Active = false,
                    Language = "de",
                    IgnoredDrivesCsv = @"\\NAS\""BACKUP""",
                    ShowWarningsOnly = true,
                    ChartScaleMode = "storage",
                    DriveThresholdsCsv = "E:|5.5|3",
                    DriveTypeOverridesCsv = "F:|RAM",
                    WarningRepeatCount = 4,
                    SmartWarningsEnabled = false,
                    QuietHoursEnabled = false,
                    QuietHoursStartMinutes = 60,
                    QuietHoursEndMinutes = 120,
                    MonthlyReportEnabled = false
                };
                // The reason given to Save comes back as LastBackupReason on the loaded settings.
                SettingsStore.Save(settings, new Logger(), "round-trip");
                var loaded = SettingsStore.Load(new Logger());

                Assert.Equal("round-trip", loaded.LastBackupReason);
                // Compares every public AppSettings property by reflection, so a property that
                // fails to survive save and load makes the test fail.
                foreach (var property in typeof(AppSettings).GetProperties())
                {
                    Assert.Equal(property.GetValue(settings), property.GetValue(loaded));
                }
                Assert.Contains("\"MinFreePercent\":7.25", File.ReadAllText(RuntimePaths.SettingsJson));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LegacyConfigIsImportedWhenNoSettingsJsonExists()
        {
            var root = TestData.FreshRoot();
            // Removes the app's registry key before loading, so it holds nothing for this test.
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SolvoLix\Festplattenwarner", false);
            // The legacy file also carries Drives and a Mail object with a null To, and the import
            // must get past them.
            File.WriteAllText(Path.Combine(root, "legacy-config.json"), "{ \"MinFreeGB\": 25.5, \"MinFreePercent\": 4, \"CheckIntervalMinutes\": 120, \"AlertCooldownMinutes\": 30, \"Drives\": [\"C:\", \"D:\"], \"Mail\": { \"To\": null } }");

            var settings = SettingsStore.Load(new Logger());

            Assert.Equal(25.5, settings.MinFreeGB);
            Assert.Equal(4, settings.MinFreePercent);
            Assert.Equal(120, settings.CheckIntervalMinutes);
            Assert.Equal(30, settings.AlertCooldownMinutes);
            // Loading writes a settings.json, which records the reason "legacy-powershell-import".
            Assert.Equal("legacy-powershell-import", SimpleJson.ReadSettings(File.ReadAllText(RuntimePaths.SettingsJson)).LastBackupReason);
        }

        [Fact]
        public void HistoryComesBackAndUnreadableLinesAreSkipped()
        {
            TestData.FreshRoot();
            // The drive name holds backslashes and quotes to test escaping in the JSONL history.
            var drive = TestData.Record(@"\\SRV\""Q""", 100, 40, warning: true);
            var result = TestData.Result(drive, TestData.Record("D:", 500, 250, exclusionKind: "RAM"));
            HistoryStore.Append(result);
            // Adds one truncated JSON line and one non-JSON line between the two appends.
            File.AppendAllText(RuntimePaths.HistoryJsonl, "{\"CheckedAt\":\"broken\"" + Environment.NewLine + "not json" + Environment.NewLine);
            HistoryStore.Append(result);

            var entries = HistoryStore.ReadRecent();

            // Four entries are the 2 records times 2 appends. The two broken lines are skipped
            // without stopping the read.
            Assert.Equal(4, entries.Count);
            // entries[0] is expected to be the first record of the first append, so entries come
            // back in file order.
            Assert.Equal(drive.Drive, entries[0].Drive);
            Assert.Equal(result.CheckedAt, entries[0].CheckedAt);
            Assert.Equal(drive.FreeBytes, entries[0].FreeBytes);
            Assert.True(entries[0].IsWarning);
            Assert.Equal("RAM", entries[1].ExclusionKind);
        }

        [Fact]
        public void JsonTableExportReadsBack()
        {
            var path = Path.Combine(TestData.FreshRoot(), "table.json");
            var result = TestData.Result(TestData.Record("C:", 100, 5, warning: true), TestData.Record("Z:", 200, 150, exclusionKind: "Mapped"));

            ExportService.SaveTable(result, path);

            var rows = JArray.Parse(File.ReadAllText(path));
            Assert.Equal(2, rows.Count);
            Assert.Equal("C:", (string)rows[0]["Drive"]);
            Assert.Equal(result.Records[0].FreeBytes, (long)rows[0]["FreeBytes"]);
            // A warning record is exported with the German status text "Warnung".
            Assert.Equal("Warnung", (string)rows[0]["Status"]);
            Assert.Equal("Mapped", (string)rows[1]["ExclusionKind"]);
        }

        [Fact]
        public void LogRotatesAtOneMebibyte()
        {
            var root = TestData.FreshRoot();
            // This is 1048576 one-byte ASCII characters, exactly 1 MiB, so the next write has to
            // rotate the log.
            File.WriteAllText(RuntimePaths.LogFile, new string('x', 1048576));
            new Logger().Info("after rotation");

            // Rotation leaves exactly one archived file that matches Festplattenwarner-*.log in
            // the root.
            Assert.Single(Directory.GetFiles(root, "Festplattenwarner-*.log"));
            // After rotation the current log ends with the new entry in its "| INFO | message"
            // form.
            Assert.EndsWith("| INFO | after rotation" + Environment.NewLine, File.ReadAllText(RuntimePaths.LogFile));
        }
    }
}
