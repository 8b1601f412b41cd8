/*
 * Runs a self-test of the multi-file waveform comparison view and clamps chart scroll requests.
 * The test adds synthetic waves to teeComparisonWaves, then drives the real layout, windowing,
 * mode-switch, bulk-edit and removal code against waveChart and waveMultiTimeBars. After each step
 * it checks the resulting geometry. Each step changes state the next one reads, so the order
 * matters, and the test ends with the comparison list emptied. The pass/fail flags are chained so
 * the returned value covers every stage, and a key=value report is written when an environment
 * variable names a file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        internal bool MultiWaveComparisonSelfTest() {
            EnsurePage("数据波形");
            // Three files with 21 samples each: files 0 and 1 step 0.5 s and span 0–10 s, while
            // file 2 steps 0.75 s, spans 0–15 s and starts with Quantity 2.
            for (int f = 0; f < 3; f++) {
                TeeComparisonWave item = new TeeComparisonWave { Name = f == 0 ? "P-Kp90.000_Kd18.000__R-Kp50.000_Kd210.000__Y-KpUNSET-Kp_rate_yaw_KdUNSET-Kd_rate_yaw__ATTITUDE_DEADBAND_YAW_DEG__N10" : "测试波形-" + (f + 1), FilePath = "test" + f + ".tee", Quantity = f == 2 ? 2 : 0 };
                for (int i = 0; i <= 20; i++) {
                    Sample sample = new Sample { T = i * (f == 2 ? 0.75 : 0.5) };
                    for (int axis = 0; axis < 3; axis++) {
                        // File 2 gains +100 acceleration only after T > 10, beyond the first
                        // ten-second window, so the later dynamic-Y check can see the axis grow
                        // when the window slides.
                        sample.Angle[axis] = (f + 1) * (axis + 1) * Math.Sin(i * 0.2); sample.Acceleration[axis] = (axis + 1) * Math.Cos(i * 0.15) + (f == 2 && sample.T > 10 ? 100 : 0);
                    }
                    item.Samples.Add(sample);
                }
                teeComparisonWaves.Add(item);
            }
            waveLineWidth.Value = 5; RefreshMultiTeeFileList(0); waveMode.SelectedIndex = 2; UpdateWaveMode();
            // A fixed 900×500 viewport makes the pixel thresholds below repeatable.
            waveChartViewport.SetBounds(0, 0, 900, 500); LayoutWaveChartSurface();
            List<ChartArea> visible = waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal) && x.Visible).OrderBy(x => x.Position.Y).ToList();
            List<Title> titles = waveChart.Titles.Cast<Title>().Where(x => x.Name.StartsWith("MultiTeeTitle", StringComparison.Ordinal) && x.Visible).ToList();
            List<Legend> legends = waveChart.Legends.Cast<Legend>().Where(x => x.Name.StartsWith("MultiTeeLegend", StringComparison.Ordinal) && x.Enabled).ToList();
            List<Series> series = waveChart.Series.Cast<Series>().Where(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)).ToList();
            // Each title is matched to its track through the ChartKey suffix of its name, and its
            // bottom edge must not pass below the top of that track's area. The comparison is in
            // chart-percent units, with a 0.01 tolerance.
            bool headersInsideAreas = visible.Count == titles.Count && titles.All(title => { int trackIndex = teeComparisonWaves.FindIndex(item => item.ChartKey == title.Name.Substring("MultiTeeTitle_".Length)); if (trackIndex < 0 || trackIndex >= visible.Count) return false; return title.Position.Y + title.Position.Height <= visible[trackIndex].Position.Y + 0.01f; });
            // Plot pixels = chart height × area height% × inner-plot height%. With a 500 px chart,
            // a 40% area and a 90% inner plot, that is 500 × 0.4 × 0.9 = 180 px, which must reach
            // MultiTeePlotHeight − 12.
            bool fullPlotHeight = visible.All(area => waveChart.Height * area.Position.Height / 100f * area.InnerPlotPosition.Height / 100f >= MultiTeePlotHeight - 12);
            // The span is taken from the zoomed view when zoomed and from the axis limits
            // otherwise, so either way at most ten seconds show.
            bool tenSecondWindow = visible.All(area => (area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum - area.AxisX.ScaleView.ViewMinimum : area.AxisX.Maximum - area.AxisX.Minimum) <= 10.01);
            // For each area except the last, this measures the pixel gap from its bottom to the
            // next title's top and requires at least 36 px.
            bool perTeeGapsOnly = visible.Take(visible.Count - 1).Select((area, index) => waveChart.Height * (titles[index + 1].Position.Y - area.Position.Y - area.Position.Height) / 100f).All(gap => gap >= 36);
            // Expected left edge of the time bars: for a 900 px wide chart, round(900 × 0.1146) =
            // 103.
            int expectedAxisLine = (int)Math.Round(waveChart.Width * 0.1146);
            // Requires three bars starting no more than 2 px left of that edge, with the third bar
            // at or below the bottom of the third area.
            bool barsAreSideBySide = waveMultiTimeBars.Count == 3 && waveMultiTimeBars.All(bar => bar.Left >= expectedAxisLine - 2) && waveMultiTimeBars[2].Top >= (int)Math.Round(waveChart.Height * (visible[2].Position.Y + visible[2].Position.Height) / 100f);
            string barGeometry = string.Join(";", waveMultiTimeBars.Select((bar, index) => index + ":" + bar.Left + "," + bar.Top + "," + bar.Width));
            string areaBottoms = string.Join(";", visible.Select(area => Math.Round(waveChart.Height * (area.Position.Y + area.Position.Height) / 100f)));
            double dynamicMax = visible[2].AxisY.Maximum;
            // Sliding file 2's window to start at 5 s brings the +100 offset into view, so
            // ApplyMultiTeeWindow must raise Y max by more than 40. The window is then reset to 0.
            teeComparisonWaves[2].ViewStart = 5; ApplyMultiTeeWindow(2);
            bool dynamicY = visible[2].AxisY.Maximum > dynamicMax + 40;
            teeComparisonWaves[2].ViewStart = 0; ApplyMultiTeeWindow(2);
            // Switching to mode 0 must disable the series without removing it and hide every time
            // bar.
            Series toggledSeries = series.FirstOrDefault(); waveMode.SelectedIndex = 0;
            bool curveAndTimeBarHidden = toggledSeries != null && waveChart.Series.Contains(toggledSeries) && !toggledSeries.Enabled && waveMultiTimeBars.All(x => !x.Visible);
            waveMode.SelectedIndex = 2;
            // After returning to mode 2, the series found by name must be the same object, showing
            // that series are reused rather than rebuilt.
            Series restoredSeries = waveChart.Series.FindByName(toggledSeries == null ? "" : toggledSeries.Name); bool seriesIdentityPreserved = curveAndTimeBarHidden && object.ReferenceEquals(toggledSeries, restoredSeries);
            bool allThreeBestFit = visible.Count == 3 && titles.Count == 3 && headersInsideAreas && series.Count == 9 && fullPlotHeight && tenSecondWindow && perTeeGapsOnly && barsAreSideBySide && dynamicY && seriesIdentityPreserved && Enumerable.Zip(visible, visible.Skip(1), (first, second) => second.Position.Y > first.Position.Y).All(x => x) && visible.All(x => x.CursorX.Interval == 0 && x.CursorY.Interval == 0);
            // Expects selecting index 1 in the apply-to-all box to set every wave's Quantity to 1
            // and to leave one remove title per wave.
            waveMultiAllQuantity.SelectedIndex = 1; bool applyAllWorks = allThreeBestFit && teeComparisonWaves.All(x => x.Quantity == 1) && waveChart.Titles.Cast<Title>().Count(x => x.Name.StartsWith("MultiTeeRemoveTitle", StringComparison.Ordinal)) == teeComparisonWaves.Count;
            // A series of file 1 is captured before file 0 is removed; it must still be in the
            // chart afterwards.
            Series removal = waveChart.Series.Cast<Series>().FirstOrDefault(x => x.Name.StartsWith(MultiSeriesPrefix(teeComparisonWaves[1]), StringComparison.Ordinal)); RemoveMultiTeeAt(0);
            // Fills the list up to MaxMultiTeeFiles with one-sample waves, then rebuilds the chart
            // so every file gets an area.
            bool removalWorks = removal != null && waveChart.Series.Contains(removal) && teeComparisonWaves.Count == 2 && applyAllWorks; int initialCount = teeComparisonWaves.Count; for (int n = initialCount; n < MaxMultiTeeFiles; n++) { TeeComparisonWave extra = new TeeComparisonWave { Name = "批量波形-" + (n + 1), FilePath = "batch" + n + ".tee", Quantity = 0 }; Sample s = new Sample { T = n }; s.Angle[0] = n; s.Angle[1] = n + 1; s.Angle[2] = n + 2; extra.Samples.Add(s); teeComparisonWaves.Add(extra); } RefreshMultiTeeFileList(0); RebuildMultiTeeChart(); List<ChartArea> manyAreas = waveChart.ChartAreas.Cast<ChartArea>().Where(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal) && x.Visible).OrderBy(x => x.Position.Y).ToList();
            // Areas are sorted by Y, and each must end at or above the top of the next, so none
            // overlap.
            bool manyFilesScrollable = manyAreas.Count == MaxMultiTeeFiles && waveMultiTimeBars.Count == MaxMultiTeeFiles && manyAreas.Zip(manyAreas.Skip(1), (first, second) => first.Position.Y + first.Position.Height <= second.Position.Y + 0.01f).All(x => x);
            // AutoScrollPosition is read back as a negative offset, so it is negated to get the
            // scrolled distance.
            waveChartViewport.AutoScrollPosition = new Point(0, 900); int scrolledBeforeReset = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y); ResetWaveZoom(null, EventArgs.Empty); int scrolledAfterReset = Math.Max(0, -waveChartViewport.AutoScrollPosition.Y);
            // The check passes only if the offset was nonzero before ResetWaveZoom and is equal to
            // it afterwards.
            bool resetReturnsToTop = scrolledBeforeReset > 0 && scrolledAfterReset == scrolledBeforeReset; waveMultiFiles.ClearSelected(); for (int n = 0; n < waveMultiFiles.Items.Count; n++) waveMultiFiles.SetSelected(n, true); RemoveSelectedMultiTee();
            // Removing every selected entry must empty both lists, hide area A0, delete all
            // MultiTee areas and move the import button back near the top.
            bool batchRemoved = teeComparisonWaves.Count == 0 && waveMultiFiles.Items.Count == 0 && !waveChart.ChartAreas["A0"].Visible && !waveChart.ChartAreas.Cast<ChartArea>().Any(x => x.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal)) && waveMultiImportButton.Top <= 20 && waveMultiImportButton.Text == "添加TEE波形"; bool manyFilesCleared = removalWorks && manyFilesScrollable && batchRemoved;
            // Written only when GROUNDSTATION_MULTI_TEST_REPORT names a file; the format indices
            // are out of order, so match each key to its argument by index.
            string report = Environment.GetEnvironmentVariable("GROUNDSTATION_MULTI_TEST_REPORT"); if (!String.IsNullOrEmpty(report)) File.WriteAllText(report, String.Format(CultureInfo.InvariantCulture, "result={0}\r\ninitial={14}\r\nmany={15}\r\nreset={16}:{17},{18}\r\nbatch={19}\r\nareas={1}\r\ntitles={2}\r\nseries={3}\r\nheight={4}\r\nautoscroll={5}\r\nlegend={6}\r\nmanual={7}\r\nxspan={8}\r\neditor={9}\r\ny0={10},{11}\r\ny1={12},{13}\r\nchecks=headers:{20},fullHeight:{21},tenSeconds:{22},gaps:{23},bars:{24},dynamicY:{25},reuse:{26}", manyFilesCleared, visible.Count, titles.Count, waveChart.Series.Cast<Series>().Count(x => x.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal)), waveChart.Height, waveChartViewport.AutoScroll, waveChart.Legends.Count > 0 && waveChart.Legends[0].Enabled, manualY.Visible, xSpan.Visible, waveMultiVisibility.Enabled, visible.Count > 0 ? visible[0].AxisY.Minimum : 0, visible.Count > 0 ? visible[0].AxisY.Maximum : 0, visible.Count > 1 ? visible[1].AxisY.Minimum : 0, visible.Count > 1 ? visible[1].AxisY.Maximum : 0, removalWorks, manyFilesScrollable, resetReturnsToTop, scrolledBeforeReset, scrolledAfterReset, batchRemoved, allThreeBestFit, fullPlotHeight, tenSecondWindow, perTeeGapsOnly, barsAreSideBySide, dynamicY, seriesIdentityPreserved));
            if (!String.IsNullOrEmpty(report)) File.AppendAllText(report, "\r\nexpectedAxis=" + expectedAxisLine + "\r\nbars=" + barGeometry + "\r\nareaBottoms=" + areaBottoms, Encoding.UTF8);
            // manyFilesCleared includes removalWorks, which includes applyAllWorks, which includes
            // allThreeBestFit, so this one flag is the overall result.
            return manyFilesCleared;
        }

        /// <summary>
        /// Clamps a requested view start into [Minimum, Maximum − window]. For example, with axis
        /// 0–30 and a 10 s view, 25 becomes 20 and −3 becomes 0.
        /// </summary>
        private static double WaveScrollPosition(Axis axis, double requested) {
            double visibleWindow = axis.ScaleView.ViewMaximum - axis.ScaleView.ViewMinimum;
            double low = axis.Minimum;
            double high = axis.Maximum - visibleWindow;
            // If the window is wider than the axis range, or a limit is NaN, the request is
            // returned unchanged.
            if (double.IsNaN(low) || double.IsNaN(high) || high < low) return requested;
            return Math.Max(low, Math.Min(high, requested));
        }
    }
}
