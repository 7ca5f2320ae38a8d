/*
 * Writes scan results and history entries to files in several formats and builds tab-separated
 * text for the clipboard. SaveTable and SaveHistory pick a writer from the file extension.
 * Delimited output passes text through Clean. HTML and ODS cells are escaped with
 * WebUtility.HtmlEncode. Numbers are formatted with N1 or N2 and therefore follow the current
 * culture, except in the XML export, where LINQ to XML writes the numeric values itself. The ODS
 * writer builds a minimal OpenDocument zip package by hand with one content table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Festplattenwarner
{
    internal static class ExportService
    {
        /// <summary>
        /// Matches the extension case-insensitively; ".csv" and any unknown extension get
        /// semicolon-separated text, and ".txt" gets tab-separated text.
        /// </summary>
        public static void SaveTable(ScanResult result, string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".csv":
                    File.WriteAllText(path, ToDelimited(result, ";"));
                    break;
                case ".txt":
                    File.WriteAllText(path, ToDelimited(result, "\t"));
                    break;
                case ".json":
                    File.WriteAllText(path, SimpleJson.PartitionRecords(result.Records));
                    break;
                case ".xml":
                    File.WriteAllText(path, ToXml(result).ToString());
                    break;
                // An ".xls" file receives an HTML table rather than a binary workbook, written
                // with an explicit UTF-8 encoding so a byte order mark is included.
                case ".xls":
                    File.WriteAllText(path, ToHtmlTable(result), Encoding.UTF8);
                    break;
                case ".ods":
                    WriteOds(result, path);
                    break;
                default:
                    File.WriteAllText(path, ToDelimited(result, ";"));
                    break;
            }
        }

        /// <summary>
        /// Produces a German header row and one tab-separated line per record; the values are not
        /// passed through Clean.
        /// </summary>
        public static string ToClipboardText(IEnumerable<PartitionRecord> records)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Laufwerk\tName\tDateisystem\tGesamt GB\tFrei GB\tFrei %\tPapierkorb GB\tStatus");
            foreach (var r in records)
            {
                sb.AppendLine($"{r.Drive}\t{r.DisplayLabel}\t{r.FileSystem}\t{r.TotalGB:N1}\t{r.FreeGB:N1}\t{r.FreePercent:N1}\t{r.RecycleBinGB:N2}\t{r.Status}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sorts by time and then by drive name, ignoring case. ".html", ".htm" and ".xls" get an
        /// HTML table, ".txt" gets tab-separated text, and any other extension gets
        /// semicolon-separated text.
        /// </summary>
        public static void SaveHistory(IEnumerable<HistoryEntry> entries, string path)
        {
            var ordered = entries.OrderBy(e => e.CheckedAt).ThenBy(e => e.Drive, StringComparer.OrdinalIgnoreCase).ToList();
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".html" || ext == ".htm" || ext == ".xls")
            {
                File.WriteAllText(path, ToHistoryHtml(ordered), Encoding.UTF8);
            }
            else
            {
                File.WriteAllText(path, ToHistoryDelimited(ordered, ext == ".txt" ? "\t" : ";"));
            }
        }

        private static string ToHistoryDelimited(IEnumerable<HistoryEntry> entries, string delimiter)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter, new[] { "Zeit", "Laufwerk", "Gesamt GB", "Frei GB", "Frei %", "Belegt %", "Papierkorb GB", "Ausschlussgrund", "Warnung" }));
            foreach (var e in entries)
            {
                // Dividing three times by 1024 converts bytes to binary gigabytes; 536870912000
                // bytes gives 500.0.
                var totalGb = e.TotalBytes / 1024d / 1024d / 1024d;
                var freeGb = e.FreeBytes / 1024d / 1024d / 1024d;
                // A total of zero or less yields 0 % free and therefore 100 % used, which avoids
                // dividing by zero.
                var freePercent = e.TotalBytes <= 0 ? 0 : e.FreeBytes * 100d / e.TotalBytes;
                var usedPercent = 100d - freePercent;
                var recycleGb = e.RecycleBinBytes / 1024d / 1024d / 1024d;
                sb.AppendLine(string.Join(delimiter, new[]
                {
                    e.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    Clean(e.Drive),
                    string.Format("{0:N1}", totalGb),
                    string.Format("{0:N1}", freeGb),
                    string.Format("{0:N1}", freePercent),
                    string.Format("{0:N1}", usedPercent),
                    string.Format("{0:N2}", recycleGb),
                    Clean(e.ExclusionKind),
                    e.IsWarning ? "1" : "0"
                }));
            }
            return sb.ToString();
        }

        private static string ToHistoryHtml(IEnumerable<HistoryEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">");
            sb.AppendLine("<tr><th>Zeit</th><th>Laufwerk</th><th>Gesamt GB</th><th>Frei GB</th><th>Frei %</th><th>Belegt %</th><th>Papierkorb GB</th><th>Ausschlussgrund</th><th>Warnung</th></tr>");
            foreach (var e in entries)
            {
                var totalGb = e.TotalBytes / 1024d / 1024d / 1024d;
                var freeGb = e.FreeBytes / 1024d / 1024d / 1024d;
                var freePercent = e.TotalBytes <= 0 ? 0 : e.FreeBytes * 100d / e.TotalBytes;
                var usedPercent = 100d - freePercent;
                var recycleGb = e.RecycleBinBytes / 1024d / 1024d / 1024d;
                sb.AppendLine($"<tr><td>{Html(e.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"))}</td><td>{Html(e.Drive)}</td><td>{totalGb:N1}</td><td>{freeGb:N1}</td><td>{freePercent:N1}</td><td>{usedPercent:N1}</td><td>{recycleGb:N2}</td><td>{Html(e.ExclusionKind)}</td><td>{(e.IsWarning ? "1" : "0")}</td></tr>");
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Gives one row per record with twelve columns, including the used space and the message
        /// that the HTML and ODS exports leave out.
        /// </summary>
        private static string ToDelimited(ScanResult result, string delimiter)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter, new[] { "Laufwerk", "Name", "Dateisystem", "Ausschlussgrund", "Gesamt GB", "Frei GB", "Frei %", "Belegt GB", "Papierkorb GB", "Papierkorb Objekte", "Status", "Meldung" }));
            foreach (var r in result.Records)
            {
                sb.AppendLine(string.Join(delimiter, new[]
                {
                    Clean(r.Drive),
                    Clean(r.DisplayLabel),
                    Clean(r.FileSystem),
                    Clean(r.ExclusionKind),
                    r.TotalGB.ToString("N1"),
                    r.FreeGB.ToString("N1"),
                    r.FreePercent.ToString("N1"),
                    r.UsedGB.ToString("N1"),
                    r.RecycleBinGB.ToString("N2"),
                    r.RecycleBinItems.ToString(),
                    Clean(r.Status),
                    Clean(r.Message)
                }));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The root carries the scan time in the sortable "s" pattern; each record becomes a
        /// Partition element keyed by its drive attribute, with raw double values instead of
        /// rounded strings.
        /// </summary>
        private static XDocument ToXml(ScanResult result)
        {
            return new XDocument(
                new XElement("Festplattenwarner",
                    new XAttribute("checkedAt", result.CheckedAt.ToString("s")),
                    result.Records.Select(r => new XElement("Partition",
                        new XAttribute("drive", r.Drive),
                        new XElement("VolumeLabel", r.DisplayLabel),
                        new XElement("FileSystem", r.FileSystem),
                        new XElement("ExclusionKind", r.ExclusionKind),
                        new XElement("TotalGB", r.TotalGB),
                        new XElement("FreeGB", r.FreeGB),
                        new XElement("FreePercent", r.FreePercent),
                        new XElement("RecycleBinGB", r.RecycleBinGB),
                        new XElement("RecycleBinItems", r.RecycleBinItems),
                        new XElement("Status", r.Status),
                        new XElement("Message", r.Message)))));
        }

        private static string ToHtmlTable(ScanResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">");
            sb.AppendLine("<tr><th>Laufwerk</th><th>Name</th><th>Dateisystem</th><th>Ausschlussgrund</th><th>Gesamt GB</th><th>Frei GB</th><th>Frei %</th><th>Papierkorb GB</th><th>Status</th></tr>");
            foreach (var r in result.Records)
            {
                sb.AppendLine($"<tr><td>{Html(r.Drive)}</td><td>{Html(r.DisplayLabel)}</td><td>{Html(r.FileSystem)}</td><td>{Html(r.ExclusionKind)}</td><td>{r.TotalGB:N1}</td><td>{r.FreeGB:N1}</td><td>{r.FreePercent:N1}</td><td>{r.RecycleBinGB:N2}</td><td>{Html(r.Status)}</td></tr>");
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// An existing file is deleted first because ZipFile.Open in Create mode does not overwrite
        /// an existing file.
        /// </summary>
        private static void WriteOds(ScanResult result, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // OpenDocument expects the mimetype entry to come first and to be stored
                // uncompressed, so it is written before any other entry with NoCompression and
                // ASCII text.
                using (var mimeStream = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
                using (var mimeWriter = new StreamWriter(mimeStream, Encoding.ASCII))
                {
                    mimeWriter.Write("application/vnd.oasis.opendocument.spreadsheet");
                }

                // Each entry's writer is disposed before the next CreateEntry call, because a zip
                // archive in Create mode allows only one entry stream to be open at a time.
                using (var manifestStream = zip.CreateEntry("META-INF/manifest.xml").Open())
                using (var manifestWriter = new StreamWriter(manifestStream, Encoding.UTF8))
                {
                    manifestWriter.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
                }

                using (var contentStream = zip.CreateEntry("content.xml").Open())
                using (var contentWriter = new StreamWriter(contentStream, Encoding.UTF8))
                {
                    contentWriter.Write(BuildOdsContent(result));
                }
            }
        }

        /// <summary>
        /// Builds a single sheet named "Festplattenwarner" with a header row and one row per
        /// record; every cell is typed as a string, including the formatted numbers.
        /// </summary>
        private static string BuildOdsContent(ScanResult result)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:spreadsheet><table:table table:name=\"Festplattenwarner\">");
            AddOdsRow(sb, new[] { "Laufwerk", "Name", "Dateisystem", "Ausschlussgrund", "Gesamt GB", "Frei GB", "Frei %", "Papierkorb GB", "Status" });
            foreach (var r in result.Records)
            {
                AddOdsRow(sb, new[] { r.Drive, r.DisplayLabel, r.FileSystem, r.ExclusionKind, $"{r.TotalGB:N1}", $"{r.FreeGB:N1}", $"{r.FreePercent:N1}", $"{r.RecycleBinGB:N2}", r.Status });
            }
            sb.Append("</table:table></office:spreadsheet></office:body></office:document-content>");
            return sb.ToString();
        }

        /// <summary>
        /// Each value is HTML-encoded so characters such as "&lt;" or "&amp;" in a label do not
        /// break the XML.
        /// </summary>
        private static void AddOdsRow(StringBuilder sb, IEnumerable<string> cells)
        {
            sb.Append("<table:table-row>");
            foreach (var cell in cells)
            {
                sb.Append("<table:table-cell office:value-type=\"string\"><text:p>");
                sb.Append(Html(cell));
                sb.Append("</text:p></table:table-cell>");
            }
            sb.Append("</table:table-row>");
        }

        /// <summary>
        /// Replaces line breaks with spaces and semicolons with commas so a value cannot split a
        /// row or add a column in semicolon output; for example "a;b" becomes "a,b".
        /// </summary>
        private static string Clean(string value)
        {
            return value.Replace("\r", " ").Replace("\n", " ").Replace(";", ",");
        }

        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value);
        }
    }
}
