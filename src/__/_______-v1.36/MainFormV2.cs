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
        private const uint WM_SETTEXT = 12;
        private const uint WM_GETTEXT = 13;
        private const uint WM_GETTEXTLENGTH = 14;
        private const uint BM_CLICK = 245;
        private const uint BM_GETCHECK = 240;
        private const uint BM_SETCHECK = 241;
        private const int BST_UNCHECKED = 0;
        private const int BST_CHECKED = 1;
        private const uint WM_CAP_START = 1024;
        private const uint WM_CAP_DRIVER_CONNECT = 1034;
        private const uint WM_CAP_DRIVER_DISCONNECT = 1035;
        private const uint WM_CAP_FILE_SET_CAPTURE_FILE = 1044;
        private const uint WM_CAP_DLG_VIDEOFORMAT = 1065;
        private const uint WM_CAP_DLG_VIDEOSOURCE = 1066;
        private const uint WM_CAP_SET_PREVIEW = 1074;
        private const uint WM_CAP_SET_PREVIEWRATE = 1076;
        private const uint WM_CAP_SET_SCALE = 1077;
        private const uint WM_CAP_SEQUENCE = 1086;
        private const uint WM_CAP_SET_SEQUENCE_SETUP = 1088;
        private const uint WM_CAP_GET_SEQUENCE_SETUP = 1089;
        private const uint WM_CAP_STOP = 1092;
        private const uint WS_CHILD_VISIBLE = 0x50000000;
        private const string GroundStationVersion = "v1.36";
        private const int ParameterSetIntervalMs = 500;
        private const int MaxMultiTeeFiles = 64;
        private const int MultiTeeTitlePixelHeight = 54;
        private const int MultiTeeHeaderGapPixels = 18;
        private const int MultiTeeSlotGapPixels = 70;
        private const string DefaultNamingTemplate = "P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}";
        private const string LegacyDefaultNamingTemplate = "P-Kp{P_Kp}_Ki{P_Ki}_Kd{P_Kd}_DB{P_DB}__R-Kp{R_Kp}_Ki{R_Ki}_Kd{R_Kd}_DB{R_DB}__Y-Kp{Y_Kp}_Ki{Y_Ki}_Kd{Y_Kd}_DB{Y_DB}__N{n}";
        private const int WaveChannelCount = 31;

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

        private Color bg = Color.FromArgb(3, 7, 18);
        private Color panel = Color.FromArgb(15, 23, 42);
        private Color cyan = Color.FromArgb(6, 182, 212);
        private readonly Panel content;
        private readonly Panel navigation;
        private readonly Panel mainBody;
        private PageTransitionLayer pageTransitionCurtain;
        private PageTransitionLayer pageTransitionSpare;
        private readonly Dictionary<TabControl, TabTransitionState> tabTransitions = new Dictionary<TabControl, TabTransitionState>();
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        private readonly Dictionary<string, Func<Panel>> pageFactories;
        private readonly Queue<string> pageWarmupQueue = new Queue<string>();
        private readonly Queue<TabPage> tabWarmupQueue = new Queue<TabPage>();
        private readonly Dictionary<TabPage, Size> preparedTabSizes = new Dictionary<TabPage, Size>();
        private readonly StartupAnimationSession startupAnimation = new StartupAnimationSession();
        private bool startupRevealed;
        private readonly CheckBox startupAnimationBox;
        private readonly List<Button> navigationButtons = new List<Button>();
        private readonly Dictionary<Control, float> baseFontSizes = new Dictionary<Control, float>();
        private readonly Dictionary<Button, float> buttonDesignFontSizes = new Dictionary<Button, float>();
        private readonly HashSet<Button> fittingButtons = new HashSet<Button>();
        private readonly Dictionary<Button, ButtonFitState> buttonFitStates = new Dictionary<Button, ButtonFitState>();
        private readonly Dictionary<string, bool> bluetoothOutgoingPorts = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> boardParameterOriginalOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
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
        private readonly TelemetryDataHub telemetryHub;
        private string latestTelemetrySource = "外部串口";
        private SerialPort serial;
        private readonly object serialCommandLock = new object();
        private int serialGeneration;
        private volatile bool parameterSendBusy;
        private volatile bool parameterSendCancelRequested;
        private readonly Stopwatch parameterSetClock = Stopwatch.StartNew();
        private long lastParameterSetMs = -ParameterSetIntervalMs;
        private readonly System.Windows.Forms.Timer uiTimer;
        private readonly Label connectionState;
        private readonly Label frameState;
        private readonly Label topLinkStatus;
        private readonly Label topFrameStatus;
        private readonly Label topRecordStatus;
        private readonly Label topDataMode;
        private readonly Label topAlertStatus;
        private readonly Label boardIdentityState;
        private readonly Label simLamp;
        private readonly Label liveRoll;
        private readonly Label livePitch;
        private readonly Label liveYaw;
        private readonly Label liveRate;
        private readonly Label liveAccel;
        private readonly Label liveTorque;
        private readonly DataGridView statusGrid;
        private readonly DataGridView statusDetailGrid;
        private readonly MiniTrendControl[] statusTrends;
        private readonly Label gpsText;
        private readonly Label flightInfo;
        private readonly Label liveFlightMode;
        private readonly Label analysisFlightMode;
        private readonly Label gpsPathText;
        private readonly HorizonControl liveHorizon;
        private readonly RocketModelControl statusModel;
        private readonly RocketModelControl simModel;
        private readonly FlightPathControl path;
        private readonly FlightPathControl guidancePath;
        private readonly Chart waveChart;
        private readonly Chart analysisChart;
        private readonly Chart simChart;
        private readonly Panel waveChartViewport;
        private FlowLayoutPanel waveSettingsPanel;
        private Button waveEdgeToggle;
        private MethodInvoker wavePageLayout;
        private readonly DataGridView metricGrid;
        private readonly ComboBox portBox;
        private readonly ComboBox baudBox;
        private readonly ComboBox protocolBox;
        private readonly ComboBox parserModeBox;
        private readonly ComboBox connectionModeBox;
        private readonly CheckBox alertsEnabledBox;
        private readonly CheckBox alertSoundEnabledBox;
        private readonly Button connectButton;
        private readonly Button liveWaveButton;
        private readonly Button teeRecordButton;
        private readonly Button waveReadButton;
        private readonly Button waveMultiImportButton;
        private readonly Panel waveMultiImportStatus;
        private readonly ProgressBar waveMultiImportProgress;
        private readonly Label waveMultiImportState;
        private readonly Panel cameraPreviewHost;
        private readonly ComboBox cameraDeviceBox;
        private readonly Button cameraConnectButton;
        private readonly Button cameraRecordButton;
        private readonly CheckBox cameraWaveSync;
        private readonly CheckBox cameraLegacyMode;
        private readonly Label cameraState;
        private readonly Label cameraFileState;
        private readonly List<int> cameraDriverIndices = new List<int>();
        private readonly Stopwatch cameraRecordingClock = new Stopwatch();
        private IntPtr cameraCaptureWindow = IntPtr.Zero;
        private DirectShowCameraSession cameraDirectShowSession;
        private int cameraSelectedDeviceIndex = -1;
        private bool cameraListUsesDirectShow;
        private bool cameraDisconnecting;
        private bool cameraRecording;
        private bool cameraRecordingStartedWithWave;
        private string cameraRecordingFile;
        private readonly Label serialDetail;
        private readonly TextBox communicationSoftwarePath;
        private Button autoStartCommunicationSoftware;
        private readonly Label communicationSoftwareState;
        private readonly Label commandState;
        private readonly Label externalIoState;
        private readonly TextBox communicationLog;
        private readonly TextBox communicationLogSearch;
        private readonly TextBox customBoardText;
        private readonly Label customBoardTextState;
        private bool customBoardTextSending;
        private readonly ParameterRangeSelectionGrid boardParameterGrid;
        private TextBox parameterValueEditor;
        private string parameterValueEditorValidText;
        private bool restoringParameterEditor;
        private DataGridViewRow parameterEnterDestination;
        private long lastParameterEnterMs;
        private Process communicationSoftware;
        private IntPtr hcPcWindow = IntPtr.Zero;
        private IntPtr hcPcSendTextBox = IntPtr.Zero;
        private IntPtr hcPcReceiveTextBox = IntPtr.Zero;
        private IntPtr hcPcSendButton = IntPtr.Zero;
        private IntPtr hcPcStateLabel = IntPtr.Zero;
        private IntPtr hcPcConnectionButton = IntPtr.Zero;
        private IntPtr hcPcHexCheckBox = IntPtr.Zero;
        private IntPtr hcPcNewLineCheckBox = IntPtr.Zero;
        private string hcPcLastReceiveText = string.Empty;
        private string hcPcLastConnectionText = string.Empty;
        private long lastHcPcPollMs;
        private bool hcPcAdapterActive;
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
        private double alertLinkLossMs = 5000;
        private double alertFrameWindowMs = 5000;
        private double alertMinimumFrameRateHz = 10;
        private double alertAngleMaximum = 35;
        private double alertRateMaximum = 180;
        private double alertAccelerationMaximum = 30;
        private double alertPwmMinimum = 1000;
        private double alertPwmMaximum = 2000;
        private double alertMagMinimum = 20;
        private double alertMagMaximum = 90;
        private double alertRepeatSuppressMs = 12000;
        private double alertNormalWindowMs = 3000;
        private readonly HashSet<string> bottomParameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool savedCommunicationAutoStart;
        private readonly StringBuilder communicationLineBuffer = new StringBuilder();
        private bool boardCommandChannelReady;
        private bool externalProtocolReady;
        private bool calibrationRunning;
        private int externalRxLines;
        private int externalTxLines;
        private readonly ComboBox modelBox;
        private readonly ComboBox modelView;
        private readonly ComboBox waveQuantity;
        private readonly ComboBox waveMode;
        private readonly ComboBox simQuantity;
        private readonly ComboBox analysisQuantity;
        private readonly ComboBox themeBox;
        private Button themeToggleButton;
        private readonly CheckedListBox waveCompareQuantities;
        private readonly CheckedListBox waveCompareCurves;
        private readonly Label waveSingleQuantityCaption;
        private readonly Label waveVisibilityCaption;
        private readonly Label waveTimeSpanCaption;
        private readonly Label waveManualYCaption;
        private readonly Label waveCompareQuantityCaption;
        private readonly Label waveCompareCurveCaption;
        private readonly Label waveCompareXTickCaption;
        private readonly Label waveCompareYTickCaption;
        private readonly Label waveLineWidthCaption;
        private Control[] waveSettingsCanonicalOrder;
        private readonly ListBox waveMultiFiles;
        private readonly ComboBox waveMultiAllQuantity;
        private readonly ComboBox waveMultiQuantity;
        private readonly CheckedListBox waveMultiVisibility;
        private readonly FlowLayoutPanel waveMultiActions;
        private readonly Label waveMultiFilesCaption;
        private readonly Label waveMultiAllQuantityCaption;
        private readonly Label waveMultiQuantityCaption;
        private readonly Label waveMultiVisibilityCaption;
        private readonly Label waveMultiAutoScaleHint;
        private readonly Label waveMultiDeleteHint;
        private readonly ComboBox simDisplayMode;
        private readonly ComboBox simulationType;
        private readonly ComboBox calculationProgram;
        private readonly Label customScriptLabel;
        private readonly Label modelPathLabel;
        private string customScriptPath = string.Empty;
        private string pythonPath = string.Empty;
        private string matlabPath = string.Empty;
        private readonly NumericUpDown duration;
        private readonly NumericUpDown r0;
        private readonly NumericUpDown p0;
        private readonly NumericUpDown y0;
        private readonly NumericUpDown[] desiredAngle;
        private readonly NumericUpDown[] targetPosition;
        private readonly NumericUpDown[] positionKp;
        private readonly NumericUpDown[] positionKi;
        private readonly NumericUpDown[] positionKd;
        private readonly NumericUpDown[] velocityKp;
        private readonly NumericUpDown[] velocityKi;
        private readonly NumericUpDown[] velocityKd;
        private readonly NumericUpDown simulationRate;
        private readonly NumericUpDown modelFaceLimit;
        private readonly List<PerturbationEvent> perturbations = new List<PerturbationEvent>();
        private readonly Label perturbationSummary;
        private readonly NumericUpDown[] kp;
        private readonly NumericUpDown[] ki;
        private readonly NumericUpDown[] kd;
        private readonly NumericUpDown[] deadband;
        private readonly NumericUpDown[] currentKp;
        private readonly NumericUpDown[] currentKi;
        private readonly NumericUpDown[] currentKd;
        private readonly NumericUpDown[] currentDb;
        private readonly NumericUpDown xSpan;
        private readonly NumericUpDown manualY;
        private readonly NumericUpDown waveLineWidth;
        private readonly NumericUpDown waveCompareXTick;
        private readonly NumericUpDown waveCompareYTick;
        private readonly NumericUpDown waveSingleXTick;
        private readonly NumericUpDown waveSingleYTick;
        private readonly Label waveSingleXTickCaption;
        private readonly Label waveSingleYTickCaption;
        private readonly CheckBox autoY;
        private readonly CheckedListBox waveVisibility;
        private readonly CheckedListBox simVisibility;
        private readonly CheckedListBox analysisVisibility;
        private readonly TrackBar waveScroll;
        private readonly Panel waveScrollPanel;
        private readonly TrackBar simProgress;
        private readonly NumericUpDown csvFrequency;
        private readonly TextBox namingTemplate;
        private readonly TextBox namingParameters;
        private readonly Label namingPreview;
        private readonly Button csvRecordButton;
        private readonly ToolTip shortcutToolTip;
        private readonly TextBox[] userDataNames;
        private readonly System.Windows.Forms.Timer userNameRefreshTimer;
        private bool userNamesDirty;
        private bool applyingRecordedNames;
        private int userNameRefreshCount;
        private readonly CheckBox[] userDataEnabled;
        private readonly System.Windows.Forms.Timer simulationTimer;
        private readonly System.Windows.Forms.Timer resizeTimer;
        private readonly System.Windows.Forms.Timer serialReconnectTimer;
        private int responsiveLayoutTier;
        private readonly System.Windows.Forms.Timer buttonMotionTimer;
        private readonly System.Windows.Forms.Timer toastMotionTimer;
        private readonly System.Windows.Forms.Timer pageWarmupTimer;
        private readonly Stopwatch simulationPlaybackClock = new Stopwatch();
        private readonly Stopwatch uiRefreshClock = new Stopwatch();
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
        private Action simulationToggleSettings;
        private Action simulationToggleModel;
        private Action simulationToggleChart;
        private readonly Panel smoothToast;
        private readonly Label smoothToastText;
        private readonly bool smoothUi = true;
        private bool smoothUiReady;
        private bool startupPreparing;
        private bool startupFirstFrameReady;
        private Rectangle startupPreparedBounds = Rectangle.Empty;
        private int simulationIndex;
        private double simulationPlaybackBaseTime;
        private double liveWaveStartTime;
        private long lastFrameStatusUpdateMs = -1000;
        private long lastWaveScaleUpdateMs = -1000;
        private long lastWaveRenderRebuildMs = -1000;
        private long lastSampleArrivalMs = -1;
        private long lastAlertEvaluationMs = -1000;
        private long lastFrameRateCheckMs;
        private int lastFrameRateCount;
        private readonly Dictionary<string, long> lastAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> activeAlertTimes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private string boardProtocolVersion = string.Empty;
        private string boardId = string.Empty;
        private string boardCapabilities = string.Empty;
        private string boardSerialNumber = string.Empty;
        private readonly object eventLogLock = new object();
        private SerialSignalMonitor serialSignal;
        private SerialPort serialSignalPort;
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
        private int connectionAttemptId;
        private int portRefreshId;
        private string pendingReconnectPort;
        private int pendingReconnectBaud;
        private long lastAutoReconnectAttemptMs;
        private bool receivedTelemetrySinceManualConnect;
        private bool wavePanning;
        private bool waveChartLayoutApplying;
        private bool updatingMultiTeeControls;
        private bool waveShowingAllData;
        private bool waveShowAllApplying;
        private Point wavePanStart;
        private ChartArea wavePanArea;
        private double wavePanViewX;
        private double wavePanViewY;
        private decimal waveSpanBeforeShowAll;
        private Button waveShowAllButton;
        private readonly object csvLock = new object();
        private double csvHz;
        private double csvStartTime;
        private double lastCsvSampleT;
        private double waveMarkerTime;
        private double waveMarkerValue;
        private string waveMarkerAreaName = string.Empty;
        private string waveMarkerReadout;
        private Point waveMarkerLocation;
        private string datasetFolder;
        private string activeModelPath;
        private string currentPageName;
        private string dataDir;
        private string simulationDir;
        private string modelLibraryDir;
        private string eventLogPath;
        private string storageRootPath;
        private string storageLocationError;
        private readonly string namingConfigPath;
        private TextBox storageLocationDisplay;
        private Label storageLocationNote;
        private bool pwmAxisClamping;

        // LOD: precomputed min/max envelope levels (level L covers 2^L samples per bucket per field).
        // Lets the chart show a full-range curve without down-sampling spikes away.
        private readonly List<List<WaveEnvelope>> waveEnvelopeLevels = new List<List<WaveEnvelope>>();
        private int waveEnvelopeIndexed;
        private Sample waveEnvelopeFirstSample;

        // Per-quantity manual colour / line-style overrides for the wave (and simulation) charts.
        private readonly Dictionary<string, WaveAppearance> waveAppearances =
            new Dictionary<string, WaveAppearance>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WaveAppearance> waveDefaults =
            new Dictionary<string, WaveAppearance>(StringComparer.OrdinalIgnoreCase);
        private string cursorSchemePath;
        private bool waveAppearancePreviewForTest;

        // NN page state
        private readonly object nnLock = new object();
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
        private readonly List<KeyValuePair<string, double>> nnCollectConsts = new List<KeyValuePair<string, double>>();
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
        private readonly List<KeyValuePair<string, double>> nnExtraConsts = new List<KeyValuePair<string, double>>();
        private ComboBox nnModelBox;
        private Button nnRefreshModels;
        private Label nnModelInfo;
        private Panel nnInputPanel;
        private Label nnInputCaption;
        private Label nnDtCaption;
        private Label nnPointHint, nnTraceHint;
        private TextBox[] nnInputBoxes;
        private int[] nnInputColIdx;
        private TextBox nnDtQueryBox;
        private TextBox nnPredictionBox;
        private Button nnPredictButton;
        private Button nnTraceButton;
        private NumericUpDown nnTraceStart, nnTraceEnd;
        private Chart nnInferChart;
        private NnModel nnLoadedModel;
        private System.Windows.Forms.ToolTip nnInputTip;
        private Sample latestSample;

        // Session record = a model folder (name + description + dataset + weights). This list holds all sessions found under modelDir.
        private readonly List<NnSessionInfo> nnSessions = new List<NnSessionInfo>();
        private NnSessionInfo nnCurrentSession;
        private ListBox nnSessionList;
        private Button nnNewModelButton;
        private Button nnDeleteSessionButton;
        private Button nnInterruptButton;
        private ProgressBar nnProgressBar;
        private bool nnRestoringConfig;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowProc callback, IntPtr parameter);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr handle, StringBuilder text, int capacity);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr handle, StringBuilder text, int capacity);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool repaint);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, string lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, StringBuilder lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref CaptureParameters lParam);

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

        [System.Runtime.InteropServices.DllImport("avicap32.dll", EntryPoint = "capGetDriverDescriptionW", CharSet = CharSet.Unicode)]
        private static extern bool GetCaptureDriverDescription(
            int index,
            StringBuilder name,
            int nameCapacity,
            StringBuilder version,
            int versionCapacity);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr window, IntPtr destination, uint flags);


    }
}
