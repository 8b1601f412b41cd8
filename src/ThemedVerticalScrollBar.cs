/*
 * Draws a flat vertical scroll bar whose value runs from 0 to content height minus viewport
 * height. SetRange supplies both heights and hides the bar when nothing can scroll. Thumb drags,
 * track clicks and the wheel all go through SetValue, which clamps and raises ValueChanged only on
 * a real change.
 */
using System;

using System.Linq;
using System.Windows.Forms;
using System.Drawing;
namespace WaterRocketGroundStation {
internal sealed class ThemedVerticalScrollBar : Control {
    private int contentHeight;
    private int viewportHeight;
    private int currentValue;
    private int dragOffset;
    private bool light;
    private bool dragging;
    public event EventHandler ValueChanged;
    public int Value { get { return currentValue; } }
    /// <summary>
    /// A 1000-pixel content in a 250-pixel viewport gives a maximum of 750.
    /// </summary>
    private int MaximumValue { get { return Math.Max(0, contentHeight - viewportHeight); } }
    public ThemedVerticalScrollBar() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Width = 10;
        TabStop = false;
        Cursor = Cursors.Hand;
        BackColor = Color.FromArgb(5, 27, 38);
    }
    public void SetTheme(bool useLightTheme) {
        light = useLightTheme;
        BackColor = light ? Color.FromArgb(226, 235, 240) : Color.FromArgb(5, 27, 38);
        Invalidate();
    }
    public void SetRange(int content, int viewport) {
        contentHeight = Math.Max(0, content);
        viewportHeight = Math.Max(1, viewport);
        // Re-clamping the current value keeps it valid after the content shrinks.
        SetValue(currentValue);
        Visible = MaximumValue > 0;
    }
    public void ScrollBy(int delta) {
        // Adding in long and clamping to the int range avoids overflow before SetValue clamps to
        // 0..MaximumValue.
        long target = (long)currentValue + delta;
        SetValue((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, target)));
    }
    private void SetValue(int value) {
        int next = Math.Max(0, Math.Min(value, MaximumValue));
        if (next == currentValue) return;
        currentValue = next;
        Invalidate();
        if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
    }
    private Rectangle ThumbRectangle() {
        // The track leaves 4 pixels above and below, and the thumb is proportional but at least 36
        // pixels. With height 208, content 1000, viewport 250 and value 375: track 200, thumb 50,
        // travel 150, top 4 + 75 = 79.
        int track = Math.Max(1, ClientSize.Height - 8);
        int thumb = MaximumValue <= 0 ? track : Math.Max(36, (int)Math.Round(track
            * Math.Min(1d, viewportHeight / (double)Math.Max(1, contentHeight))));
        int travel = Math.Max(0, track - thumb);
        int y = 4 + (MaximumValue <= 0 ? 0
            : (int)Math.Round(travel * currentValue / (double)MaximumValue));
        return new Rectangle(2, y, Math.Max(1, ClientSize.Width - 4), thumb);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var track = new SolidBrush(light
                ? Color.FromArgb(226, 235, 240) : Color.FromArgb(5, 27, 38))) {
            e.Graphics.FillRectangle(track, 2, 2, Math.Max(1, Width - 4),
                Math.Max(1, Height - 4));
        }
        var thumbRect = ThumbRectangle();
        using (var thumb = new SolidBrush(light
                ? Color.FromArgb(105, 142, 158) : Color.FromArgb(38, 123, 149))) {
            e.Graphics.FillRectangle(thumb, thumbRect);
        }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        var thumb = ThumbRectangle();
        // A press on the thumb starts a drag and remembers the grab offset; a press above or below
        // the thumb pages by one viewport height.
        if (thumb.Contains(e.Location)) {
            dragging = true;
            dragOffset = e.Y - thumb.Top;
            Capture = true;
        } else ScrollBy(e.Y < thumb.Top ? -viewportHeight : viewportHeight);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!dragging) return;
        var thumb = ThumbRectangle();
        int travel = Math.Max(1, ClientSize.Height - 8 - thumb.Height);
        // Inverse of ThumbRectangle: the thumb top, clamped to 0..travel, maps linearly onto
        // 0..MaximumValue.
        int top = Math.Max(0, Math.Min(e.Y - dragOffset - 4, travel));
        SetValue((int)Math.Round(top * MaximumValue / (double)travel));
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        dragging = false;
        Capture = false;
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        // Each 120-unit wheel notch scrolls 72 pixels; integer division drops deltas smaller than
        // a notch.
        ScrollBy(-(e.Delta / 120) * 72);
    }
}
}
