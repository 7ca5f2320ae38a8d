/*
 * Draws a 32-pixel tray icon as a horizontal bar filled to the highest used percentage among
 * partitions not excluded from calculations. The bar is colored by state, and the bitmap is then
 * encoded as an in-memory icon file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace Festplattenwarner
{
    internal static class TrayIconFactory
    {
        private const int Size = 32;

        public static Icon Create(ScanResult result, bool active)
        {
            // With no result there are no records, so the bar stays empty.
            var records = result == null ? new PartitionRecord[0] : result.Records.Where(r => !r.IsExcludedFromCalculations).ToArray();
            var usedPercent = records.Length == 0 ? 0 : records.Max(r => r.UsedPercent);
            // Color priority: inactive first, then no result yet, then any warning, then the
            // normal state.
            var color = !active ? Color.FromArgb(142, 151, 160)
                : result == null ? Color.FromArgb(28, 100, 144)
                : result.Warnings.Count > 0 ? Color.FromArgb(212, 75, 60)
                : Color.FromArgb(45, 125, 92);

            using var bitmap = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var body = new Rectangle(2, 7, Size - 4, Size - 14);
                using var track = new SolidBrush(Color.FromArgb(238, 242, 246));
                using var fill = new SolidBrush(color);
                using var border = new Pen(color, 2.5f);
                g.FillRoundedRectangle(track, body, 5);
                // The body is 28 pixels wide, so 75 percent fills round(21.0) = 21 pixels. Values
                // outside 0 to 100 are clamped, and a width of 0 skips the fill.
                var fillWidth = (int)Math.Round(body.Width * Compat.Clamp(usedPercent / 100.0, 0.0, 1.0));
                if (fillWidth > 0)
                {
                    g.FillRoundedRectangle(fill, new Rectangle(body.X, body.Y, fillWidth, body.Height), 5);
                }
                g.DrawRoundedRectangle(border, body, 5);
            }
            return ToIcon(bitmap);
        }

        private static Icon ToIcon(Bitmap bitmap)
        {
            // A 32-bit icon file in memory: the Icon owns its data, so disposing it frees everything.
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            // Color data at 4 bytes per pixel, plus a 1-bit mask of 4 bytes per row for 32 rows.
            var imageBytes = Size * Size * 4 + Size * 4;
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)Size);
            writer.Write((byte)Size);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(40 + imageBytes);
            // Image data starts after the 6-byte header and one 16-byte directory entry.
            writer.Write(22);
            writer.Write(40);
            writer.Write(Size);
            // Icon bitmaps state double height because the height covers both the color image and
            // the mask.
            writer.Write(Size * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(imageBytes);
            writer.Write(0L);
            writer.Write(0L);
            // Rows are written bottom-up as bitmap data requires, and ToArgb written little-endian
            // gives the blue, green, red, alpha byte order.
            for (var y = Size - 1; y >= 0; y--)
            {
                for (var x = 0; x < Size; x++)
                {
                    writer.Write(bitmap.GetPixel(x, y).ToArgb());
                }
            }
            // Writes the mask rows after the color data.
            writer.Write(new byte[Size * 4]);
            writer.Flush();
            stream.Position = 0;
            return new Icon(stream);
        }
    }
}
