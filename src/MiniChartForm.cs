/*
 * Shows a small always-on-top window with a header line and a ChartPanel for the latest scan,
 * placed at the bottom-right of the screen under the cursor. The form is reused instead of
 * recreated: closing it by hand and losing focus only hide it. A scale-mode change in the chart is
 * passed on through the form's own ScaleModeChanged event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class MiniChartForm : Form
    {
        private readonly ChartPanel chart = new ChartPanel();
        private readonly Label header = new Label();
        public event Action<string> ScaleModeChanged;

        public MiniChartForm()
        {
            Text = "Festplattenwarner Mini";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(460, 240);
            BackColor = Color.White;

            header.Dock = DockStyle.Top;
            header.Height = 30;
            header.TextAlign = ContentAlignment.MiddleLeft;
            header.Padding = new Padding(10, 0, 0, 0);
            header.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            header.ForeColor = Color.FromArgb(35, 43, 53);
            Controls.Add(header);

            chart.Dock = DockStyle.Fill;
            // Forwards the chart's event so that listeners only need to subscribe to the form.
            chart.ScaleModeChanged += delegate(string mode) { if (ScaleModeChanged != null) ScaleModeChanged(mode); };
            Controls.Add(chart);
            chart.BringToFront();
            Deactivate += delegate { Hide(); };
        }

        /// <summary>
        /// A user close only hides the form, so ShowNearTray can show the same instance again.
        /// Other close reasons, such as shutdown, go through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        public void ShowNearTray(ScanResult result, AppSettings settings)
        {
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            int rowCount = result == null ? 0 : result.Records.Count;
            // Allows 22 pixels per drive plus 84 for the header and margins. For example, 10
            // drives want 304; the result is then kept between 240 and the screen height minus 24.
            int wantedHeight = rowCount > 0 ? rowCount * 22 + 84 : 240;
            int maxHeight = Math.Max(240, work.Height - 24);
            // Width is 500 on normal screens and never below 420, even on a narrower working area.
            int width = Math.Min(500, Math.Max(420, work.Width - 24));
            Size = new Size(width, Compat.Clamp(wantedHeight, 240, maxHeight));
            chart.SetData(result, settings);
            int warningCount = result == null ? 0 : result.Warnings.Count;
            double total = result == null ? 0 : Math.Round(result.TotalRecycleBinBytes / 1024d / 1024d / 1024d, 2);
            header.Text = warningCount > 0
                ? warningCount + " " + I18n.T(settings, "Warnings") + " | " + I18n.T(settings, "RecycleBin") + " " + total.ToString("N2") + " GB"
                : I18n.T(settings, "EverythingOk") + " | " + I18n.T(settings, "RecycleBin") + " " + total.ToString("N2") + " GB";
            // Placed 12 pixels in from the bottom-right corner of the working area, which is next
            // to the tray on a bottom taskbar.
            Location = new Point(work.Right - Width - 12, work.Bottom - Height - 12);
            Show();
            Activate();
        }
    }
}
