/*
 * Builds and wires the ground-station main window: it sizes the form to the work area of the
 * screen under the cursor, loads saved settings, and rebuilds the per-user data rows, interpreter
 * path and view choices from them before any page is built. After the shell and pages exist it
 * applies the theme, shows the start page, and routes parser samples into the telemetry hub. It
 * also sets up the UI, reconnect, playback, resize and warm-up timers. The constructor leaves the
 * window transparent when smooth mode or a startup animation is active. The Shown handler then
 * finishes startup by re-showing the start page, starting background model loading and, without an
 * animation, revealing the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Start page after the fallback to "飞控状态" is applied; the Shown handler re-shows it only
        /// if another page became current in between.
        /// </summary>
        private string initialPage;

        internal MainFormV2(string startPage, bool smoothMode, StartupAnimationSession animation)
        {
            startupAnimation = animation;
            // The toggle flips the saved flag, rewrites the label from it and persists the
            // settings at once, so each click is saved.
            autoStartCommunicationSoftware = B("自动打开通讯软件：关闭", delegate
            {
                savedCommunicationAutoStart = !savedCommunicationAutoStart;
                autoStartCommunicationSoftware.Text = "自动打开通讯软件：" + (savedCommunicationAutoStart ? "开启" : "关闭");
                SaveNamingSettings();
            });
            autoStartCommunicationSoftware.Name = "AutoStartCommunicationSoftwareButton";
            autoStartCommunicationSoftware.Width = 280;
            smoothUi = smoothMode;
            AutoScaleMode = AutoScaleMode.None;
            Text = "水上火箭地面站 v1.36"; KeyPreview = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            Padding = new Padding(3, 3, 3, 7);
            // 把最大化区域和初始窗口显式限定在光标所在屏幕的工作区内。
            var workingArea = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea; StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            // Minimum size is 1280x760 unless the work area is smaller; e.g. a 1366x728 work area
            // gives 1280x724.
            MinimumSize = new Size(Math.Min(1280, workingArea.Width - 4), Math.Min(760, workingArea.Height - 4));
            MaximizedBounds = workingArea;
            // Initial bounds fill the work area inset by 2 pixels on each side, matching the minus
            // 4 used for the minimum size.
            Bounds = new Rectangle(workingArea.X + 2, workingArea.Y + 2, workingArea.Width - 4, workingArea.Height - 4);
            // Transparent until revealed; the Shown handler sets Opacity to 1 only when no
            // animation session exists.
            if (smoothUi || startupAnimation != null) Opacity = 0;
            DoubleBuffered = true; ResizeRedraw = true; SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = bg;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10.5f);
            namingConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "naming.conf");
            // Any argument containing "self-test" redirects settings to a fresh GUID folder per
            // run, so test runs start from defaults and leave the user's naming.conf untouched.
            if (Environment.GetCommandLineArgs().Any(delegate(string arg) { return arg.IndexOf("self-test", StringComparison.Ordinal) >= 0; }))
                namingConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", "self-test-config", Guid.NewGuid().ToString("N"), "naming.conf");
            // Settings must load here, before any of the saved* fields below are read.
            LoadNamingSettings();
            LoadAppearanceSettings();
            InitializeStorageLocation();
            ProtocolProfile.IncludePwmMag = string.Equals(savedParserMode, "extended", StringComparison.OrdinalIgnoreCase);
            // A saved model path is kept only if the file still exists; otherwise both model
            // controls show the "no model imported" label.
            activeModelPath = !string.IsNullOrEmpty(savedModelPath) && File.Exists(savedModelPath) ? savedModelPath : "";
            RocketModelControl firstRocketModel = statusModel, secondRocketModel = simModel;
            string modelLabel = string.IsNullOrEmpty(activeModelPath) ? "尚未导入模型" : "模型将在窗口显示后后台加载";
            firstRocketModel.ModelName = modelLabel;
            secondRocketModel.ModelName = modelLabel;
            // Pipe-separated list with empty entries dropped; a null setting adds nothing.
            foreach (string parameter in (savedBottomParameters ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                bottomParameters.Add(parameter);
            modelView.Items.AddRange(new object[] { "斜二轴测", "前视图", "侧视图", "顶视图" }); modelView.SelectedIndex = 0; modelView.DropDownStyle = ComboBoxStyle.DropDownList;
            // The saved view is restored only when it matches one of the four items, otherwise
            // index 0 stays selected.
            if (!string.IsNullOrEmpty(savedModelView) && modelView.Items.Contains(savedModelView)) modelView.SelectedItem = savedModelView;
            // Both model controls share one view mode and are repainted on every change.
            modelView.SelectedIndexChanged += delegate { statusModel.ViewMode = simModel.ViewMode = modelView.Text; statusModel.Invalidate(); simModel.Invalidate(); };
            statusModel.ViewMode = simModel.ViewMode = modelView.Text;
            // Names are pipe-separated and enabled flags comma-separated; positions past either
            // array's end fall back to "User Data n" and unchecked.
            string[] savedNames = !string.IsNullOrEmpty(savedUserNames) ? savedUserNames.Split('|') : new string[0]; string[] savedEnabled = !string.IsNullOrEmpty(savedUserEnabled) ? savedUserEnabled.Split(',') : new string[0];
            string[] deprecatedUserDataNames = { "PWM PE9 (us)", "PWM PE11 (us)", "PWM PD12 (us)", "PWM PD13 (us)" };
            // Always twelve user data rows. For example, a saved second name of "PWM PE11 (us)"
            // matches deprecated entry 1 and becomes "User Data 2".
            for (int i = 0; i < 12; i++)
            {
                string fallback = "User Data " + (i + 1);
                string savedName = i < savedNames.Length ? DecodeConfigText(savedNames[i], fallback) : fallback;
                // 旧版本遗留的 PWM 默认名称恢复为通用的 User Data 名称。
                if (i < deprecatedUserDataNames.Length && string.Equals(savedName, deprecatedUserDataNames[i], StringComparison.Ordinal))
                    savedName = fallback;
                userDataNames[i] = new TextBox { Text = savedName, Width = 150 };
                userDataEnabled[i] = new CheckBox
                {
                    Text = "",
                    ForeColor = Color.White,
                    AutoSize = true,
                    Checked = i < savedEnabled.Length && string.Equals(savedEnabled[i], "1", StringComparison.Ordinal)
                };
            }
            // Any change to a Kp, Ki, Kd or deadband spinner refreshes the naming preview.
            foreach (NumericUpDown n in currentKp.Concat(currentKi).Concat(currentKd).Concat(currentDb)) n.ValueChanged += delegate { UpdateNamingPreview(); };
            // 优先使用程序随包携带的便携 Python。
            string portablePython = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python", "python.exe");
            string portableScriptsPython = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python", "Scripts", "python.exe");
            string siblingPython = RuntimeComponentPath("python", "python.exe");
            string siblingScriptsPython = RuntimeComponentPath("python", "Scripts", "python.exe");
            string codexPython = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "codex-runtimes", "codex-primary-runtime", "dependencies", "python", "python.exe");
            // Interpreter lookup order: saved path if it still exists, bundled python, bundled
            // Scripts, the RuntimeComponentPath locations, then the user-profile cache runtime; if
            // none exists, pythonPath keeps its prior value.
            if (!string.IsNullOrEmpty(savedPythonPath) && File.Exists(savedPythonPath)) pythonPath = savedPythonPath;
            else if (File.Exists(portablePython)) pythonPath = portablePython; else if (File.Exists(portableScriptsPython)) pythonPath = portableScriptsPython;
            else if (File.Exists(siblingPython)) pythonPath = siblingPython; else if (File.Exists(siblingScriptsPython)) pythonPath = siblingScriptsPython; else if (File.Exists(codexPython)) pythonPath = codexPython;
            // Blank or whitespace saved paths fall back to the bare executable name.
            matlabPath = !string.IsNullOrWhiteSpace(savedMatlabPath) ? savedMatlabPath : "matlab.exe";
            if (!string.IsNullOrEmpty(savedCustomScriptPath) && File.Exists(savedCustomScriptPath)) { customScriptPath = savedCustomScriptPath; customScriptLabel.Text = Path.GetFileName(customScriptPath); }
            themeBox.Items.AddRange(new object[] { "深色模式", "浅色模式" }); themeBox.DropDownStyle = ComboBoxStyle.DropDownList; themeBox.SelectedIndex = 0;
            // Failure to extract the executable's icon is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The shell and pages must exist before the theme is applied so ApplyTheme reaches
            // their controls.
            BuildShell(); BuildPages(startPage);
            if (smoothUi) InitializeSmoothInteractions();
            // The saved theme index is set before the change handler is attached, so restoring it
            // neither re-applies the theme nor re-saves settings.
            themeBox.SelectedIndex = savedLightTheme ? 1 : 0;
            ApplyTheme(savedLightTheme);
            themeBox.SelectedIndexChanged += delegate { ApplyTheme(themeBox.SelectedIndex == 1); SaveNamingSettings(); };
            if (!pageFactories.ContainsKey(startPage)) startPage = "飞控状态";
            ShowPage(startPage);
            telemetryHub.SamplePublished += OnTelemetrySourceSample;
            parser.SampleReady += delegate(Sample s)
            {
                // Samples with no updated channels are dropped; the source label is the port name
                // while the port is open.
                if (s.UpdatedMask == 0) return;
                telemetryHub.Publish(s, TelemetrySourceKind.LiveSerial, serial.IsOpen ? serial.PortName : "实时串口");
            };
            serial.DataReceived += SerialData;
            serial.ErrorReceived += SerialError;
            uiTimer.Interval = 33;
            uiTimer.Tick += UiTick;
            // With an animation session the UI refresh timer is not started here.
            if (startupAnimation == null) uiTimer.Start();
            userNameRefreshTimer.Tick += delegate { FlushUserDataNames(); };
            FormClosed += delegate { userNameRefreshTimer.Stop(); userNameRefreshTimer.Dispose(); FinishPageTransitions(); };
            Resize += delegate { if (WindowState == FormWindowState.Minimized) FinishPageTransitions(); };
            // Moves before the first frame is ready are ignored; later moves finish any running
            // page transition.
            LocationChanged += delegate { if (startupFirstFrameReady) FinishPageTransitions(); };
            serialReconnectTimer.Interval = 1000;
            serialReconnectTimer.Tick += SerialReconnectTick;
            simulationTimer.Interval = 25;
            simulationTimer.Tick += SimulationPlayback;
            // Changing the rate during playback restarts the playback clock; while stopped it has
            // no effect here.
            simulationRate.ValueChanged += delegate { if (simulationTimer.Enabled) RestartSimulationPlaybackClock(); };
            resizeTimer.Interval = 120;
            // Debounced layout: the Resize handler restarts this 120 ms timer, so it fires once
            // after resizing pauses and sizes the current page to at least 640x480.
            resizeTimer.Tick += delegate
            {
                resizeTimer.Stop();
                Panel current;
                if (pages.TryGetValue(currentPageName, out current) && !current.IsDisposed)
                {
                    current.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                    current.PerformLayout(); current.Invalidate(false);
                }
                ApplyResponsiveFonts(); QueueViewWarmup();
            };
            pageWarmupTimer.Interval = startupAnimation == null ? 80 : 100;
            // Each tick runs one warm-up step. The finally block re-arms the timer while either
            // queue has items or an animation has not been revealed, even if the step throws,
            // unless the form is closing.
            pageWarmupTimer.Tick += delegate { pageWarmupTimer.Stop(); try { WarmNextView(); } finally { pageWarmupTimer.Stop(); if (!formClosing && (pageWarmupQueue.Count > 0 || tabWarmupQueue.Count > 0 || startupAnimation != null && !startupRevealed)) pageWarmupTimer.Start(); } };
            initialPage = startPage;
            Resize += delegate
            {
                if (formClosing) return;
                FormWindowState state = WindowState;
                // A restore is a change from a Minimized state to any other state, which triggers
                // an immediate reflow instead of waiting for the debounce timer.
                bool restored = lastObservedWindowState == FormWindowState.Minimized &&
                                state != FormWindowState.Minimized;
                lastObservedWindowState = state;
                resizeTimer.Stop(); resizeTimer.Start();
                // 从最小化还原时立即投递一次重排，不必等待重排定时器。
                if (restored && IsHandleCreated)
                    BeginInvoke(new MethodInvoker(ReflowVisiblePageAfterWindowRestore));
            };
            // At the end of a drag the same layout runs at once and the pending debounce tick is
            // cancelled.
            ResizeEnd += delegate
            {
                if (formClosing) return;
                resizeTimer.Stop();
                ApplyResponsiveFonts();
                Panel current;
                if (pages.TryGetValue(currentPageName, out current) && !current.IsDisposed)
                {
                    current.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                    current.PerformLayout(); current.Invalidate(false);
                }
                content.Invalidate(false);
                QueueViewWarmup();
            };
            KeyDown += HandleGlobalShortcut;
            Shown += new EventHandler(OnShownStartupAnimation);
            FormClosing += delegate
            {
                // The flag is set first so the resize and warm-up handlers stop before the timers
                // are torn down.
                formClosing = true;
                if (startupAnimation != null) startupAnimation.CloseAfterReveal();
                uiTimer.Stop(); simulationTimer.Stop(); resizeTimer.Stop(); buttonMotionTimer.Stop(); toastMotionTimer.Stop(); pageWarmupTimer.Stop(); serialReconnectTimer.Stop(); SaveNamingSettings();
                // Errors from closing the port are ignored so the camera, CSV writer and
                // collection cleanup still run.
                try { if (serial.IsOpen) serial.Close(); } catch { }
                StopCameraRecording(false); DisconnectCamera();
                if (csvWriter != null) csvWriter.Dispose();
                NnStopAllCollections(true);
            };
        }

        /// <summary>
        /// Runs once the window is first shown, when controls have handles and can marshal back to
        /// the UI thread.
        /// </summary>
        private void OnShownStartupAnimation(object sender, EventArgs e)
        {
            if (formClosing || IsDisposed) return;
            if (currentPageName != initialPage && pageFactories.ContainsKey(initialPage)) ShowPage(initialPage);
            // 模型在窗口显示后才后台加载：构造时控件尚无句柄，加载完成后无法回到界面线程。
            if (currentPageName == "飞控状态" || currentPageName == "虚拟仿真") BeginBackgroundModelLoading();
            PageTransitionLayer.CommitTarget(this, false);
            startupFirstFrameReady = true;
            // Without an animation session the window is revealed here, and the communication
            // software auto-start is honoured only on this path.
            if (startupAnimation == null)
            {
                Opacity = 1; startupRevealed = true;
                if (savedCommunicationAutoStart) StartCommunicationSoftware(true);
            }
            QueueViewWarmup();
        }

    }
}
