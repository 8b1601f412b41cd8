/*
 * Loads, checks and applies alert-threshold templates, raises telemetry alerts from those
 * thresholds, and keeps the serial connection and its status display up to date.
 * TryApplyAlertTemplate either rejects a template outright or replaces all twelve alert fields at
 * once. EvaluateTelemetryAlerts reads those fields on each call and does its work at most once
 * every 250 ms. A new serial port takes over in ActivateSerialCandidate under serialCommandLock,
 * and a candidate from an attempt that was superseded is disposed. Small helpers read KEY=value
 * config lines and turn NumericUpDown values into comma-separated invariant-culture text and back.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Lines are trimmed, and blank lines and lines starting with # are dropped. The first
    /// remaining line must be the header; it is matched case-insensitively. Every later line must
    /// be KEY=number. A key that is missing keeps the current field value, and if a key repeats,
    /// the last one wins. No field is assigned until every check has passed, so a rejected template
    /// changes nothing.
    /// </summary>
    bool TryApplyAlertTemplate(IEnumerable<string> source, out string error) {
        error = "";
        string[] lines = source == null ? new string[0] : source.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
        if (lines.Length == 0 || !string.Equals(lines[0], "WRGS-ALERT-TEMPLATE 1", StringComparison.OrdinalIgnoreCase)) {
            error = "文件首行必须是 WRGS-ALERT-TEMPLATE 1。";
            return false;
        }
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1)) {
            int split = line.IndexOf('=');
            double parsed;
            // split <= 0 rejects a line with no '=' and a line whose key is empty. Numbers use the
            // invariant culture, so "1.5" parses and "1,5" does not. NaN and infinity are
            // rejected.
            if (split <= 0 || !double.TryParse(line.Substring(split + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) {
                error = "无法解析模板行：" + line;
                return false;
            }
            values[line.Substring(0, split).Trim()] = parsed;
        }
        Func<string, double, double> valueOf = (key, fallback) => values.ContainsKey(key) ? values[key] : fallback;
        double linkLoss = valueOf("LINK_LOSS_MS", alertLinkLossMs);
        double frameWindow = valueOf("FRAME_WINDOW_MS", alertFrameWindowMs);
        double minimumRate = valueOf("MIN_FRAME_RATE_HZ", alertMinimumFrameRateHz);
        double angleMaximum = valueOf("ANGLE_MAX_DEG", alertAngleMaximum);
        double rateMaximum = valueOf("RATE_MAX_DPS", alertRateMaximum);
        double accelerationMaximum = valueOf("ACCEL_MAX", alertAccelerationMaximum);
        double pwmMinimum = valueOf("PWM_MIN_US", alertPwmMinimum);
        double pwmMaximum = valueOf("PWM_MAX_US", alertPwmMaximum);
        double magMinimum = valueOf("MAG_MIN_LSB", alertMagMinimum);
        double magMaximum = valueOf("MAG_MAX_LSB", alertMagMaximum);
        double repeatSuppress = valueOf("REPEAT_SUPPRESS_MS", alertRepeatSuppressMs);
        double normalWindow = valueOf("NORMAL_WINDOW_MS", alertNormalWindowMs);
        // LINK_LOSS_MS must be at least 100 and FRAME_WINDOW_MS at least 250. REPEAT_SUPPRESS_MS
        // and NORMAL_WINDOW_MS may be 0. Each maximum must be strictly above its minimum, so
        // PWM_MIN_US=1000 with PWM_MAX_US=1000 is rejected.
        if (linkLoss < 100 || frameWindow < 250 || minimumRate <= 0 || angleMaximum <= 0 || rateMaximum <= 0 || accelerationMaximum <= 0 || pwmMinimum < 0 || pwmMaximum <= pwmMinimum || magMinimum < 0 || magMaximum <= magMinimum || repeatSuppress < 0 || normalWindow < 0) {
            error = "模板范围无效：所有上限和时间必须为正，且 PWM_MAX_US、MAG_MAX_LSB 必须大于对应下限。";
            return false;
        }
        alertLinkLossMs = linkLoss; alertFrameWindowMs = frameWindow; alertMinimumFrameRateHz = minimumRate;
        alertAngleMaximum = angleMaximum; alertRateMaximum = rateMaximum; alertAccelerationMaximum = accelerationMaximum;
        alertPwmMinimum = pwmMinimum; alertPwmMaximum = pwmMaximum; alertMagMinimum = magMinimum; alertMagMaximum = magMaximum;
        alertRepeatSuppressMs = repeatSuppress; alertNormalWindowMs = normalWindow;
        // savedAlertTemplate gets the text CurrentAlertTemplateText builds from the newly assigned
        // fields, not the raw lines of the file.
        savedAlertTemplate = CurrentAlertTemplateText();
        // Clearing these makes the next EvaluateTelemetryAlerts call open a new frame-rate window
        // under the new FRAME_WINDOW_MS. Without it, the first rate would be measured across a
        // window begun under the old settings.
        lastAlertTimes.Clear();
        lastFrameRateCheckMs = -1;
        return true;
    }
    void ImportAlertTemplate(object sender, EventArgs e) {
        var open = new OpenFileDialog { Filter = "地面站告警模板|*.wralert|文本文件|*.txt", Title = "导入告警阈值模板" };
        if (open.ShowDialog() != DialogResult.OK) return;
        string message;
        try {
            // The file is read as UTF-8, and any read error ends in the catch below. Settings are
            // saved only after the template is applied.
            if (!TryApplyAlertTemplate(File.ReadAllLines(open.FileName, Encoding.UTF8), out message)) {
                ShowLargeMessage("导入告警模板", message);
                return;
            }
            SaveNamingSettings();
            ShowSuccessNotice("告警模板已导入。新阈值只影响告警判断，不影响串口接收与正常回传。 ");
        } catch (Exception ex) { ShowLargeMessage("导入告警模板", ex.Message); }
    }
    void ExportAlertTemplate(object sender, EventArgs e) {
        var save = new SaveFileDialog { Filter = "地面站告警模板|*.wralert", FileName = "告警模板_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wralert" };
        if (save.ShowDialog() != DialogResult.OK) return;
        // The export is written as UTF-8 without a byte-order mark, followed by a trailing
        // newline.
        File.WriteAllText(save.FileName, CurrentAlertTemplateText() + Environment.NewLine, new UTF8Encoding(false));
        ShowSuccessNotice("已导出带逐项注释的告警模板。它是 UTF-8 文本，无需编译；编辑后从程序设置重新导入即可。 ");
    }
    void ExportAnalysisFormulaGuide(object sender, EventArgs e) {
        var save = new SaveFileDialog { Filter = "Markdown 文档|*.md", FileName = "数据分析公式与编译说明.md" };
        if (save.ShowDialog() != DialogResult.OK) return;
        string guide = "# 数据分析公式与编译说明\r\n\r\n"
            + "## 当前计算来源\r\n\r\n"
            + "角度误差：自稳模式使用 0-实际角；制导模式使用期望角-实际角。角速度和加速度直接使用回传数据。最大执行机构量与饱和时长只使用四路 PWM 回传，不再使用软件内部 Servo/Control 值。\r\n\r\n"
            + "RMSE = sqrt(sum(e²)/N)；IAE = sum(|e|·Δt)；ISE = sum(e²·Δt)；幅值 = max(|x|)；稳态值 = 末尾 10% 有效数据平均值。PWM 偏差 = max(|PWM回传-PWM中心|)，中心值来自在线调参表；PWM 饱和时长按告警模板的 PWM_MIN_US/PWM_MAX_US 累计。\r\n\r\n"
            + "## 所有者编译渠道\r\n\r\n"
            + "计算公式属于桌面端可信代码，不接收外部任意代码，避免公开版 EXE 执行未审查脚本。所有者在源码 `代码/GroundStationV2.cs` 的 `FillMetrics`、`CalculateGuidedMetric` 和 `ApplyPwmFeedbackMetric` 中修改公式，然后在项目根目录运行：\r\n\r\n"
            + "```powershell\r\n.\\代码\\build.ps1 -OutputPath .\\水上火箭地面站-v1.33.exe\r\n.\\代码\\test-v132.ps1 -ExePath .\\水上火箭地面站-v1.33.exe -ReportPath .\\v1.33自动测试报告.txt\r\n```\r\n\r\n"
            + "公开网站发布包不包含 C# 源码和编译入口，因此普通下载用户不能替换公式或重新编译；只有持有本地源码的维护者可以修改。\r\n";
        File.WriteAllText(save.FileName, guide, new UTF8Encoding(false));
        ShowSuccessNotice("数据分析公式与所有者编译说明已导出。 ");
    }
    /// <summary>
    /// now is in milliseconds on the same clock as lastSampleArrivalMs. While alerts are disabled,
    /// the header shows them as off and no check runs.
    /// </summary>
    void EvaluateTelemetryAlerts(long now) {
        if (!alertsEnabledBox.Checked) { topAlertStatus.Text = "告警\r\n关闭"; topAlertStatus.ForeColor = Color.Silver; return; }
        if (now - lastAlertEvaluationMs < 250) return;
        lastAlertEvaluationMs = now;
        // A link loss is raised only while the port is open and at least one sample has arrived,
        // because lastSampleArrivalMs stays -1 until then.
        if (serial.IsOpen && lastSampleArrivalMs >= 0 && now - lastSampleArrivalMs > alertLinkLossMs) {
            RaiseAlert("LINK_LOSS", "故障", "遥测失联超过 " + (alertLinkLossMs / 1000d).ToString("0.###") + " 秒", now);
            // Recovery needs a longer silence than the alert itself: Math.Max(3000, LINK_LOSS_MS +
            // 1000). With 1500 the limit is 3000 ms; with 2500 it is 3500 ms. It also needs
            // telemetry since the manual connect and no reconnect already scheduled.
            if (receivedTelemetrySinceManualConnect && !reconnectScheduled && now - lastSampleArrivalMs > Math.Max(3000d, alertLinkLossMs + 1000d)) ScheduleSerialRecovery(serial, "板端断电或遥测长时间中断");
        }
        // The first call after a reset only records the baseline, so the rate is measured only
        // over full windows.
        if (lastFrameRateCheckMs < 0) { lastFrameRateCheckMs = now; lastFrameRateCount = parser.ValidFrames; }
        else if (now - lastFrameRateCheckMs >= alertFrameWindowMs) {
            // For example, 30 new valid frames over 1500 ms gives 20 Hz. Math.Max(1, …) prevents a
            // division by zero.
            double rate = (parser.ValidFrames - lastFrameRateCount) * 1000d / Math.Max(1, now - lastFrameRateCheckMs);
            // A rate of 0 is skipped, so a link with no frames at all is left to the link-loss
            // check.
            if (serial.IsOpen && rate > 0 && rate < alertMinimumFrameRateHz) RaiseAlert("LOW_FRAME_RATE", "警告", "有效帧率偏低 " + rate.ToString("0.0") + " Hz", now);
            lastFrameRateCheckMs = now; lastFrameRateCount = parser.ValidFrames;
        }
        // Reading latestSample into a local once means every check below uses the same sample,
        // even if latestSample is replaced meanwhile.
        var sample = latestSample; if (sample == null) return;
        if (sample.Angle.Any(v => Math.Abs(v) > alertAngleMaximum) || sample.Rate.Any(v => Math.Abs(v) > alertRateMaximum) || sample.Acceleration.Any(v => Math.Abs(v) > alertAccelerationMaximum)) RaiseAlert("SENSOR_RANGE", "故障", "传感器数值超出模板范围", now);
        // A value within 2 of either limit counts. With PWM_MIN_US=1000, a reading of 1002
        // triggers the alert.
        if (ProtocolProfile.IncludePwmMag && sample.Pwm.Any(v => v <= alertPwmMinimum + 2 || v >= alertPwmMaximum - 2)) RaiseAlert("PWM_SATURATION", "警告", "PWM 接近模板限幅", now);
        // The magnitude is the Euclidean norm of the magnetometer vector. An all-zero vector gives
        // 0 and is skipped.
        if (ProtocolProfile.IncludePwmMag) { double magMagnitude = Math.Sqrt(sample.Mag.Sum(v => v * v)); if (magMagnitude > 0 && (magMagnitude < alertMagMinimum || magMagnitude > alertMagMaximum)) RaiseAlert("MAG_RANGE", "警告", "磁场强度异常 " + magMagnitude.ToString("0") + " LSB", now); }
        // Alerts older than NORMAL_WINDOW_MS are removed. ToArray takes the keys first so the
        // dictionary isn't changed while it is being enumerated.
        foreach (string key in activeAlertTimes.Where(pair => now - pair.Value > alertNormalWindowMs).Select(pair => pair.Key).ToArray()) activeAlertTimes.Remove(key);
        // Normal is shown only when no alert is still active and a sample arrived within the
        // window; otherwise the header text is left as it is.
        if (activeAlertTimes.Count == 0 && now - lastSampleArrivalMs < alertNormalWindowMs) { topAlertStatus.Text = "告警\r\n正常"; topAlertStatus.ForeColor = Color.FromArgb(98, 177, 126); }
    }
    /// <summary>
    /// The button role and header text come from keywords in status, tested in order. The opened
    /// test runs first, so "● 串口已打开… · 等待 ANO" becomes positive: it contains 已打开 and not "无 ANO".
    /// </summary>
    void SetConnectionUi(string status, Color color, string detail, string buttonText, Color buttonColor) {
        connectionState.Text = status; connectionState.ForeColor = color; serialDetail.Text = detail; serialDetail.ForeColor = color;
        connectButton.Text = buttonText;
        bool opened = status.IndexOf("已连接", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("已打开", StringComparison.OrdinalIgnoreCase) >= 0;
        string buttonRole = opened && status.IndexOf("无 ANO", StringComparison.OrdinalIgnoreCase) < 0 ? "positive"
            : status.IndexOf("连接中", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("正在", StringComparison.OrdinalIgnoreCase) >= 0 ? "busy"
            : status.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("暂未", StringComparison.OrdinalIgnoreCase) >= 0 ? "danger"
            : status.IndexOf("无 ANO", StringComparison.OrdinalIgnoreCase) >= 0 ? "warning" : "normal";
        SetButtonState(connectButton, buttonRole);
        bool userDisconnected = status.IndexOf("已断开连接", StringComparison.OrdinalIgnoreCase) >= 0;
        // Once opened, the header names the serial port; otherwise it uses the generic label.
        string readyObject = opened && !string.IsNullOrWhiteSpace(serial.PortName) ? serial.PortName : "飞控";
        topLinkStatus.Text = opened ? "连接对象\r\n" + readyObject + " 就绪"
            : status.IndexOf("连接中", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("正在切换", StringComparison.OrdinalIgnoreCase) >= 0 ? "连接对象\r\n连接中"
            : userDisconnected ? "连接对象\r\n已断开" : "连接对象\r\n未连接";
        topLinkStatus.ForeColor = color;
    }
    void UpdatePersistentHeader() {
        // Both recordings running takes priority over either one alone.
        string recordStatus = csvRecording && cameraRecording ? "CSV + 录像" : csvRecording ? "CSV 记录中" : cameraRecording ? "录像中" : "空闲";
        topRecordStatus.Text = "记录状态\r\n" + recordStatus;
        topRecordStatus.ForeColor = csvRecording || cameraRecording ? ThemePalette.WarnDark : Color.Silver;
        topDataMode.Text = "数据模式\r\n" + (viewingHistoricalData ? "历史" : "实时");
        topDataMode.ForeColor = viewingHistoricalData ? ThemePalette.WarnDark : ThemePalette.SuccessDark;
    }
    void QuickScanComPorts(object sender, EventArgs e) {
        int summaryBaud;
        // The baud rate is checked first, and scanning is refused while any connect, reconnect or
        // parameter send is in progress.
        if (!int.TryParse(baudBox.Text.Trim(), out summaryBaud) || summaryBaud <= 0) { ShowLargeMessage("快速扫描", "请先填写有效波特率。"); return; }
        if (connectionAttempting || reconnectScheduled || parameterSendBusy) { ShowLargeMessage("快速扫描", "正在连接、重连或发送参数，请完成后再扫描。"); return; }
        try {
            bool willResume = serial.IsOpen;
            // willResume records whether a port was open before the scan. Its name is passed to
            // OrderPorts and the flag to the scan dialog.
            string[] ports = QuickComProbe.OrderPorts(SerialPort.GetPortNames(), portBox.Text.Trim(), savedPort, willResume ? serial.PortName : null);
            if (ports.Length == 0) { ShowLargeMessage("快速扫描", "没有可检测的端口；当前已连接端口会跳过。请检查设备并刷新端口。"); return; }
            using (var dialog = new QuickComScanForm(ports, summaryBaud, willResume)) {
                ApplyThemeToControl(dialog, lightThemeActive);
                dialog.SetTheme(lightThemeActive);
                if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPort)) return;
                portBox.Text = dialog.SelectedPort;
                // It connects automatically only when no port was open before and nothing started
                // connecting while the dialog was up. Otherwise only the port box is filled in.
                if (!willResume && !serial.IsOpen && !connectionAttempting && !reconnectScheduled) ConnectSerialAsync(connectButton);

            }
        } catch (Exception ex) { ShowLargeMessage("快速扫描", "无法完成扫描：" + ex.Message); }
    }
    string FriendlySerialError(Exception error, string port) {
        // Failures that come through a Task arrive wrapped in an AggregateException. The base
        // exception is unwrapped so the type checks below see the real error.
        Exception unwrapped = error is AggregateException ? ((AggregateException)error).GetBaseException() : error;
        if (unwrapped is UnauthorizedAccessException) return port + " 无法访问，可能被其他程序占用或权限不足；可点击“查询占用程序”检查。";
        if (unwrapped is IOException) return port + " 无法建立蓝牙串口链路：" + unwrapped.Message;
        if (unwrapped is ArgumentException || unwrapped is FormatException || unwrapped is OverflowException) return "端口号或波特率无效";
        return port + " 打开失败：" + unwrapped.Message;
    }
    /// <summary>
    /// Handlers are detached first so a closing port stops feeding SerialData. The port is closed
    /// under serialCommandLock so the close doesn't overlap other code that holds that lock. Close
    /// and Dispose errors are swallowed.
    /// </summary>
    void DisposeSerialCandidate(SerialPort candidate) {
        if (candidate == null) return;
        candidate.DataReceived -= SerialData;
        candidate.ErrorReceived -= SerialError;
        lock (serialCommandLock) { try { if (candidate.IsOpen) candidate.Close(); } catch { } }
        try { candidate.Dispose(); } catch { }
    }
    /// <summary>
    /// An unopened port with both handlers attached, so code that reads serial.IsOpen or PortName
    /// has an object to work with before any connection.
    /// </summary>
    SerialPort CreateSerialPlaceholder() {
        var placeholder = new SerialPort();
        placeholder.DataReceived += SerialData;
        placeholder.ErrorReceived += SerialError;
        return placeholder;
    }
    /// <summary>
    /// attempt must still equal connectionAttemptId. A candidate from a superseded attempt, or one
    /// finishing while the form closes, is disposed instead of taking over.
    /// </summary>
    void ActivateSerialCandidate(SerialPort candidate, string portName, int attempt) {
        if (formClosing || attempt != connectionAttemptId) { DisposeSerialCandidate(candidate); return; }
        lock (serialCommandLock) {
            try { serial.DataReceived -= SerialData; serial.ErrorReceived -= SerialError; serial.Dispose(); } catch { }
            serial = candidate;
            serialGeneration++;
        }
        // Mono 从不触发 DataReceived：在 Mono 下轮询已打开的串口，交给同一个 SerialData 处理。
        if (Type.GetType("Mono.Runtime") != null) _ = Task.Run(async () => { while (candidate.IsOpen) { SerialData(candidate, null); await Task.Delay(10); } });
        // 打开只证明操作系统端口可用；CRC 帧解析要晚一些，因此先显示“串口已打开”。
        SetConnectionUi("● 串口已打开\n" + portName + " · 等待 ANO", Color.FromArgb(0, 150, 190), "状态：COM 已成功打开，正在等待 ANO 帧", "断开 " + portName, Color.FromArgb(0, 126, 160));
        // A one-shot 400 ms WinForms timer, so Tick runs on the UI thread. If the candidate is
        // still current and open but no new valid frame has arrived, the signal status is
        // refreshed.
        int before = parser.ValidFrames;
        var verify = new System.Windows.Forms.Timer { Interval = 400 };
        verify.Tick += delegate {
            verify.Stop(); verify.Dispose();
            if (serial == candidate && serial.IsOpen && parser.ValidFrames == before)
                UpdateSerialSignalStatus(uiRefreshClock.ElapsedMilliseconds, parser.ValidFrames, parser.BadFrames);
        };
        verify.Start();
    }
    /// <summary>
    /// Reads Bluetooth enumeration entries from the registry. Categories containing
    /// LOCALMFG&amp;0002 map their PortName to true (outgoing), and those containing
    /// LOCALMFG&amp;0000 map to false. Any exception returns whatever has been collected so far,
    /// and if a port name repeats, the last one wins.
    /// </summary>
    Dictionary<string, bool> DetectBluetoothPortDirections() {
        var directions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM")) {
                if (root == null) return directions;
                foreach (string category in root.GetSubKeyNames()) {
                    bool outgoing = category.IndexOf("LOCALMFG&0002", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool incoming = category.IndexOf("LOCALMFG&0000", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!outgoing && !incoming) continue;
                    using (RegistryKey device = root.OpenSubKey(category)) {
                        if (device == null) continue;
                        foreach (string instanceId in device.GetSubKeyNames()) {
                            using (RegistryKey parameters = device.OpenSubKey(instanceId + @"\Device Parameters")) {
                                string portName = parameters == null ? null : parameters.GetValue("PortName") as string;
                                if (!string.IsNullOrWhiteSpace(portName)) directions[portName] = outgoing;
                            }
                        }
                    }
                }
            }
        } catch { }
        return directions;
    }
    /// <summary>
    /// This does nothing during a connection attempt. While a port is open and the box names
    /// another port, it offers a switch; otherwise the hint comes from bluetoothOutgoingPorts.
    /// </summary>
    void UpdatePortHint() {
        string port = portBox.Text.Trim();
        if (connectionAttempting) return;
        if (serial.IsOpen) {
            if (port.Length > 0 && !string.Equals(serial.PortName, port, StringComparison.OrdinalIgnoreCase)) {
                serialDetail.Text = "状态：当前连接 " + serial.PortName + "；点击按钮可直接切换到 " + port;
                serialDetail.ForeColor = Color.DeepSkyBlue;
                connectButton.Text = "切换至 " + port;
                SetButtonState(connectButton, "busy");
                return;
            }
            connectButton.Text = "断开 " + serial.PortName;
            SetButtonState(connectButton, "positive");
            return;
        }
        bool outgoing;
        if (bluetoothOutgoingPorts.TryGetValue(port, out outgoing)) {
            serialDetail.Text = outgoing ? "状态：" + port + " 是蓝牙传出端口（推荐连接）" : "状态：" + port + " 是蓝牙传入端口（通常不能主动连接）";
            serialDetail.ForeColor = outgoing ? Color.FromArgb(0, 150, 100) : Color.DarkOrange;
        } else { serialDetail.Text = "状态：" + port + "（普通串口或方向未知）"; serialDetail.ForeColor = Color.Silver; }
    }
    /// <summary>
    /// Invariant culture with up to three decimals: 1.23456 gives "1.235" and 2.000 gives "2".
    /// </summary>
    string V(decimal value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The match includes '=', so the key "A" does not match a line starting "AB=". Returns the
    /// first match, or null when there is none.
    /// </summary>
    string ConfigValue(string[] lines, string key) {
        string prefix = key + "=";
        string line = lines.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return line == null ? null : line.Substring(prefix.Length).Trim();
    }
    string DecodeConfigText(string value, string fallback) {
        // Empty input or invalid Base64 returns the fallback.
        try { return string.IsNullOrEmpty(value) ? fallback : Encoding.UTF8.GetString(Convert.FromBase64String(value)); } catch { return fallback; }
    }
    /// <summary>
    /// Values are matched to controls by position. A part that is missing or can't be parsed leaves
    /// its control unchanged, but the index still advances. For example, "1,x,3" sets the first and
    /// third controls and leaves the second. Parsed values are clamped to each control's range.
    /// </summary>
    void RestoreValues(string[] lines, string key, IEnumerable<NumericUpDown> controls) {
        string value = ConfigValue(lines, key);
        if (string.IsNullOrWhiteSpace(value)) return;
        string[] parts = value.Split(',');
        int i = 0;
        foreach (NumericUpDown control in controls) {
            decimal parsed;
            if (i < parts.Length && decimal.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, parsed));
            i++;
        }
    }
    /// <summary>
    /// The inverse of RestoreValues: values are joined in control order and formatted with V.
    /// </summary>
    string Values(IEnumerable<NumericUpDown> controls) { return string.Join(",", controls.Select(x => V(x.Value)).ToArray()); }
}
}
