/*
 * Draws a disk-usage chart in two modes: a table of partitions with usage bars taken from a
 * ScanResult, or a line chart of used percent over time for one drive. SetData and SetHistory
 * switch the mode and replace the data, and painting, bitmap rendering and SVG export all read the
 * same fields. In overview mode each paint records where the two scale buttons sit, and a later
 * click checks those spots, updates settings.ChartScaleMode and raises ScaleModeChanged. In
 * history mode a 50 ms timer repaints the chart and every 3 seconds swaps its vertical scale
 * between the full 0–100% range and a range fitted to the data, easing the change over 700 ms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class ChartPanel : Panel
    {
        /// <summary>
        /// Scan data for the overview mode; it is null in history mode or before the first scan,
        /// and the overview then draws an empty list.
        /// </summary>
        private ScanResult? result;
        /// <summary>
        /// Settings object shared with the caller; SetScaleMode writes ChartScaleMode straight into
        /// it.
        /// </summary>
        private AppSettings settings = new AppSettings();
        /// <summary>
        /// Selects which view DrawChart, BuildSvg and OnMouseClick use; only SetData and SetHistory
        /// change it.
        /// </summary>
        private bool historyMode;
        private string historyDrive = "";
        private string historyLabel = "";
        /// <summary>
        /// History for one drive, sorted by CheckedAt, holding only entries with TotalBytes above
        /// zero; SetHistory builds it and SetData clears it.
        /// </summary>
        private List<HistoryEntry> history = new List<HistoryEntry>();
        /// <summary>
        /// Runs for the whole life of the panel, but AdvanceHistoryScaleAnimation does nothing
        /// unless history mode has at least two points.
        /// </summary>
        private readonly Timer historyAnimationTimer = new Timer();
        /// <summary>
        /// Time of the last swap of the scale target; a new swap happens once 3 seconds have passed
        /// since this value.
        /// </summary>
        private DateTime historyLastSwitch = DateTime.Now;
        /// <summary>
        /// Start of the current 700 ms eased transition that HistoryZoomBlend measures from.
        /// </summary>
        private DateTime historyTransitionStart = DateTime.Now;
        /// <summary>
        /// Hit areas for the scale buttons, written by DrawScaleButtons during each overview paint
        /// and read by OnMouseClick.
        /// </summary>
        private Rectangle percentButtonBounds;
        private Rectangle storageButtonBounds;
        /// <summary>
        /// Zoom values run from 0, the full 0–100% scale, to 1, the range fitted to the data; the
        /// animation blends from the From value to the To value.
        /// </summary>
        private double historyZoomFrom;
        private double historyZoomTo;

        /// <summary>
        /// Raised with "percent" or "storage" only when a button click actually changes the stored
        /// mode.
        /// </summary>
        public event Action<string>? ScaleModeChanged;

        public ChartPanel()
        {
            // Double buffering stops flicker when the timer repaints 20 times a second, and
            // ResizeRedraw repaints the whole panel whenever its size changes.
            DoubleBuffered = true;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(35, 43, 53);
            SetStyle(ControlStyles.ResizeRedraw, true);
            historyAnimationTimer.Interval = 50;
            historyAnimationTimer.Tick += (_, _) => AdvanceHistoryScaleAnimation();
            historyAnimationTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the timer stops further ticks, which would otherwise call Invalidate
                // on a disposed control.
                historyAnimationTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Switches to overview mode; the button hit areas stay as they were until the next paint
        /// sets them again.
        /// </summary>
        public void SetData(ScanResult newResult, AppSettings newSettings)
        {
            result = newResult;
            settings = newSettings;
            historyMode = false;
            history.Clear();
            Invalidate();
        }

        /// <summary>
        /// Switches to history mode for one partition and resets the zoom to the full scale, so the
        /// first swap to the fitted scale comes 3 seconds later.
        /// </summary>
        public void SetHistory(PartitionRecord record, IEnumerable<HistoryEntry> entries, AppSettings newSettings)
        {
            result = null;
            settings = newSettings;
            historyMode = true;
            historyDrive = record.Drive;
            historyLabel = record.DisplayLabel;
            historyZoomFrom = 0;
            historyZoomTo = 0;
            historyLastSwitch = DateTime.Now;
            historyTransitionStart = DateTime.Now;
            // Keeps only entries for this drive, comparing without regard to case, and drops
            // entries with no total size so that UsedPercent never divides by zero. Sorting by
            // time puts the first entry on the left edge.
            history = entries
                .Where(e => e.Drive.Equals(record.Drive, StringComparison.OrdinalIgnoreCase))
                .Where(e => e.TotalBytes > 0)
                .OrderBy(e => e.CheckedAt)
                .ToList();
            Invalidate();
        }

        /// <summary>
        /// Timer callback. Each tick triggers a repaint so the eased blend moves forward, and every
        /// 3 seconds it picks the opposite zoom target.
        /// </summary>
        private void AdvanceHistoryScaleAnimation()
        {
            if (!historyMode || history.Count < 2)
            {
                return;
            }

            var now = DateTime.Now;
            if ((now - historyLastSwitch).TotalSeconds >= 3)
            {
                // The new transition starts from the value blended at this moment, so a swap that
                // comes mid-transition continues smoothly instead of jumping.
                historyZoomFrom = HistoryZoomBlend();
                // Swaps the target: 0 becomes 1 and 1 becomes 0.
                historyZoomTo = historyZoomTo < 0.5 ? 1 : 0;
                historyTransitionStart = now;
                historyLastSwitch = now;
            }

            Invalidate();
        }

        /// <summary>
        /// Draws the current view into a new bitmap of the requested size, for example for export.
        /// </summary>
        public Bitmap RenderBitmap(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using var g = Graphics.FromImage(bitmap);
            // DrawChart goes through DrawScaleButtons, which sets the button rectangles for the
            // bitmap's size. Saving them first and restoring them afterwards keeps clicks on
            // screen matched to the on-screen layout.
            Rectangle percentBounds = percentButtonBounds, storageBounds = storageButtonBounds;
            DrawChart(g, new Rectangle(0, 0, width, height));
            percentButtonBounds = percentBounds;
            storageButtonBounds = storageBounds;
            return bitmap;
        }

        public string BuildSvg(int width, int height)
        {
            // SVG output is built separately from the GDI+ drawing and has a simpler layout; the
            // history SVG always uses the fixed 0–100% scale.
            return historyMode ? BuildHistorySvg(width, height) : BuildOverviewSvg(width, height);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The history view draws no scale buttons, so clicks there are ignored even if old
            // rectangles from an earlier overview paint still exist.
            if (historyMode)
            {
                return;
            }

            if (percentButtonBounds.Contains(e.Location))
            {
                SetScaleMode("percent");
            }
            else if (storageButtonBounds.Contains(e.Location))
            {
                SetScaleMode("storage");
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawChart(e.Graphics, ClientRectangle);
        }

        private void SetScaleMode(string mode)
        {
            // Any value other than "storage" becomes "percent".
            mode = mode == "storage" ? "storage" : "percent";
            // The event fires only when the mode changes, but the panel repaints in either case so
            // the selected button is drawn again.
            if (!settings.ChartScaleMode.Equals(mode, StringComparison.OrdinalIgnoreCase))
            {
                settings.ChartScaleMode = mode;
                ScaleModeChanged?.Invoke(mode);
            }

            Invalidate();
        }

        private void DrawChart(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bg = new SolidBrush(Color.White);
            // Fills the given bounds rather than the client area, so a bitmap render of another
            // size gets a full white background too.
            g.FillRectangle(bg, bounds);
            if (historyMode)
            {
                DrawDriveHistory(g, bounds);
            }
            else
            {
                DrawDriveOverview(g, bounds);
            }
        }

        /// <summary>
        /// Lays out a table with columns for name, total TB, usage bar, used % and free TB. Every
        /// record gets a row, and records excluded from calculations are drawn in grey. Below the
        /// rows come a sum row over the included records and up to three note lines.
        /// </summary>
        private void DrawDriveOverview(Graphics g, Rectangle bounds)
        {
            var records = result?.Records ?? new List<PartitionRecord>();
            // Included records only; they set the bar scale and the sum row, while excluded
            // records still get rows.
            var visible = records.Where(r => !r.IsExcludedFromCalculations).ToList();
            bool hasMapped = records.Any(r => r.IsMappedNetwork);
            bool hasSpecial = records.Any(r => r.IsSpecialExcluded && !r.IsMappedNetwork);
            bool hasIgnored = records.Any(r => r.IsIgnored);
            using var titleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var smallFont = new Font("Segoe UI", 8.2f, FontStyle.Regular);
            using var headerFont = new Font("Segoe UI", 8.2f, FontStyle.Bold);
            using var text = new SolidBrush(Color.FromArgb(35, 43, 53));
            using var muted = new SolidBrush(Color.FromArgb(99, 110, 123));
            using var mutedStrong = new SolidBrush(Color.FromArgb(142, 151, 160));
            using var numberFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap };
            using var textFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Near };

            string title = I18n.T(settings, "UsedChartTitle");
            g.DrawString(title, titleFont, text, 14, 10);
            var titleSize = g.MeasureString(title, titleFont);
            // Places the scale buttons 12 px to the right of the measured title. DrawScaleButtons
            // moves them left if they would overflow the right edge.
            int scaleButtonAnchor = 14 + (int)Math.Ceiling(titleSize.Width) + 12;
            DrawScaleButtons(g, bounds, scaleButtonAnchor);
            string reference = settings.Language == "de" ? "frei" : "free";
            string thresholdInfo = result == null
                ? I18n.T(settings, "NoCheckYet")
                : $"{I18n.T(settings, "AsOf")} {result.CheckedAt:HH:mm:ss}  |  {I18n.T(settings, "WarningUnder")} {settings.MinFreeGB:N1} GB / {settings.MinFreePercent:N1}% {reference}";
            g.DrawString(thresholdInfo, smallFont, muted, new RectangleF(14, 31, Math.Max(120, bounds.Width - 28), 18), textFormat);

            if (records.Count == 0)
            {
                g.DrawString(I18n.T(settings, "NoReadyDrives"), smallFont, muted, 14, 58);
                return;
            }

            // The legend line at y 50 appears only when a record is excluded for a reason it can
            // name; headerY then moves from 60 to 76 to make room.
            var legendKinds = BuildExcludedLegendKinds(records);
            if (legendKinds.Count > 0)
            {
                DrawExcludedLegend(g, smallFont, muted, bounds, legendKinds);
            }

            int noteLines = (hasMapped ? 1 : 0) + (hasSpecial ? 1 : 0) + (hasIgnored ? 1 : 0);
            // Reserves space at the bottom for the sum row and the notes: 28 px plus 17 px for
            // each note. Two notes, for example, reserve 62 px.
            int noteHeight = 28 + noteLines * 17;
            int headerY = legendKinds.Count > 0 ? 76 : 60;
            var plot = new Rectangle(14, headerY, bounds.Width - 28, Math.Max(80, bounds.Height - headerY - 12 - noteHeight));
            int headerHeight = 20;
            int rowAreaHeight = Math.Max(40, plot.Height - headerHeight);
            // Shares the row area evenly among the rows, within 14 to 30 px. With 200 px and 5
            // records, 40 px per row is capped to 30, which gives a font of 8.8 and a bar height
            // of 13.
            int rowHeight = Math.Max(14, Math.Min(30, rowAreaHeight / Math.Max(1, records.Count)));
            float rowFontSize = Math.Max(7f, Math.Min(8.8f, rowHeight - 3f));
            int barHeight = Math.Max(5, Math.Min(13, rowHeight - 7));
            using var rowFont = new Font("Segoe UI", rowFontSize, FontStyle.Regular);

            // Panels narrower than 460 px use fixed narrow columns. Wider panels give the name
            // column a quarter of the plot width, between 125 and 190 px.
            int totalWidth = bounds.Width < 460 ? 58 : 72;
            int percentWidth = bounds.Width < 460 ? 50 : 58;
            int freeWidth = bounds.Width < 460 ? 62 : 74;
            int labelWidth = bounds.Width < 460 ? 92 : Math.Min(190, Math.Max(125, plot.Width / 4));
            int gap = 8;
            // The bar takes whatever width is left, at least 45 px. For a plot 572 px wide: 572 −
            // 143 − 72 − 74 − 58 − 32 = 193 px.
            int barWidth = Math.Max(45, plot.Width - labelWidth - totalWidth - freeWidth - percentWidth - gap * 4);
            int labelX = plot.Left;
            int totalX = labelX + labelWidth + gap;
            int barX = totalX + totalWidth + gap;
            int percentX = barX + barWidth + gap;
            int freeX = percentX + percentWidth + gap;

            DrawHeader(g, headerFont, muted, textFormat, numberFormat, labelX, totalX, barX, percentX, freeX, labelWidth, totalWidth, barWidth, percentWidth, freeWidth, plot.Top);
            // The largest included drive sets the bar length in storage scale, and excluded drives
            // count only when no drive is included. The 1-byte floor means the division by max
            // never divides by zero.
            long max = visible.Count == 0
                ? records.Max(r => Math.Max(1L, r.TotalBytes))
                : visible.Max(r => Math.Max(1L, r.TotalBytes));

            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                int y = plot.Top + headerHeight + i * rowHeight;
                var brush = record.IsExcludedFromCalculations ? mutedStrong : text;
                var labelRect = new Rectangle(labelX, y, labelWidth, rowHeight);
                var totalRect = new Rectangle(totalX, y, totalWidth, rowHeight);
                var percentRect = new Rectangle(percentX, y, percentWidth, rowHeight);
                var freeRect = new Rectangle(freeX, y, freeWidth, rowHeight);
                var barInner = new Rectangle(barX, y + Math.Max(2, (rowHeight - barHeight) / 2), barWidth, barHeight);
                // In storage scale the track length shows the drive's size and the fill shows used
                // bytes, both relative to max. With max at 2 TB, a 1 TB drive with 0.25 TB free
                // gets ratios of 0.5 and 0.375, so on a 200 px bar the track is 100 px and the
                // fill 75 px. In percent scale every track is full width. An excluded drive larger
                // than max is held at full width.
                double widthRatio = settings.UseStorageScale ? Compat.Clamp(record.TotalBytes / (double)max, 0.0, 1.0) : 1.0;
                double usedRatio = settings.UseStorageScale
                    ? Compat.Clamp((record.TotalBytes - record.FreeBytes) / (double)max, 0.0, 1.0)
                    : Compat.Clamp(record.UsedPercent / 100.0, 0.0, 1.0);
                int scaledBarWidth = Math.Max(1, (int)Math.Round(barInner.Width * widthRatio));
                // The fill is at least 1 px, so an empty drive still shows a sliver, and it never
                // goes past the track drawn for this row.
                int fillW = Math.Max(1, Math.Min(scaledBarWidth, (int)Math.Round(barInner.Width * usedRatio)));
                var scaledBarInner = new Rectangle(barInner.X, barInner.Y, scaledBarWidth, barInner.Height);
                var fillColor = record.IsExcludedFromCalculations ? Color.FromArgb(165, 172, 180) : record.IsWarning ? Color.FromArgb(212, 75, 60) : Color.FromArgb(45, 125, 92);
                g.DrawString(DriveDisplayName(record), rowFont, brush, labelRect, textFormat);
                g.DrawString(FormatTb(record.TotalBytes), rowFont, brush, totalRect, numberFormat);
                using var trackBrush = new SolidBrush(record.IsExcludedFromCalculations ? Color.FromArgb(232, 235, 238) : Color.FromArgb(218, 224, 231));
                using var fillBrush = new SolidBrush(fillColor);
                g.FillRoundedRectangle(trackBrush, scaledBarInner, 4);
                g.FillRoundedRectangle(fillBrush, new Rectangle(barInner.X, barInner.Y, fillW, barInner.Height), 4);
                g.DrawString($"{record.UsedPercent:N1}%", rowFont, record.IsWarning ? Brushes.Firebrick : brush, percentRect, numberFormat);
                g.DrawString(FormatTb(record.FreeBytes), rowFont, brush, freeRect, numberFormat);
            }

            // The sum row goes under the last row. Its used-percent column is left empty, and its
            // totals include only records that are not excluded.
            int footerY = plot.Top + headerHeight + records.Count * rowHeight + 4;
            using var footerPen = new Pen(Color.FromArgb(214, 221, 229));
            g.DrawLine(footerPen, totalX, footerY - 3, freeX + freeWidth, footerY - 3);
            long includedTotal = visible.Sum(r => r.TotalBytes);
            long includedFree = visible.Sum(r => r.FreeBytes);
            g.DrawString(I18n.T(settings, "Sum"), headerFont, text, new Rectangle(labelX, footerY, labelWidth, 20), textFormat);
            g.DrawString(FormatTb(includedTotal), headerFont, text, new Rectangle(totalX, footerY, totalWidth, 20), numberFormat);
            g.DrawString(FormatTb(includedFree), headerFont, text, new Rectangle(freeX, footerY, freeWidth, 20), numberFormat);
            int noteY = footerY + 20;

            if (hasMapped)
            {
                g.DrawString(I18n.T(settings, "MappedDriveNote"), smallFont, mutedStrong, new RectangleF(14, noteY, bounds.Width - 28, 17), textFormat);
                noteY += 17;
            }

            if (hasSpecial)
            {
                g.DrawString(I18n.T(settings, "SpecialDriveNote"), smallFont, mutedStrong, new RectangleF(14, noteY, bounds.Width - 28, 17), textFormat);
                noteY += 17;
            }

            if (hasIgnored)
            {
                g.DrawString(I18n.T(settings, "IgnoredDriveNote"), smallFont, mutedStrong, new RectangleF(14, noteY, bounds.Width - 28, 17), textFormat);
            }
        }

        /// <summary>
        /// Builds the list of reasons shown in the legend. A record is named as ignored first, then
        /// as mapped, and otherwise by its own ExclusionKind. Records with none of these add
        /// nothing. The result has no blank or repeated entries (ignoring case) and is sorted.
        /// </summary>
        private List<string> BuildExcludedLegendKinds(List<PartitionRecord> records)
        {
            var kinds = new List<string>();
            foreach (var record in records.Where(r => r.IsExcludedFromCalculations))
            {
                if (record.IsIgnored)
                {
                    kinds.Add(I18n.T(settings, "IgnoredStatus"));
                }
                else if (record.IsMappedNetwork)
                {
                    kinds.Add(I18n.T(settings, "MappedStatus"));
                }
                else if (!string.IsNullOrWhiteSpace(record.ExclusionKind))
                {
                    kinds.Add(record.ExclusionKind);
                }
            }

            return kinds
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void DrawExcludedLegend(Graphics g, Font font, Brush brush, Rectangle bounds, List<string> kinds)
        {
            // Fixed position between the subtitle line at y 31 and the table header, which starts
            // at y 76 when the legend is shown.
            const int y = 50;
            var swatch = new Rectangle(14, y + 2, 14, 10);
            using var swatchBrush = new SolidBrush(Color.FromArgb(232, 235, 238));
            using var swatchPen = new Pen(Color.FromArgb(165, 172, 180));
            g.FillRoundedRectangle(swatchBrush, swatch, 3);
            g.DrawRoundedRectangle(swatchPen, swatch, 3);
            using var textFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Near };
            // Joins the reasons into one line that is cut off with an ellipsis if it is too wide.
            var text = I18n.T(settings, "LegendExcluded") + ": " + string.Join(", ", kinds);
            g.DrawString(text, font, brush, new RectangleF(34, y - 1, Math.Max(80, bounds.Width - 48), 18), textFormat);
        }

        private void DrawHeader(Graphics g, Font headerFont, Brush brush, StringFormat textFormat, StringFormat numberFormat, int labelX, int totalX, int barX, int percentX, int freeX, int labelWidth, int totalWidth, int barWidth, int percentWidth, int freeWidth, int y)
        {
            g.DrawString(I18n.T(settings, "Partition"), headerFont, brush, new Rectangle(labelX, y, labelWidth, 18), textFormat);
            g.DrawString(I18n.T(settings, "TotalTbShort"), headerFont, brush, new Rectangle(totalX, y, totalWidth, 18), numberFormat);
            // The bar column header names the active scale, taken from the same setting that
            // decides how the bars are scaled.
            g.DrawString(settings.UseStorageScale ? I18n.T(settings, "StorageMode") : I18n.T(settings, "PercentMode"), headerFont, brush, new Rectangle(barX, y, barWidth, 18), textFormat);
            g.DrawString(I18n.T(settings, "UsedPct"), headerFont, brush, new Rectangle(percentX, y, percentWidth, 18), numberFormat);
            g.DrawString(I18n.T(settings, "FreeTbShort"), headerFont, brush, new Rectangle(freeX, y, freeWidth, 18), numberFormat);
        }

        /// <summary>
        /// Sizes and places the two buttons and saves their rectangles for hit-testing. With a 600
        /// px panel and preferredX at 150, each button is 86 px with an 8 px gap, and the pair
        /// starts at x 150. A narrow panel shrinks the buttons toward 56–66 px and moves them left,
        /// but never past the 14 px margin.
        /// </summary>
        private void DrawScaleButtons(Graphics g, Rectangle bounds, int preferredX)
        {
            const int rightMargin = 18;
            const int leftMargin = 14;
            int buttonGap = bounds.Width < 420 ? 4 : 8;
            int height = 22;
            int buttonWidth = bounds.Width < 420 ? 74 : 86;
            int minButtonWidth = bounds.Width < 360 ? 56 : 66;
            // Each button's width is half the space between preferredX and the right margin, kept
            // between the minimum and the preferred width.
            int maxButtonWidth = Math.Max(minButtonWidth, Math.Min(buttonWidth, (Math.Max(minButtonWidth * 2 + buttonGap, bounds.Right - rightMargin - preferredX) - buttonGap) / 2));
            int totalWidth = maxButtonWidth * 2 + buttonGap;
            int x = Math.Max(leftMargin, Math.Min(preferredX, bounds.Right - rightMargin - totalWidth));
            int y = 8;

            // The percent button sits on the left and the storage button on the right, after the
            // gap.
            storageButtonBounds = new Rectangle(x + maxButtonWidth + buttonGap, y, maxButtonWidth, height);
            percentButtonBounds = new Rectangle(x, y, maxButtonWidth, height);

            DrawScaleButton(g, percentButtonBounds, I18n.T(settings, "PercentMode"), !settings.UseStorageScale);
            DrawScaleButton(g, storageButtonBounds, I18n.T(settings, "StorageMode"), settings.UseStorageScale);
        }

        private static void DrawScaleButton(Graphics g, Rectangle bounds, string text, bool selected)
        {
            using var fill = new SolidBrush(selected ? Color.FromArgb(45, 125, 92) : Color.FromArgb(238, 242, 246));
            using var border = new Pen(selected ? Color.FromArgb(35, 100, 72) : Color.FromArgb(184, 194, 205));
            using var textBrush = new SolidBrush(selected ? Color.White : Color.FromArgb(35, 43, 53));
            using var font = new Font("Segoe UI", 8.2f, FontStyle.Regular);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            };

            g.FillRoundedRectangle(fill, bounds, 5);
            g.DrawRoundedRectangle(border, bounds, 5);
            g.DrawString(text, font, textBrush, bounds, format);
        }

        /// <summary>
        /// Plots the used percent of each history entry, spread evenly by entry index rather than
        /// by time, against a vertical scale blended between 0–100% and a range fitted to the data.
        /// A dashed line marks the used percent at which the drive's thresholds would warn.
        /// </summary>
        private void DrawDriveHistory(Graphics g, Rectangle bounds)
        {
            using var titleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var smallFont = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            using var text = new SolidBrush(Color.FromArgb(35, 43, 53));
            using var muted = new SolidBrush(Color.FromArgb(99, 110, 123));
            using var grid = new Pen(Color.FromArgb(222, 228, 235));
            using var axis = new Pen(Color.FromArgb(158, 170, 184));
            using var safePen = new Pen(Color.FromArgb(45, 125, 92), 2.2f);
            using var warnPen = new Pen(Color.FromArgb(212, 75, 60), 2.2f);
            using var warnLine = new Pen(Color.FromArgb(212, 75, 60), 1.4f) { DashStyle = DashStyle.Dash };
            using var safeBrush = new SolidBrush(Color.FromArgb(45, 125, 92));
            using var warnBrush = new SolidBrush(Color.FromArgb(212, 75, 60));
            string drive = DriveDisplayName(historyDrive, historyLabel);
            g.DrawString($"{I18n.T(settings, "DriveHistoryTitle")}: {drive}", titleFont, text, 14, 10);
            double zoom = HistoryZoomBlend();
            // The subtitle names whichever scale the current blend is closer to.
            string scaleInfo = zoom >= 0.5 ? I18n.T(settings, "HistoryScaleWarning") : I18n.T(settings, "HistoryScaleFull");
            g.DrawString($"{I18n.T(settings, "UsedSpaceLine")} (%) | {scaleInfo} | {I18n.T(settings, "OpenDriveInExplorer")}", smallFont, muted, 14, 31);

            if (history.Count == 0)
            {
                g.DrawString(I18n.T(settings, "NoHistoryData"), smallFont, muted, 14, 62);
                return;
            }

            var plot = new Rectangle(58, 62, Math.Max(80, bounds.Width - 96), Math.Max(80, bounds.Height - 112));
            var usedValues = history.Select(UsedPercent).ToList();
            // The warning level comes from the newest entry, because its total size sets the limit
            // in GB.
            double warningUsed = WarningUsedPercent(history.Last());
            // The fitted range covers all values and the warning level with 1 point of margin,
            // rounded out to multiples of 5. Values of 70–72% with a warning at 90% give a range
            // of 65 to 95.
            double fullMin = NiceFloor(Math.Min(usedValues.Min(), warningUsed) - 1);
            double fullMax = NiceCeil(Math.Max(usedValues.Max(), warningUsed) + 1);
            if (fullMax - fullMin < 5)
            {
                fullMin = NiceFloor(fullMin - 2);
                fullMax = NiceCeil(fullMax + 2);
            }

            // Blends from 0–100 toward the fitted range. At zoom 0.5 with a range of 65–95 the
            // scale runs from 32.5 to 97.5.
            double scaleMin = Lerp(0, fullMin, zoom);
            double scaleMax = Lerp(100, fullMax, zoom);
            if (scaleMax - scaleMin < 1)
            {
                scaleMax = scaleMin + 1;
            }
            foreach (double tick in BuildTicks(scaleMin, scaleMax))
            {
                float tickY = YFor(tick, plot, scaleMin, scaleMax);
                g.DrawLine(grid, plot.Left, tickY, plot.Right, tickY);
                g.DrawString($"{tick:N0}%", smallFont, muted, 8, tickY - 8);
            }
            g.DrawRectangle(axis, plot);

            // The warning line is drawn only when its level lies inside the current scale. While
            // zoomed in it can fall outside.
            if (warningUsed >= scaleMin && warningUsed <= scaleMax)
            {
                float warningY = YFor(warningUsed, plot, scaleMin, scaleMax);
                g.DrawLine(warnLine, plot.Left, warningY, plot.Right, warningY);
                using var rightFormat = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString(I18n.T(settings, "WarningLine"), smallFont, Brushes.Firebrick, new RectangleF(plot.Right - 120, warningY + 2, 118, 18), rightFormat);
            }

            var points = new List<PointF>();
            for (int i = 0; i < history.Count; i++)
            {
                double value = UsedPercent(history[i]);
                // A single entry sits in the middle; otherwise entries are spaced evenly from edge
                // to edge. With 3 entries on a 200 px plot they sit at 0, 100 and 200 px from the
                // left.
                float x = history.Count == 1 ? plot.Left + plot.Width / 2f : plot.Left + (float)(plot.Width * i / (double)(history.Count - 1));
                float y = YFor(value, plot, scaleMin, scaleMax);
                points.Add(new PointF(x, y));
            }

            if (points.Count > 1)
            {
                // The line color follows only the newest entry, while each dot below uses the
                // warning state of its own entry.
                g.DrawLines(history.Last().IsWarning ? warnPen : safePen, points.ToArray());
            }
            for (int i = 0; i < points.Count; i++)
            {
                var brush = history[i].IsWarning ? warnBrush : safeBrush;
                g.FillEllipse(brush, points[i].X - 3, points[i].Y - 3, 6, 6);
            }

            var first = history.First();
            var last = history.Last();
            g.DrawString(first.CheckedAt.ToString("dd.MM. HH:mm"), smallFont, muted, plot.Left, plot.Bottom + 8);
            using var rightAlign = new StringFormat { Alignment = StringAlignment.Far };
            g.DrawString(last.CheckedAt.ToString("dd.MM. HH:mm"), smallFont, muted, new RectangleF(plot.Right - 120, plot.Bottom + 8, 120, 18), rightAlign);
            // The footer shows the latest used percent and free space, in red when the latest
            // entry is a warning.
            string lastInfo = $"{UsedPercent(last):N1}% {I18n.T(settings, "UsedPct")} | {FreeGb(last):N1} GB {I18n.T(settings, "FreeGb")}";
            g.DrawString(lastInfo, smallFont, last.IsWarning ? Brushes.Firebrick : text, 14, bounds.Bottom - 24);
        }

        /// <summary>
        /// SVG version of the overview without buttons, header, legend, sum row or notes. Each
        /// track is drawn at full width, and in storage scale only the fill is scaled to the
        /// largest drive.
        /// </summary>
        private string BuildOverviewSvg(int width, int height)
        {
            var records = result?.Records ?? new List<PartitionRecord>();
            var visible = records.Where(r => !r.IsExcludedFromCalculations).ToList();
            // DefaultIfEmpty keeps Max from throwing when there are no records at all, and the
            // division below also holds max at 1 or more.
            long max = visible.Count == 0
                ? records.Select(r => r.TotalBytes).DefaultIfEmpty(1L).Max()
                : visible.Max(r => r.TotalBytes);
            var sb = new StringBuilder();
            sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
            sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>");
            sb.AppendLine($"<text x=\"18\" y=\"26\" font-family=\"Segoe UI, Arial\" font-size=\"16\" font-weight=\"600\" fill=\"#232b35\">{Escape(I18n.T(settings, "UsedChartTitle"))}</text>");

            int top = 56;
            // Rows get 18 to 30 px each from the height left after 90 px for margins; with no
            // records no rows are drawn.
            int rowHeight = records.Count == 0 ? 0 : Math.Max(18, Math.Min(30, (height - 90) / records.Count));
            int barHeight = Math.Max(6, Math.Min(14, rowHeight - 7));
            int fontSize = Math.Max(8, Math.Min(12, rowHeight - 3));
            int labelX = width < 430 ? 120 : 190;
            int sizeWidth = 70;
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                int y = top + i * rowHeight;
                int fillY = y + 4;
                int barX = labelX + sizeWidth + 34;
                int barW = Math.Max(40, width - labelX - sizeWidth - 160);
                double value = settings.UseStorageScale ? (r.TotalBytes - r.FreeBytes) / (double)Math.Max(1L, max) : r.UsedPercent / 100.0;
                int fillW = Math.Max(1, (int)Math.Round(barW * Compat.Clamp(value, 0.0, 1.0)));
                string color = r.IsExcludedFromCalculations ? "#a5acb4" : r.IsWarning ? "#d64b3c" : "#2d7d5c";
                sb.AppendLine($"<text x=\"18\" y=\"{y + fontSize + 5}\" font-family=\"Segoe UI, Arial\" font-size=\"{fontSize}\" fill=\"#232b35\">{Escape(DriveDisplayName(r))}</text>");
                sb.AppendLine($"<text x=\"{labelX + 20}\" y=\"{y + fontSize + 5}\" font-family=\"Segoe UI, Arial\" font-size=\"{fontSize}\" fill=\"#232b35\" text-anchor=\"end\">{Escape(FormatTb(r.TotalBytes))}</text>");
                sb.AppendLine($"<rect x=\"{barX}\" y=\"{fillY}\" width=\"{barW}\" height=\"{barHeight}\" rx=\"3\" fill=\"#d6dde5\"/>");
                sb.AppendLine($"<rect x=\"{barX}\" y=\"{fillY}\" width=\"{fillW}\" height=\"{barHeight}\" rx=\"3\" fill=\"{color}\"/>");
                // The used percent is formatted with the invariant culture so the SVG always has a
                // dot decimal, while FormatTb follows the current culture.
                sb.AppendLine($"<text x=\"{barX + barW + 10}\" y=\"{y + fontSize + 5}\" font-family=\"Segoe UI, Arial\" font-size=\"{fontSize}\" fill=\"#232b35\">{r.UsedPercent.ToString("N1", CultureInfo.InvariantCulture)}% {Escape(FormatTb(r.FreeBytes))}</text>");
            }

            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// SVG version of the history view. It always uses the fixed 0–100% scale and has no grid,
        /// warning line, dots or dates, and the line is always green.
        /// </summary>
        private string BuildHistorySvg(int width, int height)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
            sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>");
            string drive = DriveDisplayName(historyDrive, historyLabel);
            sb.AppendLine($"<text x=\"18\" y=\"26\" font-family=\"Segoe UI, Arial\" font-size=\"16\" font-weight=\"600\" fill=\"#232b35\">{Escape(I18n.T(settings, "DriveHistoryTitle"))}: {Escape(drive)}</text>");
            if (history.Count == 0)
            {
                sb.AppendLine($"<text x=\"18\" y=\"60\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#636e7b\">{Escape(I18n.T(settings, "NoHistoryData"))}</text>");
                sb.AppendLine("</svg>");
                return sb.ToString();
            }

            int left = 56, top = 54;
            int plotWidth = Math.Max(80, width - 95);
            int plotHeight = Math.Max(80, height - 105);
            var points = new StringBuilder();
            for (int i = 0; i < history.Count; i++)
            {
                double x = history.Count == 1
                    ? left + plotWidth / 2.0
                    : left + plotWidth * i / (double)(history.Count - 1);
                // Values are kept within 0–100 and turned into y values, with 100% at the top of
                // the plot.
                double y = top + plotHeight - plotHeight * Compat.Clamp(UsedPercent(history[i]), 0, 100) / 100.0;
                if (i > 0) points.Append(' ');
                // Invariant formatting keeps SVG coordinates in the form "x,y" with dot decimals,
                // whatever the current culture.
                points.Append(x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',').Append(y.ToString("0.##", CultureInfo.InvariantCulture));
            }

            sb.AppendLine($"<rect x=\"{left}\" y=\"{top}\" width=\"{plotWidth}\" height=\"{plotHeight}\" fill=\"none\" stroke=\"#9eabb8\"/>");
            sb.AppendLine($"<polyline points=\"{points}\" fill=\"none\" stroke=\"#2d7d5c\" stroke-width=\"2.4\"/>");
            sb.AppendLine($"<text x=\"18\" y=\"{height - 20}\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#232b35\">{UsedPercent(history.Last()).ToString("N1", CultureInfo.InvariantCulture)}% {Escape(I18n.T(settings, "UsedPct"))}</text>");
            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        private static string DriveDisplayName(PartitionRecord record)
        {
            return record.DisplayName;
        }

        private static string DriveDisplayName(string drive, string label)
        {
            // Adds the label after a space when there is one, so "C:" with label "System" becomes
            // "C: System".
            return string.IsNullOrWhiteSpace(label) ? drive : $"{drive} {label}";
        }

        /// <summary>
        /// Divides by 1024 four times and labels the result TB. Values below 10 get one decimal and
        /// larger ones none, so 1.5 × 1024⁴ bytes gives 1.5 TB and 12 × 1024⁴ gives 12 TB.
        /// Formatting uses the current culture.
        /// </summary>
        private static string FormatTb(long bytes)
        {
            double tb = bytes / 1024d / 1024d / 1024d / 1024d;
            return tb.ToString(tb < 10 ? "N1" : "N0") + " TB";
        }

        private static double UsedPercent(HistoryEntry entry)
        {
            // Used percent rounded to one decimal, 0 when the total is not positive. With 500 GB
            // total and 125 GB free: 100 − 25 = 75.0.
            return entry.TotalBytes <= 0 ? 0 : Math.Round(100 - (entry.FreeBytes * 100.0 / entry.TotalBytes), 1);
        }

        /// <summary>
        /// Returns the used percent at which this drive reaches one of its thresholds. Whichever
        /// limit is reached at the lower usage counts. With MinFreePercent at 10 and MinFreeGB at
        /// 20 on a 500 GB drive, the limits are 90% and 96%, so the result is 90%.
        /// </summary>
        private double WarningUsedPercent(HistoryEntry entry)
        {
            var threshold = settings.GetThreshold(historyDrive);
            double percentLimit = 100 - threshold.MinFreePercent;
            double totalGb = entry.TotalBytes / 1024d / 1024d / 1024d;
            // A zero total leaves the GB limit at 100, so only the percent limit applies.
            double spaceLimit = totalGb <= 0 ? 100 : 100 - (threshold.MinFreeGB * 100.0 / totalGb);
            return Compat.Clamp(Math.Min(percentLimit, spaceLimit), 0, 100);
        }

        /// <summary>
        /// Gives the current zoom, easing over 700 ms with the smoothstep curve 3t² − 2t³. After
        /// 175 ms, t = 0.25 and the eased value is 0.156. After 700 ms the value stays at the
        /// target.
        /// </summary>
        private double HistoryZoomBlend()
        {
            var elapsed = (DateTime.Now - historyTransitionStart).TotalMilliseconds;
            double raw = Compat.Clamp(elapsed / 700.0, 0, 1);
            double eased = raw * raw * (3 - 2 * raw);
            return Lerp(historyZoomFrom, historyZoomTo, eased);
        }

        private static float YFor(double value, Rectangle plot, double scaleMin, double scaleMax)
        {
            // Maps a value to a pixel row, with scaleMin at the bottom of the plot. Values outside
            // the scale stop at the edge, and the 0.01 floor avoids dividing by zero. With a 200
            // px plot whose bottom is at 262, a value of 75 on a 50–100 scale lands at y 162.
            double ratio = Compat.Clamp((value - scaleMin) / Math.Max(0.01, scaleMax - scaleMin), 0, 1);
            return plot.Bottom - (float)(plot.Height * ratio);
        }

        private static double Lerp(double from, double to, double amount)
        {
            return from + (to - from) * Compat.Clamp(amount, 0, 1);
        }

        /// <summary>
        /// Chooses the tick step from the span: 2, 5, 10 or 25. A scale of 60–80 gets ticks every 5
        /// (60, 65, … 80), and 0–100 gets 0, 25, 50, 75, 100. The 0.001 margin keeps floating-point
        /// drift from dropping the last tick.
        /// </summary>
        private static IEnumerable<double> BuildTicks(double min, double max)
        {
            double span = Math.Max(1, max - min);
            double step = span <= 10 ? 2 : span <= 25 ? 5 : span <= 50 ? 10 : 25;
            double first = Math.Ceiling(min / step) * step;
            double last = Math.Floor(max / step) * step;
            var ticks = new List<double>();
            for (double value = first; value <= last + 0.001; value += step)
            {
                ticks.Add(value);
            }
            // If no multiple of the step falls inside the range, one tick is placed at the rounded
            // midpoint so the axis is never left without a label.
            if (ticks.Count == 0)
            {
                ticks.Add(Math.Round((min + max) / 2));
            }
            return ticks;
        }

        /// <summary>
        /// Rounds down to a multiple of 5, for example 63 to 60. NiceCeil below rounds up the same
        /// way, so 71.2 becomes 75.
        /// </summary>
        private static double NiceFloor(double value)
        {
            return Math.Floor(value / 5) * 5;
        }

        private static double NiceCeil(double value)
        {
            return Math.Ceiling(value / 5) * 5;
        }

        private static double FreeGb(HistoryEntry entry)
        {
            // Free space in GiB (three divisions by 1024), rounded to one decimal.
            return Math.Round(entry.FreeBytes / 1024d / 1024d / 1024d, 1);
        }

        private static string Escape(string value)
        {
            // Replaces & first so that the & in the entities added after it is not escaped a
            // second time.
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}
