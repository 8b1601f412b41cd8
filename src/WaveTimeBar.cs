/*
 * A thin scroll bar that moves a fixed-width time window across a longer recording: SetRange sets
 * the scrollable span and thumb size, SetValue moves the thumb without notifying, and a
 * left-button drag maps the pointer to a value and raises ValueChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal sealed class WaveTimeBar : Control
    {
        private double maximum;
        private double value;
        private double viewFraction = 1.0;
        private bool dragging;
        private bool light;
        public event EventHandler ValueChanged;
        public double Value { get { return value; } }
        public WaveTimeBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 10;
            Cursor = Cursors.Hand;
            TabStop = false;
            // Capturing the mouse keeps MouseMove arriving while the drag leaves the bar; release
            // of any button ends the drag.
            MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { dragging = true; Capture = true; SetFromMouse(e.X); } };
            MouseMove += delegate(object sender, MouseEventArgs e) { if (dragging) SetFromMouse(e.X); };
            MouseUp += delegate { dragging = false; Capture = false; };
        }
        public void SetTheme(bool isLight) { light = isLight; Invalidate(); }
        public void SetRange(double duration, double window, double current)
        {
            // Duration 10 and window 2 give maximum 8 and a thumb 20% of the width; a window under
            // 6% of the duration still gets a 6% thumb, and the bar hides when there is nothing to
            // scroll.
            maximum = Math.Max(0, duration - window);
            viewFraction = duration <= 0 ? 1.0 : Math.Max(0.06, Math.Min(1.0, window / duration));
            value = Math.Max(0, Math.Min(maximum, current));
            Visible = maximum > 0.0001;
            Invalidate();
        }
        public void SetValue(double current)
        {
            value = Math.Max(0, Math.Min(maximum, current));
            Invalidate();
        }
        private void SetFromMouse(int mouseX)
        {
            if (maximum <= 0 || ClientSize.Width <= 0) return;
            // The pointer is taken as the thumb's centre: width 400 and fraction 0.2 give an 80-px
            // thumb, so x=200 maps to (200−40)/320 = 0.5 of maximum; the thumb is never narrower
            // than 36 px.
            int thumb = Math.Max(36, (int)Math.Round(ClientSize.Width * viewFraction));
            double next = Math.Max(0, Math.Min(1, (mouseX - thumb / 2.0) / Math.Max(1, ClientSize.Width - thumb))) * maximum;
            // Moves under 0.0001 neither repaint nor raise ValueChanged.
            if (Math.Abs(next - value) < 0.0001) return;
            value = next;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle track = new Rectangle(0, Math.Max(1, Height / 2 - 3), Math.Max(1, Width - 1), 6);
            Color trackColour = light ? Color.FromArgb(218, 228, 233) : Color.FromArgb(18, 59, 73);
            Color thumbColour = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            using (Brush b = new SolidBrush(trackColour)) e.Graphics.FillRectangle(b, track);
            {
            // Same mapping as SetFromMouse, so the drawn thumb sits under the pointer; with
            // nothing to scroll it fills the bar.
            int thumbWidth = maximum <= 0 ? Width : Math.Max(36, (int)Math.Round(Width * viewFraction));
            int thumbX = maximum <= 0 ? 0 : (int)Math.Round((Width - thumbWidth) * value / maximum);
            Rectangle thumb = new Rectangle(thumbX, 1, Math.Max(1, thumbWidth), Math.Max(4, Height - 2));
            using (Brush b = new SolidBrush(thumbColour)) e.Graphics.FillRectangle(b, thumb);
            }
        }
    }
}
