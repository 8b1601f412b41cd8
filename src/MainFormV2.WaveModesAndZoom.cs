/*
 * Switches the wave chart between three layouts and handles zoom, ticks and grids for each. The
 * layouts are a single quantity in area A0, stacked comparison areas C0 to C6, and multi-tee
 * comparison areas whose names start with MultiTeeArea. UpdateWaveMode is the hub: it sets which
 * settings controls and chart areas are visible, lays out the chart for the chosen mode, then
 * rescales it and restores the settings panel order. ResetWaveZoom and RefineWaveZoomTicks work on
 * every chart area. Their re-entry flags (resettingWaveZoom, pwmAxisClamping) stop nested calls
 * while axis state is being rewritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Text.RegularExpressions;
using System.Windows.Forms.DataVisualization.Charting;
using System.Security.Cryptography;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Rescales the Y axis of one multi-tee area from the values of every series drawn in that
        /// area between the given X bounds. A user zoom on Y is left alone. Quantity 0 uses a
        /// degree range with step 10. Other quantities use the readable range: the first flag is
        /// false for quantities 2, 4 and 5, and the last argument is 50, 12, 10, or 1 for any other
        /// quantity.
        /// </summary>
        void UpdateMultiTeeYAxis(int index, double visibleMinimum, double visibleMaximum)
        {
            // An index outside the list, or an item with no chart area, leaves the axis unchanged.
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            var item = teeComparisonWaves[index];
            var area = MultiArea(item); if (area == null) return;
            var values = new List<double>();
            foreach (var series in waveChart.Series.Cast<Series>().Where(s => s.ChartArea == area.Name))
                CollectWaveValuesInRange(series, visibleMinimum, visibleMaximum, values);
            if (!area.AxisY.ScaleView.IsZoomed)
            {
                if (item.Quantity==0) SetDegreeAxisRange(area.AxisY, values, 10);
                else SetReadableAxisRange(area.AxisY, values, item.Quantity != 2 && item.Quantity != 4 && item.Quantity != 5, false, item.Quantity == 1 ? 50 : item.Quantity == 2 ? 12 : item.Quantity == 3 ? 10 : 1);
            }
        }

        /// <summary>
        /// Toggles between fitting the whole recording and the span that was in use before. In
        /// multi-tee mode it instead rewinds every file's view to its start and returns early.
        /// </summary>
        void ShowAllWaveData()
        {
            if (IsMultiTeeMode)
            {
                foreach (var item in teeComparisonWaves) item.ViewStart = 0;
                ResetWaveZoom(null, EventArgs.Empty);
                ApplyMultiTeeScale();
                waveChart.Invalidate(false);
                return;
            }
            ResetWaveZoom(null, EventArgs.Empty);
            // Raised only while xSpan.Value is changed. The finally block clears it even if an
            // assignment throws.
            waveShowAllApplying = true;
            try
            {
                if (!waveShowingAllData)
                {
                    // Saves the current span so the second press can restore it.
                    waveSpanBeforeShowAll = xSpan.Value;
                        if (waveTelemetry.Count > 1)
                    {
                            // The span is the recording's duration rounded up to whole seconds, at
                            // least 1, then clamped to the control's limits. Example: samples from
                            // T=3.2 to T=47.9 give 44.7, which rounds up to 45.
                            decimal need = (decimal)Math.Ceiling(Math.Max(1, waveTelemetry[waveTelemetry.Count - 1].T - waveTelemetry[0].T));
                            xSpan.Value = Math.Max(xSpan.Minimum, Math.Min(xSpan.Maximum, need));
                    }
                    waveShowingAllData = true;
                    if (waveShowAllButton != null) waveShowAllButton.Text = "恢复原显示范围";
                }
                else
                {
                        // A saved span of zero or less falls back to 20 seconds.
                        decimal back = waveSpanBeforeShowAll > 0 ? waveSpanBeforeShowAll : 20;
                        xSpan.Value = Math.Max(xSpan.Minimum, Math.Min(xSpan.Maximum, back));
                    waveShowingAllData = false;
                    if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据";
                    }
            }
            finally { waveShowAllApplying = false; }
            // Scrolls to the newest end of the data before rescaling.
            waveScroll.Value = waveScroll.Maximum;
            ApplyWaveScale();
        }

        /// <summary>
        /// In single mode a series is shown only if it lies in the selected quantity's group and
        /// its checklist item is checked. The item index is c - start: for quantity 4, series 12 to
        /// 23 map to items 0 to 11. Series outside the group are always disabled.
        /// </summary>
        void UpdateWaveVisibility()
        {
            if (IsMultiTeeMode) { RebuildMultiTeeChart(); return; }
            int start = WaveGroupStart(); int count = WaveGroupCount();
            for (int c = 0; c < WaveChannelCount; c++) waveChart.Series[c].Enabled = (c >= start && c < start + count && waveVisibility.GetItemChecked(c - start));
            var units = new[] { "角度 (°)", "角速度 (°/s)", "加速度 (m/s²)", "力矩 / 控制量", "用户自定义数据", "PWM (μs)", "磁力计 (LSB)" };
            // SelectedIndex is -1 when nothing is selected, so it is clamped to 0 to keep the
            // array lookup in range.
            waveChart.ChartAreas[0].AxisY.Title = units[Math.Max(0, waveQuantity.SelectedIndex)];
            RebuildSingleWaveRenderForCurrentView();
            ApplyWaveScale();
        }

        // Keep the wave settings in their original group/item order. Comparison mode and tee
        // mode intentionally expose a subset of controls; ownership and .NET docking order do not
        // guarantee a visual order, so enforce the intended order after every mode switch.
        void NormalizeWaveSettingsOrder()
        {
            // Only controls whose child index differs are moved. Null or disposed entries are
            // skipped, so a partly torn-down panel does not throw.
            if (waveSettingsCanonicalOrder == null || waveSettingsPanel == null) return;
            for (int i = 0; i < waveSettingsCanonicalOrder.Length; i++)
            {
                Control item = waveSettingsCanonicalOrder[i];
                if (item != null && !item.IsDisposed && waveSettingsPanel.Controls.GetChildIndex(item) != i)
                    waveSettingsPanel.Controls.SetChildIndex(item, i);
            }
        }

        /// <summary>
        /// Controls are shown or hidden first, then the chart is reconfigured for the mode, then
        /// laid out and rescaled. The settings order is restored last because the visibility
        /// changes above come before it.
        /// </summary>
        void UpdateWaveMode()
        {
            bool multiTee = IsMultiTeeMode;
            bool comparison = IsSingleQuantityCompareMode;
            waveReadButton.Visible = !multiTee;
            waveMultiImportButton.Visible = multiTee;
            // The multi-tee caption differs because ShowAllWaveData rewinds each file there
            // instead of toggling the span.
            if (waveShowAllButton != null) waveShowAllButton.Text = multiTee ? "回到前10秒" : waveShowingAllData ? "恢复原显示范围" : "显示全部数据";
            waveSingleQuantityCaption.Visible = waveQuantity.Visible = !multiTee && !comparison;
            waveVisibilityCaption.Visible = waveVisibility.Visible = !multiTee && !comparison;
            waveTimeSpanCaption.Visible = xSpan.Visible = !multiTee;
            autoY.Visible = waveManualYCaption.Visible = manualY.Visible = !multiTee;
            waveCompareQuantityCaption.Visible = waveCompareQuantities.Visible = comparison;
            waveCompareCurveCaption.Visible = waveCompareCurves.Visible = comparison;
            waveCompareXTickCaption.Visible = waveCompareYTickCaption.Visible = comparison;
            waveCompareXTick.Visible = waveCompareYTick.Visible = comparison;
            waveMultiFilesCaption.Visible = waveMultiFiles.Visible = multiTee;
            waveMultiActions.Visible = multiTee;
            waveMultiDeleteHint.Visible = multiTee;
            waveMultiAllQuantityCaption.Visible = waveMultiAllQuantity.Visible = multiTee;
            waveMultiQuantityCaption.Visible = waveMultiQuantity.Visible = multiTee;
            waveMultiVisibilityCaption.Visible = waveMultiVisibility.Visible = multiTee;
            waveMultiAutoScaleHint.Visible = multiTee;
            var single = waveChart.ChartAreas["A0"]; single.Visible = !multiTee && !comparison;
            // All seven comparison areas and their titles are hidden on every switch;
            // ConfigureSingleQuantityComparison shows only the selected ones again.
            for (int i = 0; i < 7; i++) { waveChart.ChartAreas["C" + i].Visible = false; var old = waveChart.Titles.FirstOrDefault(t => t.Name == "WaveCompareTitle" + i); if (old != null) old.Visible = false; }
            if (multiTee)
            {
                for (int c = 0; c < WaveChannelCount; c++) waveChart.Series[c].Enabled = false;
                if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = false;
                // The multi-tee chart is rebuilt when it was never built or when its area count no
                // longer matches the file list, for example after a file is added or removed.
                // Otherwise the existing elements are just shown and rescaled.
                if (!multiTeeChartReady || waveChart.ChartAreas.Count(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)) != teeComparisonWaves.Count)
                    RebuildMultiTeeChart();
                else { SetMultiTeeElementsVisible(true); LayoutWaveChartSurface(); ApplyMultiTeeScale(); }
            }
            else if (comparison)
            {
                SetMultiTeeElementsVisible(false);
                ConfigureSingleQuantityComparison();
            }
            else
            {
                SetMultiTeeElementsVisible(false);
                if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = true;
                // Moves every channel back into area A0, since comparison mode had spread them
                // over C0 to C6.
                for (int c = 0; c < WaveChannelCount; c++) waveChart.Series[c].ChartArea = "A0";
                UpdateWaveVisibility();
            }
            LayoutWaveChartSurface();
            if (!multiTee) { RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale(); }
            NormalizeWaveSettingsOrder();
        }

        /// <summary>
        /// Stacks up to four comparison areas vertically and routes each channel series to its
        /// quantity's area.
        /// </summary>
        void ConfigureSingleQuantityComparison()
        {
            // Only the first four checked quantities among the first seven items count. If none is
            // checked, quantity 0 is shown alone.
            List<int> selected = Enumerable.Range(0, Math.Min(7, waveCompareQuantities.Items.Count)).Where(i => waveCompareQuantities.GetItemChecked(i)).Take(4).ToList();
            if (selected.Count == 0) selected.Add(0);
            // The areas share 88 percent of the chart height, starting 7 percent from the top.
            // With three selected, step is about 29.33. Row 1 then starts at about 36.33 with
            // height about 28.33; heights never go below 18.
            float step = 88f / selected.Count;
            for (int q = 0; q < 7; q++)
            {
                ChartArea area = waveChart.ChartAreas["C" + q];
                int row = selected.IndexOf(q);
                area.Visible = row >= 0;
                Title title = waveChart.Titles.FirstOrDefault(t => t.Name == "WaveCompareTitle" + q);
                if (row >= 0)
                {
                    bool last = row == selected.Count - 1;
                    float innerTop = selected.Count >= 3 ? 15f : 12f;
                    // Only the last area reserves the larger bottom margin, because it alone shows
                    // the X labels and time title. With three areas the inner plot height is
                    // 100-15-27=58 for the last area and 77 for the others.
                    float innerBottom = last ? (selected.Count >= 3 ? 27f : 23f) : 8f;
                    area.Position = new ElementPosition(5f, 7f + row * step, 93f, Math.Max(18f, step - 1f));
                    // Reserve explicit space for the area title and the last area's X axis.
                    area.InnerPlotPosition = new ElementPosition(11f, innerTop, 87f, Math.Max(42f, 100f - innerTop - innerBottom));
                    area.AxisY.Title = "";
                    area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", selected.Count >= 3 ? 8.5f : 9f, FontStyle.Bold);
                    area.AxisX.LabelStyle.Enabled = last;
                    area.AxisX.MajorTickMark.Enabled = last;
                    area.AxisX.Title = last ? "时间 (s)" : "";
                    area.AxisX.TitleFont = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
                    area.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
                    if (title != null)
                    {
                        title.Visible = true;
                        title.Font = new Font("Microsoft YaHei UI", selected.Count >= 3 ? 9f : 10f, FontStyle.Bold);
                    }
                }
                else if (title != null) title.Visible = false;
            }
            if (waveChart.Legends.Count > 0) waveChart.Legends[0].Enabled = true;
            for (int i = 0; i < WaveChannelCount; i++)
            {
                // Maps channel index to quantity group: 0-2, 3-5, 6-8 and 9-11 are the three-axis
                // groups, 12-23 is user data, 24-27 is PWM and 28 onward is the magnetometer.
                int q = i < 3 ? 0 : i < 6 ? 1 : i < 9 ? 2 : i < 12 ? 3 : i < 24 ? 4 : i < 28 ? 5 : 6;
                int local = q < 4 ? i % 3 : q == 4 ? i - 12 : q == 5 ? i - 24 : i - 28;
                // For every group, curve works out equal to i itself. Example: i=7 gives q=2 and
                // local=1, so curve=2*3+1=7. The series therefore uses the comparison checklist
                // item with the same index.
                int curve = q < 4 ? q * 3 + local : q == 4 ? 12 + local : q == 5 ? 24 + local : 28 + local;
                Series series = waveChart.Series[i]; series.ChartArea = "C" + q;
                // The range check disables channels with no checklist item. With the legacy
                // profile the list stops at 24 items, so PWM and magnetometer series stay off.
                series.Enabled = selected.Contains(q) && curve >= 0 && curve < waveCompareCurves.Items.Count && waveCompareCurves.GetItemChecked(curve);
            }
        }

        /// <summary>
        /// Matches multi-tee chart elements by name prefix, so all files' areas, series, titles and
        /// legends switch together.
        /// </summary>
        void SetMultiTeeElementsVisible(bool visible)
        {
            foreach (var area in waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal))) area.Visible = visible;
            foreach (var series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal))) series.Enabled = visible;
            foreach (var title in waveChart.Titles.Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) || x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal))) title.Visible = visible;
            foreach (var legend in waveChart.Legends.Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal))) legend.Enabled = visible;
            // A time bar is shown only when its value is not negative.
            foreach (var bar in waveMultiTimeBars) bar.Visible = visible && bar.Value >= 0d;
        }

        /// <summary>
        /// Start index of the selected quantity's channel group, in the same layout as the mapping
        /// in ConfigureSingleQuantityComparison. Example: index 6 starts at 28.
        /// </summary>
        int WaveGroupStart() { return new[] { 0, 3, 6, 9, 12, 24, 28 }[Math.Max(0, waveQuantity.SelectedIndex)]; }
        /// <summary>
        /// Group size is 12 for user data (index 4), 4 for PWM (index 5) and 3 otherwise. With
        /// WaveGroupStart this gives the series window, for example 28 to 30 for index 6.
        /// </summary>
        int WaveGroupCount() { return waveQuantity.SelectedIndex == 4 ? 12 : waveQuantity.SelectedIndex == 5 ? 4 : 3; }

        /// <summary>
        /// Rebuilds the single-mode curve checklist for the selected quantity. Rebuilding it
        /// discards earlier checks.
        /// </summary>
        void RefreshWaveCurveChoices()
        {
            waveVisibility.Items.Clear(); int start = WaveGroupStart(); int count = WaveGroupCount();
            for (int i = 0; i < count; i++)
            {
                string name = waveQuantity.SelectedIndex == 4 ? userDataNames[i].Text : waveQuantity.SelectedIndex == 5 ? new[] { "PE9", "PE11", "PD12", "PD13" }[i] : waveQuantity.SelectedIndex == 6 ? new[] { "Mag X", "Mag Y", "Mag Z" }[i] : waveQuantity.SelectedIndex == 0 ? new[] { "Roll", "Pitch", "Yaw" }[i] : new[] { "X", "Y", "Z" }[i];
                // User-data items start with their enabled flag; every other item starts checked.
                bool userChecked = waveQuantity.SelectedIndex != 4 || userDataEnabled[i].Checked;
                waveVisibility.Items.Add(name, userChecked);
            }
            UpdateWaveVisibility();
            waveVisibility.Invalidate();
        }

        void RefreshWaveCompareCurveChoices()
        {
            // Captures the old checked states by position so the rebuilt list keeps them for items
            // that still exist.
            bool[] old = Enumerable.Range(0, waveCompareCurves.Items.Count).Select(i => waveCompareCurves.GetItemChecked(i)).ToArray();
            string[] basics = new[] { "角度", "角速度", "加速度", "力矩" };
            string[] axes = new[] { "Roll", "Pitch", "Yaw" };
            string[] axyz = new[] { "X", "Y", "Z" };
            var names = new List<string>();
            for (int q = 0; q < 4; q++)
                for (int a = 0; a < 3; a++) names.Add(basics[q] + " · " + (q == 2 ? axyz[a] : axes[a]));
            for (int i = 0; i < 12; i++) names.Add("用户数据 · " + userDataNames[i].Text);
            // The legacy profile leaves out the seven PWM and magnetometer entries, giving 24
            // curves instead of 31.
            if (!ProtocolProfile.LegacyNoPwmMag)
            {
                foreach (string n in new[] { "PE9", "PE11", "PD12", "PD13" }) names.Add("PWM · " + n);
                foreach (string n in new[] { "X", "Y", "Z" }) names.Add("磁力计 · " + n);
            }
            // Rebuild the checklist only from the authoritative array length. Never keep a stale WinForms item.
            waveCompareCurves.BeginUpdate(); waveCompareCurves.Items.Clear();
            for (int i = 0; i < names.Count; i++)
            {
                // Items beyond the old list take their default: user data (indices 12 to 23)
                // follows userDataEnabled, and everything else starts checked.
                bool value = i < old.Length ? old[i] : (i >= 12 && i < 24 ? userDataEnabled[i - 12].Checked : true);
                waveCompareCurves.Items.Add(names[i], value);
            }
            waveCompareCurves.EndUpdate();
            // Reapplies the mode so series enablement picks up the rebuilt list.
            if (IsSingleQuantityCompareMode) UpdateWaveMode();
        }

        void EnableWaveLocalZoom(ChartArea area)
        {
            // Wave is a strict chart-local zoom/pan view. Keep the independent
            // axis scroll bars inside the plot, bound to the adjacent axis.
            // Small scroll bars keep the plot visible.
            area.CursorX.IsUserEnabled = true; area.CursorX.IsUserSelectionEnabled = true;
            area.CursorY.IsUserEnabled = true; area.CursorY.IsUserSelectionEnabled = true;
            // An interval of 0 stops the cursor and selection from snapping to axis intervals, so
            // a drag zooms to the exact range.
            area.CursorX.Interval = 0; area.CursorY.Interval = 0;
            area.AxisX.ScaleView.Zoomable = true; area.AxisY.ScaleView.Zoomable = true;
            area.CursorX.AutoScroll = true; area.CursorY.AutoScroll = true;
            area.AxisX.ScrollBar.Enabled = true; area.AxisY.ScrollBar.Enabled = true;
            area.AxisX.ScrollBar.IsPositionedInside = true; area.AxisY.ScrollBar.IsPositionedInside = true;
            area.AxisX.ScrollBar.ButtonStyle = ScrollBarButtonStyles.SmallScroll;
            area.AxisY.ScrollBar.ButtonStyle = ScrollBarButtonStyles.SmallScroll;
            area.AxisX.ScrollBar.Size = 12; area.AxisY.ScrollBar.Size = 12;
        }
        /// <summary>
        /// The multi-tee time scroll bar sits outside the plot, without arrow buttons, in the theme
        /// colours.
        /// </summary>
        void StyleMultiTeeTimeScrollBar(Axis axis)
        {
            axis.ScrollBar.IsPositionedInside = false;
            axis.ScrollBar.Size = 10; axis.ScrollBar.ButtonStyle = ScrollBarButtonStyles.None;
            axis.ScrollBar.BackColor = ScrollBarBg; axis.ScrollBar.ButtonColor = AccentBright; axis.ScrollBar.LineColor = ScrollBarLine;
        }
        void ConfigureWaveFineGrid(Axis axis, double majorStep, bool timeAxis)
        {
            // A missing axis or an invalid step leaves the grid unchanged.
            if (axis == null || majorStep <= 0 || double.IsNaN(majorStep) || double.IsInfinity(majorStep)) return;
            axis.MajorGrid.Enabled = true; axis.MajorGrid.LineWidth = 1; axis.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            axis.MinorGrid.Enabled = true;
            // Sub-second comparison zooms need roughly five visible sub-divisions
            // per whole-second interval, otherwise the new interval looks unchanged.
            axis.MinorGrid.Interval = timeAxis ? (majorStep <= 1 ? majorStep / 5 : majorStep <= 10 ? 1 : majorStep / 5) : majorStep / 5;
            axis.MinorGrid.LineWidth = 1; axis.MinorGrid.LineDashStyle = ChartDashStyle.Dot; axis.MinorGrid.LineColor = GridLineFaint;
        }
        /// <summary>
        /// Keeps PWM plots from showing negative values.
        /// </summary>
        void EnforceNonnegativePwmAxis(ChartArea area)
        {
            if (pwmAxisClamping || area == null) return;
            // An area counts as PWM if it is comparison area C5, single area A0 while PWM is
            // selected, or the area of a multi-tee item with quantity 5.
            bool pwm = area.Name == "C5" || (area.Name == "A0" && waveQuantity.SelectedIndex == 5) ||
                teeComparisonWaves.Any(item => item.Quantity == 5 && MultiArea(item) == area);
            if (!pwm) return;
            // The guard makes nested calls return at once while this call rewrites axis bounds and
            // the zoom.
            pwmAxisClamping = true;
            try
            {
                // A missing or non-positive maximum becomes 10, and a missing or negative minimum
                // becomes 0.
                if (double.IsNaN(area.AxisY.Maximum) || area.AxisY.Maximum <= 0) area.AxisY.Maximum = 10;
                if (double.IsNaN(area.AxisY.Minimum) || area.AxisY.Minimum < 0) area.AxisY.Minimum = 0;
                if (area.AxisY.ScaleView.IsZoomed && area.AxisY.ScaleView.ViewMinimum < 0)
                {
                    double span = Math.Max(0.001, area.AxisY.ScaleView.ViewMaximum - area.AxisY.ScaleView.ViewMinimum);
                    // Shifts a zoom that reaches below zero so it starts at 0, keeping its width
                    // but not exceeding the axis maximum. Example: a view of -20 to 80 with
                    // maximum 2500 becomes 0 to 100.
                    area.AxisY.ScaleView.Zoom(0, Math.Min(area.AxisY.Maximum, span));
                }
            }
            finally { pwmAxisClamping = false; }
        }
        /// <summary>
        /// Chooses tick intervals and label formats from the visible range, which is the zoom view
        /// if zoomed and the axis bounds otherwise. Minor grids are shown only on zoomed axes.
        /// </summary>
        void RefineWaveZoomTicks(ChartArea area)
        {
            if (area == null || !area.Visible) return;
            EnforceNonnegativePwmAxis(area);
            double xMin = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum;
            double xMax = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
            double yMin = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMinimum : area.AxisY.Minimum;
            double yMax = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMaximum : area.AxisY.Maximum;
            if (!double.IsNaN(xMin) && !double.IsNaN(xMax) && xMax > xMin)
            {
                double span = xMax - xMin;
                // Manual tick values apply only to unzoomed axes; a zoomed axis always gets an
                // automatic interval.
                bool comparison = IsSingleQuantityCompareMode && area.Name.StartsWith("C", StringComparison.Ordinal) && !area.AxisX.ScaleView.IsZoomed;
                bool multiTee = area.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal);
                // Give Tee and single comparison enough ticks to visibly respond to
                // midpoint zooming while retaining proportional, sub-second spacing.
                double targetTicks = multiTee ? 6 : 10;
                bool singleView = area.Name == "A0" && !area.AxisX.ScaleView.IsZoomed;
                bool manualSingleXPitch = singleView && (double)waveSingleXTick.Value > 0;
                // The automatic X step is NiceWaveStep of span divided by the target count, 6
                // ticks for multi-tee and 10 otherwise. Spans under one second are capped at a
                // step of 1. Example: a 0.4 s multi-tee span passes 0.4/6, about 0.067, to
                // NiceWaveStep.
                double x = comparison && (double)waveCompareXTick.Value > 0 ? (double)waveCompareXTick.Value : manualSingleXPitch ? (double)waveSingleXTick.Value : (span < 1 ? Math.Min(1, NiceWaveStep(span / targetTicks)) : NiceWaveStep(span / targetTicks));
                area.AxisX.Interval = x; area.AxisX.IntervalOffset = 0; area.AxisX.LabelStyle.Format = AxisNumberFormat(x);
                if (area.AxisX.ScaleView.IsZoomed) ConfigureWaveFineGrid(area.AxisX, x, true);
                else area.AxisX.MinorGrid.Enabled = false;
            }
            if (!double.IsNaN(yMin) && !double.IsNaN(yMax) && yMax > yMin)
            {
                bool comparison = IsSingleQuantityCompareMode && area.Name.StartsWith("C", StringComparison.Ordinal) && !area.AxisY.ScaleView.IsZoomed;
                bool singleManualPitch = area.Name == "A0" && !area.AxisY.ScaleView.IsZoomed && (double)waveSingleYTick.Value > 0;
                // Automatic Y steps aim at about eight intervals over the visible range.
                double y = comparison && (double)waveCompareYTick.Value > 0 ? (double)waveCompareYTick.Value : singleManualPitch ? (double)waveSingleYTick.Value : NiceWaveStep((yMax - yMin) / 8);
                area.AxisY.Interval = y;
                area.AxisY.LabelStyle.Format = AxisNumberFormat(y);
                if (area.AxisY.ScaleView.IsZoomed) ConfigureWaveFineGrid(area.AxisY, y, false);
                else area.AxisY.MinorGrid.Enabled = false;
            }
        }
        /// <summary>
        /// Clears every zoom and selection on all chart areas and then rescales. The flag ignores
        /// calls made while a reset is already running.
        /// </summary>
        void ResetWaveZoom(object sender, EventArgs e)
        {
            if (resettingWaveZoom) return;
            // AutoScrollPosition reports negative offsets, so it is negated to get the distance
            // scrolled down.
            int preservedScrollY = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            // Ends any pan in progress and releases mouse capture so a drag cannot continue after
            // the reset.
            resettingWaveZoom = true; wavePanning = false; wavePanArea = null; waveChart.Capture = false;
            waveChart.Cursor = Cursors.WaitCursor;
            // BeginInit and EndInit batch the changes to all areas; the finally block ends the
            // batch and restores the cursor even if a reset throws.
            waveChart.SuspendLayout(); waveChart.BeginInit();
            try
            {
                foreach (ChartArea item in waveChart.ChartAreas)
                {
                    if (item.AxisX.ScaleView.IsZoomed) item.AxisX.ScaleView.ZoomReset(0);
                    if (item.AxisY.ScaleView.IsZoomed) item.AxisY.ScaleView.ZoomReset(0);
                    item.AxisX.MinorGrid.Enabled = false; item.AxisY.MinorGrid.Enabled = false;
                    // NaN clears any leftover cursor selection.
                    item.CursorX.SelectionStart = double.NaN; item.CursorX.SelectionEnd = double.NaN;
                    item.CursorY.SelectionStart = double.NaN; item.CursorY.SelectionEnd = double.NaN;
                }
            }
            finally
            {
                waveChart.EndInit(); waveChart.ResumeLayout(false); resettingWaveZoom = false;
                waveChart.Cursor = ThemeCursors.Arrow(lightThemeActive);
            }
            RebuildSingleWaveRenderForCurrentView(); ApplyWaveScale();
            // Zoom and selection are turned back on after rescaling, so the user can zoom again
            // straight away.
            foreach (ChartArea item in waveChart.ChartAreas)
            {
                item.AxisX.ScaleView.Zoomable = true; item.AxisY.ScaleView.Zoomable = true;
                item.CursorX.IsUserSelectionEnabled = true; item.CursorY.IsUserSelectionEnabled = true;
            }
            // Multi-tee restores the vertical scroll position now and once more from the message
            // queue after pending work runs. BeginInvoke needs a window handle, hence the check.
            if (IsMultiTeeMode) { waveChartViewport.AutoScrollPosition = new Point(0, preservedScrollY); if (IsHandleCreated) BeginInvoke(new MethodInvoker(() => { if (!waveChartViewport.IsDisposed) waveChartViewport.AutoScrollPosition = new Point(0, preservedScrollY); })); }
            waveChart.Invalidate(false);
        }

        /// <summary>
        /// Fills every series with 8000 sine samples over 0 to 20 s, zooms A0 on both axes, and
        /// times one ResetWaveZoom. It passes only if both zooms are cleared and zooming remains
        /// enabled. Each axis must also span at most about 12 intervals with minor grids off, and
        /// the reset must take under one second.
        /// </summary>
        internal bool WaveZoomResetSelfTest()
        {
            ChartArea area = waveChart.ChartAreas["A0"]; area.AxisX.Minimum = 0; area.AxisX.Maximum = 20; area.AxisY.Minimum = -10; area.AxisY.Maximum = 10;
            for (int i = 0; i < 8000; i++) for (int s = 0; s < WaveChannelCount; s++) waveChart.Series[s].Points.AddXY(i / 400.0, Math.Sin(i * 0.01 + s));
            area.AxisX.ScaleView.Zoom(2, 12); bool canCursorZoom = area.AxisX.ScaleView.Zoomable && area.CursorX.IsUserSelectionEnabled;
            area.AxisY.ScaleView.Zoom(-5, 5); Stopwatch sw = Stopwatch.StartNew(); ResetWaveZoom(null, EventArgs.Empty); sw.Stop();
            double xSpan = area.AxisX.Maximum - area.AxisX.Minimum, ySpan = area.AxisY.Maximum - area.AxisY.Minimum;
            bool bounded = area.AxisX.Interval > 0 && area.AxisY.Interval > 0 && xSpan / area.AxisX.Interval <= 12.01 && ySpan / area.AxisY.Interval <= 12.01 && !area.AxisX.MinorGrid.Enabled && !area.AxisY.MinorGrid.Enabled;
            return canCursorZoom && !area.AxisX.ScaleView.IsZoomed && !area.AxisY.ScaleView.IsZoomed && area.AxisX.ScaleView.Zoomable && area.CursorX.IsUserSelectionEnabled && bounded && sw.ElapsedMilliseconds < 1000;
        }
    }
}
