/*
 * Runs a full-screen startup animation on its own STA UI thread while the caller keeps working,
 * then fades it out when the station is ready. The caller builds a session (usually through
 * StartSaved), marks readiness with SetPrepared, polls the volatile flags, and ends with
 * RevealStation or Dispose; every call into the window is marshalled with BeginInvoke or Invoke.
 * The window thread owns the form, canvas and enter button, and always sets Closed and the shown
 * event when it exits. The second namespace declares COM interop interfaces whose methods return
 * HRESULTs as ints, plus a small scroll-offset interface.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    sealed class StartupAnimationSession : IDisposable {
        private readonly ManualResetEvent shown;
        private readonly Thread thread;
        private StationForm window;
        private CinemaIntroCanvas canvas;
        private Button enter;
        private volatile bool stopRequested;
        internal volatile bool Completed;
        internal volatile bool Cancelled;
        internal volatile bool Closed;
        internal volatile bool Prepared;
        internal volatile bool EnterRequested;
        internal readonly bool Light;
        /// <summary>
        /// Reports 0 before any frame is painted rather than dividing by zero frames.
        /// </summary>
        internal double MeanPaintMs { get { return canvas == null || canvas.PaintedFrames == 0 ? 0 : canvas.PaintTotalMs / canvas.PaintedFrames; } }
        internal int PaintedFrames { get { return canvas == null ? 0 : canvas.PaintedFrames; } }

        /// <summary>
        /// Scans key=value lines in order and returns the first one for the key whose value
        /// bool.TryParse accepts, so "LightTheme=yes" is skipped and a later "LightTheme=true"
        /// wins. A missing file, an unreadable file or no valid line gives the fallback.
        /// </summary>
        internal static bool Preference(string path, string key, bool fallback) {
            try {
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                        if (line.StartsWith(key + "=", StringComparison.Ordinal) && bool.TryParse(line.Substring(key.Length + 1), out bool parsed)) return parsed;
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return fallback;
        }
        /// <summary>
        /// Returns null when the StartupAnimation preference is false. Otherwise the window covers
        /// the working area of the screen under the mouse pointer.
        /// </summary>
        internal static StartupAnimationSession StartSaved() {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation");
            string preferences = Path.Combine(dataDirectory, "naming.conf");
            if (!Preference(preferences, "StartupAnimation", true)) return null;
            return new StartupAnimationSession(Preference(preferences, "LightTheme", false), Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea);
        }

        /// <summary>
        /// Blocks for at most two seconds, until the first frame is presented or the window thread
        /// ends, so callers can start loading while the animation is already visible.
        /// </summary>
        internal StartupAnimationSession(bool light, Rectangle area) {
            shown = new ManualResetEvent(false);
            Light = light;
            thread = new Thread(() => {
                try {
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException, true);
                    using (var form = new StationForm()) {
                        using (var scene = new CinemaIntroCanvas(light)) {
                            window = form;
                            canvas = scene;
                            // The canvas polls Prepared through this delegate, so SetPrepared
                            // never has to reach into the scene.
                            scene.CompletionReady = () => Prepared;
                            form.AutoScaleMode = AutoScaleMode.None;
                            form.FormBorderStyle = FormBorderStyle.FixedSingle;
                            form.MinimizeBox = true;
                            form.MaximizeBox = false;
                            form.StartPosition = FormStartPosition.Manual;
                            // Insets the form 2 pixels on each side with a floor of 320×240. For
                            // example, a 1920×1040 area at 0,0 gives bounds 2,2,1916,1036.
                            form.Bounds = new Rectangle(area.X + 2, area.Y + 2, Math.Max(320, area.Width - 4), Math.Max(240, area.Height - 4));
                            form.Text = "水上火箭地面站";
                            form.BackColor = scene.BackColor;
                            form.KeyPreview = true;
                            form.ShowInTaskbar = true;
                            form.Controls.Add(scene);
                            var footer = new Panel { Dock = DockStyle.Bottom, Height = 270, BackColor = scene.BackColor };
                            form.Controls.Add(footer);
                            enter = new IntroEnterButton(light) { Name = "EnterGroundStation", Text = "进入地面站", Visible = false, Enabled = false, Size = new Size(360, 76) };
                            footer.Controls.Add(enter);
                            Action placeButton = () => {
                                // Centres the button 12 pixels down, at most 360 wide and leaving
                                // 20 pixels each side. A 300-pixel footer gives width 260 at x=20,
                                // and the width never drops below 1.
                                int buttonWidth = Math.Max(1, Math.Min(360, footer.ClientSize.Width - 40));
                                enter.SetBounds((footer.ClientSize.Width - buttonWidth) / 2, 12, buttonWidth, 76);
                            };
                            footer.Resize += (sender, e) => placeButton();
                            placeButton();
                            // Shared by both completion events and by the key skip. The button
                            // stays disabled if entry was already requested, so it can be shown
                            // again without re-enabling it.
                            Action finish = () => { Completed = true; enter.Enabled = !EnterRequested; enter.Visible = true; enter.BringToFront(); };
                            scene.VisualCompleted += finish;
                            scene.Completed += (sender, e) => finish();
                            Action requestEntry = () => {
                                // Ignores requests until the animation has completed and accepts
                                // only the first one.
                                if (!Completed || EnterRequested) return;
                                EnterRequested = true; enter.Text = "正在进入…"; enter.Enabled = false;
                            };
                            enter.Click += (sender, e) => requestEntry();
                            form.KeyDown += (sender, e) => {
                                // Return after completion asks to enter. Return before completion,
                                // or Escape at any time, skips straight to the end. Other keys
                                // fall through unsuppressed.
                                if (e.KeyCode == Keys.Return && Completed) requestEntry();
                                else if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { scene.Skip(); finish(); }
                                else return;
                                e.SuppressKeyPress = true;
                            };
                            scene.FirstFramePresented += () => shown.Set();
                            form.Shown += (sender, e) => {
                                // If a stop arrived before the form appeared, it closes at once
                                // instead of replaying.
                                if (stopRequested) form.Close(); else { ShowWindow(form.Handle, 5); scene.Replay(); }
                            };
                            // Only a close the code did not request counts as cancellation;
                            // CloseAfterReveal sets stopRequested first.
                            form.FormClosing += (sender, e) => { if (!stopRequested) Cancelled = true; };
                            Application.Run(form);
                        }
                    }
                } catch (Exception error) {
                    try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-animation-error.txt"), error.ToString()); } catch { }
                    // Marks the animation done and entry requested so callers waiting on these
                    // flags continue without the window.
                    Completed = true; EnterRequested = true;
                } finally { Closed = true; shown.Set(); }
            });
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.AboveNormal;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A timeout is not an error. The constructor simply returns while the thread keeps
            // starting.
            shown.WaitOne(2000);
        }
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);

        /// <summary>
        /// The handle checks and the swallowed InvalidOperationException cover a window that closes
        /// between the check and the BeginInvoke.
        /// </summary>
        internal void CloseAfterReveal() { stopRequested = true; var ended = window; if (ended != null && !ended.IsDisposed && ended.IsHandleCreated) { try { ended.BeginInvoke((MethodInvoker)ended.Close); } catch (InvalidOperationException) { } } }

        /// <summary>
        /// finished runs on the caller's thread when there is no usable window. Otherwise it runs
        /// on the window thread after the fade.
        /// </summary>
        internal void RevealStation(Action finished) {
            var form = window;
            if (form == null || form.IsDisposed || !form.IsHandleCreated) { finished(); return; }
            form.BeginInvoke((MethodInvoker)delegate {
                if (form.IsDisposed) { finished(); return; }
                // High-contrast and remote sessions skip the fade and close immediately.
                if (SystemInformation.HighContrast || SystemInformation.TerminalServerSession) { CloseAfterReveal(); finished(); return; }
                canvas.Skip();
                var fade = new System.Windows.Forms.Timer { Interval = 15 };
                var clock = Stopwatch.StartNew();
                long last = 0; double elapsed = 0;
                fade.Tick += delegate {
                    long now = clock.ElapsedMilliseconds;
                    // Each tick adds at most 32 ms, so after a stall the 320 ms fade still takes
                    // at least 10 ticks instead of jumping to the end.
                    elapsed += Math.Min(32, now - last); last = now;
                    double progress = Math.Min(1, elapsed / 320);
                    if (form.IsDisposed || progress >= 1) { fade.Stop(); fade.Dispose(); CloseAfterReveal(); finished(); return; }
                    canvas.EntryProgress = (float)progress; canvas.Invalidate();
                    // Opacity follows an inverted smoothstep. Progress 0.25 gives
                    // 1−0.15625=0.84375, and 0.5 gives 0.5.
                    form.Opacity = 1 - progress * progress * (3 - 2 * progress);
                };
                // Stops the timer if the form closes mid-fade, so no tick touches a disposed form.
                form.FormClosed += delegate { fade.Stop(); fade.Dispose(); };
                fade.Start();
            });
        }
        /// <summary>
        /// Has the same effect as the key skip but is callable from any thread.
        /// </summary>
        internal void Skip() { var form = window; if (form != null && !form.IsDisposed && form.IsHandleCreated) try { form.BeginInvoke((MethodInvoker)delegate { canvas.Skip(); Completed = true; enter.Visible = true; enter.Enabled = !EnterRequested; enter.BringToFront(); }); } catch (InvalidOperationException) { } }
        /// <summary>
        /// Runs only once. The button becomes usable only if the animation has already finished and
        /// entry was not yet requested. When the Mono.Runtime type resolves, the form is also
        /// raised and activated.
        /// </summary>
        internal void SetPrepared() { if (Prepared) return; Prepared = true; var form = window; if (form != null && !form.IsDisposed && form.IsHandleCreated) try { form.BeginInvoke((MethodInvoker)delegate { enter.Enabled = Completed && !EnterRequested; if (Type.GetType("Mono.Runtime") != null) { form.BringToFront(); form.Activate(); } }); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Clicks the button on the window thread, so the same completion and single-request guards
        /// apply.
        /// </summary>
        internal void EnterForTest() { var form = window; if (form != null && !form.IsDisposed && form.IsHandleCreated) try { form.BeginInvoke((MethodInvoker)delegate { enter.PerformClick(); }); } catch (InvalidOperationException) { } }
        internal void SavePreview(string path) {
            var form = window; if (form == null || form.IsDisposed) return;
            // Invoke is synchronous, so the file exists when this returns. Unlike the other
            // members, there is no handle check or exception guard here.
            form.Invoke((MethodInvoker)delegate {
                var size = form.ClientSize;
                using (var bitmap = new Bitmap(size.Width, form.ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(path);
                }
            });
        }

        /// <summary>
        /// Disposes the event only if the thread ended within two seconds, because the thread's
        /// finally block still sets it.
        /// </summary>
        public void Dispose() { CloseAfterReveal(); if (thread.Join(2000)) shown.Dispose(); }
    }
}

namespace WaterRocketGroundStation
{
    internal enum ComScanFailure { None, Busy, Unavailable, OpenFailed, Timeout, Helper }

    /// <summary>
    /// Calls bind by vtable slot, so declared method order must match the native interface.
    /// PreserveSig makes each method return its HRESULT instead of throwing, and callers must check
    /// it.
    /// </summary>
    [ComImport, Guid("C6E13340-30AC-11D0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMStreamConfig
    {
        [PreserveSig] int SetFormat([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType mediaType);
        [PreserveSig] int GetFormat([MarshalAs(UnmanagedType.LPStruct)] out AMMediaType mediaType);
        [PreserveSig] int GetNumberOfCapabilities(out int count, out int size);
        [PreserveSig] int GetStreamCaps(int index, [MarshalAs(UnmanagedType.LPStruct)] out AMMediaType mediaType, IntPtr capabilities);
    }
    [ComImport, Guid("93E5A4E0-2D50-11D2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph([MarshalAs(UnmanagedType.Interface)] IGraphBuilder graph);
        [PreserveSig] int GetFiltergraph([MarshalAs(UnmanagedType.Interface)] out IGraphBuilder graph);
        [PreserveSig] int SetOutputFileName([In] ref Guid type, [MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Interface)] out IBaseFilterMarker mux, [MarshalAs(UnmanagedType.IUnknown)] out object sink);
        [PreserveSig] int FindInterface([In] ref Guid category, [In] ref Guid type, [MarshalAs(UnmanagedType.Interface)] IBaseFilterMarker filter, [In] ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out object result);
        [PreserveSig] int RenderStream([In] ref Guid category, [In] ref Guid type, [MarshalAs(UnmanagedType.IUnknown)] object source, [MarshalAs(UnmanagedType.Interface)] IBaseFilterMarker compressor, [MarshalAs(UnmanagedType.Interface)] IBaseFilterMarker renderer);
    }
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig] int CreateClassEnumerator([In] ref Guid type, out System.Runtime.InteropServices.ComTypes.IEnumMoniker enumerator, int flags);
    }
    [ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphBuilder
    {
        [PreserveSig] int AddFilter([MarshalAs(UnmanagedType.Interface)] IBaseFilterMarker filter, [MarshalAs(UnmanagedType.LPWStr)] string name);
    }
    [ComImport, Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
        [PreserveSig] int GetState(int timeout, out int state);
        [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.BStr)] string file);
        [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.BStr)] string file, [MarshalAs(UnmanagedType.IDispatch)] out object filter);
        [PreserveSig] int get_FilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object collection);
        [PreserveSig] int get_RegFilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object collection);
        [PreserveSig] int StopWhenReady();
    }
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        /// <summary>
        /// The value travels as a VARIANT, marshalled in both directions.
        /// </summary>
        [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object value, IntPtr errorLog);
        [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }

    /// <summary>
    /// Exposes a readable and writable scroll offset for horizontally scrolling station lists.
    /// </summary>
    internal interface IStationHorizontalList
    {
        int ScrollOffset { get; set; }
    }
}
