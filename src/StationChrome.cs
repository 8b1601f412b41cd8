/*
 * Provides themed window chrome for the ground station: a replacement message box, a loader for
 * colour cursor schemes, owner-drawn list boxes that scroll text sideways by a pixel offset, and a
 * custom scroll bar control. The static StationMessageBox.Light flag chooses the palette for each
 * dialog, and ImportedStationCursors.Active holds the current cursor set, keyed by theme plus
 * role. StationScrollBar keeps its own Maximum, Page and Value. It reports Value changes through
 * Changed, holding them back while the thumb is dragged, and it can animate wheel input one unit
 * at a time on a timer.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
/// <summary>
/// Builds a modal StationForm that stands in for MessageBox.Show and returns the DialogResult of
/// whichever button closed it.
/// </summary>
internal static class StationMessageBox
{
    internal static bool Light;
    public static DialogResult Show(string text, string title) { return Show(null, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
    public static DialogResult Show(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) { return Show(null, text, title, buttons, icon); }
    public static DialogResult Show(IWin32Window owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // With no explicit owner, the currently active form becomes the owner. If no form is
        // active, the dialog is shown unowned further down.
        if (owner == null) owner = Form.ActiveForm;
        using (StationForm dialog = new StationForm())
        {
            Color bg = Light ? Color.FromArgb(235, 244, 248) : Color.FromArgb(6, 27, 41);
            Color fg = Light ? Color.FromArgb(20, 47, 61) : Color.FromArgb(228, 244, 249);
            // Error and Warning icons get an amber accent. Every other icon gets cyan.
            Color accent = icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Warning ? Color.FromArgb(239, 168, 72) : Color.FromArgb(40, 191, 223);
            dialog.Text = title; dialog.BackColor = bg; dialog.ForeColor = fg; dialog.Font = new Font("Microsoft YaHei UI", 11.5f); dialog.StartPosition = FormStartPosition.CenterParent; dialog.ShowInTaskbar = false; dialog.MinimizeBox = dialog.MaximizeBox = false; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            // The text is measured word-wrapped at 570 px, so the dialog height can follow the
            // message length.
            Size measured = TextRenderer.MeasureText(text, dialog.Font, new Size(570, 1000), TextFormatFlags.WordBreak);
            // The height is the text height plus 174 px for the header, padding and buttons,
            // clamped to 260..640. For example, a 40 px message gives 214, which rises to 260. A
            // 600 px message gives 774, which caps at 640, and the read-only body then scrolls.
            dialog.ClientSize = new Size(650, Math.Min(640, Math.Max(260, measured.Height + 174)));
            Panel brand = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = bg };
            brand.Paint += delegate(object s, PaintEventArgs e) {
                // Draws faint vertical accent lines every 28 px at alpha 35 across the 74 px
                // header strip.
                using (Pen haloPen = new Pen(Color.FromArgb(35, accent))) for (int x = 0; x < brand.Width; x += 28) e.Graphics.DrawLine(haloPen, x, 0, x, brand.Height);
                // The 3 px rule at y=72 sits on the bottom edge of the 74 px header.
                using (Pen line = new Pen(accent, 3)) e.Graphics.DrawLine(line, 0, 72, brand.Width, 72);
                if (dialog.Icon != null) e.Graphics.DrawIcon(dialog.Icon, new Rectangle(22, 18, 36, 36));
                TextRenderer.DrawText(e.Graphics, "水上火箭地面站", dialog.Font, new Point(74, 15), accent);
                TextRenderer.DrawText(e.Graphics, title, dialog.Font, new Point(74, 40), fg);
            };
            TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = bg, ForeColor = fg, Text = text, ScrollBars = ScrollBars.Vertical, TabStop = false };
            Panel content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 16) }; content.Controls.Add(body);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(18, 10, 18, 10), FlowDirection = FlowDirection.RightToLeft };
            // Results are listed in reverse display order because the action panel flows right to
            // left and puts the first button at the far right. For YesNo, No lands at the right
            // and Yes to its left.
            DialogResult[] results = buttons == MessageBoxButtons.YesNo ? new DialogResult[] {DialogResult.No, DialogResult.Yes} : buttons == MessageBoxButtons.YesNoCancel ? new DialogResult[] {DialogResult.Cancel, DialogResult.No, DialogResult.Yes} : buttons == MessageBoxButtons.OKCancel ? new DialogResult[] {DialogResult.Cancel, DialogResult.OK} : buttons == MessageBoxButtons.RetryCancel ? new DialogResult[] {DialogResult.Cancel, DialogResult.Retry} : buttons == MessageBoxButtons.AbortRetryIgnore ? new DialogResult[] {DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort} : new DialogResult[] {DialogResult.OK};
            foreach (DialogResult result in results)
            {
                // OK, and any result not named here, gets the fallback label.
                string label = result == DialogResult.Yes ? "确认" : result == DialogResult.No ? "否" : result == DialogResult.Retry ? "重试" : result == DialogResult.Cancel ? "取消" : result == DialogResult.Ignore ? "忽略" : result == DialogResult.Abort ? "中止" : "知道了";
                Button b = new Button { Text = label, DialogResult = result, Size = new Size(118, 42), FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = fg, Margin = new Padding(8, 0, 0, 0) };
                b.FlatAppearance.BorderColor = accent; b.FlatAppearance.BorderSize = 2; actions.Controls.Add(b);
                // Enter triggers the affirmative button. Escape triggers Cancel or No, or the only
                // button when there is just one, so a lone OK answers both keys.
                if (result == DialogResult.OK || result == DialogResult.Yes || result == DialogResult.Retry) dialog.AcceptButton = b;
                if (result == DialogResult.Cancel || result == DialogResult.No || results.Length == 1) dialog.CancelButton = b;
            }
            // When the window closes without a button result, the dialog reports No for YesNo and
            // Cancel for every other layout.
            dialog.FormClosing += delegate { if (dialog.DialogResult == DialogResult.None) dialog.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel; };
            // Fill-docked content goes in first because docking is laid out from the last-added
            // control. The header and button bar claim their edges first, and the content fills
            // what is left.
            dialog.Controls.Add(content); dialog.Controls.Add(actions); dialog.Controls.Add(brand);
            // Once shown, the caret is collapsed so the message is not pre-selected. Focus moves
            // to the button area, and the body's scrolling is styled for the current theme.
            dialog.Shown += delegate { body.Select(0, 0); actions.Focus(); StationScrollReplacement.Apply(body, Light); };
            // The using block disposes the dialog after ShowDialog returns its result.
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }
    }
}

/// <summary>
/// Loads .cur files through LoadImage and keeps them keyed as "Light"/"Dark" plus a role name such
/// as "Arrow", "Hand" or "IBeam".
/// </summary>
internal static class ImportedStationCursors
{
    internal static readonly Dictionary<string, Cursor> Active = new Dictionary<string, Cursor>();
    /// <summary>
    /// Collects every cursor ever placed in Active, and keeps them even after a later Load clears
    /// Active.
    /// </summary>
    internal static readonly HashSet<Cursor> Known = new HashSet<Cursor>();
    [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr LoadImage(IntPtr instance, string path, uint type, int width, int height, uint flags);
    /// <summary>
    /// Calls LoadImage with type 2 (IMAGE_CURSOR) and flag 16 (LR_LOADFROMFILE) so that colour
    /// cursors load from disk. A zero handle becomes an exception naming the file.
    /// </summary>
    static Cursor LoadColorFile(string path) { IntPtr handle = LoadImage(IntPtr.Zero, path, 2, 0, 0, 16); if (handle == IntPtr.Zero) throw new InvalidDataException("无法加载彩色光标：" + Path.GetFileName(path)); return new Cursor(handle); }
    /// <summary>
    /// Accepts either a single .cur, which is used for both arrow roles, or a text scheme of
    /// key=value lines. Key names must match exactly, lines without '=' are skipped, a repeated key
    /// keeps its last value, and each value is resolved against the scheme's folder. For example,
    /// "LightHand = hand.cur" in C:\s\x.txt becomes C:\s\hand.cur. Every referenced file must be an
    /// existing .cur of at most 1 MiB that actually loads.
    /// </summary>
    internal static Dictionary<string, string> ReadScheme(string path)
    {
        // Limits the scheme file itself to 1 MiB (1048576 bytes). A missing path fails here
        // through FileInfo.Length.
        if (new FileInfo(path).Length > 1048576) throw new InvalidDataException("鼠标文件过大。");
        Dictionary<string, string> result = new Dictionary<string, string>();
        if (Path.GetExtension(path).Equals(".cur", StringComparison.OrdinalIgnoreCase)) { result["LightArrow"] = path; result["DarkArrow"] = path; }
        else
        {
            foreach (string lineRead in File.ReadAllLines(path, Encoding.UTF8)) { int equals = lineRead.IndexOf('='); if (equals < 0) continue; string key = lineRead.Substring(0, equals).Trim(); if (new[] { "LightArrow", "DarkArrow", "LightHand", "DarkHand", "LightIBeam", "DarkIBeam" }.Contains(key)) result[key] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), lineRead.Substring(equals + 1).Trim())); }
            if (!result.ContainsKey("LightArrow") || !result.ContainsKey("DarkArrow")) throw new InvalidDataException("方案必须包含 LightArrow 与 DarkArrow。");
        }
        foreach (string cursorPath in result.Values)
        {
            if (!Path.GetExtension(cursorPath).Equals(".cur", StringComparison.OrdinalIgnoreCase) || !File.Exists(cursorPath) || new FileInfo(cursorPath).Length > 1048576) throw new InvalidDataException("仅支持存在且不超过 1 MB 的 .cur 光标文件。");
            // Trial-loads each cursor and disposes it straight away. This only proves the file is
            // readable as a cursor.
            using (Cursor cursor = LoadColorFile(cursorPath)) if (cursor.Handle == IntPtr.Zero) throw new InvalidDataException("无效光标。");
        }
        return result;
    }
    /// <summary>
    /// Loads every cursor of the scheme before touching Active. If any load fails, the cursors
    /// created so far are disposed and the error is rethrown, so the previous set stays active.
    /// </summary>
    internal static void Load(string path)
    {
        Dictionary<string, Cursor> loaded = new Dictionary<string, Cursor>(StringComparer.Ordinal);
        try { foreach (KeyValuePair<string,string> entry in ReadScheme(path)) loaded.Add(entry.Key, LoadColorFile(entry.Value)); }
        catch { foreach (Cursor cursor in loaded.Values) cursor.Dispose(); throw; }
        Active.Clear(); foreach (KeyValuePair<string,Cursor> entry in loaded) { Active.Add(entry.Key, entry.Value); Known.Add(entry.Value); }
    }
    /// <summary>
    /// Builds the key from the theme and the role, so light=true with "Hand" looks up "LightHand".
    /// A single-file scheme defines only the Arrow roles, so other roles return the fallback.
    /// </summary>
    internal static Cursor Get(bool light, string role, Cursor fallback)
    {
        Cursor cursor; return Active.TryGetValue((light ? "Light" : "Dark") + role, out cursor) ? cursor : fallback;
    }
}

/// <summary>
/// Draws each item itself and shifts its text left by ScrollOffset pixels. With the native bars
/// removed, this offset is how horizontal scrolling shows up.
/// </summary>
internal class StationListBox : ListBox, IStationHorizontalList
{
    private int offset;
    /// <summary>
    /// Negative offsets clamp to 0. There is no upper clamp here, and every change repaints.
    /// </summary>
    public int ScrollOffset { get { return offset; } set { offset = Math.Max(0, value); Invalidate(); } }
    public StationListBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        // The row height is the font height plus 4 px, and it is recomputed whenever the font
        // changes.
        ItemHeight = Font.Height + 4;
    }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); ItemHeight = Font.Height + 4; }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Out-of-range indices, such as -1 in an empty list, get only the background.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        // The text starts 3 px in, minus the offset, and the rectangle is at least
        // HorizontalExtent wide, so long text is not cut short at the item edge. With an offset of
        // 50, the text starts 47 px left of the item.
        Rectangle textBounds = new Rectangle(e.Bounds.X + 3 - offset, e.Bounds.Y, Math.Max(e.Bounds.Width + offset, HorizontalExtent), e.Bounds.Height);
        System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
        // Clipping to the item keeps the shifted text inside its row. The saved state is restored
        // before the focus rectangle is drawn.
        e.Graphics.SetClip(e.Bounds);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, textBounds, e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        e.Graphics.Restore(state);
        e.DrawFocusRectangle();
    }
    // 去除 ListBox 自带的原生滚动条。
    protected override CreateParams CreateParams
    {
        // 0x00100000 and 0x00200000 are the WS_HSCROLL and WS_VSCROLL styles.
        get { CreateParams cp = base.CreateParams; cp.Style &= ~(0x00100000 | 0x00200000); return cp; }
    }
}

internal class StationCheckedListBox : CheckedListBox, IStationHorizontalList
{
    private int offset;
    public int ScrollOffset { get { return offset; } set { offset = Math.Max(0, value); Invalidate(); } }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || e.Index >= Items.Count) return;
        // The check box is the row height minus 4, clamped to 13..22 px. A 20 px row gives 16, and
        // a 40 px row gives 22.
        int boxSize = Math.Max(13, Math.Min(22, e.Bounds.Height - 4));
        Rectangle boxBounds = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + (e.Bounds.Height - boxSize) / 2, boxSize, boxSize);
        CheckState state = GetItemCheckState(e.Index);
        // Indeterminate items carry the Checked flag but are drawn as a mixed box below. A
        // disabled list adds Inactive.
        ButtonState buttonState = (state == CheckState.Unchecked ? ButtonState.Normal : ButtonState.Checked) | (Enabled ? ButtonState.Normal : ButtonState.Inactive);
        if (state == CheckState.Indeterminate) ControlPaint.DrawMixedCheckBox(e.Graphics, boxBounds, buttonState);
        else ControlPaint.DrawCheckBox(e.Graphics, boxBounds, buttonState);
        // The text area starts 6 px after the box and is at least 1 px wide.
        Rectangle textArea = new Rectangle(boxBounds.Right + 6, e.Bounds.Y, Math.Max(1, e.Bounds.Right - boxBounds.Right - 6), e.Bounds.Height);
        // Only the text moves with the offset. The check box stays fixed at the left.
        Rectangle textBounds = new Rectangle(textArea.Left - offset, textArea.Top, Math.Max(textArea.Width + offset, HorizontalExtent), textArea.Height);
        System.Drawing.Drawing2D.GraphicsState textState = e.Graphics.Save();
        // Clipping to the text area stops scrolled text from painting over the check box.
        e.Graphics.SetClip(textArea);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, textBounds, e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        e.Graphics.Restore(textState);
        e.DrawFocusRectangle();
    }
    // 去除 ListBox 自带的原生滚动条。
    protected override CreateParams CreateParams
    {
        get { CreateParams cp = base.CreateParams; cp.Style &= ~(0x00100000 | 0x00200000); return cp; }
    }
}

/// <summary>
/// A scroll bar drawn entirely by user code, with 2 px margins around the thumb track. Value runs
/// from 0 to Maximum, and Page is the visible span, which sets the thumb size and the paging step.
/// </summary>
internal sealed class StationScrollBar : Control
{
    /// <summary>
    /// This handle becomes the window parent through CreateParams, so it has to be set before the
    /// control's handle is created.
    /// </summary>
    internal IntPtr NativeParent;
    internal event EventHandler Changed;
    internal bool Horizontal, Light;
    internal int Maximum, Value, Page = 1, SmallStep = 1;
    private bool dragging, hover, pendingChange;
    private int grab, wheelRemainder;
    /// <summary>
    /// While dragging, this 15 ms timer collects Value changes into one deferred Changed
    /// notification.
    /// </summary>
    private readonly Timer dragTimer = new Timer{Interval = 15};
    /// <summary>
    /// Drives single-row wheel animation, one unit of Value per 15 ms tick.
    /// </summary>
    private readonly Timer wheelTimer = new Timer{Interval = 15};
    internal bool SingleRowWheel;
    private int pendingWheelRows;

    internal StationScrollBar(bool horizontal)
    {
        Horizontal = horizontal; TabStop = true; AccessibleRole = AccessibleRole.ScrollBar; AccessibleName = horizontal ? "水平滚动条" : "垂直滚动条";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        dragTimer.Tick += delegate { FlushChange(); };
        wheelTimer.Tick += delegate { AdvanceWheel(); };
    }
    /// <summary>
    /// 0x40000000 is WS_CHILD, which makes the control a child of NativeParent.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.Parent = NativeParent; cp.Style |= 0x40000000; return cp; } }
    private int Length { get { return Math.Max(1, Horizontal ? Width : Height); } }
    private Rectangle Thumb
    {
        get
        {
            // The thumb length is the Page share of Maximum+Page across the track (Length-4), at
            // least 24 px and at most the track. With Length 204, Page 50 and Maximum 150, that is
            // 200*50/200 = 50.
            int thumb = Math.Min(Length - 4, Math.Max(24, (int)((double)(Length - 4) * Page / Math.Max(1, Maximum + Page))));
            // Guards against a tiny control, where Length-4 makes the value above zero or
            // negative.
            thumb = Math.Max(1, thumb);
            // Maps Value 0..Maximum onto the free track. Continuing the example above, Value 75
            // gives 2 + 150*75/150 = 77.
            int position = 2 + (int)((double)(Length - thumb - 4) * Value / Math.Max(1, Maximum));
            return Horizontal ? new Rectangle(position, 2, thumb, Math.Max(1, Height - 4)) : new Rectangle(2, position, Math.Max(1, Width - 4), thumb);
        }
    }
    /// <summary>
    /// Clamps to 0..Maximum, ignores no-ops and repaints only the old and new thumb area. During a
    /// drag, Changed is deferred to the timer tick or to the end of the drag.
    /// </summary>
    internal void SetValue(int value)
    {
        value = Math.Max(0, Math.Min(Maximum, value));
        if (Value == value) return;
        Rectangle oldThumb = Thumb;
        Value = value;
        InvalidateThumbChange(oldThumb);
        if (dragging) { pendingChange = true; dragTimer.Start(); }
        else if (Changed != null) Changed(this, EventArgs.Empty);
    }
    /// <summary>
    /// Raises at most one Changed for every change collected since the last flush.
    /// </summary>
    private void FlushChange()
    {
        dragTimer.Stop();
        if (!pendingChange) return;
        pendingChange = false;
        if (Changed != null) Changed(this, EventArgs.Empty);
    }
    /// <summary>
    /// Clears dragging before flushing, so the final dragged value is always reported.
    /// </summary>
    private void FinishDrag() { dragging = false; FlushChange(); }
    private void InvalidateThumbChange(Rectangle previous)
    {
        Invalidate(Rectangle.Union(previous, Thumb));
    }
    /// <summary>
    /// A self-check that presses the thumb centre and moves 30 px, one pixel at a time. It passes
    /// only if no Changed fires during the moves, because timer ticks cannot run inside this
    /// synchronous loop. It also needs exactly one Changed after release with the drag state
    /// cleared. The observer is always removed.
    /// </summary>
    internal bool TestDragCoalescing(out int notifications)
    {
        int count = 0; EventHandler observer = delegate { count++; }; Changed += observer;
        try
        {
            Rectangle t = Thumb;
            Point start = new Point(t.Left + t.Width / 2, t.Top + t.Height / 2);
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
            for (int i = 1; i <= 30; i++) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, start.X, start.Y + i, 0));
            bool incremental = pendingChange && count == 0;
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y + 30, 0));
            notifications = count;
            return incremental && count == 1 && !pendingChange && !dragging;
        }
        finally { Changed -= observer; }
    }
    /// <summary>
    /// Sets the range from outside without raising Changed. While dragging, the caller's value is
    /// ignored so the thumb is not pulled away from the mouse. Range or theme changes repaint
    /// everything, and a value-only change repaints just the thumb area.
    /// </summary>
    internal void UpdateRange(int maximum, int page, int value, bool light)
    {
        maximum = Math.Max(0, maximum); page = Math.Max(1, page);
        value = Math.Max(0, Math.Min(maximum, dragging ? Value : value));
        if (Maximum == maximum && Page == page && Value == value && Light == light) return;
        bool structural = Maximum != maximum || Page != page || Light != light;
        Rectangle oldThumb = Thumb;
        Maximum = maximum; Page = page; Value = value; Light = light;
        Cursor = ThemeCursors.Hand(light);
        if (structural) { BackColor = light ? Color.FromArgb(226, 236, 242) : Color.FromArgb(7, 30, 44); Invalidate(); }
        else InvalidateThumbChange(oldThumb);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Color thumb = Light ? (hover || dragging ? Color.FromArgb(56, 112, 140) : Color.FromArgb(107, 146, 164)) : (hover || dragging ? Color.FromArgb(61, 180, 205) : Color.FromArgb(46, 114, 139));
        using (Brush b = new SolidBrush(thumb)) e.Graphics.FillRectangle(b, Thumb);
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -1, -1));
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any click stops a wheel animation. A left press on the thumb starts a drag and records
        // where it was grabbed. A press elsewhere pages one Page toward the click.
        base.OnMouseDown(e); StopWheel(); if (e.Button != MouseButtons.Left) return; Focus();
        int coordinate = Horizontal ? e.X : e.Y; Rectangle thumb = Thumb;
        if (thumb.Contains(e.Location)) { dragging = true; grab = coordinate - (Horizontal ? thumb.X : thumb.Y); Capture = true; }
        else SetValue(Value + (coordinate < (Horizontal ? thumb.X : thumb.Y) ? -Page : Page));
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        int thumb = Horizontal ? Thumb.Width : Thumb.Height;
        // Inverts the thumb position formula. With the same example, grab 10 and the mouse at 87
        // give (87-10-2)*150/150 = 75. SetValue clamps positions past either end.
        SetValue((int)Math.Round((double)((Horizontal ? e.X : e.Y) - grab - 2) * Maximum / Math.Max(1, Length - thumb - 4)));
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); FinishDrag(); Capture = false; Invalidate(); }
    /// <summary>
    /// Losing mouse capture without a mouse-up still ends the drag and flushes the pending change.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) FinishDrag(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(Thumb); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(Thumb); }
    internal void StopWheel() { pendingWheelRows = 0; wheelRemainder = 0; wheelTimer.Stop(); }
    /// <summary>
    /// Steps one unit toward the queued target. Reaching 0 or Maximum drops the rest of the queue,
    /// and the timer runs only while rows remain.
    /// </summary>
    internal void AdvanceWheel()
    {
        if (pendingWheelRows == 0) { wheelTimer.Stop(); return; }
        int step = Math.Sign(pendingWheelRows);
        pendingWheelRows -= step;
        int newValue = Math.Max(0, Math.Min(Maximum, Value + step));
        if (newValue == Value) pendingWheelRows = 0;
        else SetValue(newValue);
        if (pendingWheelRows == 0) wheelTimer.Stop(); else wheelTimer.Start();
    }
    /// <summary>
    /// Accumulates wheel delta in 120-unit notches. The remainder keeps its sign, so two deltas of
    /// 60 yield one row on the second.
    /// </summary>
    internal void Wheel(int delta)
    {
        wheelRemainder += delta;
        int rows = wheelRemainder / 120; wheelRemainder %= 120;
        if (rows == 0) return;
        if (SingleRowWheel)
        {
            // pendingWheelRows has the opposite sign to rows. A matching sign therefore means the
            // wheel reversed, and the unfinished animation is discarded.
            if (pendingWheelRows != 0 && Math.Sign(pendingWheelRows) == Math.Sign(rows)) { pendingWheelRows = 0; wheelTimer.Stop(); }
            // Queues the rows, with upward wheel motion decreasing Value, and limits the queue to
            // ±Maximum.
            pendingWheelRows = Math.Max(-Maximum, Math.Min(Maximum, pendingWheelRows - rows));
            // When no animation is running, the first step happens immediately and does not wait
            // for a tick.
            if (!wheelTimer.Enabled) AdvanceWheel();
        }
        else SetValue(Value - rows * (SystemInformation.MouseWheelScrollLines < 0 ? Page : SmallStep * SystemInformation.MouseWheelScrollLines));
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { dragTimer.Stop(); dragTimer.Dispose(); wheelTimer.Stop(); wheelTimer.Dispose(); }
        base.Dispose(disposing);
    }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Wheel(e.Delta); }
    /// <summary>
    /// Claims the navigation keys so they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys key) { Keys code = key & Keys.KeyCode; return code == Keys.Home || code == Keys.End || code == Keys.PageUp || code == Keys.PageDown || code == Keys.Up || code == Keys.Down || code == Keys.Left || code == Keys.Right || base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keyboard input cancels any wheel animation. SetValue clamps each resulting value.
        StopWheel();
        if (e.KeyCode == Keys.Home) SetValue(0);
        else if (e.KeyCode == Keys.End) SetValue(Maximum);
        else if (e.KeyCode == Keys.PageUp) SetValue(Value - Page);
        else if (e.KeyCode == Keys.PageDown) SetValue(Value + Page);
        else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) SetValue(Value - SmallStep);
        else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) SetValue(Value + SmallStep);
    }
}
}
