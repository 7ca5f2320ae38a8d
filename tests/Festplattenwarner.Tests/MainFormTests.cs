/*
 * Drives the real MainForm on the UI thread, reaching its private fields and methods by reflection
 * and raising its protected event handlers directly. After each step it checks the grid, the tray,
 * the labels and the files the form writes. Each test writes settings.json into a fresh data root
 * before the form is created, waits for the first check, and exits the application afterwards.
 * Some tests also rely on Linux tools through sh, on mounting a loop device, or on the
 * SMART_DISKS_CSV environment variable to feed in disk health rows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// GetField returns null for an unknown name, so renaming a private field makes the tests
        /// fail with a NullReferenceException here.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// An exception inside the invoked method reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object owner, string name, params object[] arguments)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, arguments);
        }

        /// <summary>
        /// Calls a protected On... method, chosen by the exact runtime type of the event args. The
        /// control's handlers then run without real mouse or keyboard input.
        /// </summary>
        private static void Raise(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
        }

        /// <summary>
        /// Searches depth-first through nested containers and returns the first Button with exactly
        /// this text, or null.
        /// </summary>
        private static Button Button(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as Button != null && child.Text == text ? (Button)child : Button(child, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The command is wrapped in double quotes for sh -c, so it must not contain double quotes
        /// itself. A nonzero exit fails with the command as the message.
        /// </summary>
        private static string Sh(string command)
        {
            var info = new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, command);
                return output;
            }
        }

        /// <summary>
        /// Reads settings.json from disk again, so the assertions see what was persisted rather
        /// than the form's in-memory copy.
        /// </summary>
        private static AppSettings Saved()
        {
            return SimpleJson.ReadSettings(File.ReadAllText(RuntimePaths.SettingsJson));
        }

        private static void WaitForCheck(MainForm form)
        {
            // Messages are pumped until a result exists and the checking flag is off, so the form
            // can finish its check on the UI thread.
            TestData.PumpUntil(() => Field<ScanResult>(form, "currentResult") != null && !Field<bool>(form, "checking"));
        }

        private static ToolStripItem Item(ToolStripItemCollection items, string text)
        {
            // Single throws when no item or several items carry the text, so tray texts must be
            // unique.
            return items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        // Starts the main window as Program.Main does, with settings.json written first, and lets its first check finish.
        private static void WithMainForm(AppSettings settings, Action<MainForm> body)
        {
            TestData.OnUiThread(() =>
            {
                TestData.FreshRoot();
                File.WriteAllText(RuntimePaths.SettingsJson, SimpleJson.Settings(settings));
                var form = new MainForm(SettingsStore.Load(new Logger()), new Logger(), false);
                try
                {
                    form.Show();
                    WaitForCheck(form);
                    body(form);
                }
                finally
                {
                    // A test that exits the form itself leaves it disposed, and the cleanup is
                    // then skipped.
                    if (!form.IsDisposed)
                    {
                        Call(form, "ExitApplication");
                        form.Dispose();
                    }
                }
            });
        }

        // Answers the next message box with the given button, as a user would.
        private static void AnswerNextMessageBox(DialogResult answer)
        {
            // A Windows Forms timer ticks on the UI thread, so it still runs while the message
            // box's modal loop pumps. It must be started before the click that opens the box. It
            // relies on the box appearing in Application.OpenForms as a modal form. Setting
            // DialogResult closes the box with that answer.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (box != null)
                {
                    timer.Stop();
                    box.DialogResult = answer;
                }
            };
            timer.Start();
        }

        [Fact]
        public void FirstCheckFillsGridSummaryTrayAndMonthlyReport()
        {
            var disks = Path.Combine(Path.GetTempPath(), "festplattenwarner-disks-" + Guid.NewGuid().ToString("N") + ".csv");
            // The CSV has one unhealthy, degraded HDD, which must produce a SMART/temperature
            // warning. The variable is cleared in finally so later tests see no fake disks.
            File.WriteAllText(disks, "FriendlyName,MediaType,HealthStatus,OperationalStatus,Temperature,TemperatureMax,Wear,PowerOnHours\nOld HDD,HDD,Unhealthy,Degraded,40,60,,40000\n");
            Environment.SetEnvironmentVariable("SMART_DISKS_CSV", disks);
            try
            {
                // MinFreePercent 100 forces the root drive "/" into a warning.
                WithMainForm(new AppSettings { Language = "en", MinFreeGB = 0, MinFreePercent = 100 }, form =>
                {
                    var result = Field<ScanResult>(form, "currentResult");
                    var grid = Field<DataGridView>(form, "grid");
                    var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Drive"].Value == "/");
                    Assert.Equal("Warning", row.Cells["Status"].Value);
                    Assert.Contains(result.Warnings, w => w.StartsWith("SMART/temperature: Old HDD"));
                    // The summary label and the tray tooltip both begin with the total warning
                    // count. The first check also writes this month's report and exactly one
                    // history entry for "/".
                    Assert.StartsWith(result.Warnings.Count + " warning(s).", Field<Label>(form, "summaryLabel").Text);
                    var tray = Field<NotifyIcon>(form, "notifyIcon");
                    Assert.NotNull(tray.Icon);
                    Assert.StartsWith("Festplattenwarner: " + result.Warnings.Count + " warning(s)", tray.Text);
                    Assert.True(File.Exists(Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Monatsbericht-" + DateTime.Now.ToString("yyyy-MM") + ".html")));
                    Assert.Single(HistoryStore.ReadRecent(), e => e.Drive == "/");
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("SMART_DISKS_CSV", null);
            }
        }

        [Fact]
        public void WarningBalloonWaitsForRepeatsAndKeepsQuietHoursAndCooldown()
        {
            // WarningRepeatCount 2 means the first check alone shows no balloon, so lastWarningAt
            // is still MinValue. The next call with the same result shows the balloon, and the
            // call right after leaves the time unchanged within the 60-minute cooldown.
            WithMainForm(new AppSettings { Language = "en", MinFreeGB = 0, MinFreePercent = 100, SmartWarningsEnabled = false, WarningRepeatCount = 2, QuietHoursEnabled = false, AlertCooldownMinutes = 60 }, form =>
            {
                var result = Field<ScanResult>(form, "currentResult");
                Assert.Equal(DateTime.MinValue, Field<DateTime>(form, "lastWarningAt"));
                Call(form, "ShowWarningBalloonIfNeeded", result, false);
                var shownAt = Field<DateTime>(form, "lastWarningAt");
                Assert.NotEqual(DateTime.MinValue, shownAt);
                Call(form, "ShowWarningBalloonIfNeeded", result, false);
                Assert.Equal(shownAt, Field<DateTime>(form, "lastWarningAt"));

                var settings = Field<AppSettings>(form, "settings");
                settings.WarningRepeatCount = 1;
                settings.QuietHoursEnabled = true;
                // The quiet window runs from the start of the current hour for two hours. The
                // modulo wraps past midnight, so at 23:xx it runs from 1380 to 60 minutes, and the
                // current time always falls inside it.
                settings.QuietHoursStartMinutes = DateTime.Now.Hour * 60;
                settings.QuietHoursEndMinutes = (DateTime.Now.Hour * 60 + 120) % (24 * 60);
                var other = TestData.Result(TestData.Record("X:", 100, 1, warning: true));
                // A new warning drive is ignored during quiet hours and logged. Passing true
                // afterwards shows the balloon anyway.
                Call(form, "ShowWarningBalloonIfNeeded", other, false);
                Assert.Equal(shownAt, Field<DateTime>(form, "lastWarningAt"));
                Assert.Contains("warning balloon suppressed by quiet hours", File.ReadAllText(RuntimePaths.LogFile));
                Call(form, "ShowWarningBalloonIfNeeded", other, true);
                Assert.NotEqual(shownAt, Field<DateTime>(form, "lastWarningAt"));
            });
        }

        [Fact]
        public void SettingsPanelSaveAndTrayTogglesKeepTheInterval()
        {
            WithMainForm(new AppSettings { Language = "en", CheckIntervalMinutes = 720, SmartWarningsEnabled = false }, form =>
            {
                var interval = Field<ComboBox>(form, "intervalCombo");
                // Interval labels are German even with English selected. The stored 720 minutes
                // shows as 12 hours, and index 3 stores 360 minutes.
                Assert.Equal("12 Stunden", interval.Text);
                interval.SelectedIndex = 3;
                Field<NumericUpDown>(form, "minGbBox").Value = 42.5m;
                Field<NumericUpDown>(form, "minPercentBox").Value = 7.5m;
                Field<CheckBox>(form, "warningsOnlyBox").Checked = true;
                // Save writes all panel values at once, and the decimal box values come back as
                // doubles.
                Button(form, "Save").PerformClick();
                var saved = Saved();
                Assert.Equal(360, saved.CheckIntervalMinutes);
                Assert.Equal(42.5, saved.MinFreeGB);
                Assert.Equal(7.5, saved.MinFreePercent);
                Assert.True(saved.ShowWarningsOnly);

                var tray = Field<ContextMenuStrip>(form, "trayMenu");
                // Each tray toggle saves at once. The recycle bin toggle asks first: answering No
                // leaves it off and answering Yes turns it on. None of the toggles may reset the
                // interval chosen above.
                Item(tray.Items, "Active").PerformClick();
                Assert.False(Saved().Active);
                Item(tray.Items, "Start with Windows").PerformClick();
                Assert.False(Saved().StartWithWindows);
                AnswerNextMessageBox(DialogResult.No);
                Item(tray.Items, "Empty recycle bin on low space").PerformClick();
                Assert.False(Saved().AutoEmptyRecycleBinOnLowSpace);
                AnswerNextMessageBox(DialogResult.Yes);
                Item(tray.Items, "Empty recycle bin on low space").PerformClick();
                Assert.True(Saved().AutoEmptyRecycleBinOnLowSpace);
                Assert.Equal(360, Saved().CheckIntervalMinutes);
                Assert.Equal("6 Stunden", interval.Text);
            });
        }

        [Fact]
        public void GridForecastSortHistoryPreviewAndCopy()
        {
            WithMainForm(new AppSettings { Language = "en", SmartWarningsEnabled = false }, form =>
            {
                // Six past checks, two days apart, give C: 50, 42, 34, 26, 18 and 10 GB free, a
                // loss of 4 GB per day, while D: stays at 60.
                var start = DateTime.Now.AddDays(-10);
                for (var day = 0; day <= 10; day += 2)
                {
                    var past = TestData.Result(TestData.Record("C:", 100, 50 - day * 4), TestData.Record("D:", 100, 60));
                    past.CheckedAt = start.AddDays(day);
                    HistoryStore.Append(past);
                }
                var result = TestData.Result(TestData.Record("D:", 100, 60), TestData.Record("E:", 100, 60, exclusionKind: "CD/DVD"), TestData.Record("C:", 100, 10));
                // C: has 10 GB left, about 2.5 days at that rate, which the grid shows as 3. The
                // steady D: will not fill, and the excluded E: gets no forecast. Rows keep the
                // result's order of D:, E:, C:.
                Call(form, "UpdateGrid", result);
                var grid = Field<DataGridView>(form, "grid");
                Assert.Equal("full in 3 days (stable)", grid.Rows[2].Cells["Forecast"].Value);
                Assert.Equal("will not fill (stable)", grid.Rows[0].Cells["Forecast"].Value);
                Assert.Equal("not calculated", grid.Rows[1].Cells["Forecast"].Value);

                grid.Sort(grid.Columns["Forecast"], System.ComponentModel.ListSortDirection.Ascending);
                Assert.Equal("C:", grid.Rows[0].Cells["Drive"].Value);
                // Windows Forms asks SortCompare for each pair (Mono sorts by itself): number columns compare as numbers.
                var compare = new DataGridViewSortCompareEventArgs(grid.Columns["Total"], string.Format("{0:N1}", 100.0), string.Format("{0:N1}", 20.0), 0, 1);
                Call(form, "OnGridSortCompare", grid, compare);
                Assert.True(compare.Handled && compare.SortResult > 0);

                // After the sort, row 0 is C:. Clicking it switches the main chart to that drive's
                // history.
                Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(0, 0));
                Assert.True(Field<bool>(Field<ChartPanel>(form, "chart"), "historyMode"));
                Assert.Equal("Drive history: C: Disk C:", Field<Label>(form, "statusLabel").Text);

                // Hovering opens the preview. While pinned, it keeps C: even when another row is
                // hovered; after unpinning, it follows the hovered row.
                Raise(grid, "OnCellMouseEnter", new DataGridViewCellEventArgs(1, 0));
                var preview = Field<DriveHistoryPreviewForm>(form, "historyPreview");
                Assert.True(preview.Visible);
                Field<Button>(preview, "pinButton").PerformClick();
                Assert.True(preview.IsPinned);
                Raise(grid, "OnCellMouseEnter", new DataGridViewCellEventArgs(1, 1));
                Assert.Equal("C:", Field<string>(Field<ChartPanel>(preview, "chart"), "historyDrive"));
                Field<Button>(preview, "pinButton").PerformClick();
                Raise(grid, "OnCellMouseEnter", new DataGridViewCellEventArgs(1, 1));
                Assert.Equal(grid.Rows[1].Cells["Drive"].Value, Field<string>(Field<ChartPanel>(preview, "chart"), "historyDrive"));

                // With the selection cleared, Ctrl+C still puts C:'s row on the clipboard as
                // tab-separated text with its status.
                grid.ClearSelection();
                Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                Assert.Contains("C:\tDisk C:\tNTFS\t100.0\t10.0\t10.0\t0.00\tOK", Clipboard.GetText());
            });
        }

        [Fact]
        public void GridMenuIgnoresSetsThresholdsAndOverridesTheTypeOfALoopMountedDrive()
        {
            // Needs root and Linux tools: a 32 MB ext4 image is loop-mounted under a random /mnt
            // path, and finally unmounts and deletes it.
            var image = Path.GetTempFileName();
            var drive = "/mnt/festplattenwarner-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sh("truncate -s 32M " + image + " && mkfs.ext4 -q -F " + image + " && mkdir -p " + drive + " && mount -o loop " + image + " " + drive);
            try
            {
                WithMainForm(new AppSettings { Language = "en", SmartWarningsEnabled = false }, form =>
                {
                    var grid = Field<DataGridView>(form, "grid");
                    var menu = Field<ContextMenuStrip>(form, "gridMenu");
                    Func<DataGridViewRow> row = () => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Drive"].Value == drive);
                    Action<string> click = text =>
                    {
                        // A right mouse-down on the row selects the drive the menu works on. The
                        // menu is hidden again, the item is searched in the menu and the
                        // type-override submenu, and the recheck that follows each click is
                        // awaited.
                        Raise(grid, "OnCellMouseDown", new DataGridViewCellMouseEventArgs(0, row().Index, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
                        menu.Hide();
                        var item = menu.Items.Cast<ToolStripItem>().Concat(Field<ToolStripMenuItem>(form, "driveTypeOverrideItem").DropDownItems.Cast<ToolStripItem>()).Single(i => i.Text == text);
                        item.PerformClick();
                        WaitForCheck(form);
                    };
                    // The default saved MinFreeGB is 10 (checked below), and a 32 MB drive is far
                    // under that, so it starts as a warning.
                    Assert.Equal("Warning", row().Cells["Status"].Value);

                    click("Ignore drive");
                    Assert.Equal("Ignored", row().Cells["Status"].Value);
                    // The ignored path is saved upper-cased.
                    Assert.Equal(drive.ToUpperInvariant(), Saved().IgnoredDrivesCsv);
                    click("Include drive again");
                    Assert.Equal("Warning", row().Cells["Status"].Value);

                    // The boxes are changed without Save, so the drive gets thresholds of 0|0
                    // while the global MinFreeGB stays 10 and the drive turns OK.
                    Field<NumericUpDown>(form, "minGbBox").Value = 0;
                    Field<NumericUpDown>(form, "minPercentBox").Value = 0;
                    click("Set current thresholds for this drive");
                    Assert.Equal(drive.ToUpperInvariant() + "|0|0", Saved().DriveThresholdsCsv);
                    Assert.Equal(10, Saved().MinFreeGB);
                    Assert.Equal("OK", row().Cells["Status"].Value);
                    click("Clear drive threshold");
                    Assert.Equal("", Saved().DriveThresholdsCsv);
                    click("Set current thresholds for this drive");
                    click("Clear all drive thresholds");
                    Assert.Equal("", Saved().DriveThresholdsCsv);

                    // Marking the drive as RAM excludes it, so it gets no forecast. Auto detect
                    // restores the real "ext" type and empties the override list.
                    click("Mark as RAM");
                    Assert.Equal("RAM", row().Cells["Fs"].Value);
                    Assert.Equal("RAM", row().Cells["Status"].Value);
                    Assert.Equal("not calculated", row().Cells["Forecast"].Value);
                    click("Auto detect");
                    Assert.Equal("ext", row().Cells["Fs"].Value);
                    Assert.Equal("", Saved().DriveTypeOverridesCsv);
                });
            }
            finally
            {
                Sh("umount " + drive + " && rmdir " + drive + " && rm -f " + image);
            }
        }

        [Fact]
        public void ChartAndMiniChartButtonsSwitchTheScale()
        {
            WithMainForm(new AppSettings { Language = "en", SmartWarningsEnabled = false }, form =>
            {
                var chart = Field<ChartPanel>(form, "chart");
                // Refresh paints the chart so the button bounds fields hold their drawn positions
                // before a click is aimed 5 pixels inside them.
                chart.Refresh();
                var storage = Field<System.Drawing.Rectangle>(chart, "storageButtonBounds");
                Raise(chart, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, storage.X + 5, storage.Y + 5, 0));
                Assert.Equal("storage", Saved().ChartScaleMode);

                Button(form, "Mini chart").PerformClick();
                var mini = Field<MiniChartForm>(form, "miniChart");
                Assert.True(mini.Visible);
                Assert.StartsWith("All OK | Recycle bin", Field<Label>(mini, "header").Text);
                var miniChart = Field<ChartPanel>(mini, "chart");
                miniChart.Refresh();
                // The mini chart must sit below its header, otherwise the header would cover its
                // scale buttons.
                Assert.True(miniChart.Top >= Field<Label>(mini, "header").Bottom, "the header hides the chart's buttons");
                var percent = Field<System.Drawing.Rectangle>(miniChart, "percentButtonBounds");
                Raise(miniChart, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, percent.X + 5, percent.Y + 5, 0));
                Assert.Equal("percent", Saved().ChartScaleMode);

                // The first item of the chart's context menu copies the chart as an image.
                chart.ContextMenuStrip.Items[0].PerformClick();
                Assert.True(Clipboard.ContainsImage());
            });
        }

        [Fact]
        public void TrayMenuTogglesLanguageHideShowAndExit()
        {
            WithMainForm(new AppSettings { Language = "en", SmartWarningsEnabled = false, MonthlyReportEnabled = true }, form =>
            {
                var tray = Field<ContextMenuStrip>(form, "trayMenu");
                // Each click flips a saved value. The assertions imply that quiet hours and the
                // monthly report start on, and SMART warnings and critical-only start off.
                Item(tray.Items, "Quiet hours 22-7").PerformClick();
                Assert.False(Saved().QuietHoursEnabled);
                Field<ToolStripMenuItem>(form, "monthlyReportTrayItem").PerformClick();
                Assert.False(Saved().MonthlyReportEnabled);
                Item(tray.Items, "SMART/temperature warnings").PerformClick();
                Assert.True(Saved().SmartWarningsEnabled);
                Item(tray.Items, "Show critical drives only").PerformClick();
                Assert.True(Saved().ShowWarningsOnly);
                Assert.True(Field<CheckBox>(form, "warningsOnlyBox").Checked);

                // Hiding to the tray, and showing again, are both written to the runtime status
                // JSON.
                Button(form, "Tray").PerformClick();
                Assert.False(form.Visible);
                Assert.Contains("\"State\":\"hidden-to-tray\"", File.ReadAllText(RuntimePaths.RuntimeStatusJson));
                Item(tray.Items, "Show window").PerformClick();
                Assert.True(form.Visible);
                Assert.Contains("\"MainVisible\":true", File.ReadAllText(RuntimePaths.RuntimeStatusJson));

                Item(Field<ToolStripMenuItem>(form, "languageTrayItem").DropDownItems, "Deutsch").PerformClick();
                Assert.Equal("de", Saved().Language);
                Assert.Equal("Datei", form.MainMenuStrip.Items[0].Text);
                // The menu is fetched again, since the language switch may have replaced it, and
                // its texts are now German.
                tray = Field<ContextMenuStrip>(form, "trayMenu");
                Assert.Equal("Fenster anzeigen", tray.Items[0].Text);
                Assert.NotNull(Field<ComboBox>(form, "intervalCombo").SelectedItem);
                Assert.NotNull(Button(form, "Jetzt pruefen"));

                // Exit disposes or hides the form and writes the exiting state. WithMainForm then
                // skips its own cleanup if the form is disposed.
                Item(tray.Items, "Beenden").PerformClick();
                Assert.True(form.IsDisposed || !form.Visible);
                Assert.Contains("\"State\":\"exiting\"", File.ReadAllText(RuntimePaths.RuntimeStatusJson));
            });
        }
    }
}
