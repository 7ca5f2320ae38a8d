/*
 * Keeps a history of scans as a JSON Lines file at RuntimePaths.HistoryJsonl. Append adds one
 * serialized HistoryEntry per partition record, and every line from one scan shares that scan's
 * CheckedAt. ReadRecent reads back the newest lines and turns them into entries through
 * SimpleJson, returning an empty list when the file is absent or reading fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Festplattenwarner
{
    internal static class HistoryStore
    {
        public static void Append(ScanResult result)
        {
            // RuntimePaths.Ensure is called before the file is opened, and AppendText creates the
            // file when it does not exist yet.
            RuntimePaths.Ensure();
            using (var writer = File.AppendText(RuntimePaths.HistoryJsonl))
            {
                foreach (var r in result.Records)
                {
                    var entry = new HistoryEntry
                    {
                        CheckedAt = result.CheckedAt,
                        Drive = r.Drive,
                        TotalBytes = r.TotalBytes,
                        FreeBytes = r.FreeBytes,
                        RecycleBinBytes = r.RecycleBinBytes,
                        IsWarning = r.IsWarning,
                        IsMappedNetwork = r.IsMappedNetwork,
                        IsIgnored = r.IsIgnored,
                        ExclusionKind = r.ExclusionKind
                    };
                    writer.WriteLine(SimpleJson.History(entry));
                }
            }
        }

        /// <summary>
        /// Returns at most maxLines entries, oldest first; blank lines and lines that
        /// SimpleJson.ReadHistory returns null for still count toward the limit.
        /// </summary>
        public static List<HistoryEntry> ReadRecent(int maxLines = 5000)
        {
            try
            {
                if (!File.Exists(RuntimePaths.HistoryJsonl))
                {
                    return new List<HistoryEntry>();
                }

                var lines = File.ReadLines(RuntimePaths.HistoryJsonl).Reverse().Take(maxLines).Reverse();
                var entries = new List<HistoryEntry>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var entry = SimpleJson.ReadHistory(line);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }
                return entries;
            }
            catch
            {
                return new List<HistoryEntry>();
            }
        }
    }
}
