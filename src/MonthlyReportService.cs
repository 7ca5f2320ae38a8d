/*
 * Writes an HTML summary of the current month's disk history to the reports folder, with one row
 * per drive. It reads the history entries from the first day of the month onward and sorts them by
 * time. For each drive it counts the values and shows the latest time, the lowest free space, the
 * highest usage and the number of warnings. A later run in the same month overwrites the same
 * file. Any failure is logged instead of passed to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Festplattenwarner
{
    internal static class MonthlyReportService
    {
        public static void WriteCurrentMonth(AppSettings settings, Logger logger)
        {
            if (!settings.MonthlyReportEnabled)
            {
                return;
            }

            try
            {
                RuntimePaths.Ensure();
                string month = DateTime.Now.ToString("yyyy-MM");
                // The month starts at local midnight on day 1, so only entries from the current
                // calendar month are counted.
                DateTime start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                var entries = HistoryStore.ReadRecent(200000).Where(e => e.CheckedAt >= start).OrderBy(e => e.CheckedAt).ToList();
                // The file name contains only year and month, so each run replaces that month's
                // report.
                string path = Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Monatsbericht-" + month + ".html");
                File.WriteAllText(path, BuildHtml(entries, month), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                logger.Error("monthly report failed", ex);
            }
        }

        private static string BuildHtml(System.Collections.Generic.List<HistoryEntry> entries, string month)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Festplattenwarner Monatsbericht</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#232b35}table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccd3db;padding:6px 8px;text-align:right}th:first-child,td:first-child{text-align:left}th{background:#e6ebf1}</style></head><body>");
            sb.AppendLine("<h1>Festplattenwarner Monatsbericht " + month + "</h1>");
            sb.AppendLine("<table><tr><th>Laufwerk</th><th>Werte</th><th>Letzter Stand</th><th>Min frei GB</th><th>Max belegt %</th><th>Warnungen</th></tr>");
            var groups = entries.GroupBy(e => e.Drive).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var values = group.ToList();
                // Entries were sorted by time before grouping, and GroupBy keeps that order, so
                // Last is the most recent check for the drive.
                HistoryEntry last = values.Last();
                // Free space is in binary GB (1024³), matching PartitionRecord.
                double minFree = values.Min(e => e.FreeBytes / 1024d / 1024d / 1024d);
                double maxUsed = values.Max(UsedPercent);
                int warnings = values.Count(e => e.IsWarning);
                // Drive names and dates pass through HtmlEncode before they go into the markup.
                sb.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3:N1}</td><td>{4:N1}</td><td>{5}</td></tr>",
                    Html(group.Key), values.Count, Html(last.CheckedAt.ToString("yyyy-MM-dd HH:mm")), minFree, maxUsed, warnings));
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        private static double UsedPercent(HistoryEntry entry)
        {
            // Entries with no total size count as 0 % used, so they cannot raise a drive's maximum
            // by dividing by zero.
            return entry.TotalBytes <= 0 ? 0 : 100d - (entry.FreeBytes * 100d / entry.TotalBytes);
        }

        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value);
        }
    }
}
