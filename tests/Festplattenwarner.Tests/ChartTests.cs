/*
 * Renders the chart panel and the tray icon offscreen and checks their pixels for the palette
 * colors of warning, OK and excluded drives. Presence is checked by collecting the set of every
 * ARGB value in the bitmap, so position and amount don't matter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class ChartTests
    {
        private static readonly Color Warning = Color.FromArgb(212, 75, 60);
        private static readonly Color Ok = Color.FromArgb(45, 125, 92);
        private static readonly Color Excluded = Color.FromArgb(165, 172, 180);

        /// <summary>
        /// Reads every pixel once. The set keeps each color only once, so the tests can only ask
        /// whether a color appears, not how often.
        /// </summary>
        private static HashSet<int> Colors(Bitmap bitmap)
        {
            var colors = new HashSet<int>();
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    colors.Add(bitmap.GetPixel(x, y).ToArgb());
                }
            }
            return colors;
        }

        [Fact]
        public void RenderBitmapDrawsWarningsOkAndExcludedDrives()
        {
            TestData.OnUiThread(() =>
            {
                // C: has 3 of 100 GB free and is flagged as a warning, D: and E: are normal, F: is
                // excluded as CD/DVD and G: is ignored. Only the three colors below are asserted.
                var result = TestData.Result(
                    TestData.Record("C:", 100, 3, warning: true),
                    TestData.Record("D:", 100, 100),
                    TestData.Record("E:", 100, 60),
                    TestData.Record("F:", 100, 10, exclusionKind: "CD/DVD"),
                    TestData.Record("G:", 100, 20, ignored: true));
                using var chart = new ChartPanel();
                chart.SetData(result, new AppSettings { Language = "en" });

                using var bitmap = chart.RenderBitmap(900, 520);

                var colors = Colors(bitmap);
                Assert.Contains(Warning.ToArgb(), colors);
                Assert.Contains(Ok.ToArgb(), colors);
                Assert.Contains(Excluded.ToArgb(), colors);
            });
        }

        [Fact]
        public void TrayIconTellsPausedNoCheckOkAndWarningsApart()
        {
            // Creates and disposes a new icon and bitmap for each result and active flag, so the
            // calls don't share state.
            Func<ScanResult, bool, HashSet<int>> colors = (result, active) =>
            {
                using var icon = TrayIconFactory.Create(result, active);
                using var bitmap = icon.ToBitmap();
                return Colors(bitmap);
            };
            var warning = TestData.Result(TestData.Record("C:", 100, 1, warning: true), TestData.Record("D:", 100, 99, exclusionKind: "RAM"));
            var ok = TestData.Result(TestData.Record("C:", 100, 80));

            Assert.Contains(Warning.ToArgb(), colors(warning, true));
            Assert.Contains(Ok.ToArgb(), colors(ok, true));
            // When the check is not active, a warning result must not show the warning color. A
            // null result, meaning no check yet, must show neither the warning color nor the OK
            // color.
            Assert.DoesNotContain(Warning.ToArgb(), colors(warning, false));
            Assert.DoesNotContain(Ok.ToArgb(), colors(null, true));
            Assert.DoesNotContain(Warning.ToArgb(), colors(null, true));
        }
    }
}
