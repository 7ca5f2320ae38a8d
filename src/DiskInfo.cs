/*
 * Carries the results of one disk check. PartitionRecord holds one drive's raw byte counts and
 * flags and works out the sizes, percentages, labels and status text shown to the user; ScanResult
 * gathers all records with the warning texts and the recycle-bin totals.
 */
using System;
using System.Collections.Generic;

namespace Festplattenwarner
{
    internal sealed class PartitionRecord
    {
        public string Drive { get; set; } = "";
        public string VolumeLabel { get; set; } = "";
        public string FileSystem { get; set; } = "";
        /// <summary>
        /// Non-empty marks the drive as specially excluded; the text becomes its status and label
        /// suffix.
        /// </summary>
        public string ExclusionKind { get; set; } = "";
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long RecycleBinBytes { get; set; }
        public long RecycleBinItems { get; set; }
        public bool RecycleBinEmptied { get; set; }
        public bool IsWarning { get; set; }
        public bool IsMappedNetwork { get; set; }
        public bool IsIgnored { get; set; }
        public string Message { get; set; } = "";

        /// <summary>
        /// Uses binary units (1024³ bytes per GB) rounded to one decimal, so 536870912000 bytes
        /// shows as 500.0.
        /// </summary>
        public double TotalGB { get { return Math.Round(TotalBytes / 1024d / 1024d / 1024d, 1); } }
        public double FreeGB { get { return Math.Round(FreeBytes / 1024d / 1024d / 1024d, 1); } }
        public double UsedGB { get { return Math.Round((TotalBytes - FreeBytes) / 1024d / 1024d / 1024d, 1); } }
        /// <summary>
        /// The recycle bin uses two decimals, so small sizes such as 0.05 GB are not shown as zero.
        /// </summary>
        public double RecycleBinGB { get { return Math.Round(RecycleBinBytes / 1024d / 1024d / 1024d, 2); } }

        public double TotalTB { get { return Math.Round(TotalBytes / 1024d / 1024d / 1024d / 1024d, 1); } }
        public double FreeTB { get { return Math.Round(FreeBytes / 1024d / 1024d / 1024d / 1024d, 1); } }
        public double UsedTB { get { return Math.Round((TotalBytes - FreeBytes) / 1024d / 1024d / 1024d / 1024d, 1); } }
        /// <summary>
        /// A drive with no total size reports 0 % free instead of dividing by zero. For 500 GB
        /// total and 12.5 GB free the result is 2.5.
        /// </summary>
        public double FreePercent { get { return TotalBytes <= 0 ? 0 : Math.Round(FreeBytes * 100d / TotalBytes, 1); } }
        /// <summary>
        /// Derived from the already rounded FreePercent, so the two always add up to exactly 100:
        /// 2.5 free gives 97.5 used.
        /// </summary>
        public double UsedPercent { get { return Math.Round(100d - FreePercent, 1); } }
        public bool IsSpecialExcluded { get { return !string.IsNullOrWhiteSpace(ExclusionKind); } }
        public bool IsExcludedFromCalculations { get { return IsSpecialExcluded || IsIgnored; } }
        public string ExclusionSuffix { get { return IsSpecialExcluded ? " (" + ExclusionKind + ")" : ""; } }
        /// <summary>
        /// Label "Data" with exclusion "RAM" gives "Data (RAM)"; with no label it gives "(RAM)",
        /// and with neither it is empty.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(VolumeLabel))
                {
                    return VolumeLabel + ExclusionSuffix;
                }
                return ExclusionSuffix.Trim();
            }
        }
        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(DisplayLabel) ? Drive : Drive + " " + DisplayLabel; }
        }
        /// <summary>
        /// Priority is ignored, then the exclusion kind, then warning, then OK.
        /// </summary>
        public string Status
        {
            get { return IsIgnored ? "Ignoriert" : (IsSpecialExcluded ? ExclusionKind : (IsWarning ? "Warnung" : "OK")); }
        }
    }

    internal sealed class ScanResult
    {
        public DateTime CheckedAt { get; set; } = DateTime.Now;
        public List<PartitionRecord> Records { get; set; } = new List<PartitionRecord>();
        public List<string> Warnings { get; set; } = new List<string>();
        public long TotalRecycleBinBytes { get; set; }
        public bool RecycleBinWasEmptied { get; set; }
    }
}
