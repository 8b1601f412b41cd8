/*
 * Starts a Python training script as a background process for the current model session and
 * follows its per-epoch output. It also lists the trained models, shows their metadata, builds an
 * input form for the selected model and runs single-point predictions. NnTrain builds a command
 * line from the checked datasets, fields and hyperparameters, then hands two callbacks to
 * RunPythonAsync: one parses progress lines and one finalises the session. Both callbacks are
 * bound to the captured session rather than to nnCurrentSession. NnRebuildInference fills
 * nnLoadedModel, nnInputBoxes and nnInputColIdx. NnReadInferenceInputs and NnInferPredict read
 * those fields back, so the rebuild must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        // ----------------------------------------------------------
        // 神经网络训练 / 推理
        // ----------------------------------------------------------
        private void NnTrain(object sender, EventArgs e)
        {
            // 每个训练任务都绑定它自己的模型目录：数据收集 / 模型推理时切换当前模型
            // 绝不能让后台训练中的进度写到错误的面板上。
            NnSessionInfo session = nnCurrentSession;
            if (session == null)
            {
                StationMessageBox.Show("请先点击“新开模型”并收集数据，再开始训练。", Text);
                return;
            }

            // TrainProcess is set only after a run starts and is cleared in the completion
            // callback, so a non-null value means this session already has a live run.
            if (session.TrainProcess != null)
            {
                StationMessageBox.Show("该模型正在后台训练中，可继续其他操作；如需重训请先中断。", Text);
                return;
            }

            int sets = 0;
            for (int i = 0; i < nnTrainSets.Items.Count; i++) if (nnTrainSets.GetItemChecked(i)) sets++;
            if (sets == 0) { StationMessageBox.Show("请先在左侧勾选至少一组数据集（默认全部勾选）。", Text); return; }

            // "time" is always the first input, so a count of one means the user checked no field
            // of their own.
            List<string> inputs = new List<string> { "time" };
            for (int i = 0; i < nnTrainInputs.Items.Count; i++) if (nnTrainInputs.GetItemChecked(i)) inputs.Add(((NnTrainColumnItem)nnTrainInputs.Items[i]).Name);
            if (inputs.Count == 1) { StationMessageBox.Show("请至少选择一个输入字段（时间 t 之外的字段）。字段列表来自勾选的数据集，收集数据后会自动出现。", Text); return; }
            List<string> outputs = new List<string>();
            for (int i = 0; i < nnTrainOutputs.Items.Count; i++) if (nnTrainOutputs.GetItemChecked(i)) outputs.Add(((NnTrainColumnItem)nnTrainOutputs.Items[i]).Name);
            if (outputs.Count == 0) { StationMessageBox.Show("请至少选择一个输出字段。", Text); return; }

            string dataDir = NnSessionDataDir;
            string sessionDir = session.Dir;
            try { Directory.CreateDirectory(sessionDir); } catch (Exception ex) { StationMessageBox.Show("无法创建模型目录：" + ex.Message, Text); return; }

            StringBuilder args = new StringBuilder();
            // Paths are wrapped in double quotes so that spaces in them survive the splitting of
            // the argument string.
            args.Append("--dataset-dir \"" + dataDir + "\"");
            if (nnTrainSets.Items.Count > 0)
            {
                List<string> names = new List<string>();
                // ChangeExtension swaps whatever extension the dataset item has for .csv, so
                // "runs/a.xyz" becomes "runs/a.csv". The names are then joined with ';' into a
                // single argument.
                for (int i = 0; i < nnTrainSets.Items.Count; i++) if (nnTrainSets.GetItemChecked(i)) names.Add(Path.ChangeExtension(((NnDatasetItem)nnTrainSets.Items[i]).Path, ".csv"));
                if (names.Count > 0) args.Append(" --files \"" + string.Join(";", names.ToArray()) + "\"");
            }
            args.Append(" --inputs " + string.Join(",", inputs.ToArray()));
            // Each extra constant becomes a "const_" column, which is the prefix
            // NnRebuildInference later labels as a constant. The "R" format and the invariant
            // culture give a round-trippable number with '.' as the decimal mark, e.g. key "m" and
            // value 0.25 become --const "const_m=0.25".
            foreach (var kv in nnExtraConsts) args.Append(" --const \"const_" + kv.Key + "=" + kv.Value.ToString("R", CultureInfo.InvariantCulture) + "\"");
            args.Append(" --outputs " + string.Join(",", outputs.ToArray()));
            // Every numeric control is cast and formatted with the invariant culture, so the
            // script sees the same text in any locale.
            args.Append(" --epochs " + ((int)nnEpochs.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --layers " + ((int)nnLayers.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --width1 " + ((int)nnWidth1.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --width2 " + ((int)nnWidth2.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --width3 " + ((int)nnWidth3.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --lr " + ((double)nnLearningRate.Value).ToString("G", CultureInfo.InvariantCulture));
            args.Append(" --wd " + ((double)nnWeightDecay.Value).ToString("G", CultureInfo.InvariantCulture));
            args.Append(" --patience " + ((int)nnPatience.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --seed " + ((int)nnSeed.Value).ToString(CultureInfo.InvariantCulture));
            args.Append(" --ensembles " + ((int)nnEnsembles.Value).ToString(CultureInfo.InvariantCulture));
            // Strategy index 2 switches to k-fold. Any other index sends a validation group count
            // clamped to at least 1.
            if (nnValStrategy.SelectedIndex == 2) args.Append(" --kfold 1"); // K 折交叉验证
            else args.Append(" --val-groups " + Math.Max(1, (int)nnValGroups.Value).ToString(CultureInfo.InvariantCulture));

            // 数据清洗：时间范围截取 / 离群点剔除（0 表示不过滤）
            if (nnFilterTimeMin.Value > 0 || nnFilterTimeMax.Value > 0)
                args.Append(" --time-range " + ((double)nnFilterTimeMin.Value).ToString("G", CultureInfo.InvariantCulture) + ":" + ((double)nnFilterTimeMax.Value).ToString("G", CultureInfo.InvariantCulture));
            // Zero sigma means no outlier filtering, so the flag is omitted.
            if (nnFilterSigma.Value > 0) args.Append(" --outlier-sigma " + ((double)nnFilterSigma.Value).ToString("G", CultureInfo.InvariantCulture));

            // 模型与指标保存到模型自己的目录（与模型一同存放）
            args.Append(" --model \"" + Path.Combine(sessionDir, "model.json") + "\"");
            // The completion callback checks this model.json path to set HasModel, and
            // NnRefreshModels uses it to decide which directories to list.
            args.Append(" --metrics \"" + Path.Combine(sessionDir, "metrics.json") + "\"");

            string script = RuntimeComponentPath("nn_training", "nn_training.py");
            if (!File.Exists(script)) { StationMessageBox.Show("缺少训练脚本：" + script, Text); return; }

            // 训练流程：每个 epoch 输出一行进度，解析出来更新该模型的进度条与列表
            int maxEpochs = Math.Max(1, (int)nnEpochs.Value);
            // The session is marked as training before the process starts, so the refreshed
            // session list already shows it.
            session.State = "训练中";
            session.Progress = 0;
            session.Interrupted = false;
            // Splitting the arguments on "--" and rejoining them with spaces drops the dashes for
            // display. For example, "--epochs 200 --lr 0.001" becomes " epochs 200  lr 0.001".
            session.LogText = "正在启动训练…" + "\r\n\r\n输入：" + string.Join(", ", inputs.ToArray()) + "\r\n输出：" + string.Join(", ", outputs.ToArray()) + "\r\n参数：" + string.Join(" ", args.ToString().Split(new[] { "--" }, StringSplitOptions.None)) + "\r\n\r\n";
            if (nnTrainOutput != null && !nnTrainOutput.IsDisposed) nnTrainOutput.Text = session.LogText;
            if (nnTrainingState != null) { nnTrainingState.ForeColor = Color.Lime; nnTrainingState.Text = "● 训练中…（后台进行，界面可继续操作）"; }
            nnTrainButton.Enabled = false;
            if (nnInterruptButton != null) nnInterruptButton.Enabled = true;
            if (nnProgressBar != null) nnProgressBar.Value = 0;
            NnRefreshSessions();

            // The callbacks write only to this captured session. They compare it with
            // nnCurrentSession before touching the shared buttons and progress bar, which other
            // sessions also use.
            NnSessionInfo captured = session;
            Process proc = RunPythonAsync(script, args.ToString(), nnTrainOutput, delegate(bool ok)
            {
                // Clearing the handle lets NnTrain start a new run and turns NnInterruptTrain into
                // a no-op for this session.
                captured.TrainProcess = null;
                // Interrupted is checked first, so a run ended by Kill is labelled interrupted
                // rather than failed.
                captured.State = captured.Interrupted ? "已中断" : (ok ? "训练完成" : "训练失败");
                // Only a successful run reaches 100. Interrupted or failed runs keep the last
                // epoch percentage, which the line callback caps at 99.
                if (ok) captured.Progress = 100;
                // HasModel depends only on whether the file exists, so an interrupted run that has
                // already written model.json still counts as having a model.
                captured.HasModel = File.Exists(Path.Combine(captured.Dir, "model.json"));
                captured.LogText = nnTrainOutput != null && !nnTrainOutput.IsDisposed ? nnTrainOutput.Text : captured.LogText;

                // 训练失败时弹出提示框，帮助用户排查原因
                if (!ok && !captured.Interrupted)
                {
                    string log = captured.LogText;
                    string tail = "";
                    if (!string.IsNullOrEmpty(log))
                    {
                        // Only the last six lines are kept, minus blank ones. With a ten-line log,
                        // i runs from 4 to 9.
                        string[] lines = log.Replace("\r", "").Split('\n');
                        for (int i = Math.Max(0, lines.Length - 6); i < lines.Length; i++)
                            if (lines[i].Trim().Length > 0) tail += lines[i].Trim() + "\r\n";
                    }
                    string hint = "";
                    // The first keyword found in the log, in this array's order, becomes the hint.
                    // The search is ordinal.
                    foreach (string kw in new[] { "训练失败", "缺少列", "没有可用的数据集", "已自动跳过", "时间筛选后数据不足", "有效相邻时刻对", "数据行过少" })
                    {
                        if (log.IndexOf(kw, StringComparison.Ordinal) >= 0) { hint = kw; break; }
                    }
                    StationMessageBox.Show("训练失败。可能原因：" + (hint.Length > 0 ? "（日志包含：" + hint + "）" : "见日志尾部。") + "\r\n\r\n常见原因：\r\n1. 该模型全部数据集无效（收集太短/缺列/时间筛选后不足）——请检查日志中的[警告]\r\n2. 各组数据收集时的输入/输出勾选不一致——缺列组会被跳过，若全部被跳过则无数据可训\r\n3. 数据全为恒值或异常\r\n\r\n日志尾部：\r\n" + tail,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // 仅当用户仍停留在该模型页面时，才刷新主界面的按钮与进度
                if (captured == nnCurrentSession)
                {
                    if (nnTrainButton != null) nnTrainButton.Enabled = true;
                    if (nnInterruptButton != null) nnInterruptButton.Enabled = false;
                    if (nnProgressBar != null) nnProgressBar.Value = (int)Math.Min(100, captured.Progress);
                    if (nnTrainingState != null)
                    {
                        // Orange marks an interrupted run, white a successful one and red a failed
                        // one.
                        nnTrainingState.ForeColor = captured.Interrupted ? Color.FromArgb(242, 172, 70) : (ok ? Color.White : Color.FromArgb(242, 108, 108));
                        nnTrainingState.Text = captured.Interrupted ? "训练已中断（模型已保存当前进度，可打包用于推理）" : (ok ? "训练完成：模型已保存，可在“模型推理”中加载" : "训练失败，详见日志。");
                    }
                    if (nnTrainOutput != null && !nnTrainOutput.IsDisposed)
                    {
                        AppendPythonOutput(nnTrainOutput, "\r\n" + (captured.Interrupted ? "训练已中断。" : (ok ? "训练完成。" : "训练失败。")) + "\r\n");
                    }
                }
                // The session list is always refreshed. The model list is refreshed only when a
                // model file now exists.
                NnRefreshSessions();
                if (captured.HasModel) NnRefreshModels();
            }, delegate(string line)
            {
                // 解析 "epoch=N ..."：更新该模型的进度条，若仍在当前页面则同步刷新
                int at = line.IndexOf("epoch=", StringComparison.Ordinal);
                // For the line "epoch=37 loss=0.01", rest is "37 loss=0.01", the space falls at
                // index 2 and ep is 37.
                if (at < 0) return;
                string rest = line.Substring(at + 6);
                int sp = rest.IndexOf(' ');
                // With no space after the number, the whole remainder is parsed.
                if (sp < 0) sp = rest.Length;
                int ep;
                // Non-numeric, zero or negative epoch values are ignored.
                if (!int.TryParse(rest.Substring(0, sp), out ep) || ep <= 0) return;
                // With maxEpochs 200 and ep 37, pct is 18.5. The cap of 99 leaves 100 to the
                // completion callback, which may also come early if training stops before the last
                // epoch.
                double pct = Math.Min(99, ep * 100.0 / maxEpochs);
                captured.Progress = pct;
                try
                {
                    if (nnProgressBar != null && !nnProgressBar.IsDisposed && nnProgressBar.IsHandleCreated)
                    {
                        // UI updates go through BeginInvoke on the bar, which posts the delegate
                        // to the control's thread without waiting for it.
                        ProgressBar bar = nnProgressBar;
                        MethodInvoker up = delegate
                        {
                            // 仍停留在该模型页面则同步更新进度条
                            if (nnProgressBar.IsDisposed) return;
                            // The session is checked again inside the posted delegate, because the
                            // user may have switched models between the post and its execution.
                            if (captured == nnCurrentSession) nnProgressBar.Value = (int)Math.Min(100, pct);
                            NnRefreshSessions();
                        };
                        bar.BeginInvoke(up);
                    }
                } catch { }
            });
            // If RunPythonAsync returns null, the session keeps no process handle.
            if (proc != null) session.TrainProcess = proc;
        }

        // 中断后台训练
        private void NnInterruptTrain(object sender, EventArgs e)
        {
            NnSessionInfo session = nnCurrentSession;
            if (session == null || session.TrainProcess == null) return;
            // The flag is set before Kill so the completion callback reports the run as
            // interrupted. Kill exceptions are swallowed, for example when the process has already
            // exited.
            session.Interrupted = true;
            try { session.TrainProcess.Kill(); } catch { }
            // This status is temporary; the completion callback replaces it with the final one.
            if (nnTrainingState != null) { nnTrainingState.ForeColor = Color.FromArgb(242, 172, 70); nnTrainingState.Text = "正在中断训练…"; }
        }

        private void NnRefreshModels()
        {
            if (nnModelBox == null || nnModelBox.IsDisposed) return;
            nnModelBox.Items.Clear();
            if (!Directory.Exists(NnModelDir)) return;
            // Model directories are ordered descending by full path string, and the first entry is
            // selected at the end.
            foreach (string dir in Directory.GetDirectories(NnModelDir).OrderByDescending(delegate(string d) { return d; }))
            {
                // Directories without a model.json, such as sessions still collecting data, are
                // skipped.
                if (!File.Exists(Path.Combine(dir, "model.json"))) continue;
                NnModelItem item = new NnModelItem();
                item.Path = dir;
                item.Text = Path.GetFileName(dir);
                nnModelBox.Items.Add(item);
            }
            if (nnModelBox.Items.Count > 0) nnModelBox.SelectedIndex = 0;
        }

        private void NnUpdateModelInfo()
        {
            if (nnModelInfo == null || nnModelInfo.IsDisposed) return;
            NnModelItem item = nnModelBox.SelectedItem as NnModelItem;
            if (item == null) { nnModelInfo.Text = "未选择模型"; return; }
            try
            {
                // The length limit is raised to int.MaxValue so a large model.json does not exceed
                // the serializer's default maximum.
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> model = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(item.Path, "model.json")));
                string inputs = string.Join(", ", NnJson.Arr(model["input_columns"]).Select(delegate(object o) { return o.ToString(); }).ToArray());
                string outputs = string.Join(", ", NnJson.Arr(model["output_columns"]).Select(delegate(object o) { return o.ToString(); }).ToArray());
                // A missing key or a non-numeric value throws, and the catch below shows a generic
                // read-failure message instead.
                double rmse = Convert.ToDouble(model["val_rmse_total"], CultureInfo.InvariantCulture);
                double r2 = Convert.ToDouble(model["val_r2_total"], CultureInfo.InvariantCulture);
                object[] groups = NnJson.Arr(model["val_groups"]);
                string groupText = string.Join(", ", groups.Select(delegate(object o) { return o.ToString(); }).ToArray());
                // 打包状态：有 session.json 的模型以 status=completed 表示打包完成，
                // 无 session.json 的为旧格式模型。
                string status = "";
                string sessionFile = Path.Combine(item.Path, "session.json");
                if (File.Exists(sessionFile))
                {
                    Dictionary<string, object> sess = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(sessionFile));
                    // A missing "status" key compares as an empty string, so it counts as not
                    // packaged. The comparison ignores case.
                    bool packaged = string.Equals(sess.ContainsKey("status") ? sess["status"].ToString() : "", "completed", StringComparison.OrdinalIgnoreCase);
                    status = packaged ? "● 已打包（完成）" : "○ 未打包（收集中）";
                }
                else status = "旧格式模型";
                // Metrics are shown with four decimals. An empty group list is shown as the
                // single-dataset case.
                nnModelInfo.Text = "模型：" + item.Text + "　" + status + "\r\n输入（含时间）：" + inputs + "\r\n输出：" + outputs + "\r\n验证集 RMSE：" + rmse.ToString("F4", CultureInfo.InvariantCulture) + "　R²：" + r2.ToString("F4", CultureInfo.InvariantCulture) + "\r\n验证组：" + (groupText.Length == 0 ? "无（单组数据集）" : groupText);
            }
            catch { nnModelInfo.Text = "模型信息读取失败。"; }
        }

        // 根据当前选中的模型重建推理界面
        private void NnRebuildInference()
        {
            // All inference state is reset before loading, so a failed load leaves no stale model,
            // boxes or series behind.
            nnInputPanel.Controls.Clear();
            nnLoadedModel = null;
            nnInputBoxes = new TextBox[0];
            nnInputColIdx = new int[0];

            // Each series has its points cleared and is disposed before the collection is emptied.
            for (int i = 0; i < nnInferChart.Series.Count; i++) { nnInferChart.Series[i].Points.Clear(); nnInferChart.Series[i].Dispose(); }
            nnInferChart.Series.Clear();

            NnModelItem item = nnModelBox.SelectedItem as NnModelItem;
            // With no selection, both action buttons are disabled and the method stops.
            if (item == null) { nnModelInfo.Text = "未选择模型"; nnPredictButton.Enabled = nnTraceButton.Enabled = false; return; }
            NnModel model;
            try
            {
                model = NnModel.Load(Path.Combine(item.Path, "model.json"));
            }
            catch (Exception x)
            {
                nnModelInfo.Text = "模型读取失败：" + x.Message;
                nnPredictButton.Enabled = nnTraceButton.Enabled = false;
                return;
            }
            // nnLoadedModel is assigned only after a successful load, so the predict handlers see
            // either null or a fully loaded model.
            nnLoadedModel = model;
            nnPredictButton.Enabled = nnTraceButton.Enabled = true;
            NnUpdateModelInfo();

            for (int i = 0; i < model.OutputColumns.Length; i++)
            {
                Series s = new Series(model.OutputColumns[i]);
                s.LegendText = NnDisplayName(model.OutputColumns[i]);
                s.ChartType = SeriesChartType.FastLine;
                s.ChartArea = "main";
                // Colours cycle through SeriesColors by index modulo its length. With four
                // colours, output 5 would reuse colour 1.
                s.Color = SeriesColors[i % SeriesColors.Length];
                s.BorderWidth = 3;
                nnInferChart.Series.Add(s);
            }

            nnTraceHint.Text = model.Mode == "incremental" ? "内部按固定步长 h 递推积分" : "其他输入不变，仅 t 变化";
            // Incremental models get no box for the Δt column, so an incremental model with five
            // inputs shows four rows.
            int rows = model.InputCount - (model.Mode == "incremental" ? 1 : 0);
            nnInputBoxes = new TextBox[rows];
            nnInputColIdx = new int[rows];
            // The latest sample pre-fills the boxes. Without a sample, every value starts at 0.
            Sample seed = latestSample;
            int k = 0;
            for (int i = 0; i < model.InputCount; i++)
            {
                if (model.Mode == "incremental" && model.InputColumns[i] == model.DtColumn) continue; // Δt 不单独填写
                string col = model.InputColumns[i];
                double val = 0;
                string labelText;
                if (model.Mode == "incremental")
                {
                    // Columns listed as states are labelled as initial values, "const_" columns as
                    // constants, and everything else as parameters.
                    if (Array.IndexOf(model.StateColumns, col) >= 0) labelText = NnDisplayName(col) + " 初值";
                    else if (col.StartsWith("const_", StringComparison.Ordinal)) labelText = col.Substring(6) + "（恒定）";
                    else labelText = "参数 " + NnDisplayName(col);
                    if (seed != null) val = NnField(seed, col);
                }
                else
                {
                    labelText = col == "time" ? "time（时间 s）" : (col.StartsWith("const_", StringComparison.Ordinal) ? col.Substring(6) + "（常量）" : NnDisplayName(col));
                    // Time is never seeded from the sample, so it starts at 0.
                    if (seed != null && col != "time") val = NnField(seed, col);
                }
                Label tag = new Label { Text = labelText, Font = new Font("Microsoft YaHei UI", 12f), ForeColor = Color.White, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
                nnInputTip.SetToolTip(tag, labelText);
                TextBox box = new TextBox { Font = new Font("Microsoft YaHei UI", 12f), Text = val.ToString("G6", CultureInfo.InvariantCulture) };
                // The label and its box are added as a pair, so control 2k is always a label and
                // 2k+1 its box. NnLayoutInputRows relies on this order.
                nnInputPanel.Controls.Add(tag);
                nnInputPanel.Controls.Add(box);
                nnInputBoxes[k] = box;
                // nnInputColIdx maps each box back to its model input index. This keeps boxes
                // aligned with inputs even after Δt is skipped.
                nnInputColIdx[k] = i;
                k++;
            }
            NnLayoutInputRows();
            // Setting NaN returns both axes to automatic scaling for the new series.
            nnInferChart.ChartAreas[0].AxisX.Minimum = double.NaN;
            nnInferChart.ChartAreas[0].AxisX.Maximum = double.NaN;
            nnInferChart.ChartAreas[0].AxisY.Minimum = double.NaN;
            nnInferChart.ChartAreas[0].AxisY.Maximum = double.NaN;
            nnPredictionBox.Text = model.Mode == "incremental" ? "已加载模型。填写输出量初值与系统常量，点击“单点预测”或“绘制轨迹”。" : "已加载模型。填写各字段值（含时间 t），点击“单点预测”或“绘制轨迹”。";
        }

        private void NnLayoutInputRows()
        {
            if (nnInputPanel == null || nnInputPanel.IsDisposed) return;
            // Rows are 48 px apart. With a client width of 400, w is 396, the label is 228 px wide
            // and the 150 px box starts at x = 242.
            int w = Math.Max(220, nnInputPanel.ClientSize.Width - 4);
            int boxW = Math.Max(70, w - 168);
            for (int i = 0; i < nnInputBoxes.Length; i++)
            {
                int y = 6 + i * 48;
                nnInputPanel.Controls[2 * i].SetBounds(8, y, boxW, 36);
                nnInputPanel.Controls[2 * i + 1].SetBounds(8 + boxW + 6, y - 2, 150, 32);
            }
        }

        private bool NnReadInferenceInputs(out double[] raw)
        {
            // Every input slot starts at 0. The Δt slot has no box and is filled separately below.
            raw = new double[nnLoadedModel.InputCount];
            int dtIdx = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.DtColumn);
            for (int i = 0; i < nnInputBoxes.Length; i++)
            {
                int col = nnInputColIdx[i];
                // Numbers are parsed with the invariant culture, so '.' is the only decimal mark
                // accepted. The first bad box stops the read.
                if (col != dtIdx && !double.TryParse(nnInputBoxes[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out raw[col]))
                {
                    StationMessageBox.Show("输入格式错误（" + nnLoadedModel.InputColumns[col] + "）：请输入数字。", Text);
                    return false;
                }
            }
            // For single-point prediction, Δt is set to the model's integrator step.
            if (dtIdx >= 0) raw[dtIdx] = nnLoadedModel.IntegratorStep; // 单点预测：Δt 取积分步长
            return true;
        }

        // ---------------- 自递推积分 ----------------
        // 从输入向量出发，按固定步长 h 递推积分 totalTime 时长；
        // 每步把模型预测的各输出增量加到对应的输入分量上。
        private double[] NnIntegrateFrom(double[] vec, double totalTime)
        {
            int dtIdx = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.DtColumn);
            // A non-positive integrator step falls back to 0.05. With that step, a totalTime of
            // 1.0 gives 20 steps, 0.12 rounds to 2 steps, and 0 still runs one step.
            double h = nnLoadedModel.IntegratorStep > 0 ? nnLoadedModel.IntegratorStep : 0.05;
            int innerHs = Math.Max(1, (int)Math.Round(totalTime / h));
            // The vector is cloned so the caller's input array is left unchanged.
            double[] current = (double[])vec.Clone();
            for (int n = 0; n < innerHs; n++)
            {
                // Δt is reset to h before each step, so every prediction sees the same step
                // length.
                if (dtIdx >= 0) current[dtIdx] = h;
                double[] delta = nnLoadedModel.Predict(current); // 各输出量在一个步长内的增量
                for (int o = 0; o < nnLoadedModel.OutputColumns.Length; o++)
                {
                    // Outputs are matched to input columns by name. An output with no matching
                    // input column is predicted but never accumulated.
                    int idx = Array.IndexOf(nnLoadedModel.InputColumns, nnLoadedModel.OutputColumns[o]);
                    if (idx >= 0) current[idx] += delta[o];
                }
            }
            return current;
        }

        private void NnInferPredict(object sender, EventArgs e)
        {
            if (nnLoadedModel == null) { StationMessageBox.Show("请先选择一个模型。", Text); return; }
            double[] raw;
            if (!NnReadInferenceInputs(out raw)) return;
            NnModel model = nnLoadedModel;
            StringBuilder sb = new StringBuilder();
            if (model.Mode == "incremental")
            {
                // 将各量从初值自递推积分至总时间 Δt
                double dtQ;
                // A negative or non-numeric Δt is rejected before any integration starts.
                if (!double.TryParse(nnDtQueryBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out dtQ) || dtQ < 0) { StationMessageBox.Show("“经过 Δt”必须是大于等于 0 的数字。", Text); return; }
                double[] cur = NnIntegrateFrom(raw, dtQ);
                // h and the step count are computed with the same formulas as in NnIntegrateFrom,
                // so the reported step count matches the work actually done.
                double h = model.IntegratorStep > 0 ? model.IntegratorStep : 0.05;
                int inner = Math.Max(1, (int)Math.Round(dtQ / h));
                sb.AppendLine("经过 Δt = " + dtQ.ToString("G4", CultureInfo.InvariantCulture) + " s（内部按固定步长 h = " + h.ToString("G4", CultureInfo.InvariantCulture) + " s 积分 " + inner + " 步）后的状态：");
                for (int o = 0; o < model.OutputColumns.Length; o++)
                {
                    int idx = Array.IndexOf(model.InputColumns, model.OutputColumns[o]);
                    // An output that is not also an input is never integrated and is reported as
                    // 0.
                    double v = idx >= 0 ? cur[idx] : 0.0;
                    sb.AppendLine("  " + NnDisplayName(model.OutputColumns[o]) + " = " + v.ToString("G6", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // Non-incremental models are evaluated once on the raw input vector, and the
                // results are listed in output-column order.
                double[] pred = model.Predict(raw);
                sb.AppendLine("预测结果（当前输入 / t = " + raw[0].ToString("G6", CultureInfo.InvariantCulture) + " s）：");
                for (int o = 0; o < pred.Length; o++) sb.AppendLine("  " + NnDisplayName(model.OutputColumns[o]) + " = " + pred[o].ToString("G6", CultureInfo.InvariantCulture));
            }
            nnPredictionBox.Text = sb.ToString();
        }
    }
}
