/*
 * Builds two tabs of the ground-station form, one for training a neural network and one for
 * running inference, plus a small dialog that asks for a named numeric constant. Each tab builder
 * creates its controls, adds them to the page and then defines a layout delegate that places every
 * control from the page's current client size; the delegate runs once straight away and again on
 * every page Resize. On the training tab, checking a dataset triggers a deferred refill of the
 * input and output column lists. The advanced-parameter toggle reruns the stored layout, because
 * showing the panel changes how much height the lists get. On the inference tab, choosing a model
 * rebuilds the inference view, and the model list is filled as the last step of building the tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    /// <summary>神经网络训练 / 推理页（地面站内运行）。</summary>
    public partial class MainFormV2 : StationForm
    {
        // ------------------------------------------------------------- constant entry dialog
        private bool NnAskCustomValue(out string name, out double value)
        {
            // The out parameters must be set before any return, so on cancel or bad input the
            // caller gets an empty name and 0 together with a false result.
            name = "";
            value = 0;
            // The using block disposes the dialog and its child controls when it ends, so both
            // text boxes are read inside it, after ShowDialog returns.
            using (Form d = new StationForm())
            {
                d.Text = "添加自定义变量（不在回传信息中的参数）";
                d.StartPosition = FormStartPosition.CenterParent;
                d.FormBorderStyle = FormBorderStyle.FixedDialog;
                d.ClientSize = new Size(430, 200);
                d.BackColor = Color.FromArgb(4, 14, 25); d.ForeColor = Color.White;
                d.Font = new Font("Microsoft YaHei UI", 12);
                Label l1 = new Label { Text = "变量名称（如：重量、风速、发射角）", Location = new Point(22, 18), AutoSize = true, ForeColor = Color.White };
                TextBox tn = new TextBox { Location = new Point(22, 46), Width = 386, Font = new Font("Microsoft YaHei UI", 11f) };
                Label l2 = new Label { Text = "变量值（收集期间整组数据共享此值）", Location = new Point(22, 82), AutoSize = true, ForeColor = Color.White };
                TextBox tv = new TextBox { Location = new Point(22, 110), Width = 386, Font = new Font("Microsoft YaHei UI", 11f) };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(210, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold) };
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(313, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold) };
                d.Controls.AddRange(new Control[] { l1, tn, l2, tv, ok, cancel });
                d.AcceptButton = ok; d.CancelButton = cancel;
                // AcceptButton and CancelButton let Enter and Esc close the dialog with OK or
                // Cancel. Any result other than OK returns false without showing a message.
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                string nm = tn.Text.Trim();
                // Strips commas, double quotes, CR, LF and colons, then trims again because a
                // removal can leave spaces at the ends. Example: " wind : " trims to "wind :",
                // loses the colon to give "wind ", and ends as "wind". A name made only of these
                // characters ends up empty and is rejected on the next line.
                nm = nm.Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace(":", "").Trim();
                // Returns false after the message and does not reopen the dialog, so the user has
                // to start the add again.
                if (nm.Length == 0) { StationMessageBox.Show("变量名称不能为空。", Text); return false; }
                double v;
                // Float style with InvariantCulture needs '.' as the decimal point and allows a
                // sign and an exponent. "1.5e3" parses to 1500, while "1,5" and "1,000" fail
                // because thousands separators are not part of Float.
                if (!double.TryParse(tv.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                { StationMessageBox.Show("变量值必须是数字。", Text); return false; }
                // Only reached after both checks pass, so the out values are never left
                // half-filled.
                name = nm; value = v;
                return true;
            }
        }

        // =================================================================== tab 9: NN training
        private void BuildNnTrainTab(TabPage page)
        {
            // Three checked lists hold the datasets, the training inputs and the training outputs.
            // CheckOnClick toggles an item with one click instead of first selecting it.
            nnTrainSets = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            nnTrainInputs = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            nnTrainOutputs = new StationCheckedListBox { CheckOnClick = true, HorizontalScrollbar = true, Font = new Font("Microsoft YaHei UI", 11.5f) };
            // ItemCheck fires before the item's check state changes. Posting the refill through
            // BeginInvoke makes it run after the new state is applied; a direct call would still
            // see the old checked set.
            nnTrainSets.ItemCheck += (s, e) => BeginInvoke((MethodInvoker)(() => { NnPopulateTrainColumns(); }));
            nnTrainSummary = L("", 10, Color.White); nnTrainSummary.AutoSize = false;
            nnEpochs = D(3000, 100, 50000, 100); nnValStrategy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 12f) };
            // Item indices carry meaning elsewhere in this file: 0 holds out one group for
            // validation, 1 validates on a chosen number of groups, 2 is K-fold cross-validation.
            nnValStrategy.Items.AddRange(new object[] { "留出 1 组验证", "指定组数验证", "K 折交叉验证" }); nnValStrategy.SelectedIndex = 0;
            nnValStrategy.SelectedIndexChanged += (s, e) => { nnValGroups.Enabled = nnValStrategy.SelectedIndex == 1; };
            nnValGroups = D(1, 1, 8, 1); nnValGroups.Enabled = false;
            nnEnsembles = D(3, 1, 5, 1);
            // 高级超参（v1.26）
            nnLayers = D(3, 1, 5, 1); nnWidth1 = D(0, 0, 1024, 1); nnWidth2 = D(0, 0, 1024, 1); nnWidth3 = D(0, 0, 1024, 1);
            nnLearningRate = D(0.003M, 0.00001M, 1, 0.0005M, 5); nnWeightDecay = D(0.0001M, 0, 0.01M, 0.0001M, 6);
            nnPatience = D(300, 20, 5000, 10); nnSeed = D(42, 0, 99999, 1);
            string[] advText = new[] { "网络层数(1-5)", "隐层1宽(0=自动)", "隐层2宽(0=自动)", "隐层3宽(0=自动)",
                                       "学习率", "权重衰减", "早停耐心(轮)", "种子起点" };
            // advText and advBoxes are parallel arrays: label i describes box i. Both have 8
            // entries, which matches the hard-coded 8 in the loops.
            NumericUpDown[] advBoxes = new[] { nnLayers, nnWidth1, nnWidth2, nnWidth3, nnLearningRate, nnWeightDecay, nnPatience, nnSeed };
            Label[] advLabels = new Label[8];
            // Flips the panel's visibility and the button text, then reruns the stored layout,
            // which shrinks the lists and moves the buttons below the panel. The null check covers
            // a click before nnTrainLayout is assigned at the end of the builder.
            nnAdvancedToggle = B("展开高级参数 ▸", (s, e) =>
            {
                nnAdvancedPanel.Visible = !nnAdvancedPanel.Visible;
                nnAdvancedToggle.Text = nnAdvancedPanel.Visible ? "收起高级参数 ▾" : "展开高级参数 ▸";
                if (nnTrainLayout != null) nnTrainLayout();
            });
            nnAdvancedPanel = new Panel { BackColor = Color.Transparent, Visible = false };
            // Labels and boxes are children of the panel, so the bounds the layout gives them are
            // relative to the panel, not to the page.
            for (int i = 0; i < 8; i++)
            {
                advLabels[i] = Caption(advText[i]);
                advLabels[i].AutoSize = false;
                nnAdvancedPanel.Controls.Add(advLabels[i]);
                nnAdvancedPanel.Controls.Add(advBoxes[i]);
            }
            Button nnAddTrainConst = B("＋ 添加自定义输入", NnAddTrainConst); SetButtonState(nnAddTrainConst, "positive");
            nnTrainButton = B("开始训练", NnTrain);
            nnInterruptButton = B("中断训练", NnInterruptTrain); SetButtonState(nnInterruptButton, "danger");
            // Interrupt starts disabled, since no training is running yet.
            nnInterruptButton.Enabled = false;
            nnProgressBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 14 };
            nnFilterTimeMin = D(0, 0, 100000, 1, 2);
            nnFilterTimeMax = D(0, 0, 100000, 1, 2);
            nnFilterSigma = D(0, 0, 20, 0.5M, 2);
            Label filterCaption = Caption("数据筛选 · 时间范围(s)");
            Label filterSigmaCaption = Caption("异常阈值 σ（0=关闭）");
            filterSigmaCaption.AutoSize = false;
            page.Controls.Add(filterSigmaCaption);
            filterCaption.AutoSize = false;
            nnTrainingState = L("", 12, Color.Silver); nnTrainingState.AutoSize = false;
            nnTrainOutput = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 11.5f), Text = "训练日志显示在这里。", BackColor = Color.FromArgb(8, 24, 40), ForeColor = Color.White };
            Label setCaption = Caption("训练数据集（当前模型 + 共享库）"); setCaption.AutoSize = false;
            Label inCaption = Caption("训练输入参数"); inCaption.AutoSize = false;
            Label outCaption = Caption("训练输出"); outCaption.AutoSize = false;
            Label baseCaption = Caption("训练参数（默认值均经过验证，可保持不动）"); baseCaption.AutoSize = false; baseCaption.TextAlign = ContentAlignment.MiddleLeft;
            Label epochsCaption = Caption("训练轮数"); epochsCaption.AutoSize = false;
            Label strategyCaption = Caption("验证策略"); strategyCaption.AutoSize = false;
            Label valGroupsCaption = Caption("验证组数"); valGroupsCaption.AutoSize = false;
            Label ensemblesCaption = Caption("集成数"); ensemblesCaption.AutoSize = false;
            // Controls added earlier sit higher in the z-order, which decides which control is
            // drawn on top if bounds overlap.
            page.Controls.Add(nnTrainOutput); page.Controls.Add(nnTrainingState); page.Controls.Add(nnTrainButton);
            page.Controls.Add(nnAdvancedPanel); page.Controls.Add(nnAdvancedToggle);
            page.Controls.Add(nnEnsembles); page.Controls.Add(ensemblesCaption); page.Controls.Add(nnValGroups); page.Controls.Add(valGroupsCaption); page.Controls.Add(nnValStrategy); page.Controls.Add(strategyCaption); page.Controls.Add(nnEpochs); page.Controls.Add(epochsCaption); page.Controls.Add(baseCaption);
            page.Controls.Add(nnTrainSummary); page.Controls.Add(nnTrainSets); page.Controls.Add(setCaption);
            page.Controls.Add(nnTrainInputs); page.Controls.Add(inCaption);
            page.Controls.Add(nnTrainOutputs); page.Controls.Add(outCaption); page.Controls.Add(nnAddTrainConst); page.Controls.Add(nnInterruptButton); page.Controls.Add(nnProgressBar); page.Controls.Add(nnFilterSigma); page.Controls.Add(nnFilterTimeMax); page.Controls.Add(nnFilterTimeMin); page.Controls.Add(filterCaption);

            // 日志区扩展填满窗口底部
            MethodInvoker layout = delegate
            {
                // Width and height are clamped to at least 640×480. A smaller page is laid out as
                // if it had that size, and the AutoScroll settings at the end let the user scroll
                // to the rest.
                int width = Math.Max(640, page.ClientSize.Width), height = Math.Max(480, page.ClientSize.Height);
                // Example for width 1280: leftWidth = max(200, 320−20) = 300, rightLeft = 325,
                // rightWidth = max(300, 940) = 940, halfW = (940−20)/2 = 460.
                int leftWidth = Math.Max(200, width / 4 - 20), rightLeft = leftWidth + 25, rightWidth = Math.Max(300, width - rightLeft - 15), halfW = (rightWidth - 20) / 2;
                // For height 900, topHeight = max(270, 530) = 530. With the advanced panel shown
                // it drops to max(250, 310) = 310, freeing 220 px for the panel.
                int topHeight = Math.Max(270, height - 370);
                if (nnAdvancedPanel != null && nnAdvancedPanel.Visible)
                    topHeight = Math.Max(250, height - 590);
                setCaption.SetBounds(15, 4, leftWidth, 32);
                // With topHeight 530, summaryHeight = max(120, 260) = 260, so the dataset list
                // starts at y = 308 with height max(70, 530−48−260−12) = 210.
                int summaryHeight = Math.Max(120, topHeight - 270);   // 摘要框高度随面板增高而增高
                nnTrainSummary.SetBounds(15, 40, leftWidth, summaryHeight);
                nnTrainSets.SetBounds(15, 48 + summaryHeight, leftWidth, Math.Max(70, topHeight - 48 - summaryHeight - 12));
                inCaption.SetBounds(rightLeft, 4, 200, 32);
                // The add-input button sits beside the input caption, and its width is held
                // between 160 and 210. With halfW 460, halfW−205 = 255 is capped to 210.
                nnAddTrainConst.SetBounds(rightLeft + 205, 2, Math.Min(210, Math.Max(160, halfW - 205)), 40);
                outCaption.SetBounds(rightLeft + halfW + 20, 4, 200, 32);
                nnTrainInputs.SetBounds(rightLeft, 40, halfW, Math.Max(170, topHeight - 48));
                nnTrainOutputs.SetBounds(rightLeft + halfW + 20, 40, halfW, Math.Max(170, topHeight - 48));
                baseCaption.SetBounds(rightLeft, topHeight, rightWidth, 32);
                int row1 = topHeight + 36;
                // Splits the right column into two halves for the epochs and strategy rows. With
                // rightWidth 940, rowHalf = 470.
                int rowHalf = Math.Max(180, rightWidth / 2);
                epochsCaption.SetBounds(rightLeft, row1, 80, 28); nnEpochs.SetBounds(rightLeft + 84, row1 - 2, Math.Max(95, rowHalf - 94), 32);
                strategyCaption.SetBounds(rightLeft + rowHalf + 10, row1, 80, 28); nnValStrategy.SetBounds(rightLeft + rowHalf + 94, row1 - 2, Math.Max(60, rightWidth - rowHalf - 94), 32);
                // Uses the controls' real bottoms, not row1 plus a fixed height, because a numeric
                // box or combo box may keep its font-based height whatever SetBounds asks for.
                int row2 = Math.Max(nnEpochs.Bottom, nnValStrategy.Bottom) + 14;
                valGroupsCaption.SetBounds(rightLeft, row2, 80, 28); nnValGroups.SetBounds(rightLeft + 84, row2 - 2, 90, 32);
                ensemblesCaption.SetBounds(rightLeft + 190, row2, 70, 28); nnEnsembles.SetBounds(rightLeft + 264, row2 - 2, 90, 32);
                // Right-aligns the toggle in the right column. On a narrow column it starts at
                // rightLeft and is no wider than the column.
                nnAdvancedToggle.SetBounds(rightLeft + Math.Max(0, rightWidth - 180), row2 - 4, Math.Min(180, rightWidth), 38);
                int rowH = Math.Max(nnAdvancedToggle.Bottom, Math.Max(nnValGroups.Bottom, nnEnsembles.Bottom)) + 18;
                // ---- 高级参数面板：宽度足够时双列，否则单列
                int cols = rightWidth >= 680 ? 2 : 1;
                int colW = rightWidth / cols;
                int advRowH = Math.Max(52, advBoxes.Max(box => box.PreferredSize.Height) + 16);   // 不低于数字框首选高度，避免裁切
                // Integer ceiling division, so 8 boxes in 1 column make 8 rows and in 2 columns
                // make 4 rows.
                int panelRows = (advBoxes.Length + cols - 1) / cols;
                int panelH = panelRows * advRowH + 20;
                nnAdvancedPanel.SetBounds(rightLeft, rowH, rightWidth, panelH);
                for (int i = 0; i < 8; i++)
                {
                    // Fills row by row: items 0 and 1 share row 0 when there are two columns.
                    int col = i % cols, row = i / cols;
                    // The label width starts from the measured text plus 12, with a floor of 160,
                    // but never exceeds colW−120. The box gets the rest of the column, with a
                    // floor of 90 px.
                    int labelW = Math.Min(colW - 120, Math.Max(160, TextRenderer.MeasureText(advLabels[i].Text, advLabels[i].Font).Width + 12));
                    advLabels[i].SetBounds(col * colW, 8 + row * advRowH, labelW, advRowH - 12);
                    advBoxes[i].SetBounds(col * colW + labelW + 8, 8 + row * advRowH, Math.Max(90, colW - labelW - 24), advRowH - 16);
                }
                // When the panel is hidden, the buttons take over the row where it would start.
                int btnTop = nnAdvancedPanel.Visible ? nnAdvancedPanel.Bottom + 20 : rowH;
                nnTrainButton.SetBounds(rightLeft, btnTop, 200, 46);
                nnInterruptButton.SetBounds(rightLeft + 208, btnTop, 130, 46);
                nnTrainingState.SetBounds(rightLeft + 348, btnTop + 10, Math.Max(180, rightWidth - 348), 26);
                int progressTop = Math.Max(nnTrainButton.Bottom, nnInterruptButton.Bottom) + 20;
                int consoleTop = Math.Max(height - 200, progressTop + 54);
                int consoleBottom = height - 10;
                nnTrainOutput.SetBounds(15, consoleTop, width - 30, Math.Max(100, consoleBottom - consoleTop));
                int filterTop = progressTop;
                // 按实测文字宽度排布，放不下时换行，避免窄屏下重叠
                Size filterTimeSize = TextRenderer.MeasureText(filterCaption.Text, filterCaption.Font);
                int filterTimeLabelW = filterTimeSize.Width + 20;
                int filterSigmaLabelW = TextRenderer.MeasureText(filterSigmaCaption.Text, filterSigmaCaption.Font).Width + 20;
                filterCaption.SetBounds(15, filterTop - 2, filterTimeLabelW, 38);
                nnFilterTimeMin.SetBounds(15 + filterTimeLabelW, filterTop, 100, 34);
                nnFilterTimeMax.SetBounds(15 + filterTimeLabelW + 110, filterTop, 100, 34);
                int printGridW = 15 + filterTimeLabelW + 110 + 100;   // 两个数字框右边缘
                int filterSigmaX = printGridW + 20;
                // Tests whether the σ caption plus a 110 px box would pass the right margin. If
                // so, it moves to a new line at x = 15, 44 px lower.
                bool wrapSigma = filterSigmaX + filterSigmaLabelW + 110 > width - 15;   // 放不下则换行
                int filterSigmaY = wrapSigma ? filterTop + 44 : filterTop;
                if (wrapSigma) filterSigmaX = 15;
                filterSigmaCaption.SetBounds(filterSigmaX, filterSigmaY - 2, filterSigmaLabelW, 38);
                nnFilterSigma.SetBounds(filterSigmaX + filterSigmaLabelW, filterSigmaY, 100, 34);
                // Pushes the log below the σ row, which may have wrapped, and the progress bar
                // sits in the 18 px gap just above the log.
                consoleTop = Math.Max(consoleTop, filterSigmaY + 62);
                nnTrainOutput.SetBounds(15, consoleTop, width - 30, Math.Max(100, consoleBottom - consoleTop));
                nnProgressBar.SetBounds(15, consoleTop - 18, width - 30, 14);
                page.AutoScroll = true;
                // The scroll height reaches the log's bottom, so the whole page can be scrolled to
                // when the clamped size is larger than the visible page.
                page.AutoScrollMinSize = new Size(0, nnTrainOutput.Bottom + 10);
            };
            page.Resize += (s, e) => layout();
            layout();
            // Kept in a field so the advanced toggle can rerun the same placement.
            nnTrainLayout = layout;
            NnRefreshTrainSummary();
            // The dataset list is filled before the column lists, since the column lists follow
            // the checked datasets, as the ItemCheck handler shows.
            NnRefreshTrainSets();
            NnPopulateTrainColumns();
        }

        // =================================================================== tab 10: NN inference
        private void BuildNnInferTab(TabPage page)
        {
            nnModelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 11f), Width = 430 };
            nnRefreshModels = B("刷新模型列表", (s, e) => NnRefreshModels());
            nnModelInfo = L("未选择模型", 12, Color.White); nnModelInfo.AutoSize = false;
            // Every model selection change rebuilds the inference view for that model.
            nnModelBox.SelectedIndexChanged += (s, e) => NnRebuildInference();

            nnInputCaption = L("输入参数（输出量初值 + 系统常量）", 12, Color.FromArgb(145, 185, 210)); nnInputCaption.AutoSize = false;
            nnInputPanel = new Panel { AutoScroll = true, BackColor = Color.FromArgb(9, 29, 47) };
            // Input rows are placed again whenever the panel's size changes, including each time
            // the page layout resizes it.
            nnInputPanel.Resize += (s, e) => NnLayoutInputRows();
            nnInputTip = new ToolTip();

            nnPredictButton = B("单点预测", NnInferPredict); SetButtonState(nnPredictButton, "positive");
            nnDtCaption = L("经过 Δt(s)", 12f, Color.FromArgb(145, 185, 210)); nnDtCaption.AutoSize = false;
            // Δt is entered as free text with a default of "1.0" seconds.
            nnDtQueryBox = new TextBox { Text = "1.0", Font = new Font("Microsoft YaHei UI", 11f) };
            nnPointHint = L("", 9f, Color.FromArgb(145, 185, 210)); nnPointHint.AutoSize = false;
            nnPredictionBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 11f), BackColor = Color.FromArgb(8, 24, 40), ForeColor = Color.Lime, Text = "点击“单点预测”后，这里显示经过 Δt 后的状态值。" };

            nnTraceButton = B("绘制轨迹", NnInferDrawTrace);
            // The trace range defaults to 0 to 10 seconds.
            nnTraceStart = D(0, 0, 100000, 0.5M, 2); nnTraceEnd = D(10, 0, 100000, 0.5M, 2);
            nnTraceHint = L("", 11.5f, Color.FromArgb(145, 185, 210)); nnTraceHint.AutoSize = false;
            Label toCaption = L("至", 11f, Color.White); toCaption.AutoSize = false;

            nnInferChart = new System.Windows.Forms.DataVisualization.Charting.Chart { BackColor = Color.FromArgb(9, 29, 47) };
            nnInferChart.Legends.Add(LegendDark());
            System.Windows.Forms.DataVisualization.Charting.ChartArea ca = new System.Windows.Forms.DataVisualization.Charting.ChartArea("main");
            ca.BackColor = Color.FromArgb(9, 29, 47);
            ca.AxisX.Title = "时间 (s)"; ca.AxisY.Title = "输出值";
            ca.AxisX.TitleForeColor = ca.AxisY.TitleForeColor = Color.White;
            ca.AxisX.TitleFont = ca.AxisY.TitleFont = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            ca.AxisX.LabelStyle.ForeColor = ca.AxisY.LabelStyle.ForeColor = Color.White;
            ca.AxisX.LabelStyle.Font = ca.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 12f);
            ca.AxisX.MajorGrid.LineColor = ca.AxisY.MajorGrid.LineColor = Color.FromArgb(35, 75, 100);
            ca.AxisX.LineColor = ca.AxisY.LineColor = Color.FromArgb(120, 175, 205);
            ca.AxisX.IsMarginVisible = false; ca.AxisX.LabelStyle.IsStaggered = ca.AxisY.LabelStyle.IsStaggered = false; ca.AxisX.IsLabelAutoFit = ca.AxisY.IsLabelAutoFit = false;
            nnInferChart.ChartAreas.Add(ca);
            System.Windows.Forms.DataVisualization.Charting.Legend lg = nnInferChart.Legends[0];
            lg.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold); lg.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Top;

            Label hint = L("推理直接在地面站内进行，不弹窗、不卡其他功能：填输入参数值与输出量初值 → 单点预测看 Δt 后的值；绘制轨迹从初值递推积分出整条曲线。", 11.5f, Color.FromArgb(145, 185, 210));
            hint.AutoSize = false;
            page.Controls.Add(hint); page.Controls.Add(nnInferChart); page.Controls.Add(nnTraceHint); page.Controls.Add(toCaption); page.Controls.Add(nnTraceEnd); page.Controls.Add(nnTraceStart); page.Controls.Add(nnTraceButton);
            page.Controls.Add(nnPredictionBox); page.Controls.Add(nnPointHint); page.Controls.Add(nnDtQueryBox); page.Controls.Add(nnDtCaption); page.Controls.Add(nnPredictButton);
            page.Controls.Add(nnInputPanel); page.Controls.Add(nnInputCaption); page.Controls.Add(nnModelInfo); page.Controls.Add(nnRefreshModels); page.Controls.Add(nnModelBox);

            MethodInvoker layout = delegate
            {
                int width = Math.Max(640, page.ClientSize.Width), height = Math.Max(480, page.ClientSize.Height);
                nnModelBox.SetBounds(15, 8, 430, 32); nnRefreshModels.SetBounds(460, 4, 150, 40);
                nnModelInfo.SetBounds(15, 48, Math.Max(500, width - 30), 54);
                hint.SetBounds(15, 106, Math.Max(500, width - 30), 42);
                int top = 154;
                // The left and middle columns are fixed shares of width−60, each clamped to a
                // range. For width 1280: leftWidth = 1220×30/100 = 366, midWidth = 292, midLeft =
                // 396, rightLeft = 703, rightWidth = 562.
                int leftWidth = Math.Max(280, Math.Min(380, (width - 60) * 30 / 100));   // v1.30：左列（曲线展示加宽）
                int midWidth = Math.Max(235, Math.Min(320, (width - 60) * 24 / 100));
                int leftLeft = 15, midLeft = leftLeft + leftWidth + 15, rightLeft = midLeft + midWidth + 15, rightWidth = width - 15 - rightLeft;
                nnInputCaption.SetBounds(leftLeft, top, leftWidth, 30); nnInputPanel.SetBounds(leftLeft, top + 34, leftWidth, Math.Max(180, height - top - 34 - 12));
                nnPredictButton.SetBounds(midLeft, top, midWidth, 42);
                nnDtCaption.SetBounds(midLeft, top + 48, 104, 30); nnDtQueryBox.SetBounds(midLeft + 108, top + 46, Math.Max(80, midWidth - 108), 34);
                nnPointHint.SetBounds(midLeft, top + 82, midWidth, 40); nnPredictionBox.SetBounds(midLeft, top + 126, midWidth, Math.Max(90, height - top - 126 - 12));
                // With rightWidth 562: traceW = min(140, max(105, 140)) = 140 and boxW = min(92,
                // max(68, (562−140−54)/4 = 92)) = 92.
                int traceW = Math.Min(140, Math.Max(105, rightWidth / 4)), boxW = Math.Min(92, Math.Max(68, (rightWidth - traceW - 54) / 4));
                int toX = rightLeft + traceW + 6;
                nnTraceButton.SetBounds(rightLeft, top - 2, traceW, 40);
                nnTraceStart.SetBounds(toX, top, boxW, 32); toCaption.SetBounds(toX + boxW + 4, top, 28, 34); nnTraceEnd.SetBounds(toX + boxW + 30, top, boxW, 32);
                // The hint starts 6 px after the end box's right edge: toX + boxW + 30 + boxW,
                // plus 6.
                int hintX = toX + boxW * 2 + 36;
                nnTraceHint.SetBounds(hintX, top + 3, Math.Max(40, rightLeft + rightWidth - hintX), 30);
                nnInferChart.SetBounds(rightLeft, top + 46, rightWidth, Math.Max(200, height - top - 46 - 12));
            };
            page.Resize += (s, e) => layout();
            // Layout runs before the model list is filled, so the controls already have their
            // final bounds when the first model entry is added.
            layout(); NnRefreshModels();
        }

    }
}
