/*
 * Builds the main window: a left column of page buttons, a header strip of status cards, and a
 * content area that shows one page panel at a time. Pages are created on first request from a
 * name-to-factory table and then cached, so each factory runs at most once while its panel stays
 * in the cache. ShowPage switches the visible page, using pageSwitching and a generation counter
 * so a request that arrives mid-switch is held and replayed afterwards. When conditions allow, a
 * snapshot of the outgoing page is placed on one of two PageTransitionLayer surfaces that swap
 * roles, and the new page is revealed two message-loop turns later. TabControls inside pages get
 * the same cover-and-reveal treatment, tracked per control in tabTransitions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Win32 WM_SETREDRAW id; sent with wParam 0 to stop painting content and with 1 to resume
        /// it.
        /// </summary>
        const uint WmSetRedraw = 0x000B;
        void BuildShell()
        {
            navigation.Dock = DockStyle.Left; navigation.Width = 246; navigation.BackColor = Color.FromArgb(3, 17, 27); navigation.Padding = new Padding(8);
            var navCaption = L("MISSION DECK\r\n任务视图", 8.5F, Color.FromArgb(112, 194, 222));
            navCaption.AutoSize = false;
            navCaption.TextAlign = ContentAlignment.MiddleLeft;
            navCaption.SetBounds(14, 5, 192, 48);
            navCaption.Tag = "nav-caption";
            navigation.Controls.Add(navCaption);
            // These strings are both the button Tags that ShowPage receives and the keys
            // BuildPages registers in pageFactories, so renaming one requires renaming the other.
            string[] names = { "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置", "地面站介绍" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                // The label is the two-digit position, three spaces, then the name; index 0 gives
                // "01   飞控状态". The handler reads the page key back from the button's Tag, so the
                // numbered label text never reaches ShowPage.
                Button nav = B((i + 1).ToString("00") + "   " + name, (_, __) => ShowPage((string)((Button)_).Tag));
                nav.Tag = name; nav.TextAlign = ContentAlignment.MiddleLeft;
                nav.Padding = new Padding(9, 0, 5, 1);
                nav.Size = new Size(230, 48); navigation.Controls.Add(nav); navigationButtons.Add(nav);
            }
            connectionState.AutoSize = frameState.AutoSize = simLamp.AutoSize = false;
            connectionState.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
            connectionState.TextAlign = ContentAlignment.TopLeft;
            // Spreads the buttons over the column height. With spare = height − 90 − 48 per
            // button, the gap is spare/(count−1) clamped to 7..18. For example, height 800 with 10
            // buttons gives spare 230, then 230/9 = 25, clamped to 18. Height 600 gives 30/9 = 3,
            // raised to 7. Max(1, …) avoids division by zero with one button.
            MethodInvoker arrangeNavigation = delegate
            {
                int spare = Math.Max(0, navigation.ClientSize.Height - 90 - navigationButtons.Count * 48);
                int navGap = Math.Max(7, Math.Min(18, spare / Math.Max(1, navigationButtons.Count - 1)));
                int top = 60;
                // Buttons start at y 60, below the caption occupying 5..53, and are at least 150
                // px wide.
                foreach (var nav in navigationButtons) { nav.SetBounds(8, top, Math.Max(150, navigation.ClientSize.Width - 16), 48); top += 48 + navGap; }
            };
            navigation.Resize += delegate { arrangeNavigation(); };
            arrangeNavigation();
            content.Dock = DockStyle.Fill; content.BackColor = bg;
            // Two identical, hidden transition surfaces. ShowPage swaps which field points at
            // which, so both must be set up the same way.
            pageTransitionCurtain.Dock = DockStyle.Fill;
            pageTransitionCurtain.BackColor = Color.FromArgb(17, 27, 38);
            pageTransitionCurtain.Visible = false;
            pageTransitionCurtain.Tag = "page-transition";
            content.Controls.Add(pageTransitionCurtain);
            pageTransitionSpare.Dock = DockStyle.Fill;
            pageTransitionSpare.BackColor = pageTransitionCurtain.BackColor;
            pageTransitionSpare.Visible = false;
            pageTransitionSpare.Tag = "page-transition";
            content.Controls.Add(pageTransitionSpare);
            mainBody.Dock = DockStyle.Fill;
            mainBody.BackColor = bg;
            mainBody.Padding = new Padding(0, 0, 0, 4);
            // WinForms docks controls in reverse order of addition, so navigation (Left) is docked
            // first and content (Fill) takes the remaining space.
            mainBody.Controls.Add(content);
            mainBody.Controls.Add(navigation);
            Panel title = new BufferedPanel { Dock = DockStyle.Top, Height = 104, BackColor = Color.FromArgb(5, 25, 43), Padding = new Padding(22, 7, 22, 7), Tag = "top-header" };
            var t = L("水上火箭地面站 v1.36", 17, cyan);
            t.AutoSize = false;
            t.TextAlign = ContentAlignment.MiddleLeft;
            t.Tag = "brand-title";
            var missionCaption = L("WATER ROCKET GROUND STATION", 8.5F, Color.FromArgb(139, 163, 181));
            missionCaption.AutoSize = false;
            missionCaption.TextAlign = ContentAlignment.MiddleLeft;
            missionCaption.Tag = "brand-subtitle";
            var topTelemetry = new BufferedTableLayoutPanel { BackColor = Color.FromArgb(22, 34, 47), Padding = new Padding(6), Margin = Padding.Empty, ColumnCount = 7, RowCount = 1, Tag = "status-strip" };
            // Seven percentage columns summing to 100, matching the seven controls placed in
            // columns 0–6 below.
            foreach (float share in new[] { 15F, 14F, 14F, 14F, 17F, 15F, 11F }) topTelemetry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, share));
            topTelemetry.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var clock = BL("本地时间\r\n" + DateTime.Now.ToString("HH:mm:ss"), 9.5F, Color.White); clock.AutoSize = false; clock.TextAlign = ContentAlignment.MiddleCenter;
            // Refreshes the clock card every 1000 ms using the same text format as its initial
            // value.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 }; timer.Tick += delegate { clock.Text = "本地时间\r\n" + DateTime.Now.ToString("HH:mm:ss"); }; timer.Start();
            topLinkStatus.AutoSize = topFrameStatus.AutoSize = topRecordStatus.AutoSize = topDataMode.AutoSize = topAlertStatus.AutoSize = false;
            topLinkStatus.TextAlign = topFrameStatus.TextAlign = topRecordStatus.TextAlign = topDataMode.TextAlign = topAlertStatus.TextAlign = ContentAlignment.MiddleCenter;
            topFrameStatus.Font = new Font("Microsoft YaHei UI", 8.0F, FontStyle.Bold);
            topLinkStatus.BorderStyle = topFrameStatus.BorderStyle = topRecordStatus.BorderStyle = topDataMode.BorderStyle = topAlertStatus.BorderStyle = BorderStyle.FixedSingle;
            // Must follow the shared assignment above, which would otherwise give the frame card a
            // border as well.
            topFrameStatus.BorderStyle = BorderStyle.None;
            topLinkStatus.BackColor = topFrameStatus.BackColor = topRecordStatus.BackColor = topDataMode.BackColor = topAlertStatus.BackColor = Color.FromArgb(34, 49, 64);
            topLinkStatus.Tag = topFrameStatus.Tag = topRecordStatus.Tag = topDataMode.Tag = topAlertStatus.Tag = clock.Tag = "status-card";
            topLinkStatus.Dock = topFrameStatus.Dock = topRecordStatus.Dock = topDataMode.Dock = topAlertStatus.Dock = clock.Dock = DockStyle.Fill;
            topLinkStatus.Margin = topFrameStatus.Margin = topRecordStatus.Margin = topDataMode.Margin = topAlertStatus.Margin = clock.Margin = new Padding(3, 2, 3, 2);
            topAlertStatus.Cursor = Cursors.Hand;
            topAlertStatus.Click += OpenAlertViewer;
            // Only flips themeBox.SelectedIndex: 0 when the light theme is active, 1 otherwise.
            // The theme itself is not applied here.
            themeToggleButton = B("切换浅色", (_, __) => { themeBox.SelectedIndex = lightThemeActive ? 0 : 1; });
            themeToggleButton.Dock = DockStyle.Fill;
            themeToggleButton.Margin = new Padding(3, 2, 3, 2);
            themeToggleButton.Padding = Padding.Empty;
            topTelemetry.Controls.Add(topLinkStatus, 0, 0);
            topTelemetry.Controls.Add(topFrameStatus, 1, 0);
            topTelemetry.Controls.Add(topRecordStatus, 2, 0);
            topTelemetry.Controls.Add(topDataMode, 3, 0);
            topTelemetry.Controls.Add(topAlertStatus, 4, 0);
            topTelemetry.Controls.Add(clock, 5, 0);
            topTelemetry.Controls.Add(themeToggleButton, 6, 0);
            var accentRail = new Panel { BackColor = cyan, Tag = "accent-line" };
            title.Controls.Add(t); title.Controls.Add(missionCaption); title.Controls.Add(topTelemetry); title.Controls.Add(accentRail);
            // The telemetry strip takes 68% of the header width, clamped to 900..1120, and is
            // right-aligned with a 16 px margin. The brand text gets the remainder minus 46, with
            // a floor of 250. Example: width 1600 gives a strip 1088 wide at x 496, and brand
            // width 466.
            MethodInvoker arrangeTitle = delegate
            {
                int telemetryWidth = Math.Min(1120, Math.Max(900, (int)(title.ClientSize.Width * 0.68)));
                topTelemetry.SetBounds(Math.Max(0, title.ClientSize.Width - telemetryWidth - 16), 8, telemetryWidth, Math.Max(64, title.ClientSize.Height - 18));
                int brandWidth = Math.Max(250, title.ClientSize.Width - telemetryWidth - 46);
                t.SetBounds(22, 3, brandWidth, 51);
                missionCaption.SetBounds(24, 61, brandWidth, 30);
                // Draws a 3 px accent line along the header's bottom edge.
                accentRail.SetBounds(0, Math.Max(0, title.ClientSize.Height - 3), title.ClientSize.Width, 3);
            };
            title.Resize += delegate { arrangeTitle(); };
            arrangeTitle();
            // Added after mainBody so the Top-docked header is laid out first and mainBody fills
            // the area below it.
            Controls.Add(mainBody); Controls.Add(title);
        }
        /// <summary>
        /// Registers a factory for every page key, but builds only the initial page; an unknown
        /// initialPage falls back to "飞控状态". Later content resizes restart resizeTimer instead of
        /// laying out immediately, so a burst of resize events collapses into one later tick.
        /// </summary>
        void BuildPages(string initialPage)
        {
            pageFactories["飞控状态"] = StatusPage;
            pageFactories["数据波形"] = WavePage;
            pageFactories["视频跟踪"] = CameraPage;
            pageFactories["数据分析"] = UnifiedAnalysisPage;
            pageFactories["神经网络训练"] = NnTrainingPage;
            pageFactories["虚拟仿真"] = SimulationPage;
            pageFactories["飞行路径"] = PathPage;
            pageFactories["串口通讯"] = SerialCommunicationPage;
            pageFactories["程序设置"] = SettingsPage;
            pageFactories["地面站介绍"] = IntroductionPage;
            if (!pageFactories.ContainsKey(initialPage)) initialPage = "飞控状态";
            EnsurePage(initialPage);
            MethodInvoker layoutContent = delegate
            {
                if (formClosing || content.IsDisposed) return;
                int width = Math.Max(640, content.ClientSize.Width), height = Math.Max(480, content.ClientSize.Height);
                // Pages are never sized below 640×480; when content is smaller, the page extends
                // past its visible area.
                Panel p; if (pages.TryGetValue(currentPageName, out p) && !p.IsDisposed) p.SetBounds(0, 0, width, height);
            };
            content.Resize += delegate { if (!formClosing) { resizeTimer.Stop(); resizeTimer.Start(); } };
            layoutContent();
        }
        /// <summary>
        /// Returns the cached panel, null for an unregistered name, or a newly built panel. A new
        /// panel is added hidden and undocked at 0,0, sized to content (minimum 640×480), with its
        /// TabControls registered. If smoothUiReady is already set, the panel also gets smooth
        /// rendering, button registration and the current theme at creation. Creation time is
        /// stored per name in pageCreationTimesMs.
        /// </summary>
        Panel EnsurePage(string name)
        {
            Panel existing;
            if (pages.TryGetValue(name, out existing)) return existing;
            Func<Panel> factory;
            if (!pageFactories.TryGetValue(name, out factory)) return null;
            // Building "程序设置" first builds "数据分析" if it is absent. This recursion goes one level
            // deep because "数据分析" triggers nothing further.
            if (string.Equals(name, "程序设置", StringComparison.Ordinal) && !pages.ContainsKey("数据分析")) EnsurePage("数据分析");
            var watch = Stopwatch.StartNew();
            Panel p = factory();
            p.Dock = DockStyle.None;
            p.Visible = false;
            p.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
            pages[name] = p;
            content.Controls.Add(p);
            RegisterTabTransitions(p);
            // Once background model loading has filled statusModel but simModel is still empty,
            // the simulation page loads the same model file into simModel when it is created.
            if (string.Equals(name, "虚拟仿真", StringComparison.Ordinal) && backgroundModelLoadingStarted && statusModel.VertexCount > 0 && simModel.VertexCount == 0)
                simModel.LoadObj(activeModelPath);
            if (smoothUiReady) { EnableSmoothRendering(p); RegisterSmoothButtons(p); ApplyThemeToControl(p, lightThemeActive); StyleBoardParameterGrid(lightThemeActive); }
            watch.Stop();
            pageCreationTimesMs[name] = watch.ElapsedMilliseconds;
            // If this environment variable names a file, each page creation appends a line such as
            // "name\t42 ms" in UTF-8 without a BOM. Write failures are swallowed so reporting
            // cannot break page creation.
            string report = Environment.GetEnvironmentVariable("GROUNDSTATION_PAGE_PERF_REPORT");
            if (!string.IsNullOrWhiteSpace(report))
                try
                {
                    File.AppendAllText(report, name + "\t" + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms" + Environment.NewLine, new UTF8Encoding(false));
                }
                catch
                {
                }
            return p;
        }
        void ShowPage(string name)
        {
            if (formClosing || IsDisposed || !pageFactories.ContainsKey(name)) return;
            // Incremented even for deferred requests, so any newer request makes an older reveal's
            // check requestGeneration == pageRequestGeneration fail.
            int requestGeneration = ++pageRequestGeneration;
            if (pageSwitching)
            {
                // While a switch is running, only the latest requested name is kept; the finally
                // block below replays it.
                pendingPage = name;
                return;
            }
            pendingPage = null;
            Panel existing;
            if (pages.TryGetValue(name, out existing) && currentPageName == name && existing.Visible) return;

            Stopwatch switchClock = Stopwatch.StartNew();
            Bitmap sourceFrame = null;
            // True when the curtain already shows a frame from an unfinished switch; the new
            // snapshot is then composited with that frame so the cover continues what is on
            // screen.
            bool canCoverBeforeSwitch = pageTransitionCurtain.HasFrame;
            // Animation requires content of at least 640×480 and no more than 16,000,000 pixels
            // (4000×4000 is exactly the limit), no remote session and no high contrast. The camera
            // page is excluded on either side while a camera is connected.
            bool transitionSupported = PageTransitionLayer.Supported && smoothUiReady && Visible && WindowState != FormWindowState.Minimized &&
                content.ClientSize.Width >= 640 && content.ClientSize.Height >= 480 && (long)content.Width * content.Height <= 16000000L &&
                ClientAreaAnimationsEnabled() && !SystemInformation.TerminalServerSession && !SystemInformation.HighContrast &&
                (!CameraConnected || (name != "视频跟踪" && currentPageName != "视频跟踪"));
            pageTransitionCurtain.TransitionReport = pageTransitionSpare.TransitionReport = ReportPageTransition;
            ReportPageTransition("page=" + name + "; eligible=" + transitionSupported + "; viewport=" + content.ClientSize + "; durationMs=" + 160);
            // First capture attempt: the outgoing page, taken before the target page is built.
            if (transitionSupported && pages.TryGetValue(currentPageName, out existing)) sourceFrame = CapturePageFrame(existing);
            long captureMs = switchClock.ElapsedMilliseconds;
            bool transitionStarted = false;
            if (sourceFrame != null)
            {
                if (canCoverBeforeSwitch) sourceFrame = pageTransitionCurtain.CaptureComposite(sourceFrame);
                if (sourceFrame != null)
                {
                    // Fill the spare surface; if it accepted the frame, swap the fields so the
                    // curtain is the covering surface, then finish the old curtain, which is now
                    // the spare.
                    pageTransitionSpare.Bounds = content.ClientRectangle;
                    pageTransitionSpare.BackColor = content.BackColor;
                    pageTransitionSpare.Cover(sourceFrame);
                    if (pageTransitionSpare.HasFrame)
                    {
                        var recycled = pageTransitionCurtain;
                        pageTransitionCurtain = pageTransitionSpare;
                        pageTransitionSpare = recycled;
                        pageTransitionSpare.Finish();
                        transitionStarted = true;
                    }
                }
            }
            // Set only after capture; from here on, re-entrant ShowPage calls (for example from
            // events raised during page creation) are deferred.
            pageSwitching = true;
            long coverMs = switchClock.ElapsedMilliseconds - captureMs;
            // Painting is suppressed only when no cover frame is present and content has a visible
            // handle. redrawCommitted records this so the finally block re-enables exactly what
            // was disabled.
            bool redrawCommitted = !pageTransitionCurtain.HasFrame && content.IsHandleCreated && content.Visible;
            content.SuspendLayout();
            if (redrawCommitted) SendMessage(content.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            try
            {
                // Applies a pending debounced resize now, so the page is shown with up-to-date
                // fonts.
                if (resizeTimer.Enabled) { resizeTimer.Stop(); ApplyResponsiveFonts(); }
                // Ends any tab transitions still running so their overlays do not remain above the
                // outgoing page.
                foreach (var state in tabTransitions.Values) state.Finish();
                Panel existingTarget = EnsurePage(name);
                // Returning here still runs the finally block, which drops the cover because
                // currentPageName has not changed.
                if (existingTarget == null) return;
                PreparePageForDisplay(existingTarget);
                // Second capture chance when no cover was set up: the old page is still the
                // visible one, now that the target page has been built and prepared.
                if (transitionSupported && !pageTransitionCurtain.HasFrame && pages.TryGetValue(currentPageName, out existing))
                {
                    Bitmap preparedSource = CapturePageFrame(existing);
                    if (preparedSource != null)
                    {
                        pageTransitionSpare.Bounds = content.ClientRectangle;
                        pageTransitionSpare.BackColor = content.BackColor;
                        pageTransitionSpare.Cover(preparedSource);
                        if (pageTransitionSpare.HasFrame)
                        {
                            var recycled = pageTransitionCurtain;
                            pageTransitionCurtain = pageTransitionSpare;
                            pageTransitionSpare = recycled;
                            pageTransitionSpare.Finish();
                            transitionStarted = true;
                        }
                    }
                }
                // The target is placed at the back and shown beneath the curtain; the other pages
                // are hidden only after that, so the old page is never hidden while still
                // uncovered.
                existingTarget.SendToBack();
                existingTarget.Visible = true;
                if (pageTransitionCurtain.HasFrame) pageTransitionCurtain.BringToFront();
                foreach (var kv in pages) if (!ReferenceEquals(kv.Value, existingTarget)) kv.Value.Visible = false;
                currentPageName = name;
                ApplyNavigationStyle(false);
                if (name == "数据波形" && waveTelemetry.Count > 0)
                {
                    RebuildSingleWaveRenderForCurrentView();
                    ApplyWaveScale();
                }
                // Without a transition, the new page is painted synchronously so it does not
                // appear half-drawn.
                if (!transitionStarted) existingTarget.Update();
                if (name == "飞控状态" || name == "虚拟仿真")
                {
                    if (!backgroundModelLoadingStarted && IsHandleCreated) BeginBackgroundModelLoading();
                }
            }
            finally
            {
                // If the switch did not complete (an early return or an exception), the cover is
                // removed rather than left showing a stale frame.
                if (currentPageName != name) pageTransitionCurtain.Finish();
                content.ResumeLayout(false);
                if (redrawCommitted && !content.IsDisposed) SendMessage(content.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
                pageSwitching = false;
                if (!pageTransitionCurtain.HasFrame) content.Update();
                ReportPageTransition("captureMs=" + captureMs + "; coverMs=" + coverMs + "; prepareMs=" + (switchClock.ElapsedMilliseconds - captureMs - coverMs) + "; coverVisible=" + pageTransitionCurtain.OwnedSurfaceVisible);
                // A cover started by this switch is revealed later. A cover left over from an
                // earlier switch, with no new frame started here, is simply finished.
                if (currentPageName == name && pageTransitionCurtain.HasFrame)
                {
                    if (transitionStarted) RevealPreparedPage(pages[name], pageTransitionCurtain, () => requestGeneration == pageRequestGeneration && currentPageName == name, switchClock);
                    else FinishPageTransitions();
                }
                // Replays the request deferred during this switch, stamped with the current
                // generation.
                if (pendingPage != null && IsHandleCreated && !formClosing)
                {
                    string next = pendingPage;
                    int generation = pageRequestGeneration;
                    pendingPage = null;
                    QueuePageRequest(next, generation);
                }
            }
        }
        /// <summary>
        /// Uses the same environment checks as ShowPage's transitionSupported, plus the startup
        /// flags, but without the size or camera conditions.
        /// </summary>
        bool CanAnimateContent()
        {
            return !formClosing && !IsDisposed && PageTransitionLayer.Supported && startupFirstFrameReady && startupRevealed && Visible && WindowState != FormWindowState.Minimized &&
                ClientAreaAnimationsEnabled() && !SystemInformation.TerminalServerSession && !SystemInformation.HighContrast;
        }
        /// <summary>
        /// Active only when GROUNDSTATION_TRANSITION_REPORT is non-empty. Lines are written to
        /// page-transition-runtime.txt next to namingConfigPath, with a round-trip ("O") timestamp.
        /// The file is emptied once it exceeds 64 KiB (65,536 bytes). Any I/O error is ignored.
        /// </summary>
        void ReportPageTransition(string message)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GROUNDSTATION_TRANSITION_REPORT"))) return;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(namingConfigPath), "page-transition-runtime.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > 64L * 1024) File.WriteAllText(path, string.Empty);
                File.AppendAllText(path, DateTime.Now.ToString("O") + " v1.36-fade80-out-80-in; exe=" + Application.ExecutablePath + "; " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reveals through two nested BeginInvoke calls, so each step runs after the messages
        /// already queued when it was posted. Each step rechecks that the form and target are
        /// alive, that current() still holds and that the layer still has a frame. A newer request
        /// makes current() false and leaves the layer to that request. If CommitTarget fails, the
        /// cover is dropped without animation.
        /// </summary>
        void RevealPreparedPage(Control target, PageTransitionLayer layer, Func<bool> current, Stopwatch switchClock = null)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                if (formClosing || IsDisposed || target.IsDisposed || !current() || !layer.HasFrame) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    if (formClosing || IsDisposed || target.IsDisposed || !current() || !layer.HasFrame) return;
                    if (PageTransitionLayer.CommitTarget(target, false))
                    {
                        if (switchClock != null) ReportPageTransition("readyMs=" + switchClock.ElapsedMilliseconds + "; coverVisible=" + layer.OwnedSurfaceVisible);
                        layer.Reveal();
                    }
                    else
                    {
                        layer.Finish();
                    }
                });
            });
        }
        /// <summary>
        /// Attaches the tab transition handlers once per TabControl under root; controls already in
        /// tabTransitions are skipped.
        /// </summary>
        void RegisterTabTransitions(Control root)
        {
            foreach (var tabs in AllControls(root).OfType<TabControl>())
            {
                if (tabTransitions.ContainsKey(tabs)) continue;
                TabTransitionState state = new TabTransitionState { Tabs = tabs };
                state.Active.TransitionReport = state.Spare.TransitionReport = ReportPageTransition;
                tabTransitions.Add(tabs, state);
                // Stops content painting, records the outgoing tab index, and ends any running
                // transition on this control.
                tabs.Deselecting += (sender, e) =>
                {
                    if (content.IsHandleCreated) SendMessage(content.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
                    if (tabTransitions.TryGetValue((TabControl)sender, out var current))
                    {
                        // Falls back to SelectedIndex when the event index is out of range, for
                        // example −1.
                        int index = e.TabPageIndex < 0 || e.TabPageIndex >= tabs.TabCount ? tabs.SelectedIndex : e.TabPageIndex;
                        if (index >= 0 && index < tabs.TabCount) current.SourceIndex = index;
                        current.Finish();
                    }
                };
                // Captures the tab control as it looks now and puts the frame on an overlay.
                // Painting is re-enabled and content invalidated here only on the two failure
                // paths.
                tabs.Selecting += (sender, e) =>
                {
                    if (content.IsHandleCreated) SendMessage(content.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
                    if (!tabTransitions.TryGetValue((TabControl)sender, out var current)) return;
                    current.Finish();
                    // Maps the tab control's client area into content coordinates by way of screen
                    // coordinates.
                    Rectangle display = content.RectangleToClient(tabs.RectangleToScreen(tabs.ClientRectangle));
                    Bitmap frame = CaptureControlFrame(tabs);
                    if (frame == null) { if (content.IsHandleCreated) SendMessage(content.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero); content.Invalidate(true); return; }
                    current.Spare.Bounds = display;
                    current.Spare.BackColor = content.BackColor;
                    current.Spare.TargetIndex = e.TabPageIndex;
                    current.Spare.Cover(frame);

                    if (!current.Spare.HasFrame) { if (content.IsHandleCreated) SendMessage(content.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero); content.Invalidate(true); return; }
                    // Swaps Spare and Active so Active is always the overlay now showing a frame.
                    PageTransitionLayer layer = current.Spare;
                    current.Spare = current.Active;
                    current.Active = layer;
                    content.Controls.Add(current.Active);
                    current.Active.Visible = true;
                    current.Active.BringToFront();
                    // Walks up to the ancestor that is a direct child of content. Giving the
                    // overlay that ancestor's child index places it just in front of the ancestor,
                    // since a lower index means closer to the front.
                    Control host = tabs;
                    while (host.Parent != null && host.Parent != content) host = host.Parent;
                    content.Controls.SetChildIndex(current.Active, Math.Max(0, content.Controls.GetChildIndex(host, false)));
                };
                // Reveals only when the control is still attached, the newly selected index is the
                // one the overlay was prepared for, and CommitTarget succeeds. Otherwise the
                // overlay is finished and the owner is committed directly.
                tabs.SelectedIndexChanged += (sender, _) =>
                {
                    if (!tabTransitions.TryGetValue((TabControl)sender, out var current) || !current.Active.HasFrame) return;
                    TabControl owner = (TabControl)sender;
                    if (owner.Parent == null
                        || owner.SelectedIndex != current.Active.TargetIndex
                        || !PageTransitionLayer.CommitTarget(current.Active))
                    {
                        current.Finish();
                        PageTransitionLayer.CommitTarget(owner, true);
                        return;
                    }
                    current.Active.Reveal();
                };
                // A size change invalidates the overlay's bounds, so any running transition is
                // ended.
                tabs.SizeChanged += (sender, _) => { if (tabTransitions.TryGetValue((TabControl)sender, out var active)) active.Finish(); };
                // Removes and disposes the state together with its control.
                tabs.Disposed += (sender, _) => { if (tabTransitions.TryGetValue((TabControl)sender, out var active)) { tabTransitions.Remove((TabControl)sender); active.Dispose(); } };
            }
        }
        /// <summary>
        /// Returns null for a disposed control, one smaller than 2 px, or any caught drawing
        /// failure; a partly built bitmap is disposed first. The result is sized to ClientSize in
        /// 24 bpp.
        /// </summary>
        Bitmap CaptureControlFrame(Control source)
        {
            if (source.IsDisposed || source.Width < 2 || source.Height < 2) return null;
            Bitmap result = null;
            try
            {
                result = new Bitmap(source.ClientSize.Width, source.ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (Graphics image = Graphics.FromImage(result))
                {
                    IntPtr hdc = image.GetHdc();
                    bool painted;
                    // PrintWindow flag 1 is PW_CLIENTONLY, which renders just the client area. The
                    // HDC is released before the result is checked.
                    try { painted = source.IsHandleCreated && PrintWindow(source.Handle, hdc, 1u); }
                    finally { image.ReleaseHdc(hdc); }
                    if (!painted) { result.Dispose(); return null; }
                }
                // Converts overlay bounds from content coordinates into source coordinates, so tab
                // overlays currently covering the control appear in the snapshot as they do on
                // screen.
                Point offset = content.PointToClient(source.PointToScreen(Point.Empty));
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    // Orders overlays from the back (highest child index) to the front, so the
                    // frontmost overlay is drawn last.
                    foreach (var state in tabTransitions.Values.Where(state => state.Active.HasFrame && state.Tabs.Visible).OrderByDescending(state => content.Controls.GetChildIndex(state.Active)))
                    {
                        Rectangle bounds = state.Active.Bounds; bounds.Offset(-offset.X, -offset.Y);
                        state.Active.DrawOverlay(graphics, bounds);
                    }
                }
                return result;
            }
            catch (ArgumentException) { if (result != null) result.Dispose(); return null; }
            catch (ExternalException) { if (result != null) result.Dispose(); return null; }
            catch (OutOfMemoryException) { if (result != null) result.Dispose(); return null; }
            catch (InvalidOperationException) { if (result != null) result.Dispose(); return null; }
        }
    }
}
