/*
 * Runs a disk-space warner either as a one-shot command-line tool or as a single-instance tray
 * application. Main reads the lowercased arguments and dispatches to a CLI branch (help, one scan,
 * autostart on/off) or to the GUI, which starts only when no other instance holds the named mutex.
 * SettingsStore is the hub for state: it resolves settings from a JSON file, the per-user registry
 * key, a legacy config file or defaults, and every Save writes a timestamped backup before
 * overwriting. It also mirrors the settings to the registry and syncs the Run autostart entry.
 * RuntimePaths picks the data folder once, and every file path is built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Logger logger = new Logger();
            // Each argument is trimmed and lowercased, so "--HELP" and " --check-once " match the
            // checks below. The branches are tested in a fixed order and the first match wins, so
            // "--check-once --help" only prints help.
            string[] mode = args.Select(a => a.Trim().ToLowerInvariant()).ToArray();
            try
            {
                if (mode.Contains("--help") || mode.Contains("-h") || mode.Contains("/?"))
                {
                    AttachConsoleForCli();
                    Console.WriteLine(GetHelpText(I18n.DetectDefaultLanguage()));
                    return 0;
                }

                if (mode.Contains("--check-once"))
                {
                    AttachConsoleForCli();
                    AppSettings settings = SettingsStore.Load(logger);
                    DiskScanner scanner = new DiskScanner(logger);
                    // Load may already have saved defaults or imported settings, which writes its
                    // own backup, before this scan runs.
                    ScanResult result = scanner.Scan(settings);
                    // The scan is appended to history before the backup, so the backup folder's
                    // copy of the history file already holds this scan.
                    HistoryStore.Append(result);
                    SettingsStore.BackupNow("cli-check", logger);
                    Console.WriteLine(FormatScanResult(result, settings));
                    // Exit code 2 signals that at least one warning was found, 0 means none, and 1
                    // is returned only from the fatal catch below.
                    return result.Warnings.Count > 0 ? 2 : 0;
                }

                if (mode.Contains("--install-autostart"))
                {
                    AttachConsoleForCli();
                    AppSettings settings = SettingsStore.Load(logger);
                    settings.StartWithWindows = true;
                    // Save writes the Run registry entry through EnsureAutostart, so no separate
                    // autostart call is needed here.
                    SettingsStore.Save(settings, logger, "cli-install-autostart");
                    Console.WriteLine(I18n.T(settings, "StartWithWindows"));
                    return 0;
                }

                if (mode.Contains("--remove-autostart"))
                {
                    AttachConsoleForCli();
                    AppSettings settings = SettingsStore.Load(logger);
                    settings.StartWithWindows = false;
                    SettingsStore.Save(settings, logger, "cli-remove-autostart");
                    Console.WriteLine("Autostart disabled.");
                    return 0;
                }

                bool createdNew;
                // The mutex is named in the Local namespace, so it is per logon session. The using
                // block keeps it owned for the whole of Application.Run, and a second process sees
                // createdNew false and exits.
                using (Mutex singleInstance = new Mutex(true, @"Local\SolvoLix.Festplattenwarner", out createdNew))
                {
                    if (!createdNew)
                    {
                        // Launches from autostart or with --minimized exit silently, so a
                        // login-time duplicate does not pop up a message box.
                        if (!mode.Contains("--autostart") && !mode.Contains("--minimized"))
                        {
                            MessageBox.Show(
                                I18n.T(I18n.DetectDefaultLanguage(), "AlreadyRunning"),
                                "Festplattenwarner",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information
                            );
                        }
                        return 0;
                    }

                    Application.EnableVisualStyles();
                    // WinForms requires this call before any window is created, which is why it
                    // precedes loading settings and building MainForm.
                    Application.SetCompatibleTextRenderingDefault(false);

                    AppSettings settings = SettingsStore.Load(logger);
                    // With CatchException, exceptions on the UI thread go to the ThreadException
                    // handler instead of ending the process. Only the log entry and a warning box
                    // result, and the app keeps running.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException += delegate(object _, ThreadExceptionEventArgs eventArgs)
                    {
                        // The handler reads Language from the captured settings object when the
                        // exception occurs, not when the handler is attached.
                        HandleUiException(logger, eventArgs.Exception, settings.Language);
                    };

                    // Rewriting the Run entry at every GUI start points it at the current
                    // executable path, or removes it when autostart is off.
                    SettingsStore.EnsureAutostart(settings.StartWithWindows, logger);
                    bool minimized = mode.Contains("--autostart") || mode.Contains("--minimized");
                    logger.Info("app starting version=2026.06.02.12 minimized=" + minimized);
                    Application.Run(new MainForm(settings, logger, minimized));
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a CLI branch or GUI startup ends here. It is logged, a
                // German-only error box is shown even for CLI runs, and exit code 1 is returned.
                logger.Error("fatal startup error", ex);
                MessageBox.Show(
                    "Festplattenwarner konnte nicht gestartet werden. Details stehen im Protokoll.",
                    "Festplattenwarner",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 1;
            }
        }

        /// <summary>
        /// Shows German text only when language is exactly "de". Every other value, including an
        /// empty string, gets English.
        /// </summary>
        private static void HandleUiException(Logger logger, Exception ex, string language)
        {
            logger.Error("ui event error", ex);
            MessageBox.Show(
                language == "de"
                    ? "Ein Bedienfehler wurde protokolliert. Die App laeuft weiter."
                    : "A UI error was logged. The app keeps running.",
                "Festplattenwarner",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }

        /// <summary>
        /// A GUI-subsystem process starts without a console, so CLI output needs a target.
        /// GetStdHandle with -11 and -12 asks Windows for the standard output and error handles. A
        /// null handle or INVALID_HANDLE_VALUE (-1) counts as unusable. When output is redirected
        /// to a pipe or file the handles are valid and are used as they are.
        /// </summary>
        private static void AttachConsoleForCli()
        {
            IntPtr stdoutHandle = NativeMethods.GetStdHandle(-11);
            IntPtr stderrHandle = NativeMethods.GetStdHandle(-12);
            bool stdoutUsable = stdoutHandle != IntPtr.Zero && stdoutHandle != new IntPtr(-1);
            bool stderrUsable = stderrHandle != IntPtr.Zero && stderrHandle != new IntPtr(-1);

            if (!stdoutUsable && !stderrUsable)
            {
                // AttachConsole(-1) attaches to the parent process's console, such as the shell
                // that launched the exe. If there is none, for example when started from Explorer,
                // a new console window is allocated.
                if (!NativeMethods.AttachConsole(-1))
                {
                    NativeMethods.AllocConsole();
                }
            }

            // Console is re-pointed at freshly opened standard streams with AutoFlush, so text
            // reaches the attached or redirected handles at once rather than sitting in a buffer.
            StreamWriter stdOut = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            StreamWriter stdErr = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
            Console.SetOut(stdOut);
            Console.SetError(stdErr);
        }

        /// <summary>
        /// Only "de" selects German; any other language code gets the English text.
        /// </summary>
        private static string GetHelpText(string language)
        {
            if (language == "de")
            {
                return "Festplattenwarner\n\nAufruf ohne Parameter:\n  Festplattenwarner.exe\n      Startet die grafische Tray-App.\n\nParameter:\n  --help, -h\n      Zeigt diese Hilfe.\n\n  --check-once\n      Prueft alle lokalen Partitionen einmal, schreibt Historie/Backup\n      und beendet sich. Rueckgabecode 2 bedeutet: Warnung erkannt.\n\n  --install-autostart\n      Aktiviert den Windows-Autostart fuer den aktuellen EXE-Pfad.\n\n  --remove-autostart\n      Entfernt den Windows-Autostart.\n\n  --autostart\n      Interner Startmodus aus Windows-Autostart. Startet minimiert im Tray.\n\n  --minimized\n      Startet minimiert im Tray.\n\nEinstellungen:\n  Runtime-Daten: E:\\codex\\Festplattenwarner\\data, wenn die App im Arbeitsordner liegt.\n                 Sonst: data neben der EXE.\n  Registry:      HKCU\\Software\\SolvoLix\\Festplattenwarner";
            }

            return "Festplattenwarner\n\nRun without parameters:\n  Festplattenwarner.exe\n      Starts the graphical tray app.\n\nParameters:\n  --help, -h\n      Shows this help.\n\n  --check-once\n      Checks all ready drives once, writes history/backup,\n      then exits. Return code 2 means: warning detected.\n\n  --install-autostart\n      Enables Windows autostart for the current EXE path.\n\n  --remove-autostart\n      Removes Windows autostart.\n\n  --autostart\n      Internal Windows autostart mode. Starts minimized to tray.\n\n  --minimized\n      Starts minimized to tray.\n\nSettings:\n  Runtime data: E:\\codex\\Festplattenwarner\\data when the app is in the working folder.\n                Otherwise: data next to the EXE.\n  Registry:     HKCU\\Software\\SolvoLix\\Festplattenwarner";
        }

        /// <summary>
        /// Builds the plain-text report printed by --check-once: a header with the check time and
        /// thresholds, one fixed-width row per partition, then either the no-warning message or the
        /// warning list.
        /// </summary>
        private static string FormatScanResult(ScanResult result, AppSettings settings)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Festplattenwarner 2026.06.02.12");
            builder.AppendLine("Pruefung: " + result.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            // The threshold line reads both limits from settings; the N1 format uses the current
            // culture, so the decimal separator follows the system locale.
            builder.AppendLine(settings.Language == "de"
                ? "Warnung unter " + settings.MinFreeGB.ToString("N1") + " GB oder " + settings.MinFreePercent.ToString("N1") + "% frei"
                : "Warning below " + settings.MinFreeGB.ToString("N1") + " GB or " + settings.MinFreePercent.ToString("N1") + "% free");
            builder.AppendLine();
            builder.AppendLine(settings.Language == "de"
                ? "Laufwerk   Frei GB  Gesamt GB  Frei %  Belegt %  Papierkorb GB  Status"
                : "Drive      Free GB  Total GB  Free %  Used %  Recycle GB    Status");
            foreach (PartitionRecord record in result.Records)
            {
                // Column layout: the drive name is left-aligned in 9 characters, and the numbers
                // are right-aligned with one decimal. The recycle-bin size uses two decimals in 14
                // characters, so 0.25 GB prints as "0.25" padded to the right edge.
                builder.AppendLine(string.Format(
                    "{0,-9} {1,8:N1} {2,9:N1} {3,7:N1} {4,8:N1} {5,14:N2}  {6}",
                    record.Drive,
                    record.FreeGB,
                    record.TotalGB,
                    record.FreePercent,
                    record.UsedPercent,
                    record.RecycleBinGB,
                    record.Status
                ));
            }
            builder.AppendLine();
            if (result.Warnings.Count == 0)
            {
                builder.AppendLine(I18n.T(settings, "NoWarning"));
            }
            else
            {
                builder.AppendLine(I18n.T(settings, "WarningPlural"));
                foreach (string warning in result.Warnings)
                {
                    builder.AppendLine("- " + warning);
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Thin wrappers over the shell recycle-bin API for one drive root. Both swallow every
    /// exception and report failure as zeros or false, so callers never see an exception from here.
    /// </summary>
    internal static class RecycleBinService
    {
        /// <summary>
        /// Returns (total size in bytes, item count) for the drive's recycle bin. Any non-zero
        /// HRESULT or exception yields (0, 0), so a failed query looks the same as an empty bin.
        /// </summary>
        public static (long, long) Query(string driveRoot)
        {
            try
            {
                NativeMethods.ShQueryRbInfo info = new NativeMethods.ShQueryRbInfo();
                // The shell API requires cbSize to hold the structure's size before the call. It
                // is written as an IntPtr to match the struct declaration.
                info.cbSize = new IntPtr(Marshal.SizeOf(typeof(NativeMethods.ShQueryRbInfo)));
                int hr = NativeMethods.SHQueryRecycleBin(driveRoot, ref info);
                if (hr != 0)
                {
                    return (0L, 0L);
                }
                // Negative values from the API are clamped to 0.
                return (Math.Max(0L, info.i64Size), Math.Max(0L, info.i64NumItems));
            }
            catch
            {
                return (0L, 0L);
            }
        }

        public static bool Empty(string driveRoot)
        {
            try
            {
                // Combines the shell flags that suppress the confirmation dialog, the progress UI
                // and the sound, so emptying runs without prompting the user.
                const uint flags = 0x00000001 | 0x00000002 | 0x00000004;
                // No owner window is passed. Success is reported only for S_OK (0).
                int hr = NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, driveRoot, flags);
                return hr == 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Resolves the data folder once and derives every runtime file and folder path from it.
    /// </summary>
    internal static class RuntimePaths
    {
        private const string ProjectRoot = @"E:\codex\Festplattenwarner";
        private static string root;

        public static string Root
        {
            // The root is resolved lazily on first access and cached in the static field, so every
            // later path uses the same folder for the rest of the process.
            get { return root ?? (root = ResolveRoot()); }
        }

        public static string Backups
        {
            get { return Path.Combine(Root, "backups"); }
        }

        public static string Reports
        {
            get { return Path.Combine(Root, "reports"); }
        }

        public static string SettingsJson
        {
            get { return Path.Combine(Root, "settings.json"); }
        }

        public static string RegistrySnapshotJson
        {
            get { return Path.Combine(Root, "registry-settings.json"); }
        }

        public static string HistoryJsonl
        {
            get { return Path.Combine(Root, "drive-history.jsonl"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(Root, "Festplattenwarner.log"); }
        }

        public static string RuntimeStatusJson
        {
            get { return Path.Combine(Root, "runtime-status.json"); }
        }

        public static string LegacyPowerShellSettings
        {
            get { return Path.Combine(Root, "legacy-config.json"); }
        }

        /// <summary>
        /// Creates the root, backups and reports folders. CreateDirectory does nothing for folders
        /// that already exist, so callers run this before every write.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Backups);
            Directory.CreateDirectory(Reports);
        }

        /// <summary>
        /// Uses the fixed project data folder only when the exe lives under the project path and
        /// that folder passes a write test. In every other case it uses a "data" folder next to the
        /// exe, created here.
        /// </summary>
        private static string ResolveRoot()
        {
            string exeDir = Path.GetDirectoryName(Compat.ExePath());
            // Falls back to the AppDomain base directory when the exe path yields no directory.
            if (string.IsNullOrWhiteSpace(exeDir))
            {
                exeDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            string localOrNull = TryProjectLocalDataRoot(exeDir);
            if (localOrNull != null && localOrNull.Length > 0 && CanUse(localOrNull))
            {
                return localOrNull;
            }

            string sideData = Path.Combine(exeDir, "data");
            Directory.CreateDirectory(sideData);
            return sideData;
        }

        private static string TryProjectLocalDataRoot(string exeDir)
        {
            // Trailing separators are trimmed before the case-insensitive prefix test, so the
            // project folder matches with or without a final backslash.
            if (!exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).StartsWith(ProjectRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return Path.Combine(ProjectRoot, "data");
        }

        /// <summary>
        /// Checks writability by creating the folder, writing and deleting a probe file. Any
        /// exception, such as access denied or a missing drive, returns false.
        /// </summary>
        private static bool CanUse(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string probe = Path.Combine(path, ".write-test");
                File.WriteAllText(probe, DateTime.Now.ToString("o"));
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class SettingsStore
    {
        /// <summary>
        /// Tries sources in priority order: settings.json, then the registry key, then the legacy
        /// config, then defaults. A settings.json hit is only mirrored to the registry. Every other
        /// source is persisted through Save, which writes settings.json so the next Load takes the
        /// first path. An unreadable settings.json loads as null, so the registry import then
        /// overwrites it, after BackupNow has copied the old file aside.
        /// </summary>
        public static AppSettings Load(Logger logger)
        {
            RuntimePaths.Ensure();
            AppSettings settings = TryLoadJson(RuntimePaths.SettingsJson);
            if (settings != null)
            {
                settings.Normalize();
                TryMirrorToRegistry(settings, logger);
                return settings;
            }

            settings = TryLoadRegistry();
            if (settings != null)
            {
                settings.Normalize();
                Save(settings, logger, "registry-import");
                return settings;
            }

            settings = TryLoadLegacyPowerShellSettings();
            if (settings != null)
            {
                settings.Normalize();
                Save(settings, logger, "legacy-powershell-import");
                return settings;
            }

            settings = new AppSettings();
            settings.Normalize();
            Save(settings, logger, "initial-defaults");
            return settings;
        }

        /// <summary>
        /// The order matters. The backup runs before settings.json is overwritten, so it captures
        /// the previous file. The registry mirror runs before the snapshot, so the snapshot holds
        /// the new values. Autostart is re-synced from the saved flag. A failure writing
        /// settings.json throws, while registry and autostart failures are only logged.
        /// </summary>
        public static void Save(AppSettings settings, Logger logger, string reason)
        {
            RuntimePaths.Ensure();
            settings.Normalize();
            BackupNow(reason, logger);
            settings.LastBackupReason = reason;
            File.WriteAllText(RuntimePaths.SettingsJson, SimpleJson.Settings(settings));
            TryMirrorToRegistry(settings, logger);
            TryWriteRegistrySnapshot(logger);
            EnsureAutostart(settings.StartWithWindows, logger);
            logger.Info("settings saved reason=" + reason);
        }

        public static void BackupNow(string reason, Logger logger)
        {
            RuntimePaths.Ensure();
            // Characters other than letters, digits and hyphens become hyphens, so the reason is
            // safe as a folder name. For example, "cli check_1" becomes "cli-check-1".
            string safeReason = new string(reason.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-').ToArray());
            // Folder names have one-second resolution. Two backups with the same reason within the
            // same second share a folder, and the later copies overwrite the earlier ones.
            string dir = Path.Combine(RuntimePaths.Backups, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + safeReason);
            Directory.CreateDirectory(dir);
            CopyIfExists(RuntimePaths.SettingsJson, Path.Combine(dir, "settings.json"));
            CopyIfExists(RuntimePaths.RegistrySnapshotJson, Path.Combine(dir, "registry-settings.json"));
            CopyIfExists(RuntimePaths.HistoryJsonl, Path.Combine(dir, "drive-history.jsonl"));
            CopyIfExists(RuntimePaths.LogFile, Path.Combine(dir, "Festplattenwarner.log"));
            TryWriteRegistrySnapshot(logger, Path.Combine(dir, "registry-current.json"));
            logger.Info("backup written reason=" + reason + " dir=" + dir);
        }

        /// <summary>
        /// Writes or removes the per-user Run value. The command line quotes the exe path, so paths
        /// with spaces work, and adds --autostart so Main starts minimized and stays silent on
        /// duplicates. Errors are logged, never thrown.
        /// </summary>
        public static void EnsureAutostart(bool enabled, Logger logger)
        {
            try
            {
                // OpenSubKey returns null when the Run key is missing, and CreateSubKey then
                // creates it writable.
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
                    ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (enabled)
                    {
                        string exe = Compat.ExePath();
                        key.SetValue("Festplattenwarner", "\"" + exe + "\" --autostart", Microsoft.Win32.RegistryValueKind.String);
                        logger.Info("autostart enabled path=" + exe);
                    }
                    else
                    {
                        // The false argument makes deletion of an absent value a no-op instead of
                        // an exception.
                        key.DeleteValue("Festplattenwarner", false);
                        logger.Info("autostart disabled");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("autostart update failed", ex);
            }
        }

        /// <summary>
        /// Unlike most members here, this lets write failures propagate to the caller.
        /// </summary>
        public static void WriteRuntimeStatus(bool trayVisible, bool mainVisible, string state)
        {
            RuntimePaths.Ensure();
            File.WriteAllText(RuntimePaths.RuntimeStatusJson, SimpleJson.RuntimeStatus(trayVisible, mainVisible, state));
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading or parsing throws, so Load
        /// treats a corrupt file like a missing one.
        /// </summary>
        private static AppSettings TryLoadJson(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                return SimpleJson.ReadSettings(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the two thresholds and the two interval fields come from the legacy file, each
        /// keeping the AppSettings default when absent. Autostart and Active are forced on, and
        /// automatic recycle-bin emptying is forced off.
        /// </summary>
        private static AppSettings TryLoadLegacyPowerShellSettings()
        {
            try
            {
                if (!File.Exists(RuntimePaths.LegacyPowerShellSettings))
                {
                    return null;
                }

                string json = File.ReadAllText(RuntimePaths.LegacyPowerShellSettings);
                AppSettings settings = new AppSettings();
                settings.MinFreeGB = SimpleJson.GetDouble(json, "MinFreeGB", settings.MinFreeGB);
                settings.MinFreePercent = SimpleJson.GetDouble(json, "MinFreePercent", settings.MinFreePercent);
                settings.CheckIntervalMinutes = SimpleJson.GetInt(json, "CheckIntervalMinutes", settings.CheckIntervalMinutes);
                settings.AlertCooldownMinutes = SimpleJson.GetInt(json, "AlertCooldownMinutes", settings.AlertCooldownMinutes);
                settings.StartWithWindows = true;
                settings.AutoEmptyRecycleBinOnLowSpace = false;
                settings.Active = true;
                return settings;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads each value with an explicit fallback, so a key holding only some values still
        /// loads. The 1440-minute defaults equal one day. Any exception returns null, which lets
        /// Load fall through to the legacy file.
        /// </summary>
        private static AppSettings TryLoadRegistry()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SolvoLix\Festplattenwarner"))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    AppSettings settings = new AppSettings();
                    settings.MinFreeGB = ReadDouble(key, "MinFreeGB", 10d);
                    settings.MinFreePercent = ReadDouble(key, "MinFreePercent", 2d);
                    settings.CheckIntervalMinutes = ReadInt(key, "CheckIntervalMinutes", 1440);
                    settings.AlertCooldownMinutes = ReadInt(key, "AlertCooldownMinutes", 1440);
                    settings.AutoEmptyRecycleBinOnLowSpace = ReadBool(key, "AutoEmptyRecycleBinOnLowSpace", false);
                    settings.StartWithWindows = ReadBool(key, "StartWithWindows", true);
                    settings.Active = ReadBool(key, "Active", true);
                    settings.Language = ReadString(key, "Language", "");
                    settings.IgnoredDrivesCsv = ReadString(key, "IgnoredDrivesCsv", "");
                    settings.ChartScaleMode = ReadString(key, "ChartScaleMode", "percent");
                    settings.DriveThresholdsCsv = ReadString(key, "DriveThresholdsCsv", "");
                    settings.DriveTypeOverridesCsv = ReadString(key, "DriveTypeOverridesCsv", "");
                    settings.WarningRepeatCount = ReadInt(key, "WarningRepeatCount", 2);
                    settings.SmartWarningsEnabled = ReadBool(key, "SmartWarningsEnabled", true);
                    settings.ShowWarningsOnly = ReadBool(key, "ShowWarningsOnly", false);
                    settings.QuietHoursEnabled = ReadBool(key, "QuietHoursEnabled", true);
                    settings.QuietHoursStartMinutes = ReadInt(key, "QuietHoursStartMinutes", 1320);
                    settings.QuietHoursEndMinutes = ReadInt(key, "QuietHoursEndMinutes", 420);
                    settings.MonthlyReportEnabled = ReadBool(key, "MonthlyReportEnabled", true);
                    return settings;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void TryMirrorToRegistry(AppSettings settings, Logger logger)
        {
            try
            {
                MirrorToRegistry(settings);
            }
            catch (Exception ex)
            {
                logger.Error("registry mirror failed", ex);
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key. Besides the settings, it records the exe path,
        /// the data paths and a save timestamp. Doubles are stored as invariant-culture strings,
        /// for example 10.5 as "10.5", which matches how ReadDouble parses them. Booleans are
        /// stored as DWORD 1 or 0.
        /// </summary>
        private static void MirrorToRegistry(AppSettings settings)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SolvoLix\Festplattenwarner", true))
            {
                key.SetValue("Version", "2026.06.02.12", Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("ExePath", Compat.ExePath(), Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("RuntimePath", RuntimePaths.Root, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("SettingsJson", RuntimePaths.SettingsJson, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("MinFreeGB", settings.MinFreeGB.ToString(System.Globalization.CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("MinFreePercent", settings.MinFreePercent.ToString(System.Globalization.CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("CheckIntervalMinutes", settings.CheckIntervalMinutes, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("AlertCooldownMinutes", settings.AlertCooldownMinutes, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("AutoEmptyRecycleBinOnLowSpace", settings.AutoEmptyRecycleBinOnLowSpace ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("StartWithWindows", settings.StartWithWindows ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("Active", settings.Active ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("Language", settings.Language, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("IgnoredDrivesCsv", settings.IgnoredDrivesCsv, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("ChartScaleMode", settings.ChartScaleMode, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("DriveThresholdsCsv", settings.DriveThresholdsCsv, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("DriveTypeOverridesCsv", settings.DriveTypeOverridesCsv, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("WarningRepeatCount", settings.WarningRepeatCount, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("SmartWarningsEnabled", settings.SmartWarningsEnabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("ShowWarningsOnly", settings.ShowWarningsOnly ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("QuietHoursEnabled", settings.QuietHoursEnabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("QuietHoursStartMinutes", settings.QuietHoursStartMinutes, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("QuietHoursEndMinutes", settings.QuietHoursEndMinutes, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("MonthlyReportEnabled", settings.MonthlyReportEnabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("LastSavedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Microsoft.Win32.RegistryValueKind.String);
            }
        }

        private static void TryWriteRegistrySnapshot(Logger logger, string path = null)
        {
            try
            {
                WriteRegistrySnapshot(path);
            }
            catch (Exception ex)
            {
                logger.Error("registry snapshot failed", ex);
            }
        }

        /// <summary>
        /// Dumps every value under the app's registry key into JSON. A missing key still produces a
        /// file holding an empty object. The default target is the runtime snapshot, and BackupNow
        /// passes a path inside its backup folder.
        /// </summary>
        private static void WriteRegistrySnapshot(string path = null)
        {
            if (path == null)
            {
                path = RuntimePaths.RegistrySnapshotJson;
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SolvoLix\Festplattenwarner"))
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        values[name] = key.GetValue(name);
                    }
                }
                File.WriteAllText(path, SimpleJson.Dictionary(values));
            }
        }

        private static void CopyIfExists(string source, string destination)
        {
            if (File.Exists(source))
            {
                // Overwrite is enabled, so repeated copies into the same backup folder replace the
                // earlier files.
                File.Copy(source, destination, true);
            }
        }

        /// <summary>
        /// Accepts a DWORD value directly or a string that parses as an integer in the current
        /// culture. A missing value or any other type returns the fallback.
        /// </summary>
        private static int ReadInt(Microsoft.Win32.RegistryKey key, string name, int fallback)
        {
            int value;
            object raw = key.GetValue(name);
            if (raw is int)
            {
                return (int)raw;
            }
            string text = raw as string;
            if (text != null && int.TryParse(text, out value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// String values are parsed with the invariant culture, so "10.5" reads as 10.5 on any
        /// system locale. Values that are neither strings nor doubles return the fallback.
        /// </summary>
        private static double ReadDouble(Microsoft.Win32.RegistryKey key, string name, double fallback)
        {
            double value;
            object raw = key.GetValue(name);
            if (raw is double)
            {
                return (double)raw;
            }
            string text = raw as string;
            if (text != null && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// A DWORD counts as true when non-zero. A string may be "True"/"False" in any case or a
        /// number. For example, "1" fails bool.TryParse, then parses as 1 and returns true.
        /// </summary>
        private static bool ReadBool(Microsoft.Win32.RegistryKey key, string name, bool fallback)
        {
            bool value;
            object raw = key.GetValue(name);
            if (raw is int)
            {
                return (int)raw != 0;
            }
            string text = raw as string;
            if (text != null && bool.TryParse(text, out value))
            {
                return value;
            }
            int numeric;
            if (text != null && int.TryParse(text, out numeric))
            {
                return numeric != 0;
            }
            return fallback;
        }

        /// <summary>
        /// Non-string registry values, such as a DWORD stored under a text setting, return the
        /// fallback instead of being converted.
        /// </summary>
        private static string ReadString(Microsoft.Win32.RegistryKey key, string name, string fallback)
        {
            string text = key.GetValue(name) as string;
            return text == null ? fallback : text;
        }
    }
}
