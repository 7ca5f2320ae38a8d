/*
 * Queries physical disks through a PowerShell pipeline that combines Get-PhysicalDisk with
 * Get-StorageReliabilityCounter and prints CSV. That CSV is parsed into one dictionary per disk,
 * keyed by the Columns names. CheckHealthWarnings turns these rows into warning texts for
 * unhealthy or hot disks, and CreateReport writes them as an HTML table into the reports folder.
 * Both go through ReadDisks, which starts a new PowerShell process on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Festplattenwarner
{
    internal static class SmartReportService
    {
        /// <summary>
        /// Temperatures at or above this value, in degrees Celsius, produce a warning.
        /// </summary>
        private const double HotCelsius = 55;
        private const int TimeoutMilliseconds = 60000;
        private static readonly string[] Columns = { "FriendlyName", "MediaType", "HealthStatus", "OperationalStatus", "Temperature", "TemperatureMax", "Wear", "PowerOnHours" };
        /// <summary>
        /// The script contains no double quotes, so wrapping it in one pair of them keeps it a
        /// single -Command argument. SilentlyContinue lets disks without reliability counters still
        /// appear, with empty counter fields.
        /// </summary>
        private const string Script =
            "Get-PhysicalDisk | ForEach-Object { $c = $_ | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue; " +
            "[pscustomobject]@{ FriendlyName = $_.FriendlyName; MediaType = $_.MediaType; HealthStatus = $_.HealthStatus; " +
            "OperationalStatus = ($_.OperationalStatus -join ' '); Temperature = $c.Temperature; TemperatureMax = $c.TemperatureMax; " +
            "Wear = $c.Wear; PowerOnHours = $c.PowerOnHours } } | ConvertTo-Csv -NoTypeInformation";

        /// <summary>
        /// Failures while reading disks are logged and return an empty list instead of throwing.
        /// The texts are German only when language is exactly "de".
        /// </summary>
        public static List<string> CheckHealthWarnings(Logger logger, string language)
        {
            List<Dictionary<string, string>> disks;
            try
            {
                disks = ReadDisks();
            }
            catch (Exception ex)
            {
                logger.Error("smart check failed", ex);
                return new List<string>();
            }

            var de = language == "de";
            var title = I18n.T(language, "SmartWarningTitle");
            var warnings = new List<string>();
            foreach (var disk in disks)
            {
                var name = disk["FriendlyName"];
                var health = disk["HealthStatus"];
                // An empty or unknown status also counts as not healthy and yields a warning.
                if (!health.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add(de ? $"{title}: {name} meldet Zustand {health}" : $"{title}: {name} reports health {health}");
                }

                double temperature;
                // An empty Temperature, as when no counter was available, fails TryParse and gives
                // no warning. A reading of 55.4 passes and is shown as 55 by the N0 format.
                if (double.TryParse(disk["Temperature"], NumberStyles.Float, CultureInfo.InvariantCulture, out temperature) && temperature >= HotCelsius)
                {
                    warnings.Add(de ? $"{title}: {name} ist {temperature:N0} °C warm" : $"{title}: {name} is at {temperature:N0} °C");
                }
            }
            return warnings;
        }

        public static string CreateReport(Logger logger)
        {
            // Unlike in CheckHealthWarnings, errors from ReadDisks propagate to the caller here.
            var disks = ReadDisks();
            RuntimePaths.Ensure();
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Festplattenwarner SMART/Temperatur</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#232b35}table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccd3db;padding:6px 8px;text-align:left}th{background:#e6ebf1}</style></head><body>");
            sb.AppendLine("<h1>Festplattenwarner SMART/Temperatur " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</h1>");
            sb.AppendLine("<table><tr>" + string.Concat(Columns.Select(c => "<th>" + c + "</th>")) + "</tr>");
            foreach (var disk in disks)
            {
                // Cell values come from PowerShell output and are HTML-encoded; the header cells
                // use the fixed Columns names.
                sb.AppendLine("<tr>" + string.Concat(Columns.Select(c => "<td>" + WebUtility.HtmlEncode(disk[c]) + "</td>")) + "</tr>");
            }
            sb.AppendLine("</table></body></html>");
            var path = Path.Combine(RuntimePaths.Reports, "Festplattenwarner-SMART-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            logger.Info("smart report written disks=" + disks.Count + " path=" + path);
            return path;
        }

        private static List<Dictionary<string, string>> ReadDisks()
        {
            var info = new ProcessStartInfo("powershell", "-NoProfile -NonInteractive -Command \"" + Script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                // Standard output is read asynchronously before waiting, so a full output pipe
                // cannot block the process while WaitForExit runs.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(TimeoutMilliseconds))
                {
                    // After the 60-second timeout the process is killed and a TimeoutException is
                    // thrown.
                    process.Kill();
                    throw new TimeoutException("PowerShell did not answer within " + TimeoutMilliseconds / 1000 + " s.");
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("PowerShell storage cmdlets failed with exit code " + process.ExitCode + ".");
                }

                // Empty lines are dropped, and the first remaining line is the CSV header written
                // by ConvertTo-Csv.
                var lines = output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                {
                    throw new InvalidOperationException("PowerShell printed no disk list.");
                }
                var header = SplitCsv(lines[0]);
                return lines.Skip(1)
                    .Select(SplitCsv)
                    .Select(fields => Columns.ToDictionary(c => c, c =>
                    {
                        var index = header.IndexOf(c);
                        return index >= 0 && index < fields.Count ? fields[index] : "";
                    }))
                    .ToList();
            }
        }

        /// <summary>
        /// Splits one CSV line on commas outside quotes, and a doubled quote inside a quoted field
        /// becomes one quote; e.g. "a ""b""",c gives the fields a "b" and c.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(line[i]);
                }
            }
            // The last field has no trailing comma, so it is added after the loop; an empty line
            // yields one empty field.
            fields.Add(field.ToString());
            return fields;
        }
    }
}
