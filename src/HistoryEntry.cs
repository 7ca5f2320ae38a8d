/*
 * A plain mutable record of one drive's space check: the time, byte sizes, three status flags and
 * an exclusion kind.
 */
using System;

namespace Festplattenwarner
{
    internal sealed class HistoryEntry
    {
        public DateTime CheckedAt { get; set; }
        public string Drive { get; set; } = "";
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long RecycleBinBytes { get; set; }
        public bool IsWarning { get; set; }
        public bool IsMappedNetwork { get; set; }
        public bool IsIgnored { get; set; }
        /// <summary>
        /// Starts empty rather than null, as does Drive.
        /// </summary>
        public string ExclusionKind { get; set; } = "";
    }
}
