/*
 * Builds the dark-themed charts and metric grid, moves serial bytes into the frame parser,
 * recovers a broken serial link, and runs the periodic UI tick that turns queued samples into
 * displayed telemetry. SerialData runs on the port's event thread and hands each read chunk to the
 * parser and communication text. UiTick drains at most 4096 samples per tick from the locked
 * `pending` queue, appends them to the telemetry and wave lists, and refreshes status, alerts and
 * wave scaling at their own throttled rates. Read errors go through ScheduleSerialRecovery onto
 * the UI thread, which closes the port and starts a timer. SerialReconnectTick then reopens the
 * port once it reappears and stops when fresh telemetry arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns a new chart area with white axis text, dotted major grid lines, no minor grid,
        /// and an X axis that starts at 0 with no margin. Label auto-fit, staggering and truncation
        /// are turned off so that labels keep the fixed fonts set here. Each call creates new Font
        /// objects.
        /// </summary>
        ChartArea Area(string name, string yTitle)
        {
            var a = new ChartArea(name); a.BackColor = panel;
            a.AxisX.Title = "时间 (s)"; a.AxisY.Title = yTitle;
            a.AxisX.LabelStyle.ForeColor = a.AxisY.LabelStyle.ForeColor = Color.White;
            a.AxisX.TitleForeColor = a.AxisY.TitleForeColor = Color.White;
            a.AxisX.TitleFont = a.AxisY.TitleFont = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            a.AxisX.LabelStyle.Font = a.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            a.AxisX.IsMarginVisible = false; a.AxisX.Minimum = 0;
            a.AxisX.LineColor = a.AxisY.LineColor = Color.FromArgb(81, 156, 190);
            a.AxisX.LineWidth = a.AxisY.LineWidth = 1;
            a.AxisX.MajorGrid.LineColor = a.AxisY.MajorGrid.LineColor = Color.FromArgb(25, 67, 91);
            var grid = a.AxisX.MajorGrid;
            grid.LineDashStyle = a.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            a.AxisX.MajorTickMark.LineColor = a.AxisY.MajorTickMark.LineColor = Color.FromArgb(69, 168, 205); a.AxisX.MinorGrid.Enabled = a.AxisY.MinorGrid.Enabled = false;
            a.AxisX.LabelStyle.IsStaggered = false; a.AxisY.LabelStyle.IsStaggered = false;
            a.AxisX.IsLabelAutoFit = a.AxisY.IsLabelAutoFit = false;
            a.AxisX.LabelAutoFitStyle = LabelAutoFitStyles.None;
            a.AxisY.LabelAutoFitStyle = LabelAutoFitStyles.None;
            a.AxisX.LabelStyle.TruncatedLabels = false;
            a.AxisY.LabelStyle.TruncatedLabels = false;
            return a;
        }
        /// <summary>
        /// Legend docked at the top with a fixed font; IsTextAutoFit is off so the legend text does
        /// not shrink.
        /// </summary>
        Legend LegendDark() { return new Legend() { BackColor = panel, ForeColor = Color.FromArgb(225, 244, 252), Docking = Docking.Top, Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold), IsTextAutoFit = false }; }
        Series Line(string name, string area, Color color)
        {
            // The line style follows the series name, and Pitch is checked before Yaw. "Pitch" or
            // a name ending in " Y" gives Dash, "Yaw" or a name ending in " Z" gives Dot, and
            // anything else is Solid. For example, "加速度 Y" is dashed and "Roll" is solid.
            var dash = name.IndexOf("Pitch", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith(" Y", StringComparison.OrdinalIgnoreCase) ? ChartDashStyle.Dash : name.IndexOf("Yaw", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith(" Z", StringComparison.OrdinalIgnoreCase) ? ChartDashStyle.Dot : ChartDashStyle.Solid;
            return new Series(name) { ChartType = SeriesChartType.FastLine, ChartArea = area, Color = color, BorderWidth = 2, BorderDashStyle = dash };
        }
        /// <summary>
        /// Adds one dark legend, one area named "main", a title, and Roll/Pitch/Yaw series drawn as
        /// FastLine into that area.
        /// </summary>
        void SetupSimpleChart(Chart c, string title, string y)
        {
            c.BackColor = panel; c.Legends.Add(LegendDark()); c.ChartAreas.Add(Area("main", y));
            c.Titles.Add(new Title(title, Docking.Top, new Font("Microsoft YaHei UI", 11, FontStyle.Bold), Color.White));
            c.Series.Add(Line("Roll", "main", Color.Lime)); c.Series.Add(Line("Pitch", "main", Color.OrangeRed)); c.Series.Add(Line("Yaw", "main", Color.DeepSkyBlue)); c.Dock=DockStyle.None;
        }
        /// <summary>
        /// Builds two areas, angle and acceleration, with three series each, and calls
        /// UpdateAnalysisChartMode only after all six series exist.
        /// </summary>
        void SetupAnalysisChart()
        {
            analysisChart.BackColor = panel;
            analysisChart.Legends.Add(LegendDark());
            analysisChart.Titles.Add(new Title("CSV 姿态与加速度数据", Docking.Top, new Font("Microsoft YaHei UI", 11, FontStyle.Bold), Color.White));
            analysisChart.Legends[0].Docking = Docking.Top;
            analysisChart.Legends[0].Alignment = StringAlignment.Center;
            var angle = Area("angle", "姿态角 (°)");
            var accel = Area("accel", "加速度 (m/s²)");
            // Both areas get the same rectangle (x 7, y 15, width 89, height 77, in percent of the
            // chart), so they sit on top of each other instead of being split.
            angle.Position = new ElementPosition(7, 15, 89, 77);
            accel.Position = new ElementPosition(7, 15, 89, 77);
            analysisChart.ChartAreas.Add(angle);
            analysisChart.ChartAreas.Add(accel);
            Color[] colors = { Color.FromArgb(49, 230, 139), Color.FromArgb(255, 148, 66), Color.FromArgb(54, 197, 240) };
            for (int i = 0; i < 3; i++)
            {
                var s = Line(new[] { "Roll", "Pitch", "Yaw" }[i], "angle", colors[i]);
                // Line() creates FastLine series; they are switched to plain Line here so that the
                // circle markers and the tooltip below are drawn.
                s.ChartType = SeriesChartType.Line;
                s.MarkerStyle = MarkerStyle.Circle;
                s.MarkerSize = 3;
                // #VALX{F3} shows the time with three decimals and #VALY{F4} shows the value with
                // four.
                s.ToolTip = "#SERIESNAME  t=#VALX{F3}s  值=#VALY{F4}";
                analysisChart.Series.Add(s);
            }
            for (int i = 0; i < 3; i++)
            {
                // These names end in " X", " Y" and " Z", so Line() gives them solid, dashed and
                // dotted styles. They reuse the same three colours as Roll, Pitch and Yaw.
                var s = Line("加速度 " + new[] { "X", "Y", "Z" }[i], "accel", colors[i]);
                s.ChartType = SeriesChartType.Line;
                s.MarkerStyle = MarkerStyle.Circle;
                s.MarkerSize = 3;
                s.ToolTip = "#SERIESNAME  t=#VALX{F3}s  值=#VALY{F4}";
                analysisChart.Series.Add(s);
            }
            analysisChart.Dock = DockStyle.None;
            UpdateAnalysisChartMode();
        }
        void SetupMetricGrid()
        {
            metricGrid.Dock = DockStyle.None;
            metricGrid.BackgroundColor = panel;
            metricGrid.BorderStyle = BorderStyle.None;
            metricGrid.AllowUserToAddRows = false;
            metricGrid.AllowUserToDeleteRows = false;
            metricGrid.AllowUserToOrderColumns = false;
            metricGrid.ReadOnly = true;
            metricGrid.RowHeadersVisible = false;
            metricGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            metricGrid.MultiSelect = false;
            metricGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            metricGrid.ScrollBars = ScrollBars.Both;
            metricGrid.EnableHeadersVisualStyles = false;
            metricGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemePalette.GridHeaderBgDark;
            metricGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            metricGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            metricGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            metricGrid.DefaultCellStyle.BackColor = panel;
            metricGrid.DefaultCellStyle.ForeColor = Color.White;
            metricGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            metricGrid.DefaultCellStyle.Padding = new Padding(7, 5, 7, 5);
            metricGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(14, 103, 137); metricGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            metricGrid.RowTemplate.Height = 62; metricGrid.ColumnHeadersHeight = 58; metricGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(14, 37, 59);
            // There are twelve columns: the label column plus eleven metrics. Each header text is
            // also used as the column name.
            foreach (var c in new[] { "轴/数据", "超调量(%)", "上升时间(s)", "调节时间(s)", "稳态/平均值", "幅值", "RMSE", "IAE", "ISE", "最大PWM偏差(μs)", "PWM饱和时长(s)", "实测延迟(s)" })
                metricGrid.Columns.Add(c, c);
            foreach (DataGridViewColumn c in metricGrid.Columns)
            {
                // The label column needs a wider minimum (145) than the metric columns (105) to
                // fit names such as "角速度 PITCH".
                c.MinimumWidth = c.Index == 0 ? 145 : 105;
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // Freezing the first column keeps the row labels visible while the metric columns
            // scroll sideways.
            metricGrid.Columns[0].Frozen = true;
            metricGrid.CellFormatting += (sender, e) =>
            {
                // A cell whose text is "NULL", in any letter case, is drawn dimmed and italic to
                // mark a metric with no value. A new Font is created on every formatting event for
                // such a cell.
                if (string.Equals(Convert.ToString(e.Value), "NULL", StringComparison.OrdinalIgnoreCase))
                {
                    e.CellStyle.ForeColor = DimmedText;
                    e.CellStyle.Font = new Font(metricGrid.Font, FontStyle.Italic);
                }
            };
            AddNullMetricRows();
        }
        void AddNullMetricRows()
        {
            // Clearing first lets this be called again without duplicating rows. Each of the nine
            // rows fills all eleven metric columns with "NULL".
            metricGrid.Rows.Clear();
            foreach (var row in new[] { "角度 ROLL", "角度 PITCH", "角度 YAW", "角速度 ROLL", "角速度 PITCH", "角速度 YAW", "加速度 X", "加速度 Y", "加速度 Z" })
                metricGrid.Rows.Add(row, "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL", "NULL");
        }
        void SerialData(object sender, SerialDataReceivedEventArgs e)
        {
            var source = sender as SerialPort;
            if (source == null) return;
            try
            {
                // Keeps reading while bytes are waiting, at most 32768 per pass, so one event
                // drains a burst in several chunks.
                while (source.IsOpen)
                {
                    int available = source.BytesToRead;
                    if (available <= 0) break;
                    var b = new byte[Math.Min(available, 32768)];
                    int n = source.Read(b, 0, b.Length);
                    if (n <= 0) break;
                    // If the active port has been replaced since this event fired, the bytes
                    // already read from the old port are dropped.
                    if (!ReferenceEquals(source, serialSignalPort)) return;
                    // Records the byte count with a millisecond timestamp;
                    // UpdateSerialSignalStatus later reads it back through State.
                    serialSignal.AddBytes(n, uiRefreshClock.ElapsedMilliseconds);
                    // A full buffer goes to the parser as it is. A short read is copied down to
                    // its n bytes so that no unfilled tail is fed. For example, with 100 bytes
                    // available and 60 read, the parser gets a 60-byte array.
                    if (n == b.Length) { parser.Feed(b); FeedCommunicationText(b, n); }
                    else { var partial = b.Take(n).ToArray(); parser.Feed(partial); FeedCommunicationText(partial, n); }
                }
            }
            catch (Exception ex) { ScheduleSerialRecovery(source, ex.Message); }
        }
        /// <summary>
        /// A receive error starts the same recovery as a read exception, with the error type in the
        /// reason.
        /// </summary>
        void SerialError(object sender, SerialErrorReceivedEventArgs e) { ScheduleSerialRecovery(sender as SerialPort, "串口接收错误：" + e.EventType); }
        void ScheduleSerialRecovery(SerialPort source, string reason)
        {
            if (source == null || formClosing || IsDisposed) return;
            // The recovery work is posted to the UI thread. The surrounding catch swallows
            // BeginInvoke failures, which can happen while the form is going away.
            try { BeginInvoke(new MethodInvoker(() =>
            {
                // Only the current port can start recovery, and only once. Later errors are
                // ignored while a reconnect is scheduled or a connection attempt is in progress.
                if (formClosing || !ReferenceEquals(source, serial) || reconnectScheduled || connectionAttempting) return;
                string port = source.PortName;
                int baud = source.BaudRate;
                reconnectScheduled = true;
                pendingReconnectPort = port;
                pendingReconnectBaud = baud;
                boardCommandChannelReady = false;
                AppendCommunicationLog("链路异常，将自动重连：" + reason);
                // The port is left open while a parameter send is busy; SerialReconnectTick also
                // waits for that send to finish.
                if (!parameterSendBusy) { try { source.Close(); } catch { } }
                SetConnectionUi("● 链路中断\n" + port, Color.DarkOrange, "状态：接收异常，正在自动恢复连接", "自动重连…", Color.FromArgb(205, 113, 15));
                // Moves the last-attempt time 1000 ms into the past. The tick's 1200 ms gap then
                // allows a first reconnect about 200 ms from now, not 1.2 s.
                lastAutoReconnectAttemptMs = uiRefreshClock.ElapsedMilliseconds - 1000;
                serialReconnectTimer.Start();
            })); } catch { }
        }
        void SerialReconnectTick(object sender, EventArgs e)
        {
            // The timer stops itself once recovery has finished (the pending port is cleared) or
            // the form is closing.
            if (formClosing || string.IsNullOrWhiteSpace(pendingReconnectPort)) { serialReconnectTimer.Stop(); return; }
            if (parameterSendBusy) return;
            long now = uiRefreshClock.ElapsedMilliseconds;
            if (serial.IsOpen)
            {
                // Recovery counts as done only if telemetry arrived after the reconnect and the
                // last sample is more recent than max(1000, alertLinkLossMs). For example, with
                // alertLinkLossMs = 3000 the last sample must be under 3 s old.
                if (receivedTelemetrySinceManualConnect && lastSampleArrivalMs >= 0 && now - lastSampleArrivalMs < Math.Max(1000.0, alertLinkLossMs))
                {
                    pendingReconnectPort = "";
                    reconnectScheduled = false;
                    serialReconnectTimer.Stop();
                    AppendCommunicationLog("自动重连完成：已恢复有效 ANO 遥测。");
                    return;
                }
                // 端口仍被旧句柄占用或端口滞留时，限制释放频率，避免快速开关已经半死的串口。
                if (now - lastAutoReconnectAttemptMs < Math.Max(3500.0, alertLinkLossMs + 1000.0)) return;
                // After this close, execution falls through to the reconnect steps below in the
                // same tick.
                var staleSerial = serial;
                try { staleSerial.Close(); } catch { }
                AppendCommunicationLog("串口已重新打开但仍无有效遥测，继续尝试释放并重连。");
            }
            // Reconnect attempts are spaced at least 1200 ms apart.
            if (connectionAttempting || now - lastAutoReconnectAttemptMs < 1200) return;
            var ports = SerialPort.GetPortNames();
            // The port name is compared without regard to letter case; while the port is absent
            // (for example, the board is unpowered), the tick only updates the status text.
            if (!ports.Any(x => string.Equals(x, pendingReconnectPort, StringComparison.OrdinalIgnoreCase)))
            {
                SetConnectionUi("● 等待端口恢复\n" + pendingReconnectPort, Color.DarkOrange, "状态：板端断电或端口尚未重新出现；检测到后自动连接", "等待自动重连…", Color.FromArgb(205, 113, 15));
                return;
            }
            // Writes the remembered port and baud rate back into the selection boxes before
            // ConnectSerialAsync runs.
            portBox.Text = pendingReconnectPort;
            baudBox.Text = pendingReconnectBaud.ToString(CultureInfo.InvariantCulture);
            lastAutoReconnectAttemptMs = now;
            reconnectScheduled = true;
            // Clearing this flag makes the success check above wait for telemetry that arrives
            // after this new attempt.
            receivedTelemetrySinceManualConnect = false;
            ConnectSerialAsync();

        }
        void UiTick(object sender, EventArgs e)
        {
            uiWorkClock.Restart();
            uiBatch.Clear();
            int pendingCount;
            // The lock is held only while dequeuing, so the thread filling `pending` is blocked
            // for as short a time as possible.
            lock (pending)
            {
                int take = Math.Min(4096, pending.Count); // 有界批处理，避免大队列在 UI 线程突刺。
                while (take-- > 0) uiBatch.Add(pending.Dequeue());
                pendingCount = pending.Count;
            }
            // Computed before the loop, so the envelope index and render rebuild run only when
            // this tick added samples to the wave list.
            bool cacheAppend = liveWavePlotting && uiBatch.Count > 0;
            for (int i = 0; i < uiBatch.Count; i++)
            {
                var sample = uiBatch[i];
                telemetry.Add(sample);
                AddLivePosition(sample);
                if (liveWavePlotting)
                {
                    // A NaN start time means no live wave has begun; the first sample sets it.
                    // Wave copies are then re-timed relative to it and clamped at 0. For example,
                    // a start of 12.5 s and a sample at 13.0 s is plotted at 0.5 s.
                    if (double.IsNaN(liveWaveStartTime)) liveWaveStartTime = sample.T;
                    var plotSample = CloneSampleAtTime(sample, Math.Max(0, sample.T - liveWaveStartTime));
                    waveTelemetry.Add(plotSample);
                }
            }
            if (cacheAppend) EnsureWaveEnvelopeIndex();
            // Rebuilding the render is limited to the wave page and to once every 100 ms.
            if (cacheAppend && string.Equals(currentPageName, "数据波形", StringComparison.Ordinal) && uiRefreshClock.ElapsedMilliseconds - lastWaveRenderRebuildMs >= 100)
            {
                RebuildSingleWaveRenderForCurrentView();
                lastWaveRenderRebuildMs = uiRefreshClock.ElapsedMilliseconds;
            }
            // Live readouts show only the newest sample in the batch.
            if (uiBatch.Count > 0) UpdateLive(uiBatch[uiBatch.Count - 1]);
            long now = uiRefreshClock.ElapsedMilliseconds;
            if (cameraRecording) cameraState.Text = "● 正在录像 · " + cameraRecordingClock.Elapsed.ToString(@"hh\:mm\:ss");
            PollHcPcAdapter(now);
            EvaluateTelemetryAlerts(now);
            // Frame counters and link state are refreshed at most every 500 ms.
            if (now - lastFrameStatusUpdateMs >= 500)
            {
                int valid = parser.ValidFrames, bad = parser.BadFrames;
                UpdateSerialSignalStatus(now, valid, bad);
                lastFrameStatusUpdateMs = now;
            }
            if (uiBatch.Count > 0)
            {
                if (serial.IsOpen)
                {
                    string port = serial.PortName;
                    // With no external communication software path set, the board's own command
                    // channel is marked ready as soon as samples arrive.
                    if (string.IsNullOrWhiteSpace(communicationSoftwarePath.Text))
                    {
                        // 只在首次确认通道时提示，之后不再覆盖参数发送、校准等命令状态。
                        if (!calibrationRunning && !boardCommandChannelReady) { commandState.Text = "地面站串口：电路板连接成功，可收发参数或开始校准"; commandState.ForeColor = Color.LimeGreen; }
                        boardCommandChannelReady = true;
                    }
                    // The connection texts are rewritten only when they do not already show the
                    // ANO-ok prefix, which avoids assigning the same text on every tick.
                    if (!connectionState.Text.StartsWith("● ANO 帧正常接收", StringComparison.Ordinal))
                    {
                        connectionState.Text = "● ANO 帧正常接收\n" + port + " · " + serial.BaudRate + " bps";
                        connectionState.ForeColor = Color.LimeGreen;
                        serialDetail.Text = "状态：ANO 数据接收正常（" + port + "）"; serialDetail.ForeColor = Color.LimeGreen; connectButton.Text = "断开 " + port;
                        SetButtonState(connectButton, "positive");
                        topLinkStatus.Text = "连接对象\r\n" + port + " 在线";
                        topLinkStatus.ForeColor = ThemePalette.SuccessDark;
                    }
                }
                if (liveWavePlotting && string.Equals(currentPageName, "数据波形", StringComparison.Ordinal) && now - lastWaveScaleUpdateMs >= 200) { ApplyWaveScale(); lastWaveScaleUpdateMs = now; }
            }
            UpdatePersistentHeader();
            uiWorkClock.Stop(); long work = uiWorkClock.ElapsedMilliseconds;
            // 队列积压或单次处理超过 28 ms 时放慢到 66 ms；队列清空后恢复 33 ms。
            if (pendingCount > 600 || work > 28) { uiTimer.Interval = 66; return; }
            // Between the two thresholds the interval stays unchanged. For example, 300 samples
            // still pending and 20 ms of work keeps whichever of 33 ms or 66 ms was last set.
            if (pendingCount < 80 && work < 16) uiTimer.Interval = 33;
        }
        void UpdateSerialSignalStatus(long now, int validFrames, int badFrames)
        {
            // The returned state string is compared against fixed texts below, so those texts must
            // match exactly what State returns.
            long bytes, telemetry; string state = serialSignal.State(now, out bytes, out telemetry);
            frameState.Text = string.Format("接收 {0:N0} 字节 · 遥测 {1:N0}\n有效帧 {2:N0} · 校验失败 {3:N0}", bytes, telemetry, validFrames, badFrames);
            // At 1,000,000 bytes or more the count is shown in MiB (divided by 1048576). For
            // example, 2,500,000 bytes shows "2.4 MiB".
            string rx = bytes >= 1000000 ? "接收 " + (bytes / 1048576.0).ToString("0.0") + " MiB" : "接收 " + bytes.ToString("N0") + " 字节";
            if (!serial.IsOpen)
            {
                UpdateTelemetryStatus("遥测状态\r\n" + (hcPcAdapterActive ? "外部软件接收\r\n字节统计未提供" : "串口未连接\r\n" + rx), Color.Silver);
                return;
            }
            Color color = state == "遥测正常" ? ThemePalette.SuccessDark : state == "等待回传" ? ThemePalette.MutedDark : ThemePalette.WarnDark;
            UpdateTelemetryStatus("遥测状态\r\n" + state + "\r\n" + rx, color);
            // During a connection attempt or reconnect, those flows own the detail and connection
            // texts, so only the top status is updated here.
            if (connectionAttempting || reconnectScheduled) return;
            string count = " 本次接收 " + bytes.ToString("N0") + " 字节，有效遥测 " + telemetry.ToString("N0") + " 帧。";
            if (state == "遥测正常") { serialDetail.Text = "状态：ANO 遥测正常。" + count; serialDetail.ForeColor = color; return; }
            string detail = state == "有数据 · 无有效遥测" ? "串口收到字节，但近 2 秒未解析出有效遥测；疑似乱码、波特率或协议不匹配。" : state == "等待回传" ? "串口已打开，尚未收到任何字节。" : "近 2 秒没有收到数据，回传已停止；此前已接收 " + bytes.ToString("N0") + " 字节。";
            connectionState.Text = "● " + state + "\n" + serial.PortName + " · " + serial.BaudRate + " bps"; connectionState.ForeColor = color; serialDetail.Text = "状态：" + detail + count; serialDetail.ForeColor = color;
        }
        void UpdateTelemetryStatus(string text, Color color)
        {
            // Each property is assigned only when it changes, which avoids redrawing the label on
            // every call.
            if (topFrameStatus.ForeColor != color) topFrameStatus.ForeColor = color;
            if (topFrameStatus.Text != text) topFrameStatus.Text = text;
        }
        void ApplyWaveScale()
        {
            if (waveChart.IsDisposed || waveChart.ClientSize.Width < 2 || waveChart.ClientSize.Height < 2) return;
            // Guards against re-entry, for example a scale change raising events that call back
            // into this method. It also skips while a zoom reset is running.
            if (waveScaleApplying || resettingWaveZoom) return;
            waveScaleApplying = true;
            try
            {
            if (IsMultiTeeMode) { ApplyMultiTeeScale(); waveChart.Invalidate(false); return; }
            if (waveTelemetry.Count == 0) { EnsureWaveAxes(); return; }
            bool compareMode = IsSingleQuantityCompareMode;
            double first = waveTelemetry[0].T, last = waveTelemetry[waveTelemetry.Count - 1].T;
            double span = (double)xSpan.Value, dur = Math.Max(0, last - first), overflow = Math.Max(0, dur - span);
            bool canScroll = dur > span;
            waveScroll.Enabled = canScroll;
            bool scrollModeChanged = waveScrollPanel.Visible != canScroll;
            if (scrollModeChanged) waveScrollPanel.Visible = canScroll;
            // Relayout the page only when the scroll bar's mode changes,
            // not on every wave frame.
            if (scrollModeChanged && pages.ContainsKey("数据波形"))
                pages["数据波形"].PerformLayout();
            // Without overflow the window starts at the first sample time; otherwise the scroll
            // position picks the start. For example, first = 0, last = 50 and span = 20 give
            // overflow = 30; scroll 50 of 100 gives a window from 15 to 35.
            double start = overflow <= 0 ? Math.Max(0, first) : first + overflow * waveScroll.Value / waveScroll.Maximum, end = start + span;
            foreach (ChartArea area in waveChart.ChartAreas)
            {
                // The axis keeps the full span even with little data. For example, 5 s of data
                // with a 20 s span gives min(max(5, 20), 20) = 20. The +0.001 keeps the maximum
                // above the minimum.
                double rightEdge = Math.Max(Math.Max(0, start) + 0.001, Math.Min(Math.Max(last, span), end));
                bool userZoomed = area.AxisX.ScaleView.IsZoomed, userZoomedY = area.AxisY.ScaleView.IsZoomed;
                if (!userZoomed) SetWaveTimeAxis(area.AxisX, Math.Max(0, start), rightEdge);
                double leftEdgeX = userZoomed ? area.AxisX.ScaleView.ViewMinimum : start;
                double rightEdgeX = userZoomed ? area.AxisX.ScaleView.ViewMaximum : end;
                // In compare mode, areas named "C" plus one digit take the quantity from that
                // digit, so "C3" gives 3. Otherwise the selected index is used, with no selection
                // (-1) treated as 0.
                int activeQuantity = compareMode && area.Name.Length == 2 && area.Name[0] == 'C' ? area.Name[1] - '0' : Math.Max(0, waveQuantity.SelectedIndex);
                if (!autoY.Checked)
                {
                    if (!userZoomedY)
                    {
                        double halfRange = (double)manualY.Value;
                        // Quantity 0 is split into ten intervals with a step of at least 1; other
                        // quantities get six. For example, halfRange 30 gives 60/10 = 6, rounded
                        // to a step of 10.
                        double manualStep = activeQuantity == 0 ? Math.Max(1, NiceWaveStep(halfRange * 2.0 / 10.0)) : NiceWaveStep(halfRange * 2.0 / 6.0);
                        // Quantity 5 is drawn from 0 up to halfRange only, not from -halfRange.
                        area.AxisY.Minimum = activeQuantity == 5 ? 0 : -halfRange; area.AxisY.Maximum = halfRange;
                        area.AxisY.Interval = manualStep;
                        area.AxisY.LabelStyle.Format = AxisNumberFormat(manualStep); area.AxisY.MinorGrid.Enabled = false;
                    }
                    RefineWaveZoomTicks(area);
                    continue;
                }
                var values = new List<double>();
                // Series whose names start with "__" and disabled series do not affect the
                // automatic Y range; only points inside the visible X window are collected.
                foreach (Series series in waveChart.Series)
                    if (!series.Name.StartsWith("__") && series.Enabled && series.ChartArea == area.Name)
                        CollectWaveValuesInRange(series, leftEdgeX, rightEdgeX, values);
                bool wideAxisTitle = activeQuantity != 0 && activeQuantity != 2 && activeQuantity != 4 && activeQuantity != 5;
                // These half-ranges are used when the visible window holds no values.
                double fallbackRange = activeQuantity == 3 ? 10.0 : activeQuantity == 2 ? 12.0 : activeQuantity == 1 ? 50.0 : activeQuantity == 0 ? 10.0 : 1.0;
                if (!userZoomedY)
                {
                    if (activeQuantity == 0) SetDegreeAxisRange(area.AxisY, values, fallbackRange);
                    else SetReadableAxisRange(area.AxisY, values, wideAxisTitle, false, fallbackRange);
                }
                RefineWaveZoomTicks(area);
            }
            waveChart.Invalidate(false);
            }
            finally { waveScaleApplying = false; }
        }

        /// <summary>
        /// Uses a binary search for the first point with X at or above minimumX, then scans until X
        /// passes maximumX. This requires points sorted by ascending X. NaN and infinite Y values
        /// are skipped.
        /// </summary>
        static void CollectWaveValuesInRange(Series series, double minimumX, double maximumX, List<double> destination)
        {
            if (series == null || destination == null || series.Points.Count == 0) return;
            int begin = 0, end = series.Points.Count;
            while (begin < end)
            {
                int mid = begin + ((end - begin) >> 1);
                if (series.Points[mid].XValue < minimumX) begin = mid + 1;
                else end = mid;
            }
            for (int i = begin; i < series.Points.Count; i++)
            {
                DataPoint p = series.Points[i];
                if (p.XValue > maximumX) break;
                double v = p.YValues[0];
                if (!double.IsNaN(v) && !double.IsInfinity(v)) destination.Add(v);
            }
        }
        /// <summary>
        /// Rounds up to 1, 2 or 5 times a power of ten. For example, 0.37 has magnitude 0.1 and
        /// normalized 3.7, giving 0.5. Zero, negative, NaN or infinite input gives 1.
        /// </summary>
        double NiceWaveStep(double raw)
        {
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double normalized = raw / magnitude;
            double pick = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
            return pick * magnitude;
        }
        void SetDegreeAxisRange(Axis axis, IEnumerable<double> source, double fallbackHalfRange)
        {
            var values = source == null ? new List<double>() : source.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToList();
            double low = values.Count == 0 ? -fallbackHalfRange : values.Min();
            double high = values.Count == 0 ? fallbackHalfRange : values.Max();
            double range = high - low;
            // A span under 10 degrees is widened to exactly 10 around its centre. For example,
            // values 3 to 7 become 0 to 10 with step 1.
            if (range < 10) { double center = (low + high) * 0.5; low = center - 5; high = center + 5; range = 10; }
            double step = Math.Max(1, NiceWaveStep(range / 10.0));
            double lower = Math.Floor(low / step) * step;
            // The bounds snap outward to multiples of the step. For example, -47 to 83 has range
            // 130; 13 rounds to a step of 20, giving -60 to 100.
            double upper = Math.Ceiling(high / step) * step;
            if (upper <= lower) upper = lower + step * 2;
            axis.Minimum = lower; axis.Maximum = upper; axis.Interval = step;
            axis.LabelStyle.Format = AxisNumberFormat(step); axis.LabelStyle.IsStaggered = false; axis.MinorGrid.Enabled = false;
        }
        string AxisNumberFormat(double step)
        {
            // The number of decimals follows the step: 0.5 gives "0.0". Steps below 0.001 switch
            // to scientific notation.
            if (step >= 1) return "0"; if (step >= 0.1) return "0.0"; if (step >= 0.01) return "0.00"; if (step >= 0.001) return "0.000";
            return "0.###E+0";
        }
    }
}
