/*
 * Sends board parameters from the grid over the serial link and finds which process holds a COM
 * port. Both send paths commit grid edits, check the parameter channel, and wrap
 * SendBoardParameterCommands between BeginParameterSend and EndParameterSend. That method paces
 * commands using parameterSetClock and lastParameterSetMs, which persist across batches. The
 * single-row path then moves the editor to the next row and records that row and the time, so a
 * repeated Enter is ignored. The port lookup starts a helper process and waits for it off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// An async void wrapper lets event code start the send without awaiting it;
        /// SendBoardParameters catches its own exceptions.
        /// </summary>
        private async void SendSelectedBoardParameters() {
            await SendBoardParameters();
        }

        private async void ApplyBoardParameterFromGridAsync(bool send) {
            // While a batch is in flight, every Enter or apply request is dropped rather than
            // queued.
            if (parameterSendBusy || boardParameterGrid.CurrentRow == null) return; // 避免 IME/回车重复提交参数
            var row = boardParameterGrid.CurrentRow;
            // Example: Enter at 1000 ms moves to row 4. A second event at 1300 ms on row 4, with
            // no typing, returns here.
            if (row == parameterEnterDestination && !boardParameterGrid.IsCurrentCellDirty &&
                parameterSetClock.ElapsedMilliseconds - lastParameterEnterMs < 600) return; // Enter 已处理，IME 二次事件直接忽略
            try {
                // EndEdit returns false when cell validation rejects the value, so nothing is
                // assigned, saved or sent.
                if (!boardParameterGrid.EndEdit()) return; // 等待单元格/校验提交完成
                BoardParameterAssignment(row);
                SaveNamingSettings(); // 本地记忆配置可随时保存，不影响板端协议
                if (!send) {
                    commandState.Text = "参数值已保存，未发送";
                    commandState.ForeColor = Color.DeepSkyBlue;
                } else {
                    if (!BoardParameterCommandAvailable()) {
                        commandState.Text = "参数已保存，未发送：请先连接并确认板端参数通道";
                        commandState.ForeColor = Color.Orange;
                        return;
                    }
                    if (!BeginParameterSend("设置当前参数")) return;
                    try {
                        var ok = await SendBoardParameterCommands(BuildAllBoardParameterCommands(new[] { row }),
                            "当前参数");
                        // On failure or abort the editor stays on the current row so the value can
                        // be retried.
                        if (!ok) return;
                    }
                    finally { EndParameterSend(); }
                    // The await can span a form close or a grid disable, so the UI is rechecked
                    // before focus moves.
                    if (formClosing || IsDisposed || !boardParameterGrid.Enabled) return;
                }
                if (!ReferenceEquals(row.DataGridView, boardParameterGrid)) return; // 参数表已被刷新/重排
                // Clamped to the last row. With 10 rows, editing row 9 gives Min(10, 9) = 9, so
                // editing stays on that row.
                var nextIndex = Math.Min(row.Index + 1, boardParameterGrid.Rows.Count - 1);
                parameterEnterDestination = boardParameterGrid.Rows[nextIndex];
                lastParameterEnterMs = parameterSetClock.ElapsedMilliseconds;
                boardParameterGrid.ClearSelection();
                // This relies on the grid having a column named "Value".
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[nextIndex].Cells["Value"];
                boardParameterGrid.Focus();
                boardParameterGrid.BeginEdit(true);
                if (boardParameterGrid.EditingControl is TextBox txt) txt.SelectAll(); // 方便继续直接输入下一个参数
            }
            catch (Exception x) {
                commandState.Text = "参数未发送或未提交：" + x.Message;
                commandState.ForeColor = Color.OrangeRed;
            }
        }

        private async Task SendBoardParameters() {
            try {
                if (!boardParameterGrid.EndEdit()) return;
                var selectedRows = SelectedBoardParameterRows();
                if (selectedRows.Count == 0) { ShowLargeMessage("设置参数", "请先选择至少一个参数。"); return; }
                if (!BoardParameterCommandAvailable()) {
                    ShowLargeMessage("无法设置参数", serial.IsOpen
                        ? "串口已经打开，但尚未确认板端参数通道。请先点击“读取参数”，或等待收到有效遥测/参数回传后再设置。"
                        : "当前没有可用的板端参数通道。请先连接串口；若使用外部通讯软件，请先让它连接板端并完成协议识别。");
                    commandState.Text = "参数未发送：板端参数通道未连接";
                    commandState.ForeColor = Color.Orange;
                    return;
                }
                if (!BeginParameterSend("设置选中参数")) return;
                try {
                    // Runs only after the channel check, so rows are synced only when a send will
                    // actually start.
                    SyncNamingParameters(selectedRows);
                    await SendBoardParameterCommands(BuildAllBoardParameterCommands(selectedRows),
                        $"选中的 {selectedRows.Count} 项参数");
                }
                finally { EndParameterSend(); }
            }
            catch (Exception x) { ShowLargeMessage("设置参数", x.Message); }
        }

        private async Task<bool> SendBoardParameterCommands(List<string> commands, string description) {
            if (commands == null || commands.Count == 0) {
                ShowLargeMessage("设置参数", "没有可发送的参数命令。");
                return false;
            }
            // 独立于普通遥测发送周期；前一条命令发出后至少间隔 500 ms 才发送下一条。
            var openGeneration = serialGeneration;
            var spacing = $"独立 SET，间隔 {ParameterSetIntervalMs} ms";
            commandState.ForeColor = Color.DeepSkyBlue;
            for (var i = 0; i < commands.Count; i++) {
                // This waits out the rest of the interval since the last send, even one from an
                // earlier batch. With a 500 ms interval, a send at 10200 and now at 10450 gives
                // 250. A send long ago gives a negative value, which is clamped to 0.
                var cooldown = (int)Math.Max(0L, ParameterSetIntervalMs - (parameterSetClock.ElapsedMilliseconds - lastParameterSetMs));
                if (cooldown > 0) await Task.Delay(cooldown);
                // This is checked after the wait, so a cancel raised during the delay stops before
                // the next write.
                if (parameterSendCancelRequested) {
                    commandState.Text = "参数发送已中止（正在切换连接）";
                    commandState.ForeColor = Color.Orange;
                    return false;
                }
                if (serialGeneration != openGeneration) {
                    commandState.Text = "参数发送已中止：串口连接已切换";
                    commandState.ForeColor = Color.Orange;
                    return false;
                }
                // A failed write throws, and the caller's catch reports it. lastParameterSetMs is
                // not updated for that command.
                if (!SendBoardCommand(commands[i])) throw new IOException($"发送到第 {i + 1} 条命令时中止：{commands[i]}");
                lastParameterSetMs = parameterSetClock.ElapsedMilliseconds;
                commandState.Text = $"正在以 {spacing} 方式发送参数（{i + 1}/{commands.Count}）…";
                // The full interval is awaited between commands, so the next cooldown is normally
                // 0. No delay follows the last command; the cooldown covers the next batch
                // instead.
                if (i + 1 < commands.Count) await Task.Delay(ParameterSetIntervalMs);
            }
            commandState.Text = $"{description}发送完成：共 {commands.Count} 条命令（{spacing}）";
            commandState.ForeColor = Color.LimeGreen;
            return true;
        }

        private async void QueryAndShowComPortOwnerAsync(object sender = null) {
            var port = portBox.Text.Trim().ToUpperInvariant();
            var button = sender as Button;
            // Only COM followed by a number without a leading zero passes, such as COM3 or COM12.
            // COM0 and COM03 are rejected.
            if (!Regex.IsMatch(port, "^COM[1-9][0-9]*$")) {
                ShowLargeMessage("查询占用程序", "请先选择有效的 COM 端口。");
                return;
            }
            // 本程序自身持有的串口由系统句柄表通常不会反向归因为“外部程序”；先作本地状态提示。
            if (serial.IsOpen && string.Equals(serial.PortName, port, StringComparison.OrdinalIgnoreCase)) {
                ShowLargeMessage("查询占用程序", port + " 当前由本地面站占用（PID " + Process.GetCurrentProcess().Id + "）。");
                return;
            }
            if (button != null) button.Enabled = false;
            try {
                try {
                    var helper = Process.Start(ComPortOwnerQuery.StartInfo(port, false));
                    try {
                        if (helper == null) throw new InvalidOperationException("未能启动查询程序。");
                        Action waitHelper = helper.WaitForExit;
                        // WaitForExit runs on the thread pool so the UI stays responsive. The
                        // await keeps the button disabled until the helper exits.
                        await Task.Run(waitHelper);
                    } finally { if (helper != null) helper.Dispose(); }
                } catch (Win32Exception x) {
                    // Win32 error 1223 is the cancelled-operation code, which the message treats
                    // as a declined administrator prompt.
                    ShowLargeMessage("查询占用程序", x.NativeErrorCode == 1223
                        ? "已取消管理员授权，未执行占用查询。串口连接与记录不受影响。"
                        : "无法启动查询：" + x.Message);
                } catch (Exception x) {
                    ShowLargeMessage("查询占用程序", "无法完成查询：" + x.Message);
                }
            } finally {
                // The button may have been disposed while the helper ran, so it is re-enabled only
                // if it still exists.
                if (button != null && !button.IsDisposed) button.Enabled = true;
            }
        }
    }
}
