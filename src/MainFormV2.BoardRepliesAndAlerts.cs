/*
 * Turns the flight board's text replies into station state, and watches live telemetry for the
 * alert system. Raw serial bytes are gathered into lines, and only lines holding a PARAM or WRGS:
 * marker go on to ProcessCommunicationLine. That method runs on the UI thread and updates the
 * board identity, the parameter grid, the tuning controls, the calibration status and the
 * channel-ready flags. RaiseAlert appends tab-separated entries to the event log under
 * eventLogLock. The alert viewer reads those entries back under the same lock and can jump to the
 * matching waveform time. activeAlertTimes and lastAlertTimes hold the live and the logged state
 * of each alert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        #region Board parameter communication
        /// <summary>
        /// Copies parsed grid values into the matching roll/pitch gain and deadband controls. Name
        /// matching ignores case, and rows whose names match nothing are skipped. Values that do
        /// not parse with the invariant culture are also skipped. UpdateNamingPreview runs once
        /// after the loop, even when no control changed.
        /// </summary>
        void SyncNamingParameters(IEnumerable<DataGridViewRow> rows)
        {
            foreach (DataGridViewRow row in rows)
            {
                string name = Convert.ToString(row.Cells["Parameter"].Value);
                string valueText = Convert.ToString(row.Cells["Value"].Value);
                decimal value;
                if (!decimal.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) continue;
                NumericUpDown target = null;
                if (name.Equals("Kp_att_roll", StringComparison.OrdinalIgnoreCase)) target = currentKp[0];
                else if (name.Equals("Kp_att_pitch", StringComparison.OrdinalIgnoreCase)) target = currentKp[1];
                else if (name.Equals("Kd_att_roll", StringComparison.OrdinalIgnoreCase)) target = currentKd[0];
                else if (name.Equals("Kd_att_pitch", StringComparison.OrdinalIgnoreCase)) target = currentKd[1];
                else if (name.Equals("ATTITUDE_DEADBAND_ROLL_DEG", StringComparison.OrdinalIgnoreCase)) target = currentDb[0];
                else if (name.Equals("ATTITUDE_DEADBAND_PITCH_DEG", StringComparison.OrdinalIgnoreCase)) target = currentDb[1];
                // Clamps the value into the control's range, because setting NumericUpDown.Value
                // outside Minimum..Maximum throws. For example, with Maximum 10 a received 12.5
                // becomes 10.
                if (target != null) target.Value = Math.Max(target.Minimum, Math.Min(target.Maximum, value));
            }
            UpdateNamingPreview();
        }
        void StartZeroBiasCalibration(object sender, EventArgs e)
        {
            // The calibration flag and status only change when the command was actually sent. A
            // failed send leaves the UI untouched.
            if (!SendBoardCommand("ZEROCAL")) return;
            calibrationRunning = true;
            commandState.Text = "零偏校准指令 ZEROCAL 已发送";
            commandState.ForeColor = Color.Orange;
            AppendCommunicationLog("已发送 ZEROCAL。请保持飞行器水平静止，等待飞控回传校准状态。");
        }
        void StartYawCenterCalibration(object sender, EventArgs e)
        {
            // Unlike ZEROCAL, this leaves calibrationRunning as it is. The board's later WRGS
            // replies drive the status from here.
            if (!SendBoardCommand("YAWZERO")) return;
            commandState.Text = "偏航归中指令 YAWZERO 已发送";
            commandState.ForeColor = Color.Orange;
            AppendCommunicationLog("已发送 YAWZERO。请保持机头指向静止，等待飞控回传偏航归中结果。");
        }
        /// <summary>
        /// Receives raw serial bytes, possibly from a non-UI thread, and splits them into lines
        /// under a lock on the shared buffer. Each byte is cast straight to a char, so only the
        /// printable ASCII range 32..126 is kept. Multi-byte text is dropped.
        /// </summary>
        void FeedCommunicationText(byte[] bytes, int count)
        {
            lock (communicationLineBuffer)
            {
                for (int i = 0; i < count; i++)
                {
                    char ch = (char)bytes[i];
                    // Both CR and LF end a line, so a CRLF pair also produces an empty line. That
                    // line holds neither marker and is ignored.
                    if (ch == '\n' || ch == '\r')
                    {
                        string line = communicationLineBuffer.ToString().Trim(' ');
                        communicationLineBuffer.Clear();
                        // Board output may carry a prefix before the protocol text. The line is
                        // cut from the marker onward, and PARAM wins over WRGS: when both appear.
                        int markerIndex = line.IndexOf("WRGS:", StringComparison.OrdinalIgnoreCase);
                        int paramIndex = line.IndexOf("PARAM ", StringComparison.OrdinalIgnoreCase);
                        if (paramIndex >= 0) ProcessCommunicationLine(line.Substring(paramIndex), false);
                        else if (markerIndex >= 0) ProcessCommunicationLine(line.Substring(markerIndex), false);
                    }
                    else if (ch >= 32 && ch <= 126)
                    {
                        communicationLineBuffer.Append(ch);
                    }
                    // Stops the buffer from growing without bound when no line ending arrives.
                    // Past 4096 chars it keeps only the newest 1024. For example, at 4097 it
                    // removes the first 3073.
                    if (communicationLineBuffer.Length > 4096) communicationLineBuffer.Remove(0, communicationLineBuffer.Length - 1024);
                }
            }
        }
        /// <summary>
        /// Classifies one protocol line and updates the UI. The order of checks matters: handshake,
        /// then connection, then parameter assignment, then calibration events. Anything else falls
        /// through to HandleBoardCommandError. externalSource marks lines relayed from separate
        /// communication software rather than read here.
        /// </summary>
        void ProcessCommunicationLine(string line, bool externalSource = false)
        {
            // Calls can come from serial or relay threads, and every branch below touches
            // controls. The call is re-posted to the UI thread with the same arguments.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { ProcessCommunicationLine(line, externalSource); }));
                return;
            }
            line = (line ?? "").Trim();
            if (line.Length == 0) return;

            if (externalSource)
            {
                externalRxLines++;
                // A connection is recognised either from English keywords as whole words or from
                // the listed Chinese phrases in the relay's own output.
                bool connected = Regex.IsMatch(line, @"\b(CONNECTED|SERIAL\s*OPEN|PORT\s*OPEN)\b", RegexOptions.IgnoreCase) ||
                                 line.Contains("连接成功") || line.Contains("已连接") || line.Contains("串口已打开");
                if (connected)
                {
                    externalProtocolReady = true;
                    // 外部通讯软件已经证明板卡可达，参数通道视为就绪。
                    boardCommandChannelReady = true;
                    communicationSoftwareState.Text = "外部通讯软件：已识别电路板连接，参数通道已接管";
                    communicationSoftwareState.ForeColor = Color.LimeGreen;
                }
                UpdateExternalIoState();
            }
            AppendCommunicationLog((externalSource ? "外部接收：" : "接收：") + line);
            // The whole line must match exactly four space-separated fields in order: PROTO,
            // BOARD, CAPS, SERIAL. Extra fields or a different order make the handshake go
            // unrecognised.
            Match hello = Regex.Match(line, @"^WRGS:HELLO\s+PROTO=([^\s]+)\s+BOARD=([^\s]+)\s+CAPS=([^\s]+)\s+SERIAL=([^\s]+)$", RegexOptions.IgnoreCase);
            if (hello.Success)
            {
                // These four values are also written into every event log entry by RaiseAlert.
                boardProtocolVersion = hello.Groups[1].Value;
                boardId = hello.Groups[2].Value;
                boardCapabilities = hello.Groups[3].Value;
                boardSerialNumber = hello.Groups[4].Value;
                boardIdentityState.Text = "身份握手：已启用　协议 " + boardProtocolVersion +
                                          "　板卡 " + boardId + "　能力 " + boardCapabilities +
                                          "　序列号 " + boardSerialNumber;
                boardIdentityState.ForeColor = Color.FromArgb(98, 177, 126);
                commandState.Text = "已识别板卡 " + boardId + " · 协议 " + boardProtocolVersion + " · 序列号 " + boardSerialNumber;
                commandState.ForeColor = Color.FromArgb(98, 177, 126);
                // 身份握手证明发送通道已经连通。
                boardCommandChannelReady = true;
                return;
            }
            if (line.StartsWith("WRGS:CONNECTED", StringComparison.OrdinalIgnoreCase))
            {
                if (externalSource) externalProtocolReady = true;
                boardCommandChannelReady = true;
                commandState.Text = "命令通道：通讯软件与电路板连接成功";
                commandState.ForeColor = Color.LimeGreen;
                return;
            }
            // Accepts NAME=value with or without a PARAM prefix. The number may be signed and may
            // have a decimal point, but has no exponent. The name allows no colon, so a WRGS: line
            // never matches here.
            Match match = Regex.Match(line, @"^(?:PARAM\s+)?([A-Za-z0-9_]+)\s*=\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+))\s*$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string name = match.Groups[1].Value;
                // A well-formed assignment for a name missing from the grid is consumed silently,
                // with no status change.
                DataGridViewRow row = FindBoardParameterRow(name);
                decimal value;
                if (row != null && decimal.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    bool integer = BoardParameterIsInteger(row);
                    // Integer parameters are rounded to whole numbers, for example 12.4 becomes
                    // "12". Others show three decimals, for example 1.23456 becomes "1.235".
                    row.Cells["Value"].Value = value.ToString(integer ? "0" : "0.000", CultureInfo.InvariantCulture);
                    // The value is pushed into the tuning controls straight away, so they follow
                    // the board's reported value.
                    SyncNamingParameters(new[] { row });
                    boardCommandChannelReady = true;
                    if (externalSource)
                    {
                        externalProtocolReady = true;
                        communicationSoftwareState.Text = "外部通讯软件：PARAM 协议已识别，参数通道已接管";
                        communicationSoftwareState.ForeColor = Color.LimeGreen;
                        UpdateExternalIoState();
                    }
                    commandState.Text = "已接收参数：" + name;
                    commandState.ForeColor = Color.LimeGreen;
                }
                return;
            }
            if (line.StartsWith("WRGS:CALIB_STARTED", StringComparison.OrdinalIgnoreCase))
            {
                calibrationRunning = true;
                commandState.Text = "校准进行中：保持静止，并按飞控返回的物理指令操作";
                commandState.ForeColor = Color.Orange;
                AppendCommunicationLog("校准流程 2/3：开始执行物理动作。");
                return;
            }
            if (line.StartsWith("WRGS:CALIB_STEP", StringComparison.OrdinalIgnoreCase))
            {
                // "WRGS:CALIB_STEP" is 15 characters, so Substring(16) also drops one separator,
                // and TrimStart strips any more. For example, "WRGS:CALIB_STEP: tilt left" gives
                // "tilt left". A line of 16 characters or fewer shows the default prompt.
                string instruction = line.Length > 16 ? line.Substring(16).TrimStart(',', ':', ' ') : "请按飞控要求调整飞行器姿态";
                commandState.Text = "物理指令：" + instruction;
                commandState.ForeColor = Color.Orange;
                return;
            }
            if (line.StartsWith("WRGS:CALIB_DONE", StringComparison.OrdinalIgnoreCase))
            {
                calibrationRunning = false;
                commandState.Text = "零偏校准完成";
                commandState.ForeColor = Color.LimeGreen;
                AppendCommunicationLog("校准流程 3/3：校准完成。");
                return;
            }
            // This branch has no return, so after setting the failure status the line also reaches
            // HandleBoardCommandError.
            if (line.StartsWith("WRGS:CALIB_FAILED", StringComparison.OrdinalIgnoreCase))
            {
                calibrationRunning = false;
                commandState.Text = "零偏校准失败：" + line;
                commandState.ForeColor = Color.OrangeRed;
            }
            HandleBoardCommandError(line);
        }
        /// <summary>
        /// Adds a timestamped line to the log box. The call is marshalled to the UI thread when
        /// needed, because readers call it from background threads.
        /// </summary>
        void AppendCommunicationLog(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { AppendCommunicationLog(text); }));
                return;
            }
            communicationLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
            // Caps the log size: past 40000 characters only the last 30000 are kept. For example,
            // at 40010 the first 10010 characters are removed. The caret then moves to the end so
            // the newest text stays in view.
            if (communicationLog.TextLength > 40000) communicationLog.Text = communicationLog.Text.Substring(communicationLog.TextLength - 30000);
            communicationLog.SelectionStart = communicationLog.TextLength;
            communicationLog.ScrollToCaret();
        }
        #endregion
        #region Event-driven driver observation and alert application
        /// <summary>
        /// Handles each telemetry sample. The source label updates for both live and replayed data,
        /// but only live serial samples go further. The sample is queued under the pending lock for
        /// the UI refresh. Its arrival time is taken from uiRefreshClock.
        /// </summary>
        void OnTelemetrySourceSample(object sender, TelemetrySourceEventArgs e)
        {
            latestTelemetrySource = e.Source == TelemetrySourceKind.LiveSerial ? "实时串口：" + e.SourceName : "历史回放：" + Path.GetFileName(e.SourceName);
            if (e.Source != TelemetrySourceKind.LiveSerial) return;
            viewingHistoricalData = false;
            Sample sample = e.Sample;
            lock (pending)
            {
                pending.Enqueue(sample);
            }
            latestSample = sample;
            lastSampleArrivalMs = uiRefreshClock.ElapsedMilliseconds;
            receivedTelemetrySinceManualConnect = true;
            // Frame timing is only fed while the serial signal port is open.
            if (serialSignalPort != null && serialSignalPort.IsOpen) serialSignal.AddFrame(lastSampleArrivalMs);
            // A live sample proves the link is back, so any pending reconnect is cancelled and its
            // timer stopped.
            if (!string.IsNullOrWhiteSpace(pendingReconnectPort))
            {
                pendingReconnectPort = "";
                reconnectScheduled = false;
                serialReconnectTimer.Stop();
            }
            TryWriteRealtimeCsv(sample);
            NnSampleHook(sample);
        }
        void ShowAlertGuide(object sender, EventArgs e)
        {
            // Shows the operator help text for alerts. It only displays text and has no side
            // effects.
            ShowLargeMessage("事件告警使用说明",
                "一、告警的作用\r\n" +
                "告警在串口接收和数据记录旁路运行，只负责提示，不会暂停、修改或丢弃正常遥测。"+
                "即使操作员不打开告警窗口，原有连接、绘图、录像、保存和分析仍照常工作。\r\n\r\n" +
                "二、等级\r\n" +
                "信息表示状态变化；警告表示数据质量或执行机构接近限制；故障表示失联或传感器明显越界。"+
                "顶部只显示当前活动的最高等级，条件恢复后回到 NORMAL。\r\n\r\n" +
                "三、现有判断\r\n" +
                "失联：最后一个有效样本超过 LINK_LOSS_MS；低帧率：FRAME_WINDOW_MS 窗口内低于 MIN_FRAME_RATE_HZ；"+
                "传感器、PWM、磁场按模板上下限判断。模板只影响提示，不改变板端保护和控制输出。\r\n\r\n" +
                "四、声音\r\n" +
                "勾选“故障声音提示”后，新出现的故障会播放一次本地系统提示音。重复抑制期间不会连续播放；"+
                "关闭声音不等于关闭告警。声音播放失败也不会影响遥测。\r\n\r\n" +
                "五、查看和定位\r\n" +
                "事件窗口可按等级筛选。双击记录会尝试定位到当前波形或最近的 TEE；没有对应波形时仍保留事件文字。"+
                "操作员应结合板端状态和现场情况判断，地面站告警不能替代板端限幅、失联保护与紧急停机。\r\n\r\n" +
                "六、学习建议\r\n" +
                "首次使用先导出带注释模板，在无动力台架上分别模拟断开串口、降低帧率和越界数据，确认顶部状态、声音、"+
                "事件记录和恢复过程符合预期，再用于正式试验。");
        }
        /// <summary>
        /// Builds and shows a modal viewer over the event log file. Each entry is tab-separated:
        /// time, severity, key, message, then tagged fields such as t=, board= and serial=, in the
        /// format RaiseAlert writes.
        /// </summary>
        void OpenAlertViewer(object sender, EventArgs e)
        {
            Form dialog = new StationForm();
            dialog.Text = "事件告警";
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Size = new Size(1120, 680);
            dialog.MinimumSize = new Size(860, 520);
            dialog.Font = new Font("Microsoft YaHei UI", 10.5f);
            dialog.BackColor = panel;
            dialog.ForeColor = TextPrimary;
            ComboBox filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            filter.Items.AddRange(new object[] { "全部等级", "信息", "警告", "故障" });
            filter.SelectedIndex = 0;
            Label summary = L("事件日志为只读查看；告警不会阻塞正常遥测回传。", 10f, HintText);
            summary.AutoSize = false;
            summary.Size = new Size(540, 44);
            summary.TextAlign = ContentAlignment.MiddleLeft;
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeight = 42,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };
            grid.Columns.Add("Time", "时间");
            grid.Columns.Add("Severity", "等级");
            grid.Columns.Add("State", "状态");
            grid.Columns.Add("Type", "类型");
            grid.Columns.Add("Message", "内容");
            grid.Columns.Add("Board", "板卡");
            grid.Columns.Add("Serial", "序列号");
            grid.Columns[0].FillWeight = 125f;
            grid.Columns[1].FillWeight = 55f;
            grid.Columns[2].FillWeight = 60f;
            grid.Columns[3].FillWeight = 80f;
            grid.Columns[4].FillWeight = 260f;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.RowTemplate.MinimumHeight = 42;
            // Reloads the grid from the file each time. It runs on first show, on Refresh and on
            // every filter change.
            Action load = delegate
            {
                grid.Rows.Clear();
                int shown = 0;
                string selected = Convert.ToString(filter.SelectedItem);
                string[] lines;
                // Reads under the same lock RaiseAlert holds while appending, so a half-written
                // line is never read.
                lock (eventLogLock)
                {
                    lines = File.Exists(eventLogPath) ? File.ReadAllLines(eventLogPath, Encoding.UTF8) : new string[0];
                }
                // Reversed so the newest entries appear at the top.
                foreach (string raw in lines.Reverse())
                {
                    string[] parts = raw.Split('\t');
                    // Lines with fewer than four fields cannot fill the required columns and are
                    // skipped.
                    if (parts.Length < 4) continue;
                    // The filter compares the severity field with the combo text, so log
                    // severities must use the same labels as the combo items.
                    if (selected != "全部等级" && parts[1] != selected) continue;
                    string board = parts.FirstOrDefault(delegate(string part) { return part.StartsWith("board=", StringComparison.OrdinalIgnoreCase); }) ?? "board=未知";
                    string serial = parts.FirstOrDefault(delegate(string part) { return part.StartsWith("serial=", StringComparison.OrdinalIgnoreCase); }) ?? "serial=未知";
                    string timeText = parts.FirstOrDefault(delegate(string part) { return part.StartsWith("t=", StringComparison.OrdinalIgnoreCase); }) ?? "t=NaN";
                    // The state column reflects whether the key is active now, not its state when
                    // the entry was written. Board and serial have their "board=" and "serial="
                    // prefixes cut off, so a missing field shows as 未知.
                    int row = grid.Rows.Add(parts[0], parts[1], activeAlertTimes.ContainsKey(parts[2]) ? "活动" : "已恢复", parts[2], parts[3], board.Substring(6), serial.Substring(7));
                    double teeTime;
                    // The parsed telemetry time is stored in the row Tag for the double-click
                    // jump. A missing or unparseable t= gives NaN.
                    grid.Rows[row].Tag = double.TryParse(timeText.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out teeTime) ? teeTime : double.NaN;
                    shown++;
                }
                summary.Text = shown == 0 ? "当前筛选下没有告警；事件日志为只读查看，且不会阻塞正常遥测回传。" : "共 " + shown + " 条事件；最新事件显示在最上方。事件日志为只读查看。";
            };
            Button refresh = B("刷新", delegate { load(); });
            refresh.Width = 110;
            Button open = B("打开日志文件夹", delegate { try { Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(eventLogPath), UseShellExecute = true }); } catch (Exception ex) { ShowLargeMessage("事件告警", ex.Message); } });
            open.Width = 170;
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(4) };
            actions.Controls.Add(filter); actions.Controls.Add(refresh); actions.Controls.Add(open); actions.Controls.Add(summary);
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(12) };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.Controls.Add(actions, 0, 0); shell.Controls.Add(grid, 0, 1);
            dialog.Controls.Add(shell);
            // Hooked after SelectedIndex is set to 0, so setting the default does not load early.
            // load() is called explicitly before the dialog is shown.
            filter.SelectedIndexChanged += delegate { load(); };
            grid.CellDoubleClick += delegate(object cellSender, DataGridViewCellEventArgs args)
            {
                // A negative row index means the header was double-clicked, so there is nothing to
                // jump to.
                if (args.RowIndex < 0) return;
                double teeTime = grid.Rows[args.RowIndex].Tag is double ? (double)grid.Rows[args.RowIndex].Tag : double.NaN;
                NavigateAlertToWaveform(teeTime, Convert.ToString(grid.Rows[args.RowIndex].Cells["Message"].Value));
                dialog.Close();
            };
            ApplyThemeToControl(dialog, lightThemeActive);
            load();
            dialog.ShowDialog(this);
        }
        /// <summary>
        /// Opens the waveform page and places a marker at the alert's telemetry time. If the live
        /// buffer is empty, it first falls back to the newest .tee file under dataDir/波形, searching
        /// all subfolders by last write time.
        /// </summary>
        void NavigateAlertToWaveform(double telemetryTime, string message)
        {
            EnsurePage("数据波形");
            ShowPage("数据波形");
            waveMode.SelectedIndex = 0;
            if (waveTelemetry.Count == 0)
            {
                string folder = Path.Combine(dataDir, "波形");
                string latest = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.tee", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
                if (!string.IsNullOrEmpty(latest))
                {
                    waveTelemetry.Clear();
                    waveTelemetry.AddRange(LoadTable(latest));
                }
            }
            if (waveTelemetry.Count > 0)
            {
                // NaN selects the last sample. Otherwise the time is clamped into the recorded
                // range. For example, with data from 10 to 50 s, an alert at 72 s is marked at 50.
                waveMarkerTime = double.IsNaN(telemetryTime) ? waveTelemetry[waveTelemetry.Count - 1].T : Math.Max(waveTelemetry[0].T, Math.Min(waveTelemetry[waveTelemetry.Count - 1].T, telemetryTime));
                waveMarkerReadout = "告警：" + message;
                // The view is rebuilt and rescaled before Invalidate, so the repaint draws the new
                // marker.
                RebuildSingleWaveRenderForCurrentView();
                ApplyWaveScale();
                waveChart.Invalidate();
                ShowSuccessNotice("已跳转到数据波形中的告警时间位置。若告警发生时未记录 TEE，则使用当前实时缓存。 ");
            }
            else
            {
                ShowLargeMessage("告警波形定位", "当前没有实时波形缓存或可读取的 TEE 文件。告警事件仍保留在日志中。");
            }
        }
        /// <summary>
        /// Records an alert, with repeat suppression per key. now must share a clock with earlier
        /// calls, because it is compared against stored times.
        /// </summary>
        void RaiseAlert(string key, string severity, string message, long now)
        {
            // Updated even when the alert is suppressed, so a persisting condition keeps the key
            // shown as active in the viewer.
            activeAlertTimes[key] = now;
            long last;
            // For example, with 5000 ms suppression and the last log at 1000, a call at 4000 (3000
            // ms later) only refreshes the active time. A call at 7000 (6000 ms later) logs and
            // updates the UI again.
            if (lastAlertTimes.TryGetValue(key, out last) && now - last < alertRepeatSuppressMs) return;
            lastAlertTimes[key] = now;
            Color color = severity == "故障" ? Color.FromArgb(213, 72, 72) : severity == "警告" ? Color.FromArgb(222, 169, 64) : Color.FromArgb(70, 145, 190);
            topAlertStatus.Text = "告警\r\n" + severity + " · " + message;
            topAlertStatus.ForeColor = color;
            // Field order and the t=/board=/serial= prefixes must match what OpenAlertViewer
            // parses. "R" keeps the sample time round-trippable for the waveform jump.
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + severity + "\t" + key + "\t" + message +
                "\tt=" + (latestSample == null ? "NaN" : latestSample.T.ToString("R", CultureInfo.InvariantCulture)) +
                "\tproto=" + boardProtocolVersion + "\tboard=" + boardId + "\tcaps=" + boardCapabilities + "\tserial=" + boardSerialNumber;
            lock (eventLogLock)
            {
                // Written as UTF-8 without a BOM, which avoids a BOM ahead of the first entry's
                // time field.
                File.AppendAllText(eventLogPath, entry + Environment.NewLine, new UTF8Encoding(false));
            }
            AppendCommunicationLog("[告警/不阻塞遥测] " + severity + "：" + message);
            // The sound plays only for fault severity with the checkbox ticked. It runs on a
            // background task and any exception is swallowed, so playback cannot block or break
            // the caller.
            if (alertSoundEnabledBox.Checked && string.Equals(severity, "故障", StringComparison.Ordinal))
            {
                Task.Run(delegate
                {
                    try { System.Media.SystemSounds.Hand.Play(); }
                    catch { }
                });
            }
        }
        /// <summary>
        /// Serialises the current alert thresholds as KEY=value lines under a version header, each
        /// preceded by a # comment line. Millisecond values are written as integers. Other values
        /// use up to three decimals, for example 12.34567 becomes "12.346". Lines are joined with
        /// CRLF and have no trailing newline.
        /// </summary>
        string CurrentAlertTemplateText()
        {
            return string.Join("\r\n", new[] {
                "WRGS-ALERT-TEMPLATE 1",
                "# LINK_LOSS_MS：最后一个有效遥测样本后，经过多少毫秒判定失联。",
                "LINK_LOSS_MS=" + alertLinkLossMs.ToString("0", CultureInfo.InvariantCulture),
                "# FRAME_WINDOW_MS：计算有效帧率所使用的滚动时间窗。",
                "FRAME_WINDOW_MS=" + alertFrameWindowMs.ToString("0", CultureInfo.InvariantCulture),
                "# MIN_FRAME_RATE_HZ：时间窗内低于该有效帧率时产生警告。",
                "MIN_FRAME_RATE_HZ=" + alertMinimumFrameRateHz.ToString("0.###", CultureInfo.InvariantCulture),
                "# ANGLE_MAX_DEG：Roll/Pitch/Yaw 任一姿态角绝对值上限。",
                "ANGLE_MAX_DEG=" + alertAngleMaximum.ToString("0.###", CultureInfo.InvariantCulture),
                "# RATE_MAX_DPS：任一角速度绝对值上限，单位 °/s。",
                "RATE_MAX_DPS=" + alertRateMaximum.ToString("0.###", CultureInfo.InvariantCulture),
                "# ACCEL_MAX：任一加速度分量绝对值上限，单位遵循通讯协议。",
                "ACCEL_MAX=" + alertAccelerationMaximum.ToString("0.###", CultureInfo.InvariantCulture),
                "# PWM_MIN_US / PWM_MAX_US：PWM 回传接近或越过该范围时判定饱和。",
                "PWM_MIN_US=" + alertPwmMinimum.ToString("0.###", CultureInfo.InvariantCulture),
                "PWM_MAX_US=" + alertPwmMaximum.ToString("0.###", CultureInfo.InvariantCulture),
                "# MAG_MIN_LSB / MAG_MAX_LSB：三轴磁场模长的有效范围。",
                "MAG_MIN_LSB=" + alertMagMinimum.ToString("0.###", CultureInfo.InvariantCulture),
                "MAG_MAX_LSB=" + alertMagMaximum.ToString("0.###", CultureInfo.InvariantCulture),
                "# REPEAT_SUPPRESS_MS：同类告警在该时间内不重复弹出。",
                "REPEAT_SUPPRESS_MS=" + alertRepeatSuppressMs.ToString("0", CultureInfo.InvariantCulture),
                "# NORMAL_WINDOW_MS：连续正常达到该时长后，顶部状态恢复 NORMAL。",
                "NORMAL_WINDOW_MS=" + alertNormalWindowMs.ToString("0", CultureInfo.InvariantCulture)
            });
        }
        #endregion
    }
}
