/*
 * Manages the serial link and recorded-telemetry loading for the main form. ConnectSerialAsync
 * opens, closes or switches a port, opening it on the thread pool with a 2-second wait.
 * ReloadPortsAsync rebuilds the port list and records which Bluetooth ports are outgoing.
 * ReplayHistoryAsync and LoadAsync read a recorded file off the UI thread: the first shows it in a
 * separate replay window, the second loads it into the main views. The counters
 * connectionAttemptId and portRefreshId tag each run, so a slower, older run that finishes late is
 * ignored. The active port is swapped under serialCommandLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
/// <summary>
/// A click or other call with a sender cancels any pending auto-reconnect. If the port is already
/// open under the same name, it is only closed; if another name is chosen, the old port is released
/// and then the new one is opened.
/// </summary>
private async void ConnectSerialAsync(object sender = null) {
    if (connectionAttempting) return;
    if (parameterSendBusy) {
        // 允许在发送循环内发起重连/切换：请求协调器结束循环，但串口保持可见可 I/O。
        parameterSendCancelRequested = true;
        SetConnectionUi("● 正在等待参数发送结束\n" + portBox.Text.Trim(),
            Color.DeepSkyBlue, "状态：正在等待调参批次退出后再切换连接",
            "等待调参结束…", Color.FromArgb(20, 105, 160));
        // Waits at most 60 × 50 ms = 3 s for the parameter-send loop to stop, then goes on even if
        // it is still busy.
        for (int wait = 0; wait < 60 && parameterSendBusy && !IsDisposed && !formClosing; wait++) await Task.Delay(50);
        if (IsDisposed || formClosing) return;
    }
    if (sender != null) {
        pendingReconnectPort = "";
        reconnectScheduled = false;
        serialReconnectTimer.Stop();
    }
    string name = portBox.Text.Trim();
    int attempt = 0;
    try {
        if (serial.IsOpen) {
            var previous = serial;
            string oldName = previous.PortName;
            bool switching = !string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase);
            // 先关闭交接协议和监看，避免旧端口接收线程的最后一批字节继续喂入调参。
            connectionAttempting = true;
            connectButton.Enabled = false;
            // Each attempt gets a new id; later callbacks compare it with connectionAttemptId, so
            // any newer attempt invalidates this one.
            attempt = ++connectionAttemptId;
            if (sender != null) reconnectScheduled = false;
            // The placeholder is swapped in and serialGeneration is bumped under the command lock.
            // Code holding that lock therefore stops seeing the old port before it is disposed.
            lock (serialCommandLock) {
                serial = CreateSerialPlaceholder();
                serialGeneration++;
            }
            SetConnectionUi(switching
                    ? "● 正在切换\n" + oldName + " → " + name
                    : "● 正在断开\n" + oldName,
                Color.DeepSkyBlue,
                switching ? "状态：正在后台释放旧串口并切换到 " + name
                          : "状态：正在后台释放串口 " + oldName,
                switching ? "正在切换…" : "正在断开…", Color.FromArgb(20, 105, 160));
            // Closing the port can block, so disposal runs on the thread pool.
            await Task.Run(() => DisposeSerialCandidate(previous));
            boardCommandChannelReady = false;
            StopLiveWavePlotting();
            // The same name means a plain disconnect; the return still runs the finally block,
            // which clears connectionAttempting.
            if (!switching) {
                SetConnectionUi("● 已断开连接\n" + oldName, Color.OrangeRed,
                    "状态：串口已断开连接（" + oldName + "）", "重新连接", Color.FromArgb(15, 64, 91));
                return;
            }
        }
        // A missing port, or a non-numeric baud rate from int.Parse, throws into the catch below,
        // which shows a friendly message.
        string[] names = SerialPort.GetPortNames();
        if (!names.Any(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("系统中不存在端口 " + name);
        int rate = int.Parse(baudBox.Text.Trim());
        // When switching, the flag and id were already set above, so the same attempt id covers
        // both the close and the reopen.
        if (!connectionAttempting) { connectionAttempting = true; connectButton.Enabled = false; attempt = ++connectionAttemptId; }
        SetConnectionUi("● 正在连接\n" + name, Color.DeepSkyBlue,
            "状态：正在打开蓝牙串口…", "正在连接…", Color.FromArgb(20, 105, 160));

        SerialPort candidate = new SerialPort(name, rate, Parity.None, 8, StopBits.One);
        candidate.Handshake = Handshake.None;
        candidate.DtrEnable = candidate.RtsEnable = false;
        candidate.ReadTimeout = 250;
        candidate.WriteTimeout = 250;
        if (Type.GetType("Mono.Runtime") == null) candidate.ReceivedBytesThreshold = 1; // Mono 未实现该属性（默认值即为 1）
        // 262144 bytes is a 256 KiB receive buffer.
        candidate.ReadBufferSize = 262144;
        candidate.DataReceived += SerialData;
        candidate.ErrorReceived += SerialError;
        serialSignal = new SerialSignalMonitor();
        serialSignalPort = candidate;
        Exception openError = null;
        // Open errors are stored in openError instead of faulting the task, so neither WhenAny nor
        // await throws; the error is rethrown after the wait.
        var opening = Task.Run(() => {
            try { candidate.Open(); }
            catch (Exception ex) { openError = ex; }
        });
        // Whichever finishes first wins: the open or a 2000 ms delay. On timeout the method
        // returns, so the finally block re-enables the button while the open keeps running in the
        // background.
        Task finished = await Task.WhenAny(opening, Task.Delay(2000));
        if (!ReferenceEquals(finished, opening)) {
            if (attempt == connectionAttemptId)
                SetConnectionUi("● 2 秒暂未连接\n" + name, Color.OrangeRed,
                    "状态：2 秒内未建立蓝牙串口，后台将继续等待；稍后成功会自动切换为 ANO 正常接收",
                    "重新连接", Color.FromArgb(150, 45, 45));
            _ = opening.ContinueWith(t => {
                // The late result runs on the UI context and is used only if the open succeeded,
                // no newer attempt exists and the form is still alive; otherwise the port is
                // disposed.
                if (openError == null && candidate.IsOpen && attempt == connectionAttemptId && !formClosing && !IsDisposed) {
                    ActivateSerialCandidate(candidate, name, attempt);
                } else Task.Run(() => DisposeSerialCandidate(candidate));
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        await opening;
        if (openError != null) {
            DisposeSerialCandidate(candidate);
            throw openError;
        }
        if (!candidate.IsOpen) throw new IOException("串口未进入打开状态");
        ActivateSerialCandidate(candidate, name, attempt);

    } catch (Exception ex) {
        string reason = FriendlySerialError(ex, name);
        SetConnectionUi("● 连接失败\n" + name, Color.OrangeRed,
            "状态：" + reason, "连接", Color.FromArgb(150, 45, 45));
        // Shows the reason for 1200 ms just below the connect button.
        new ToolTip().Show(reason, connectButton, 0, connectButton.Height, 1200);
    } finally {
        connectionAttempting = false; connectButton.Enabled = true;
    }
}

private async void ReloadPortsAsync(object sender = null) {
    int attempt = ++portRefreshId;
    string selection = portBox.Text;
    Button button = sender as Button;
    if (button != null) button.Enabled = false;
    try {
        // 热插拔和厂商枚举可能阻塞一百多毫秒；交给线程池后再锁 UI 控件。
        var result = await Task.Run(() => {
            // Sorts by the number after "COM", so COM3 comes before COM10. Names that are not
            // numeric sort last under the value 9999.
            string[] portNames = SerialPort.GetPortNames().OrderBy(n => { int x; return int.TryParse(n.ToUpperInvariant().Replace("COM", ""), out x) ? x : 9999; }).ToArray();
            var outgoing = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try {
                // Reads the 64-bit registry view of Bluetooth device entries, mapping each COMPort
                // value to its Outgoing flag. Any failure is swallowed, leaving the map partial or
                // empty.
                using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var serviceList = view.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BTAGService\Parameters\Device"))
                if (serviceList != null) foreach (string child in serviceList.GetSubKeyNames()) {
                    using (var device = serviceList.OpenSubKey(child)) {
                        object portObject = device == null ? null : device.GetValue("COMPort");
                        int direction;
                        if (portObject == null || !int.TryParse(Convert.ToString(device.GetValue("Outgoing")), out direction)) continue;
                        // Turns a stored number such as 5 into "COM5" so it matches the names
                        // returned by GetPortNames.
                        string normalized = "COM" + Convert.ToString(Convert.ToInt32(portObject), CultureInfo.InvariantCulture);
                        outgoing[normalized] = direction != 0;
                    }
                }
            } catch { }
            return new Tuple<string[], Dictionary<string, bool>>(portNames, outgoing);
        });
        // A newer refresh or a closing form discards this result before any control is touched.
        if (formClosing || IsDisposed || attempt != portRefreshId) return;
        string[] names = result.Item1;
        bluetoothOutgoingPorts.Clear();
        foreach (var pair in result.Item2) bluetoothOutgoingPorts[pair.Key] = pair.Value;
        // Prefers text the user typed during the scan; otherwise falls back to the selection
        // captured at the start.
        string fallback = string.IsNullOrWhiteSpace(portBox.Text) ? selection : portBox.Text;
        portBox.Items.Clear();
        portBox.Items.AddRange(names.Cast<object>().ToArray());
        // Keeps the previous choice if it still exists; otherwise picks the first port.
        if (portBox.Items.Count > 0) { portBox.Text = portBox.Items.Contains(fallback) ? fallback : portBox.Items[0].ToString(); UpdatePortHint(); }
        else { portBox.Text = ""; if (!serial.IsOpen) serialDetail.Text = "状态：未发现串口，请检查蓝牙配对和驱动"; }
    } catch (Exception ex) {
        if (!formClosing && !IsDisposed && attempt == portRefreshId) serialDetail.Text = "状态：刷新串口失败：" + ex.Message;
    }
    finally { if (button != null && !button.IsDisposed) button.Enabled = true; }
}

/// <summary>
/// Loads a file into a separate replay window and leaves the live telemetry lists untouched.
/// </summary>
private async void ReplayHistoryAsync(object sender = null) {
    var dialog = new OpenFileDialog { Filter = "遥测记录|*.tee;*.csv|TEE|*.tee|CSV|*.csv", InitialDirectory = Path.Combine(dataDir, "波形"), Title = "选择要独立回放的历史遥测文件" };
    if (dialog.ShowDialog() != DialogResult.OK) return;
    var control = sender as Control;
    string oldText = control == null ? "" : control.Text;
    try {
        if (control != null) { control.Enabled = false; control.Text = "正在准备回放…"; }
        List<Sample> loaded = await Task.Run(() => LoadTable(dialog.FileName));
        if (formClosing || IsDisposed) return;
        new HistoricalReplayForm(loaded, dialog.FileName).Show(this);
    } catch (Exception ex) { ShowLargeMessage("历史回放", "无法打开历史文件：\r\n" + ex.Message); }
    finally { if (control != null && !control.IsDisposed) { control.Text = oldText; control.Enabled = true; } }
}
/// <summary>
/// Replaces the live telemetry and wave data with the file's rows and marks the view as historical.
/// </summary>
private async void LoadAsync(object sender) {
    OpenFileDialog d = new OpenFileDialog { Filter = "遥测记录|*.tee|CSV|*.csv", InitialDirectory = Path.Combine(dataDir, "波形") };
    if (d.ShowDialog() != DialogResult.OK) return;
    var b = sender as Control;
    string oldText = b == null ? "" : b.Text;
    try {
        StopLiveWavePlotting();
        if (b != null) { b.Enabled = false; b.Text = "正在读取…"; }
        var rows = await Task.Run(() => LoadTable(d.FileName));
        if (formClosing || IsDisposed) return;
        ApplyRecordedUserNames(RecordedUserNames.Read(d.FileName));
        telemetry.Clear(); telemetry.AddRange(rows);
        waveTelemetry.Clear(); waveTelemetry.AddRange(rows); ClearChart(waveChart);
        viewingHistoricalData = true;

        // Thins the track to about 4000 points or fewer. For example, 10000 rows give a stride of
        // 2, keeping every second row; under 8000 rows the stride is 1.
        int pathStride = Math.Max(1, rows.Count / 4000);
        // Only differential-GPS samples are plotted. Longitude and latitude are used when HasGps
        // is set; otherwise the first two Position components are used.
        path.SetTrack(rows.Where((sample, index) => index % pathStride == 0 && sample.HasDifferentialGps)
            .Select(sample => sample.HasGps
                ? new PointF((float)sample.Longitude, (float)sample.Latitude)
                : new PointF((float)sample.Position[0], (float)sample.Position[1])));
        // Scrolls the wave view to the end of the loaded data.
        waveScroll.Value = waveScroll.Maximum;
        ApplyWaveScale(); RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale();
    } catch (Exception ex) { StationMessageBox.Show("读取失败：" + ex.Message, Text); }
    finally { if (b != null && !b.IsDisposed) { b.Text = oldText; b.Enabled = true; } }
}
}
}
