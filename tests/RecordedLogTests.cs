/*
 * Checks recorded flight logs through a started station: reading them back, saving .tee,
 * independent replay, multi-file and multi-quantity comparison, curve styling, single-run and
 * folder metrics, formula export and guidance paths. Sine and Write create temporary .csv or .tee
 * files with known values, so expected points and metrics can be worked out by hand. Each test
 * opens a page with OpenPage and arms Answer, AnswerFile or AnswerFolder before clicking the
 * button that opens a dialog. It then checks charts, grids, labels and written files, and, where
 * it keeps the Answered, asserts that Failure is null. Answer polls on a timer for the next modal
 * window, runs the handler on it, and closes any window left behind so a click never stays
 * blocked.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    // Recorded logs (.tee/.csv): read back, independent replay, multi-file and multi-quantity comparison,
    // curve appearance, single-run metrics, folder comparison and the formula notes — each through the
    // station's own buttons, with its file dialogs answered as a user would.
    public class RecordedLogTests
    {
        // roll = 10·sin t, pitch = 5·cos t, yaw = 3t, rate_roll = 10·cos t, accel_z = 9.81, position (t, 2t); 0.1 s steps.
        static string Sine(double seconds, string extension = ".csv", string directory = null, string name = null)
        {
            // Columns in the order the assertions index them: series 0, 1 and 2 are roll, pitch
            // and yaw.
            var text = new StringBuilder("time,roll,pitch,yaw,rate_roll,accel_z,position_x_m,position_y_m\n");
            // The 1e-9 lets the end time survive floating error. Sine(4) writes i = 0…40, so 41
            // rows, and Sine(25) writes 251.
            for (int i = 0; i * 0.1 <= seconds + 1e-9; i++)
            {
                double t = i * 0.1;
                // Round-trip "R" formatting with the invariant culture lets values read back
                // exactly, which the nine-place assertions need.
                text.AppendLine(string.Join(",", new[] { t, 10 * Math.Sin(t), 5 * Math.Cos(t), 3 * t, 10 * Math.Cos(t), 9.81, t, 2 * t }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            }
            return Write(text.ToString(), extension, directory, name);
        }

        static string Write(string text, string extension = ".csv", string directory = null, string name = null)
        {
            // Defaults to the temp folder and a GUID name; name is given without an extension and
            // extension is appended.
            string file = Path.Combine(directory ?? Path.GetTempPath(), (name ?? "wrgs-log-" + Guid.NewGuid().ToString("N")) + extension);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void TeeSavedByTheStationReadsBackIntoTheWavesAndThePath()
        {
            // The .tee file does not exist yet; the save dialog below creates it.
            string csv = Sine(4), tee = Path.Combine(Path.GetTempPath(), "wrgs-saved-" + Guid.NewGuid().ToString("N") + ".tee");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "数据波形");
                Chart chart = SingleWave(page);
                // The answer is armed before the click, since the dialog opens during the click.
                AnswerFile(form, csv);
                Click(page, "读取 .tee 文件");
                Assert.True(Ui.Until(() => chart.Series[0].Points.Count == 41, 5000));

                AnswerFile(form, tee);
                Click(page, "保存当前 TEE 波形");
                Assert.True(Ui.Until(() => File.Exists(tee), 3000));
                Click(page, "清空波形");
                // Clearing first proves that the following load really comes from the saved .tee.
                Assert.Equal(0, chart.Series[0].Points.Count);
                AnswerFile(form, tee);
                Click(page, "读取 .tee 文件");
                Assert.True(Ui.Until(() => chart.Series[0].Points.Count == 41, 5000));

                for (int i = 0; i <= 40; i++)
                {
                    double t = i * 0.1;
                    // Point i sits at t = i·0.1 and must carry the values Sine wrote.
                    Assert.Equal(t, chart.Series[0].Points[i].XValue, 9);
                    Assert.Equal(10 * Math.Sin(t), chart.Series[0].Points[i].YValues[0], 9);
                    Assert.Equal(5 * Math.Cos(t), chart.Series[1].Points[i].YValues[0], 9);
                    Assert.Equal(3 * t, chart.Series[2].Points[i].YValues[0], 9);
                }
                OpenPage(form, "飞行路径");
                var track = Ui.All(form).OfType<FlightPathControl>().First().Track;
                Assert.Equal(41, track.Count);
                // position_x_m = t and position_y_m = 2t at t = 4 give (4, 8).
                Assert.Equal(new System.Drawing.PointF(4f, 8f), track.Last());
            }
            File.Delete(csv); File.Delete(tee);
        }

        [Fact]
        public void ReaderTakesAliasesAndCommentsDerivesStickSetpointsAndRejectsFilesWithoutAttitude()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // Exercises a # header, a blank line, Chinese aliases for time and the three
                // angles, and a "# pause" comment between the two data rows, which must not count
                // as a row.
                string file = Write("# WaterRocket TEE v2\n\n时间,横滚,俯仰,偏航,sbus_active,sbus2,sbus3,sbus4,frame_id,user1,user2,user3,user4\n"
                    + "0,1,2,3,1,1500,2000,1000,240,1600,1400,1500,1500\n# pause\n0.5,4,5,6,0,1500,1500,1500,1,0,0,0,0\n");
                // LoadTable is called directly rather than through a dialog.
                var rows = form.LoadTable(file);
                Assert.Equal(2, rows.Count);
                Assert.Equal(new[] { 1.0, 2.0, 3.0 }, rows[0].Angle);
                Assert.Equal(0.5, rows[1].T);
                // SBUS sticks 2/3/1 give the roll/pitch/yaw setpoints at 45° per 500 µs.
                Assert.Equal(new[] { 45.0, -45.0, 0.0 }, rows[0].Setpoint);
                // The second row has sbus_active 0, and its setpoints are all NaN even though its
                // sticks are centred.
                Assert.True(rows[1].Setpoint.All(double.IsNaN));
                // Frame 0xF0 without PWM columns: the user-data slots are the four PWM channels.
                Assert.Equal(new[] { 1600.0, 1400.0, 1500.0, 1500.0 }, rows[0].Pwm);
                // The second row has frame_id 1 rather than 0xF0, so none of its user slots become
                // PWM values.
                Assert.True(rows[1].Pwm.All(double.IsNaN));
                File.Delete(file);

                file = Write("time,roll,pitch\n0,1,2\n");
                // A table with no yaw column is rejected with an exception whose message names
                // yaw.
                Assert.Contains("yaw", Assert.ThrowsAny<Exception>(() => form.LoadTable(file)).Message);
                File.Delete(file);
            }
        }

        [Fact]
        public void SingleRunAnalysisGivesTheHandComputedMetricsAndCurve()
        {
            // Self-stabilising: the error is the angle itself. Roll 4,6,2,-1,0.3,0… → overshoot (6-4)/4 = 50 %,
            // rise and settling (|roll| ≤ 0.5 from then on) at 0.4 s, RMSE √(57.09/10), IAE 13.3·0.1, ISE 57.09·0.1.
            string csv = Write("time,roll,pitch,yaw\n" + string.Join("\n", new[] { 4, 6, 2, -1, 0.3, 0, 0, 0, 0, 0 }
                .Select((roll, i) => (i / 10.0).ToString(CultureInfo.InvariantCulture) + "," + roll.ToString(CultureInfo.InvariantCulture) + ",0,2")) + "\n");
            using (MainFormV2 form = Ui.StartStation())
            {
                // The yaw column is a constant 2.
                DataGridView metrics = Analyse(form, csv, out Chart chart, out Label mode);
                Assert.Equal("飞行模式：自稳模式", mode.Text);
                // Only the first nine cells are compared: the axis name and then the eight values
                // in the order of the comment above.
                Assert.Equal(new[] { "角度 ROLL", "50.000", "0.400", "0.400", "0.000", "6.000", "2.389", "1.330", "5.709" }, Row(metrics, 0).Take(9));
                Assert.Equal(new[] { "角度 PITCH", "0.000", "0.000", "0.000", "0.000", "0.000", "0.000", "0.000", "0.000" }, Row(metrics, 1).Take(9));
                // Yaw stays at 2°: never within 10 % of its start or within the ±0.5° band.
                Assert.Equal(new[] { "角度 YAW", "0.000", "NULL", "NULL", "2.000", "2.000", "2.000", "2.000", "4.000" }, Row(metrics, 2).Take(9));
                // The chart holds the raw roll values, ending at x = 0.9.
                Assert.Equal(new[] { 4, 6, 2, -1, 0.3, 0, 0, 0, 0, 0 }, chart.Series[0].Points.Select(p => p.YValues[0]));
                Assert.Equal(0.9, chart.Series[0].Points.Last().XValue, 9);
            }
            File.Delete(csv);
        }

        [Fact]
        public void GuidedRunMeasuresTheErrorFromTheTargetAngle()
        {
            // target_roll steps 10 → 20 at 0.8 s; error = target − roll = 5,2,0,0,8,4,-1,-0.5,0,0 (Δt 0.2 s).
            // Overshoot (8-5)/5 = 60 %, rise 0.4 s (|e| ≤ 0.5), settling 1.2 s (|e| ≤ 1 from then on),
            // RMSE √(110.25/10), IAE 20.5·0.2, ISE 110.25·0.2.
            double[] target = { 10, 10, 10, 10, 20, 20, 20, 20, 20, 20 }, roll = { 5, 8, 10, 10, 12, 16, 21, 20.5, 20, 20 };
            // Time is i·0.2, so the ten rows span 0 to 1.8 s.
            string csv = Write("time,roll,pitch,yaw,target_roll\n" + string.Join("\n", Enumerable.Range(0, 10)
                .Select(i => string.Join(",", new[] { i * 0.2, roll[i], 0, 0, target[i] }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))))) + "\n");
            using (MainFormV2 form = Ui.StartStation())
            {
                DataGridView metrics = Analyse(form, csv, out Chart chart, out Label mode);
                // A target that changes during the run selects guided mode.
                Assert.Equal("飞行模式：制导模式（期望角持续变化）", mode.Text);
                // √(110.25/10) = √11.025 ≈ 3.320, 20.5·0.2 = 4.100 and 110.25·0.2 = 22.050.
                Assert.Equal(new[] { "角度 ROLL", "60.000", "0.400", "1.200", "0.000", "8.000", "3.320", "4.100", "22.050" }, Row(metrics, 0).Take(9));
            }
            File.Delete(csv);
        }

        [Fact]
        public void MultiFileComparisonShowsEachRunInItsOwnWindowedChart()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wrgs-multi-" + Guid.NewGuid().ToString("N"))).FullName;
            string other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
            // Three runs: 25 s as .csv, 5 s as .tee, and a 2 s .tee that has the same name but
            // lies in a subfolder.
            string longRun = Sine(25, ".csv", folder, "long"), shortRun = Sine(5, ".tee", folder, "short"), sameName = Sine(2, ".tee", other, "short");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "数据波形");
                Chart chart = Ui.All(page).OfType<Chart>().First();
                Ui.All(page).OfType<ComboBox>().First(c => c.Items.Contains("多波形对比")).SelectedItem = "多波形对比";
                ListBox files = Ui.All(page).OfType<ListBox>().First(l => l.SelectionMode == SelectionMode.MultiExtended);
                // Two quoted full paths separated by a space, typed as one entry into the file
                // dialog.
                AnswerFile(form, "\"" + longRun + "\" \"" + shortRun + "\"");
                Click(page, "添加TEE波形");
                // Each added run gets its own chart area named with the MultiTeeArea prefix.
                Assert.True(Ui.Until(() => files.Items.Count == 2 && chart.ChartAreas.Count(a => a.Name.StartsWith("MultiTeeArea")) == 2, 5000));
                Assert.Equal(new[] { "long", "short" }, files.Items.Cast<object>().Select(x => x.ToString()));

                ChartArea[] areas = chart.ChartAreas.Where(a => a.Name.StartsWith("MultiTeeArea")).ToArray();
                Series longRoll = chart.Series.First(s => s.ChartArea == areas[0].Name);
                Assert.Equal(251, longRoll.Points.Count);
                // Index 123 is t = 12.3 s, past the 10 s window, so the whole series is loaded
                // even though only part is shown.
                Assert.Equal(10 * Math.Sin(12.3), longRoll.Points[123].YValues[0], 9);
                // A run longer than 10 s shows a 10 s window with a time bar; the short one shows whole, without one.
                Assert.Equal(0, areas[0].AxisX.ScaleView.ViewMinimum, 9);
                Assert.Equal(10, areas[0].AxisX.ScaleView.ViewMaximum, 9);
                WaveTimeBar[] bars = Ui.All(chart).OfType<WaveTimeBar>().ToArray();
                // Sorted by Top, the bar of the first, long run is visible and the bar of the
                // short run is hidden.
                Assert.Equal(new[] { true, false }, bars.OrderBy(b => b.Top).Select(b => b.Visible));
                // The short run ends at t = 5, where the last series in its area ends at 3·5 = 15.
                Assert.Equal(3 * 5.0, chart.Series.Last(s => s.ChartArea == areas[1].Name).Points.Last().YValues[0], 9);

                // The same file again is skipped; another file with the same name gets a numbered display name.
                AnswerFile(form, "\"" + longRun + "\" \"" + sameName + "\"");
                Click(page, "添加TEE波形");
                Assert.True(Ui.Until(() => files.Items.Count == 3, 5000));
                // The 2 s run, also named short, is shown as "short (2)".
                Assert.Equal(new[] { "long", "short", "short (2)" }, files.Items.Cast<object>().Select(x => x.ToString()));
                Assert.Equal(3, chart.ChartAreas.Count(a => a.Name.StartsWith("MultiTeeArea")));
                Click(page, "清空对比");
                // Leaves the wave page back in 单波形显示.
                Ui.All(page).OfType<ComboBox>().First(c => c.Items.Contains("单波形显示")).SelectedIndex = 0;
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MultiQuantityComparisonTitlesEachSubChartWithItsQuantity()
        {
            string csv = Sine(4);
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "数据波形");
                // Sine(4) loaded in single-wave mode gives 41 points.
                Chart chart = SingleWave(page);
                AnswerFile(form, csv);
                Click(page, "读取 .tee 文件");
                Assert.True(Ui.Until(() => chart.Series[0].Points.Count == 41, 5000));

                ComboBox mode = Ui.All(page).OfType<ComboBox>().First(c => c.Items.Contains("单文件多物理量对比"));
                mode.SelectedItem = "单文件多物理量对比";
                Ui.Pump(100);
                // Default choice: 角度 and 加速度, each in its own area headed by its quantity.
                Assert.Equal(new[] { "C0", "C2" }, chart.ChartAreas.Where(a => a.Visible).Select(a => a.Name));
                Assert.Equal(new[] { "角度 (°)", "加速度 (m/s²)" }, chart.Titles.Where(t => t.Visible).Select(t => t.Text));
                Assert.Equal(new[] { "C0", "C2" }, chart.Titles.Where(t => t.Visible).Select(t => t.DockedToChartArea));
                // accel_z goes to area C2, and its last value is the constant 9.81.
                Assert.Equal("C2", chart.Series.First(s => s.Name == "加速度 Z").ChartArea);
                Assert.Equal(9.81, chart.Series.First(s => s.Name == "加速度 Z").Points.Last().YValues[0], 9);

                mode.SelectedItem = "单波形显示";
                Ui.Pump(100);
                // Returning to single-wave mode hides every title and leaves only area A0 visible.
                Assert.Empty(chart.Titles.Where(t => t.Visible));
                Assert.Equal(new[] { "A0" }, chart.ChartAreas.Where(a => a.Visible).Select(a => a.Name));
            }
            File.Delete(csv);
        }

        [Fact]
        public void HistoricalReplayPlaysTheFileInItsOwnWindowAndLeavesTheMainWavesAlone()
        {
            string csv = Sine(3);
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "数据波形");
                Chart main = SingleWave(page);
                // Taken before the replay so the last assertion can show that the main chart was
                // not touched.
                int mainPoints = main.Series[0].Points.Count;
                AnswerFile(form, csv);
                Click(page, "独立历史回放");
                Form replay = null;
                Assert.True(Ui.Until(() => (replay = Application.OpenForms.OfType<HistoricalReplayForm>().FirstOrDefault()) != null, 5000));
                try
                {
                    Chart chart = Ui.All(replay).OfType<Chart>().Single();
                    // Sine(3) gives 31 points; index 25 is t = 2.5 s.
                    Assert.Equal(31, chart.Series[0].Points.Count);
                    Assert.Equal(10 * Math.Sin(2.5), chart.Series[0].Points[25].YValues[0], 9);
                    Assert.Equal(3 * 2.5, chart.Series[2].Points[25].YValues[0], 9);
                    Label readout = Ui.All(replay).OfType<Label>().First(l => l.Text.StartsWith("第 "));
                    // The readout counts frames from 1.
                    Assert.StartsWith("第 1/31 帧", readout.Text);

                    TrackBar slider = Ui.All(replay).OfType<TrackBar>().Single();
                    Button play = Ui.All(replay).OfType<Button>().Single(b => b.Text == "播放");
                    play.PerformClick();
                    Assert.Equal("暂停", play.Text);
                    // Five steps of 0.1 s mean half a second of the file has played.
                    Assert.True(Ui.Until(() => slider.Value >= 5, 3000));   // 0.5 s of the file in real time
                    play.PerformClick();
                    int paused = slider.Value;
                    Ui.Pump(300);
                    // Once paused, the slider stays still over another 300 ms.
                    Assert.Equal(paused, slider.Value);
                    // The readout shows the paused step times 0.1 with three decimals; for
                    // example, slider 7 gives "t = 0.700".
                    Assert.Contains("t = " + (paused * 0.1).ToString("0.000"), readout.Text);

                    // Setting the slider to its last index, 30, moves the readout to the final
                    // frame at t = 3.000 s.
                    slider.Value = 30;
                    Assert.StartsWith("第 31/31 帧    t = 3.000 s", readout.Text);
                    Assert.Equal(mainPoints, main.Series[0].Points.Count);
                }
                finally { replay.Close(); }
            }
            File.Delete(csv);
        }

        [Fact]
        public void CurveAppearanceEditorSavesTheDashAndTheChartDrawsIt()
        {
            // The file the appearance editor saves to; finally deletes it so later stations start
            // with default styles.
            string appearance = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "naming.conf.appearance");
            try
            {
                using (MainFormV2 form = Ui.StartStation())
                {
                    Panel page = OpenPage(form, "数据波形");
                    Chart chart = SingleWave(page);
                    Series yaw = chart.Series.First(s => s.Name == "角度 Yaw");
                    // Kept so the test can show that unticking 应用颜色 leaves the colour unchanged.
                    System.Drawing.Color colour = yaw.Color;
                    // The handler runs inside the editor dialog once it opens; failures are
                    // collected in answered.Failure.
                    Answered answered = Answer(form, dialog =>
                    {
                        DataGridView grid = Ui.All(dialog).OfType<DataGridView>().Single();
                        // Clearing the selection first makes the Yaw row the only one the style is
                        // applied to.
                        grid.ClearSelection();
                        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "角度 Yaw").Selected = true;
                        Ui.All(dialog).OfType<CheckBox>().First(c => c.Text == "应用颜色").Checked = false;
                        Ui.All(dialog).OfType<ComboBox>().Single().SelectedItem = "虚线";
                        Ui.All(dialog).OfType<Button>().First(b => b.Text == "应用到选中曲线").PerformClick();
                        // After applying, the row's second cell shows 虚线.
                        Assert.Equal("虚线", grid.Rows.Cast<DataGridViewRow>().First(r => r.Selected).Cells[1].Value);
                        Ui.All(dialog).OfType<Button>().First(b => b.Text == "保存设置").PerformClick();
                    });
                    Click(page, "曲线颜色与样式");
                    Assert.Null(answered.Failure);
                    Assert.Equal(ChartDashStyle.Dash, yaw.BorderDashStyle);
                    Assert.Equal(colour, yaw.Color);
                    // The saved line holds "Curve|", the Base64 of the curve name's UTF-8 bytes,
                    // and another bar.
                    Assert.Contains("Curve|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("角度 Yaw")) + "|", File.ReadAllText(appearance));
                }
                // A new station starts with the saved style.
                using (MainFormV2 form = Ui.StartStation())
                    Assert.Equal(ChartDashStyle.Dash, SingleWave(OpenPage(form, "数据波形")).Series.First(s => s.Name == "角度 Yaw").BorderDashStyle);
            }
            finally { File.Delete(appearance); }
        }

        [Fact]
        public void FolderComparisonGroupsRepeatedRunsAndSkipsDerivedTables()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wrgs-runs-" + Guid.NewGuid().ToString("N"))).FullName;
            // N1: roll ±2, pitch 1, yaw 0 at 0.5 s → RMSE (2+1+0)/3 = 1, IAE 4+2 = 6, ISE 8+2 = 10.
            Write("time,roll,pitch,yaw\n0,2,1,0\n0.5,-2,1,0\n1,2,1,0\n1.5,-2,1,0\n", ".csv", folder, "PID-A_N1");
            // N2: roll 3 for 1 s → RMSE (3+0+0)/3 = 1, IAE 3·3·0.5 = 4.5, ISE 9·3·0.5 = 13.5.
            Write("time,roll,pitch,yaw\n0,3,0,0\n0.5,3,0,0\n1,3,0,0\n", ".tee", Directory.CreateDirectory(Path.Combine(folder, "day2")).FullName, "PID-A_N2");
            // A derived-metrics table marked by its first line; it must be skipped rather than
            // analysed.
            Write("# WaterRocket Analysis Metrics v1 - derived table, not raw telemetry\n轴/数据,超调量(%)\n", ".csv", folder, "metrics");
            // A table with none of the time or attitude columns; it is counted as abnormal.
            Write("a,b\n1,2\n", ".csv", folder, "broken");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "数据分析");
                // Index 1 of the tab control that has the 多组数据对比 page.
                Ui.All(page).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "多组数据对比")).SelectedIndex = 1;
                Answered answered = AnswerFolder(form, folder);
                Click(page, "上传数据文件夹");
                Assert.Null(answered.Failure);
                DataGridView files = Ui.All(page).OfType<DataGridView>().First(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "文件");
                DataGridView groups = Ui.All(page).OfType<DataGridView>().First(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "参数组");
                // Only the two raw runs are listed; the day2 subfolder is scanned too.
                Assert.Equal(2, files.Rows.Count);
                // Sorted by file name with an ordinal comparer, so the checks do not depend on
                // scan order.
                string[][] rows = Enumerable.Range(0, 2).Select(i => Row(files, i)).OrderBy(r => r[0], StringComparer.Ordinal).ToArray();
                // PID-A is the name before _N1. The row then lists 4 rows over 1.5 s, the values
                // 2, 1 and 0 for the three axes, RMSE 1, IAE 6 and ISE 10.
                Assert.Equal(new[] { "PID-A_N1.csv", "PID-A", "CSV", "4", "1.500", "2.000", "1.000", "0.000", "1.000", "6.000", "10.000", "自稳模式" }, rows[0]);
                Assert.Equal(new[] { "PID-A_N2.tee", "PID-A", "TEE", "3", "1.000", "3.000", "0.000", "0.000", "1.000", "4.500", "13.500", "自稳模式" }, rows[1]);
                // Group totals and means: 4 + 3 = 7 rows, 1.5 + 1 = 2.5 s, (6 + 4.5)/2 = 5.25 and
                // (10 + 13.5)/2 = 11.75.
                Assert.Equal(new[] { "PID-A", "2", "CSV+TEE", "7", "2.500", "3.000", "1.000", "0.000", "1.000", "0.000", "5.250", "11.750", "自稳" }, Row(groups, 0));
                // 4 scanned = 2 valid + 1 derived + 1 abnormal, forming one group.
                Assert.Contains(Ui.All(page).OfType<Label>(), l => l.Text.StartsWith("扫描 4 个文件，有效原始数据 2 个，形成 1 个同组数据集；忽略派生指标 1 个，异常 1 个。"));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FormulaNotesExportWritesTheMetricFormulas()
        {
            string notes = Path.Combine(Path.GetTempPath(), "wrgs-notes-" + Guid.NewGuid().ToString("N") + ".md");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "程序设置");
                // Selects the 数据与分析 page of the settings tab control.
                Ui.All(page).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "数据与分析")).SelectedTab =
                    Ui.All(page).OfType<TabPage>().First(p => p.Text == "数据与分析");
                AnswerFile(form, notes);
                Click(page, "导出计算公式与编译说明");
                Assert.True(Ui.Until(() => File.Exists(notes), 3000));
                string text = File.ReadAllText(notes);
                Assert.StartsWith("# 数据分析公式与编译说明", text);
                // The formulas exactly as the single-run and folder metrics above apply them.
                Assert.Contains("RMSE = sqrt(sum(e²)/N)；IAE = sum(|e|·Δt)；ISE = sum(e²·Δt)", text);
            }
            File.Delete(notes);
        }

        [Fact]
        public void GuidancePathInLongitudeAndLatitudeIsDrawnInMetresFromItsFirstPoint()
        {
            // Relative to the first point, the second lies 0.00001° north and the third 0.000012°
            // east.
            string csv = Write("longitude,latitude\n116.391234,39.907512\n116.391234,39.907522\n116.391246,39.907512\n");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "飞行路径");
                TabControl tabs = Ui.All(page).OfType<TabControl>().First();
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(t => t.Text == "制导路径");
                Answered answered = AnswerFile(form, csv);
                Click(page, "上传制导路径");
                FlightPathControl path = Ui.All(tabs.SelectedTab).OfType<FlightPathControl>().First();
                // On timeout, the message shows why the file dialog was not answered.
                Assert.True(Ui.Until(() => path.Track.Count == 3, 3000), answered.Failure?.ToString());
                // Metres on a local flat projection with radius 6378137: north =
                // 1e-5·π/180·6378137 ≈ 1.1132 m, and east = 1.2e-5·π/180·6378137·cos 39.9075° ≈
                // 1.3358·0.7671 ≈ 1.0247 m.
                double east = 0.000012 * Math.PI / 180 * 6378137 * Math.Cos(39.907512 * Math.PI / 180), north = 0.00001 * Math.PI / 180 * 6378137;
                Assert.Equal(0, path.Track[1].X, 3); Assert.Equal(north, path.Track[1].Y, 3);   // 1.113 m north, to the millimetre
                Assert.Equal(east, path.Track[2].X, 3); Assert.Equal(0, path.Track[2].Y, 3);
            }
            File.Delete(csv);
        }

        // ── helpers ─────────────────────────────────────────

        static Panel OpenPage(MainFormV2 form, string name)
        {
            // The navigation button is found by its Tag; name.Equals handles buttons with a null
            // Tag.
            Ui.All(form).OfType<Button>().First(b => name.Equals(b.Tag)).PerformClick();
            Panel page = null;
            // The page name is the assertion message, so a missing page is named on failure.
            Assert.True(Ui.Until(() => (page = Ui.All(form).OfType<Panel>().FirstOrDefault(p => p.AccessibleName == name && p.Visible)) != null, 5000), name);
            return page;
        }

        // 单波形显示 of 角度; returns the wave chart.
        static Chart SingleWave(Panel page)
        {
            ComboBox[] combos = Ui.All(page).OfType<ComboBox>().ToArray();
            // Index 0 of each combo: the display mode and then the quantity.
            combos.First(c => c.Items.Contains("单波形显示")).SelectedIndex = 0;
            combos.First(c => c.Items.Contains("角度")).SelectedIndex = 0;
            // The wave chart is the one with an area named A0.
            return Ui.All(page).OfType<Chart>().First(c => c.ChartAreas.FindByName("A0") != null);
        }

        // Presses the button once it shows (a sub-tab may still be sliding in).
        static void Click(Control page, string text)
        {
            // Exact text match, unlike the Contains match in the simulation tests; First throws if
            // no button has this text.
            Button button = Ui.All(page).OfType<Button>().First(b => b.Text == text);
            Assert.True(Ui.Until(() => button.Visible && button.Enabled, 3000), text);
            button.PerformClick();
        }

        // 数据分析 → 单组数据分析 → 上传 CSV 并分析 with the file; returns the metric table, the chart and the flight-mode label.
        static DataGridView Analyse(MainFormV2 form, string csv, out Chart chart, out Label mode)
        {
            Panel page = OpenPage(form, "数据分析");
            // The metric grid is found by its first column header, 轴/数据.
            DataGridView metrics = Ui.All(page).OfType<DataGridView>().First(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "轴/数据");
            AnswerFile(form, csv);
            Click(page, "上传 CSV 并分析");
            // The grid must have more than three rows before the chart and the mode label are
            // read.
            Assert.True(Ui.Until(() => metrics.Rows.Count > 3, 5000));
            // The analysis chart is the one with an area named angle.
            chart = Ui.All(page).OfType<Chart>().First(c => c.ChartAreas.FindByName("angle") != null);
            mode = Ui.All(page).OfType<Label>().First(l => l.Text.StartsWith("飞行模式："));
            return metrics;
        }

        static string[] Row(DataGridView grid, int row)
        {
            // Each cell as an invariant string; a null value becomes "", so empty cells compare as
            // "".
            return grid.Rows[row].Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        // Runs the answer on the next modal window the station opens and keeps what went wrong in it;
        // closes the window if the answer fails or leaves it open, so no test waits on a dialog.
        sealed class Answered { public Exception Failure; }

        static Answered Answer(Form owner, Action<Form> answer)
        {
            var answered = new Answered();
            // Polls every 100 ms; the stopwatch limits the wait for a dialog to 5 s.
            var timer = new Timer { Interval = 100 };
            var clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                // The first modal form other than owner. Once owner is disposed, nothing is looked
                // up.
                Form dialog = owner.IsDisposed ? null : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Modal);
                // Keeps polling while no dialog has appeared, less than 5 s have passed and owner
                // still exists.
                if (dialog == null && clock.ElapsedMilliseconds < 5000 && !owner.IsDisposed) return;
                // Disposed before the answer runs, so the handler is applied at most once.
                timer.Dispose();
                // Records a timeout when no dialog appeared within 5 s or owner was disposed.
                if (dialog == null) { answered.Failure = new TimeoutException("no dialog opened"); return; }
                // A message box the answer runs into is closed after a while, so the answer can go on.
                var guard = new Timer { Interval = 3000 };
                guard.Tick += delegate
                {
                    // Every 3 s, closes any other modal window, such as a message box raised by
                    // the answer, starting from the last listed, so the answer can continue.
                    foreach (Form left in Application.OpenForms.Cast<Form>().Where(f => f != owner && f != dialog && f.Modal).Reverse().ToList())
                    {
                        // ?? keeps the first failure, and the text of every control in the window
                        // is included to show what was left open.
                        answered.Failure = answered.Failure ?? new InvalidOperationException("window left open: " + left.Text + " " + string.Join(" ", Ui.All(left).Select(c => c.Text)));
                        left.Close();
                    }
                };
                guard.Start();
                // Exceptions from the answer, failed assertions included, are stored instead of
                // escaping from the Tick handler; the guard is disposed either way.
                try { answer(dialog); }
                catch (Exception failure) { answered.Failure = answered.Failure ?? failure; }
                finally { guard.Dispose(); }
                // If the answer left the dialog visible without a result, it is closed so the
                // click that opened it can return.
                if (!dialog.IsDisposed && dialog.Visible && dialog.DialogResult == DialogResult.None) dialog.Close();
            };
            timer.Start();
            // Returns straight away; Failure is filled in later, so it is only worth checking
            // after the click that opens the dialog has returned.
            return answered;
        }

        // Types the name(s) into the file dialog and presses Open/Save.
        static Answered AnswerFile(Form owner, string names)
        {
            return Answer(owner, dialog => Ui.ChooseFile(dialog, names));
        }

        // Opens My Computer → / → each folder of the path in the folder dialog's tree, selects the last and presses OK.
        static Answered AnswerFolder(Form owner, string folder)
        {
            return Answer(owner, dialog =>
            {
                TreeView tree = Ui.All(dialog).OfType<TreeView>().Single();
                TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => (n.Tag as string) == "MyComputer://");
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => (n.Tag as string) == "/");
                // Splits the path on '/', so an absolute path with forward slashes is expected,
                // matching the "/" root node.
                foreach (string part in folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each node is expanded before its children are searched for the next path
                    // segment by text.
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().First(n => n.Text == part);
                }
                tree.SelectedNode = node;
                // The last matched node is selected before OK, so the chosen folder is the full
                // path.
                Ui.All(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick();
            });
        }
    }
}
