/*
 * Handles the serial-port controls of the station form: listing what occupies a COM port, opening
 * or reopening the connection, and refreshing the port list. Each handler disables its buttons and
 * shows a wait cursor while work runs on the thread pool, and turns them back on in finally.
 * ToggleConnection swaps serial for a placeholder under serialCommandLock before opening the new
 * port. It uses connectionAttempting and connectionAttemptId so that the result of a superseded
 * attempt is dropped.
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

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
    async void QueryComPortOwner(object sender, EventArgs e) {
        string port = portBox.Text.Trim();
        if (port.Length == 0) { ShowLargeMessage("查询端口占用", "请先填写端口号，例如 COM5。"); return; }
        connectButton.Enabled = false; refreshPortsButton.Enabled = false; quickScanButton.Enabled = false; UseWaitCursor = true;
        ComPortOwnerReport report;
        // The resolver runs on a pool thread; finally re-enables the three buttons even if it
        // throws, and in that case the exception leaves the handler before any message is built.
        try { report = await Task.Run(() => ComPortOwnerResolver.Resolve(port)); }
        finally { connectButton.Enabled = true; refreshPortsButton.Enabled = true; quickScanButton.Enabled = true; UseWaitCursor = false; }
        var lines = new List<string>();
        lines.Add("目标：" + (report.NormalizedPort.Length == 0 ? port : report.NormalizedPort));
        lines.Add("查询结论：" + report.Summary);
        if (report.Owners.Count > 0) {
            lines.Add("");
            lines.Add("占用列表：");
            foreach (var owner in report.Owners) lines.Add("• " + owner.DisplayName);
        }
        if (report.Notes.Count > 0) {
            lines.Add("");
            lines.Add("判定依据：");
            foreach (var note in report.Notes) lines.Add("• " + note);
        }
        ShowLargeMessage("查询端口占用", string.Join(Environment.NewLine, lines.ToArray()));
    }

    async void ToggleConnection(object sender, EventArgs e) {
        // A click while an attempt is still opening is ignored; the incremented
        // connectionAttemptId tags this attempt so its result can be discarded if another attempt
        // starts meanwhile.
        if (connectionAttempting) return;
        int attempt = ++connectionAttemptId;
        bool wasConnected = serial.IsOpen;
        string originalPort = serial.PortName;
        int originalBaud = serial.BaudRate;
        // Clears reconnectScheduled when an already open port is being replaced on purpose.
        if (wasConnected) reconnectScheduled = false;
        connectionAttempting = true;
        connectButton.Enabled = false; refreshPortsButton.Enabled = false;
        UseWaitCursor = true;
        try {
            SetConnectionUi("● 连接中...\n正在扫描 " + portBox.Text.Trim() + " @ " + baudBox.Text.Trim(), globalProcessing, "状态：正在打开串口并校验蓝牙/ANO 数据", "正在连接...", globalProcessing);
            Application.DoEvents();
            string port = portBox.Text.Trim();
            int baud = int.Parse(baudBox.Text.Trim());
            if (wasConnected) {
                // The handlers are detached, the old port disposed, serial replaced by a
                // placeholder and serialGeneration incremented all while the lock is held, so code
                // taking the same lock sees either the old port or the placeholder.
                lock (serialCommandLock) {
                    try {
                        serial.DataReceived -= SerialData;
                        serial.ErrorReceived -= SerialError;
                        serial.Dispose();
                    } catch { }
                    serial = CreateSerialPlaceholder();
                    serialGeneration++;
                }
            }
            SerialPort candidate = await Task.Run<SerialPort>(delegate {
                // Opens with 8 data bits, no parity and one stop bit off the UI thread, and
                // discards any leftover buffered bytes before handing the port back.
                var opened = new SerialPort(port, baud, Parity.None, 8, StopBits.One);
                try {
                    opened.Open();
                    try { opened.DiscardInBuffer(); opened.DiscardOutBuffer(); } catch { }
                    return opened;
                } catch {
                    // On an open failure the candidate is closed if it did open; it is disposed
                    // unless it was open and no connection existed before, and the error is
                    // rethrown to the catch below.
                    bool closeBlocked = !wasConnected;
                    try { if (opened.IsOpen) opened.Close(); else closeBlocked = false; } catch { }
                    if (!closeBlocked) opened.Dispose();
                    throw;
                }
            });
            // If the form is closing or a newer attempt has started, the fresh port is thrown away
            // and, unless closing, the previous port and baud are reopened.
            if (formClosing || attempt != connectionAttemptId) {
                DisposeSerialCandidate(candidate);
                if (wasConnected && !formClosing) RestoreOriginalSerialConnection(originalPort, originalBaud);
                return;
            }
            ActivateSerialCandidate(candidate, port, attempt);
        } catch (Exception ex) {
            if (wasConnected && !formClosing) RestoreOriginalSerialConnection(originalPort, originalBaud);
            else if (!formClosing) {
                SetConnectionUi("● 连接失败\n" + FriendlySerialError(ex, portBox.Text.Trim()), Color.FromArgb(255, 96, 96), "状态：COM 打开失败，请检查波特率、端口占用或权限", "连接 " + portBox.Text.Trim(), Color.FromArgb(0, 126, 160));
                latencyLabel.Text = "延迟 -- ms 断开";
                fetchProcessLabel.Text = "取数处理 静默";
                refreshProcessLabel.Text = "刷新前端 静默";
                timerStateLabel.Text = "定时器 已停止";
                bleStrengthLabel.Text = "信号 --\nRSSI -- dBm";
            }
        } finally {
            // The busy flag is always cleared, but controls are left untouched once the form is
            // closing.
            connectionAttempting = false;
            if (!formClosing) {
                connectButton.Enabled = true;
                refreshPortsButton.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }

    async void RefreshPorts(object sender, EventArgs e) {
        string currentText = portBox.Text.Trim();
        refreshPortsButton.Enabled = false;
        try {
            Check.UiStart();
            await Task.Delay(100);
            string[] sourcePorts = SerialPort.GetPortNames();
            // Sorting and Bluetooth direction detection both run on the pool;
            // bluetoothOutgoingPorts is cleared and refilled from the detection result.
            string[] detectedPorts = await Task.Run<string[]>(delegate { return DisplayPortSorter.Sort(sourcePorts); });
            bluetoothOutgoingPorts.Clear();
            foreach (var pair in await Task.Run(() => DetectBluetoothPortDirections())) bluetoothOutgoingPorts[pair.Key] = pair.Value;
            // The items are replaced only when the count or any entry differs ignoring case; for
            // example, COM3 against com3 counts as unchanged, so the drop-down is not rebuilt.
            bool changed = portBox.Items.Count != detectedPorts.Length;
            if (!changed) for (int i = 0; i < detectedPorts.Length; i++) if (!string.Equals(Convert.ToString(portBox.Items[i]), detectedPorts[i], StringComparison.OrdinalIgnoreCase)) { changed = true; break; }
            if (changed) {
                // 复用固定下拉框，完整替换端口列表后不清空文本框；用户手动输入保留。
                string[] newPorts = (string[])detectedPorts.Clone();
                portBox.Items.Clear();
                portBox.Items.AddRange(newPorts);
            }
            portBox.Text = currentText;
            bool matchesStored = !string.IsNullOrWhiteSpace(savedPort) && string.Equals(currentText, savedPort.Trim(), StringComparison.OrdinalIgnoreCase);
            // The not-found status is shown only while idle and disconnected, so the status of an
            // open or opening connection is not overwritten.
            if (!connectionAttempting && !serial.IsOpen && detectedPorts.Length == 0)
                SetConnectionUi("未检测到串口设备", Color.FromArgb(255, 186, 92), matchesStored ? "状态：系统未枚举到 " + currentText + "，配置仍会保留" : "状态：未枚举到串口；仍可手动输入端口，配置保持不变", "连接 " + (portBox.Text.Trim().Length == 0 ? "设备" : portBox.Text.Trim()), Color.FromArgb(0, 126, 160));
            UpdatePortHint();
            if (changed) Check.Status("已刷新端口 · 当前输入保留");
        } catch (Exception ex) {
            ShowLargeMessage("刷新失败", "无法获取串口列表：" + ex.Message + Environment.NewLine + "当前输入的端口文字已保留。", true);
        } finally {
            refreshPortsButton.Enabled = true;
            Check.UiEnd();
        }
    }

    }
}
