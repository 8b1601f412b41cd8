/*
 * Label that paints up to three lines of its text, each centered in its own equal-height row and
 * cut with an ellipsis when too wide. Because the style is Opaque with user paint, OnPaint fills
 * the whole background itself before drawing.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Sys = System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    sealed class TelemetryStatusLabel : Label
    {
        public TelemetryStatusLabel()
        {
            AutoSize = false;
            UseMnemonic = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var background = new SolidBrush(BackColor)) e.Graphics.FillRectangle(background, ClientRectangle);
            var lines = Text.Replace("\r", "").Split('\n');
            var area = Rectangle.Inflate(ClientRectangle, -3, -3);
            if (area.Width <= 0 || area.Height <= 0) return;
            // Rows are capped at a third of the area. For example, a height of 60 with font height
            // 15 gives min(20, 17) = 17, and the block starts (60 - 51) / 2 = 4 pixels down.
            int lineHeight = Math.Min(area.Height / 3, Font.Height + 2);
            int top = area.Top + (area.Height - lineHeight * 3) / 2;
            for (int i = 0; i < Math.Min(3, lines.Length); i++)
                TextRenderer.DrawText(e.Graphics, lines[i], Font, new Rectangle(area.Left, top + i * lineHeight, area.Width, lineHeight), ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
            // The border is drawn only on bright backgrounds.
            if (BackColor.GetBrightness() > .5f) using (var border = new Pen(ThemePalette.DimmedTextLight)) e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        }
    }
}
