/*
 * Runs the neural-network data-collection tab: it builds the tab's controls and lays them out, and
 * it packs, deletes and switches between model sessions (NnSessionInfo). Each session keeps its
 * own input/output selections, custom constants, sampling rate and dataset name.
 * NnSaveCollectConfig copies the UI into the current session, and NnSelectSession loads it back
 * under the nnRestoringConfig flag so the restore does not save itself. NnRefreshInputList
 * rebuilds both parameter lists from telemetry fields already seen, board PD parameters read from
 * the parameter grid, and the custom constants, and keeps earlier checks by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Refuses to pack when there is no current session, while it is collecting, or while a
        /// training process is attached. The check for a trained model runs before the metadata is
        /// written and only changes the closing notice. If the write fails, the method returns
        /// before Packed or State change, so a failed pack leaves the session as it was.
        /// </summary>
        private void NnPackModel(object sender, EventArgs e) {
            NnSessionInfo s = nnCurrentSession;
            if (s == null) { StationMessageBox.Show("请先点击“新开模型”。", Text); return; }
            if (s.Collecting) { StationMessageBox.Show("请先停止当前数据收集，再打包模型。", Text); return; }
            if (s.TrainProcess != null) { StationMessageBox.Show("该模型正在后台训练中，请先点击“中断训练”再打包。", Text); return; }
            bool hasModel = File.Exists(Path.Combine(s.Dir, "model.json"));
            try {
                // "created" and "packed" both get the current time, and dataset_count is the
                // number of *.csv files in NnSessionDataDir, or 0 if that directory is missing.
                Dictionary<string, object> meta = new Dictionary<string, object> {
                    { "format", "nn_session_v1" }, { "name", s.Name }, { "status", "completed" },
                    { "created", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") }, { "packed", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
                    { "dataset_count", Directory.Exists(NnSessionDataDir) ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length : 0 }
                };
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(NnSessionJson, new JavaScriptSerializer().Serialize(meta), new UTF8Encoding(false));
            } catch (Exception ex) { StationMessageBox.Show("打包失败：" + ex.Message, Text); return; }
            s.Packed = true;
            // State mapping: "训练完成" becomes "已打包", "已中断" becomes "已打包（中断）", and any other state
            // becomes "已打包（未训练）".
            if (s.State == "训练完成") s.State = "已打包";
            else if (s.State == "已中断") s.State = "已打包（中断）";
            else s.State = "已打包（未训练）";
            NnRefreshSessions();
            NnRefreshModels();
            ShowSuccessNotice("模型已打包：" + s.Name + (hasModel ? "（含训练好的模型，可在“模型推理”中选择加载）" : "（无训练模型，仅有数据集）"));
        }
                /// <summary>
                /// Works on the item selected in the left list, which need not be nnCurrentSession.
                /// The directory is deleted first, so if Directory.Delete throws, the session stays
                /// in nnSessions and the UI is not refreshed.
                /// </summary>
                private void NnDeleteSession(object sender, EventArgs e) {
            // 删除的是左侧选中的模型（不能误删正在收集的当前模型）
            NnSessionInfo s = nnSessionList.SelectedItem as NnSessionInfo;
            if (s == null) { StationMessageBox.Show("请先在左侧列表选择要删除的模型。", Text); return; }
            if (s.TrainProcess != null) { StationMessageBox.Show("该模型正在训练中，请先中断训练再删除。", Text); return; }
            if (StationMessageBox.Show("确定删除模型 " + s.Name + " ？（其全部数据、模型文件将被删除，不可恢复）", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // 仅删除该模型自己的目录，绝不触碰其他模型或任何现有文件
            try { Directory.Delete(s.Dir, true); } catch (Exception ex) { StationMessageBox.Show("删除失败：" + ex.Message, Text); return; }
            nnSessions.Remove(s);
            if (ReferenceEquals(nnCurrentSession, s)) {
                // If the deleted session was the current one, the last remaining session becomes
                // current. Example: with [A, B, C] and B current, deleting B makes C current.
                // Deleting the only session leaves null.
                nnCurrentSession = nnSessions.Count > 0 ? nnSessions[nnSessions.Count - 1] : null;
            }
            NnRefreshSessions();
            // The argument is the same object as nnCurrentSession, so NnSelectSession skips its
            // save step. The UI still holds the deleted session's choices, and skipping the save
            // stops them from overwriting the new current session. The UI is then reloaded from
            // that session.
            NnSelectSession(nnCurrentSession);
            NnRefreshModels();
        }
        /// <summary>
        /// Returns early if the tab has not been built or the list is disposed. The list is rebuilt
        /// in nnSessions order and the current session is reselected by reference, not by name.
        /// </summary>
        private void NnRefreshSessions() {
            if (nnSessionList == null || nnSessionList.IsDisposed) return;
            nnSessionList.Items.Clear();
            foreach (NnSessionInfo s in nnSessions) {
                nnSessionList.Items.Add(s);
                if (ReferenceEquals(s, nnCurrentSession)) nnSessionList.SelectedIndex = nnSessionList.Items.Count - 1;
            }
            NnUpdateSessionLabel();
        }
        // 在切换 / 新建 / 删除模型之前，把当前 UI 选择写回原 session，避免对象标识变化后丢失 CustomConsts。
        private void NnSaveCollectConfig() {
            // TextChanged and ValueChanged call this synchronously while NnSelectSession is
            // restoring. The flag stops a half-restored UI from being written back into the
            // session.
            if (nnRestoringConfig || nnCurrentSession == null) return;
            NnSessionInfo s = nnCurrentSession;
            // Selections are rebuilt from the checked rows only, so a name the session held but
            // the list no longer shows is dropped here.
            s.InputSel.Clear(); s.OutputSel.Clear();
            if (nnInputList != null) for (int i = 0; i < nnInputList.Items.Count; i++) if (nnInputList.GetItemChecked(i)) s.InputSel.Add(((NnTrainColumnItem)nnInputList.Items[i]).Name);
            if (nnOutputList != null) for (int i = 0; i < nnOutputList.Items.Count; i++) if (nnOutputList.GetItemChecked(i)) s.OutputSel.Add(((NnTrainColumnItem)nnOutputList.Items[i]).Name);
            s.CustomConsts.Clear();
            s.CustomConsts.AddRange(nnCollectConsts);
            // Each control is null-checked because this can run before BuildNnCollectTab has
            // created all of them.
            if (nnHzBox != null) s.CollectHz = (double)nnHzBox.Value;
            if (nnDatasetNameBox != null) s.DatasetName = nnDatasetNameBox.Text;
        }
        /// <summary>
        /// The order matters. The outgoing session is saved only when switching to a different
        /// object, nnCurrentSession is reassigned, the dependent views and train buttons are
        /// refreshed, and then the collect settings are restored under nnRestoringConfig. Passing
        /// null clears everything to defaults (20 Hz, empty name, nothing checked).
        /// </summary>
        private void NnSelectSession(NnSessionInfo session) {
            // 模型切换必须先保存旧模型配置，再加载新模型，避免把自定义变量 / 频率 / 名称错绑到其他模型
            if (nnCurrentSession != null && !ReferenceEquals(nnCurrentSession, session)) NnSaveCollectConfig();
            nnCurrentSession = session;
            NnUpdateSessionLabel();
            if (nnCurrentLibraryPath != null) nnCurrentLibraryPath.Text = session == null ? "尚未开始模型" : NnSessionDataDir;
            NnRefreshDatasetList();
            NnRefreshTrainSummary();   // 右下角 + 训练页的数据集数量
            NnRefreshTrainSets();
            NnPopulateTrainColumns();
            if (nnTrainOutput != null && !nnTrainOutput.IsDisposed) nnTrainOutput.Text = (session == null || session.LogText.Length == 0) ? "训练日志显示在这里。" : session.LogText;
            if (nnTrainButton != null) nnTrainButton.Enabled = session == null || session.TrainProcess == null;
            if (nnInterruptButton != null) nnInterruptButton.Enabled = session != null && session.TrainProcess != null;
            if (nnProgressBar != null) nnProgressBar.Value = session == null ? 0 : (int)Math.Min(100, session.Progress);
            // 数据收集页：从该模型恢复上次的 hz / 输入-输出选择 / 自定义变量 / 数据集名称
            nnRestoringConfig = true;
            try {
                // nnCollectConsts must be replaced before NnRefreshInputList, because that method
                // builds the const_ rows from it.
                nnCollectConsts.Clear();
                if (session != null) nnCollectConsts.AddRange(session.CustomConsts);
                NnRefreshInputList();   // 列表项 = 回传字段 + 当前自定义变量
                if (nnOutputList != null) for (int i = 0; i < nnOutputList.Items.Count; i++) nnOutputList.SetItemChecked(i, session != null && session.OutputSel.Contains(((NnTrainColumnItem)nnOutputList.Items[i]).Name));
                // NnRefreshInputList checks every const_ row, so this pass unchecks any that are
                // not in the session's InputSel. Names with no matching row are not shown.
                if (nnInputList != null) for (int i = 0; i < nnInputList.Items.Count; i++) nnInputList.SetItemChecked(i, session != null && session.InputSel.Contains(((NnTrainColumnItem)nnInputList.Items[i]).Name));
                // A stored rate that NumericUpDown rejects throws on assignment; the exception is
                // swallowed and the box keeps its previous value.
                if (nnHzBox != null) { try { nnHzBox.Value = (decimal)(session == null ? 20 : session.CollectHz); } catch { } }
                if (nnDatasetNameBox != null) nnDatasetNameBox.Text = session == null ? "" : session.DatasetName;
            } finally { nnRestoringConfig = false; }
            if (nnCollectButton != null) {
                bool collecting = session != null && session.Collecting;
                nnCollectButton.Text = collecting ? "停止并保存" : "开始收集";
                SetButtonState(nnCollectButton, collecting ? "positive" : "normal");
                // Selection, name, rate and constant editing stay locked while the selected
                // session is collecting.
                nnInputList.Enabled = nnOutputList.Enabled = nnDatasetNameBox.Enabled = nnHzBox.Enabled = nnAddInputConst.Enabled = nnDelInputConst.Enabled = !collecting;
                if (nnStatus != null) {
                    if (collecting) {
                        // 收集独立运行：选中任何模型都保留其收集状态（可继续收集不同模型，各自独立）
                        nnStatus.ForeColor = Color.Lime;
                        // The frame count is a snapshot taken at selection time.
                        nnStatus.Text = "● 正在收集… 已写 " + session.FramesWritten + " 帧";
                    } else {
                        // When not collecting, only the colour is reset and the previous status
                        // text is left.
                        nnStatus.ForeColor = Color.White;
                    }
                }
            }
        }

        /// <summary>
        /// Collecting sessions are gathered into a separate list first, so the stop calls never run
        /// while nnSessions is being enumerated. quiet is passed through to each stop.
        /// </summary>
        void NnStopAllCollections(bool quiet) {
            List<NnSessionInfo> collecting = new List<NnSessionInfo>();
            foreach (NnSessionInfo s in nnSessions) if (s.Collecting) collecting.Add(s);
            foreach (NnSessionInfo s in collecting) NnStopSessionCollection(s, quiet);
        }
        private void NnUpdateSessionLabel() {
            if (nnSessionLabel == null || nnSessionLabel.IsDisposed) return;
            if (nnCurrentSession == null) {
                nnSessionLabel.Text = "当前模型：未开始（请先点击“新开模型”）";
                return;
            }
            int count = Directory.Exists(NnSessionDataDir) ? Directory.GetFiles(NnSessionDataDir, "*.csv").Length : 0;
            string pos = nnCurrentSession.State == "训练中" ? ("　● 训练中 " + (int)Math.Min(100, nnCurrentSession.Progress) + "%") : ("　" + nnCurrentSession.State);
            nnSessionLabel.Text = "当前模型：" + nnCurrentSession.Name + "　|　数据集 " + count + " 组" + pos;
        }
        /// <summary>
        /// Creates the controls, wires their handlers, and lays the page out in three columns:
        /// inputs, outputs, and collection settings above the dataset libraries. NnRefreshInputList
        /// runs before nnCollectDetectLabel exists, and its null check covers that.
        /// </summary>
        private void BuildNnCollectTab(TabPage page) {
            nnInputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12f) };
            nnOutputList = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 12f) };
            // 勾选输入/输出后立即写回会话（避免切走再回来丢失）
            nnInputList.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke(new MethodInvoker(NnSaveCollectConfig)); };
            nnOutputList.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke(new MethodInvoker(NnSaveCollectConfig)); };
            NnRefreshInputList();
            nnDatasetNameBox = new TextBox { Text = "", Font = new Font("Microsoft YaHei UI", 12f) };
            nnDatasetNameBox.TextChanged += delegate { NnSaveCollectConfig(); };
            nnHzBox = D(20, 1, 500, 1, 0);
            nnHzBox.ValueChanged += delegate { NnSaveCollectConfig(); };
            nnCollectButton = B("开始收集", NnStartCollection);
            nnStatus = L("未开始收集", 12f, Color.Silver);
            nnStatus.AutoSize = false;
            // Rejects a name that already exists, so each const_ row maps to exactly one constant.
            // The rebuilt list shows the new row checked, and that check is then saved to the
            // session.
            nnAddInputConst = B("＋ 添加自定义变量", delegate {
                string name; double val;
                if (!NnAskCustomValue(out name, out val)) return;
                if (nnCollectConsts.Any(k => k.Key == name)) { StationMessageBox.Show("该自定义变量已存在：" + name, Text); return; }
                nnCollectConsts.Add(new KeyValuePair<string, double>(name, val));
                NnRefreshInputList(); NnSaveCollectConfig();
                ShowSuccessNotice("已添加自定义变量：自定义 " + name + " = " + val + "（作为输入，随收集写入数据）");
            });
            SetButtonState(nnAddInputConst, "positive");
            // Only checked rows named "const_…" are removed. The 6-character prefix is stripped to
            // get the key, so "const_mass" removes the constant "mass". Checked telemetry and pd_
            // rows are ignored.
            nnDelInputConst = B("－ 删除选中自定义", delegate {
                List<string> toRemove = new List<string>();
                for (int i = 0; i < nnInputList.Items.Count; i++) {
                    if (!nnInputList.GetItemChecked(i)) continue;
                    NnTrainColumnItem it = (NnTrainColumnItem)nnInputList.Items[i];
                    if (it.Name.StartsWith("const_", StringComparison.Ordinal)) toRemove.Add(it.Name.Substring(6));
                }
                if (toRemove.Count == 0) { StationMessageBox.Show("请先在输入列表中勾选要删除的自定义变量。", Text); return; }
                nnCollectConsts.RemoveAll(kv => toRemove.Contains(kv.Key));
                NnRefreshInputList(); NnSaveCollectConfig();
                ShowSuccessNotice("已删除选中自定义变量。");
            });
            nnRefreshList = B("刷新列表", delegate { NnRefreshInputList(); NnRefreshDatasetList(); });
            nnRefreshParams = B("刷新参数列表", delegate { NnRefreshInputList(); });
            nnDeleteDataset = B("删除选中数据集", NnDeleteDataset);
            nnImportCsv = B("导入 CSV 到共享库", NnImportSharedCsv);
            nnShareDataset = B("发布到共享库", NnShareSelectedDataset);
            nnExportDataset = B("导出本地副本", NnExportSelectedDataset);
            nnDatasetActions = new FlowLayoutPanel { WrapContents = true, AutoScroll = false, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
            foreach (Button b in new[] { nnRefreshList, nnImportCsv, nnShareDataset, nnExportDataset, nnDeleteDataset }) {
                // The import button is 186 wide and the delete button 160; the others are 146.
                b.Width = ReferenceEquals(b, nnImportCsv) ? 186 : ReferenceEquals(b, nnDeleteDataset) ? 160 : 146;
                b.Height = 46; b.Margin = new Padding(0, 0, 8, 8); nnDatasetActions.Controls.Add(b);
            }
            nnDatasetList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12f) };
            nnSharedDatasetList = new StationListBox { HorizontalScrollbar = true, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 12f) };
            // Selecting a dataset in either list switches to its library page (0 for the current
            // library, 1 for the shared one) before the action buttons update.
            nnDatasetList.SelectedIndexChanged += delegate { if (nnDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null) nnDatasetLibraryTabs.SelectedIndex = 0; NnUpdateDatasetActions(); };
            nnSharedDatasetList.SelectedIndexChanged += delegate { if (nnSharedDatasetList.SelectedIndex >= 0 && nnDatasetLibraryTabs != null) nnDatasetLibraryTabs.SelectedIndex = 1; NnUpdateDatasetActions(); };
            nnDatasetSummary = L("训练数据集库", 11f, Color.White);
            nnDatasetSummary.AutoSize = false;
            nnDatasetSummary.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            nnDatasetLibraryTabs = new ThemedTabControl {
                Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                ItemSize = new Size(150, 42), SizeMode = TabSizeMode.Fixed,
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            TabPage currentLibraryPage = new TabPage("当前模型库") { BackColor = bg, Padding = new Padding(8) };
            TabPage sharedLibraryPage = new TabPage("共享库") { BackColor = bg, Padding = new Padding(8) };
            nnCurrentLibraryPath = L("尚未开始模型", 11.5f, Color.FromArgb(145, 185, 210));
            nnCurrentLibraryPath.AutoSize = false;
            nnSharedLibraryPath = L(NnSharedDatasetDir, 11.5f, Color.FromArgb(145, 185, 210));
            nnSharedLibraryPath.AutoSize = false;
            Button openCurrentLibrary = B("打开当前库目录", delegate { NnOpenDatasetDirectory(false); });
            Button openSharedLibrary = B("打开共享库目录", delegate { NnOpenDatasetDirectory(true); });
            currentLibraryPage.Controls.Add(nnCurrentLibraryPath); currentLibraryPage.Controls.Add(openCurrentLibrary); currentLibraryPage.Controls.Add(nnDatasetList);
            sharedLibraryPage.Controls.Add(nnSharedLibraryPath); sharedLibraryPage.Controls.Add(openSharedLibrary); sharedLibraryPage.Controls.Add(nnSharedDatasetList);
            // Places the open-folder button 198 pixels from the right edge, the path label in the
            // width left beside it, and the list from y=58 to the bottom. Minimum sizes keep
            // everything visible when the page is tiny.
            MethodInvoker currentLibraryLayout = delegate {
                int w = currentLibraryPage.ClientSize.Width, h = currentLibraryPage.ClientSize.Height;
                openCurrentLibrary.SetBounds(Math.Max(8, w - 198), 6, 190, 46);
                nnCurrentLibraryPath.SetBounds(8, 8, Math.Max(80, w - 214), 42);
                nnDatasetList.SetBounds(8, 58, Math.Max(80, w - 16), Math.Max(60, h - 66));
            };
            MethodInvoker sharedLibraryLayout = delegate {
                int w = sharedLibraryPage.ClientSize.Width, h = sharedLibraryPage.ClientSize.Height;
                openSharedLibrary.SetBounds(Math.Max(8, w - 198), 6, 190, 46);
                nnSharedLibraryPath.SetBounds(8, 8, Math.Max(80, w - 214), 42);
                nnSharedDatasetList.SetBounds(8, 58, Math.Max(80, w - 16), Math.Max(60, h - 66));
            };
            currentLibraryPage.Resize += delegate { currentLibraryLayout(); };
            sharedLibraryPage.Resize += delegate { sharedLibraryLayout(); };
            nnDatasetLibraryTabs.TabPages.Add(currentLibraryPage); nnDatasetLibraryTabs.TabPages.Add(sharedLibraryPage);
            nnDatasetLibraryTabs.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                DrawUnifiedTab(nnDatasetLibraryTabs, e, e.Index == 0 ? Color.FromArgb(18, 151, 194) : Color.FromArgb(31, 158, 111));
            };
            nnDatasetLibraryTabs.SelectedIndexChanged += delegate { NnUpdateDatasetActions(); };
            // Both page layouts run once here so the controls have bounds before any Resize event
            // fires.
            currentLibraryLayout(); sharedLibraryLayout();
            Label inCaption = Caption("选择输入参数（仅列实际回传字段）");
            Label inNote = L("遥测量逐帧记录；板卡参数与自定义变量作为恒定输入。", 11.5f, Color.FromArgb(145, 185, 210));
            Label outCaption = Caption("选择输出字段（多选）");
            inCaption.AutoSize = outCaption.AutoSize = inNote.AutoSize = false;
            inCaption.TextAlign = outCaption.TextAlign = inNote.TextAlign = ContentAlignment.MiddleLeft;
            nnCollectDetectLabel = L("", 11.5f, Color.FromArgb(145, 185, 210)); nnCollectDetectLabel.AutoSize = false;
            Label nameCaption = Caption("数据集名称"); nameCaption.AutoSize = false;
            Label hzCaption = Caption("采样频率(Hz)，≤链路帧率才抽稀"); hzCaption.AutoSize = false;
            page.Controls.Add(nnDatasetLibraryTabs); page.Controls.Add(nnDatasetSummary); page.Controls.Add(nnDatasetActions);
            page.Controls.Add(nnStatus);
            page.Controls.Add(nnCollectButton); page.Controls.Add(nnHzBox); page.Controls.Add(hzCaption);
            page.Controls.Add(nnDatasetNameBox); page.Controls.Add(nameCaption);
            page.Controls.Add(nnDelInputConst); page.Controls.Add(nnAddInputConst); page.Controls.Add(nnRefreshParams);
            page.Controls.Add(nnOutputList); page.Controls.Add(nnCollectDetectLabel); page.Controls.Add(outCaption);
            page.Controls.Add(nnInputList); page.Controls.Add(inNote); page.Controls.Add(inCaption);
            // Width is taken as at least 640 and height as at least 480. Example at width 1000:
            // column = 960/3 = 320, mid = 345, right = 675, rightWidth = 310, halfWidth = max(120,
            // 315/2) = 157.
            MethodInvoker layout = delegate {
                int width = Math.Max(640, page.ClientSize.Width), height = Math.Max(480, page.ClientSize.Height);
                int column = (width - 40) / 3, right = 15 + 2 * (column + 10), rightWidth = width - right - 15;
                int halfWidth = Math.Max(120, (column - 5) / 2);
                inCaption.SetBounds(15, 4, column, 32);
                nnAddInputConst.SetBounds(15, 40, halfWidth, 40);
                nnDelInputConst.SetBounds(20 + halfWidth, 40, column - halfWidth - 5, 40);
                inNote.SetBounds(15, 84, column, 52);
                nnInputList.SetBounds(15, 140, column, Math.Max(180, height - 155));
                int mid = 15 + column + 10;
                outCaption.SetBounds(mid, 4, column, 32);
                nnRefreshParams.SetBounds(mid, 40, Math.Min(180, column), 40);
                nnCollectDetectLabel.SetBounds(mid, 84, column, 52);
                nnOutputList.SetBounds(mid, 140, column, Math.Max(180, height - 155));
                nameCaption.SetBounds(right, 6, rightWidth, 30);
                nnDatasetNameBox.SetBounds(right, 40, rightWidth, 34);
                hzCaption.SetBounds(right, 76, Math.Max(120, rightWidth - 120), 40);
                nnHzBox.SetBounds(right + Math.Max(0, rightWidth - 110), 80, 110, 30);
                nnCollectButton.SetBounds(right, 128, rightWidth, 46);
                nnStatus.SetBounds(right, 180, rightWidth, 46);
                nnDatasetSummary.SetBounds(right, 232, rightWidth, 28);
                // A right column narrower than 520 makes the wrapping action panel 170 tall
                // instead of 54, so the five buttons can fall onto several rows.
                int actionHeight = rightWidth < 520 ? 170 : 54;
                // The action panel sits at the bottom, but never above y=330. The library tabs
                // take the space between y=264 and that panel, at least 64 high.
                nnDatasetActions.SetBounds(right, Math.Max(330, height - actionHeight - 28), rightWidth, actionHeight);
                nnDatasetLibraryTabs.SetBounds(right, 264, rightWidth, Math.Max(64, height - 290 - actionHeight));
                // Each tab header takes half the tab control's client width, at least 110.
                nnDatasetLibraryTabs.ItemSize = new Size(Math.Max(110, (nnDatasetLibraryTabs.ClientSize.Width - 6) / 2), 42);
            };
            page.Resize += delegate { layout(); };
            layout();
            NnRefreshDatasetList();
        }
        // 板卡当前 PD 参数（来自参数表刷新）：作为训练输入候选；未刷新时为空
        private List<KeyValuePair<string, double>> NnBoardPdParams() {
            List<KeyValuePair<string, double>> result = new List<KeyValuePair<string, double>>();
            try {
                if (boardParameterGrid.Columns.Count == 0) SetupBoardParameterGrid();
                // Commits a cell still being edited so its value is read; a failed commit is
                // ignored.
                try { boardParameterGrid.EndEdit(); } catch { }
                foreach (DataGridViewRow row in boardParameterGrid.Rows) {
                    if (row.IsNewRow) continue;
                    // 不用 DataIndex，避免刷新后网格未完全重排时读到旧行映射；直接按参数名读值更稳
                    string name = (row.Cells["Parameter"].Value ?? "").ToString().Trim();
                    if (name.Length == 0) continue;
                    double val;
                    // Parsing uses the invariant culture without thousands separators, so "1.5" is
                    // accepted and "1,5" skips the row.
                    if (double.TryParse((row.Cells["Value"].Value ?? "").ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) result.Add(new KeyValuePair<string, double>(name, val));
                }
            } catch { }
            return result;
        }
        // 刷新“输入/输出参数”列表：来自 ANO 回传字段 + 板卡 PD 参数 + 当前自定义变量
        private void NnRefreshInputList() {
            // Checked names are remembered before the lists are cleared and reapplied to rebuilt
            // rows with the same name. A name no longer offered loses its check.
            if (nnInputList == null || nnOutputList == null) return;
            HashSet<string> oldIn = new HashSet<string>(StringComparer.Ordinal), oldOut = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < nnInputList.Items.Count; i++) if (nnInputList.GetItemChecked(i)) oldIn.Add(((NnTrainColumnItem)nnInputList.Items[i]).Name);
            for (int i = 0; i < nnOutputList.Items.Count; i++) if (nnOutputList.GetItemChecked(i)) oldOut.Add(((NnTrainColumnItem)nnOutputList.Items[i]).Name);
            string[] seen;
            List<KeyValuePair<string, double>> boardPd = NnBoardPdParams();
            // The telemetry set is copied under nnLock and the lock is released before any list
            // work.
            lock (nnLock) seen = nnTelemetrySeen.ToArray();
            nnInputList.Items.Clear(); nnOutputList.Items.Clear();
            // 遥测量：仅列出已实际回传过的字段
            for (int i = 0; i < NnColumnNames.Length; i++) {
                // Rows follow NnColumnNames order, not the order fields were seen, and each seen
                // field appears in both lists.
                if (Array.IndexOf(seen, NnColumnNames[i]) < 0) continue;
                string n = NnColumnNames[i];
                nnInputList.Items.Add(new NnTrainColumnItem { Name = n, Display = NnDisplayName(n) });
                if (oldIn.Contains(n)) nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
                nnOutputList.Items.Add(new NnTrainColumnItem { Name = n, Display = NnDisplayName(n) });
                if (oldOut.Contains(n)) nnOutputList.SetItemChecked(nnOutputList.Items.Count - 1, true);
            }
            // 板卡 PD 参数分区：每个参数作为一个恒定输入（整个数据集保持这个取值）
            foreach (KeyValuePair<string, double> pr in boardPd) {
                string cn = "pd_" + pr.Key;
                double val = pr.Value;
                // G6 keeps six significant digits, so 3.14159265 is shown as "3.14159".
                string vs = val.ToString("G6", CultureInfo.InvariantCulture);
                nnInputList.Items.Add(new NnTrainColumnItem { Name = cn, Display = "★ " + pr.Key + " = " + vs + "（板卡参数）" });
                if (oldIn.Contains(cn)) nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
                nnOutputList.Items.Add(new NnTrainColumnItem { Name = cn, Display = "★ " + pr.Key + " = " + vs + "（恒定）" });
                if (oldOut.Contains(cn)) nnOutputList.SetItemChecked(nnOutputList.Items.Count - 1, true);
            }
            // 自定义变量分区：恒定量（存于本会话，默认在输入列表中已勾选）
            foreach (KeyValuePair<string, double> cc in nnCollectConsts) {
                string cn = "const_" + cc.Key;
                nnInputList.Items.Add(new NnTrainColumnItem { Name = cn, Display = "★ 自定义 " + cc.Key });
                // Custom constants appear only in the input list and are always checked here.
                // NnSelectSession then unchecks the ones the session did not select.
                nnInputList.SetItemChecked(nnInputList.Items.Count - 1, true);
            }
            // Reports how many telemetry fields have been seen and how many board parameters were
            // read.
            if (nnCollectDetectLabel != null && !nnCollectDetectLabel.IsDisposed) nnCollectDetectLabel.Text = "已检测 ANO 回传字段 " + seen.Length + " 个，板卡参数 " + boardPd.Count + " 个（GET 可读）";
        }
    }
}
