/*
 * Fills or outlines a rectangle with rounded corners: each call builds a temporary path from four
 * quarter arcs, hands it to FillPath or DrawPath and disposes it when done.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Festplattenwarner
{
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle bounds, int radius)
        {
            using var path = RoundedPath(bounds, radius);
            g.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle bounds, int radius)
        {
            using var path = RoundedPath(bounds, radius);
            g.DrawPath(pen, path);
        }

        private static GraphicsPath RoundedPath(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // The diameter is clamped to the shorter side, so for example a radius of 10 on a
            // 12x40 rectangle gives min(20, 12) = 12 and the arcs never overlap or reach outside
            // the bounds.
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            // A radius of 0 or 1 would give arcs too small to matter, so a plain rectangle is
            // drawn instead.
            if (diameter < 2)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // The arcs go clockwise from the top-left corner, each sweeping 90 degrees. AddArc
            // joins each arc to the previous one with a straight edge, and CloseFigure adds the
            // final left edge.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
