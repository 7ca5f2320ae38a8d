/*
 * Runs a desktop free-space monitor: the main window, the tray icon and the scan cycle. The
 * constructor builds the window, tray menu and controls from the shared settings object, then
 * starts a one-minute heartbeat that calls RunCheckAsync once nextCheckAt has passed. Each
 * successful scan runs on a worker thread, then is stored in currentResult, appended to history
 * and pushed into the grid, chart, summary, tray icon and warning balloon. Every setting change
 * edits the same settings instance, saves it through SettingsStore and refreshes the views it
 * affects. A language change or settings import disposes every control and rebuilds the UI.
 * Closing the window only hides it to the tray unless ExitApplication has set allowExit first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class MainForm : Form
    {
        private readonly Logger logger;
        private readonly DiskScanner scanner;
        /// <summary>
        /// When true, OnShown hides the window to the tray right after it first appears, and the
        /// first scan still runs.
        /// </summary>
        private readonly bool startMinimized;
        private readonly ToolTip tips = new ToolTip();
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        private readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
        /// <summary>
        /// A WinForms timer, so Tick and every async continuation it starts run on the UI thread
        /// and touch the controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer();
        /// <summary>
        /// Shared mutable state read by almost every method; ImportSettings replaces the whole
        /// reference, so no copy of it should be cached elsewhere.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Null until the first scan succeeds; export, copy and redraw paths check it before they
        /// use it.
        /// </summary>
        private ScanResult currentResult;
        private DataGridView grid;
        private ChartPanel chart;
        private Panel chartScroll;
        private Label statusLabel;
        private Label summaryLabel;
        private ComboBox intervalCombo;
        private NumericUpDown minGbBox;
        private NumericUpDown minPercentBox;
        private CheckBox autoEmptyBox;
        private CheckBox autostartBox;
        private CheckBox activeBox;
        private CheckBox warningsOnlyBox;
        private ToolStripMenuItem activeTrayItem;
        private ToolStripMenuItem autostartTrayItem;
        private ToolStripMenuItem autoEmptyTrayItem;
        private ToolStripMenuItem quietHoursTrayItem;
        private ToolStripMenuItem monthlyReportTrayItem;
        private ToolStripMenuItem smartWarningsTrayItem;
        private ToolStripMenuItem warningsOnlyTrayItem;
        private ToolStripMenuItem languageTrayItem;
        private ContextMenuStrip gridMenu;
        private ToolStripMenuItem ignoreDriveItem;
        private ToolStripMenuItem clearIgnoredDrivesItem;
        private ToolStripMenuItem setDriveThresholdItem;
        private ToolStripMenuItem clearDriveThresholdItem;
        private ToolStripMenuItem clearDriveThresholdsItem;
        private ToolStripMenuItem driveTypeOverrideItem;
        private MiniChartForm miniChart;
        private DriveHistoryPreviewForm historyPreview;
        /// <summary>
        /// The row that was right-clicked last; the grid context menu actions act on this record,
        /// not on the current selection.
        /// </summary>
        private PartitionRecord gridMenuRecord;
        /// <summary>
        /// Number of scans in a row that produced exactly the same warning text, compared against
        /// WarningRepeatCount before a balloon is shown.
        /// </summary>
        private int consecutiveWarningCount;
        /// <summary>
        /// Re-entry guard for RunCheckAsync, so a heartbeat tick, a menu click and a button click
        /// cannot start overlapping scans.
        /// </summary>
        private bool checking;
        /// <summary>
        /// OnFormClosing cancels the close and hides to the tray unless this flag is set, which
        /// only ExitApplication does.
        /// </summary>
        private bool allowExit;
        /// <summary>
        /// BuildTray runs again on every language rebuild, but notifyIcon lives for the whole form,
        /// so its click handlers must be attached only once.
        /// </summary>
        private bool trayEventsAttached;
        /// <summary>
        /// Time after which the heartbeat starts an automatic scan; the constructor sets it to
        /// "now", so the first active heartbeat scans at once.
        /// </summary>
        private DateTime nextCheckAt = DateTime.MinValue;
        /// <summary>
        /// Time and key of the last balloon actually shown, used for the cooldown on repeated
        /// identical warnings.
        /// </summary>
        private DateTime lastWarningAt = DateTime.MinValue;
        private string lastWarningKey = "";
        /// <summary>
        /// The joined warning text of the previous scan, used to detect that the same warnings
        /// appear again in the next scan.
        /// </summary>
        private string consecutiveWarningKey = "";

        /// <summary>
        /// Order matters: BuildUi creates the controls that ApplySettingsToControls fills, and
        /// BuildTray creates the menu items that UpdateTrayIcon ticks through RefreshTrayChecks.
        /// </summary>
        public MainForm(AppSettings settings, Logger logger, bool startMinimized)
        {
            this.settings = settings;
            this.logger = logger;
            this.scanner = new DiskScanner(logger);
            this.startMinimized = startMinimized;
            BuildUi();
            BuildTray();
            ApplySettingsToControls();
            UpdateTrayIcon();
            // A zero delay makes the next check due immediately and also writes the first status
            // line, because statusLabel already exists at this point.
            ScheduleNextCheck(TimeSpan.Zero);
            heartbeat.Interval = 60_000;
            // The timer fires every 60 seconds, so automatic scans start up to one minute after
            // they are due; the async handler runs on the UI thread.
            heartbeat.Tick += async delegate { await HeartbeatAsync(); };
            heartbeat.Start();
        }

        /// <summary>
        /// Async void override, because WinForms calls it as an event; the first scan starts as
        /// soon as the window is shown.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startMinimized)
            {
                // Deferred with BeginInvoke so the hide runs after Show has finished; hiding
                // inside OnShown itself would be undone by the ongoing show.
                BeginInvoke((Action)delegate { HideToTray(false); });
            }
            // Non-manual, so no scan runs here when monitoring is paused.
            await RunCheckAsync(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The close button or Alt+F4 hides the form to the tray instead of ending the program;
            // Cancel keeps the form and its timer alive.
            if (!allowExit)
            {
                e.Cancel = true;
                HideToTray(false);
                return;
            }

            // The tray icon is hidden and disposed explicitly so it does not stay behind in the
            // notification area after the process ends.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            miniChart?.Dispose();
            miniChart = null;
            historyPreview?.Dispose();
            historyPreview = null;
            heartbeat.Stop();
            // Records in the runtime status that the program is shutting down and no longer
            // running.
            SettingsStore.WriteRuntimeStatus(false, false, "exiting");
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Builds the whole window and is called again by RebuildUiForLanguage after all old
        /// controls are disposed, so every text comes from Tr with the current language.
        /// </summary>
        private void BuildUi()
        {
            Text = "Festplattenwarner 2026.06.02.12";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(980, 680);
            Size = new Size(1120, 760);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem(Tr("File"));
            fileMenu.DropDownItems.Add(Tr("OpenDataFolder"), null, delegate { OpenFolder(RuntimePaths.Root); });
            fileMenu.DropDownItems.Add(Tr("ShowLog"), null, delegate { OpenLog(); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(Tr("ExportSettings"), null, delegate { ExportSettings(); });
            fileMenu.DropDownItems.Add(Tr("ImportSettings"), null, delegate { ImportSettings(); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(Tr("Exit"), null, delegate { ExitApplication(); });
            ToolStripMenuItem exportMenu = new ToolStripMenuItem(Tr("Export"));
            exportMenu.DropDownItems.Add(Tr("ExportTable"), null, delegate { ExportTable(); });
            exportMenu.DropDownItems.Add(Tr("ExportForecastTable"), null, delegate { ExportForecastTable(); });
            exportMenu.DropDownItems.Add(Tr("CopyTable"), null, delegate { CopyTable(); });
            exportMenu.DropDownItems.Add(Tr("ExportHistory"), null, delegate { ExportHistory(); });
            exportMenu.DropDownItems.Add(Tr("ExportChart"), null, delegate { ExportChart(); });
            exportMenu.DropDownItems.Add(Tr("CopyChart"), null, delegate { CopyChart(); });
            ToolStripMenuItem helpMenu = new ToolStripMenuItem(Tr("Help"));
            helpMenu.DropDownItems.Add(Tr("SmartReport"), null, delegate { CreateSmartReport(); });
            helpMenu.DropDownItems.Add(Tr("MonthlyReport"), null, delegate { CreateMonthlyReport(true); });
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            helpMenu.DropDownItems.Add(Tr("Help"), null, delegate { using (HelpForm form = new HelpForm(settings.Language)) { form.ShowDialog(this); } });
            helpMenu.DropDownItems.Add(Tr("UpdateCheck"), null, delegate { CheckForUpdates(); });
            helpMenu.DropDownItems.Add(Tr("ReportIssue"), null, delegate { CreateErrorReport(); });
            helpMenu.DropDownItems.Add(Tr("About"), null, delegate { using (AboutForm form = new AboutForm(settings.Language)) { form.ShowDialog(this); } });
            menu.Items.Add(fileMenu);
            menu.Items.Add(exportMenu);
            menu.Items.Add(helpMenu);
            MainMenuStrip = menu;
            // The menu is added first and root is brought to the front below, so docking lays out
            // the menu at the top and root fills the rest of the space.
            Controls.Add(menu);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 8, 14, 14)
            };
            // Three rows: a fixed 72 px header, a content area that takes all remaining height,
            // and a fixed 48 px button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(root);
            root.BringToFront();

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 247, 250) };
            root.Controls.Add(header, 0, 0);
            Label title = new Label
            {
                Text = "Festplattenwarner",
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 43, 53),
                Location = new Point(0, 8),
                Size = new Size(320, 34)
            };
            header.Controls.Add(title);
            summaryLabel = new Label
            {
                Text = Tr("NoCheckYet"),
                ForeColor = Color.FromArgb(82, 93, 106),
                Location = new Point(2, 43),
                Size = new Size(850, 24)
            };
            header.Controls.Add(summaryLabel);

            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            // The grid and chart column shares the leftover width, while the settings panel keeps
            // a fixed width of 300 px.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            root.Controls.Add(content, 0, 1);

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(0, 0, 12, 0)
            };
            // Grid and chart split the left column about one third to two thirds.
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 36));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 64));
            content.Controls.Add(left, 0, 0);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ScrollBars = ScrollBars.Both,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 28
            };
            grid.RowTemplate.Height = 22;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            // Column names such as "Drive", "Free" or "Forecast" are the keys used by the sort,
            // tooltip, export and click code below, so renaming one here breaks those lookups.
            grid.Columns.Add("Drive", Tr("Partition"));
            grid.Columns.Add("Label", "Name");
            grid.Columns.Add("Fs", Tr("Type"));
            grid.Columns.Add("Total", Tr("TotalGb"));
            grid.Columns.Add("Free", Tr("FreeGb"));
            grid.Columns.Add("FreePct", Tr("FreePct"));
            grid.Columns.Add("Recycle", Tr("RecycleGb"));
            grid.Columns.Add("RecycleItems", Tr("Objects"));
            grid.Columns.Add("Status", Tr("Status"));
            grid.Columns.Add("Forecast", Tr("Forecast"));
            grid.Columns["Drive"].MinimumWidth = 72;
            grid.Columns["Label"].MinimumWidth = 140;
            grid.Columns["Forecast"].MinimumWidth = 118;
            grid.Columns["Drive"].DefaultCellStyle.ForeColor = Color.FromArgb(28, 100, 144);
            grid.Columns["Label"].DefaultCellStyle.ForeColor = Color.FromArgb(28, 100, 144);
            // Numeric columns are right-aligned; OnGridSortCompare uses the same five names for
            // numeric sorting.
            foreach (string each in new[] { "Total", "Free", "FreePct", "Recycle", "RecycleItems" })
            {
                grid.Columns[each].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                grid.Columns[each].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            ApplyGridHeaderTips();
            // Ctrl+C goes to CopyTable rather than the grid's built-in copy, so the clipboard gets
            // the export text format for the selected partitions.
            grid.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.C) { CopyTable(); e.Handled = true; } };
            grid.CellClick += OnGridCellClick;
            grid.CellDoubleClick += OnGridCellDoubleClick;
            grid.CellMouseEnter += OnGridCellMouseEnter;
            grid.CellMouseDown += OnGridCellMouseDown;
            // Needed because the cells hold formatted strings; without this handler, sorting would
            // compare "9,5" and "10,0" as text.
            grid.SortCompare += OnGridSortCompare;
            // Resets the hand cursor that OnGridCellMouseEnter sets over the Drive and Label
            // cells.
            grid.MouseLeave += delegate { grid.Cursor = Cursors.Default; };
            BuildGridMenu();
            left.Controls.Add(grid, 0, 0);

            chartScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 12, 0, 0)
            };
            // The chart sits inside a scrolling panel; UpdateChartBoxSize makes it at least 900 px
            // wide and tall enough for one bar row per partition, so the panel scrolls when it is
            // smaller.
            chart = new ChartPanel
            {
                Location = new Point(0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(760, 360)
            };
            // The main chart and the mini chart report scale mode changes to the same handler,
            // which stores the choice in settings.
            chart.ScaleModeChanged += OnChartScaleModeChanged;
            chartScroll.Resize += delegate { UpdateChartBoxSize(); };
            ContextMenuStrip chartMenu = new ContextMenuStrip();
            chartMenu.Items.Add(Tr("CopyChart"), null, delegate { CopyChart(); });
            chartMenu.Items.Add(Tr("ExportChart"), null, delegate { ExportChart(); });
            chart.ContextMenuStrip = chartMenu;
            chartScroll.Controls.Add(chart);
            left.Controls.Add(chartScroll, 0, 1);

            Panel right = BuildSettingsPanel();
            content.Controls.Add(right, 1, 0);

            Panel bottom = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 247, 250) };
            root.Controls.Add(bottom, 0, 2);
            statusLabel = new Label
            {
                Text = Tr("Ready"),
                Dock = DockStyle.Left,
                Width = 430,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(82, 93, 106)
            };
            bottom.Controls.Add(statusLabel);
            // Each button is docked to the right, so the four buttons stack along the right edge
            // of the bottom bar in their order of addition.
            Button exitButton = BuildButton(Tr("Exit"), Tr("Exit"), delegate { ExitApplication(); });
            exitButton.Dock = DockStyle.Right;
            bottom.Controls.Add(exitButton);
            Button trayButton = BuildButton(Tr("TrayArea"), Tr("TrayArea"), delegate { HideToTray(true); });
            trayButton.Dock = DockStyle.Right;
            bottom.Controls.Add(trayButton);
            Button saveButton = BuildButton(Tr("Save"), Tr("Save"), delegate { SaveSettingsFromControls("manual-save"); });
            saveButton.Dock = DockStyle.Right;
            bottom.Controls.Add(saveButton);
            // The button handler awaits a manual check, which runs even while monitoring is
            // paused.
            Button runButton = BuildButton(Tr("CheckNow"), Tr("CheckNow"), async delegate { await RunCheckAsync(true); });
            runButton.Dock = DockStyle.Right;
            bottom.Controls.Add(runButton);
        }

        /// <summary>
        /// Translation shortcut; it reads settings.Language every time, so text built before a
        /// language change stays in the old language until the UI is rebuilt.
        /// </summary>
        private string Tr(string key)
        {
            return I18n.T(settings, key);
        }

        /// <summary>
        /// Lays out the fixed-width settings column by moving a y cursor down: 78 px per
        /// label-plus-input block and 34 px per checkbox.
        /// </summary>
        private Panel BuildSettingsPanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(16)
            };

            Label title = new Label
            {
                Text = Tr("Settings"),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 43, 53),
                Location = new Point(16, 16),
                Size = new Size(250, 28)
            };
            panel.Controls.Add(title);

            int y = 58;
            AddLabel(panel, Tr("Interval"), y);
            intervalCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, y + 24),
                Size = new Size(250, 28)
            };
            // The IntervalOption objects themselves are stored as combo items, so the selected
            // item carries its minute value and the combo displays ToString.
            foreach (IntervalOption option in IntervalOptions())
            {
                intervalCombo.Items.Add(option);
            }
            panel.Controls.Add(intervalCombo);
            tips.SetToolTip(intervalCombo, "Pruefabstand von 1 Stunde bis 1 Monat");
            y += 78;

            AddLabel(panel, Tr("WarnGb"), y);
            // Values are held as decimal with one decimal place; ApplySettingsToControls and
            // SaveSettingsFromControls convert between decimal and the double settings.
            minGbBox = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 1,
                Minimum = 0,
                Maximum = 100000,
                Location = new Point(16, y + 24),
                Size = new Size(250, 28)
            };
            panel.Controls.Add(minGbBox);
            tips.SetToolTip(minGbBox, "Startwert 10 GB");
            y += 78;

            AddLabel(panel, Tr("WarnPct"), y);
            minPercentBox = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.5M,
                Minimum = 0,
                Maximum = 100,
                Location = new Point(16, y + 24),
                Size = new Size(250, 28)
            };
            panel.Controls.Add(minPercentBox);
            tips.SetToolTip(minPercentBox, "Startwert 2 Prozent");
            y += 78;

            activeBox = AddCheck(panel, Tr("Active"), y, Tr("Active"));
            y += 34;
            autostartBox = AddCheck(panel, Tr("StartWithWindows"), y, Tr("StartWithWindows"));
            y += 34;
            autoEmptyBox = AddCheck(panel, Tr("AutoEmpty"), y, Tr("AutoEmpty"));
            y += 34;
            warningsOnlyBox = AddCheck(panel, Tr("ShowWarningsOnly"), y, Tr("TipShowWarningsOnly"));
            y += 50;

            Button folderButton = BuildButton(Tr("DataFolder"), Tr("DataFolder"), delegate { OpenFolder(RuntimePaths.Root); });
            folderButton.Location = new Point(16, y);
            folderButton.Size = new Size(118, 32);
            panel.Controls.Add(folderButton);
            Button miniButton = BuildButton(Tr("MiniChart"), Tr("MiniChart"), delegate { ShowMiniChart(); });
            miniButton.Location = new Point(148, y);
            miniButton.Size = new Size(118, 32);
            panel.Controls.Add(miniButton);
            y += 46;
            // The info text is chosen by language here directly instead of through Tr.
            Label info = new Label
            {
                Text = settings.Language == "de" ? "Einstellungen werden als JSON im E:-Datenordner gesichert und in die Registry gespiegelt. Verlauf, Backups und taegliche Aenderungen bleiben im Arbeitsordner." : "Settings are saved as JSON in the E: data folder and mirrored to the registry. History, backups and daily changes stay in the workspace.",
                Location = new Point(16, y),
                Size = new Size(250, 88),
                ForeColor = Color.FromArgb(82, 93, 106)
            };
            panel.Controls.Add(info);
            return panel;
        }

        /// <summary>
        /// Column header tooltips in the current language; UpdateGrid sets separate per-cell
        /// tooltips with the actual values.
        /// </summary>
        private void ApplyGridHeaderTips()
        {
            grid.Columns["Drive"].ToolTipText = Tr("TipDrive");
            grid.Columns["Label"].ToolTipText = Tr("TipName");
            grid.Columns["Fs"].ToolTipText = Tr("TipType");
            grid.Columns["Total"].ToolTipText = Tr("TipTotal");
            grid.Columns["Free"].ToolTipText = Tr("TipFree");
            grid.Columns["FreePct"].ToolTipText = Tr("TipFreePct");
            grid.Columns["Recycle"].ToolTipText = Tr("TipRecycle");
            grid.Columns["RecycleItems"].ToolTipText = Tr("TipRecycleItems");
            grid.Columns["Status"].ToolTipText = Tr("TipStatus");
            grid.Columns["Forecast"].ToolTipText = Tr("TipForecast");
        }

        /// <summary>
        /// The context menu items are kept in fields so OnGridCellMouseDown can retitle, enable and
        /// tick them for the row that was right-clicked.
        /// </summary>
        private void BuildGridMenu()
        {
            gridMenu = new ContextMenuStrip();
            ignoreDriveItem = new ToolStripMenuItem(Tr("IgnoreDrive"), null, async delegate { await ToggleIgnoredDriveAsync(); });
            clearIgnoredDrivesItem = new ToolStripMenuItem(Tr("ClearIgnoredDrives"), null, async delegate { await ClearIgnoredDrivesAsync(); });
            setDriveThresholdItem = new ToolStripMenuItem(Tr("SetDriveThreshold"), null, async delegate { await SetDriveThresholdAsync(); });
            clearDriveThresholdItem = new ToolStripMenuItem(Tr("ClearDriveThreshold"), null, async delegate { await ClearDriveThresholdAsync(); });
            clearDriveThresholdsItem = new ToolStripMenuItem(Tr("ClearDriveThresholds"), null, async delegate { await ClearDriveThresholdsAsync(); });
            driveTypeOverrideItem = new ToolStripMenuItem(Tr("DriveTypeOverride"));
            // The empty kind is the "automatic" entry: SetDriveTypeOverrideAsync treats it as
            // removing the drive's override.
            AddDriveTypeOverrideItem(Tr("DriveTypeAuto"), "");
            AddDriveTypeOverrideItem(Tr("DriveTypeLocal"), "Local");
            AddDriveTypeOverrideItem(Tr("DriveTypeMapped"), "Mapped");
            AddDriveTypeOverrideItem(Tr("DriveTypeCdDvd"), "CD/DVD");
            AddDriveTypeOverrideItem(Tr("DriveTypeRam"), "RAM");
            AddDriveTypeOverrideItem(Tr("DriveTypeDiskette"), "Diskette");
            AddDriveTypeOverrideItem(Tr("DriveTypeTape"), "Tape");
            gridMenu.Items.Add(ignoreDriveItem);
            gridMenu.Items.Add(clearIgnoredDrivesItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(setDriveThresholdItem);
            gridMenu.Items.Add(clearDriveThresholdItem);
            gridMenu.Items.Add(clearDriveThresholdsItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(driveTypeOverrideItem);
        }

        /// <summary>
        /// kind is captured by the click handler and also stored in Tag, so OnGridCellMouseDown can
        /// tick the entry that matches the drive's current override.
        /// </summary>
        private void AddDriveTypeOverrideItem(string label, string kind)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label, null, async delegate { await SetDriveTypeOverrideAsync(kind); });
            item.Tag = kind;
            driveTypeOverrideItem.DropDownItems.Add(item);
        }

        /// <summary>
        /// Rebuilds the tray menu from scratch; it also runs after a language change, which is why
        /// the items are cleared first.
        /// </summary>
        private void BuildTray()
        {
            trayMenu.Items.Clear();
            // CheckOnClick is off because the tick marks come from settings through
            // RefreshTrayChecks, not from the menu's own toggle.
            activeTrayItem = new ToolStripMenuItem(Tr("Active"), null, delegate { ToggleActive(); }) { CheckOnClick = false };
            autostartTrayItem = new ToolStripMenuItem(Tr("StartWithWindows"), null, delegate { ToggleAutostart(); }) { CheckOnClick = false };
            autoEmptyTrayItem = new ToolStripMenuItem(Tr("AutoEmpty"), null, delegate { ToggleAutoEmpty(); }) { CheckOnClick = false };
            quietHoursTrayItem = new ToolStripMenuItem(Tr("QuietHours"), null, delegate { ToggleQuietHours(); }) { CheckOnClick = false };
            monthlyReportTrayItem = new ToolStripMenuItem(Tr("MonthlyReport"), null, delegate { ToggleMonthlyReport(); }) { CheckOnClick = false };
            smartWarningsTrayItem = new ToolStripMenuItem(Tr("SmartWarnings"), null, delegate { ToggleSmartWarnings(); }) { CheckOnClick = false };
            warningsOnlyTrayItem = new ToolStripMenuItem(Tr("ShowWarningsOnly"), null, delegate { ToggleWarningsOnly(); }) { CheckOnClick = false };
            languageTrayItem = new ToolStripMenuItem(Tr("Language"));
            // The language entries are ticked once here; RefreshTrayChecks later matches them by
            // their translated text.
            languageTrayItem.DropDownItems.Add(new ToolStripMenuItem(Tr("German"), null, delegate { SetLanguage("de"); }) { Checked = settings.Language == "de" });
            languageTrayItem.DropDownItems.Add(new ToolStripMenuItem(Tr("English"), null, delegate { SetLanguage("en"); }) { Checked = settings.Language == "en" });

            trayMenu.Items.Add(Tr("ShowWindow"), null, delegate { ShowMainWindow(); });
            trayMenu.Items.Add(Tr("ShowMiniChart"), null, delegate { ShowMiniChart(); });
            trayMenu.Items.Add(Tr("CheckNow"), null, async delegate { await RunCheckAsync(true); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(activeTrayItem);
            trayMenu.Items.Add(autostartTrayItem);
            trayMenu.Items.Add(autoEmptyTrayItem);
            trayMenu.Items.Add(quietHoursTrayItem);
            trayMenu.Items.Add(monthlyReportTrayItem);
            trayMenu.Items.Add(smartWarningsTrayItem);
            trayMenu.Items.Add(warningsOnlyTrayItem);
            trayMenu.Items.Add(Tr("ClearIgnoredDrives"), null, async delegate { await ClearIgnoredDrivesAsync(); });
            trayMenu.Items.Add(Tr("ClearDriveThresholds"), null, async delegate { await ClearDriveThresholdsAsync(); });
            trayMenu.Items.Add(languageTrayItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(Tr("ShowLog"), null, delegate { OpenLog(); });
            trayMenu.Items.Add(Tr("SmartReport"), null, delegate { CreateSmartReport(); });
            trayMenu.Items.Add(Tr("MonthlyReport"), null, delegate { CreateMonthlyReport(true); });
            trayMenu.Items.Add(Tr("OpenDataFolder"), null, delegate { OpenFolder(RuntimePaths.Root); });
            trayMenu.Items.Add(Tr("ExportSettings"), null, delegate { ExportSettings(); });
            trayMenu.Items.Add(Tr("ImportSettings"), null, delegate { ImportSettings(); });
            trayMenu.Items.Add(Tr("UpdateCheck"), null, delegate { CheckForUpdates(); });
            trayMenu.Items.Add(Tr("ReportIssue"), null, delegate { CreateErrorReport(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(Tr("Help"), null, delegate { using (HelpForm form = new HelpForm(settings.Language)) { form.ShowDialog(this); } });
            trayMenu.Items.Add(Tr("About"), null, delegate { using (AboutForm form = new AboutForm(settings.Language)) { form.ShowDialog(this); } });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(Tr("Exit"), null, delegate { ExitApplication(); });

            notifyIcon.ContextMenuStrip = trayMenu;
            notifyIcon.Text = "Festplattenwarner";
            notifyIcon.Visible = true;
            // notifyIcon is a field that outlives rebuilds, so without this flag each language
            // change would add one more double-click and left-click handler.
            if (!trayEventsAttached)
            {
                trayEventsAttached = true;
                notifyIcon.DoubleClick += delegate { ShowMainWindow(); };
                // A left click opens the mini chart and a double click opens the main window, so a
                // double click also fires the left-click handler first.
                notifyIcon.MouseClick += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowMiniChart();
                    }
                };
            }
            RefreshTrayChecks();
        }

        /// <summary>
        /// Reuses one mini chart window and creates a new one only after the old one was closed or
        /// disposed.
        /// </summary>
        private void ShowMiniChart()
        {
            if (miniChart == null || miniChart.IsDisposed)
            {
                miniChart = new MiniChartForm();
                MiniChartForm form = miniChart;
                form.ScaleModeChanged += OnChartScaleModeChanged;
                // The handler compares against its own form, so when an older instance closes it
                // does not clear the field that already points to a newer one.
                form.FormClosed += delegate
                {
                    if (miniChart == form)
                    {
                        miniChart = null;
                    }
                };
            }
            miniChart.ShowNearTray(currentResult, settings);
        }

        /// <summary>
        /// Any value other than "storage" is stored as "percent", so an unknown mode from a chart
        /// falls back to the percent scale.
        /// </summary>
        private void OnChartScaleModeChanged(string mode)
        {
            settings.ChartScaleMode = mode == "storage" ? "storage" : "percent";
            SettingsStore.Save(settings, logger, "chart-scale-mode");
            if (currentResult != null)
            {
                // Only redraws when there is a scan result; otherwise the new mode is only saved
                // and takes effect on the next scan.
                chart.SetData(currentResult, settings);
                UpdateChartBoxSize();
            }
        }

        /// <summary>
        /// Sizes the chart inside its scroll panel: height is the larger of the visible height and
        /// 118 px plus 24 px per partition row, width is at least 900 px.
        /// </summary>
        private void UpdateChartBoxSize()
        {
            if (chartScroll == null || chart == null)
            {
                return;
            }
            // Eight rows are assumed before the first scan. Example: 10 partitions need 118 + 10 ×
            // 24 = 358 px, so in a panel 304 px tall the chart becomes 358 px high and the panel
            // scrolls.
            int rows = currentResult == null ? 8 : currentResult.Records.Count;
            int chartHeight = Math.Max(chartScroll.ClientSize.Height - 4, 118 + rows * 24);
            int chartWidth = Math.Max(chartScroll.ClientSize.Width - 4, 900);
            chart.Size = new Size(Math.Max(300, chartWidth), Math.Max(220, chartHeight));
        }

        /// <summary>
        /// A single click on a Drive or Label cell shows that drive's history in the main chart;
        /// clicks on other columns do nothing.
        /// </summary>
        private void OnGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            PartitionRecord record;
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out record))
            {
                ShowDriveHistory(record);
            }
        }

        /// <summary>
        /// A double click on the same cells opens the drive root in the shell.
        /// </summary>
        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            PartitionRecord record;
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out record))
            {
                OpenDriveInExplorer(record);
            }
        }

        /// <summary>
        /// Hovering over Drive or Label shows the hand cursor and the floating history preview.
        /// </summary>
        private void OnGridCellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            PartitionRecord record;
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out record))
            {
                grid.Cursor = Cursors.Hand;
                ShowHistoryPreview(record);
            }
        }

        /// <summary>
        /// Only right clicks on data rows reach the menu; header clicks have row index -1 and rows
        /// without a PartitionRecord tag are skipped.
        /// </summary>
        private void OnGridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            PartitionRecord record;
            if (e.Button != MouseButtons.Right || !TryGetRowRecord(e.RowIndex, out record))
            {
                return;
            }

            // The clicked row becomes the only selection so that what the user sees matches
            // gridMenuRecord, the target of every menu action.
            grid.ClearSelection();
            grid.Rows[e.RowIndex].Selected = true;
            gridMenuRecord = record;
            // The same menu entry either ignores or includes the drive, depending on the record's
            // state from the last scan.
            ignoreDriveItem.Text = record.IsIgnored ? Tr("IncludeDrive") : Tr("IgnoreDrive");
            clearIgnoredDrivesItem.Enabled = settings.ParseIgnoredDrives().Count > 0;
            // "Clear threshold" is only enabled when this drive has its own threshold rather than
            // the global one.
            clearDriveThresholdItem.Enabled = settings.GetThreshold(record.Drive).IsCustom;
            clearDriveThresholdsItem.Enabled = settings.ParseDriveThresholds().Count > 0;
            string currentKind = settings.GetDriveTypeOverride(record.Drive);
            foreach (ToolStripMenuItem item in driveTypeOverrideItem.DropDownItems.OfType<ToolStripMenuItem>())
            {
                string kind = item.Tag as string ?? "";
                item.Checked = kind.Equals(currentKind, StringComparison.OrdinalIgnoreCase);
            }
            // Shown by hand at the cursor because the grid has no ContextMenuStrip assigned.
            gridMenu.Show(grid, grid.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// The numeric columns contain text produced with the current culture's N formats, so they
        /// are parsed back with CurrentCulture. For example, "1.234,5" in German parses to 1234.5.
        /// </summary>
        private void OnGridSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            double first;
            double second;
            // If either value fails to parse, the handler falls through and the grid uses its
            // default text comparison for that pair.
            if (new[] { "Total", "Free", "FreePct", "Recycle", "RecycleItems" }.Contains(e.Column.Name)
                && double.TryParse(Convert.ToString(e.CellValue1), NumberStyles.Number, CultureInfo.CurrentCulture, out first)
                && double.TryParse(Convert.ToString(e.CellValue2), NumberStyles.Number, CultureInfo.CurrentCulture, out second))
            {
                e.SortResult = first.CompareTo(second);
                e.Handled = true;
                return;
            }
            // Other text columns keep the default comparison; only Forecast gets special handling
            // below.
            if (e.Column.Name != "Forecast")
            {
                return;
            }

            // Forecast is sorted by the day count that UpdateGrid stores in the cell's Tag, not by
            // its text, so 13 days comes before 2 years and "not full" (infinity) goes last.
            double left = ForecastSortValue(e.RowIndex1);
            double right = ForecastSortValue(e.RowIndex2);
            e.SortResult = left.CompareTo(right);
            e.Handled = true;
        }

        /// <summary>
        /// Returns the stored forecast days for a row; missing rows and non-double tags count as
        /// infinity, so they sort after every real forecast.
        /// </summary>
        private double ForecastSortValue(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            {
                return double.PositiveInfinity;
            }
            object raw = grid.Rows[rowIndex].Cells["Forecast"].Tag;
            return raw is double ? (double)raw : double.PositiveInfinity;
        }

        /// <summary>
        /// True only for data rows in the Drive or Label column, which are the cells that act like
        /// links.
        /// </summary>
        private bool TryGetInteractiveDriveRecord(int rowIndex, int columnIndex, out PartitionRecord record)
        {
            record = null;
            if (!TryGetRowRecord(rowIndex, out record) || columnIndex < 0)
            {
                return false;
            }
            string columnName = grid.Columns[columnIndex].Name;
            return columnName == "Drive" || columnName == "Label";
        }

        /// <summary>
        /// The PartitionRecord is read from the row Tag that UpdateGrid sets; rows without one
        /// return false.
        /// </summary>
        private bool TryGetRowRecord(int rowIndex, out PartitionRecord record)
        {
            record = null;
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            {
                return false;
            }

            record = grid.Rows[rowIndex].Tag as PartitionRecord;
            return record != null;
        }

        /// <summary>
        /// Switches the main chart from the current scan to the history of one drive; the chart
        /// stays in that view until a later SetData call.
        /// </summary>
        private void ShowDriveHistory(PartitionRecord record)
        {
            // Reads with the same limit of 10000 that UpdateGrid uses for forecasts.
            List<HistoryEntry> history = HistoryStore.ReadRecent(10000);
            chart.SetHistory(record, history, settings);
            statusLabel.Text = I18n.T(settings, "DriveHistoryTitle") + ": " + DriveDisplayName(record);
        }

        /// <summary>
        /// A pinned preview is left unchanged, so hovering over other rows cannot replace what the
        /// user pinned.
        /// </summary>
        private void ShowHistoryPreview(PartitionRecord record)
        {
            if (historyPreview != null && !historyPreview.IsDisposed && historyPreview.IsPinned)
            {
                return;
            }

            if (historyPreview == null || historyPreview.IsDisposed)
            {
                historyPreview = new DriveHistoryPreviewForm();
                DriveHistoryPreviewForm form = historyPreview;
                // Compares against its own instance so that an older preview closing does not
                // clear a newer one.
                form.FormClosed += delegate
                {
                    if (historyPreview == form)
                    {
                        historyPreview = null;
                    }
                };
            }

            // History is read again on every hover, so the preview reflects the latest appended
            // scan.
            List<HistoryEntry> history = HistoryStore.ReadRecent(10000);
            historyPreview.ShowNear(Cursor.Position, record, history, settings);
        }

        /// <summary>
        /// Only unpinned previews are hidden; HideToTray calls this so no floating preview stays on
        /// screen without the main window.
        /// </summary>
        private void HideHistoryPreview()
        {
            if (historyPreview != null && !historyPreview.IsDisposed && !historyPreview.IsPinned)
            {
                historyPreview.Hide();
            }
        }

        private void OpenDriveInExplorer(PartitionRecord record)
        {
            // Adds a trailing separator so a drive like "C:" becomes "C:\"; without it, some paths
            // point to the current directory on that drive instead of its root.
            string root = record.Drive.EndsWith("\\", StringComparison.Ordinal) ? record.Drive : record.Drive + Path.DirectorySeparatorChar;
            try
            {
                // A drive that is gone or not ready shows its path in an information box instead
                // of starting the shell.
                if (!Directory.Exists(root))
                {
                    MessageBox.Show(root, "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // UseShellExecute lets the shell open the folder in the default file manager.
                Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                logger.Error("open drive failed", ex);
                MessageBox.Show(root, "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Flips the ignored state that the record had at its last scan, saves, then rescans so the
        /// grid, chart and warnings reflect the change.
        /// </summary>
        private async Task ToggleIgnoredDriveAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }
            settings.SetDriveIgnored(gridMenuRecord.Drive, !gridMenuRecord.IsIgnored);
            SettingsStore.Save(settings, logger, "toggle-ignore-drive");
            // Passed as manual so the refresh also happens while monitoring is paused.
            await RunCheckAsync(true);
        }

        private async Task ClearIgnoredDrivesAsync()
        {
            // Nothing to clear, so nothing is saved and no rescan starts; the tray entry reaches
            // this method without a selected row.
            if (settings.ParseIgnoredDrives().Count == 0)
            {
                return;
            }
            settings.IgnoredDrivesCsv = "";
            SettingsStore.Save(settings, logger, "clear-ignored-drives");
            await RunCheckAsync(true);
        }

        private async Task SetDriveThresholdAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            // Uses the values currently shown in the global boxes as this drive's own limits, even
            // if they have not been saved as global settings.
            settings.SetDriveThreshold(gridMenuRecord.Drive, (double)minGbBox.Value, (double)minPercentBox.Value);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "set-drive-threshold");
            await RunCheckAsync(true);
        }

        private async Task ClearDriveThresholdAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }
            settings.ClearDriveThreshold(gridMenuRecord.Drive);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "clear-drive-threshold");
            await RunCheckAsync(true);
        }

        private async Task ClearDriveThresholdsAsync()
        {
            if (settings.ParseDriveThresholds().Count == 0)
            {
                return;
            }
            settings.DriveThresholdsCsv = "";
            settings.Normalize();
            SettingsStore.Save(settings, logger, "clear-drive-thresholds");
            await RunCheckAsync(true);
        }

        private async Task SetDriveTypeOverrideAsync(string kind)
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            // An empty or blank kind (the "automatic" entry) removes the override instead of
            // storing an empty one.
            if (string.IsNullOrWhiteSpace(kind))
            {
                settings.ClearDriveTypeOverride(gridMenuRecord.Drive);
            }
            else
            {
                settings.SetDriveTypeOverride(gridMenuRecord.Drive, kind);
            }
            settings.Normalize();
            SettingsStore.Save(settings, logger, "drive-type-override");
            await RunCheckAsync(true);
        }

        /// <summary>
        /// Runs every minute: publishes the runtime status, refreshes the next-check line and
        /// starts an automatic scan when one is due.
        /// </summary>
        private async Task HeartbeatAsync()
        {
            SettingsStore.WriteRuntimeStatus(true, Visible, settings.Active ? "active" : "paused");
            UpdateStatusText();
            // While paused, nothing runs automatically and nextCheckAt is left as it is, so
            // resuming may trigger a scan on the next tick.
            if (settings.Active && DateTime.Now >= nextCheckAt)
            {
                await RunCheckAsync(false);
            }
        }

        /// <summary>
        /// Runs one scan and updates everything that depends on it. manual bypasses the paused
        /// check here and the repeat, quiet-hours and cooldown rules in ShowWarningBalloonIfNeeded.
        /// </summary>
        private async Task RunCheckAsync(bool manual)
        {
            // The flag is checked and set before the first await, on the UI thread, so a second
            // caller returns here while a scan is still running.
            if (checking)
            {
                return;
            }
            if (!settings.Active && !manual)
            {
                return;
            }

            checking = true;
            statusLabel.Text = Tr("RunningCheck");
            try
            {
                // The disk scan runs on a thread-pool thread; only its result comes back, and all
                // the UI updates below happen after the await on the UI thread.
                ScanResult result = await Task.Run(delegate { return scanner.Scan(settings); });
                // Health warnings are added to the scan's own warning list, so they count in the
                // summary, tray tooltip and balloon key like space warnings.
                if (settings.SmartWarningsEnabled)
                {
                    List<string> health = await Task.Run(delegate { return SmartReportService.CheckHealthWarnings(logger, settings.Language); });
                    foreach (string warning in health)
                    {
                        result.Warnings.Add(warning);
                    }
                }
                currentResult = result;
                // Appended before UpdateGrid, whose forecasts read the history and so already
                // include this scan as the newest sample.
                HistoryStore.Append(result);
                SettingsStore.BackupNow("scan", logger);
                UpdateGrid(result);
                chart.SetData(result, settings);
                UpdateChartBoxSize();
                UpdateSummary(result);
                // Called with false after every scan, so the monthly report file is written again
                // each time without opening it.
                CreateMonthlyReport(false);
                UpdateTrayIcon();
                ShowWarningBalloonIfNeeded(result, manual);
                // The next automatic check is scheduled only after a successful scan; after a
                // failure nextCheckAt stays in the past and the heartbeat retries about one minute
                // later.
                ScheduleNextCheck(settings.CheckInterval);
            }
            catch (Exception ex)
            {
                logger.Error("scan failed", ex);
                // A failed scan leaves currentResult and the views from the previous scan
                // untouched and only reports the error in a balloon.
                notifyIcon.ShowBalloonTip(6000, "Festplattenwarner", Tr("CheckFailed"), ToolTipIcon.Error);
            }
            finally
            {
                checking = false;
                // Replaces the "running" text with the next-check line whether the scan succeeded
                // or not.
                UpdateStatusText();
            }
        }

        /// <summary>
        /// Rebuilds all rows from a scan result; it is called after scans, setting saves, the
        /// warnings-only toggle and UI rebuilds, so the filter and thresholds always come from the
        /// current settings.
        /// </summary>
        private void UpdateGrid(ScanResult result)
        {
            grid.Rows.Clear();
            List<HistoryEntry> history = HistoryStore.ReadRecent(10000);
            // With the warnings-only setting, rows without a warning are hidden; an empty result
            // then leaves the grid empty.
            IEnumerable<PartitionRecord> rows = settings.ShowWarningsOnly ? result.Records.Where(delegate(PartitionRecord r) { return r.IsWarning; }).ToList() : result.Records;
            foreach (PartitionRecord record in rows)
            {
                ForecastInfo forecast = BuildForecast(record, history);
                DriveThreshold threshold = settings.GetThreshold(record.Drive);
                int rowIndex = grid.Rows.Add(
                    record.Drive,
                    record.DisplayLabel,
                    record.FileSystem,
                    string.Format("{0:N1}", record.TotalGB),
                    string.Format("{0:N1}", record.FreeGB),
                    string.Format("{0:N1}", record.FreePercent),
                    string.Format("{0:N2}", record.RecycleBinGB),
                    record.RecycleBinItems.ToString("N0"),
                    StatusText(record),
                    forecast.Text);
                DataGridViewRow row = grid.Rows[rowIndex];
                // The record goes into the row Tag and the forecast days into the Forecast cell
                // Tag; click handling, sorting, copying and forecast export read these tags back.
                row.Tag = record;
                row.Cells["Forecast"].Tag = forecast.SortDays;
                // Color priority is excluded over warning over normal, so an ignored drive that is
                // low on space still shows grey.
                if (record.IsExcludedFromCalculations)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(240, 242, 244);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(126, 134, 143);
                }
                else if (record.IsWarning)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 238, 234);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(120, 30, 26);
                }
                else
                {
                    row.DefaultCellStyle.BackColor = Color.White;
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
                }

                string driveTip = I18n.T(settings, "DriveHistoryTitle") + " | " + I18n.T(settings, "OpenDriveInExplorer");
                row.Cells["Drive"].ToolTipText = driveTip;
                row.Cells["Label"].ToolTipText = driveTip;
                row.Cells["Fs"].ToolTipText = string.IsNullOrWhiteSpace(record.Message) ? Tr("TipType") : record.Message;
                row.Cells["Total"].ToolTipText = string.Format("{0} {1:N1} TB.", Tr("TipTotal"), record.TotalTB);
                row.Cells["Free"].ToolTipText = string.Format("{0} {1:N1} TB.", Tr("TipFree"), record.FreeTB);
                row.Cells["FreePct"].ToolTipText = string.Format("{0} {1:N1}%.", Tr("TipFreePct"), record.FreePercent);
                row.Cells["Recycle"].ToolTipText = string.Format("{0} {1:N2} GB.", Tr("TipRecycle"), record.RecycleBinGB);
                row.Cells["RecycleItems"].ToolTipText = string.Format("{0} {1:N0}.", Tr("TipRecycleItems"), record.RecycleBinItems);
                // Only drives with their own limits get the extra threshold text in the Status
                // tooltip.
                string thresholdText = threshold.IsCustom ? string.Format(" {0}: {1:N1} GB / {2:N1}%.", Tr("DriveThresholdSet"), threshold.MinFreeGB, threshold.MinFreePercent) : "";
                row.Cells["Status"].ToolTipText = (string.IsNullOrWhiteSpace(record.Message) ? Tr("TipStatus") : record.Message) + thresholdText;
                row.Cells["Forecast"].ToolTipText = forecast.Tooltip;
                // Cell styles override the row style, so the blue link color is restored on Drive
                // and Label for active rows, while excluded rows keep the grey text from their row
                // style.
                if (!record.IsExcludedFromCalculations)
                {
                    row.Cells["Drive"].Style.ForeColor = Color.FromArgb(28, 100, 144);
                    row.Cells["Label"].Style.ForeColor = Color.FromArgb(28, 100, 144);
                }
            }
        }

        /// <summary>
        /// Predicts when a drive will be full by fitting a straight line of free bytes against days
        /// since its first usable history sample. Excluded drives and drives with too little data
        /// get infinity as sort value.
        /// </summary>
        private ForecastInfo BuildForecast(PartitionRecord record, List<HistoryEntry> history)
        {
            if (record.IsExcludedFromCalculations)
            {
                // The note explains why there is no forecast: ignored first, then mapped network
                // drive, otherwise another special drive.
                string note = record.IsIgnored ? Tr("IgnoredDriveNote") : (record.IsMappedNetwork ? Tr("MappedDriveNote") : Tr("SpecialDriveNote"));
                return new ForecastInfo(Tr("ForecastExcluded"), note, double.PositiveInfinity);
            }

            // Only earlier scans of the same drive letter in which the drive was counted and had a
            // known size are used, ordered oldest first.
            List<HistoryEntry> samples = history
                .Where(delegate(HistoryEntry e) { return e.Drive.Equals(record.Drive, StringComparison.OrdinalIgnoreCase); })
                .Where(delegate(HistoryEntry e) { return string.IsNullOrWhiteSpace(e.ExclusionKind) && !e.IsIgnored && e.TotalBytes > 0; })
                .OrderBy(delegate(HistoryEntry e) { return e.CheckedAt; })
                .ToList();
            if (samples.Count < 2)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }

            DateTime first = samples[0].CheckedAt;
            // X is days since the oldest sample, so the first point is at 0 and the slope comes
            // out in bytes per day.
            var points = samples
                .Select(e => new { X = (e.CheckedAt - first).TotalDays, Y = (double)e.FreeBytes })
                .Where(p => p.X >= 0)
                .ToList();
            double span = points.Last().X - points.First().X;
            // Samples less than 0.01 days (about 14 minutes) apart give no usable trend and are
            // reported as no data.
            if (points.Count < 2 || span < 0.01)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }

            double avgX = points.Average(p => p.X);
            double avgY = points.Average(p => p.Y);
            double denominator = points.Sum(p => Math.Pow(p.X - avgX, 2));
            if (denominator <= 0)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }
            // Least squares slope: the sum of (x − mean x)(y − mean y) divided by the sum of (x −
            // mean x)².
            double slopeBytesPerDay = points.Sum(p => (p.X - avgX) * (p.Y - avgY)) / denominator;
            var fitted = points.Select(p => avgY + slopeBytesPerDay * (p.X - avgX)).ToList();
            double ssTotal = points.Sum(p => Math.Pow(p.Y - avgY, 2));
            double ssResidual = points.Zip(fitted, (p, y) => Math.Pow(p.Y - y, 2)).Sum();
            // R² measures how well the line fits. If free space never changed, ssTotal is 0 and
            // the fit counts as perfect (1.0); otherwise the value is clamped to 0..1.
            double determination = ssTotal <= 0 ? 1.0 : Compat.Clamp(1.0 - ssResidual / ssTotal, 0.0, 1.0);
            // R² of 0.75 or more is stable, 0.35 to below 0.75 is noisy, and anything lower is
            // weak.
            string quality = determination >= 0.75 ? Tr("ForecastStable") : (determination >= 0.35 ? Tr("ForecastNoisy") : Tr("ForecastWeak"));
            // The newest sample is the starting point of the prediction; negative free bytes are
            // treated as 0.
            long freeNow = Math.Max(0, samples.Last().FreeBytes);
            double minimumMeaningfulSlopeBytesPerDay = 64.0 * 1024.0 * 1024.0;
            // A drive whose free space does not drop faster than 64 MiB (67,108,864 bytes) per
            // day, or that is gaining space, is reported as not filling up.
            if (slopeBytesPerDay >= -minimumMeaningfulSlopeBytesPerDay)
            {
                return new ForecastInfo(Tr("ForecastNotFull") + " (" + quality + ")", Tr("TipForecast"), double.PositiveInfinity);
            }

            // Example: 50 GiB free and a slope of −1 GiB per day gives 50 days, formatted by
            // FormatForecastDays with the quality word added.
            double days = freeNow / (-slopeBytesPerDay);
            if (double.IsNaN(days) || double.IsInfinity(days) || days < 0)
            {
                return new ForecastInfo(Tr("ForecastNotFull") + " (" + quality + ")", Tr("TipForecast"), double.PositiveInfinity);
            }
            string text = FormatForecastDays(days) + " (" + quality + ")";
            // The tooltip states the sample count, quality and R², in German or English by the
            // language setting.
            string tooltip = settings.Language == "de" ? string.Format("Lineare Regression ueber {0} Werte. Prognosequalitaet: {1}, R2={2:N2}. Aktueller Trend: {3}.", samples.Count, quality, determination, text) : string.Format("Linear regression over {0} samples. Forecast quality: {1}, R2={2:N2}. Current trend: {3}.", samples.Count, quality, determination, text);
            return new ForecastInfo(
                text,
                tooltip,
                days);
        }

        /// <summary>
        /// Under one day shows "today". Below 365 days the count is rounded up, so 12.2 days shows
        /// 13; from 365 on it shows years rounded up, so 400 days shows 2 years.
        /// </summary>
        private string FormatForecastDays(double days)
        {
            if (days < 1)
            {
                return Tr("ForecastToday");
            }
            if (days < 365)
            {
                return string.Format("{0} {1:N0} {2}", Tr("ForecastFullIn"), Math.Ceiling(days), Tr("ForecastDays"));
            }
            return string.Format("{0} {1:N0} {2}", Tr("ForecastFullIn"), Math.Ceiling(days / 365.0), Tr("ForecastYears"));
        }

        /// <summary>
        /// Checked in a fixed order: mapped network, then other special exclusions shown with their
        /// exclusion kind, then ignored, then OK or warning.
        /// </summary>
        private string StatusText(PartitionRecord record)
        {
            if (record.IsMappedNetwork)
            {
                return Tr("MappedStatus");
            }
            if (record.IsSpecialExcluded)
            {
                return record.ExclusionKind;
            }
            if (record.IsIgnored)
            {
                return Tr("IgnoredStatus");
            }
            if (!record.IsWarning)
            {
                return "OK";
            }
            return Tr("WarningStatus");
        }

        /// <summary>
        /// Writes the header line: a green "all OK" line with the number of counted partitions, or
        /// a red line with the warning count, recycle bin total, last check time and notes on
        /// excluded drives.
        /// </summary>
        private void UpdateSummary(ScanResult result)
        {
            // Bytes are divided by 1024 three times, so the "GB" shown is binary: 2,147,483,648
            // bytes shows as 2.00.
            double recycleGb = result.TotalRecycleBinBytes / 1024.0 / 1024.0 / 1024.0;
            if (result.Warnings.Count == 0)
            {
                int count = result.Records.Count(delegate(PartitionRecord r) { return !r.IsExcludedFromCalculations; });
                summaryLabel.Text = string.Format("{0}. {1} {2}(en), {3} {4:N2} GB, {5} {6:HH:mm:ss}.{7}", Tr("EverythingOk"), count, Tr("Partition"), Tr("TotalRecycleBin"), recycleGb, Tr("LastCheck"), result.CheckedAt, ExcludedNotes(result));
                summaryLabel.ForeColor = Color.FromArgb(45, 125, 92);
            }
            else
            {
                string emptied = result.RecycleBinWasEmptied ? (settings.Language == "de" ? " Papierkorb wurde geleert." : " Recycle bin was emptied.") : "";
                summaryLabel.Text = string.Format("{0} {1}. {2} {3:N2} GB.{4} {5} {6:HH:mm:ss}.{7}", result.Warnings.Count, Tr("Warnings"), Tr("TotalRecycleBin"), recycleGb, emptied, Tr("LastCheck"), result.CheckedAt, ExcludedNotes(result));
                summaryLabel.ForeColor = Color.FromArgb(166, 68, 50);
            }
        }

        /// <summary>
        /// Adds one note per kind of excluded drive present in the result; the result starts with a
        /// space so it can be appended straight after a sentence.
        /// </summary>
        private string ExcludedNotes(ScanResult result)
        {
            List<string> notes = new List<string>();
            if (result.Records.Any(delegate(PartitionRecord r) { return r.IsMappedNetwork; }))
            {
                notes.Add(Tr("MappedDriveNote"));
            }
            // Mapped drives are excluded here so they are not counted twice under the
            // special-drive note.
            if (result.Records.Any(delegate(PartitionRecord r) { return r.IsSpecialExcluded && !r.IsMappedNetwork; }))
            {
                notes.Add(Tr("SpecialDriveNote"));
            }
            if (result.Records.Any(delegate(PartitionRecord r) { return r.IsIgnored; }))
            {
                notes.Add(Tr("IgnoredDriveNote"));
            }
            return notes.Count == 0 ? "" : " " + string.Join(" ", notes);
        }

        /// <summary>
        /// Decides whether the current warnings deserve a tray balloon. A scan without warnings
        /// resets the repeat counter, so only an unbroken series of identical warnings counts
        /// toward the threshold.
        /// </summary>
        private void ShowWarningBalloonIfNeeded(ScanResult result, bool manual)
        {
            if (result.Warnings.Count == 0)
            {
                consecutiveWarningKey = "";
                consecutiveWarningCount = 0;
                return;
            }

            // The key is the full warning text joined with "|", so any change in a single warning
            // starts a new series.
            string key = string.Join("|", result.Warnings);
            if (key.Equals(consecutiveWarningKey, StringComparison.Ordinal))
            {
                consecutiveWarningCount++;
            }
            else
            {
                consecutiveWarningKey = key;
                consecutiveWarningCount = 1;
            }

            // Automatic scans wait until the same warnings have appeared WarningRepeatCount times
            // in a row. Example: with a value of 3, the first two scans stay silent and the third
            // shows the balloon.
            if (!manual && consecutiveWarningCount < settings.WarningRepeatCount)
            {
                return;
            }
            if (!manual && settings.IsQuietTime(DateTime.Now))
            {
                logger.Info("warning balloon suppressed by quiet hours");
                return;
            }

            TimeSpan cooldown = TimeSpan.FromMinutes(settings.AlertCooldownMinutes);
            // The cooldown only blocks an identical key; a different set of warnings is shown
            // right away even within the cooldown.
            if (!manual && key == lastWarningKey && DateTime.Now - lastWarningAt < cooldown)
            {
                return;
            }
            // The cooldown is only restarted by a balloon that was really shown, not by a
            // suppressed one.
            lastWarningKey = key;
            lastWarningAt = DateTime.Now;

            // At most five warnings are listed, followed by a line giving the number of the rest.
            string text = string.Join(Environment.NewLine, result.Warnings.Take(5));
            if (result.Warnings.Count > 5)
            {
                text += Environment.NewLine + string.Format("... plus {0} weitere", result.Warnings.Count - 5);
            }
            if (result.RecycleBinWasEmptied)
            {
                text += Environment.NewLine + (settings.Language == "de" ? "Papierkorb wurde bei Platzmangel geleert." : "Recycle bin was emptied because of low space.");
            }
            notifyIcon.ShowBalloonTip(9000, "Festplattenwarner", text, ToolTipIcon.Warning);
        }

        /// <summary>
        /// Creates the health report, shows its path and opens it in the default program; any
        /// failure is logged and shown with the exception message.
        /// </summary>
        private void CreateSmartReport()
        {
            try
            {
                string path = SmartReportService.CreateReport(logger);
                MessageBox.Show(path, Tr("SmartReport"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenFile(path);
            }
            catch (Exception ex)
            {
                logger.Error("smart report failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartReport"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the report for the current month; when showMessage is set it also shows the
        /// expected file path and opens the file if it exists.
        /// </summary>
        private void CreateMonthlyReport(bool showMessage)
        {
            MonthlyReportService.WriteCurrentMonth(settings, logger);
            if (showMessage)
            {
                string path = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-Monatsbericht-{0:yyyy-MM}.html", DateTime.Now));
                MessageBox.Show(path, Tr("MonthlyReport"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (File.Exists(path))
                {
                    OpenFile(path);
                }
            }
        }

        /// <summary>
        /// Redraws the tray icon from the latest result and the active flag, then updates the
        /// tooltip and menu ticks.
        /// </summary>
        private void UpdateTrayIcon()
        {
            // The new icon is assigned before the old one is disposed, so the tray never holds a
            // disposed icon, and each redraw frees the previous icon's handle.
            Icon old = notifyIcon.Icon;
            notifyIcon.Icon = TrayIconFactory.Create(currentResult, settings.Active);
            if (old != null)
            {
                old.Dispose();
            }

            int warnings = currentResult == null ? 0 : currentResult.Warnings.Count;
            // The tooltip reports the highest used percentage among counted drives; with no result
            // or only excluded drives it shows 0.
            List<PartitionRecord> records = currentResult == null ? new List<PartitionRecord>() : currentResult.Records.Where(delegate(PartitionRecord r) { return !r.IsExcludedFromCalculations; }).ToList();
            double maxPercent = records.Count == 0 ? 0 : records.Max(delegate(PartitionRecord r) { return r.UsedPercent; });
            notifyIcon.Text = warnings > 0
                ? string.Format("Festplattenwarner: {0} {1}, {2} {3:N1}%", warnings, Tr("Warnings"), Tr("UsedPct"), maxPercent)
                : string.Format("Festplattenwarner: OK, {0} {1:N1}%", Tr("UsedPct"), maxPercent);
            RefreshTrayChecks();
        }

        /// <summary>
        /// Copies settings into the panel controls. The NumericUpDown Value setter rejects values
        /// outside its range, so MinFreeGB must lie in 0–100000 and MinFreePercent in 0–100 here.
        /// </summary>
        private void ApplySettingsToControls()
        {
            minGbBox.Value = (decimal)settings.MinFreeGB;
            minPercentBox.Value = (decimal)settings.MinFreePercent;
            activeBox.Checked = settings.Active;
            autostartBox.Checked = settings.StartWithWindows;
            autoEmptyBox.Checked = settings.AutoEmptyRecycleBinOnLowSpace;
            warningsOnlyBox.Checked = settings.ShowWarningsOnly;
            // An interval that is not one of the listed options falls back to the one-day entry
            // (1440 minutes).
            IntervalOption selected = intervalCombo.Items.Cast<IntervalOption>().FirstOrDefault(delegate(IntervalOption o) { return o.Minutes == settings.CheckIntervalMinutes; }) ?? intervalCombo.Items.Cast<IntervalOption>().First(delegate(IntervalOption o) { return o.Minutes == 1440; });
            intervalCombo.SelectedItem = selected;
        }

        /// <summary>
        /// The single path that takes the panel's values into settings; the Save button and the
        /// tray toggles for active, autostart and auto-empty all end here with their own reason for
        /// the log.
        /// </summary>
        private void SaveSettingsFromControls(string reason)
        {
            bool autoEmpty = autoEmptyBox.Checked;
            // Confirmation is only asked when auto-emptying is being switched on; answering no
            // unchecks the box and saves it as off.
            if (autoEmpty && !settings.AutoEmptyRecycleBinOnLowSpace)
            {
                DialogResult result = MessageBox.Show(Tr("ConfirmAutoEmpty"), "Festplattenwarner", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    autoEmptyBox.Checked = false;
                    autoEmpty = false;
                }
            }

            settings.MinFreeGB = (double)minGbBox.Value;
            settings.MinFreePercent = (double)minPercentBox.Value;
            settings.CheckIntervalMinutes = ((IntervalOption)intervalCombo.SelectedItem).Minutes;
            settings.Active = activeBox.Checked;
            settings.StartWithWindows = autostartBox.Checked;
            settings.AutoEmptyRecycleBinOnLowSpace = autoEmpty;
            settings.ShowWarningsOnly = warningsOnlyBox.Checked;
            settings.Normalize();
            SettingsStore.Save(settings, logger, reason);
            // Saving restarts the countdown, so the next check is one full interval after the save
            // rather than after the last scan.
            ScheduleNextCheck(settings.CheckInterval);
            RefreshTrayChecks();
            chart.SetData(currentResult, settings);
            UpdateChartBoxSize();
            if (currentResult != null)
            {
                // Rebuilt so the new thresholds and the warnings-only filter show in the rows.
                UpdateGrid(currentResult);
            }
            UpdateTrayIcon();
            UpdateStatusText();
        }

        /// <summary>
        /// The next check is delay after now; the label is updated at once so it never shows a
        /// stale time.
        /// </summary>
        private void ScheduleNextCheck(TimeSpan delay)
        {
            nextCheckAt = DateTime.Now + delay;
            UpdateStatusText();
        }

        /// <summary>
        /// Shows the next check time and interval while active, and only the paused text otherwise.
        /// </summary>
        private void UpdateStatusText()
        {
            statusLabel.Text = settings.Active
                ? string.Format("{0}: {1:yyyy-MM-dd HH:mm} | {2} {3}", Tr("NextCheck"), nextCheckAt, Tr("Interval"), SelectedIntervalLabel())
                : Tr("Paused");
        }

        /// <summary>
        /// Syncs the tray tick marks with settings. The guard covers calls that happen before
        /// BuildTray has created the items.
        /// </summary>
        private void RefreshTrayChecks()
        {
            if (activeTrayItem == null)
            {
                return;
            }
            activeTrayItem.Checked = settings.Active;
            autostartTrayItem.Checked = settings.StartWithWindows;
            autoEmptyTrayItem.Checked = settings.AutoEmptyRecycleBinOnLowSpace;
            quietHoursTrayItem.Checked = settings.QuietHoursEnabled;
            monthlyReportTrayItem.Checked = settings.MonthlyReportEnabled;
            smartWarningsTrayItem.Checked = settings.SmartWarningsEnabled;
            warningsOnlyTrayItem.Checked = settings.ShowWarningsOnly;
            if (languageTrayItem != null)
            {
                foreach (ToolStripMenuItem item in languageTrayItem.DropDownItems.OfType<ToolStripMenuItem>())
                {
                    // Any item whose text is not the German label is treated as the English entry.
                    item.Checked = item.Text == Tr("German") ? settings.Language == "de" : settings.Language == "en";
                }
            }
        }

        /// <summary>
        /// Choosing the active language does nothing; otherwise the language is saved and the whole
        /// UI is rebuilt, since all texts are fixed when the controls are built.
        /// </summary>
        private void SetLanguage(string language)
        {
            if (settings.Language == language)
            {
                return;
            }
            settings.Language = language;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "language-change");
            RebuildUiForLanguage();
        }

        /// <summary>
        /// Tears down the window's controls and builds them again in the current language, then
        /// fills them from settings and the last scan result.
        /// </summary>
        private void RebuildUiForLanguage()
        {
            // The controls are copied into an array before Clear so they can still be disposed
            // afterwards.
            Control[] oldControls = Controls.Cast<Control>().ToArray();
            Controls.Clear();
            tips.RemoveAll();
            // The grid context menu is not a child of the form, so clearing the controls does not
            // reach it and it is disposed here.
            gridMenu.Dispose();
            foreach (Control control in oldControls)
            {
                control.Dispose();
            }
            // BuildUi creates a new grid and chart, so the last result has to be pushed into them
            // again below or they would stay empty until the next scan.
            BuildUi();
            BuildTray();
            ApplySettingsToControls();
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
                chart.SetData(currentResult, settings);
                UpdateChartBoxSize();
                UpdateSummary(currentResult);
            }
            UpdateStatusText();
            UpdateTrayIcon();
        }

        /// <summary>
        /// Flips the checkbox and saves through the same path as the Save button, so the other
        /// panel values are saved at the same moment too.
        /// </summary>
        private void ToggleActive()
        {
            activeBox.Checked = !settings.Active;
            SaveSettingsFromControls("toggle-active");
        }

        private void ToggleAutostart()
        {
            autostartBox.Checked = !settings.StartWithWindows;
            SaveSettingsFromControls("toggle-autostart");
        }

        /// <summary>
        /// Goes through SaveSettingsFromControls, so enabling from the tray also asks for
        /// confirmation first.
        /// </summary>
        private void ToggleAutoEmpty()
        {
            autoEmptyBox.Checked = !settings.AutoEmptyRecycleBinOnLowSpace;
            SaveSettingsFromControls("toggle-autoempty");
        }

        /// <summary>
        /// Quiet hours, monthly report and health warnings have no panel control, so these toggles
        /// edit settings and save directly.
        /// </summary>
        private void ToggleQuietHours()
        {
            settings.QuietHoursEnabled = !settings.QuietHoursEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-quiet-hours");
            RefreshTrayChecks();
        }

        private void ToggleMonthlyReport()
        {
            settings.MonthlyReportEnabled = !settings.MonthlyReportEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-monthly-report");
            RefreshTrayChecks();
            // Switching on writes and opens the report; switching off still writes it, without
            // showing anything.
            CreateMonthlyReport(settings.MonthlyReportEnabled);
        }

        private void ToggleSmartWarnings()
        {
            settings.SmartWarningsEnabled = !settings.SmartWarningsEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-smart-warnings");
            RefreshTrayChecks();
        }

        /// <summary>
        /// The warnings-only flag has both a checkbox and a tray entry, so the checkbox is updated
        /// here to stay in sync.
        /// </summary>
        private void ToggleWarningsOnly()
        {
            settings.ShowWarningsOnly = !settings.ShowWarningsOnly;
            if (warningsOnlyBox != null)
            {
                warningsOnlyBox.Checked = settings.ShowWarningsOnly;
            }
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-warnings-only");
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
            }
            RefreshTrayChecks();
        }

        /// <summary>
        /// Restores a minimized window, brings it to the front and records the visible state in the
        /// runtime status.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            SettingsStore.WriteRuntimeStatus(true, true, "main-visible");
        }

        /// <summary>
        /// Hides an unpinned history preview along with the window; only the tray button passes
        /// true for the informational balloon.
        /// </summary>
        private void HideToTray(bool showBalloon)
        {
            HideHistoryPreview();
            Hide();
            SettingsStore.WriteRuntimeStatus(true, false, "hidden-to-tray");
            if (showBalloon)
            {
                notifyIcon.ShowBalloonTip(1800, "Festplattenwarner", I18n.T(settings, "RunningInTray"), ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Setting the flag first lets the Close call through OnFormClosing to the real cleanup and
        /// shutdown.
        /// </summary>
        private void ExitApplication()
        {
            allowExit = true;
            Close();
        }

        /// <summary>
        /// Saves the last scan result, not the filtered grid rows, to the chosen file;
        /// ExportService receives the full file name and decides the output from it.
        /// </summary>
        private void ExportTable()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoTableData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Tabelle exportieren";
                dialog.FileName = string.Format("Festplattenwarner-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|JSON (*.json)|*.json|XML (*.xml)|*.xml|Excel HTML (*.xls)|*.xls|OpenDocument (*.ods)|*.ods";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ExportService.SaveTable(currentResult, dialog.FileName);
                }
            }
        }

        private void ExportSettings()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportSettings");
                dialog.FileName = string.Format("Festplattenwarner-Einstellungen-{0:yyyyMMdd-HHmmss}.json", DateTime.Now);
                dialog.Filter = "JSON (*.json)|*.json|Text (*.txt)|*.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Normalized before writing so the exported file holds the same values the program
                // would save itself.
                settings.Normalize();
                File.WriteAllText(dialog.FileName, SimpleJson.Settings(settings), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Loads settings from a file after a confirmation. On a read or parse error the current
        /// settings stay in place and the error is logged and shown.
        /// </summary>
        private void ImportSettings()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = Tr("ImportSettings");
                dialog.Filter = "JSON (*.json)|*.json|Text (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                if (MessageBox.Show(Tr("ConfirmImportSettings"), Tr("ImportSettings"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    AppSettings imported = SimpleJson.ReadSettings(File.ReadAllText(dialog.FileName));
                    imported.Normalize();
                    // The settings reference is replaced, then the UI is rebuilt, because the
                    // imported file may use another language.
                    settings = imported;
                    SettingsStore.Save(settings, logger, "import-settings");
                    RebuildUiForLanguage();
                    MessageBox.Show(Tr("SettingsImported"), Tr("ImportSettings"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    logger.Error("settings import failed", ex);
                    MessageBox.Show(ex.Message, Tr("ImportSettings"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Exports the forecast columns of the rows currently in the grid, so the warnings-only
        /// filter and the current sort order apply.
        /// </summary>
        private void ExportForecastTable()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoTableData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportForecastTable");
                dialog.FileName = string.Format("Festplattenwarner-Prognose-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A .txt file gets tab-separated columns; every other file name gets semicolons.
                string delimiter = Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "\t" : ";";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Join(delimiter, new[] { Tr("Partition"), "Name", Tr("Status"), Tr("Forecast"), Tr("ForecastSortDays") }));
                foreach (DataGridViewRow row in grid.Rows.Cast<DataGridViewRow>().Where(delegate(DataGridViewRow r) { return !r.IsNewRow; }))
                {
                    string[] values = new[]
                    {
                        ExportCell(row, "Drive"),
                        ExportCell(row, "Label"),
                        ExportCell(row, "Status"),
                        ExportCell(row, "Forecast"),
                        FormatForecastSort(row.Cells["Forecast"].Tag)
                    };
                    sb.AppendLine(string.Join(delimiter, values.Select(delegate(string v) { return CleanExport(v, delimiter); })));
                }
                File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Empty text for a cell without a value.
        /// </summary>
        private static string ExportCell(DataGridViewRow row, string name)
        {
            return Convert.ToString(row.Cells[name].Value) ?? "";
        }

        /// <summary>
        /// Writes the day count with a dot as decimal separator and up to three decimals (12.25
        /// stays "12.25"); infinity and NaN become an empty field.
        /// </summary>
        private static string FormatForecastSort(object value)
        {
            if (!(value is double))
            {
                return "";
            }
            double days = (double)value;
            return double.IsInfinity(days) || double.IsNaN(days) ? "" : days.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes line breaks and turns the delimiter into a comma so a value never splits into
        /// extra rows or columns.
        /// </summary>
        private static string CleanExport(string value, string delimiter)
        {
            return value.Replace("\r", " ").Replace("\n", " ").Replace(delimiter, ",");
        }

        /// <summary>
        /// Requests up to 200000 history entries and saves them in the format ExportService derives
        /// from the chosen file name.
        /// </summary>
        private void ExportHistory()
        {
            List<HistoryEntry> entries = HistoryStore.ReadRecent(200000);
            if (entries.Count == 0)
            {
                MessageBox.Show(Tr("NoHistoryDataAny"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportHistory");
                dialog.FileName = string.Format("Festplattenwarner-Verlauf-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|HTML (*.html)|*.html|Excel HTML (*.xls)|*.xls";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ExportService.SaveHistory(entries, dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Copies selected rows sorted by drive letter, or all grid rows in their shown order when
        /// nothing is selected.
        /// </summary>
        private void CopyTable()
        {
            if (currentResult == null)
            {
                return;
            }
            List<PartitionRecord> records;
            if (grid.SelectedRows.Count > 0)
            {
                records = grid.SelectedRows.Cast<DataGridViewRow>()
                    .Select(delegate(DataGridViewRow r) { return r.Tag as PartitionRecord; })
                    .Where(delegate(PartitionRecord r) { return r != null; })
                    .OrderBy(delegate(PartitionRecord r) { return r.Drive; })
                    .ToList();
            }
            else
            {
                records = grid.Rows.Cast<DataGridViewRow>()
                    .Select(delegate(DataGridViewRow r) { return r.Tag as PartitionRecord; })
                    .Where(delegate(PartitionRecord r) { return r != null; })
                    .ToList();
            }
            Clipboard.SetText(ExportService.ToClipboardText(records));
        }

        /// <summary>
        /// Exports the chart at a fixed 900 × 520 size: SVG as text, JPG and BMP by extension, and
        /// any other extension as PNG.
        /// </summary>
        private void ExportChart()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoChartData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportChart");
                dialog.FileName = string.Format("Festplattenwarner-Grafik-{0:yyyyMMdd-HHmmss}.png", DateTime.Now);
                dialog.Filter = "PNG (*.png)|*.png|JPG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp|SVG (*.svg)|*.svg";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (extension == ".svg")
                {
                    File.WriteAllText(dialog.FileName, chart.BuildSvg(900, 520));
                }
                else
                {
                    using (Bitmap bitmap = chart.RenderBitmap(900, 520))
                    {
                        if (extension == ".jpg" || extension == ".jpeg")
                        {
                            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                        else if (extension == ".bmp")
                        {
                            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Bmp);
                        }
                        else
                        {
                            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A copy of the bitmap goes to the clipboard because the using block disposes the original
        /// when it ends.
        /// </summary>
        private void CopyChart()
        {
            using (Bitmap bitmap = chart.RenderBitmap(900, 520))
            {
                Clipboard.SetImage((Bitmap)bitmap.Clone());
            }
        }

        /// <summary>
        /// An empty log file is created first so the shell always has a file to open.
        /// </summary>
        private void OpenLog()
        {
            RuntimePaths.Ensure();
            if (!File.Exists(RuntimePaths.LogFile))
            {
                File.WriteAllText(RuntimePaths.LogFile, "");
            }
            OpenFile(RuntimePaths.LogFile);
        }

        /// <summary>
        /// Only shows a message; no network request is made.
        /// </summary>
        private void CheckForUpdates()
        {
            MessageBox.Show("Diese Erstversion hat noch keine Online-Updatequelle. Version und Webseite sind in der App hinterlegt.", "Update pruefen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Packs settings, the registry snapshot, history, log and runtime status into a new zip in
        /// the reports folder, then opens a prepared mail draft.
        /// </summary>
        private void CreateErrorReport()
        {
            DialogResult ok = MessageBox.Show("Es wird ein lokaler Fehlerbericht mit Einstellungen, Registry-Snapshot, Log und Historie erstellt. Danach kann eine Mail vorbereitet werden.", "Fehler melden", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (ok != DialogResult.OK)
            {
                return;
            }

            try
            {
                RuntimePaths.Ensure();
                string path = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-Fehlerbericht-{0:yyyyMMdd-HHmmss}.zip", DateTime.Now));
                using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // AddZipFile skips files that do not exist, so a report can contain fewer than
                    // five entries.
                    AddZipFile(archive, RuntimePaths.SettingsJson, "settings.json");
                    AddZipFile(archive, RuntimePaths.RegistrySnapshotJson, "registry-settings.json");
                    AddZipFile(archive, RuntimePaths.HistoryJsonl, "drive-history.jsonl");
                    AddZipFile(archive, RuntimePaths.LogFile, "Festplattenwarner.log");
                    AddZipFile(archive, RuntimePaths.RuntimeStatusJson, "runtime-status.json");
                }
                // The newest report path is written to a fixed file name that each report
                // overwrites.
                File.WriteAllText(Path.Combine(RuntimePaths.Reports, "last-report-path.txt"), path);
                // EscapeDataString encodes line breaks and spaces so the text survives as the mail
                // body parameter of the mailto link.
                string mailText = Uri.EscapeDataString("Bitte Fehlerbeschreibung ergaenzen.\r\n\r\nBericht: " + path + "\r\nDer Bericht kann persoenliche Pfade oder Laufwerksnamen enthalten.");
                Process.Start(new ProcessStartInfo("mailto:support@mail.example?subject=Festplattenwarner Fehlerbericht&body=" + mailText) { UseShellExecute = true });
                MessageBox.Show("Fehlerbericht erstellt:" + Environment.NewLine + path, "Fehler melden", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                logger.Error("error report failed", ex);
                MessageBox.Show("Fehlerbericht konnte nicht erstellt werden. Details stehen im Protokoll.", "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void AddZipFile(ZipArchive archive, string path, string entryName)
        {
            if (File.Exists(path))
            {
                archive.CreateEntryFromFile(path, entryName, CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// Creates a flat button with a tooltip and click handler; callers set dock or position
        /// themselves.
        /// </summary>
        private Button BuildButton(string text, string tip, EventHandler handler)
        {
            Button button = new Button
            {
                Text = text,
                Width = 110,
                Height = 32,
                Margin = new Padding(8, 8, 0, 8),
                BackColor = Color.FromArgb(232, 238, 244),
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            button.Click += handler;
            tips.SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Places a checkbox at x 16 and the given y inside the parent and registers its tooltip.
        /// </summary>
        private CheckBox AddCheck(Control parent, string text, int y, string tip)
        {
            CheckBox control = new CheckBox { Text = text, Location = new Point(16, y), Size = new Size(250, 26) };
            parent.Controls.Add(control);
            tips.SetToolTip(control, tip);
            return control;
        }

        private static void AddLabel(Control parent, string text, int y)
        {
            Label label = new Label
            {
                Text = text,
                Location = new Point(16, y),
                Size = new Size(250, 22),
                ForeColor = Color.FromArgb(82, 93, 106)
            };
            parent.Controls.Add(label);
        }

        /// <summary>
        /// Creates the folder first if needed, so opening the data folder works before anything has
        /// been written to it.
        /// </summary>
        private static void OpenFolder(string path)
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private static void OpenFile(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private static string DriveDisplayName(PartitionRecord record)
        {
            return record.DisplayName;
        }

        /// <summary>
        /// Uses the selected option's label, or the raw minute count if the combo has no selection.
        /// </summary>
        private string SelectedIntervalLabel()
        {
            IntervalOption option = intervalCombo.SelectedItem as IntervalOption;
            return option == null ? string.Format("{0} Minuten", settings.CheckIntervalMinutes) : option.Label;
        }

        /// <summary>
        /// Values are in minutes; one month is counted as 30 days (43200 minutes) and one week as
        /// 10080.
        /// </summary>
        private static List<IntervalOption> IntervalOptions()
        {
            return new List<IntervalOption>
            {
                new IntervalOption("1 Stunde", 60),
                new IntervalOption("2 Stunden", 120),
                new IntervalOption("3 Stunden", 180),
                new IntervalOption("6 Stunden", 360),
                new IntervalOption("12 Stunden", 720),
                new IntervalOption("1 Tag", 1440),
                new IntervalOption("2 Tage", 2880),
                new IntervalOption("3 Tage", 4320),
                new IntervalOption("1 Woche", 10080),
                new IntervalOption("2 Wochen", 20160),
                new IntervalOption("1 Monat", 43200)
            };
        }

        /// <summary>
        /// Combo entry pairing a display label with an interval in minutes; ToString provides the
        /// text the combo shows.
        /// </summary>
        private sealed class IntervalOption
        {
            public IntervalOption(string label, int minutes)
            {
                Label = label;
                Minutes = minutes;
            }

            public string Label { get; private set; }
            public int Minutes { get; private set; }

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// The forecast for one row: cell text, tooltip and a day count for sorting and export,
        /// where positive infinity means no fill date.
        /// </summary>
        private sealed class ForecastInfo
        {
            public ForecastInfo(string text, string tooltip, double sortDays)
            {
                Text = text;
                Tooltip = tooltip;
                SortDays = sortDays;
            }

            public string Text { get; private set; }
            public string Tooltip { get; private set; }
            public double SortDays { get; private set; }
        }
    }
}
