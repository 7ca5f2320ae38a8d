/*
 * Scans drives for free space and optionally frees recycle-bin space on drives that fall below
 * their thresholds. Scan normalizes the settings and takes a first pass with ScanWithoutCleanup.
 * If auto-emptying is on and any record warns, it asks RecycleBinService to empty the bin of each
 * warning drive that holds recycle-bin bytes. If at least one bin was emptied, a second pass
 * replaces the result. ScanWithoutCleanup checks only ready drives and applies per-drive type
 * overrides, ignore rules and thresholds from AppSettings. Results and outcomes go to the injected
 * Logger.
 */
using System;
using System.IO;
using System.Linq;

namespace Festplattenwarner
{
    internal sealed class DiskScanner
    {
        private readonly Logger logger;

        public DiskScanner(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Normalize runs before anything reads the settings, so both scan passes see the same
        /// normalized values.
        /// </summary>
        public ScanResult Scan(AppSettings settings)
        {
            settings.Normalize();
            var result = ScanWithoutCleanup(settings);
            var warningRecords = result.Records.Where(r => r.IsWarning).ToList();
            if (settings.AutoEmptyRecycleBinOnLowSpace && warningRecords.Count > 0)
            {
                var emptied = false;
                // Only drives that warn and hold recycle-bin bytes are emptied; a warning drive
                // with an empty bin is skipped without a log line.
                foreach (var record in warningRecords.Where(r => r.RecycleBinBytes > 0))
                {
                    // Record.Drive had its trailing backslash trimmed during the scan, so the
                    // backslash is appended again to form a root path such as "C:\".
                    if (RecycleBinService.Empty(record.Drive + "\\"))
                    {
                        logger.Warn($"recycle bin emptied drive={record.Drive} bytes={record.RecycleBinBytes}");
                        emptied = true;
                    }
                    else
                    {
                        logger.Warn($"recycle bin empty failed drive={record.Drive}");
                    }
                }

                // Rescanning makes the returned free space reflect what was freed; the flag is set
                // on the new result because the first one is discarded.
                if (emptied)
                {
                    result = ScanWithoutCleanup(settings);
                    result.RecycleBinWasEmptied = true;
                }
            }

            logger.Info($"scan completed warnings={result.Warnings.Count} recycleBytes={result.TotalRecycleBinBytes}");
            return result;
        }

        /// <summary>
        /// Builds one record per ready drive, in drive-name order, and adds only the recycle-bin
        /// bytes of non-excluded drives to the total.
        /// </summary>
        private static ScanResult ScanWithoutCleanup(AppSettings settings)
        {
            var result = new ScanResult { CheckedAt = DateTime.Now };
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady).OrderBy(d => d.Name))
            {
                var recycle = RecycleBinService.Query(drive.Name);
                // Trimming turns "C:\" into "C:", the form used as the key for overrides, ignore
                // rules, thresholds and exported drive names.
                var driveName = drive.Name.TrimEnd('\\');
                var typeOverride = settings.GetDriveTypeOverride(driveName);
                // An override of "Local" (any case) forces the drive to count as local and skips
                // classification; any other non-empty override is used as the exclusion kind
                // verbatim; only an empty override falls back to DriveClassifier.
                var exclusionKind = typeOverride.Equals("Local", StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : typeOverride.Length > 0
                        ? typeOverride
                        : DriveClassifier.ExclusionKind(drive);
                // For excluded drives the FileSystem column holds the exclusion kind, such as
                // "Mapped", instead of the file system format.
                var record = new PartitionRecord
                {
                    Drive = driveName,
                    VolumeLabel = SafeGet(() => drive.VolumeLabel),
                    FileSystem = string.IsNullOrWhiteSpace(exclusionKind) ? SafeGet(() => drive.DriveFormat) : exclusionKind,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.AvailableFreeSpace,
                    RecycleBinBytes = recycle.Item1,
                    RecycleBinItems = recycle.Item2,
                    IsMappedNetwork = exclusionKind.Equals("Mapped", StringComparison.OrdinalIgnoreCase),
                    ExclusionKind = exclusionKind
                };
                record.IsIgnored = settings.IsDriveIgnored(record.Drive);

                var threshold = settings.GetThreshold(record.Drive);
                // Either test alone triggers a warning: with 40 GB free on a 500 GB drive (8 %)
                // and a threshold of 10 GB / 10 %, the percent test fires although the GB test
                // passes.
                record.IsWarning = !record.IsExcludedFromCalculations &&
                                   (record.FreeGB < threshold.MinFreeGB || record.FreePercent < threshold.MinFreePercent);

                // The branches are exclusive, so a warning message takes priority over the mapped,
                // special and ignored notes, and the language check is an exact match on "de".
                if (record.IsWarning)
                {
                    record.Message = settings.Language == "de"
                        ? $"Nur {record.FreeGB:N1} GB frei ({record.FreePercent:N1}%), Schwelle {threshold.MinFreeGB:N1} GB / {threshold.MinFreePercent:N1}%"
                        : $"Only {record.FreeGB:N1} GB free ({record.FreePercent:N1}%), threshold {threshold.MinFreeGB:N1} GB / {threshold.MinFreePercent:N1}%";
                    result.Warnings.Add($"{record.Drive}: {record.Message}");
                }
                else if (record.IsMappedNetwork)
                {
                    record.Message = settings.Language == "de"
                        ? "Gemapptes Laufwerk; grau dargestellt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt."
                        : "Mapped drive; shown in gray and excluded from totals, warnings and forecasts.";
                }
                else if (record.IsSpecialExcluded)
                {
                    record.Message = settings.Language == "de"
                        ? $"{record.ExclusionKind}-Laufwerk; grau dargestellt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt."
                        : $"{record.ExclusionKind} drive; shown in gray and excluded from totals, warnings and forecasts.";
                }
                else if (record.IsIgnored)
                {
                    record.Message = settings.Language == "de"
                        ? "Ignoriertes Laufwerk; nicht in Summen, Warnungen oder Prognosen beruecksichtigt."
                        : "Ignored drive; excluded from totals, warnings and forecasts.";
                }

                if (!record.IsExcludedFromCalculations)
                {
                    result.TotalRecycleBinBytes += record.RecycleBinBytes;
                }
                result.Records.Add(record);
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string when the getter throws, so one unreadable label or format does
        /// not abort the whole scan.
        /// </summary>
        private static string SafeGet(Func<string> getter)
        {
            try { return getter(); }
            catch { return ""; }
        }
    }
}
