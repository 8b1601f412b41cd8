/*
 * These tests drive the station's chart pages through their own buttons and check that the drawn
 * curves agree with the chart axes. WriteRecording writes a temporary .tee recording of three
 * known angle curves. OpenWaveWith loads it into the wave page through a file dialog that
 * AnswerFileDialog fills in. The tests then compare data points with pixel positions, zoom state,
 * a saved PNG and paint events. AnswerFileDialog is always armed before the click that opens the
 * dialog, because its timer must already be running to find the modal form. NearColor allows for
 * anti-aliasing by searching a 5×5 neighbourhood around the expected pixel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class ChartTests
    {
        [Fact]
        public void RecordedTeeShowsOnTheWaveChartAndAPointMapsToItsPixelAndBack()
        {
            string tee = WriteRecording();
            using (MainFormV2 form = Ui.StartStation())
            {
                Chart chart = OpenWaveWith(form, tee);
                ChartArea area = chart.ChartAreas["A0"];
                Series roll = chart.Series[0];
                // The recording holds 401 rows, so more than 100 points rules out an empty or
                // partly loaded series.
                Assert.True(area.Visible && roll.Enabled && roll.Points.Count > 100);
                // The recording spans t = 0 to 20 s (400 steps of 0.05 s), so the unzoomed view is
                // expected to cover exactly that window.
                Assert.Equal(0, area.AxisX.ScaleView.ViewMinimum, 6);
                Assert.Equal(20, area.AxisX.ScaleView.ViewMaximum, 6);

                // A point a third of the way in lies well inside the window: index 401 / 3 = 133,
                // so t = 133 · 0.05 = 6.65 s.
                DataPoint p = roll.Points[roll.Points.Count / 3];
                double x = area.AxisX.ValueToPixelPosition(p.XValue), y = area.AxisY.ValueToPixelPosition(p.YValues[0]);
                // The 1-pixel margins require the point to be strictly inside the plot rather than
                // clamped to an edge.
                Assert.InRange(x, area.AxisX.ValueToPixelPosition(0) + 1, area.AxisX.ValueToPixelPosition(20) - 1);
                // Screen Y grows downwards, so the axis maximum maps to the smaller pixel bound.
                Assert.InRange(y, area.AxisY.ValueToPixelPosition(area.AxisY.Maximum), area.AxisY.ValueToPixelPosition(area.AxisY.Minimum));
                // Converting to pixels and back must return the same value to 6 decimals, so both
                // conversions agree for the area's current layout.
                Assert.Equal(p.XValue, area.AxisX.PixelPositionToValue(x), 6);
                Assert.Equal(p.YValues[0], area.AxisY.PixelPositionToValue(y), 6);
            }
        }

        [Fact]
        public void WheelZoomOnTheWaveChartAndItsResetButton()
        {
            string tee = WriteRecording();
            using (MainFormV2 form = Ui.StartStation())
            {
                Chart chart = OpenWaveWith(form, tee);
                ChartArea area = chart.ChartAreas["A0"];
                Axis time = area.AxisX;
                // The wheel is aimed at t = 10 s and Y value 0, so the zoom can be checked for
                // staying around that time.
                Point at = new Point((int)time.ValueToPixelPosition(10), (int)area.AxisY.ValueToPixelPosition(0));
                // Three wheel notches over t = 10 s, delivered as the chart receives them (no public way to raise the event).
                for (int notch = 0; notch < 3; notch++)
                    typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(chart, new object[] { new HandledMouseEventArgs(MouseButtons.None, 0, at.X, at.Y, 120) });
                // Lets the chart process pending messages so the zoom is applied before the view
                // is read.
                Ui.Pump(100);
                Assert.True(time.ScaleView.IsZoomed);
                // The test expects each notch to shrink the view to 80 %: 20 → 16 → 12.8 → 10.24 s
                // wide.
                Assert.Equal(20 * 0.8 * 0.8 * 0.8, time.ScaleView.ViewMaximum - time.ScaleView.ViewMinimum, 6);
                Assert.InRange(10.0, time.ScaleView.ViewMinimum, time.ScaleView.ViewMaximum);

                // The side-panel toggle shows › or ‹ depending on its state; it is clicked only
                // when the reset button is not already visible.
                Button toggle = Ui.All(form).OfType<Button>().First(b => b.Text == "›" || b.Text == "‹");
                if (!Ui.All(form).OfType<Button>().Any(b => b.Text == "还原局部缩放" && b.Visible)) toggle.PerformClick();
                Ui.All(form).OfType<Button>().First(b => b.Text == "还原局部缩放" && b.Visible).PerformClick();
                Ui.Pump(100);
                Assert.False(time.ScaleView.IsZoomed);
                Assert.Equal(0, time.ScaleView.ViewMinimum, 6);
                Assert.Equal(20, time.ScaleView.ViewMaximum, 6);
                // The curves are drawn again over the whole window, not only around the zoomed view.
                Assert.Equal(0, chart.Series[0].Points.First().XValue, 6);
                Assert.Equal(20, chart.Series[0].Points.Last().XValue, 6);
            }
        }

        [Fact]
        public void SavedWaveImageShowsTheCurvesWhereTheAxesPutThem()
        {
            // GUID-based names keep parallel or repeated runs from sharing temporary files.
            string tee = WriteRecording(), png = Path.Combine(Path.GetTempPath(), "wrgs-wave-" + Guid.NewGuid().ToString("N") + ".png");
            using (MainFormV2 form = Ui.StartStation())
            {
                Chart chart = OpenWaveWith(form, tee);
                ChartArea area = chart.ChartAreas["A0"];
                // Armed before the save click, because that click brings up the modal save dialog.
                AnswerFileDialog(form, png);
                Ui.All(form).OfType<Button>().First(b => b.Text == "保存波形图片").PerformClick();
                // Polls for up to 3 s, because the file may only appear after the dialog has
                // closed.
                Assert.True(Ui.Until(() => File.Exists(png), 3000));
                using (var image = new Bitmap(png))
                {
                    // The image matches the chart's client size, so axis pixel positions can be
                    // used directly as image coordinates.
                    Assert.Equal(chart.ClientSize, image.Size);
                    foreach (int series in new[] { 0, 1 })
                    {
                        DataPoint p = chart.Series[series].Points[chart.Series[series].Points.Count / 3];
                        // Rounded to the nearest pixel; NearColor accepts the curve within 2 px of
                        // this spot.
                        int x = (int)Math.Round(area.AxisX.ValueToPixelPosition(p.XValue)), y = (int)Math.Round(area.AxisY.ValueToPixelPosition(p.YValues[0]));
                        Assert.True(NearColor(image, x, y, chart.Series[series].Color), "curve " + series + " not drawn at " + x + "," + y);
                    }
                }
                File.Delete(png);
            }
        }

        [Fact]
        public void AnalysisNnAndSettingsPagesOpenWithTheirChartsPaintedOnAxes()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // Each page is opened in turn, and the test waits up to 5 s for the panel whose
                // AccessibleName is that page's caption.
                foreach (string page in new[] { "数据分析", "神经网络训练", "程序设置" })
                {
                    Ui.Find<Button>(form, page).PerformClick();
                    Assert.True(Ui.Until(() => Ui.All(form).OfType<Panel>().Any(p => p.AccessibleName == page && p.Visible), 5000), page);
                }
                Chart[] charts = Ui.All(form).OfType<Chart>().ToArray();
                Assert.Equal(2, charts.Length);   // analysis and NN inference
                foreach (Chart chart in charts)
                {
                    bool painted = false;
                    // PostPaint fires for each chart element; the flag is set only by the event
                    // whose element is the chart itself.
                    EventHandler<ChartPaintEventArgs> done = (s, e) => painted |= e.ChartElement == chart;
                    chart.PostPaint += done;
                    // Math.Max(1, …) avoids a zero-sized Bitmap for a chart not yet laid out;
                    // DrawToBitmap forces a full paint off screen.
                    using (var image = new Bitmap(Math.Max(1, chart.Width), Math.Max(1, chart.Height))) chart.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                    // Detached so later paints no longer write to the captured local.
                    chart.PostPaint -= done;
                    Assert.True(painted);
                    ChartArea area = chart.ChartAreas.First(a => a.Visible);
                    // Both axes must have a non-empty range, X must grow to the right, and Y must
                    // grow upwards on screen.
                    Assert.True(area.AxisX.Maximum > area.AxisX.Minimum && area.AxisY.Maximum > area.AxisY.Minimum);
                    Assert.True(area.AxisX.ValueToPixelPosition(area.AxisX.Maximum) > area.AxisX.ValueToPixelPosition(area.AxisX.Minimum));
                    Assert.True(area.AxisY.ValueToPixelPosition(area.AxisY.Maximum) < area.AxisY.ValueToPixelPosition(area.AxisY.Minimum));
                }
            }
        }

        [Fact]
        public void SimulationChartDrawsItsCurvesDuringABuiltInRun()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                Ui.Find<Button>(form, "虚拟仿真").PerformClick();
                Chart chart = null;
                // The simulation chart is recognised by its chart area named "position"; the
                // assignment inside the lambda hands it out of the wait.
                Assert.True(Ui.Until(() => (chart = Ui.All(form).OfType<Chart>().FirstOrDefault(c => c.ChartAreas.FindByName("position") != null)) != null, 5000));
                Ui.All(form).OfType<Button>().First(b => b.Text == "开始仿真").PerformClick();
                // More than 20 points shows that the run is adding data.
                Assert.True(Ui.Until(() => chart.Series[0].Points.Count > 20, 5000));
                Ui.All(form).OfType<Button>().First(b => b.Text == "停止仿真").PerformClick();
                // Refresh repaints at once, so axis ranges and pixel conversions reflect the
                // points present after the stop.
                chart.Refresh();
                ChartArea angle = chart.ChartAreas["angle"];
                Assert.True(angle.Visible);
                Assert.Equal(0, angle.AxisX.Minimum, 6);
                Assert.True(angle.AxisY.Maximum > angle.AxisY.Minimum);
                DataPoint p = chart.Series[0].Points.Last();
                // The last point must fall within the angle area's plotted range on both axes.
                Assert.InRange(angle.AxisX.ValueToPixelPosition(p.XValue), angle.AxisX.ValueToPixelPosition(0), angle.AxisX.ValueToPixelPosition(angle.AxisX.Maximum));
                Assert.InRange(angle.AxisY.ValueToPixelPosition(p.YValues[0]), angle.AxisY.ValueToPixelPosition(angle.AxisY.Maximum), angle.AxisY.ValueToPixelPosition(angle.AxisY.Minimum));
            }
        }

        // Roll 20·sin t, pitch 10·cos 0.7t, yaw 5t−40 over 20 s at 20 Hz, in the columns LoadTable reads.
        static string WriteRecording()
        {
            string file = Path.Combine(Path.GetTempPath(), "wrgs-chart-" + Guid.NewGuid().ToString("N") + ".tee");
            var text = new StringBuilder("time,roll,pitch,yaw\n");
            // i runs from 0 to 400 inclusive, giving 401 rows from t = 0 to t = 20 s.
            for (int i = 0; i <= 400; i++)
            {
                double t = i * 0.05;
                // Round-trip "R" formatting in the invariant culture always writes '.' as the
                // decimal point, so it cannot clash with the comma separators.
                text.AppendLine(string.Join(",", new[] { t, 20 * Math.Sin(t), 10 * Math.Cos(0.7 * t), 5 * t - 40 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            }
            File.WriteAllText(file, text.ToString());
            return file;
        }

        // 数据波形 → 单波形显示, 角度 → 读取 .tee 文件 with the recording; returns the painted wave chart.
        static Chart OpenWaveWith(MainFormV2 form, string tee)
        {
            Ui.Find<Button>(form, "数据波形").PerformClick();
            Chart chart = null;
            Assert.True(Ui.Until(() => (chart = Ui.All(form).OfType<Chart>().FirstOrDefault()) != null, 5000));
            Control page = chart;
            while (!"page-root".Equals(page.Tag)) page = page.Parent;
            ComboBox[] combos = Ui.All(page).OfType<ComboBox>().ToArray();
            // Each combo is found by the entry it contains, and index 0 is taken to be that entry.
            combos.First(c => c.Items.Contains("单波形显示")).SelectedIndex = 0;
            combos.First(c => c.Items.Contains("角度")).SelectedIndex = 0;
            AnswerFileDialog(form, tee);
            Ui.All(page).OfType<Button>().First(b => b.Text == "读取 .tee 文件").PerformClick();
            // Waits up to 5 s for the loaded recording to reach the first series.
            Assert.True(Ui.Until(() => chart.Series[0].Points.Count > 0, 5000));
            chart.Refresh();
            // The file is removed once loaded, because the chart already holds its points.
            File.Delete(tee);
            return chart;
        }

        // Types the path into the next file dialog and presses Open/Save; cancels the dialog if that fails.
        static void AnswerFileDialog(Form owner, string path)
        {
            // This is the Windows Forms timer, whose ticks run on the UI thread and keep firing
            // inside the modal dialog's message loop.
            var timer = new Timer { Interval = 100 };
            var clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Modal);
                // Keeps polling every 100 ms for up to 5 s for a modal form other than the owner.
                if (dialog == null && clock.ElapsedMilliseconds < 5000) return;
                // Disposed on the first tick that finds a dialog, or after the timeout, so each
                // call answers at most one dialog.
                timer.Dispose();
                if (dialog == null) return;
                // If filling in the dialog throws, the dialog is closed so the test does not hang
                // on a modal window.
                try
                {
                    Ui.ChooseFile(dialog, path);
                }
                catch { dialog.Close(); }
            };
            timer.Start();
        }

        static bool NearColor(Bitmap image, int x, int y, Color color)
        {
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                {
                    // Neighbours outside the bitmap are skipped, so points near an edge do not
                    // throw.
                    if (x + dx < 0 || y + dy < 0 || x + dx >= image.Width || y + dy >= image.Height) continue;
                    Color c = image.GetPixel(x + dx, y + dy);
                    // A summed RGB difference under 40 counts as the series colour; for example
                    // (250,10,10) against (255,0,0) gives 5 + 10 + 10 = 25, a match.
                    if (Math.Abs(c.R - color.R) + Math.Abs(c.G - color.G) + Math.Abs(c.B - color.B) < 40) return true;
                }
            return false;
        }
    }
}
