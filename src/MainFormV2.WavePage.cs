/*
 * Builds the waveform page: a wrapping toolbar, a chart viewport, a collapsible settings column, a
 * scroll strip and a floating import-status overlay. It wires control events to handlers elsewhere
 * in the partial class. One layout closure, kept in wavePageLayout, sets every bound from the page
 * size and reruns on page resize, on the settings toggle and when the scroll strip shows or hides.
 * LayoutWaveChartSurface sizes the chart inside the viewport: it fills the viewport in single
 * modes and becomes a tall scrollable stack of slots in multi-TEE mode, with
 * LayoutMultiTeeTimeBars placing a time bar under each slot's plot. RefreshMultiTeeFileList
 * rebuilds the file list from teeComparisonWaves under a guard flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {

    // ── 数据波形页 ───────────────────────────────────
    Panel WavePage() {
            // Most controls here are fields that are only configured and wired, each with +=
            // handlers, so the page is meant to be built once; a second call would attach every
            // handler again.
            Panel p = Page("数据波形");
            FlowLayoutPanel tools = new FlowLayoutPanel { BackColor = bg, WrapContents = true };
            tools.FlowDirection = FlowDirection.LeftToRight; tools.Padding = new Padding(2, 3, 2, 3);
            liveWaveButton.Text = "开始实时绘图"; liveWaveButton.Width = 185; StyleButton(liveWaveButton);
            liveWaveButton.Click += ToggleLiveWavePlotting;
            csvRecordButton.Text = "开始实时 CSV 记录"; csvRecordButton.Width = 215; StyleButton(csvRecordButton);
            csvRecordButton.Click += ToggleCsvRecording;
            shortcutToolTip.SetToolTip(liveWaveButton, "快捷键：Ctrl+R（开始 / 停止实时绘图）");
            shortcutToolTip.SetToolTip(csvRecordButton, "快捷键：Ctrl+Shift+R（开始 / 停止实时 CSV 记录）");
            Label c1 = Caption("CSV 频率"); c1.Margin = new Padding(8, 10, 2, 0);
            Label c2 = Caption("Hz"); c2.Margin = new Padding(2, 10, 8, 0);
            csvFrequency.Width = 82;
            teeRecordButton.Text = "保存当前 TEE 波形"; teeRecordButton.Width = 205; StyleButton(teeRecordButton);
            teeRecordButton.Click += SaveCurrentTee;
            waveReadButton.Text = "读取 .tee 文件"; waveReadButton.Width = 205; StyleButton(waveReadButton);
            // The sender is passed on so the async loader receives the button that started it; the
            // lambda does not await the call.
            waveReadButton.Click += (s, ev) => LoadAsync(s);
            Button historyButton = B("独立历史回放", (s, ev) => ReplayHistoryAsync(s))
; historyButton.Width = 185;
            // In multi-TEE mode only the comparison set is cleared. Otherwise both the telemetry
            // store and the plotted data are cleared, so the next live plot starts empty.
            Button clearButton = B("清空波形", (s, e2) => { if (IsMultiTeeMode) ClearMultiTeeComparison(); else { telemetry.Clear(); ClearWaveData(); } }); clearButton.Width = 145;
            Button saveButton = B("保存波形图片", (s, e2) => SaveChart(waveChart, "telemetry")); saveButton.Width = 185;
            Button[] primaryWaveButtons = { liveWaveButton, csvRecordButton, teeRecordButton, waveReadButton, historyButton, clearButton, saveButton };
            // All seven primary buttons get the same 46 px height; the colour button on the next
            // lines is sized separately to match.
            foreach (Button btn in primaryWaveButtons) btn.Height = 46;
            tools.Controls.Add(liveWaveButton);
            tools.Controls.Add(csvRecordButton);
            tools.Controls.Add(c1); tools.Controls.Add(csvFrequency); tools.Controls.Add(c2);
            tools.Controls.Add(teeRecordButton);
            tools.Controls.Add(waveReadButton);
            tools.Controls.Add(historyButton);
            tools.Controls.Add(clearButton);
            tools.Controls.Add(saveButton);
            Button colorButton = B("曲线颜色与样式", EditWaveAppearance); colorButton.Width = 190; colorButton.Height = 46; tools.Controls.Add(colorButton);
            EnableControlDoubleBuffer(waveChart);
            SetupWaveChart();
            EnsureWaveAxes();
            waveSettingsPanel = new FlowLayoutPanel { BackColor = panel, Padding = new Padding(12), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            FlowLayoutPanel settings = waveSettingsPanel;
            settings.Controls.Add(L("显示属性", 11, cyan));
            settings.Controls.Add(Caption("工作模式"));
            // The persisted mode is clamped to the three entries, so a saved 5 becomes 2 and -1
            // becomes 0. SelectedIndex is set before the SelectedIndexChanged handler is attached
            // further down, so construction does not persist or re-apply the mode.
            waveMode.Items.AddRange(new object[] { "单波形显示", "单文件多物理量对比", "多波形对比" }); waveMode.SelectedIndex = Math.Max(0, Math.Min(savedWaveMode, 2)); waveMode.Width = 285; waveMode.DropDownStyle = ComboBoxStyle.DropDownList; waveMode.Margin = new Padding(3, 2, 3, 12);
            settings.Controls.Add(waveMode);
            // Gives the twelve mode captions one fixed width and height so that hiding and showing
            // them per mode does not reflow the column width.
            foreach (Label caption in new[] { waveSingleQuantityCaption, waveVisibilityCaption, waveTimeSpanCaption, waveManualYCaption, waveCompareQuantityCaption, waveCompareCurveCaption, waveCompareXTickCaption, waveCompareYTickCaption, waveMultiFilesCaption, waveMultiAllQuantityCaption, waveMultiQuantityCaption, waveMultiVisibilityCaption })
            {
                caption.AutoSize = false; caption.Width = 285; caption.Height = 27; caption.Margin = new Padding(3, 8, 3, 2); caption.TextAlign = ContentAlignment.MiddleLeft;
            }
            waveSingleQuantityCaption.Margin = new Padding(3, 6, 3, 3);
            settings.Controls.Add(waveSingleQuantityCaption);
            // The legacy profile lists 5 quantities and the full profile lists 7. The saved index
            // is clamped to Items.Count - 1, so a saved 6 becomes 4 under the legacy profile. The
            // handler on the next lines is attached after this assignment, so it does not fire
            // here.
            waveQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag
                ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" }
                : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveQuantity.SelectedIndex = Math.Max(0, Math.Min(savedWaveQuantity, waveQuantity.Items.Count - 1)); waveQuantity.Width = 285; waveQuantity.DropDownStyle = ComboBoxStyle.DropDownList;
            // Curve choices are refreshed before the index is persisted, so the visibility list
            // matches the new quantity when settings are saved.
            waveQuantity.SelectedIndexChanged += (s, e) => { RefreshWaveCurveChoices(); savedWaveQuantity = waveQuantity.SelectedIndex; SaveNamingSettings(); };
            waveQuantity.Margin = new Padding(3, 2, 3, 12);
            settings.Controls.Add(waveQuantity);
            xSpan.DecimalPlaces = 0; xSpan.Increment = 1; settings.Controls.Add(waveTimeSpanCaption);
            settings.Controls.Add(xSpan);
            // A span edit made by the user leaves show-all mode and restores the button caption.
            // The waveShowAllApplying check skips this when ShowAllWaveData itself changes the
            // span. The render is then rebuilt for the new window and rescaled.
            xSpan.ValueChanged += (s, e) => { if (waveShowingAllData && !waveShowAllApplying) { waveShowingAllData = false; if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据"; } RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale(); };
            settings.Controls.Add(autoY);
            settings.Controls.Add(waveManualYCaption); settings.Controls.Add(manualY);
            autoY.CheckedChanged += (s, e) => ApplyWaveScale();
            manualY.ValueChanged += (s, e) => ApplyWaveScale();
            foreach (Label captionLabel in new[] { waveSingleXTickCaption, waveSingleYTickCaption }) { captionLabel.AutoSize = false; captionLabel.Width = 285; captionLabel.Height = 27; captionLabel.TextAlign = ContentAlignment.MiddleLeft; captionLabel.Margin = new Padding(3, 6, 3, 3); }
            settings.Controls.Add(waveSingleXTickCaption);
            settings.Controls.Add(waveSingleXTick);
            settings.Controls.Add(waveSingleYTickCaption);
            settings.Controls.Add(waveSingleYTick);
            waveSingleXTick.ValueChanged += (s, e) => ApplyWaveScale();
            waveSingleYTick.ValueChanged += (s, e) => ApplyWaveScale();
            waveLineWidth.DecimalPlaces = 0; waveLineWidth.Increment = 1;
            settings.Controls.Add(waveLineWidthCaption); settings.Controls.Add(waveLineWidth);
            // Only series whose names lack the "__" prefix get the new width. The decimal is cast
            // to int because BorderWidth is integral.
            waveLineWidth.ValueChanged += (s, e) => { foreach (var series in waveChart.Series) if (!series.Name.StartsWith("__")) series.BorderWidth = (int)waveLineWidth.Value; };
            waveVisibility.Width = 285; waveVisibility.Height = 280; waveVisibility.BackColor = ThemePalette.GridBgDark; waveVisibility.ForeColor = Color.White; waveVisibility.CheckOnClick = true;
            // ItemCheck fires before the checked state changes, so the update and the save are
            // posted with BeginInvoke to run after it; BeginInvoke needs a window handle, hence
            // the IsHandleCreated test. The saved string has one flag per item, e.g. checked,
            // unchecked, checked gives "1,0,1".
            waveVisibility.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => { UpdateWaveVisibility(); savedWaveVisibility = string.Join(",", Enumerable.Range(0, waveVisibility.Items.Count).Select(i => waveVisibility.GetItemChecked(i) ? "1" : "0")); SaveNamingSettings(); })); };
            settings.Controls.Add(waveVisibilityCaption); settings.Controls.Add(waveVisibility);
            waveCompareQuantityCaption.Text = "多波形显示量（每项生成一个子图）"; waveCompareQuantityCaption.Visible = false; settings.Controls.Add(waveCompareQuantityCaption);
            waveCompareQuantities.Items.AddRange(ProtocolProfile.LegacyNoPwmMag
                ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" }
                : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" });
            // The first and third quantities (indices 0 and 2) start checked, so entering compare
            // mode shows two subplots by default.
            waveCompareQuantities.Width = 285; waveCompareQuantities.Height = 145; waveCompareQuantities.BackColor = ThemePalette.GridBgDark; waveCompareQuantities.ForeColor = Color.White; waveCompareQuantities.CheckOnClick = true; waveCompareQuantities.Visible = false; waveCompareQuantities.SetItemChecked(0, true); waveCompareQuantities.SetItemChecked(2, true);
            settings.Controls.Add(waveCompareQuantities);
            waveCompareXTickCaption.Visible = waveCompareYTickCaption.Visible = false; waveCompareXTick.Visible = waveCompareYTick.Visible = false;
            settings.Controls.Add(waveCompareXTickCaption); settings.Controls.Add(waveCompareXTick);
            settings.Controls.Add(waveCompareYTickCaption); settings.Controls.Add(waveCompareYTick);
            waveCompareXTick.ValueChanged += (s, e) => ApplyWaveScale();
            waveCompareYTick.ValueChanged += (s, e) => ApplyWaveScale();
            waveCompareCurveCaption.Visible = false; settings.Controls.Add(waveCompareCurveCaption);
            waveCompareCurves.Width = 285; waveCompareCurves.Height = 340; waveCompareCurves.BackColor = ThemePalette.GridBgDark; waveCompareCurves.ForeColor = Color.White; waveCompareCurves.CheckOnClick = true; waveCompareCurves.Visible = false;
            settings.Controls.Add(waveCompareCurves);
            waveMultiFilesCaption.Visible = waveMultiFiles.Visible = false;
            // MultiExtended allows Ctrl/Shift multi-selection, which the batch delete button acts
            // on.
            waveMultiFiles.Width = 285; waveMultiFiles.Height = 150; waveMultiFiles.SelectionMode = SelectionMode.MultiExtended;
            waveMultiAllQuantityCaption.Visible = waveMultiAllQuantity.Visible = false;
            // Index 0 is set before the SelectedIndexChanged handler is attached below, so it does
            // not call UpdateAllMultiTeeQuantity during construction.
            waveMultiAllQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag
                ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" }
                : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveMultiAllQuantity.Width = 285; waveMultiAllQuantity.DropDownStyle = ComboBoxStyle.DropDownList; waveMultiAllQuantity.SelectedIndex = 0;
            waveMultiQuantityCaption.Visible = waveMultiQuantity.Visible = false;
            waveMultiQuantity.Items.AddRange(ProtocolProfile.LegacyNoPwmMag
                ? new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据" }
                : new object[] { "角度", "角速度", "加速度", "力矩", "用户自定义数据", "PWM信号", "磁力计" }); waveMultiQuantity.Width = 285; waveMultiQuantity.DropDownStyle = ComboBoxStyle.DropDownList;
            waveMultiVisibilityCaption.Visible = waveMultiVisibility.Visible = false;
            waveMultiVisibility.Width = 285; waveMultiVisibility.Height = 220; waveMultiVisibility.CheckOnClick = true;
            waveMultiAutoScaleHint.Visible = false;
            waveMultiAutoScaleHint.AutoSize = false; waveMultiAutoScaleHint.Width = 285; waveMultiAutoScaleHint.Height = 56;
            waveMultiActions.Width = 285; waveMultiActions.Height = 98; waveMultiActions.WrapContents = true; waveMultiActions.Visible = false; waveMultiActions.Margin = new Padding(0);
            Button deleteSelectedTees = B("批量删除选中", (s, e) => RemoveSelectedMultiTee()); deleteSelectedTees.Width = 155;
            Button clearTees = B("清空对比", (s, e) => ClearMultiTeeComparison()); clearTees.Width = 125;
            waveMultiActions.Controls.Add(deleteSelectedTees); waveMultiActions.Controls.Add(clearTees);
            waveMultiDeleteHint.Text = "提示：Ctrl/Shift 多选后可批量删除；单击图标题可编辑该文件，单击标题右侧“—”可直接删除。";
            waveMultiDeleteHint.AutoSize = false; waveMultiDeleteHint.Width = 285; waveMultiDeleteHint.Height = 72; waveMultiDeleteHint.Visible = false;
            settings.Controls.Add(waveMultiFilesCaption); settings.Controls.Add(waveMultiFiles); settings.Controls.Add(waveMultiActions); settings.Controls.Add(waveMultiDeleteHint);
            settings.Controls.Add(waveMultiAllQuantityCaption); settings.Controls.Add(waveMultiAllQuantity);
            settings.Controls.Add(waveMultiQuantityCaption); settings.Controls.Add(waveMultiQuantity);
            settings.Controls.Add(waveMultiVisibilityCaption); settings.Controls.Add(waveMultiVisibility);
            settings.Controls.Add(waveMultiAutoScaleHint);
            waveMultiFiles.SelectedIndexChanged += (s, e) => RefreshMultiTeeEditor();
            waveMultiAllQuantity.SelectedIndexChanged += (s, e) => UpdateAllMultiTeeQuantity();
            waveMultiQuantity.SelectedIndexChanged += (s, e) => UpdateSelectedMultiTeeQuantity();
            // Deferred for the same reason as the single-mode visibility list: the new check state
            // is only readable after ItemCheck returns.
            waveMultiVisibility.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)UpdateSelectedMultiTeeVisibility); };
            Button resetZoom = B("还原局部缩放", ResetWaveZoom); resetZoom.Width = 285;
            settings.Controls.Add(resetZoom);
            waveShowAllButton = B("显示全部数据", (s, e) => ShowAllWaveData()); waveShowAllButton.Width = 285;
            settings.Controls.Add(waveShowAllButton);
            Label waveHint = L("操作提示：\r\n框选即局部放大，可连续框选；双击或点“还原局部缩放”复原。\r\n单波形：滚轮缩放时间轴；Shift + 滚轮缩放纵轴；右键/中键拖动平移。\r\n多波形：滚轮上下浏览；Ctrl + 滚轮缩放时间轴；Shift + 滚轮缩放纵轴。\r\n横/纵轴刻度可在上方手动指定，填 0 表示自动。", 8.8f, Color.Silver);
            waveHint.AutoSize = false; waveHint.Width = 285; waveHint.Height = 226; waveHint.Padding = new Padding(0, 3, 4, 6);
            settings.Controls.Add(waveHint);
            waveMode.SelectedIndexChanged += (s, e) => { UpdateWaveMode(); savedWaveMode = waveMode.SelectedIndex; SaveNamingSettings(); };
            // Both compare lists rebuild the mode view after the check change has been applied.
            waveCompareQuantities.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)UpdateWaveMode); };
            waveCompareCurves.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)UpdateWaveMode); };
            // Choices are filled before the saved flags are restored, because the restore loop
            // indexes existing items.
            RefreshWaveCompareCurveChoices();
            RefreshWaveCurveChoices();
            if (!string.IsNullOrEmpty(savedWaveVisibility))
            {
                string[] flags = savedWaveVisibility.Split(',');
                // The loop stops at the shorter of the item count and the flag count. Surplus
                // flags are ignored, and items without a flag keep their current check state.
                for (int i = 0; i < waveVisibility.Items.Count && i < flags.Length; i++) waveVisibility.SetItemChecked(i, flags[i] == "1");
            }
            waveScrollPanel.BackColor = ThemePalette.GridBgDark; waveScrollPanel.Visible = false;
            waveScroll.Dock = DockStyle.Fill;
            // Scrolling moves the visible time window, so the render is rebuilt for it before the
            // axes are rescaled.
            waveScroll.Scroll += (s, e) => { RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale(); };
            waveScrollPanel.Controls.Add(waveScroll);
            Button toggle = B("›", null);
            waveEdgeToggle = toggle;
            toggle.Width = 40; toggle.Height = 68; toggle.Margin = Padding.Empty; toggle.Padding = Padding.Empty;
            toggle.Font = new Font("Segoe UI Symbol", 16f, FontStyle.Bold); buttonDesignFontSizes[toggle] = 16f;
            waveChartViewport.BackColor = panel;
            waveChartViewport.Controls.Add(waveChart);
            // The import button is a child of the viewport rather than the page, so it scrolls
            // with the multi-TEE canvas.
            waveMultiImportButton.Text = "添加TEE波形"; waveMultiImportButton.Width = 260; StyleButton(waveMultiImportButton); waveMultiImportButton.Height = 50; waveMultiImportButton.Click += LoadMultiTeeFiles;
            waveMultiImportButton.Visible = false;
            waveChartViewport.Controls.Add(waveMultiImportButton);
            waveMultiImportStatus.BackColor = ThemePalette.GridHeaderBgDark;
            waveMultiImportStatus.Visible = false;
            waveMultiImportState.AutoSize = false;
            waveMultiImportState.TextAlign = ContentAlignment.MiddleLeft;
            waveMultiImportStatus.Controls.Add(waveMultiImportState);
            waveMultiImportStatus.Controls.Add(waveMultiImportProgress);
            // The import status overlay is added to the page, not the viewport, so it stays fixed
            // while the canvas scrolls. The layout brings it to the front each pass.
            p.Controls.Add(waveMultiImportStatus);
            // The chart surface is re-laid whenever the viewport changes size, including the
            // resizes made by the layout closure.
            waveChartViewport.Resize += delegate { LayoutWaveChartSurface(); };
            p.Controls.Add(tools); p.Controls.Add(waveChartViewport); p.Controls.Add(settings); p.Controls.Add(waveScrollPanel); p.Controls.Add(toggle);
            MethodInvoker layout = () =>
            {
                int pageWidth = PageWidth(p); int pageHeight = PageHeight(p);
                // Below 1500 px the toolbar wraps, so it gets 116 px for two rows; otherwise it
                // gets 62 px for one row.
                int toolsHeight = pageWidth < 1500 ? 116 : 62;
                // The settings width is pageWidth / 7 clamped to 290–330: 1920 gives 274 and then
                // 290, while 2800 gives 400 and then 330. When hidden, both the width and the gap
                // are 0.
                int settingsWidth = waveSettingsShown ? Math.Min(330, Math.Max(290, pageWidth / 7)) : 0;
                int outerGap = waveSettingsShown ? 8 : 0;
                // The bottom strip takes 42 px only while the scroll panel is visible.
                int statusHeight = waveScrollPanel.Visible ? 42 : 0;
                tools.SetBounds(0, 0, pageWidth, toolsHeight);
                // The chart takes the width left of the settings column and the height between the
                // toolbar and the strip, each at least 200. At 1920 wide that is 1920 - 290 - 8 =
                // 1622.
                waveChartViewport.SetBounds(0, toolsHeight + outerGap, Math.Max(200, pageWidth - settingsWidth - outerGap), Math.Max(200, pageHeight - toolsHeight - outerGap - statusHeight));
                LayoutWaveChartSurface();
                // The settings column spans down to the page bottom and does not subtract the
                // strip height, because the strip only runs under the chart.
                settings.SetBounds(Math.Max(200, pageWidth - settingsWidth), toolsHeight + outerGap, settingsWidth, Math.Max(200, pageHeight - toolsHeight - outerGap));
                // The strip sits at the page bottom but never higher than 200 px below the toolbar
                // area, matching the chart's minimum height.
                waveScrollPanel.SetBounds(0, Math.Max(toolsHeight + outerGap + 200, pageHeight - statusHeight), Math.Max(200, pageWidth - settingsWidth - outerGap), statusHeight);
                // The overlay width is the viewport width minus 80, clamped to 300–520. It is
                // centred horizontally with at least 20 px margin and sits 18 px below the
                // viewport top. Its label and progress bar are inset 14 px each side.
                int statusImportWidth = Math.Min(520, Math.Max(300, waveChartViewport.Width - 80));
                waveMultiImportStatus.SetBounds(waveChartViewport.Left + Math.Max(20, (waveChartViewport.Width - statusImportWidth) / 2), waveChartViewport.Top + 18, statusImportWidth, 76);
                waveMultiImportState.SetBounds(14, 7, statusImportWidth - 28, 28);
                waveMultiImportProgress.SetBounds(14, 41, statusImportWidth - 28, 20);
                waveMultiImportStatus.BringToFront();
                // When the settings are shown, the toggle sits 44 px left of the settings column;
                // when hidden, 42 px from the right edge. Subtracting 34 (half its 68 px height)
                // centres it vertically, with a minimum offset of 20.
                int edgeLeft = waveSettingsShown ? Math.Max(0, pageWidth - settingsWidth - 44) : Math.Max(0, pageWidth - 42);
                toggle.SetBounds(edgeLeft, toolsHeight + Math.Max(20, (pageHeight - toolsHeight) / 2 - 34), 40, 68); toggle.BringToFront();
            };
            // Stored so code outside this method can rerun the same layout.
            wavePageLayout = layout;
            // The toggle shows › while settings are open and ‹ while closed, then re-lays out so
            // the chart takes or returns the space.
            toggle.Click += (s, e) => { waveSettingsShown = !waveSettingsShown; settings.Visible = waveSettingsShown; toggle.Text = waveSettingsShown ? "›" : "‹"; layout(); };
            waveScrollPanel.VisibleChanged += (s, e) => layout();
            // Lists the settings controls in their intended sequence, covering every mode's
            // controls plus the reset, show-all and hint controls, then hands off to
            // NormalizeWaveSettingsOrder.
            waveSettingsCanonicalOrder = new Control[] { waveMode, waveSingleQuantityCaption, waveQuantity, waveTimeSpanCaption, xSpan, autoY, waveManualYCaption, manualY, waveSingleXTickCaption, waveSingleXTick, waveSingleYTickCaption, waveSingleYTick, waveLineWidthCaption, waveLineWidth, waveVisibilityCaption, waveVisibility, waveCompareQuantityCaption, waveCompareQuantities, waveCompareXTickCaption, waveCompareXTick, waveCompareYTickCaption, waveCompareYTick, waveCompareCurveCaption, waveCompareCurves, waveMultiFilesCaption, waveMultiFiles, waveMultiActions, waveMultiDeleteHint, waveMultiAllQuantityCaption, waveMultiAllQuantity, waveMultiQuantityCaption, waveMultiQuantity, waveMultiVisibilityCaption, waveMultiVisibility, waveMultiAutoScaleHint, resetZoom, waveShowAllButton, waveHint };
            NormalizeWaveSettingsOrder();
            p.Resize += (s, e) => layout();
            // One initial pass so the page has valid bounds before it is first shown.
            layout(); return p;
        }

        /// <summary>
        /// Setting Size, AutoScroll or AutoScrollMinSize can resize the viewport, which calls back
        /// here through its Resize handler. The waveChartLayoutApplying flag stops that recursion.
        /// Disposed controls are skipped.
        /// </summary>
        void LayoutWaveChartSurface() {
            if (waveChartLayoutApplying || waveChartViewport.IsDisposed || waveChart.IsDisposed) return;
            waveChartLayoutApplying = true;
            try {
                // AutoScrollPosition.Y is negative when scrolled down, so it is negated to get the
                // offset. It is captured before the scroll position is reset so it can be restored
                // at the end.
                int priorScrollY = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
                bool multi = IsMultiTeeMode;
                int viewportWidth = Math.Max(200, waveChartViewport.ClientSize.Width);
                int viewportHeight = Math.Max(200, waveChartViewport.ClientSize.Height);
                // With comparison waves present, 80 px is reserved at the top and each wave gets a
                // slot of 72 + MultiTeeOuterHeight + MultiTeeSlotGapPixels.
                int compareTop = multi && teeComparisonWaves.Count > 0 ? 80 : 0;
                int compareSlotHeight = 72 + MultiTeeOuterHeight + MultiTeeSlotGapPixels;
                // With three waves the canvas is 80 + 3 × slot. With none it is 1 px and the chart
                // is hidden. Single modes simply fill the viewport.
                int canvasHeight = multi
                    ? (teeComparisonWaves.Count == 0 ? 1 : compareTop + teeComparisonWaves.Count * compareSlotHeight)
                    : viewportHeight;
                // The extra 74 px below a multi canvas holds the import button, placed at
                // canvasHeight + 12 with a height of 50.
                int actualCanvasHeight = multi ? canvasHeight + 74 : canvasHeight;
                // 确认确实需要滚动后再扣除纵向滚动条宽度。
                bool needsVertical = actualCanvasHeight > viewportHeight;
                // The scrollbar width is taken off only when the content is really taller than the
                // viewport, so single modes keep the full width.
                int canvasWidth = Math.Max(200, viewportWidth - (needsVertical ? SystemInformation.VerticalScrollBarWidth : 0));
                // Scrolling back to the origin first makes Location = Point.Empty mean the canvas
                // top rather than an offset inside the scrolled view.
                waveChartViewport.AutoScrollPosition = Point.Empty;
                waveChartViewport.AutoScroll = multi;
                waveChartViewport.AutoScrollMinSize = multi ? new Size(0, actualCanvasHeight) : Size.Empty;
                waveChart.Location = Point.Empty;
                waveChart.Size = new Size(canvasWidth, canvasHeight);
                // An empty comparison hides the chart and moves the import button to y = 12, so
                // the button alone is shown.
                waveChart.Visible = !multi || teeComparisonWaves.Count > 0;
                if (multi) {
                    bool empty = teeComparisonWaves.Count == 0;
                    waveMultiImportButton.Text = "添加TEE波形";
                    waveMultiImportButton.SetBounds(Math.Max(8, (canvasWidth - 280) / 2), empty ? 12 : canvasHeight + 12, 280, 50);
                    waveMultiImportButton.BringToFront();
                    LayoutMultiTeeTimeBars(canvasWidth);
                    // The restored offset is clamped to the new range. If the old offset was 900
                    // and the canvas shrank so the maximum is 400, the view lands at 400.
                    int maxScroll = Math.Max(0, actualCanvasHeight - viewportHeight);
                    waveChartViewport.AutoScrollPosition = new Point(0, Math.Min(priorScrollY, maxScroll));
                }
            } finally { waveChartLayoutApplying = false; }
        }
        /// <summary>
        /// Places each time bar under the plot of the comparison wave with the same index.
        /// Fixed-proportion geometry is the fallback when a bar has no matching visible area yet.
        /// </summary>
        void LayoutMultiTeeTimeBars(int chartWidth)
        {
            int slotHeight = 72 + MultiTeeOuterHeight + MultiTeeSlotGapPixels;
            for (int i = 0; i < waveMultiTimeBars.Count; i++)
            {
                var bar = waveMultiTimeBars[i];
                int slotTop = 80 + i * slotHeight;
                // Fallback at chartWidth 1000: left = 115, width = round(1000 × 0.94 × 0.88) =
                // 827, with a minimum of 80.
                int left = (int)Math.Round(chartWidth * 0.1146);
                int width = Math.Max(80, (int)Math.Round(chartWidth * 0.94 * 0.88));
                // The fallback top is below the slot's title, header gap and outer height, plus 8
                // px.
                int top = slotTop + MultiTeeTitlePixelHeight + MultiTeeHeaderGapPixels + MultiTeeOuterHeight + 8;
                ChartArea area = i < teeComparisonWaves.Count ? MultiArea(teeComparisonWaves[i]) : null;
                // A 1 px chart is the empty-canvas case, where the area positions do not map to
                // real pixels.
                if (area != null && area.Visible && waveChart.Height > 1)
                {
                    // Area Position is in percent of the chart and InnerPlotPosition is in percent
                    // of the area, so the plot's left edge is Position.X + Position.Width ×
                    // Inner.X / 100 percent. For example, X = 5, Width = 90, Inner.X = 10 gives
                    // 14%, which is 140 px at 1000.
                    left = (int)Math.Round(chartWidth * (area.Position.X + area.Position.Width * area.InnerPlotPosition.X / 100f) / 100f);
                    // The width uses both percentages, hence the division by 10000. Width 90 and
                    // inner width 80 give 0.72, which is 720 px at 1000.
                    width = Math.Max(80, (int)Math.Round(chartWidth * area.Position.Width * area.InnerPlotPosition.Width / 10000f));
                    // The bar goes 8 px below the bottom of the area.
                    top = (int)Math.Round(waveChart.Height * (area.Position.Y + area.Position.Height) / 100f) + 8;
                }
                bar.SetBounds(left, top, width, 16);
                bar.BringToFront();
            }
        }
        /// <summary>
        /// Rebuilds the list from teeComparisonWaves and selects an entry. The flag is set around
        /// the rebuild so handlers that consult it can tell the change comes from here.
        /// </summary>
        void RefreshMultiTeeFileList(int selectedIndex)
        {
            updatingMultiTeeControls = true;
            try
            {
                // BeginUpdate/EndUpdate hold off repainting while the items are re-added.
                waveMultiFiles.BeginUpdate();
                waveMultiFiles.Items.Clear();
                foreach (TeeComparisonWave wave in teeComparisonWaves) waveMultiFiles.Items.Add(wave);
                waveMultiFiles.EndUpdate();
                // The requested index is clamped: 5 with three items becomes 2, and -1 becomes 0.
                // An empty list clears the quantity selection and the visibility items instead.
                if (waveMultiFiles.Items.Count > 0) waveMultiFiles.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, waveMultiFiles.Items.Count - 1));
                else { waveMultiQuantity.SelectedIndex = -1; waveMultiVisibility.Items.Clear(); }
            }
            finally { updatingMultiTeeControls = false; }
            // Runs once after the flag is cleared, so the editor reflects the final selection,
            // including the empty case.
            RefreshMultiTeeEditor();
        }
    }
}
