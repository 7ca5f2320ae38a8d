/*
 * Holds the monitor's settings and turns the per-drive options, kept as flat strings, into typed
 * lists and back. Each accessor parses its string on every call, edits the resulting list, then
 * writes it back in one canonical form: sorted by drive, one entry per drive, drive letters
 * upper-cased with a colon. Normalize brings every numeric field into range and rewrites the three
 * per-drive strings, so it should run after the values are loaded and before they are read. Drive
 * lookups go through NormalizeDrive, so "c", "C:" and "c:\" all match the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Festplattenwarner
{
    internal sealed class AppSettings
    {
        public double MinFreeGB { get; set; } = 10;
        public double MinFreePercent { get; set; } = 2;
        /// <summary>
        /// Minutes between checks; the default 1440 is one day. Normalize and CheckInterval both
        /// bound it between 60 and 43200 (30 days).
        /// </summary>
        public int CheckIntervalMinutes { get; set; } = 1440;
        public int AlertCooldownMinutes { get; set; } = 1440;
        public bool AutoEmptyRecycleBinOnLowSpace { get; set; }
        public bool StartWithWindows { get; set; } = true;
        public bool Active { get; set; } = true;
        public string Language { get; set; } = "";
        public string LastBackupReason { get; set; } = "";
        public string IgnoredDrivesCsv { get; set; } = "";
        public bool ShowWarningsOnly { get; set; }
        /// <summary>
        /// Only "percent" and "storage" survive Normalize; any other text becomes "percent".
        /// </summary>
        public string ChartScaleMode { get; set; } = "percent";
        /// <summary>
        /// Entries are "DRIVE|minGB|minPercent" joined by ';', for example "C:|20|5;D:|50|10", with
        /// numbers in invariant culture.
        /// </summary>
        public string DriveThresholdsCsv { get; set; } = "";
        /// <summary>
        /// Entries are "DRIVE|Kind" joined by ';', where Kind is one of the canonical names
        /// NormalizeKind returns.
        /// </summary>
        public string DriveTypeOverridesCsv { get; set; } = "";
        /// <summary>
        /// Uses the same Compat.Clamp bounds as Normalize, so the interval is bounded even when
        /// Normalize has not run yet.
        /// </summary>
        public TimeSpan CheckInterval { get { return TimeSpan.FromMinutes(Compat.Clamp(CheckIntervalMinutes, 60, 24 * 30 * 60)); } }
        public int WarningRepeatCount { get; set; } = 2;
        public bool SmartWarningsEnabled { get; set; } = true;
        public bool QuietHoursEnabled { get; set; } = true;
        /// <summary>
        /// Quiet hours are minutes since midnight: the defaults cover 22:00 (1320) to 07:00 (420),
        /// a window that crosses midnight.
        /// </summary>
        public int QuietHoursStartMinutes { get; set; } = 22 * 60;
        public int QuietHoursEndMinutes { get; set; } = 7 * 60;
        public bool MonthlyReportEnabled { get; set; } = true;

        /// <summary>
        /// Brings every setting into its allowed range and rewrites the per-drive strings in
        /// canonical form, dropping entries that do not parse.
        /// </summary>
        public void Normalize()
        {
            MinFreeGB = Compat.Clamp(MinFreeGB, 0, 100000);
            MinFreePercent = Compat.Clamp(MinFreePercent, 0, 100);
            CheckIntervalMinutes = Compat.Clamp(CheckIntervalMinutes, 60, 24 * 30 * 60);
            AlertCooldownMinutes = Compat.Clamp(AlertCooldownMinutes, 10, 24 * 30 * 60);
            WarningRepeatCount = Compat.Clamp(WarningRepeatCount, 1, 10);
            QuietHoursStartMinutes = Compat.Clamp(QuietHoursStartMinutes, 0, 23 * 60 + 59);
            QuietHoursEndMinutes = Compat.Clamp(QuietHoursEndMinutes, 0, 23 * 60 + 59);
            ChartScaleMode = ChartScaleMode.Equals("storage", StringComparison.OrdinalIgnoreCase) ? "storage" : "percent";
            // Parsing then re-joining removes duplicates and blank entries and sorts the list, so
            // " d ; c:\" becomes "C:,D:".
            IgnoredDrivesCsv = string.Join(",", ParseIgnoredDrives().OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            DriveThresholdsCsv = SerializeThresholds(ParseDriveThresholds());
            DriveTypeOverridesCsv = SerializeTypeOverrides(ParseDriveTypeOverrides());
            // Any language other than "de" or "en", including the empty default, is replaced by
            // I18n.DetectDefaultLanguage. The value is then lower-cased, so "DE" is stored as
            // "de".
            if (!Language.Equals("de", StringComparison.OrdinalIgnoreCase) && !Language.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                Language = I18n.DetectDefaultLanguage();
            }
            Language = Language.ToLowerInvariant();
        }

        public bool UseStorageScale
        {
            get { return ChartScaleMode.Equals("storage", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Compares only the hour and minute of now with the window; seconds and the date are
        /// ignored.
        /// </summary>
        public bool IsQuietTime(DateTime now)
        {
            if (!QuietHoursEnabled)
            {
                return false;
            }
            int minutes = now.Hour * 60 + now.Minute;
            // Equal start and end count as an empty window, not a whole day.
            if (QuietHoursStartMinutes == QuietHoursEndMinutes)
            {
                return false;
            }
            // A window on one day, for example 13:00 to 15:00, includes the start minute and
            // excludes the end minute.
            if (QuietHoursStartMinutes < QuietHoursEndMinutes)
            {
                return minutes >= QuietHoursStartMinutes && minutes < QuietHoursEndMinutes;
            }
            // A window across midnight: with 22:00 to 07:00, 23:30 (1410 ≥ 1320) and 06:59 (419 <
            // 420) are quiet, while 07:00 is not.
            return minutes >= QuietHoursStartMinutes || minutes < QuietHoursEndMinutes;
        }

        /// <summary>
        /// Returns the drive's own threshold if one is stored. Otherwise it builds one from the
        /// global MinFreeGB and MinFreePercent with IsCustom false, so callers always get a value.
        /// </summary>
        public DriveThreshold GetThreshold(string drive)
        {
            string normalized = NormalizeDrive(drive);
            DriveThreshold custom = ParseDriveThresholds().FirstOrDefault(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            return custom == null ? new DriveThreshold(normalized, MinFreeGB, MinFreePercent, false) : custom;
        }

        public string GetDriveTypeOverride(string drive)
        {
            string normalized = NormalizeDrive(drive);
            DriveTypeOverride item = ParseDriveTypeOverrides()
                .FirstOrDefault(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            return item == null ? "" : item.Kind;
        }

        /// <summary>
        /// Replaces any existing override for the drive. A kind that NormalizeKind does not
        /// recognise leaves the drive with no override, so an unknown kind behaves like
        /// ClearDriveTypeOverride.
        /// </summary>
        public void SetDriveTypeOverride(string drive, string kind)
        {
            string normalized = NormalizeDrive(drive);
            List<DriveTypeOverride> values = ParseDriveTypeOverrides();
            values.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            kind = NormalizeKind(kind);
            if (normalized.Length > 0 && kind.Length > 0)
            {
                values.Add(new DriveTypeOverride(normalized, kind));
            }
            DriveTypeOverridesCsv = SerializeTypeOverrides(values);
        }

        public void ClearDriveTypeOverride(string drive)
        {
            string normalized = NormalizeDrive(drive);
            List<DriveTypeOverride> values = ParseDriveTypeOverrides();
            values.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            DriveTypeOverridesCsv = SerializeTypeOverrides(values);
        }

        /// <summary>
        /// Skips entries with fewer than two fields, an empty drive or an unrecognised kind; any
        /// fields after the second are ignored.
        /// </summary>
        public List<DriveTypeOverride> ParseDriveTypeOverrides()
        {
            var result = new List<DriveTypeOverride>();
            string[] parts = DriveTypeOverridesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string[] fields = part.Split('|');
                if (fields.Length >= 2)
                {
                    string drive = NormalizeDrive(fields[0]);
                    string kind = NormalizeKind(fields[1]);
                    if (drive.Length > 0 && kind.Length > 0)
                    {
                        result.Add(new DriveTypeOverride(drive, kind));
                    }
                }
            }
            // When a drive occurs more than once, the last occurrence in the string wins, for
            // example "C:|Local;c|RAM" gives C: → RAM.
            return result
                .GroupBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Stores a custom threshold for the drive, replacing any older one. The values go through
        /// the same Compat.Clamp bounds (0–100000 GB, 0–100 %) that parsing applies.
        /// </summary>
        public void SetDriveThreshold(string drive, double minGb, double minPercent)
        {
            string normalized = NormalizeDrive(drive);
            List<DriveThreshold> values = ParseDriveThresholds();
            values.RemoveAll(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (normalized.Length > 0)
            {
                values.Add(new DriveThreshold(normalized, Compat.Clamp(minGb, 0, 100000), Compat.Clamp(minPercent, 0, 100), true));
            }
            DriveThresholdsCsv = SerializeThresholds(values);
        }

        public void ClearDriveThreshold(string drive)
        {
            string normalized = NormalizeDrive(drive);
            List<DriveThreshold> values = ParseDriveThresholds();
            values.RemoveAll(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            DriveThresholdsCsv = SerializeThresholds(values);
        }

        public List<DriveThreshold> ParseDriveThresholds()
        {
            var result = new List<DriveThreshold>();
            // Splits on ';' and on line breaks, so a threshold list written one entry per line
            // parses too.
            string[] parts = DriveThresholdsCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string[] fields = part.Split('|');
                double gb;
                double percent;
                // Needs a drive plus two numbers in invariant culture ("12.5", not "12,5"); any
                // entry that does not parse is silently dropped.
                if (fields.Length >= 3)
                {
                    string drive = NormalizeDrive(fields[0]);
                    if (drive.Length > 0 &&
                        double.TryParse(fields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gb) &&
                        double.TryParse(fields[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out percent))
                    {
                        result.Add(new DriveThreshold(drive, Compat.Clamp(gb, 0, 100000), Compat.Clamp(percent, 0, 100), true));
                    }
                }
            }
            // If a drive appears twice, the later entry wins. The result is sorted by drive, so
            // the order in the string does not matter.
            return result
                .GroupBy(t => t.Drive, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(t => t.Drive, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public bool IsDriveIgnored(string drive)
        {
            string normalized = NormalizeDrive(drive);
            return ParseIgnoredDrives().Contains(normalized, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the drive first, then adds it back only when ignored is true. Repeated calls
        /// therefore never create duplicates, and the string stays sorted.
        /// </summary>
        public void SetDriveIgnored(string drive, bool ignored)
        {
            string normalized = NormalizeDrive(drive);
            List<string> values = ParseIgnoredDrives();
            values.RemoveAll(d => d.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (ignored && normalized.Length > 0)
            {
                values.Add(normalized);
            }
            IgnoredDrivesCsv = string.Join(",", values.OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts commas, semicolons and whitespace as separators, for example "c d:;e:\" gives
        /// C:, D:, E:.
        /// </summary>
        public List<string> ParseIgnoredDrives()
        {
            return IgnoredDrivesCsv
                .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeDrive)
                .Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Trims, strips trailing slashes and upper-cases the input. drive must not be null,
        /// because Trim is called on it.
        /// </summary>
        private static string NormalizeDrive(string drive)
        {
            string value = drive.Trim().TrimEnd('\\', '/').ToUpperInvariant();
            // A lone letter becomes a drive: "e" → "E:".
            if (value.Length == 1 && char.IsLetter(value[0]))
            {
                return value + ":";
            }
            // Anything starting with a letter and a colon is cut to those two characters:
            // "c:\Data" → "C:".
            if (value.Length >= 2 && char.IsLetter(value[0]) && value[1] == ':')
            {
                return value.Substring(0, 2);
            }
            // Other input, such as a UNC path "\\server\share\", is returned upper-cased without
            // its trailing slashes and is not otherwise changed.
            return value;
        }

        /// <summary>
        /// Writes numbers with "0.###" in invariant culture, so 12.34567 becomes "12.346" and 20.0
        /// becomes "20". Values therefore lose precision after the third decimal on each save.
        /// </summary>
        private static string SerializeThresholds(IEnumerable<DriveThreshold> thresholds)
        {
            return string.Join(";", thresholds
                .Where(t => !string.IsNullOrWhiteSpace(t.Drive))
                .OrderBy(t => t.Drive, StringComparer.OrdinalIgnoreCase)
                .Select(t => string.Join("|", new[]
                {
                    NormalizeDrive(t.Drive),
                    t.MinFreeGB.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    t.MinFreePercent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                })));
        }

        private static string SerializeTypeOverrides(IEnumerable<DriveTypeOverride> overrides)
        {
            return string.Join(";", overrides
                .Where(o => !string.IsNullOrWhiteSpace(o.Drive) && !string.IsNullOrWhiteSpace(o.Kind))
                .OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
                .Select(o => NormalizeDrive(o.Drive) + "|" + NormalizeKind(o.Kind)));
        }

        /// <summary>
        /// Maps aliases to one canonical name, ignoring case: "cd" and "DVD" → "CD/DVD", "RamDisk"
        /// → "RAM", "Floppy" → "Diskette", "Band" → "Tape". Anything else returns "", which callers
        /// treat as no override.
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            string value = kind.Trim();
            if (value.Equals("Local", StringComparison.OrdinalIgnoreCase)) return "Local";
            if (value.Equals("Mapped", StringComparison.OrdinalIgnoreCase)) return "Mapped";
            if (value.Equals("CD/DVD", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("CD", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("DVD", StringComparison.OrdinalIgnoreCase)) return "CD/DVD";
            if (value.Equals("RAM", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("RamDisk", StringComparison.OrdinalIgnoreCase)) return "RAM";
            if (value.Equals("Diskette", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Floppy", StringComparison.OrdinalIgnoreCase)) return "Diskette";
            if (value.Equals("Tape", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Band", StringComparison.OrdinalIgnoreCase)) return "Tape";
            return "";
        }
    }

    /// <summary>
    /// An immutable per-drive threshold. IsCustom tells a stored entry apart from the global
    /// fallback that GetThreshold builds.
    /// </summary>
    internal sealed class DriveThreshold
    {
        public DriveThreshold(string drive, double minFreeGb, double minFreePercent, bool custom)
        {
            Drive = drive;
            MinFreeGB = minFreeGb;
            MinFreePercent = minFreePercent;
            IsCustom = custom;
        }

        public string Drive { get; private set; }
        public double MinFreeGB { get; private set; }
        public double MinFreePercent { get; private set; }
        public bool IsCustom { get; private set; }
    }

    internal sealed class DriveTypeOverride
    {
        public DriveTypeOverride(string drive, string kind)
        {
            Drive = drive;
            Kind = kind;
        }

        public string Drive { get; private set; }
        public string Kind { get; private set; }
    }
}
