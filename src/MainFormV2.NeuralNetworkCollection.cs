/*
 * Records live telemetry into per-model CSV datasets for neural-network training, and lists and
 * manages the saved datasets. NnSampleHook runs for each incoming Sample. Under nnLock it first
 * updates the set of field names seen so far through NnDetectFields. It then writes a throttled
 * CSV row for every session that is collecting. NnStartCollection turns the checked list items
 * into column lists, writes the header and arms the session under the same lock.
 * NnStopSessionCollection disarms it and writes a JSON metadata file beside the CSV, which
 * NnRefreshDatasetList reads back. UI updates from the sample path are posted with BeginInvoke,
 * because the lock is shared with those event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using WinPoint = System.Drawing.Point;
using WinSize = System.Drawing.Size;
using WinRectangle = System.Drawing.Rectangle;
using WinColor = System.Drawing.Color;
namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
// ---- 地面站侧神经网络数据收集（Telemetry + 当前固定控制参数）----
        private void NnSampleHook(Sample s)
        {
            // 串口获取 T 时刻的遥测/SBUS 帧 -> 地面站写 T（及字段）当前值；控制参数作为常量
            bool showDetected = false;
            // showMsg records whether new fields appeared, and shot holds the selected session, so
            // both UI updates can be posted after the lock is released.
            bool showMsg = false;
            NnSessionInfo shot = null;
            // nnLock guards nnTelemetrySeen and the session fields that NnStartCollection and
            // NnStopSessionCollection also change.
            lock (nnLock)
            {
                // 只要收到新的遥测/SBUS 字段就立刻更新，不受当前是否“选中”或在收集中的限制。
                // 这样：新开模型后仅切换或翻阅固件功能（会切换回传帧格式）时，可见输入列表即刻补出新数据项，
                // 无需先让模型转在收集状态存入一帧。
                showMsg = NnDetectFields(s);
                // 多个模型可各自从这一路数据流里录制，彼此独立（输入/参数快照、采样节奏、文件各自独立）
                for (int i = 0; i < nnSessions.Count; i++)
                {
                    NnSessionInfo si = nnSessions[i];
                    if (!si.Collecting || si.CollectWriter == null) continue;
                    // A NaN StartT means collection has just started, so the first sample after
                    // start becomes relative time zero.
                    if (double.IsNaN(si.StartT)) si.StartT = s.T;
                    // The clamp keeps time non-negative if a later sample carries an earlier T
                    // than the start sample.
                    double tRel = Math.Max(0.0, s.T - si.StartT);
                    // Every frame counts toward LinkFrames, including frames skipped by the
                    // throttle below, so the status line can compare the link rate with the write
                    // rate.
                    if (double.IsNaN(si.LinkT0)) { si.LinkT0 = tRel; si.LinkFrames = 0; }   // 链路帧率统计起点
                    si.LinkFrames++;
                    // Throttle against the last written time. At 10 Hz the interval is 0.1 s, so
                    // with LastT 0.2 a frame at 0.25 is skipped. The 1e-9 keeps a frame exactly
                    // 0.1 s later from being dropped by rounding. A LastT of negative infinity
                    // lets the first frame through, and a link slower than Hz gets every frame
                    // written.
                    if (!double.IsNegativeInfinity(si.LastT) && (tRel - si.LastT) + 1e-9 < 1.0 / si.Hz) continue;   // 采样节奏
                    // 快照：T 时刻订阅字段的真实值（字段为 NaN 的代表该路数据还没到）
                    StringBuilder line = new StringBuilder();
                    // G17 with the invariant culture round-trips doubles and always uses '.', so
                    // commas stay column separators only.
                    line.Append(tRel.ToString("G17", CultureInfo.InvariantCulture));
                    // Row order must match the header from NnStartCollection: time, inputs,
                    // outputs, input constants, output constants, updated_mask. A field that has
                    // not arrived is written as NaN.
                    for (int k = 0; k < si.CollectInputs.Length; k++) line.Append(',').Append(NnField(s, si.CollectInputs[k]).ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < si.CollectOutputs.Length; k++) line.Append(',').Append(NnField(s, si.CollectOutputs[k]).ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < si.CollectConstants.Count; k++) line.Append(',').Append(si.CollectConstants[k].Value.ToString("G17", CultureInfo.InvariantCulture));
                    for (int k = 0; k < si.CollectOutputConsts.Count; k++) line.Append(',').Append(si.CollectOutputConsts[k].Value.ToString("G17", CultureInfo.InvariantCulture));
                    // updated_mask lets a reader tell which fields were refreshed in this frame.
                    line.Append(',').Append(s.UpdatedMask.ToString(CultureInfo.InvariantCulture));
                    si.CollectWriter.WriteLine(line.ToString());
                    si.LastT = tRel;
                    si.FramesWritten++;
                    if (ReferenceEquals(si, nnCurrentSession))
                    {
                        // Only the selected session drives the status label, and only on every
                        // fifth written frame, which limits UI posts.
                        showDetected = (si.FramesWritten % 5 == 0);
                        shot = si;
                    }
                }
            }
            // The input list is rebuilt only when a new field name appeared, and only once its
            // handle exists, because BeginInvoke needs one.
            if (showMsg && nnInputList != null && !nnInputList.IsDisposed && nnInputList.IsHandleCreated)
            {
                bool shouldSchedule;
                lock (nnLock)
                {
                    // Telemetry arrives much faster than WinForms can usefully rebuild a checkbox list.
                    // Keep only one pending refresh instead of queueing a fresh list for every packet.
                    shouldSchedule = !nnCollectListDirty;
                    if (shouldSchedule) nnCollectListDirty = true;
                }
                if (shouldSchedule)
                {
                    // The delegate clears the flag first so later new fields can schedule again.
                    // It skips the rebuild while any session collects, because the lists are
                    // disabled then and their checked items were already snapshotted. Exceptions
                    // from posting are swallowed.
                    try { nnInputList.BeginInvoke(new MethodInvoker(delegate { lock (nnLock) nnCollectListDirty = false; foreach (var si in nnSessions) if (si.Collecting) return; NnRefreshInputList(); })); } catch { }
                }
            }
            if (showDetected && shot != null && nnStatus != null && !nnStatus.IsDisposed && nnStatus.IsHandleCreated)
            {
                // The delegate reads these session fields later on the UI thread without the lock,
                // so the numbers may come from a slightly later frame.
                var captured = shot;
                try
                {
                    nnStatus.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (nnStatus.IsDisposed) return;
                        double tr = captured.LastT;
                        // Link rate counts the intervals between received frames. For example, 101
                        // frames with LinkT0 at 0 and tr at 2.0 give 50 Hz. The write rate is
                        // FramesWritten/tr, so 40 frames over 2.0 s gives 20 Hz. Both stay 0 for
                        // the first 0.5 s, and the floor avoids dividing by zero.
                        double link = tr > 0.5 ? (captured.LinkFrames - 1) / Math.Max(1e-9, tr - captured.LinkT0) : 0;
                        double actual = tr > 0.5 ? captured.FramesWritten / Math.Max(1e-9, tr) : 0;
                        string msg = "● 正在收集… 已写 " + captured.FramesWritten + " 帧 / " + tr.ToString("F1", CultureInfo.InvariantCulture) + " s　设定 " + captured.Hz.ToString("G3", CultureInfo.InvariantCulture) + " Hz｜实际写 " + actual.ToString("F1", CultureInfo.InvariantCulture) + " Hz";
                        // When the set rate is more than 5% above the link rate, for example 100
                        // Hz against 50 Hz, every link frame is already being written, and only a
                        // lower setting thins the data.
                        if (link > 0 && captured.Hz > link * 1.05) msg += "｜链路仅 " + link.ToString("F1", CultureInfo.InvariantCulture) + " Hz，已按链路全录（调低设定才会抽稀）";
                        nnStatus.Text = msg;
                    }));
                }
                catch { }
            }
        }
        /// <summary>
        /// Adds the field names implied by the frame id and updated-mask bits. It returns true when
        /// the Count of nnTelemetrySeen grew during the call. It is called with nnLock held.
        /// </summary>
        private bool NnDetectFields(Sample s)
        {
            // 返回是否有新字段（用于触发输入列表刷新）
            int before = nnTelemetrySeen.Count;
            int fid = s.FrameId; int um = s.UpdatedMask;
            // Frames 1, 3 and 241–252 flag attitude in bit 0 and body rates in bit 1.
            if (fid == 1 || fid == 3 || (fid >= 241 && fid <= 252))
            {
                if ((um & 1) != 0) AddSeen3("roll", "pitch", "yaw");
                if ((um & 2) != 0) AddSeen3("rate_roll", "rate_pitch", "rate_yaw");
            }
            if (fid == 1 && (um & 64) != 0) { nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); }
            if (fid == 2) { AddSeen3("accel_x", "accel_y", "accel_z"); AddSeen3("rate_roll", "rate_pitch", "rate_yaw"); AddSeen3("mag_x", "mag_y", "mag_z"); }
            // Frame 3 with bit 5 adds the SBUS fields, including channels sbus1 to sbus10.
            if (fid == 3 && (um & 32) != 0) { nnTelemetrySeen.Add("sbus_active"); AddSeen3("target_roll", "target_pitch", "target_yaw"); for (int i = 1; i <= 10; i++) nnTelemetrySeen.Add("sbus" + i); }
            if (fid == 5) { nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); }
            if (fid == 7) AddSeen3("vx", "vy", "vz");
            if (fid == 33) AddSeen3("torque_roll", "torque_pitch", "torque_yaw");
            if (fid == 48) { nnTelemetrySeen.Add("latitude"); nnTelemetrySeen.Add("longitude"); nnTelemetrySeen.Add("altitude"); nnTelemetrySeen.Add("position_z_m"); AddSeen3("vx", "vy", "vz"); }
            if (fid == 51) { nnTelemetrySeen.Add("position_x_m"); nnTelemetrySeen.Add("position_y_m"); nnTelemetrySeen.Add("position_z_m"); nnTelemetrySeen.Add("altitude"); }
            if (fid == 240) { nnTelemetrySeen.Add("pwm_pe9_us"); nnTelemetrySeen.Add("pwm_pe11_us"); nnTelemetrySeen.Add("pwm_pd12_us"); nnTelemetrySeen.Add("pwm_pd13_us"); }
            if (fid >= 241 && fid <= 252)
            {
                if ((um & 8) != 0) AddSeen3("torque_roll", "torque_pitch", "torque_yaw");
                // Mask bits 8–19 map to user1 to user12. For example, bit 10 (value 1024) adds
                // user3.
                for (int u = 0; u < 12; u++) if ((um & (1 << (8 + u))) != 0) nnTelemetrySeen.Add("user" + (u + 1));
            }
            return nnTelemetrySeen.Count > before;
        }
        private void AddSeen3(string a, string b, string c) { nnTelemetrySeen.Add(a); nnTelemetrySeen.Add(b); nnTelemetrySeen.Add(c); }
        /// <summary>
        /// The same button starts and stops collection. Starting requires a selected session and an
        /// open serial port.
        /// </summary>
        private void NnStartCollection(object sender, EventArgs e)
        {
            NnSessionInfo cur = nnCurrentSession;
            if (cur == null) { StationMessageBox.Show("请先点击“新开模型”，再开始收集数据。", Text); return; }
            if (cur.Collecting) { NnStopCollection(false); return; }
            if (!serial.IsOpen) { StationMessageBox.Show("请先连接飞控串口。神经网络数据集只写入真实电路板回传数据。", Text); return; }
            // Refreshing first makes the checked items reflect the fields seen so far before they
            // are snapshotted.
            NnRefreshInputList();
            List<string> ins = new List<string>();
            List<KeyValuePair<string, double>> consts = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < nnInputList.Items.Count; i++)
            {
                if (!nnInputList.GetItemChecked(i)) continue;
                var it = (NnTrainColumnItem)nnInputList.Items[i];
                // Checked inputs come in three kinds by prefix: const_ for custom constants, pd_
                // for board PD parameters, and anything else for a live telemetry field name.
                if (it.Name.StartsWith("const_", StringComparison.Ordinal))
                {
                    // 收集时输入开关快照需要当前值作为常量
                    string constName = it.Name.Substring(6);
                    // The constant's current value is captured here and written unchanged into
                    // every row.
                    KeyValuePair<string, double> kv = nnCollectConsts.First(k => k.Key == constName);
                    consts.Add(new KeyValuePair<string, double>(kv.Key, kv.Value));
                }
                else if (it.Name.StartsWith("pd_", StringComparison.Ordinal))
                {
                    // PD 参数作为固定常量输入（学习板载 PD 输出与 PD 参数的关系）
                    string pdName = it.Name.Substring(3);
                    // FirstOrDefault gives a pair with a null Key when no parameter matches, and
                    // that item is then skipped.
                    KeyValuePair<string, double> kv = NnBoardPdParams().FirstOrDefault(k => k.Key == pdName);
                    if (kv.Key != null) consts.Add(new KeyValuePair<string, double>(kv.Key, kv.Value));
                }
                else ins.Add(it.Name);
            }
            if (ins.Count + consts.Count == 0) { StationMessageBox.Show("请至少选择一个输入字段或添加自定义变量（输入逐时刻记录，学变化率后积分）。", Text); return; }
            List<string> outs = new List<string>();
            List<KeyValuePair<string, double>> outConsts = new List<KeyValuePair<string, double>>();
            // 输出列也保持文件列顺序，与 nnOutputList 一致
            List<KeyValuePair<string, double>> pdDefs = NnBoardPdParams();
            for (int i = 0; i < nnOutputList.Items.Count; i++)
            {
                if (!nnOutputList.GetItemChecked(i)) continue;
                var it = (NnTrainColumnItem)nnOutputList.Items[i];
                if (it.Name.StartsWith("pd_", StringComparison.Ordinal))
                {
                    // PD 参数列不能同时出现在输入和输出里；已是输入则跳过
                    string pdName = it.Name.Substring(3);
                    // A PD parameter already taken as an input is not added again as an output,
                    // which keeps const_ column names unique.
                    if (!consts.Any(k => k.Key == pdName))
                    {
                        KeyValuePair<string, double> kv = pdDefs.FirstOrDefault(k => k.Key == pdName);
                        if (kv.Key != null) outConsts.Add(new KeyValuePair<string, double>(kv.Key, kv.Value));
                    }
                }
                else outs.Add(it.Name);
            }
            if (outs.Count + outConsts.Count == 0) { StationMessageBox.Show("请至少选择一个输出字段（回传信息或板卡参数）。", Text); return; }
            Directory.CreateDirectory(NnSessionDataDir);
            string raw = nnDatasetNameBox.Text.Trim();
            // An empty name falls back to a timestamped default.
            if (raw.Length == 0) raw = "数据集_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Commas, quotes and line breaks are removed so the name cannot break the CSV or JSON.
            // Characters invalid in file names then become '_'.
            raw = raw.Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
            foreach (char bad in Path.GetInvalidFileNameChars()) raw = raw.Replace(bad, '_');
            string path = Path.Combine(NnSessionDataDir, raw + ".csv");
            // Existing files are never overwritten. The name tries raw.csv, then raw_N2.csv,
            // raw_N3.csv and so on.
            int n = 2; while (File.Exists(path)) { path = Path.Combine(NnSessionDataDir, raw + "_N" + n + ".csv"); n++; }
            StringBuilder header = new StringBuilder("time");
            for (int k = 0; k < ins.Count; k++) header.Append(',').Append(ins[k]);
            for (int k = 0; k < outs.Count; k++) header.Append(',').Append(outs[k]);
            for (int k = 0; k < consts.Count; k++) header.Append(",const_").Append(consts[k].Key);
            // 记为常量的输出（PD 参数等）：数值固定，以 const_ 列写入
            for (int k = 0; k < outConsts.Count; k++) header.Append(",const_").Append(outConsts[k].Key);
            header.Append(",updated_mask");
            lock (nnLock)
            {
                // The CSV is written as UTF-8 with a BOM. AutoFlush pushes each row to disk as it
                // is written.
                cur.CollectWriter = new StreamWriter(path, false, new UTF8Encoding(true));
                cur.CollectWriter.AutoFlush = true;
                cur.CollectWriter.WriteLine(header.ToString());
                // The session is reset under nnLock so NnSampleHook never sees a half-armed
                // session. Collecting is set only after the writer and column arrays are in place.
                cur.Hz = (double)nnHzBox.Value;
                // A NaN StartT and a LastT of negative infinity make the next sample become time
                // zero and be written.
                cur.StartT = double.NaN;
                cur.LastT = double.NegativeInfinity;
                cur.FramesWritten = 0;
                cur.CollectCsvPath = path;
                cur.CollectMetaPath = Path.ChangeExtension(path, ".json");
                cur.CollectInputs = ins.ToArray();
                cur.CollectOutputs = outs.ToArray();
                cur.CollectConstants = consts;
                cur.CollectOutputConsts = outConsts;
                cur.Collecting = true;
            }
            cur.State = "收集中";
            nnCollectButton.Text = "停止并保存"; SetButtonState(nnCollectButton, "positive");
            // Column choices, name and rate are locked while collecting, because rows must keep
            // matching the header.
            nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled = false; nnAddInputConst.Enabled = nnDelInputConst.Enabled = false;
            nnStatus.ForeColor = Color.Lime; nnStatus.Text = "● 正在收集…"; NnRefreshSessions();
        }
        /// <summary>
        /// Stops only the selected session, and only if it is collecting.
        /// </summary>
        private void NnStopCollection(bool quiet) { NnSessionInfo cur = nnCurrentSession; if (cur != null && cur.Collecting) NnStopSessionCollection(cur, quiet); }

        /// <summary>
        /// Disarms and closes the writer under the lock. The metadata JSON is written after the
        /// lock is released, so the sample path is not blocked by file I/O.
        /// </summary>
        private void NnStopSessionCollection(NnSessionInfo session, bool quiet)
        {
            string csv; string meta; int count; double dur;
            lock (nnLock)
            {
                // Returns early if the session is no longer collecting, so a second stop does
                // nothing.
                if (!session.Collecting) return;
                session.Collecting = false;
                if (session.CollectWriter != null) { session.CollectWriter.Dispose(); session.CollectWriter = null; }
                csv = session.CollectCsvPath; meta = session.CollectMetaPath; count = session.FramesWritten;
                // Duration is the last written relative time, or 0 if no row was written.
                dur = double.IsNegativeInfinity(session.LastT) ? 0 : session.LastT;
            }
            session.CollectCsvPath = ""; session.CollectMetaPath = "";
            // Without a CSV on disk, no metadata is written.
            if (string.IsNullOrEmpty(csv) || !File.Exists(csv)) return;
            var constList = new List<object>();
            // Each constant is recorded with its name, its const_ column and its fixed value.
            foreach (KeyValuePair<string, double> kv in session.CollectConstants) constList.Add(new Dictionary<string, object> { { "name", kv.Key }, { "column", "const_" + kv.Key }, { "value", kv.Value } });
            foreach (KeyValuePair<string, double> kv in session.CollectOutputConsts) constList.Add(new Dictionary<string, object> { { "name", kv.Key }, { "column", "const_" + kv.Key }, { "value", kv.Value } });
            // input_columns holds time, the inputs and the input constants. output_columns holds
            // the outputs and the output constants. columns repeats the full CSV header order.
            var inCols = new List<object> { "time" }; inCols.AddRange(session.CollectInputs); foreach (KeyValuePair<string, double> kv in session.CollectConstants) inCols.Add("const_" + kv.Key);
            var outCols = new List<object>(session.CollectOutputs); foreach (KeyValuePair<string, double> kv in session.CollectOutputConsts) outCols.Add("const_" + kv.Key);
            var cols = new List<object> { "time" }; cols.AddRange(session.CollectInputs); cols.AddRange(session.CollectOutputs);
            foreach (KeyValuePair<string, double> kv in session.CollectConstants) cols.Add("const_" + kv.Key);
            foreach (KeyValuePair<string, double> kv in session.CollectOutputConsts) cols.Add("const_" + kv.Key);
            cols.Add("updated_mask");
            // NnRefreshDatasetList later reads name, frame_count, end_time, input_columns and
            // output_columns back from this file.
            try { var meta0 = new Dictionary<string, object> { { "format", "nn_dataset_v1" }, { "name", Path.GetFileNameWithoutExtension(csv) }, { "created", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") }, { "start_time", 0.0 }, { "end_time", dur }, { "frame_count", count }, { "sample_rate_hz", session.Hz }, { "input_columns", inCols }, { "output_columns", outCols }, { "constant_columns", constList }, { "columns", cols } };
                File.WriteAllText(meta, new JavaScriptSerializer().Serialize(meta0), new UTF8Encoding(false));
            } catch (Exception ex) { if (!quiet) StationMessageBox.Show("数据集已保存但元数据写入失败：" + ex.Message, Text); }
            if (session.State == "收集中") session.State = "未训练";
            // The collection controls are restored only when the stopped session is the one
            // currently shown.
            if (nnCollectButton != null && !nnCollectButton.IsDisposed && ReferenceEquals(session, nnCurrentSession))
            {
                nnCollectButton.Text = "开始收集"; SetButtonState(nnCollectButton, "normal");
                nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled = true; nnAddInputConst.Enabled = nnDelInputConst.Enabled = true;
                nnStatus.ForeColor = Color.White; nnStatus.Text = "已保存：" + Path.GetFileName(csv) + "（" + count + " 帧 / " + dur.ToString("F1", CultureInfo.InvariantCulture) + " s）";
                NnRefreshDatasetList(); NnRefreshTrainSummary(); NnRefreshTrainSets(); NnPopulateTrainColumns(); NnUpdateSessionLabel();
            }
            if (!quiet) ShowSuccessNotice("数据集已保存：" + Path.GetFileName(csv));
        }
        /// <summary>
        /// Lists every JSON file in the session data folder. A file that fails to parse, or lacks
        /// one of the keys read here, is skipped silently.
        /// </summary>
        private void NnRefreshDatasetList()
        {
            if (nnDatasetList == null || nnDatasetList.IsDisposed) return;
            nnDatasetList.Items.Clear();
            if (string.IsNullOrEmpty(nnSessionDir) || !Directory.Exists(NnSessionDataDir)) return;
            // The default JSON length limit is raised so large metadata files still parse.
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            foreach (string jf in Directory.GetFiles(NnSessionDataDir, "*.json"))
            {
                try
                {
                    Dictionary<string, object> m = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(jf));
                    int cnt = Convert.ToInt32(m["frame_count"], CultureInfo.InvariantCulture);
                    double dur = Convert.ToDouble(m["end_time"], CultureInfo.InvariantCulture);
                    string ic = string.Join(",", NnJson.Arr(m["input_columns"]).Select(o => o.ToString()).ToArray());
                    string oc = string.Join(",", NnJson.Arr(m["output_columns"]).Select(o => o.ToString()).ToArray());
                    string text = m["name"] + "  |  " + cnt + " 帧  |  " + dur.ToString("F1", CultureInfo.InvariantCulture) + " s  |  输入:" + ic + "  输出:" + oc;
                    // The item keeps the JSON path, and NnDeleteDataset derives the CSV path from
                    // it.
                    nnDatasetList.Items.Add(new NnDatasetItem { Path = jf, Text = text });
                }
                catch { }
            }
        }

        private void NnUpdateDatasetActions()
        {
            // With no tabs control present, the first tab counts as selected.
            bool tabsOk = nnDatasetLibraryTabs == null || nnDatasetLibraryTabs.SelectedIndex == 0;
            bool hasSelection = nnDatasetList != null && nnDatasetList.SelectedItem is NnDatasetItem;
            // 删除/分享/导出统一常亮：数据集是共享文件，不按当前选中模型置灰。
            foreach (Button b in new[] { nnShareDataset, nnExportDataset, nnDeleteDataset })
                if (b != null) { b.Enabled = true; SetButtonState(b, (tabsOk && hasSelection) ? "positive" : "normal"); }
        }

        private void NnOpenDatasetDirectory(bool shared)
        {
            string path = shared ? NnSharedDatasetDir : NnSessionDataDir;
            if (string.IsNullOrEmpty(path)) { StationMessageBox.Show("请先新建或选择一个模型。", Text); return; }
            // The folder is created first so Explorer always opens an existing folder. The path is
            // quoted so spaces survive.
            try { Directory.CreateDirectory(path); System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\""); }
            catch (Exception ex) { StationMessageBox.Show("打开目录失败：" + ex.Message, Text); }
        }
        private void NnDeleteDataset(object sender, EventArgs e)
        {
            NnDatasetItem it = nnDatasetList.SelectedItem as NnDatasetItem;
            if (it == null) { StationMessageBox.Show("请先在列表中选择一组数据集。", Text); return; }
            if (StationMessageBox.Show("确定删除数据集：" + Path.GetFileNameWithoutExtension(it.Path) + "？（CSV 与元数据一并删除）", Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Yes) return;
            // The JSON is deleted before the CSV, so if deleting the JSON fails, the CSV is left
            // in place.
            try { File.Delete(it.Path); string csv = Path.ChangeExtension(it.Path, ".csv"); if (File.Exists(csv)) File.Delete(csv); }
            catch (Exception ex) { StationMessageBox.Show("删除失败：" + ex.Message, Text); }
            // The lists are refreshed whether or not the delete succeeded.
            NnRefreshDatasetList(); NnRefreshTrainSummary(); NnRefreshTrainSets(); NnPopulateTrainColumns(); NnUpdateSessionLabel();
        }
    }
}
