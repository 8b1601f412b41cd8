/*
 * Shows several recorded files side by side in the wave chart. Each TeeComparisonWave in
 * teeComparisonWaves gets its own chart area, name title, remove marker, line series and
 * WaveTimeBar, stacked vertically under one shared legend. Changes to a wave's quantity or curve
 * visibility call RebuildMultiTeeChart, which deletes every multi-tee element and recreates it,
 * thinning each curve with LTTB before plotting. The removal paths delete only one wave's elements
 * and lay out the rest again. Every area's time axis shows a window at most 10 time units wide,
 * moved by its time bar through ApplyMultiTeeWindow, so waveMultiTimeBars must stay in the same
 * order as teeComparisonWaves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Fills the quantity box and visibility checklist from the selected wave. The flag is set
        /// first, so events raised by the SelectedIndex and Items changes below return early
        /// instead of writing back into the wave; the finally clears it even if filling throws.
        /// With no selection both controls are disabled and the quantity shows nothing.
        /// </summary>
        private void RefreshMultiTeeEditor() {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            updatingMultiTeeControls = true;
            try {
                waveMultiQuantity.Enabled = waveMultiVisibility.Enabled = item != null;
                waveMultiQuantity.SelectedIndex = item == null ? -1 : item.Quantity;
                waveMultiVisibility.Items.Clear();
                // Each label's checked state is read at Items.Count, which is that label's
                // position because the count is read before the add. VisibleCurves for the current
                // quantity therefore needs at least as many entries as there are labels, 12 for
                // quantity 4.
                if (item != null) foreach (string label in MultiTeeCurveLabels(item.Quantity, item.UserNames)) waveMultiVisibility.Items.Add(label, item.VisibleCurves[item.Quantity][waveMultiVisibility.Items.Count]);
            } finally { updatingMultiTeeControls = false; }
        }
        /// <summary>
        /// The stored quantity ignores a cleared box (-1). The editor is refilled because the curve
        /// labels depend on the quantity, then the whole chart is rebuilt.
        /// </summary>
        private void UpdateSelectedMultiTeeQuantity() {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            if (item == null || waveMultiQuantity.SelectedIndex < 0) return;
            item.Quantity = waveMultiQuantity.SelectedIndex;
            RefreshMultiTeeEditor();
            RebuildMultiTeeChart();
        }
        /// <summary>
        /// Gives every loaded wave the same quantity; does nothing when no entry is chosen or no
        /// wave is loaded.
        /// </summary>
        private void UpdateAllMultiTeeQuantity() {
            if (updatingMultiTeeControls || waveMultiAllQuantity.SelectedIndex < 0 || teeComparisonWaves.Count == 0) return;
            int quantity = waveMultiAllQuantity.SelectedIndex;
            foreach (var item in teeComparisonWaves) item.Quantity = quantity;
            RefreshMultiTeeEditor();
            RebuildMultiTeeChart();
        }
        /// <summary>
        /// Copies the checkbox states into the array for the wave's current quantity, so each
        /// quantity keeps its own hidden curves. A rebuild follows because hidden curves get no
        /// series.
        /// </summary>
        private void UpdateSelectedMultiTeeVisibility() {
            if (updatingMultiTeeControls) return;
            var item = waveMultiFiles.SelectedItem as TeeComparisonWave;
            if (item == null) return;
            for (int i = 0; i < waveMultiVisibility.Items.Count; i++) item.VisibleCurves[item.Quantity][i] = waveMultiVisibility.GetItemChecked(i);
            RebuildMultiTeeChart();
        }
        private void RemoveSelectedMultiTee() {
            // Indices are limited to valid positions, deduplicated and removed from highest to
            // lowest, so each removal leaves the lower pending indices pointing at the same waves.
            // Selecting 1 and 3 removes 3, then 1.
            var indexes = waveMultiFiles.SelectedIndices.Cast<int>().Where(index => index >= 0 && index < teeComparisonWaves.Count).Distinct().OrderByDescending(index => index).ToList();
            if (indexes.Count == 0) return;
            int firstRemoved = indexes.Min();
            foreach (int index in indexes) RemoveMultiTeeWithoutRebuildingOthers(index);
            // The selection moves to the lowest removed slot, or to the new last wave if that slot
            // is past the end. Removing index 2 of three waves selects 1; removing all gives -1.
            RefreshMultiTeeFileList(Math.Min(firstRemoved, teeComparisonWaves.Count - 1));
            // The remaining waves keep their series and are only moved into the freed height
            // instead of being rebuilt.
            RelayoutMultiTeeChartElements();
            LayoutWaveChartSurface();
            waveChart.Invalidate(false);
        }

        /// <summary>
        /// Removes one wave by index with the same selection rule as the multi-select path, but
        /// without calling LayoutWaveChartSurface.
        /// </summary>
        private void RemoveMultiTeeAt(int index) {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            RemoveMultiTeeWithoutRebuildingOthers(index);
            RefreshMultiTeeFileList(Math.Min(index, teeComparisonWaves.Count - 1));
            RelayoutMultiTeeChartElements();
            waveChart.Invalidate(false);
        }

        /// <summary>
        /// Deletes one wave's series, titles, area, time bar and list entry and leaves the other
        /// waves untouched. Series are matched by the wave's prefix and titles by names built from
        /// ChartKey. The time bar is taken at the wave's own index, which depends on the two lists
        /// being in the same order; the bounds check skips the bar if the bar list is shorter. When
        /// the last wave goes, RemoveMultiTeeChartElements also clears the shared legend and resets
        /// multiTeeChartReady.
        /// </summary>
        private void RemoveMultiTeeWithoutRebuildingOthers(int index) {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            TeeComparisonWave item = teeComparisonWaves[index];
            string areaName = MultiAreaName(item);
            string seriesPrefix = MultiSeriesPrefix(item);

            waveChart.BeginInit();
            try {
                // Matches are copied with ToList before removal, because a collection cannot be
                // changed while it is being enumerated.
                foreach (var series in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith(seriesPrefix, StringComparison.Ordinal)).ToList())
                    waveChart.Series.Remove(series);

                foreach (var title in waveChart.Titles.Cast<Title>().Where(x =>
                    x.Name == "MultiTeeTitle_" + item.ChartKey ||
                    x.Name == "MultiTeeRemoveTitle_" + item.ChartKey).ToList())
                    waveChart.Titles.Remove(title);

                ChartArea area = waveChart.ChartAreas.FindByName(areaName);
                if (area != null) waveChart.ChartAreas.Remove(area);

                if (index < waveMultiTimeBars.Count) {
                    WaveTimeBar bar = waveMultiTimeBars[index];
                    waveChart.Controls.Remove(bar);
                    bar.Dispose();
                    waveMultiTimeBars.RemoveAt(index);
                }

                teeComparisonWaves.RemoveAt(index);
            } finally {
                waveChart.EndInit();
            }

            if (teeComparisonWaves.Count == 0) RemoveMultiTeeChartElements();
        }

        /// <summary>
        /// Places the existing areas and titles for the current wave count, using the same layout
        /// as RebuildMultiTeeChart. Each constant divided by the chart height is a fixed pixel
        /// height expressed as a percent. For an 800-pixel chart, topPixels is 10, the title band
        /// 6.75 and the time-bar band 2.25, and three waves get 30 percent slots each.
        /// </summary>
        private void RelayoutMultiTeeChartElements() {
            if (!IsMultiTeeMode || teeComparisonWaves.Count == 0) return;

            float topPixels = 8000f / Math.Max(1, waveChart.Height);
            float areaHeight = (100f - topPixels) / teeComparisonWaves.Count;
            float titleHeightPercent = 5400f / Math.Max(1, waveChart.Height);
            float timeBarHeightPercent = 1800f / Math.Max(1, waveChart.Height);
            // This percent depends only on MultiTeeOuterHeight and the chart height, not on the
            // wave count. Each plot keeps its pixel height while the slot spacing, areaHeight,
            // shrinks as waves are added.
            float areaHeightPercent = MultiTeeOuterHeight * 100f / Math.Max(1, waveChart.Height);

            for (int tee = 0; tee < teeComparisonWaves.Count; tee++) {
                var item = teeComparisonWaves[tee];
                // Each slot holds the title band, then the time-bar band, then the plot area. The
                // remove marker sits at the right end of the title band, from x 93 to 97.
                float areaTop = topPixels + tee * areaHeight;

                ChartArea area = MultiArea(item);
                if (area != null) {
                    area.Position = new ElementPosition(3, areaTop + titleHeightPercent + timeBarHeightPercent,
                        94, areaHeightPercent);
                }

                Title title = waveChart.Titles.Cast<Title>()
                    .FirstOrDefault(x => x.Name == "MultiTeeTitle_" + item.ChartKey);
                if (title != null) {
                    title.Position = new ElementPosition(8, areaTop,
                        84, titleHeightPercent);
                }

                Title remove = waveChart.Titles.Cast<Title>()
                    .FirstOrDefault(x => x.Name == "MultiTeeRemoveTitle_" + item.ChartKey);
                if (remove != null) {
                    remove.Position = new ElementPosition(93, areaTop,
                        4, titleHeightPercent);
                }
            }

            // Legend entries are recomputed: the first series with a given legend text stays
            // listed and later duplicates are hidden. If a removal deleted the series that owned a
            // label's visible entry, this shows the label again on a remaining series.
            HashSet<string> legendNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (Series series in waveChart.Series.Cast<Series>()
                     .Where(x => x.Name.StartsWith("MultiTeeSeries_", StringComparison.Ordinal))) {
                series.IsVisibleInLegend = legendNames.Add(series.LegendText ?? series.Name);
            }

            // The time bars are placed for the current width, then every area's axis and 10-unit
            // window are applied again.
            LayoutMultiTeeTimeBars(waveChart.Width);
            ApplyMultiTeeScale();
        }
        /// <summary>
        /// Leaves exactly one list entry selected, fills the editor, forces the settings panel open
        /// and scrolls the quantity box into view with focus. The panel, toggle and layout delegate
        /// are used only when they are set.
        /// </summary>
        private void SelectMultiTeeForEditing(int index) {
            if (index < 0 || index >= waveMultiFiles.Items.Count) return;
            waveMultiFiles.ClearSelected();
            waveMultiFiles.SelectedIndex = index;
            RefreshMultiTeeEditor();
            waveSettingsShown = true;
            if (waveSettingsPanel != null) waveSettingsPanel.Visible = true;
            if (waveEdgeToggle != null) waveEdgeToggle.Text = "›";
            if (wavePageLayout != null) wavePageLayout();
            var scroll = waveMultiQuantity.Parent as ScrollableControl;
            if (scroll != null) scroll.ScrollControlIntoView(waveMultiQuantityCaption);
            waveMultiQuantity.Focus();
        }
        /// <summary>
        /// For zero waves, RebuildMultiTeeChart returns before its own final layout and repaint, so
        /// they are done here.
        /// </summary>
        private void ClearMultiTeeComparison() {
            teeComparisonWaves.Clear();
            RefreshMultiTeeFileList(-1);
            RebuildMultiTeeChart();
            LayoutWaveChartSurface();
            waveChart.Invalidate(false);
        }
        /// <summary>
        /// Quantity 4 yields 12 labels, each taken from the file's recorded names when present,
        /// otherwise from the current text of the matching userDataNames control. A recordedNames
        /// array, when given, needs at least 12 entries. Quantities 1 to 3, and any value outside 0
        /// and 4 to 6, get X/Y/Z.
        /// </summary>
        private string[] MultiTeeCurveLabels(int quantity, string[] recordedNames = null) {
            if (quantity == 4) return Enumerable.Range(0, 12).Select(i => recordedNames != null && recordedNames[i] != null ? recordedNames[i] : userDataNames[i].Text).ToArray();
            if (quantity == 5) return new[]{"PE9","PE11","PD12","PD13"};
            if (quantity == 6) return new[]{"Mag X","Mag Y","Mag Z"};
            return quantity == 0 ? new[]{"Roll","Pitch","Yaw"} : new[]{"X","Y","Z"};
        }
        /// <summary>
        /// The quantity is clamped to 0..6, so out-of-range values get the first or last title.
        /// </summary>
        private string MultiTeeQuantityTitle(int quantity) { return new[]{"角度 (°)","角速度 (°/s)","加速度 (m/s²)","力矩 / 控制量","用户自定义数据","PWM (μs)","磁力计 (LSB)"}[Math.Max(0, Math.Min(6, quantity))]; }
        /// <summary>
        /// Shortens long names to a character budget derived from chart width, keeping a head and
        /// tail joined by an ellipsis. For width 1000, the budget is 700/13 = 53. With an
        /// 11-character suffix the name budget is 42, so a 60-character name keeps 27 leading and
        /// 14 trailing characters, 42 in all.
        /// </summary>
        private string MultiTeeDisplayTitle(TeeComparisonWave item) {
            string suffix = "  ·  " + MultiTeeQuantityTitle(item.Quantity);
            string name = item.Name ?? "TEE 波形";
            int displayWidthBudget = Math.Max(34, Math.Min(88, Math.Max(1, waveChart.Width - 300) / 13));
            int namePixelBudget = Math.Max(18, displayWidthBudget - suffix.Length);
            if (name.Length > namePixelBudget) {
                int head = Math.Max(8, (namePixelBudget - 1) * 2 / 3);
                int tail = Math.Max(5, namePixelBudget - head - 1);
                name = name.Substring(0, head) + "…" + name.Substring(name.Length - tail);
            }
            return name + suffix;
        }
        /// <summary>
        /// An UpdatedMask of zero counts as updating every curve. Otherwise bits 0 to 3 each cover
        /// all curves of quantities 0 to 3, and quantity 4 has one bit per curve from bit 8 (curve
        /// 11 is bit 19). Bit 20 covers quantity 5 and bit 21 any other quantity. Samples without
        /// the bit are left out of that curve.
        /// </summary>
        private bool SampleUpdatesMultiTeeCurve(Sample sample, int quantity, int curve) {
            if (sample.UpdatedMask == 0) return true;
            int bit = quantity == 0 ? 1 : quantity == 1 ? 2 : quantity == 2 ? 4 : quantity == 3 ? 8 : quantity == 4 ? 1 << (8 + curve) : quantity == 5 ? 1 << 20 : 1 << 21;
            return (sample.UpdatedMask & bit) != 0;
        }
        /// <summary>
        /// The curve value indexes the quantity's array directly; any quantity above 5 reads the
        /// Mag array.
        /// </summary>
        private double MultiTeeValue(Sample sample, int quantity, int curve) {
            switch (quantity) {
                case 0: return sample.Angle[curve];
                case 1: return sample.Rate[curve];
                case 2: return sample.Acceleration[curve];
                case 3: return sample.Torque[curve];
                case 4: return sample.UserData[curve];
                case 5: return sample.Pwm[curve];
                default: return sample.Mag[curve];
            }
        }
        /// <summary>
        /// Removes every multi-tee object by name or prefix, including the shared legend and the
        /// title named MultiTeeEmptyTitle. It also disposes all time bars and marks the chart as
        /// not ready.
        /// </summary>
        private void RemoveMultiTeeChartElements() {
            foreach (var bar in waveMultiTimeBars.ToList()) { waveChart.Controls.Remove(bar); bar.Dispose(); }
            waveMultiTimeBars.Clear();
            foreach (var s in waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)).ToList()) waveChart.Series.Remove(s);
            foreach (var t in waveChart.Titles.Cast<Title>().Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) || x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal) || x.Name == "MultiTeeEmptyTitle").ToList()) waveChart.Titles.Remove(t);
            foreach (var l in waveChart.Legends.Cast<Legend>().Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal)).ToList()) waveChart.Legends.Remove(l);
            foreach (var a in waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)).ToList()) waveChart.ChartAreas.Remove(a);
            multiTeeChartReady = false;
        }
        /// <summary>
        /// A sample counts when it exists and has a finite time at or after fromTime; a NaN
        /// fromTime removes the lower bound.
        /// </summary>
        private bool SampleMatchesWaveSources(Sample sample, double fromTime) {
            return sample != null && !double.IsNaN(sample.T) && !double.IsInfinity(sample.T) && (double.IsNaN(fromTime) || sample.T >= fromTime);
        }
        /// <summary>
        /// X values are times relative to the wave's first sample, clamped at zero. The point
        /// budget is 1.25 per viewport pixel, clamped to 500..2200, so a 1200-pixel viewport allows
        /// 1500 points. firstTime comes from Samples[0] even if that sample is filtered out.
        /// </summary>
        private void AddMultiTeeSeriesPoints(Series series, TeeComparisonWave item, int curve) {

            if (item.Samples.Count == 0) return;
            double firstTime = item.Samples[0].T;
            var visibleSamples = item.Samples.Where(sample => SampleMatchesWaveSources(sample, double.NaN) && SampleUpdatesMultiTeeCurve(sample, item.Quantity, curve)).ToList();
            int threshold = Math.Max(500, Math.Min(2200, (int)(waveChartViewport.ClientSize.Width * 1.25)));
            foreach (int index in LttbIndices(visibleSamples, threshold,
                sample => Math.Max(0, sample.T - firstTime),
                sample => MultiTeeValue(sample, item.Quantity, curve)))
                series.Points.AddXY(Math.Max(0, visibleSamples[index].T - firstTime),
                    MultiTeeValue(visibleSamples[index], item.Quantity, curve));
        }
        /// <summary>
        /// Largest-Triangle-Three-Buckets thinning keeps the first and last index and picks one
        /// index from each interior bucket. The pick is the point forming the largest triangle with
        /// the previous pick and the average of the next bucket. Data that already fits, or a
        /// threshold below 3, returns every index. Otherwise exactly threshold indices come back,
        /// in increasing order.
        /// </summary>
        private List<int> LttbIndices<T>(IList<T> data, int threshold, Func<T, double> getX, Func<T, double> getY) {
            if (data.Count <= threshold || threshold < 3) return Enumerable.Range(0, data.Count).ToList();
            var indices = new List<int>(threshold) { 0 };
            // Bucket width: for 1002 points and threshold 502, every = 1000/500 = 2. Bucket 0 then
            // covers indices 1 and 2, and the next bucket, 3 and 4, supplies the average.
            double every = (double)(data.Count - 2) / (threshold - 2);
            int previous = 0;
            for (int bucket = 0; bucket < threshold - 2; bucket++) {
                int nextStart = Math.Min(data.Count, (int)Math.Floor((bucket + 1) * every) + 1);
                int nextEnd = Math.Min(data.Count, (int)Math.Floor((bucket + 2) * every) + 1);
                // The floor of 1 keeps the division defined if the look-ahead range is empty.
                double averageX = 0, averageY = 0; int averageCount = Math.Max(1, nextEnd - nextStart);
                for (int i = nextStart; i < nextEnd; i++) { averageX += getX(data[i]); averageY += getY(data[i]); }
                averageX /= averageCount; averageY /= averageCount;
                int currentStart = Math.Min(data.Count - 1, (int)Math.Floor(bucket * every) + 1);
                int currentEnd = Math.Min(data.Count - 1, (int)Math.Floor((bucket + 1) * every) + 1);
                int chosen = currentStart;
                double previousX = getX(data[previous]), previousY = getY(data[previous]), bestArea = -1;
                for (int i = currentStart; i < currentEnd; i++) {
                    // The cross product gives twice the triangle area, which is enough for picking
                    // the largest.
                    double area = Math.Abs((previousX - averageX) * (getY(data[i]) - previousY) - (previousX - getX(data[i])) * (averageY - previousY));
                    if (area > bestArea) { bestArea = area; chosen = i; }
                }
                indices.Add(chosen); previous = chosen;
            }
            indices.Add(data.Count - 1);
            return indices;
        }
        /// <summary>
        /// Deletes all multi-tee objects, disables the regular series (names not starting with
        /// "__") and hides areas C0 to C6 and A0. It then recreates the legend and, for each wave,
        /// an area, time bar, title, remove marker and one FastLine series per visible curve.
        /// </summary>
        private void RebuildMultiTeeChart() {
            if (!IsMultiTeeMode || waveChart.IsDisposed) return;
            LayoutWaveChartSurface();
            waveChart.BeginInit();
            try {
                RemoveMultiTeeChartElements();
                foreach (var original in waveChart.Series.Cast<Series>().Where(x => !x.Name.StartsWith("__") && !x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal))) original.Enabled = false;
                for (int curveGroup = 0; curveGroup < 7; curveGroup++) waveChart.ChartAreas["C" + curveGroup].Visible = false;
                waveChart.ChartAreas["A0"].Visible = false;
                // This return still runs EndInit in the finally but skips everything after the
                // try, so multiTeeChartReady stays false and no final layout or repaint happens
                // here.
                if (teeComparisonWaves.Count == 0) return;
                float topPixels = 8000f / Math.Max(1, waveChart.Height);
                float areaHeight = (100f - topPixels) / teeComparisonWaves.Count;
                float titleHeightPercent = 5400f / Math.Max(1, waveChart.Height);
                float timeBarHeightPercent = 1800f / Math.Max(1, waveChart.Height);
                float areaHeightPercent = MultiTeeOuterHeight * 100f / Math.Max(1, waveChart.Height);
                Color[] colors = lightThemeActive ? ThemePalette.SeriesLight : ThemePalette.SeriesDark;
                var legend = new Legend("MultiTeeLegend") {
                    Docking = Docking.Top,
                    Alignment = StringAlignment.Center,
                    TableStyle = LegendTableStyle.Wide,
                    BackColor = Color.Transparent,
                    ForeColor = TextPrimary,
                    Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold),
                    IsTextAutoFit = true,
                    AutoFitMinFontSize = 8,
                    IsEquallySpacedItems = true,
                    Position = new ElementPosition(4, 0, 94, topPixels)
                };
                waveChart.Legends.Add(legend);
                // Only the first series with each label text is listed in the legend, so
                // same-named curves across waves share one entry. Colors are chosen by curve index
                // modulo the palette length.
                var drawnLegendNames = new HashSet<string>(StringComparer.Ordinal);
                for (int tee = 0; tee < teeComparisonWaves.Count; tee++) {
                    var item = teeComparisonWaves[tee];
                    string areaName = MultiAreaName(item);
                    float areaTop = topPixels + tee * areaHeight;
                    var area = Area(areaName, MultiTeeQuantityTitle(item.Quantity));
                    float contentTop = areaTop + titleHeightPercent + timeBarHeightPercent;
                    area.Position = new ElementPosition(3, contentTop, 94, areaHeightPercent);
                    area.InnerPlotPosition = new ElementPosition(9, 2, 88, MultiTeePlotHeight * 100f / MultiTeeOuterHeight);
                    area.AxisX.IsMarginVisible = false;
                    area.AxisX.Title = "";
                    area.AxisX.LabelStyle.IsStaggered = false;
                    area.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 8.5f);
                    EnableWaveLocalZoom(area);
                    area.AxisX.ScrollBar.Enabled = false;
                    waveChart.ChartAreas.Add(area);
                    // At event time the handler looks the wave up by reference rather than using
                    // the loop index, because removals shift indexes without a rebuild. A bar
                    // whose wave is gone does nothing.
                    TeeComparisonWave capturedItem = item;
                    WaveTimeBar timeBar = new WaveTimeBar { };
                    timeBar.SetTheme(lightThemeActive);
                    timeBar.ValueChanged += (s, e) => {
                        int idx = teeComparisonWaves.IndexOf(capturedItem);
                        if (idx < 0) return;
                        capturedItem.ViewStart = timeBar.Value;
                        ApplyMultiTeeWindow(idx);
                    };
                    // Bars are appended in wave order, which keeps them at the same index as their
                    // wave for ApplyMultiTeeWindow and the removal paths.
                    waveMultiTimeBars.Add(timeBar);
                    waveChart.Controls.Add(timeBar);
                    var title = new Title(MultiTeeDisplayTitle(item)) { Name = "MultiTeeTitle_" + item.ChartKey, ToolTip = item.Name, Alignment = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold), ForeColor = TextPrimary, Position = new ElementPosition(8, areaTop, 84, titleHeightPercent) };
                    waveChart.Titles.Add(title);
                    var removeTitle = new Title("—") { Name = "MultiTeeRemoveTitle_" + item.ChartKey, Alignment = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 112, 112), Position = new ElementPosition(93, areaTop, 4, titleHeightPercent) };
                    waveChart.Titles.Add(removeTitle);
                    string[] labels = MultiTeeCurveLabels(item.Quantity, item.UserNames);
                    for (int curve = 0; curve < labels.Length; curve++) {
                        // Hidden curves get no series, but names still end in the curve index, so
                        // the numbering can have gaps.
                        if (!item.VisibleCurves[item.Quantity][curve]) continue;
                        Series series = Line(MultiSeriesPrefix(item) + curve, areaName, colors[curve % colors.Length]);
                        series.LegendText = labels[curve];
                        series.IsVisibleInLegend = drawnLegendNames.Add(labels[curve]);
                        series.Legend = legend.Name;
                        series.ChartType = SeriesChartType.FastLine;
                        series.MarkerStyle = MarkerStyle.None;
                        series.BorderWidth = Math.Max(1, (int)waveLineWidth.Value);
                        // The appearance key joins the curve key with the upper-cased full file
                        // path, so styling is kept per curve and per file, ignoring path case.
                        ApplyWaveAppearance(series, WaveCurveKey(item.Quantity, curve) + "\t" + Path.GetFullPath(item.FilePath).ToUpperInvariant());
                        AddMultiTeeSeriesPoints(series, item, curve);
                        waveChart.Series.Add(series);
                    }
                }
            } finally { waveChart.EndInit(); }
            multiTeeChartReady = teeComparisonWaves.Count > 0;
            LayoutWaveChartSurface();
            ApplyMultiTeeScale();
            waveChart.Invalidate(false);
        }
        /// <summary>
        /// Skips a disposed chart, a client area under 2 pixels in either dimension, or no waves.
        /// Each area's view is reset and its axis set to 0..duration, where duration is last minus
        /// first sample time, at least 1, and 1 for fewer than two samples. The saved window is
        /// then applied again; exceptions from ZoomReset are swallowed.
        /// </summary>
        private void ApplyMultiTeeScale() {
            if (waveChart.IsDisposed || waveChart.ClientSize.Width < 2 || waveChart.ClientSize.Height < 2 || teeComparisonWaves.Count == 0) return;
            for (int tee = 0; tee < teeComparisonWaves.Count; tee++) {
                var item = teeComparisonWaves[tee];
                ChartArea area = MultiArea(item);
                if (area == null) continue;
                double duration = item.Samples.Count > 1 ? Math.Max(1, item.Samples[item.Samples.Count - 1].T - item.Samples[0].T) : 1;
                try { area.AxisX.ScaleView.ZoomReset(0); } catch { }
                SetWaveTimeAxis(area.AxisX, 0, duration);
                ApplyMultiTeeWindow(tee);
            }
        }
        /// <summary>
        /// Clamps ViewStart so the window stays inside 0..duration and stores it back; duration 25
        /// with ViewStart 20 gives start 15 and a view of 15 to 25. A duration of 10 or less shows
        /// the whole range from 0. The matching time bar receives the duration, width 10 and start,
        /// and the Y axis is fitted to the visible span.
        /// </summary>
        private void ApplyMultiTeeWindow(int index) {
            if (index < 0 || index >= teeComparisonWaves.Count) return;
            TeeComparisonWave item = teeComparisonWaves[index];
            ChartArea area = MultiArea(item);
            if (area == null) return;
            double duration = item.Samples.Count > 1 ? Math.Max(1, item.Samples[item.Samples.Count - 1].T - item.Samples[0].T) : 1;
            double start = duration > 10 ? Math.Max(0, Math.Min(duration - 10, item.ViewStart)) : 0;
            item.ViewStart = start;
            if (duration > 10) area.AxisX.ScaleView.Zoom(start, start + 10);
            else { try { area.AxisX.ScaleView.ZoomReset(0); } catch { } }
            area.AxisX.ScrollBar.Enabled = false;
            if (index < waveMultiTimeBars.Count) waveMultiTimeBars[index].SetRange(duration, 10, start);
            UpdateMultiTeeYAxis(index, start, duration > 10 ? start + 10 : duration);
            RefineWaveZoomTicks(area);
            waveChart.Invalidate(false);
        }
    }
}
