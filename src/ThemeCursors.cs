/*
 * Builds arrow, hand and I-beam cursors in two colour sets when the class is first used: each
 * shape is drawn at four times size, shrunk to 32×32, written as a .cur file in memory and turned
 * into a native cursor handle. The public getters pass these built-in cursors to
 * ImportedStationCursors.Get with a theme flag and role name. Apply works out which role a
 * control's current cursor plays and swaps in the themed cursor for that role, scaled to the
 * window's DPI. It caches scaled copies in static dictionaries and hooks CursorChanged so later
 * changes are re-themed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;

namespace WaterRocketGroundStation
{
    internal static class ThemeCursors
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateIconFromResourceEx(byte[] bytes, uint size, [MarshalAs(UnmanagedType.Bool)] bool icon, uint version, int width, int height, uint flags);
        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr cursor, int width, int height, uint frame, IntPtr brush, uint flags);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr handle);
        [DllImport("user32.dll")]
        private static extern IntPtr CopyImage(IntPtr image, uint type, int width, int height, uint flags);
        /// <summary>
        /// Static initialisers run in text order, so these streams exist before the cursor fields
        /// below read them; the last two arguments are the hotspot, matching the arrow tip at
        /// (1,1), the hand's fingertip and the I-beam centre.
        /// </summary>
        private static readonly MemoryStream darkArrowStream = CreateCursorStream(CursorShape.Arrow, true, 1, 1);
        private static readonly MemoryStream lightArrowStream = CreateCursorStream(CursorShape.Arrow, false, 1, 1);
        private static readonly MemoryStream darkHandStream = CreateCursorStream(CursorShape.Hand, true, 11, 2);
        private static readonly MemoryStream lightHandStream = CreateCursorStream(CursorShape.Hand, false, 11, 2);
        private static readonly MemoryStream darkIBeamStream = CreateCursorStream(CursorShape.IBeam, true, 15, 15);
        private static readonly MemoryStream lightIBeamStream = CreateCursorStream(CursorShape.IBeam, false, 15, 15);
        private static readonly Cursor darkArrow = LoadColorCursor(darkArrowStream);
        private static readonly Cursor lightArrow = LoadColorCursor(lightArrowStream);
        private static readonly Cursor darkHand = LoadColorCursor(darkHandStream);
        private static readonly Cursor lightHand = LoadColorCursor(lightHandStream);
        private static readonly Cursor darkIBeam = LoadColorCursor(darkIBeamStream);
        private static readonly Cursor lightIBeam = LoadColorCursor(lightIBeamStream);
        /// <summary>
        /// Weak keys mean the stored theme state does not keep a control alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, CursorThemeState> controlThemes = new ConditionalWeakTable<Control, CursorThemeState>();
        /// <summary>
        /// Scaled copies keyed by source handle and pixel size, such as "&lt;handle&gt;:48";
        /// cursorRoles maps each cursor Apply hands out back to its role name.
        /// </summary>
        private static readonly Dictionary<string, Cursor> scaledCursors = new Dictionary<string, Cursor>();
        private static readonly Dictionary<Cursor, string> cursorRoles = new Dictionary<Cursor, string>();
        /// <summary>
        /// Light is the theme last applied, reused by the CursorChanged handler; Applying is set
        /// while Apply assigns the cursor itself so that assignment does not start another Apply.
        /// </summary>
        private sealed class CursorThemeState
        {
            internal bool Light;
            internal bool Applying;
        }
        private static Cursor LoadColorCursor(MemoryStream stream)
        {
            // The stream is a 6-byte header and one 16-byte entry (22 bytes) followed by the
            // bitmap; the cursor resource format wanted by CreateIconFromResourceEx is the hotspot
            // pair followed by the bitmap, so bytes 10–13 (hotspot X and Y from the entry) go
            // first and the header and entry are dropped, turning a 4286-byte stream into 4268
            // bytes.
            byte[] source = stream.ToArray();
            byte[] data = new byte[source.Length - 22 + 4];
            Buffer.BlockCopy(source, 10, data, 0, 4);
            Buffer.BlockCopy(source, 22, data, 4, source.Length - 22);
            // false requests a cursor rather than an icon and 0x00030000 is the resource format
            // version the API expects; a zero handle is raised as a Win32Exception carrying the
            // last error.
            IntPtr handle = CreateIconFromResourceEx(data, (uint)data.Length, false, 0x00030000, 32, 32, 0);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new Cursor(handle);
        }

        internal static void DrawNativeCursor(Graphics graphics, bool light, int x)
        {
            // The Graphics object can't be drawn on while its HDC is held, so the HDC is released
            // in finally even when drawing fails; flags 0x0003 draw both image and mask.
            IntPtr dc = graphics.GetHdc();
            try
            {
                if (!DrawIconEx(dc, x, 0, Arrow(light).Handle, 32, 32, 0, IntPtr.Zero, 0x0003))
                    throw new InvalidOperationException("原生光标绘制失败。");
            }
            finally
            {
                graphics.ReleaseHdc(dc);
            }
        }
        public static Cursor Arrow(bool light) { return ImportedStationCursors.Get(light, "Arrow", light?lightArrow:darkArrow); }
        public static Cursor Hand(bool light) { return ImportedStationCursors.Get(light, "Hand", light?lightHand:darkHand); }
        public static Cursor IBeam(bool light) { return ImportedStationCursors.Get(light, "IBeam", light?lightIBeam:darkIBeam); }
        public static void Apply(Control control, bool light)
        {
            CursorThemeState state;
            // On the first call for a control only, this creates its state and subscribes a
            // handler that re-runs Apply with the latest stored theme whenever something else sets
            // the cursor, unless the control is disposed.
            if (!controlThemes.TryGetValue(control, out state))
            {
                state = new CursorThemeState();
                controlThemes.Add(control, state);
                var watched = state;
                control.CursorChanged += delegate { if (!watched.Applying && !control.IsDisposed) Apply(control, watched.Light); };
            }
            state.Light = light;
            Cursor current = control.Cursor;
            string role;
            // Cursors handed out by earlier calls are found directly; otherwise the role comes
            // from the imported-cursor key with a "Light" prefix (5 chars) or any other 4-char
            // prefix cut off, so "LightHand" becomes "Hand", then from stock or built-in cursors;
            // anything unrecognised stays on the control unchanged.
            if (!cursorRoles.TryGetValue(current, out role))
            {
                var known = ImportedStationCursors.Active;
                role = known.FirstOrDefault(p => p.Value == current).Key;
                if (role != null) role = role.Substring(role.StartsWith("Light")?5:4);
                else if(current == Cursors.Hand || current == darkHand || current == lightHand) role = "Hand";
                else if(current == Cursors.IBeam || current == darkIBeam || current == lightIBeam) role = "IBeam";
                else if(ImportedStationCursors.Known.Contains(current) || current == Cursors.Default || current == Cursors.Arrow || current == darkArrow || current == lightArrow) role = "Arrow";
                else return;
            }
            Cursor desired = role=="Hand"?Hand(light):role=="IBeam"?IBeam(light):Arrow(light);
            // 96 DPI is used until the window handle exists; if user32 lacks GetDpiForWindow the
            // Graphics DPI is used instead.
            int dpi = 96;
            if (control.IsHandleCreated)
            {
                try { dpi = (int)GetDpiForWindow(control.Handle); }
                catch (EntryPointNotFoundException)
                {
                    using (var graphics = control.CreateGraphics()) dpi = (int)graphics.DpiX;
                }
            }
            // Scaled from 32 px at 96 DPI and never below 32: 144 DPI gives 48, 120 DPI gives 40,
            // 72 DPI stays 32.
            int size = Math.Max(32, (int)Math.Round(32.0 * dpi / 96.0));
            string key = desired.Handle + ":" + size;
            Cursor cursor;
            if (!scaledCursors.TryGetValue(key, out cursor))
            {
                // Type 2 is IMAGE_CURSOR; if the copy fails the unscaled cursor is cached and used
                // for that key.
                IntPtr copy = CopyImage(desired.Handle, 2, size, size, 0);
                cursor = copy == IntPtr.Zero ? desired : new Cursor(copy);
                scaledCursors[key] = cursor;
            }
            // Recording both the source and the scaled cursor lets the next Apply, including one
            // from the CursorChanged handler, resolve the role directly.
            cursorRoles[desired] = role; cursorRoles[cursor] = role;
            state.Applying = true;
            try { control.Cursor = cursor; }
            finally { state.Applying = false; }
        }
        internal static void WriteTestCursor(string path, bool light)
        {
            // ToArray copies the whole buffer regardless of the stream's position, giving the
            // complete .cur file.
            File.WriteAllBytes(path, (light ? lightArrowStream : darkArrowStream).ToArray());
        }
        private enum CursorShape { Arrow, Hand, IBeam }
        private static MemoryStream CreateCursorStream(CursorShape shape, bool whiteFill, ushort hotX, ushort hotY)
        {
            using (Bitmap source = DrawCursorArtwork(shape, whiteFill))
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                // Header: reserved 0, type 2 for cursor, one image; the entry gives 32×32, no
                // palette, and the hotspot in the slots an icon uses for planes and bit count.
                writer.Write((ushort)0); writer.Write((ushort)2); writer.Write((ushort)1);
                writer.Write((byte)32); writer.Write((byte)32); writer.Write((byte)0); writer.Write((byte)0);
                // 4264 data bytes at offset 22, then a 40-byte BITMAPINFOHEADER whose height 64
                // counts the colour and mask halves together; 4096 colour bytes (32×32×4) plus 128
                // mask bytes (32 rows × 4) give the 4224 image size, and adding the header gives
                // 4264.
                writer.Write(hotX); writer.Write(hotY); writer.Write(4264); writer.Write(22); writer.Write(40);
                writer.Write(32); writer.Write(64); writer.Write((ushort)1); writer.Write((ushort)32);
                writer.Write(0); writer.Write(4224); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
                // Rows go bottom-up, as a DIB with positive height is stored, and each pixel as B,
                // G, R, A.
                for (int y = 31; y >= 0; y--)
                    for (int x = 0; x < 32; x++)
                    {
                        Color color = source.GetPixel(x, y);
                        writer.Write(color.B); writer.Write(color.G); writer.Write(color.R); writer.Write(color.A);
                    }
                // AND mask, also bottom-up, one bit per pixel with the leftmost pixel in the high
                // bit, set only where the pixel is fully transparent; x=10 sets 0x20 in byte 1,
                // and four bytes per row already meets 32-bit row alignment.
                for (int y = 31; y >= 0; y--)
                {
                    byte[] mask = new byte[4];
                    for (int x = 0; x < 32; x++)
                        if (source.GetPixel(x, y).A == 0) mask[x / 8] |= (byte)(0x80 >> (x % 8));
                    writer.Write(mask);
                }
                // Disposing the writer would close the stream, so it is only flushed; rewinding
                // leaves the stream ready to read.
                writer.Flush(); stream.Position = 0; return stream;
            }
        }
        private static Bitmap DrawCursorArtwork(CursorShape shape, bool whiteFill)
        {
            // A 128-pixel canvas with a 4× transform keeps every coordinate below in 32-pixel
            // cursor units while anti-aliasing at the higher resolution before the downscale.
            using (Bitmap bitmap = new Bitmap(128, 128, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (GraphicsPath outline = new GraphicsPath())
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.ScaleTransform(4, 4);
                // whiteFill (used for the dark-theme cursors) gives a pale fill with a dark edge;
                // false swaps to a dark fill with a pale edge.
                Color shadow = whiteFill ? Color.FromArgb(5, 25, 38) : Color.FromArgb(230, 244, 245);
                Color gold = whiteFill ? Color.FromArgb(249, 248, 227) : Color.FromArgb(23, 61, 77);
                Color aqua = whiteFill ? Color.FromArgb(160, 221, 229) : Color.FromArgb(5, 26, 39);
                Color line = whiteFill ? Color.FromArgb(20, 149, 172) : Color.FromArgb(82, 214, 228);
                Color shadowLine = whiteFill ? Color.FromArgb(182, 131, 55) : Color.FromArgb(231, 200, 140);
                if (shape == CursorShape.Arrow)
                    outline.AddPolygon(new[] { new PointF(1, 1), new PointF(2, 24), new PointF(8, 18.5f), new PointF(13, 29), new PointF(17.5f, 26.5f), new PointF(12.5f, 16), new PointF(23, 16) });
                else if (shape == CursorShape.Hand)
                {
                    outline.StartFigure(); outline.AddBezier(9.5f, 17, 9, 12, 9, 4, 10, 2.5f); outline.AddBezier(10, 2.5f, 11, 1.2f, 13, 1.7f, 13.5f, 3.5f);
                    outline.AddLine(13.5f, 3.5f, 14, 12); outline.AddBezier(14,12, 15, 9, 18, 10, 18, 13); outline.AddBezier(18, 13, 20, 10.5f, 22, 12, 22, 15);
                    outline.AddBezier(22, 15, 24, 13.5f, 26, 15, 26, 18); outline.AddBezier(26, 18, 26, 22, 24, 26, 23, 28); outline.AddLine(23, 28, 12, 28); outline.AddBezier(12, 28, 10, 25, 5, 20, 5, 17);
                    outline.AddBezier(5, 17, 5, 14, 7, 13.5f, 9.5f, 17); outline.CloseFigure();
                }
                else
                {
                    // The I-beam is stroked, not filled: each bar is drawn with the wide shadow
                    // pen and then the thinner gold pen over it, giving an outlined bar, before
                    // the accent lines.
                    using (Pen shadowPen = new Pen(shadow, 3.6f), goldPen = new Pen(gold, 1.5f)) foreach (Pen p in new[] { shadowPen, goldPen })
                    { graphics.DrawLine(p, 15.5f, 5, 15.5f, 27); graphics.DrawLine(p, 11, 5, 20, 5); graphics.DrawLine(p, 11, 27, 20, 27); }
                    using (Pen linePen = new Pen(line, 1.0f)) graphics.DrawLine(linePen, 15.5f, 10, 15.5f, 22);
                    using (Pen shadowLinePen = new Pen(shadowLine, 1.2f)) { graphics.DrawLine(shadowLinePen, 12, 5, 14, 5); graphics.DrawLine(shadowLinePen, 17, 27, 19, 27); }
                }
                if (shape != CursorShape.IBeam)
                {
                // Arrow and hand get a gradient fill at 65 degrees, a rounded shadow outline and
                // two accent strokes; the hand also gets finger creases.
                using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(1, 1, 28, 29), gold, aqua, 65f)) graphics.FillPath(fill, outline);
                using (Pen edge = new Pen(shadow, 1.5f)) { edge.LineJoin = LineJoin.Round; graphics.DrawPath(edge, outline); }
                using (Pen linePen = new Pen(line, 1.3f), shadowLinePen = new Pen(shadowLine, 1.5f))
                {
                    if (shape == CursorShape.Arrow) { graphics.DrawLine(linePen, 4, 7, 5, 17); graphics.DrawLine(shadowLinePen, 13.5f, 25.5f, 15, 24.5f); }
                    else { graphics.DrawLine(linePen, 11.5f, 5, 12, 12); graphics.DrawLine(shadowLinePen, 13, 25.5f, 22, 25.5f); }
                }
                if (shape == CursorShape.Hand)
                using (Pen finger = new Pen(shadow, 0.8f)) { graphics.DrawLine(finger, 17.5f, 13, 18, 18); graphics.DrawLine(finger, 21.5f, 15, 22, 19); graphics.DrawBezier(finger, 9, 18, 11, 19, 12, 21, 12, 23); }
                }
                Bitmap output = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
                using (Graphics scale = Graphics.FromImage(output))
                {
                    // SourceCopy writes the resampled colour and alpha straight into the target
                    // instead of blending them with it.
                    scale.CompositingMode = CompositingMode.SourceCopy;
                    scale.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    scale.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    scale.DrawImage(bitmap, new Rectangle(0, 0, 32, 32));
                }
                return output;
            }
        }
        internal static void SaveArtworkPreview(string path)
        {
            // Two 120-pixel bands, the dark-theme set on a dark band above and the light set
            // below, each shape shown at 96 px (3×) with nearest-neighbour scaling so single
            // pixels stay visible, at x = 60, 300 and 540; the loop relies on the enum values 0, 1
            // and 2.
            using (Bitmap preview = new Bitmap(720, 240))
            using (Graphics graphics = Graphics.FromImage(preview))
            {
                for (int theme = 0; theme < 2; theme++)
                {
                    bool whiteFill = theme == 0;
                    using (Brush back = new SolidBrush(whiteFill ? Color.FromArgb(5,25,38) : Color.FromArgb(241,247,248))) graphics.FillRectangle(back, 0, theme * 120, 720, 120);
                    for (int i = 0; i < 3; i++)
                    using (Bitmap art = DrawCursorArtwork((CursorShape)i, whiteFill))
                    { graphics.InterpolationMode = InterpolationMode.NearestNeighbor; graphics.DrawImage(art, new Rectangle(60 + i * 240, theme * 120 + 12, 96, 96)); }
                }
                preview.Save(path);
            }
        }
    }
}
