/*
 * Supplies themed WinForms containers. The tab control lets the base window procedure paint first,
 * then overpaints from WndProc. In minimal mode it floods everything outside the display rectangle
 * with the surface colour and redraws tab captions with an accent underline. Otherwise it draws a
 * 3-pixel frame, outlines each tab and fills the header strip beyond the last tab. Two layout
 * containers only enable double buffering, and the field panel paints its own rounded fill and
 * border.
 */
using System;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
namespace WaterRocketGroundStation {
internal sealed class ThemedTabControl : TabControl {
    /// <summary>
    /// True gives flat surface colour and text-only tabs; false gives the framed look.
    /// </summary>
    public bool MinimalChrome;
    public Color FrameColor = ThemePalette.GridHeaderBgDark;
    public Color SurfaceColor = Color.FromArgb(8, 31, 45);
    private void PaintThemeFrame(Graphics graphics) {
        Rectangle content = DisplayRectangle;
        if (MinimalChrome) {
            using (Brush surface = new SolidBrush(SurfaceColor)) {
                // These four fills cover the header band and the left, right and bottom margins,
                // leaving the page area untouched.
                graphics.FillRectangle(surface, 0, 0, Width, content.Top);
                graphics.FillRectangle(surface, 0, content.Top, content.Left,
                    Height - content.Top);
                graphics.FillRectangle(surface, content.Right, content.Top,
                    Width - content.Right, Height - content.Top);
                graphics.FillRectangle(surface, 0, content.Bottom, Width,
                    Height - content.Bottom);
            }
            // No surrounding rule: the active tab and its accent marker are the structure.
            bool light = SurfaceColor.GetBrightness() > .5f;
            // A surface brighter than one half picks the light accent and the light muted caption
            // colour.
            Color active = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            for (int index = 0; index < TabCount; index++) {
                Rectangle rect = GetTabRect(index);
                bool selected = index == SelectedIndex;
                TextRenderer.DrawText(graphics, TabPages[index].Text, Font, rect,
                    selected ? active : (light ? ThemePalette.MutedLight : ThemePalette.MutedDark),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (selected) {
                    using (Brush mark = new SolidBrush(active)) {
                        // The 3-pixel underline is inset 22 pixels per side: a 100-pixel tab gets
                        // a 56-pixel bar, and a tab 44 pixels or narrower gets a 1-pixel bar.
                        graphics.FillRectangle(mark, rect.Left + 22, rect.Bottom - 3,
                            Math.Max(1, rect.Width - 44), 3);
                    }
                }
                if (selected && Focused && ShowFocusCues) {
                    ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(rect, -8, -8));
                }
            }
            return;
        }
        // The frame sits 3 pixels outside the display rectangle, clamped to the client area.
        int left = Math.Max(0, content.Left - 3), top = Math.Max(0, content.Top - 3);
        int right = Math.Min(ClientSize.Width, content.Right + 3);
        int bottom = Math.Min(ClientSize.Height, content.Bottom + 3);
        using (Brush brush = new SolidBrush(FrameColor)) {
            // Top, bottom, left and right bands are each 3 pixels thick; Math.Max keeps every size
            // at least 1 on a tiny control.
            graphics.FillRectangle(brush, left, top, Math.Max(1, right - left), 3);
            graphics.FillRectangle(brush, left, Math.Max(top, bottom - 3),
                Math.Max(1, right - left), 3);
            graphics.FillRectangle(brush, left, top, 3, Math.Max(1, bottom - top));
            graphics.FillRectangle(brush, Math.Max(left, right - 3), top, 3,
                Math.Max(1, bottom - top));
        }
        for (int index = 0; index < TabCount; index++) {
            Rectangle rect = GetTabRect(index);
            using (Pen pen = new Pen(FrameColor, 2)) {
                graphics.DrawRectangle(pen, rect.X, rect.Y, Math.Max(1, rect.Width - 1),
                    Math.Max(1, rect.Height - 1));
            }
        }
        if (TabCount > 0) {
            Rectangle last = GetTabRect(TabCount - 1);
            // Only if space remains right of the last tab is that header strip filled with the
            // surface colour.
            if (last.Right + 2 < ClientSize.Width) {
                using (Brush fill = new SolidBrush(SurfaceColor)) graphics.FillRectangle(fill,
                    last.Right + 2, 0, ClientSize.Width - last.Right - 2,
                    Math.Max(1, content.Top - 3));
            }
        }
    }
    protected override void WndProc(ref Message message) {
        base.WndProc(ref message);
        // Acts only on WM_PAINT, WM_PRINT and WM_PRINTCLIENT, and only when both sides are at
        // least 4 pixels.
        if (message.Msg != 0x000F && message.Msg != 0x0317 && message.Msg != 0x0318
                || Width < 4 || Height < 4) {
            return;
        }
        // Any exception while painting is swallowed and never leaves WndProc.
        try {
            // Print messages with a device context in WParam are drawn into that context;
            // everything else draws onto the window.
            if ((message.Msg == 0x0317 || message.Msg == 0x0318)
                    && message.WParam != IntPtr.Zero) {
                using (Graphics graphics = Graphics.FromHdc(message.WParam)) {
                    PaintThemeFrame(graphics);
                }
            } else {
                using (Graphics graphics = Graphics.FromHwnd(Handle)) {
                    PaintThemeFrame(graphics);
                }
            }
        }
        catch {
        }
    }
}

internal sealed class BufferedTableLayoutPanel : TableLayoutPanel {
	public BufferedTableLayoutPanel() {
		// ResizeRedraw repaints on each resize and the buffering flags draw off-screen to limit
		// flicker; BufferedPanel repeats this setup.
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.OptimizedDoubleBuffer, true);
		DoubleBuffered = true;
		UpdateStyles();
	}
}
internal sealed class BufferedPanel : Panel {
	public BufferedPanel() {
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.OptimizedDoubleBuffer, true);
		DoubleBuffered = true;
		UpdateStyles();
	}
}
// Paints its own rounded frame and fill so the whole surface is owned by this panel.
internal sealed class SettingsFieldPanel : Panel {
    public Color FillColor;
    public Color LineColor;
    public Color FocusColor;
    public SettingsFieldPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The padding keeps child controls clear of the rounded corners.
        Padding = new Padding(12, 8, 12, 8);
        TabStop = false;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Under 18 pixels either way nothing custom is drawn.
        if (Width < 18 || Height < 18) {
            return;
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath()) {
            // Each corner arc uses a 12-pixel square; right and bottom sit one pixel in so the
            // border is not clipped.
            int right = Width - 1, bottom = Height - 1, radius = 12;
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(right - radius, 0, radius, radius, 270, 90);
            path.AddArc(right - radius, bottom - radius, radius, radius, 0, 90);
            path.AddArc(0, bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            using (Brush brush = new SolidBrush(FillColor))
                e.Graphics.FillPath(brush, path);
            // The border takes the focus colour while this panel or any child has focus.
            using (Pen pen = new Pen(ContainsFocus ? FocusColor : LineColor))
                e.Graphics.DrawPath(pen, path);
        }
    }
}
}
