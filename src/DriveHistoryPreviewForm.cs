/*
 * A topmost popup that shows a partition's history chart next to a screen point and hides itself
 * when it loses focus unless pinned. ShowNear stores the settings, refreshes the localized pin
 * button label, passes the record and entries to the chart, then places and shows the window.
 * IsPinned is set by the button, and cleared by Unpin or a user close.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class DriveHistoryPreviewForm : Form
    {
        private readonly ChartPanel chart = new ChartPanel();
        private readonly Button pinButton = new Button();
        /// <summary>
        /// Starts non-null so label lookups have settings; ShowNear replaces it before the label is
        /// first set.
        /// </summary>
        private AppSettings settings = new AppSettings();

        public DriveHistoryPreviewForm()
        {
            Text = "Festplattenwarner Verlauf";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(520, 310);
            BackColor = Color.White;

            chart.Dock = DockStyle.Fill;
            Controls.Add(chart);

            pinButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pinButton.Size = new Size(104, 28);
            // Placed from the initial client width; the right anchor keeps it 10 px from the right
            // edge.
            pinButton.Location = new Point(ClientSize.Width - pinButton.Width - 10, 8);
            pinButton.FlatStyle = FlatStyle.Flat;
            pinButton.BackColor = Color.FromArgb(238, 242, 246);
            pinButton.FlatAppearance.BorderColor = Color.FromArgb(184, 194, 205);
            pinButton.Click += (_, _) => TogglePinned();
            Controls.Add(pinButton);
            // Needed because the chart fills the client area and would otherwise cover the button.
            pinButton.BringToFront();

            Deactivate += (_, _) =>
            {
                if (!IsPinned)
                {
                    Hide();
                }
            };
        }

        public bool IsPinned { get; private set; }

        /// <summary>
        /// The popup appears without taking focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // A user close only hides the form so it can be reused; other close reasons close
                // it normally.
                e.Cancel = true;
                IsPinned = false;
                Hide();
                return;
            }

            base.OnFormClosing(e);
        }

        public void ShowNear(Point screenPoint, PartitionRecord record, IEnumerable<HistoryEntry> entries, AppSettings settings)
        {
            this.settings = settings;
            UpdatePinButton();
            chart.SetHistory(record, entries, settings);
            var screen = Screen.FromPoint(screenPoint).WorkingArea;
            var x = screenPoint.X + 18;
            var y = screenPoint.Y + 18;
            // Example: point X 1700, width 520, right edge 1920 gives 1718 + 520 > 1920, so x
            // becomes 1700 - 520 - 18 = 1162.
            if (x + Width > screen.Right)
            {
                x = screenPoint.X - Width - 18;
            }

            if (y + Height > screen.Bottom)
            {
                y = screenPoint.Y - Height - 18;
            }

            // After flipping, the result is clamped to at least 4 px inside the left and top
            // edges.
            Location = new Point(System.Math.Max(screen.Left + 4, x), System.Math.Max(screen.Top + 4, y));
            Show();
        }

        public void Unpin()
        {
            IsPinned = false;
            UpdatePinButton();
        }

        private void TogglePinned()
        {
            IsPinned = !IsPinned;
            UpdatePinButton();
        }

        private void UpdatePinButton()
        {
            pinButton.Text = IsPinned ? I18n.T(settings, "UnpinPreview") : I18n.T(settings, "PinPreview");
        }
    }
}
