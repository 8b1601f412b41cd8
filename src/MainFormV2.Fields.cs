/*
 * Holds the state of the ground-station main form. It declares the Win32 message constants and the
 * user32 and avicap32 imports that read and drive other windows and a Video for Windows capture
 * window. It also declares the form's controls, timers, stopwatches, sample buffers, saved
 * settings and alert thresholds. Controls are created by field initializers, which run before any
 * constructor body. Fields without initializers start as null, zero, false or IntPtr.Zero.
 * Collections built with StringComparer.OrdinalIgnoreCase treat keys that differ only in letter
 * case as one key; those built without a comparer do not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// These are the standard Win32 text messages. WM_SETTEXT (0x0C) puts a string into a
        /// window and WM_GETTEXT (0x0D) copies the text into a buffer. WM_GETTEXTLENGTH (0x0E)
        /// returns the length in characters without the terminating null, so a WM_GETTEXT buffer
        /// needs one more character than it reports.
        /// </summary>
        private const uint WM_SETTEXT = 12;
        private const uint WM_GETTEXT = 13;
        private const uint WM_GETTEXTLENGTH = 14;
        /// <summary>
        /// Standard button messages: BM_CLICK (0xF5) makes a button behave as if clicked,
        /// BM_GETCHECK (0xF0) returns its check state, and BM_SETCHECK (0xF1) sets the state passed
        /// in wParam.
        /// </summary>
        private const uint BM_CLICK = 245;
        private const uint BM_GETCHECK = 240;
        private const uint BM_SETCHECK = 241;
        /// <summary>
        /// BM_GETCHECK returns these check states and BM_SETCHECK accepts them. The third state,
        /// BST_INDETERMINATE (2), has no constant here.
        /// </summary>
        private const int BST_UNCHECKED = 0;
        private const int BST_CHECKED = 1;
        /// <summary>
        /// WM_CAP_START equals WM_USER (0x400), and each ANSI capture message below is this base
        /// plus an offset. For example, WM_CAP_DRIVER_CONNECT = 1024 + 10 = 1034 and
        /// WM_CAP_DRIVER_DISCONNECT = 1024 + 11 = 1035.
        /// </summary>
        private const uint WM_CAP_START = 1024;
        private const uint WM_CAP_DRIVER_CONNECT = 1034;
        private const uint WM_CAP_DRIVER_DISCONNECT = 1035;
        /// <summary>
        /// The Unicode capture messages start at WM_USER + 100 = 1124, so 1124 + 20 = 1144. The
        /// ANSI form of this message would be 1024 + 20 = 1044.
        /// </summary>
        private const uint WM_CAP_FILE_SET_CAPTURE_FILE = 1144; // WM_CAP_UNICODE_START + 20: the path goes through the Unicode SendMessage
        /// <summary>
        /// These open the capture driver's own video format dialog (1024 + 41) and video source
        /// dialog (1024 + 42). A driver must already be connected to the capture window.
        /// </summary>
        private const uint WM_CAP_DLG_VIDEOFORMAT = 1065;
        private const uint WM_CAP_DLG_VIDEOSOURCE = 1066;
        /// <summary>
        /// WM_CAP_SET_PREVIEW (1024 + 50) turns preview on or off through wParam.
        /// WM_CAP_SET_PREVIEWRATE (1024 + 52) takes the preview frame interval in milliseconds.
        /// WM_CAP_SET_SCALE (1024 + 53) switches scaling of the image to the window.
        /// </summary>
        private const uint WM_CAP_SET_PREVIEW = 1074;
        private const uint WM_CAP_SET_PREVIEWRATE = 1076;
        private const uint WM_CAP_SET_SCALE = 1077;
        /// <summary>
        /// WM_CAP_SEQUENCE (1024 + 62) starts streaming capture into the file named by
        /// WM_CAP_FILE_SET_CAPTURE_FILE. WM_CAP_STOP (1024 + 68) ends that capture.
        /// </summary>
        private const uint WM_CAP_SEQUENCE = 1086;
        /// <summary>
        /// Sequence settings travel as a CaptureParameters structure passed by reference: 1024 + 64
        /// writes them and 1024 + 65 reads them. The ref overload of SendMessage below carries that
        /// structure.
        /// </summary>
        private const uint WM_CAP_SET_SEQUENCE_SETUP = 1088;
        private const uint WM_CAP_GET_SEQUENCE_SETUP = 1089;
        private const uint WM_CAP_STOP = 1092;
        /// <summary>
        /// This is WS_CHILD (0x40000000) OR WS_VISIBLE (0x10000000), the style of a window that is
        /// shown inside its parent window.
        /// </summary>
        private const uint WS_CHILD_VISIBLE = 0x50000000;
        private const string GroundStationVersion = "v1.36";
        /// <summary>
        /// Measured in milliseconds against parameterSetClock. See lastParameterSetMs for how its
        /// initial value uses this constant.
        /// </summary>
        private const int ParameterSetIntervalMs = 500;
        private const int MaxMultiTeeFiles = 64;
        private const int MultiTeeTitlePixelHeight = 54;
        private const int MultiTeeHeaderGapPixels = 18;
        private const int MultiTeeSlotGapPixels = 70;
        /// <summary>
        /// Names in braces are placeholders. The four parameter names used here are keys of
        /// parameterRowColors, while {n} is not a parameter key. This string is also the initial
        /// text of namingTemplate.
        /// </summary>
        private const string DefaultNamingTemplate = "P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}";
        /// <summary>
        /// None of its P_, R_ or Y_ placeholder names is a key of parameterRowColors, unlike the
        /// names in DefaultNamingTemplate.
        /// </summary>
        private const string LegacyDefaultNamingTemplate = "P-Kp{P_Kp}_Ki{P_Ki}_Kd{P_Kd}_DB{P_DB}__R-Kp{R_Kp}_Ki{R_Ki}_Kd{R_Kd}_DB{R_DB}__Y-Kp{Y_Kp}_Ki{Y_Ki}_Kd{Y_Kd}_DB{Y_DB}__N{n}";
        private const int WaveChannelCount = 31;
        private const int WaveEnvelopeBlockSize = 64;

        /// <summary>
        /// Maps each board parameter name to a row colour: 24 entries, three gains (Kp, Ki, Kd) for
        /// each of eight groups, each group in one hue family. It uses the default case-sensitive
        /// comparer, so a lookup must match the key's letter case exactly, unlike the
        /// OrdinalIgnoreCase maps below.
        /// </summary>
        private readonly Dictionary<string, Color> parameterRowColors = new Dictionary<string, Color>
        {
            {"Pos_Kp", Color.FromArgb(239, 68, 68)}, {"Pos_Ki", Color.FromArgb(248, 113, 113)}, {"Pos_Kd", Color.FromArgb(255, 138, 128)},
            {"Vel_Kp", Color.FromArgb(249, 115, 22)}, {"Vel_Ki", Color.FromArgb(251, 146, 60)}, {"Vel_Kd", Color.FromArgb(253, 186, 116)},
            {"Kp_att_pitch", Color.FromArgb(34, 197, 94)}, {"Ki_att_pitch", Color.FromArgb(74, 222, 128)}, {"Kd_att_pitch", Color.FromArgb(4, 120, 87)},
            {"Kp_att_roll", Color.FromArgb(13, 148, 136)}, {"Ki_att_roll", Color.FromArgb(45, 212, 191)}, {"Kd_att_roll", Color.FromArgb(15, 118, 110)},
            {"Kp_att_yaw", Color.FromArgb(168, 85, 247)}, {"Ki_att_yaw", Color.FromArgb(192, 132, 252)}, {"Kd_att_yaw", Color.FromArgb(217, 70, 239)},
            {"Kp_rate_pitch", Color.FromArgb(245, 158, 11)}, {"Ki_rate_pitch", Color.FromArgb(250, 204, 21)}, {"Kd_rate_pitch", Color.FromArgb(180, 83, 9)},
            {"Kp_rate_roll", Color.FromArgb(90, 176, 255)}, {"Ki_rate_roll", Color.FromArgb(142, 197, 255)}, {"Kd_rate_roll", Color.FromArgb(109, 154, 216)},
            {"Kp_rate_yaw", Color.FromArgb(236, 72, 153)}, {"Ki_rate_yaw", Color.FromArgb(244, 114, 182)}, {"Kd_rate_yaw", Color.FromArgb(190, 24, 93)}
        };

        /// <summary>
        /// Unlike the readonly control fields, these three colours are not readonly and can be
        /// reassigned after construction.
        /// </summary>
        private Color bg = Color.FromArgb(3, 7, 18);
        private Color panel = Color.FromArgb(15, 23, 42);
        private Color cyan = Color.FromArgb(6, 182, 212);
        private readonly Panel content = new Panel();
        private readonly Panel navigation = new Panel();
        private readonly Panel mainBody = new Panel();
        /// <summary>
        /// Both transition layers sit in non-readonly fields, so either reference can be replaced
        /// or the two exchanged after construction.
        /// </summary>
        private PageTransitionLayer pageTransitionCurtain = new PageTransitionLayer();
        private PageTransitionLayer pageTransitionSpare = new PageTransitionLayer();
        /// <summary>
        /// Keyed by the TabControl instance itself, which compares by reference, so each tab
        /// control has at most one transition state.
        /// </summary>
        private readonly Dictionary<TabControl, TabTransitionState> tabTransitions = new Dictionary<TabControl, TabTransitionState>();
        /// <summary>
        /// pages and pageFactories use case-sensitive string keys, while pageCreationTimesMs uses
        /// OrdinalIgnoreCase. A page name therefore has to match letter case exactly in the first
        /// two maps but not in the third.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        private readonly Dictionary<string, Func<Panel>> pageFactories = new Dictionary<string, Func<Panel>>();
        private readonly Queue<string> pageWarmupQueue = new Queue<string>();
        private readonly Queue<TabPage> tabWarmupQueue = new Queue<TabPage>();
        private readonly Dictionary<TabPage, Size> preparedTabSizes = new Dictionary<TabPage, Size>();
        /// <summary>
        /// Readonly with no initializer, so only a constructor can assign it; otherwise it stays
        /// null.
        /// </summary>
        private readonly StartupAnimationSession startupAnimation;
        private bool startupRevealed;
        /// <summary>
        /// The text reads "play opening animation at startup". It starts checked, so the option is
        /// on until changed.
        /// </summary>
        private readonly CheckBox startupAnimationBox = new CheckBox { Text = "启动时播放开场动画", AutoSize = true, Checked = true };
        private readonly List<Button> navigationButtons = new List<Button>();
        private readonly Dictionary<Control, float> baseFontSizes = new Dictionary<Control, float>();
        private readonly Dictionary<Button, float> buttonDesignFontSizes = new Dictionary<Button, float>();
        private readonly HashSet<Button> fittingButtons = new HashSet<Button>();
        private readonly Dictionary<Button, ButtonFitState> buttonFitStates = new Dictionary<Button, ButtonFitState>();
        /// <summary>
        /// Case-insensitive keys, so port names such as COM3 and com3 refer to the same entry.
        /// </summary>
        private readonly Dictionary<string, bool> bluetoothOutgoingPorts = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Also case-insensitive, holding one int per board parameter name.
        /// </summary>
        private readonly Dictionary<string, int> boardParameterOriginalOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// pending is a first-in, first-out queue and the following sample collections are lists.
        /// Queue&lt;T&gt; and List&lt;T&gt; are not synchronized, so any use from more than one
        /// thread needs a lock.
        /// </summary>
        private readonly Queue<Sample> pending = new Queue<Sample>();
        private readonly List<Sample> uiBatch = new List<Sample>();
        private readonly List<Sample> telemetry = new List<Sample>();
        private readonly List<Sample> waveTelemetry = new List<Sample>();
        private readonly List<Sample> analysisData = new List<Sample>();
        private readonly List<Sample> simulation = new List<Sample>();
        private readonly List<TeeComparisonWave> teeComparisonWaves = new List<TeeComparisonWave>();
        private readonly List<WaveTimeBar> waveMultiTimeBars = new List<WaveTimeBar>();
        private bool multiTeeChartReady;
        private readonly AnoParser parser = new AnoParser();
        private readonly TelemetryDataHub telemetryHub = new TelemetryDataHub();
        /// <summary>
        /// The initial text means "external serial port".
        /// </summary>
        private string latestTelemetrySource = "外部串口";
        /// <summary>
        /// Not readonly, so the SerialPort object itself can be replaced with a new instance. Code
        /// that still holds an earlier reference keeps talking to the old port.
        /// </summary>
        private SerialPort serial = new SerialPort();
        /// <summary>
        /// This is a private object used only as a lock target, so no outside code can take the
        /// same lock.
        /// </summary>
        private readonly object serialCommandLock = new object();
        private int serialGeneration;
        /// <summary>
        /// Volatile, so a write to either flag from one thread is seen by reads on another thread
        /// without a lock. It does not make read-then-write sequences atomic.
        /// </summary>
        private volatile bool parameterSendBusy;
        private volatile bool parameterSendCancelRequested;
        /// <summary>
        /// Started at construction, so its elapsed milliseconds count from form creation.
        /// </summary>
        private readonly Stopwatch parameterSetClock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at −500 makes the first gap to the clock already equal to
        /// ParameterSetIntervalMs: for a reading of 0, 0 − (−500) = 500 ms.
        /// </summary>
        private long lastParameterSetMs = -ParameterSetIntervalMs;
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so handlers can touch controls
        /// directly. No Interval is set here, so it keeps the default of 100 ms until changed.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        private readonly Label connectionState = new Label();
        private readonly Label frameState = new Label();
        private readonly Label topLinkStatus = new Label();
        /// <summary>
        /// Declared as Label but created as TelemetryStatusLabel, so members specific to that type
        /// need a cast.
        /// </summary>
        private readonly Label topFrameStatus = new TelemetryStatusLabel();
        private readonly Label topRecordStatus = new Label();
        private readonly Label topDataMode = new Label();
        private readonly Label topAlertStatus = new Label();
        private readonly Label boardIdentityState = new Label();
        /// <summary>
        /// The initial text means "simulation standby".
        /// </summary>
        private readonly Label simLamp = new Label { Text = "● 仿真待机" };
        private readonly Label liveRoll = new Label();
        private readonly Label livePitch = new Label();
        private readonly Label liveYaw = new Label();
        private readonly Label liveRate = new Label();
        private readonly Label liveAccel = new Label();
        private readonly Label liveTorque = new Label();
        private readonly DataGridView statusGrid = new DataGridView();
        private readonly DataGridView statusDetailGrid = new DataGridView();
        /// <summary>
        /// Nine trend controls in a fixed order: indexes 0–2 are roll, pitch and yaw attitude angle
        /// (°), 3–5 the same axes' angular rate (°/s), and 6–8 X, Y and Z acceleration (m/s²). Code
        /// that indexes this array depends on that order.
        /// </summary>
        private readonly MiniTrendControl[] statusTrends = { new MiniTrendControl("Roll 姿态角 (°)"), new MiniTrendControl("Pitch 姿态角 (°)"), new MiniTrendControl("Yaw 姿态角 (°)"), new MiniTrendControl("Roll 角速度 (°/s)"), new MiniTrendControl("Pitch 角速度 (°/s)"), new MiniTrendControl("Yaw 角速度 (°/s)"), new MiniTrendControl("X 加速度 (m/s²)"), new MiniTrendControl("Y 加速度 (m/s²)"), new MiniTrendControl("Z 加速度 (m/s²)") };
        private readonly Label gpsText = new Label();
        private readonly Label flightInfo = new Label();
        private readonly Label liveFlightMode = new Label();
        private readonly Label analysisFlightMode = L("", 11, Color.Silver);
        private readonly Label gpsPathText = L("无差分 GPS 数据", 10, Color.Silver);
        private readonly HorizonControl liveHorizon = new HorizonControl();
        private readonly RocketModelControl statusModel = new RocketModelControl();
        private readonly RocketModelControl simModel = new RocketModelControl();
        private readonly FlightPathControl path = new FlightPathControl();
        /// <summary>
        /// The captions read "PC guidance path (uploaded X/Y relative coordinates)", unit "relative
        /// coordinates (m)", and empty text "no guidance path uploaded yet".
        /// </summary>
        private readonly FlightPathControl guidancePath = new FlightPathControl { CaptionText = "PC 制导路径（上传的 X/Y 相对坐标）", UnitText = "相对坐标 (m)", EmptyText = "尚未上传制导路径" };
        private readonly Chart waveChart = new Chart();
        private readonly Chart analysisChart = new Chart();
        private readonly Chart simChart = new Chart();
        private readonly Panel waveChartViewport = new Panel();
        /// <summary>
        /// Not readonly and without initializer, so it is null until assigned, as are
        /// waveEdgeToggle and wavePageLayout.
        /// </summary>
        private FlowLayoutPanel waveSettingsPanel;
        private Button waveEdgeToggle;
        private MethodInvoker wavePageLayout;
        private readonly DataGridView metricGrid = new DataGridView();
        private readonly ComboBox portBox = new ComboBox();
        private readonly ComboBox baudBox = new ComboBox();
        private readonly ComboBox protocolBox = new ComboBox();
        private readonly ComboBox parserModeBox = new ComboBox();
        private readonly ComboBox connectionModeBox = new ComboBox();
        /// <summary>
        /// Alerts start enabled and the fault sound starts off, matching the defaults
        /// savedAlertsEnabled = true and savedAlertSoundEnabled = false.
        /// </summary>
        private readonly CheckBox alertsEnabledBox = new CheckBox { Text = "启用事件告警", AutoSize = true, Checked = true };
        private readonly CheckBox alertSoundEnabledBox = new CheckBox { Text = "故障声音提示", AutoSize = true };
        private readonly Button connectButton = new Button();
        private readonly Button liveWaveButton = new Button();
        private readonly Button teeRecordButton = new Button();
        private readonly Button waveReadButton = new Button();
        private readonly Button waveMultiImportButton = new Button();
        private readonly Panel waveMultiImportStatus = new Panel();
        private readonly ProgressBar waveMultiImportProgress = new ProgressBar();
        private readonly Label waveMultiImportState = new Label();
        private readonly Panel cameraPreviewHost = new Panel();
        /// <summary>
        /// DropDownList style lets the user pick only from the listed devices, never type free
        /// text.
        /// </summary>
        private readonly ComboBox cameraDeviceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly Button cameraConnectButton = new Button();
        private readonly Button cameraRecordButton = new Button();
        /// <summary>
        /// The text means "start and stop recording together with the live waveform"; it starts
        /// unchecked.
        /// </summary>
        private readonly CheckBox cameraWaveSync = new CheckBox { Text = "随实时波形自动开始和停止录像", AutoSize = true };
        /// <summary>
        /// The text means "old camera compatibility mode (VFW)". VFW is Video for Windows, the
        /// avicap32 API imported at the end of this class.
        /// </summary>
        private readonly CheckBox cameraLegacyMode = new CheckBox { Text = "旧摄像头兼容模式（VFW）", AutoSize = true };
        private readonly Label cameraState = new Label();
        private readonly Label cameraFileState = new Label();
        private readonly List<int> cameraDriverIndices = new List<int>();
        /// <summary>
        /// Created stopped at zero; unlike parameterSetClock it counts only after Start is called.
        /// </summary>
        private readonly Stopwatch cameraRecordingClock = new Stopwatch();
        /// <summary>
        /// IntPtr.Zero means no capture window handle is held. IsWindow can tell whether a nonzero
        /// handle still refers to an existing window.
        /// </summary>
        private IntPtr cameraCaptureWindow = IntPtr.Zero;
        private DirectShowCameraSession cameraDirectShowSession;
        /// <summary>
        /// −1 is outside every list index, so it cannot match a real selection.
        /// </summary>
        private int cameraSelectedDeviceIndex = -1;
        private bool cameraListUsesDirectShow;
        private bool cameraDisconnecting;
        private bool cameraRecording;
        private bool cameraRecordingStartedWithWave;
        private string cameraRecordingFile;
        private readonly Label serialDetail = new Label();
        private readonly TextBox communicationSoftwarePath = new TextBox();
        private Button autoStartCommunicationSoftware;
        private readonly Label communicationSoftwareState = new Label();
        private readonly Label commandState = new Label();
        private readonly Label externalIoState = new Label();
        private readonly TextBox communicationLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox communicationLogSearch = new TextBox { Width = 220 };
        private readonly TextBox customBoardText = new TextBox();
        private readonly Label customBoardTextState = new Label();
        private bool customBoardTextSending;
        private readonly ParameterRangeSelectionGrid boardParameterGrid = new ParameterRangeSelectionGrid();
        private TextBox parameterValueEditor;
        private string parameterValueEditorValidText;
        private bool restoringParameterEditor;
        private DataGridViewRow parameterEnterDestination;
        private long lastParameterEnterMs;
        private Process communicationSoftware;
        /// <summary>
        /// All the hcPc handles start at IntPtr.Zero. EnumWindows, EnumChildWindows and
        /// GetWindowThreadProcessId can locate a window and its child controls. The WM_ and BM_
        /// messages above can then read text, set text, click buttons and toggle check boxes
        /// through those handles.
        /// </summary>
        private IntPtr hcPcWindow = IntPtr.Zero;
        private IntPtr hcPcSendTextBox = IntPtr.Zero;
        private IntPtr hcPcReceiveTextBox = IntPtr.Zero;
        private IntPtr hcPcSendButton = IntPtr.Zero;
        private IntPtr hcPcStateLabel = IntPtr.Zero;
        private IntPtr hcPcConnectionButton = IntPtr.Zero;
        private IntPtr hcPcHexCheckBox = IntPtr.Zero;
        private IntPtr hcPcNewLineCheckBox = IntPtr.Zero;
        /// <summary>
        /// Both start empty, so the first nonempty text read compares as different from them.
        /// </summary>
        private string hcPcLastReceiveText = string.Empty;
        private string hcPcLastConnectionText = string.Empty;
        private long lastHcPcPollMs;
        private bool hcPcAdapterActive;
        /// <summary>
        /// Defaults before any settings are loaded: empty strings for paths and lists, the baud
        /// rate 115200 held as text, and gyrochip.stl as the model view.
        /// </summary>
        private string savedPort = string.Empty;
        private string savedBaud = "115200";
        private string savedCommunicationSoftwarePath = string.Empty;
        private string savedModelView = "gyrochip.stl";
        private string savedPythonPath = string.Empty;
        private string savedMatlabPath = string.Empty;
        private string savedCustomScriptPath = string.Empty;
        private string savedModelPath = string.Empty;
        private string savedUserNames = string.Empty;
        private string savedUserEnabled = string.Empty;
        private string savedAnalysisVisibility = string.Empty;
        private string savedBoardParameters = string.Empty;
        private string savedBoardParameterDefinitions = string.Empty;
        /// <summary>
        /// savedParserMode and savedConnectionMode default to the strings custom and serial.
        /// savedWaveQuantity (16) and savedWaveMode (11) are int defaults.
        /// </summary>
        private string savedParserMode = "custom";
        private string savedBottomParameters = string.Empty;
        private string savedConnectionMode = "serial";
        private string savedWaveVisibility = string.Empty;
        private int savedWaveQuantity = 16;
        private int savedWaveMode = 11;
        private bool savedAlertsEnabled = true;
        private bool savedAlertSoundEnabled;
        private bool savedLightTheme;
        private string savedAlertTemplate = string.Empty;
        /// <summary>
        /// Alert times are in milliseconds. Link loss and the frame window default to 5000 ms (5
        /// s), repeat suppression to 12000 ms (12 s) and the normal window to 3000 ms (3 s). The
        /// minimum frame rate defaults to 10 Hz.
        /// </summary>
        private double alertLinkLossMs = 5000;
        private double alertFrameWindowMs = 5000;
        private double alertMinimumFrameRateHz = 10;
        private double alertAngleMaximum = 35;
        private double alertRateMaximum = 180;
        private double alertAccelerationMaximum = 30;
        /// <summary>
        /// Paired limits: PWM 1000 to 2000 and the mag pair 20 to 90, each minimum below its
        /// maximum by default.
        /// </summary>
        private double alertPwmMinimum = 1000;
        private double alertPwmMaximum = 2000;
        private double alertMagMinimum = 20;
        private double alertMagMaximum = 90;
        private double alertRepeatSuppressMs = 12000;
        private double alertNormalWindowMs = 3000;
        /// <summary>
        /// Case-insensitive set, so names that differ only in letter case are stored once.
        /// </summary>
        private readonly HashSet<string> bottomParameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool savedCommunicationAutoStart;
        private readonly StringBuilder communicationLineBuffer = new StringBuilder();
        private bool boardCommandChannelReady;
        private bool externalProtocolReady;
        private bool calibrationRunning;
        private int externalRxLines;
        private int externalTxLines;
        private readonly ComboBox modelBox = new ComboBox();
        private readonly ComboBox modelView = new ComboBox();
        private readonly ComboBox waveQuantity = new ComboBox();
        private readonly ComboBox waveMode = new ComboBox();
        private readonly ComboBox simQuantity = new ComboBox();
        private readonly ComboBox analysisQuantity = new ComboBox();
        private readonly ComboBox themeBox = new ComboBox();
        private Button themeToggleButton;
        private readonly CheckedListBox waveCompareQuantities = new CheckedListBox();
        private readonly CheckedListBox waveCompareCurves = new CheckedListBox();
        private readonly Label waveSingleQuantityCaption = L("显示物理量", 10, ThemePalette.MutedDark);
        private readonly Label waveVisibilityCaption = L("显示曲线", 10, ThemePalette.MutedDark);
        private readonly Label waveTimeSpanCaption = L("时间窗口 (s)", 10, ThemePalette.MutedDark);
        private readonly Label waveManualYCaption = L("手动纵轴范围 (±)", 10, ThemePalette.MutedDark);
        private readonly Label waveCompareQuantityCaption = L("", 10, ThemePalette.MutedDark);
        private readonly Label waveCompareCurveCaption = L("对比曲线", 10, ThemePalette.MutedDark);
        private readonly Label waveCompareXTickCaption = L("横轴刻度 (s，0 为自动)", 10, ThemePalette.MutedDark);
        private readonly Label waveCompareYTickCaption = L("纵轴刻度（0 为自动）", 10, ThemePalette.MutedDark);
        private readonly Label waveLineWidthCaption = L("曲线线宽", 10, ThemePalette.MutedDark);
        /// <summary>
        /// An array with no initializer, so it is null until assigned.
        /// </summary>
        private Control[] waveSettingsCanonicalOrder;
        private readonly ListBox waveMultiFiles = new ListBox();
        private readonly ComboBox waveMultiAllQuantity = new ComboBox();
        private readonly ComboBox waveMultiQuantity = new ComboBox();
        private readonly CheckedListBox waveMultiVisibility = new CheckedListBox();
        private readonly FlowLayoutPanel waveMultiActions = new FlowLayoutPanel();
        private readonly Label waveMultiFilesCaption = L("已添加的 TEE 波形", 10, ThemePalette.MutedDark);
        private readonly Label waveMultiAllQuantityCaption = L("全部波形显示量", 10, ThemePalette.MutedDark);
        private readonly Label waveMultiQuantityCaption = L("选中波形显示量", 10, ThemePalette.MutedDark);
        private readonly Label waveMultiVisibilityCaption = L("选中波形显示曲线", 10, ThemePalette.MutedDark);
        /// <summary>
        /// The hint text says each subplot shows a 10-second window and its vertical axis scales
        /// automatically with the visible data.
        /// </summary>
        private readonly Label waveMultiAutoScaleHint = L("每个子图显示 10 秒窗口，纵轴随可见数据自动缩放。", 10, ThemePalette.MutedDark);
        private readonly Label waveMultiDeleteHint = L("", 10, ThemePalette.MutedDark);
        private readonly ComboBox simDisplayMode = new ComboBox();
        private readonly ComboBox simulationType = new ComboBox();
        private readonly ComboBox calculationProgram = new ComboBox();
        private readonly Label customScriptLabel = new Label();
        private readonly Label modelPathLabel = new Label();
        private string customScriptPath = string.Empty;
        private string pythonPath = string.Empty;
        private string matlabPath = string.Empty;
        private readonly NumericUpDown duration = N(10, 1, 120);
        private readonly NumericUpDown r0 = N(0, -180, 180);
        private readonly NumericUpDown p0 = N(0, -180, 180);
        private readonly NumericUpDown y0 = N(0, -180, 180);
        private readonly NumericUpDown[] desiredAngle = { N(0, -180, 180), N(0, -180, 180), N(0, -180, 180) };
        private readonly NumericUpDown[] targetPosition = { N(0, -1000, 1000), N(0, -1000, 1000), N(0, -1000, 1000) };
        private readonly NumericUpDown[] positionKp = { N(1, 0, 100), N(1, 0, 100), N(1, 0, 100) };
        private readonly NumericUpDown[] positionKi = { N(0, 0, 100), N(0, 0, 100), N(0, 0, 100) };
        private readonly NumericUpDown[] positionKd = { N(0, 0, 100), N(0, 0, 100), N(0, 0, 100) };
        private readonly NumericUpDown[] velocityKp = { N(1, 0, 100), N(1, 0, 100), N(1, 0, 100) };
        private readonly NumericUpDown[] velocityKi = { N(0, 0, 100), N(0, 0, 100), N(0, 0, 100) };
        private readonly NumericUpDown[] velocityKd = { N(0, 0, 100), N(0, 0, 100), N(0, 0, 100) };
        private readonly NumericUpDown simulationRate = N(1, 1, 50);
        private readonly NumericUpDown modelFaceLimit = N(8000, 500, 200000);
        private readonly List<PerturbationEvent> perturbations = new List<PerturbationEvent>();
        private readonly Label perturbationSummary = new Label { Text = "未设置微扰" };
        private readonly NumericUpDown[] kp = { N(100, 0, 1000), N(100, 0, 1000), N(100, 0, 1000) };
        private readonly NumericUpDown[] ki = { N(0, 0, 1000), N(0, 0, 1000), N(0, 0, 1000) };
        private readonly NumericUpDown[] kd = { N(0, 0, 1000), N(0, 0, 1000), N(0, 0, 1000) };
        private readonly NumericUpDown[] deadband = { N(0, 0, 90), N(0, 0, 90), N(0, 0, 90) };
        private readonly NumericUpDown[] currentKp = { D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3) };
        private readonly NumericUpDown[] currentKi = { D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3) };
        private readonly NumericUpDown[] currentKd = { D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3), D(0, 0, 100000, 0.001m, 3) };
        private readonly NumericUpDown[] currentDb = { D(0, 0, 90, 0.001m, 3), D(0, 0, 90, 0.001m, 3), D(0, 0, 90, 0.001m, 3) };
        private readonly NumericUpDown xSpan = N(20, 1, 86400);
        private readonly NumericUpDown manualY = N(30, 1, 100000);
        private readonly NumericUpDown waveLineWidth = N(2, 1, 10);
        private readonly NumericUpDown waveCompareXTick = N(0, 0, 10000);
        private readonly NumericUpDown waveCompareYTick = N(0, 0, 10000);
        private readonly NumericUpDown waveSingleXTick = N(0, 0, 10000);
        private readonly NumericUpDown waveSingleYTick = N(0, 0, 10000);
        private readonly Label waveSingleXTickCaption = L("横轴刻度 (s，0 为自动)", 10, ThemePalette.MutedDark);
        private readonly Label waveSingleYTickCaption = L("纵轴刻度（0 为自动）", 10, ThemePalette.MutedDark);
        /// <summary>
        /// Starts checked, so automatic vertical range is on by default.
        /// </summary>
        private readonly CheckBox autoY = new CheckBox { Text = "自动纵轴范围", AutoSize = true, Checked = true };
        private readonly CheckedListBox waveVisibility = new CheckedListBox();
        private readonly CheckedListBox simVisibility = new CheckedListBox();
        private readonly CheckedListBox analysisVisibility = new CheckedListBox();
        /// <summary>
        /// The track bar runs from 0 (its default Minimum) to 1000 with no tick marks; simProgress
        /// uses the same range.
        /// </summary>
        private readonly TrackBar waveScroll = new TrackBar { Maximum = 1000, TickStyle = TickStyle.None };
        private readonly Panel waveScrollPanel = new Panel();
        private readonly TrackBar simProgress = new TrackBar { Maximum = 1000, TickStyle = TickStyle.None };
        private readonly NumericUpDown csvFrequency = N(20, 0.1m, 1000);
        /// <summary>
        /// Starts with DefaultNamingTemplate as its text.
        /// </summary>
        private readonly TextBox namingTemplate = new TextBox { Text = DefaultNamingTemplate };
        private readonly TextBox namingParameters = new TextBox();
        private readonly Label namingPreview = new Label();
        private readonly Button csvRecordButton = new Button();
        private readonly ToolTip shortcutToolTip = new ToolTip();
        /// <summary>
        /// Twelve slots, each null until a TextBox is stored. userDataEnabled has the same length,
        /// so index i of both arrays can describe one item.
        /// </summary>
        private readonly TextBox[] userDataNames = new TextBox[12];
        /// <summary>
        /// Interval of 500 ms. A Windows Forms Timer does nothing until started, since Enabled
        /// defaults to false.
        /// </summary>
        private readonly System.Windows.Forms.Timer userNameRefreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private bool userNamesDirty;
        private bool applyingRecordedNames;
        private int userNameRefreshCount;
        private readonly CheckBox[] userDataEnabled = new CheckBox[12];
        /// <summary>
        /// simulationTimer, resizeTimer and serialReconnectTimer start disabled with the default
        /// 100 ms interval unless changed.
        /// </summary>
        private readonly System.Windows.Forms.Timer simulationTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer resizeTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer serialReconnectTimer = new System.Windows.Forms.Timer();
        private int responsiveLayoutTier;
        /// <summary>
        /// buttonMotionTimer, toastMotionTimer and pageWarmupTimer likewise start disabled with the
        /// default interval.
        /// </summary>
        private readonly System.Windows.Forms.Timer buttonMotionTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer toastMotionTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer pageWarmupTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// simulationPlaybackClock, uiWorkClock and toastMotionClock are created stopped, while
        /// uiRefreshClock starts at construction.
        /// </summary>
        private readonly Stopwatch simulationPlaybackClock = new Stopwatch();
        private readonly Stopwatch uiRefreshClock = Stopwatch.StartNew();
        private readonly Stopwatch uiWorkClock = new Stopwatch();
        private readonly Stopwatch toastMotionClock = new Stopwatch();
        private readonly Dictionary<Button, ButtonMotionState> buttonMotions = new Dictionary<Button, ButtonMotionState>();
        private readonly HashSet<ComboBox> ownerDrawnCombos = new HashSet<ComboBox>();
        private readonly HashSet<Panel> smoothLaidOutPages = new HashSet<Panel>();
        private readonly Dictionary<Panel, Size> preparedPageSizes = new Dictionary<Panel, Size>();
        private int pageTypographyPasses;
        private bool pageSwitching;
        private string pendingPage;
        private int pageRequestGeneration;
        private readonly List<Button> parameterOperationButtons = new List<Button>();
        private readonly Dictionary<string, long> pageCreationTimesMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private Button activeNavigationButton;
        /// <summary>
        /// Null until assigned. Invoking a null Action throws NullReferenceException, so callers
        /// need a null check or ?.Invoke.
        /// </summary>
        private Action simulationToggleSettings;
        private Action simulationToggleModel;
        private Action simulationToggleChart;
        private readonly Panel smoothToast = new Panel();
        private readonly Label smoothToastText = new Label();
        /// <summary>
        /// Readonly and initialized to true; only a constructor could still change it.
        /// </summary>
        private readonly bool smoothUi = true;
        private bool smoothUiReady;
        private bool startupPreparing;
        private bool startupFirstFrameReady;
        /// <summary>
        /// Rectangle.Empty has zero position and zero size.
        /// </summary>
        private Rectangle startupPreparedBounds = Rectangle.Empty;
        private int simulationIndex;
        private double simulationPlaybackBaseTime;
        private double liveWaveStartTime;
        /// <summary>
        /// These stamps start at −1000, so a clock reading of 0 already lies 1000 ms past them.
        /// lastSampleArrivalMs starts at −1, which differs from any Stopwatch ElapsedMilliseconds
        /// value because those are never negative.
        /// </summary>
        private long lastFrameStatusUpdateMs = -1000;
        private long lastWaveScaleUpdateMs = -1000;
        private long lastWaveRenderRebuildMs = -1000;
        private long lastSampleArrivalMs = -1;
        private long lastAlertEvaluationMs = -1000;
        /// <summary>
        /// Both start at 0: a check time of 0 ms and a frame count of 0.
        /// </summary>
        private long lastFrameRateCheckMs;
        private int lastFrameRateCount;
        /// <summary>
        /// Both alert maps ignore letter case in their keys and store long millisecond values.
        /// </summary>
        private readonly Dictionary<string, long> lastAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> activeAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Board identity strings start empty rather than null.
        /// </summary>
        private string boardProtocolVersion = string.Empty;
        private string boardId = string.Empty;
        private string boardCapabilities = string.Empty;
        private string boardSerialNumber = string.Empty;
        /// <summary>
        /// Private lock object for the event log, like csvLock and nnLock below.
        /// </summary>
        private readonly object eventLogLock = new object();
        /// <summary>
        /// Not readonly, so the monitor instance can be replaced; serialSignalPort starts null.
        /// </summary>
        private SerialSignalMonitor serialSignal = new SerialSignalMonitor();
        private SerialPort serialSignalPort;
        /// <summary>
        /// Null until a writer is opened. A StreamWriter buffers text, so data reaches the file
        /// only on Flush, Close or Dispose.
        /// </summary>
        private StreamWriter csvWriter;
        private bool csvRecording;
        private bool liveWavePlotting;
        private bool viewingHistoricalData;
        private bool waveSettingsShown;
        private bool connectionAttempting;
        private bool reconnectScheduled;
        private bool resettingWaveZoom;
        private bool waveScaleApplying;
        private bool formClosing;
        private bool lightThemeActive;
        private bool backgroundModelLoadingStarted;
        // 记录主窗口状态，用于识别最小化/恢复
        private FormWindowState lastObservedWindowState = FormWindowState.Normal;
        /// <summary>
        /// Both ints start at 0, as do the other int and long fields without initializers.
        /// </summary>
        private int connectionAttemptId;
        private int portRefreshId;
        /// <summary>
        /// The port name starts null and the baud starts at 0.
        /// </summary>
        private string pendingReconnectPort;
        private int pendingReconnectBaud;
        private long lastAutoReconnectAttemptMs;
        private bool receivedTelemetrySinceManualConnect;
        private bool wavePanning;
        private bool waveChartLayoutApplying;
        private bool updatingMultiTeeControls;
        private bool waveShowingAllData;
        private bool waveShowAllApplying;
        /// <summary>
        /// Point defaults to (0, 0) and wavePanArea starts null.
        /// </summary>
        private Point wavePanStart;
        private ChartArea wavePanArea;
        private double wavePanViewX;
        private double wavePanViewY;
        /// <summary>
        /// Decimal, the same type as NumericUpDown.Value, so a span such as xSpan's value can be
        /// stored without conversion.
        /// </summary>
        private decimal waveSpanBeforeShowAll;
        private Button waveShowAllButton;
        private readonly object csvLock = new object();
        /// <summary>
        /// These doubles start at 0.0.
        /// </summary>
        private double csvHz;
        private double csvStartTime;
        private double lastCsvSampleT;
        private double waveMarkerTime;
        private double waveMarkerValue;
        /// <summary>
        /// waveMarkerAreaName starts empty, while waveMarkerReadout starts null, so the two need
        /// different checks.
        /// </summary>
        private string waveMarkerAreaName = string.Empty;
        private string waveMarkerReadout;
        private Point waveMarkerLocation;
        /// <summary>
        /// These path and error strings start null until assigned.
        /// </summary>
        private string datasetFolder;
        private string activeModelPath;
        private string currentPageName = "";
        private string dataDir;
        private string simulationDir;
        private string modelLibraryDir;
        private string eventLogPath;
        private string storageRootPath;
        private string storageLocationError;
        /// <summary>
        /// Readonly with no initializer, so only a constructor can set it.
        /// </summary>
        private readonly string namingConfigPath;
        private TextBox storageLocationDisplay;
        private Label storageLocationNote;
        private bool pwmAxisClamping;

        // LOD: precomputed min/max envelope levels (level L covers 2^L samples per bucket per field).
        // Lets the chart show a full-range curve without down-sampling spikes away.
        private readonly List<List<WaveEnvelope>> waveEnvelopeLevels = new List<List<WaveEnvelope>>();
        /// <summary>
        /// Starts at 0.
        /// </summary>
        private int waveEnvelopeIndexed;
        private Sample waveEnvelopeFirstSample;

        // Per-quantity manual colour / line-style overrides for the wave (and simulation) charts.
        private readonly Dictionary<string, WaveAppearance> waveAppearances =
            new Dictionary<string, WaveAppearance>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same key rules as waveAppearances: case-insensitive names, one WaveAppearance each.
        /// </summary>
        private readonly Dictionary<string, WaveAppearance> waveDefaults =
            new Dictionary<string, WaveAppearance>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        private string cursorSchemePath = "";
        private bool waveAppearancePreviewForTest;

        // NN page state
        private readonly object nnLock = new object();
        /// <summary>
        /// These NN page controls have no initializers, so each is null until the page builds it.
        /// </summary>
        private TextBox nnModelNameBox;
        private Button nnPackButton;
        private Label nnSessionLabel;
        private CheckedListBox nnInputList;
        private CheckedListBox nnOutputList;
        private TextBox nnDatasetNameBox;
        private NumericUpDown nnHzBox;
        private Button nnCollectButton;
        private Button nnAddInputConst;
        private Button nnDelInputConst;
        private Button nnRefreshList;
        private Button nnRefreshParams;
        private Button nnDeleteDataset;
        private Button nnImportCsv;
        private Button nnShareDataset;
        private Button nnExportDataset;
        private FlowLayoutPanel nnDatasetActions;
        private Label nnStatus;
        private Label nnCollectDetectLabel;
        private ListBox nnDatasetList;
        private ListBox nnSharedDatasetList;
        private TabControl nnDatasetLibraryTabs;
        private Label nnCurrentLibraryPath;
        private Label nnSharedLibraryPath;
        private Label nnDatasetSummary;
        /// <summary>
        /// A list of name/value pairs keeps insertion order and allows the same name twice, unlike
        /// a dictionary.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> nnCollectConsts = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Case-insensitive set of names, so a name is recorded once whatever its letter case.
        /// </summary>
        private readonly HashSet<string> nnTelemetrySeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool nnCollectListDirty;
        private CheckedListBox nnTrainInputs;
        private CheckedListBox nnTrainOutputs;
        private CheckedListBox nnTrainSets;
        private NumericUpDown nnEpochs;
        private NumericUpDown nnValGroups, nnEnsembles, nnLayers;
        private NumericUpDown nnWidth1, nnWidth2, nnWidth3;
        private NumericUpDown nnLearningRate, nnWeightDecay, nnPatience, nnSeed;
        private NumericUpDown nnFilterTimeMin, nnFilterTimeMax, nnFilterSigma;
        private ComboBox nnValStrategy;
        private Button nnAdvancedToggle;
        private Button nnTrainButton;
        private Panel nnAdvancedPanel;
        private Label nnTrainingState;
        private Label nnTrainSummary;
        private TextBox nnTrainOutput;
        private MethodInvoker nnTrainLayout;
        /// <summary>
        /// Same shape as nnCollectConsts: ordered name/value pairs that allow duplicates.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> nnExtraConsts = new List<KeyValuePair<string, double>>();
        private ComboBox nnModelBox;
        private Button nnRefreshModels;
        private Label nnModelInfo;
        private Panel nnInputPanel;
        private Label nnInputCaption;
        private Label nnDtCaption;
        private Label nnPointHint, nnTraceHint;
        /// <summary>
        /// Starts as an empty array rather than null, so its Length is 0 before any input boxes
        /// exist.
        /// </summary>
        private TextBox[] nnInputBoxes = new TextBox[0];
        /// <summary>
        /// Null until assigned, unlike nnInputBoxes.
        /// </summary>
        private int[] nnInputColIdx;
        private TextBox nnDtQueryBox;
        private TextBox nnPredictionBox;
        private Button nnPredictButton;
        private Button nnTraceButton;
        private NumericUpDown nnTraceStart, nnTraceEnd;
        private Chart nnInferChart;
        /// <summary>
        /// Null while no model is loaded.
        /// </summary>
        private NnModel nnLoadedModel;
        private System.Windows.Forms.ToolTip nnInputTip;
        private Sample latestSample;

        // Session record = a model folder (name + description + dataset + weights). This list holds all sessions found under modelDir.
        private readonly List<NnSessionInfo> nnSessions = new List<NnSessionInfo>();
        /// <summary>
        /// Null until a session is chosen or created.
        /// </summary>
        private NnSessionInfo nnCurrentSession;
        private ListBox nnSessionList;
        private Button nnNewModelButton;
        private Button nnDeleteSessionButton;
        private Button nnInterruptButton;
        private ProgressBar nnProgressBar;
        private bool nnRestoringConfig;

        /// <summary>
        /// EnumWindows calls the callback once per top-level window and stops early if the callback
        /// returns false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);

        /// <summary>
        /// Visits every descendant of the parent, not only direct children, with the same early
        /// stop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowProc callback, IntPtr parameter);

        /// <summary>
        /// Returns the creating thread's id and writes the owning process id to processId, which
        /// can be compared with Process.Id.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

        /// <summary>
        /// capacity counts the terminating null and the return value is the number of characters
        /// copied. For controls in another process it does not fetch their text; WM_GETTEXT does.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr handle, StringBuilder text, int capacity);

        /// <summary>
        /// Writes the window class name into the buffer, up to capacity characters including the
        /// terminating null.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr handle, StringBuilder text, int capacity);

        /// <summary>
        /// Fills the rectangle with the window's bounds in screen coordinates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);

        /// <summary>
        /// True only when the window and all of its parents have the visible style.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr handle);

        /// <summary>
        /// True while the handle still refers to an existing window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr handle);

        /// <summary>
        /// DestroyWindow succeeds only for windows created by the calling thread.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr handle);

        /// <summary>
        /// For a child window, x and y are relative to the parent's client area; repaint asks for
        /// the window to be redrawn.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool repaint);

        /// <summary>
        /// The string is marshalled as a pointer to a Unicode, null-terminated copy, which suits
        /// WM_SETTEXT and the Unicode capture file message.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, string lParam);

        /// <summary>
        /// The StringBuilder is passed as a writable Unicode buffer that WM_GETTEXT fills; its
        /// capacity must be set before the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, StringBuilder lParam);

        /// <summary>
        /// Carries plain numeric wParam and lParam values. Without a CharSet it binds to the ANSI
        /// entry point, which changes nothing for messages whose payload is not text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Reads a boolean system setting into value; flags is 0 for a plain query.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);

        /// <summary>
        /// Passes CaptureParameters by reference, so the driver can fill it on a read and take it
        /// on a write.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref CaptureParameters lParam);

        /// <summary>
        /// Creates the Video for Windows capture window inside parent and returns its handle, or
        /// IntPtr.Zero on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("avicap32.dll", EntryPoint = "capCreateCaptureWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateCaptureWindow(
            string title,
            uint style,
            int x,
            int y,
            int width,
            int height,
            IntPtr parent,
            int id);

        /// <summary>
        /// Fills the name and version buffers for driver slot index and returns false when no
        /// driver is installed there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("avicap32.dll", EntryPoint = "capGetDriverDescriptionW", CharSet = CharSet.Unicode)]
        private static extern bool GetCaptureDriverDescription(
            int index,
            StringBuilder name,
            int nameCapacity,
            StringBuilder version,
            int versionCapacity);

        /// <summary>
        /// Draws the window into the device context given by destination; flags choose what part is
        /// drawn.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr window, IntPtr destination, uint flags);


    }
}
