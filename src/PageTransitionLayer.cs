/*
 * Runs a timed cross-fade between pages using native layered windows owned by the form. The flow
 * is Cover, then Reveal, then Finish. Cover snapshots the outgoing page into a GDI bitmap and
 * shows it in a layered window over this control. Reveal adds a second layered window filled with
 * BackColor, stacked behind the snapshot, and starts a timer. Each tick fades the snapshot out,
 * then fades the background out to expose the target page. Finish releases every native window and
 * GDI handle, and it runs again on any failure, size change or disposal.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
    /// <summary>
    /// The panel itself has an empty Region and skips painting. Everything visible comes from the
    /// two FadeWindow layers positioned over it.
    /// </summary>
    sealed class PageTransitionLayer : Panel {
        /// <summary>
        /// Total animation length. The first half fades the snapshot out and the second half fades
        /// the background out.
        /// </summary>
        public const int DurationMs = 160;
        internal int TargetIndex;

        /// <summary>
        /// Accumulated animation time, advanced by clamped tick deltas rather than wall time, so a
        /// stalled tick cannot jump the fade forward by more than 32 ms.
        /// </summary>
        double animationMs;
        long lastTickMs;
        /// <summary>
        /// Receives diagnostic text from Finish and NativeOpacitySelfTest; it may be left null.
        /// </summary>
        public Action<string> TransitionReport;
        /// <summary>
        /// Frame counters for the diagnostic report; Reveal resets them and they are read when
        /// Finish reports.
        /// </summary>
        int presentedFrames, bitmapUploads;
        bool presentedOut, presentedIn;
        /// <summary>
        /// The snapshot from Cover. This class owns it and disposes it in Finish.
        /// </summary>
        Bitmap previous;
        /// <summary>
        /// Blittable mirrors of the point, size, rectangle and blend structures passed to the
        /// user32 and gdi32 calls below.
        /// </summary>
        struct LayerPoint { public int X, Y; public LayerPoint(int x, int y) { X = x; Y = y; } }
        [StructLayout(LayoutKind.Sequential)] struct LayerSize { public int Width, Height; }
        struct LayerRect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct LayerBlend { public byte Operation, Flags, Alpha, Format; }
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(LayerPoint point);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out LayerRect rect);
        /// <summary>
        /// Two imports of the same UpdateLayeredWindow entry. This one uploads pixels from a DC
        /// together with an alpha.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)] static extern bool UploadLayer(IntPtr window, IntPtr destination, IntPtr location, ref LayerSize size, IntPtr source, ref LayerPoint origin, uint key, ref LayerBlend blend, uint flags);
        /// <summary>
        /// This import passes null size, source and origin, so only the layer alpha of an already
        /// uploaded window changes. No pixels are re-sent.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)] static extern bool UpdateLayerOpacity(IntPtr window, IntPtr destination, IntPtr location, IntPtr size, IntPtr source, IntPtr origin, uint key, ref LayerBlend blend, uint flags);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr item);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("user32.dll")] static extern bool ValidateRect(IntPtr window, IntPtr rectangle);
        [DllImport("gdi32.dll")] static extern bool GdiFlush();
        [DllImport("dwmapi.dll")] static extern int DwmFlush();
        [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr window, IntPtr rectangle, IntPtr region, uint flags);
        /// <summary>
        /// A bare native window that never paints itself. Its image exists only through layered
        /// uploads, and it answers the messages below with fixed results.
        /// </summary>
        sealed class FadeWindow : NativeWindow {
            internal bool TestHit;
            protected override void WndProc(ref Message message) {
                // The result for this message depends on TestHit, which only NativeOpacitySelfTest
                // turns on while it probes with WindowFromPoint.
                if (message.Msg == 0x0084) { message.Result = (IntPtr)(TestHit ? 1 : -1); return; }
                if (message.Msg == 0x0021) { message.Result = (IntPtr)3; return; }
                if (message.Msg == 0x000F) { ValidateRect(Handle, IntPtr.Zero); message.Result = IntPtr.Zero; return; }
                if (message.Msg == 0x0014) { message.Result = (IntPtr)1; return; }
                base.WndProc(ref message);
            }
            /// <summary>
            /// Creates the window as an owned popup of the form at the given screen rectangle. It
            /// uses the same style bits that OwnedSurfaceVisible later checks.
            /// </summary>
            public void Prepare(IntPtr owner, Rectangle bounds) {
                CreateHandle(new CreateParams { Parent = owner, Style = unchecked((int)0x80000000), ExStyle = 0x080800A0, X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height });
            }
        }
        FadeWindow surfaceWindow, backgroundWindow;
        /// <summary>
        /// The memory DC holding the snapshot's HBITMAP. originalBitmap is what the DC held before,
        /// and it must be selected back before the bitmap and the DC are deleted.
        /// </summary>
        IntPtr bitmapDc, bitmapHandle, originalBitmap;
        internal int BitmapUploads { get { return bitmapUploads; } }
        internal bool HasBackground { get { return backgroundWindow != null; } }
        /// <summary>
        /// True only while the snapshot window still carries the styles Prepare gave it, is owned
        /// by this control's form, and is visible.
        /// </summary>
        internal bool OwnedSurfaceVisible {
            get {
                var owner = FindForm();
                if (surfaceWindow == null || owner == null) return false;
                int style = GetWindowLong(surfaceWindow.Handle, -16), extended = GetWindowLong(surfaceWindow.Handle, -20);
                return (style & unchecked((int)0x80000000)) != 0 && (style & 0x40000000) == 0 &&
                    (extended & 0x080800A0) == 0x080800A0 && GetWindow(surfaceWindow.Handle, 4) == owner.Handle && IsWindowVisible(surfaceWindow.Handle);
            }
        }
        internal Rectangle NativeBounds { get { LayerRect rectangle; return surfaceWindow != null && GetWindowRect(surfaceWindow.Handle, out rectangle) ? Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom) : Rectangle.Empty; } }
        /// <summary>
        /// Checks that layer alpha really changes hit testing. The window under test is the
        /// background if present, otherwise the snapshot. Its center must hit the window at alpha
        /// 255 and miss it at alpha 0. It returns false before Cover has confirmed presentation.
        /// </summary>
        internal bool NativeOpacitySelfTest() {
            if (surfaceWindow == null || !PresentationConfirmed) return false;
            var window = backgroundWindow ?? surfaceWindow;
            int style = GetWindowLong(window.Handle, -20); byte opacity = CurrentOpacity, oldOpacity = OldImageOpacity;
            var bounds = NativeBounds; var hit = new LayerPoint(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            // Enabling TestHit and clearing the 0x20 extended bit make the window eligible for
            // WindowFromPoint. When a background exists, the snapshot is hidden so it cannot catch
            // the probe.
            window.TestHit = true; SetWindowLong(window.Handle, -20, style & ~0x20); if (backgroundWindow != null) UpdateNativeOpacity(surfaceWindow, 0);
            try {
                if (!SetOpacity(255)) return false;
                bool opaqueHit = WindowFromPoint(hit) == window.Handle;
                if (!SetOpacity(0)) return false;
                bool transparentHit = WindowFromPoint(hit) != window.Handle;
                if (TransitionReport != null) TransitionReport("nativeOpacityTestOpaqueHit=" + opaqueHit + "; transparentHit=" + transparentHit);
                return opaqueHit && transparentHit;
            } finally {
                // Restores both alphas, the extended style and TestHit even when a SetOpacity call
                // failed early.
                SetOpacity(opacity); if (backgroundWindow != null) UpdateNativeOpacity(surfaceWindow, oldOpacity);
                SetWindowLong(window.Handle, -20, style); window.TestHit = false;
            }
        }
        public bool HasFrame { get { return previous != null; } }
        /// <summary>
        /// True if any native resource is still held. After Finish this is false.
        /// </summary>
        internal bool HasNativeSurface { get { return bitmapDc != IntPtr.Zero || bitmapHandle != IntPtr.Zero || surfaceWindow != null || backgroundWindow != null; } }
        public byte CurrentOpacity { get; private set; }
        public byte OldImageOpacity { get; private set; }
        public int OpacityError { get; private set; }
        public bool PresentationConfirmed { get; private set; }
        /// <summary>
        /// Adds the 0x20 extended bit to the panel's own window. NativeOpacitySelfTest clears that
        /// same bit on a FadeWindow temporarily.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var parameters = base.CreateParams;
                parameters.ExStyle = parameters.ExStyle | 0x20;
                return parameters;
            }
        }
        /// <summary>
        /// Version gate for the layered upload path in SetOpacity. When it is false, SetOpacity
        /// fails and Cover gives up.
        /// </summary>
        public static bool Supported { get { return Environment.OSVersion.Version >= new Version(6, 2); } }
        /// <summary>
        /// The 15 ms interval only paces ticks. Progress comes from the Stopwatch, clamped per
        /// tick.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 15 };
        readonly Stopwatch elapsed = new Stopwatch();
        public PageTransitionLayer() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Region = new Region(Rectangle.Empty);
            TabStop = false;
            // Each tick adds elapsed time clamped to 1..32 ms. A tick 50 ms late adds only 32 ms,
            // and a tick at the same millisecond still adds 1 ms.
            timer.Tick += delegate {
                long now = elapsed.ElapsedMilliseconds;
                animationMs += Math.Min(32, Math.Max(1, now - lastTickMs));
                lastTickMs = now;
                if (animationMs >= DurationMs) { SetOpacity(0); Finish(); return; }
                double progress = Math.Min(1, animationMs / DurationMs);
                // Each half of the animation runs its own 0..1 phase. At animationMs 40, progress
                // is 0.25, phase is 0.5, smoothstep is 0.5, and eased is Math.Round(127.5), which
                // is 128.
                double phase = progress < 0.5 ? progress * 2 : (progress - 0.5) * 2;
                var eased = (byte)Math.Round(255 * (1 - phase * phase * (3 - 2 * phase)));
                // First half: only the snapshot layer fades. Second half: the snapshot is forced
                // to 0 once, and eased then drives the background through SetOpacity. Any failed
                // native call ends the transition.
                if (progress < 0.5) {
                    OldImageOpacity = eased;
                    if (!UpdateNativeOpacity(surfaceWindow, eased)) Finish();
                    else RecordPresentedFrame();
                }
                else { if (OldImageOpacity != 0 && !UpdateNativeOpacity(surfaceWindow, 0)) { Finish(); return; } OldImageOpacity = 0; if (!SetOpacity(eased)) Finish(); }
            };
        }
        /// <summary>
        /// Records the requested alpha even when nothing can be shown. Before presentation is
        /// confirmed, the whole snapshot is uploaded. Afterwards only the alpha of the background
        /// (or of the snapshot if there is no background) is updated.
        /// </summary>
        bool SetOpacity(byte opacity) {
            CurrentOpacity = opacity;
            if (bitmapDc == IntPtr.Zero || previous == null) return false;
            if (PresentationConfirmed) {
                bool updated = UpdateNativeOpacity(backgroundWindow ?? surfaceWindow, opacity);
                // Counts frames only while animating, so the self-test's opacity flips do not
                // inflate the report.
                if (updated && timer.Enabled) RecordPresentedFrame();
                return updated;
            }
            var origin = new LayerPoint(0, 0);
            var blend = new LayerBlend { Alpha = opacity };
            var size = new LayerSize { Width = previous.Width, Height = previous.Height };
            var displayed = Supported && surfaceWindow != null && UploadLayer(surfaceWindow.Handle, IntPtr.Zero, IntPtr.Zero, ref size, bitmapDc, ref origin, 0, ref blend, 2);
            // Stores the Win32 error of a failed upload for Finish's report. Success resets it to
            // 0.
            OpacityError = displayed ? 0 : Marshal.GetLastWin32Error();
            if (displayed) bitmapUploads += 1;
            return displayed;
        }
        bool UpdateNativeOpacity(FadeWindow window, byte opacity) {
            var blend = new LayerBlend { Alpha = opacity };
            bool updated = window != null && UpdateLayerOpacity(window.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref blend, 2);
            OpacityError = updated ? 0 : Marshal.GetLastWin32Error();
            return updated;
        }
        /// <summary>
        /// presentedOut notes a partial snapshot alpha. presentedIn notes a partial background
        /// alpha after the snapshot is gone.
        /// </summary>
        void RecordPresentedFrame() {
            presentedFrames += 1;
            presentedOut |= OldImageOpacity > 0 && OldImageOpacity < 255;
            presentedIn |= OldImageOpacity == 0 && CurrentOpacity > 0 && CurrentOpacity < 255;
        }
        /// <summary>
        /// Builds the BackColor layer the same size as the snapshot. It uploads it at full alpha,
        /// places it directly behind the snapshot window, and then reasserts z-order. It returns
        /// the result of the desktop flush, and false on any failure.
        /// </summary>
        bool PrepareBackground() {
            // These handles are locals that shadow the snapshot fields. They are released in
            // finally once the upload has been attempted.
            IntPtr memoryDc = IntPtr.Zero, memoryBitmap = IntPtr.Zero, originalBitmap = IntPtr.Zero;
            try {
                using (var blank = new Bitmap(previous.Width, previous.Height, PixelFormat.Format24bppRgb)) {
                    using (var graphics = Graphics.FromImage(blank)) graphics.Clear(BackColor);
                    memoryDc = CreateCompatibleDC(IntPtr.Zero); memoryBitmap = blank.GetHbitmap();
                }
                if (memoryDc == IntPtr.Zero || memoryBitmap == IntPtr.Zero) return false;
                originalBitmap = SelectObject(memoryDc, memoryBitmap);
                // Zero or -1 from SelectObject counts as a failed selection.
                if (originalBitmap == IntPtr.Zero || originalBitmap == new IntPtr(-1)) return false;
                backgroundWindow = new FadeWindow();
                backgroundWindow.Prepare(FindForm().Handle, NativeBounds);
                var origin = new LayerPoint(0, 0);
                var blend = new LayerBlend { Alpha = 255 };
                var size = new LayerSize { Width = previous.Width, Height = previous.Height };
                if (!UploadLayer(backgroundWindow.Handle, IntPtr.Zero, IntPtr.Zero, ref size, memoryDc, ref origin, 0, ref blend, 2)) return false;
                bitmapUploads += 1;
                // Inserts the background just after the snapshot window in z-order, keeping the
                // snapshot on top during the first half.
                SetWindowPos(backgroundWindow.Handle, surfaceWindow.Handle, 0, 0, 0, 0, 0x0013);
                ShowWindow(backgroundWindow.Handle, 4);
                BringToFront();
                return FlushToDesktop();
            }
            catch (ExternalException) { return false; }
            catch (ArgumentException) { return false; }
            catch (OutOfMemoryException) { return false; }
            finally {
                // Restores the DC's previous object before deleting the bitmap and then the DC.
                if (memoryDc != IntPtr.Zero && originalBitmap != IntPtr.Zero && originalBitmap != new IntPtr(-1)) SelectObject(memoryDc, originalBitmap);
                if (memoryBitmap != IntPtr.Zero) DeleteObject(memoryBitmap);
                if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            }
        }
        /// <summary>
        /// Takes ownership of frame. It clears any previous transition first. A null frame does
        /// nothing. A frame whose size differs from ClientSize is disposed and ignored.
        /// </summary>
        public void Cover(Bitmap frame) {
            Finish();
            if (frame == null) return;
            if (frame.Size != ClientSize) { frame.Dispose(); return; }
            previous = frame; OldImageOpacity = 255; bitmapUploads = 0;
            try {
                bitmapDc = CreateCompatibleDC(IntPtr.Zero);
                bitmapHandle = previous.GetHbitmap();
                // Every failed step calls Finish, which releases whatever was already created.
                if (bitmapDc == IntPtr.Zero || bitmapHandle == IntPtr.Zero) { Finish(); return; }
                originalBitmap = SelectObject(bitmapDc, bitmapHandle);
                if (originalBitmap == IntPtr.Zero || originalBitmap == new IntPtr(-1)) { Finish(); return; }
                var owner = FindForm();
                if (owner == null || !owner.IsHandleCreated) { Finish(); return; }
                surfaceWindow = new FadeWindow();
                // The layer is placed at this control's screen position, so the snapshot lines up
                // with the page it covers.
                surfaceWindow.Prepare(owner.Handle, new Rectangle(PointToScreen(Point.Empty), ClientSize));
                // PresentationConfirmed is still false here, so this call takes the full upload
                // path at alpha 255.
                if (!SetOpacity(255)) { Finish(); return; }
                Visible = true;
                BringToFront();
                ShowWindow(surfaceWindow.Handle, 4);
            }
            catch (ExternalException) { Finish(); return; }
            catch (ArgumentException) { Finish(); return; }
            catch (OutOfMemoryException) { Finish(); return; }
            // Only a successful GDI and DWM flush confirms the snapshot is on screen, which
            // switches later SetOpacity calls to alpha-only updates.
            PresentationConfirmed = FlushToDesktop();
            if (!PresentationConfirmed) Finish();
        }
        /// <summary>
        /// A missing dwmapi entry point or library counts as failure rather than an exception.
        /// </summary>
        static bool FlushToDesktop() { try { GdiFlush(); return DwmFlush() == 0; } catch (System.DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
        /// <summary>
        /// Reorders the native layers after the panel, background first and then snapshot, so the
        /// snapshot ends up above the background.
        /// </summary>
        public new void BringToFront() {
            base.BringToFront();
            if (backgroundWindow != null) SetWindowPos(backgroundWindow.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0013);
            if (surfaceWindow != null) SetWindowPos(surfaceWindow.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0013);
        }
        /// <summary>
        /// Redraws the target page beneath the layers and reports true only if the redraw and the
        /// desktop flush both succeed. The repaint flag adds the low bit to the redraw flags.
        /// </summary>
        public static bool CommitTarget(Control target, bool repaint = false) {
            return target.IsHandleCreated && RedrawWindow(target.Handle, IntPtr.Zero, IntPtr.Zero, repaint ? (uint)0x181 : 0x180) && FlushToDesktop();
        }
        /// <summary>
        /// Ignored without a snapshot or while already animating. If the background cannot be
        /// prepared, the whole transition is torn down.
        /// </summary>
        public void Reveal() {
            if (previous == null || timer.Enabled) return;
            if (!PrepareBackground()) { Finish(); return; }
            animationMs = 0; lastTickMs = 0; presentedFrames = 0; presentedOut = presentedIn = false; elapsed.Restart(); timer.Start();
        }
        /// <summary>
        /// Returns an independent copy that the caller owns, or null without a snapshot or on GDI+
        /// failure.
        /// </summary>
        public Bitmap CaptureFrame() {
            if (previous == null) return null;
            Bitmap copy = null;
            try {
                copy = new Bitmap(previous.Width, previous.Height);
                using (var graphics = Graphics.FromImage(copy)) graphics.DrawImageUnscaled(previous, 0, 0);
                return copy;
            }
            catch (OutOfMemoryException) { if (copy != null) copy.Dispose(); return null; }
            catch (ExternalException) { if (copy != null) copy.Dispose(); return null; }
        }
        /// <summary>
        /// Draws the current overlay onto liveFrame and returns that same bitmap. On failure
        /// liveFrame is disposed and null is returned, so callers must use only the return value.
        /// </summary>
        public Bitmap CaptureComposite(Bitmap liveFrame) {
            if (liveFrame == null || previous == null) return liveFrame;
            try {
                using (var graphics = Graphics.FromImage(liveFrame)) DrawOverlay(graphics, new Rectangle(Point.Empty, liveFrame.Size));
                return liveFrame;
            }
            catch (OutOfMemoryException) { liveFrame.Dispose(); return null; }
            catch (ExternalException) { liveFrame.Dispose(); return null; }
        }
        /// <summary>
        /// Reproduces the native layers in GDI+. The background is filled with CurrentOpacity only
        /// once Reveal has created it, then the snapshot is drawn with OldImageOpacity.
        /// </summary>
        public void DrawOverlay(Graphics graphics, Rectangle bounds) {
            if (previous == null) return;
            if (backgroundWindow != null)
                using (var background = new SolidBrush(Color.FromArgb(CurrentOpacity, BackColor))) graphics.FillRectangle(background, bounds);
            using (var attributes = new ImageAttributes()) {
                var matrix = new ColorMatrix();
                // Matrix33 scales source alpha. For example, OldImageOpacity 128 draws the
                // snapshot at about 50 percent.
                matrix.Matrix33 = OldImageOpacity / 255f;
                attributes.SetColorMatrix(matrix);
                graphics.DrawImage(previous, bounds, 0, 0, previous.Width, previous.Height, GraphicsUnit.Pixel, attributes);
            }
        }
        /// <summary>
        /// The panel validates paint requests without drawing, so it never covers the layered
        /// windows with its own pixels.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if (message.Msg == 0x000F) { ValidateRect(Handle, IntPtr.Zero); message.Result = IntPtr.Zero; return; }
            if (message.Msg == 0x0014) { message.Result = (IntPtr)1; return; }
            base.WndProc(ref message);
        }
        /// <summary>
        /// A resize invalidates the snapshot alignment, so the transition is abandoned.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (previous != null && previous.Size != ClientSize) Finish(); }
        /// <summary>
        /// Tears everything down in dependency order: timer, native windows, DC selection, bitmap,
        /// DC, snapshot, then the panel handle. Repeated calls find the handles zeroed and skip
        /// them.
        /// </summary>
        public void Finish() {
            // Reports only when the timer was still running, which covers both normal completion
            // and interruption mid-fade.
            if (timer.Enabled && TransitionReport != null) TransitionReport("frames=" + presentedFrames + "; bitmapUploads=" + bitmapUploads + "; fadeOut=" + presentedOut + "; fadeIn=" + presentedIn + "; progressMs=" + animationMs + "; elapsedMs=" + elapsed.ElapsedMilliseconds + "; error=" + OpacityError);
            timer.Stop(); elapsed.Reset(); animationMs = 0; lastTickMs = 0;
            Visible = false;
            if (surfaceWindow != null) { surfaceWindow.DestroyHandle(); surfaceWindow = null; }
            if (backgroundWindow != null) { backgroundWindow.DestroyHandle(); backgroundWindow = null; }
            if (bitmapDc != IntPtr.Zero && originalBitmap != IntPtr.Zero && originalBitmap != new IntPtr(-1)) SelectObject(bitmapDc, originalBitmap);
            if (bitmapHandle != IntPtr.Zero) DeleteObject(bitmapHandle);
            if (bitmapDc != IntPtr.Zero) DeleteDC(bitmapDc);
            originalBitmap = bitmapHandle = bitmapDc = IntPtr.Zero;
            if (previous != null) { previous.Dispose(); previous = null; }
            CurrentOpacity = OldImageOpacity = 0; PresentationConfirmed = false;
            if (IsHandleCreated) DestroyHandle();
        }
        /// <summary>
        /// Finish must run before the timer is disposed, since Finish stops it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { Finish(); timer.Dispose(); } base.Dispose(disposing); }
    }
}
