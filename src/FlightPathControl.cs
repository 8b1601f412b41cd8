/*
 * A WinForms control that keeps a list of 2D points and paints them as a path, scaled to fit the
 * control, over a ten-by-ten grid with a caption and a unit label. Points arrive one at a time
 * through AddGps or AddRelative, or all at once through SetTrack. Each of these invalidates the
 * control so that OnPaint redraws from Track. SetTheme swaps the colours used by every later
 * paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public class FlightPathControl : Control
    {
        public bool LightTheme { get; private set; }
        public readonly List<PointF> Track = new List<PointF>();
        public string CaptionText = "差分 GPS 实时路径（离线相对轨迹）";
        public string UnitText = "相对坐标";
        public string EmptyText = "等待差分 GPS 定位";
        public FlightPathControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(7, 18, 32);
        }
        public void SetTheme(bool light)
        {
            LightTheme = light;
            BackColor = light ? Color.White : Color.FromArgb(7, 18, 32);
            ForeColor = light ? Color.FromArgb(24, 39, 52) : Color.White;
            Invalidate();
        }
        public void AddGps(double lat, double lon)
        {
            // Longitude is stored as X and latitude as Y, so east plots to the right and north
            // plots upward.
            Track.Add(new PointF((float)lon, (float)lat));
            // Past 10000 points the oldest one is dropped, so the green start marker moves forward
            // along the path.
            if (Track.Count > 10000) Track.RemoveAt(0);
            if (Visible) Invalidate();
        }
        public void AddRelative(double x, double y)
        {
            Track.Add(new PointF((float)x, (float)y));
            if (Track.Count > 10000) Track.RemoveAt(0);
            if (Visible) Invalidate();
        }
        public void SetTrack(IEnumerable<PointF> points)
        {
            Track.Clear();
            // Up to 100000 points are kept here, which is more than the add methods allow; a later
            // add then removes only one point.
            Track.AddRange(points.Take(100000));
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen grid = new Pen(LightTheme ? Color.FromArgb(207, 222, 231) : Color.FromArgb(25, 70, 95)))
                for (int i = 1; i < 10; i++)
                {
                    // Integer division places the grid lines; for example, a Width of 250 with i =
                    // 3 puts a line at x = 75.
                    e.Graphics.DrawLine(grid, Width * i / 10, 0, Width * i / 10, Height);
                    e.Graphics.DrawLine(grid, 0, Height * i / 10, Width, Height * i / 10);
                }
            using (Font f = new Font("Microsoft YaHei UI", 10)) using (Brush tx = new SolidBrush(LightTheme ? Color.FromArgb(58, 88, 105) : Color.FromArgb(130, 180, 205)))
                {
                    e.Graphics.DrawString(CaptionText, f, tx, 14, 12);
                    using (StringFormat right = new StringFormat() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                        e.Graphics.DrawString(UnitText, f, tx, new RectangleF(14, Math.Max(12, Height - 48), Math.Max(40, Width - 28), 32), right);
                }
            if (Track.Count < 1)
            {
                using (Font f = new Font("Microsoft YaHei UI", 16, FontStyle.Bold)) using (Brush b = new SolidBrush(LightTheme ? Color.FromArgb(120, 145, 158) : Color.FromArgb(72, 118, 145)))
                        using (StringFormat sf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            e.Graphics.DrawString(EmptyText, f, b, new RectangleF(40, 50, Math.Max(40, Width - 80), Math.Max(60, Height - 100)), sf);
                return;
            }
            float minX = Track.Min(p => p.X), maxX = Track.Max(p => p.X), minY = Track.Min(p => p.Y), maxY = Track.Max(p => p.Y);
            // The floor keeps the divisor above zero when every point shares an X or a Y; a single
            // point then lands at the left and bottom margins.
            float sx = Math.Max(maxX - minX, 0.00001f), sy = Math.Max(maxY - minY, 0.00001f);
            // This leaves a 40-pixel margin on each side and flips Y so larger values plot higher;
            // for example, with Width 480, a point midway between minX and maxX maps to x = 240.
            PointF[] pts = Track.Select(p => new PointF(40 + ((p.X - minX) / sx) * (Width - 80), Height - 40 - ((p.Y - minY) / sy) * (Height - 80))).ToArray();
            // DrawLines needs at least two points, so a single fix shows only the markers.
            if (pts.Length > 1) using (Pen pen = new Pen(LightTheme ? Color.FromArgb(0, 111, 170) : Color.FromArgb(40, 220, 255), 3)) e.Graphics.DrawLines(pen, pts);
            using (Brush g = new SolidBrush(LightTheme ? Color.FromArgb(30, 145, 65) : Color.Lime)) e.Graphics.FillEllipse(g, pts[0].X - 5, pts[0].Y - 5, 10, 10);
            PointF last = pts[pts.Length - 1];
            // The latest point is drawn last and larger, so it sits on top of the start marker.
            using (Brush o = new SolidBrush(Color.Orange)) e.Graphics.FillEllipse(o, last.X - 7, last.Y - 7, 14, 14);
        }
    }
}
