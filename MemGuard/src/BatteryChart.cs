/*
 * Draws the battery charge history as a line chart. OnPaint clears the card and draws a bottom
 * axis and a half-height midline, then places each point from the Window that ends at NowUtc: time
 * sets x and the clamped percent sets y. The points are sorted by time and split into runs
 * wherever two neighbours are more than Gap apart. Flush draws each run, and the caller sets
 * Window, Gap, Points and NowUtc before painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class BatteryChart : DPart
    {
        public TimeSpan Window { get; set; }
        /// <summary>Points further apart than this are not joined: the laptop was off or asleep.</summary>
        public TimeSpan Gap { get; set; }
        public List<BatteryPoint> Points { get; set; }
        public DateTime NowUtc { get; set; }

        public BatteryChart(DHost host, string name) : base(host, name)
        {
            Points = new List<BatteryPoint>();
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Prepare(g);
            g.Clear(th.Card);
            float width = Math.Max(1, 1.5f * k);
            var area = new RectangleF(width, width, Math.Max(1, Width - 2 * width), Math.Max(1, Height - 2 * width));
            using (var grid = new Pen(th.Line, Math.Max(1, k)))
            {
                g.DrawLine(grid, area.Left, area.Bottom, area.Right, area.Bottom);
                g.DrawLine(grid, area.Left, area.Top + area.Height / 2, area.Right, area.Top + area.Height / 2);
            }
            // A non-positive Window stops after the grid, which also keeps the x division below
            // from dividing by zero ticks.
            if (Window <= TimeSpan.Zero || Points == null) return;
            DateTime from = NowUtc - Window;
            var run = new List<PointF>();
            DateTime previous = DateTime.MinValue;
            foreach (BatteryPoint p in Points.Where(p => p.Utc >= from && p.Utc <= NowUtc).OrderBy(p => p.Utc))
            {
                // Gap is checked only between consecutive points, so one long silence splits the
                // run once.
                if (run.Count > 0 && p.Utc - previous > Gap) { Flush(g, run, area, width); run.Clear(); }
                // x is the point's share of the window: with a 24 h Window, a point 6 h after from
                // lands a quarter of the way across.
                float x = area.Left + area.Width * (float)((p.Utc - from).Ticks / (double)Window.Ticks);
                // Percent is clamped to 0..100, so 120 draws at the top and -5 on the axis.
                float y = area.Bottom - area.Height * Math.Max(0, Math.Min(100, p.Pct)) / 100f;
                run.Add(new PointF(x, y));
                previous = p.Utc;
            }
            Flush(g, run, area, width);
        }

        // One joined run: a line with a light fill down to the axis; a lone point is a dot.
        private void Flush(Graphics g, List<PointF> run, RectangleF area, float width)
        {
            // A single point cannot form a line, so it is drawn as a dot with radius width.
            if (run.Count == 1)
                using (var dot = new SolidBrush(th.AccentText)) g.FillEllipse(dot, run[0].X - width, run[0].Y - width, width * 2, width * 2);
            if (run.Count < 2) return;
            // The two extra corners at the axis close the polygon so the fill covers the area
            // under the line.
            var poly = new List<PointF>(run) { new PointF(run[run.Count - 1].X, area.Bottom), new PointF(run[0].X, area.Bottom) };
            using (var fill = new SolidBrush(Color.FromArgb(40, th.AccentText))) g.FillPolygon(fill, poly.ToArray());
            using (var line = new Pen(th.AccentText, width) { LineJoin = LineJoin.Round }) g.DrawLines(line, run.ToArray());
        }
    }
}
