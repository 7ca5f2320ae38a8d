/*
 * Exports a fixed two-drive scan, a two-entry history and the chart, then reads the files back.
 * For tables it checks the delimiters and the German headers for each extension, and it also
 * checks XML elements, the HTML written as .xls, the zip entries of .ods, SVG elements and image
 * sizes after a reload.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// C: has 5 of 100 GB free and warns. Z: is excluded as mapped, and its display name gains
        /// " (Mapped)".
        /// </summary>
        private static readonly ScanResult Result = TestData.Result(TestData.Record("C:", 100, 5, warning: true), TestData.Record("Z:", 200, 150, exclusionKind: "Mapped"));

        [Fact]
        public void TableExportsEveryFormat()
        {
            var folder = TestData.FreshRoot();
            // SaveTable picks the format from the file extension, so the same result is written
            // once per extension.
            Func<string, string> save = extension =>
            {
                var path = Path.Combine(folder, "table" + extension);
                ExportService.SaveTable(Result, path);
                return path;
            };

            var csv = File.ReadAllLines(save(".csv"));
            // CSV uses semicolons and German column names. The empty exclusion column for C: shows
            // as ";;".
            Assert.StartsWith("Laufwerk;Name;Dateisystem;Ausschlussgrund;", csv[0]);
            Assert.StartsWith("C:;Disk C:;NTFS;;", csv[1]);
            // The .txt table is tab-separated. Index 2 is Z:, which places the header at 0 and C:
            // at 1.
            Assert.StartsWith("Z:\tDisk Z: (Mapped)\tNTFS\tMapped\t", File.ReadAllLines(save(".txt"))[2]);
            var xml = XDocument.Load(save(".xml"));
            Assert.Equal(new[] { "C:", "Z:" }, xml.Root.Elements("Partition").Select(p => (string)p.Attribute("drive")));
            // The .xls file holds HTML table markup, so it is checked as text.
            Assert.Contains("<td>C:</td><td>Disk C:</td><td>NTFS</td>", File.ReadAllText(save(".xls")));
            using (var ods = ZipFile.OpenRead(save(".ods")))
            using (var reader = new StreamReader(ods.GetEntry("content.xml").Open()))
            {
                // The .ods file must be a zip with a "mimetype" entry holding exactly the
                // OpenDocument spreadsheet type, and the status text in content.xml is German.
                Assert.Equal("application/vnd.oasis.opendocument.spreadsheet", new StreamReader(ods.GetEntry("mimetype").Open()).ReadToEnd());
                Assert.Contains("<text:p>Warnung</text:p>", reader.ReadToEnd());
            }
        }

        [Fact]
        public void HistoryExportsDelimitedAndHtml()
        {
            var folder = TestData.FreshRoot();
            // The entries are given newer-first. Shifting left by 30 multiplies by 2^30, so 100L
            // << 30 is 100 GiB in bytes.
            var entries = new[]
            {
                new HistoryEntry { CheckedAt = new DateTime(2026, 5, 2, 8, 0, 0), Drive = "D:", TotalBytes = 100L << 30, FreeBytes = 50L << 30 },
                new HistoryEntry { CheckedAt = new DateTime(2026, 5, 1, 8, 0, 0), Drive = "C:", TotalBytes = 100L << 30, FreeBytes = 25L << 30, IsWarning = true }
            };
            foreach (var extension in new[] { ".csv", ".txt", ".html", ".xls" })
            {
                ExportService.SaveHistory(entries, Path.Combine(folder, "history" + extension));
            }

            Assert.StartsWith("2026-05-01 08:00:00;C:;", File.ReadAllLines(Path.Combine(folder, "history.csv"))[1]);
            // The C: line ends with a tab and 1, which is its warning flag.
            Assert.EndsWith("\t1", File.ReadAllLines(Path.Combine(folder, "history.txt"))[1]);
            Assert.Contains("<td>2026-05-02 08:00:00</td><td>D:</td>", File.ReadAllText(Path.Combine(folder, "history.html")));
            // The .xls history is byte-for-byte the same text as the .html one.
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "history.html")), File.ReadAllText(Path.Combine(folder, "history.xls")));
        }

        [Fact]
        public void ChartExportsSvgAndImages()
        {
            TestData.OnUiThread(() =>
            {
                using var chart = new ChartPanel();
                chart.SetData(Result, new AppSettings { Language = "en" });
                // Parsing with XDocument fails unless the SVG is well-formed XML.
                var svg = XDocument.Parse(chart.BuildSvg(900, 520));
                Assert.Contains(svg.Descendants(), e => e.Name.LocalName == "rect" && (string)e.Attribute("fill") == "#d64b3c");
                // An excluded drive still gets a text label with its display name.
                Assert.Contains(svg.Descendants(), e => e.Name.LocalName == "text" && e.Value == "Z: Disk Z: (Mapped)");

                var folder = TestData.FreshRoot();
                using var bitmap = chart.RenderBitmap(900, 520);
                // Each format is saved and loaded again, and must keep the requested 900x520 size.
                // ImageFormat.ToString supplies the file extension.
                foreach (var format in new[] { System.Drawing.Imaging.ImageFormat.Png, System.Drawing.Imaging.ImageFormat.Jpeg, System.Drawing.Imaging.ImageFormat.Bmp })
                {
                    var path = Path.Combine(folder, "chart." + format);
                    bitmap.Save(path, format);
                    using var loaded = Image.FromFile(path);
                    Assert.Equal(new Size(900, 520), loaded.Size);
                }
            });
        }
    }
}
