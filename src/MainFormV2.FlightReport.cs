/*
 * Turns loaded flight samples and simulation inputs into results for the main form. Guided
 * tracking metrics come from the per-axis error of setpoint minus angle. The metric grid can be
 * saved as CSV, or combined with per-axis attitude and acceleration statistics and rule-based
 * conclusions into an HTML report; the report saves the analysis chart as a PNG beside it and
 * opens with the shell. The simulation handlers fill the shared simulation list, from an external
 * script or the built-in simulator, then start a timer that plays the list from simulationIndex.
 * Stop and continue reuse that index, so continuing only works after a run has filled the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Keeps only samples where both setpoint and angle on this axis are numbers. The base
        /// metric object still comes from Simulator.Calculate on the full data, and its tracking
        /// fields are then overwritten from the filtered error series. With fewer than two valid
        /// samples the base result is returned unchanged.
        /// </summary>
        private Metric CalculateGuidedMetric(List<Sample> data, int axis)
        {
            var valid = data.Where(x => !double.IsNaN(x.Setpoint[axis]) && !double.IsNaN(x.Angle[axis])).ToList();
            if (valid.Count < 2) return Simulator.Calculate(data, axis, double.NaN);
            var m = Simulator.Calculate(data, axis, double.NaN);
            m.Axis = new[] { "ROLL", "PITCH", "YAW" }[axis];
            var error = valid.Select(x => x.Setpoint[axis] - x.Angle[axis]).ToList();
            // Mean step between valid samples: first T 0, last T 2 and 5 samples give dt 0.5.
            // Reversed timestamps clamp to zero, and the divisor is never below 1. IAE and ISE
            // below are plain sums multiplied by this dt.
            double dt = Math.Max(0, (valid.Last().T - valid.First().T) / Math.Max(1, valid.Count - 1));
            m.MaxError = error.Max(x => Math.Abs(x));
            m.Rmse = Math.Sqrt(error.Average(x => x * x));
            m.Iae = error.Sum(x => Math.Abs(x)) * dt;
            m.Ise = error.Sum(x => x * x) * dt;
            // Steady value is the signed mean of the last tenth of the errors, with at least one
            // sample; 25 errors average the last 2.
            int n = Math.Max(1, error.Count / 10); m.Steady = error.Skip(error.Count - n).Average();
            // Floors the initial error magnitude at 1e-6 so the percentage and thresholds below
            // never divide by zero.
            double initial = Math.Max(1e-6, Math.Abs(error[0]));
            // Overshoot is the peak absolute error above the initial one, as a percent of the
            // initial: initial 10 and peak 12 give 20, and a peak no larger than the initial gives
            // 0.
            m.Overshoot = Math.Max(0, error.Max(x => Math.Abs(x)) - initial) / initial * 100;
            // Rise time runs to the first sample whose error is within 10% of the initial; it is
            // NaN if no sample gets there.
            int riseIndex = error.FindIndex(x => Math.Abs(x) <= initial * .1);
            m.Rise = riseIndex >= 0 ? valid[riseIndex].T - valid[0].T : double.NaN;
            int settleIndex = -1;
            // Settling starts at the first sample from which every remaining error stays inside 2%
            // of the initial, but the band is never narrower than 1; an initial error of 10 gives
            // a band of 1. The tail is rescanned for each start index, so cost grows quadratically
            // with sample count.
            for (int i = 0; i < error.Count; i++) if (error.Skip(i).All(x => Math.Abs(x) <= Math.Max(1, initial * .02))) { settleIndex = i; break; }
            m.Settle = settleIndex >= 0 ? valid[settleIndex].T - valid[0].T : double.NaN;
            // Grades on RMSE: below 2 is good tracking, below 5 is normal, anything higher needs
            // tuning.
            m.Grade = m.Rmse < 2 ? "制导跟踪良好" : m.Rmse < 5 ? "制导跟踪正常" : "制导需整定";
            return m;
        }

        /// <summary>
        /// Three decimals in invariant culture; NaN and infinity become the literal NULL, which is
        /// how missing values show up in the report.
        /// </summary>
        private string F(double x) => double.IsNaN(x) || double.IsInfinity(x) ? "NULL" : x.ToString("F3", CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes the visible columns in column-collection order, one line per grid row. It returns
        /// silently when the grid is empty or the file choice is cancelled.
        /// </summary>
        private void ExportMetrics(object sender, EventArgs e)
        {
            if (metricGrid.Rows.Count == 0) return;
            string p = ChooseNamedOutputFile(Path.Combine(dataDir, "数据集分析", "指标导出"), ".csv", "分析指标", "CSV 分析指标");
            if (string.IsNullOrEmpty(p)) return;
            var cols = metricGrid.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).ToList();
            try {
                // UTF8Encoding(true) writes a byte order mark first. A comment line precedes the
                // header to mark the table as derived rather than raw telemetry.
                using (var w = new StreamWriter(p, false, new UTF8Encoding(true))) {
                    w.WriteLine("# WaterRocket Analysis Metrics v1 - derived table, not raw telemetry");
                    w.WriteLine(string.Join(",", cols.Select(x => x.HeaderText)));
                    foreach (DataGridViewRow r in metricGrid.Rows) w.WriteLine(string.Join(",", cols.Select(x => Convert.ToString(r.Cells[x.Index].Value))));
                }
            } catch (Exception x) { StationMessageBox.Show("无法写入 CSV 文件：" + x.Message, Text); return; }
            // Reached only when writing succeeded, because the catch returns after showing its
            // message.
            ShowSuccessNotice("分析指标已保存：\n" + p);
        }

        /// <summary>
        /// Requires loaded analysis data. The HTML refers to the chart image by file name only, and
        /// the image is saved in the report's folder with the same base name, so the two files have
        /// to stay together.
        /// </summary>
        private void GenerateReport(object sender, EventArgs e)
        {
            if (analysisData.Count == 0) { StationMessageBox.Show("请先上传 CSV 数据。", Text); return; }
            string report = ChooseOutputFile(dataDir, ".html", "飞行报告", "HTML 飞行报告");
            if (string.IsNullOrEmpty(report)) return;
            string image = Path.Combine(Path.GetDirectoryName(report), Path.GetFileNameWithoutExtension(report) + "_wave.png");
            analysisChart.SaveImage(image, ChartImageFormat.Png);
            double duration = Math.Max(0, analysisData.Last().T - analysisData.First().T);
            // Rate is sample intervals over duration: 101 samples over 5 s give 20 Hz. Zero
            // duration or a single sample gives NaN, which prints as NULL and fails the 20 Hz test
            // further down.
            double rate = duration > 0 && analysisData.Count > 1 ? (analysisData.Count - 1) / duration : double.NaN;
            bool guided = IsGuidedMode(analysisData);
            // Counts every NaN value across the angle, rate and acceleration arrays of all
            // samples.
            int invalids = analysisData.Sum(s => s.Angle.Count(double.IsNaN) + s.Rate.Count(double.IsNaN) + s.Acceleration.Count(double.IsNaN));
            string[] axisNames = new[] { "Roll", "Pitch", "Yaw" };
            StringBuilder attitudeRows = new StringBuilder(), accRows = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                // NaN values are filtered out per axis. An axis with no values prints NULL in
                // every cell, because Average and Max would throw on an empty list.
                var ang = analysisData.Select(s => s.Angle[i]).Where(x => !double.IsNaN(x)).ToList();
                var acc = analysisData.Select(s => s.Acceleration[i]).Where(x => !double.IsNaN(x)).ToList();
                attitudeRows.Append("<tr><td>" + axisNames[i] + "</td><td>" + (ang.Count == 0 ? "NULL" : F(ang.Average())) + "</td><td>" + (ang.Count == 0 ? "NULL" : F(ang.Max(x => Math.Abs(x)))) + "</td><td>" + (ang.Count == 0 ? "NULL" : F(ang.Last())) + "</td></tr>");
                // The third acceleration column is the root mean square of the valid values.
                accRows.Append("<tr><td>" + new[] { "X", "Y", "Z" }[i] + "</td><td>" + (acc.Count == 0 ? "NULL" : F(acc.Average())) + "</td><td>" + (acc.Count == 0 ? "NULL" : F(acc.Max(x => Math.Abs(x)))) + "</td><td>" + (acc.Count == 0 ? "NULL" : F(Math.Sqrt(acc.Average(x => x * x)))) + "</td></tr>");
            }
            StringBuilder metricRows = new StringBuilder();
            // Each metric cell is escaped with SecurityElement.Escape before it goes into the
            // HTML, as are the header texts below.
            foreach (DataGridViewRow r in metricGrid.Rows)
                metricRows.Append("<tr>" + string.Join("", r.Cells.Cast<DataGridViewCell>().Select(x => "<td>" + SecurityElement.Escape(Convert.ToString(x.Value)) + "</td>")) + "</tr>");
            var conclusions = new List<string>();
            conclusions.Add(guided ? "期望角序列存在持续且明显的变化，本报告按制导模式使用“期望角－实际角”的指令跟踪误差进行姿态分析。" : "未检测到期望角的持续明显变化，本报告按自稳模式使用相对稳定姿态误差进行分析。");
            conclusions.Add(invalids == 0 ? "本次文件的核心姿态、角速度和加速度通道完整，未发现空值。" : $"检测到 {invalids} 个无效通道值；对应指标按 NULL 处理，建议检查传输丢帧或 CSV 列映射。");
            conclusions.Add(rate >= 20 ? $"等效采样频率为 {F(rate)} Hz，可用于常规姿态动态分析。" : $"等效采样频率为 {F(rate)} Hz，频率偏低时快速瞬态可能无法被完整捕获。");
            // DefaultIfEmpty(0) keeps Max from throwing when every angle is NaN. The 15° threshold
            // then picks the gentle-motion conclusion.
            double motionMax = analysisData.SelectMany(s => s.Angle).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max(x => Math.Abs(x));
            conclusions.Add(motionMax <= 15 ? "三轴姿态幅值均处于较小范围，飞行段整体姿态变化较平缓。" : $"姿态最大幅值达到 {F(motionMax)}°，建议结合波形检查大角度段、超调和控制饱和。");
            StringBuilder conclusionHtml = new StringBuilder();
            foreach (string s in conclusions) conclusionHtml.Append("<li>" + s + "</li>");
            // Builds the page as one concatenated string: inline style, a title with the
            // generation time, then seven numbered sections in a fixed order ending with the chart
            // image.
            string html = "<meta charset='utf-8'><style>body{font-family:'Microsoft YaHei';margin:40px auto;max-width:1280px;background:#07101e;color:#eef;line-height:1.75}h1{color:#25d3ff}h2{color:#ffbd4a;border-left:5px solid #ffbd4a;padding-left:12px;margin-top:34px}.card{display:inline-block;margin:6px;padding:14px 22px;background:#102b42;border-radius:8px;min-width:150px}.value{font-size:24px;color:#25d3ff;font-weight:bold}table{border-collapse:collapse;width:100%;background:#0c2034}td,th{padding:10px;border:1px solid #28506b;text-align:center}th{background:#12445f}img{max-width:100%;background:white;border-radius:6px}.note{color:#a9bfd0}</style>"
                + "<h1>水上火箭飞行数据分析报告</h1><p class='note'>生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "　｜　报告依据当前上传的 CSV 自动生成</p>"
                + "<h2>一、飞行概览</h2><div class='card'>飞行模式<div class='value'>" + (guided ? "制导模式" : "自稳模式") + "</div></div><div class='card'>样本数<div class='value'>" + analysisData.Count + "</div></div><div class='card'>飞行时长<div class='value'>" + F(duration) + " s</div></div><div class='card'>等效采样频率<div class='value'>" + F(rate) + " Hz</div></div><div class='card'>无效值<div class='value'>" + invalids + "</div></div>"
                + "<h2>二、数据质量</h2><p>时间戳范围：" + F(analysisData.First().T) + "～" + F(analysisData.Last().T) + " s；核心通道无效值合计：" + invalids + "。缺失数据不会中断分析，而以 NULL 写入结果。</p>"
                + "<h2>三、姿态统计</h2><table><tr><th>姿态轴</th><th>平均值 (°)</th><th>幅值 (°)</th><th>末值 (°)</th></tr>" + attitudeRows + "</table>"
                + "<h2>四、加速度统计</h2><table><tr><th>加速度轴</th><th>平均值 (m/s²)</th><th>幅值 (m/s²)</th><th>有效值 RMS (m/s²)</th></tr>" + accRows + "</table>"
                + "<h2>五、控制与响应指标</h2><table><tr>" + string.Join("", metricGrid.Columns.Cast<DataGridViewColumn>().Select(x => "<th>" + SecurityElement.Escape(x.HeaderText) + "</th>")) + "</tr>" + metricRows + "</table>"
                + "<h2>六、自动分析结论与建议</h2><ul>" + conclusionHtml + "</ul><p class='note'>自动结论用于快速筛查，最终判断应结合任务目标、传感器标定、飞行环境和原始波形。</p>"
                + "<h2>七、数据波形</h2><img src='" + Path.GetFileName(image) + "'>";
            // Writes the report with a byte order mark, then opens it with the default shell
            // handler.
            File.WriteAllText(report, html, new UTF8Encoding(true)); Process.Start(new ProcessStartInfo(report) { UseShellExecute = true });
        }

        private void RunSimulation(object sender, EventArgs e)
        {
            // Stops any running playback and clears the shared list before computing. An external
            // script runs only in non-guided mode, with a program index above 0 and a chosen
            // script: index 2 runs MATLAB, anything else runs Python. A failure shows a message
            // and leaves the list empty, so the built-in simulator runs next.
            simulationTimer.Stop();
            simLamp.Text = "● 正在计算"; simLamp.ForeColor = Color.Orange; simulation.Clear();
            bool guided = simulationType.SelectedIndex == 1;
            if (!guided && calculationProgram.SelectedIndex > 0 && !string.IsNullOrEmpty(customScriptPath))
                try { simulation.AddRange(calculationProgram.SelectedIndex == 2 ? RunMatlabSimulation() : RunPythonSimulation()); } catch (Exception ex) { StationMessageBox.Show("Python 计算失败，将回退内置程序：\n" + ex.Message, Text); }
            if (simulation.Count == 0) {
                double[] att = { (double)r0.Value, (double)p0.Value, (double)y0.Value };
                double[] P = kp.Select(x => (double)x.Value).ToArray(), I = ki.Select(x => (double)x.Value).ToArray(), D = kd.Select(x => (double)x.Value).ToArray();
                double[] setpoint = desiredAngle.Select(x => (double)x.Value).ToArray();
                if (guided) {
                    // Guided mode needs a positive position and velocity Kp on all three axes.
                    // Otherwise the lamp shows invalid parameters and the method returns before
                    // the timer starts.
                    if (positionKp.Any(x => x.Value <= 0) || velocityKp.Any(x => x.Value <= 0)) { ShowLargeMessage("制导仿真参数", "位置环和速度环的三轴 Kp 必须大于 0。Kp 为 0 时，该轴不能根据位置误差产生回拉指令，受到微扰后会持续漂移。"); simLamp.Text = "● 参数无效"; simLamp.ForeColor = Color.OrangeRed; return; }
                    var config = new GuidanceConfig {
                        TargetPosition = targetPosition.Select(x => (double)x.Value).ToArray(),
                        PositionKp = positionKp.Select(x => (double)x.Value).ToArray(), PositionKi = positionKi.Select(x => (double)x.Value).ToArray(), PositionKd = positionKd.Select(x => (double)x.Value).ToArray(),
                        VelocityKp = velocityKp.Select(x => (double)x.Value).ToArray(), VelocityKi = velocityKi.Select(x => (double)x.Value).ToArray(), VelocityKd = velocityKd.Select(x => (double)x.Value).ToArray()
                    };
                    simulation.AddRange(Simulator.RunGuided(true, (double)duration.Value, att, P, I, D, new[] { 0.0, 0, 0 }, setpoint, perturbations, config));
                } else simulation.AddRange(Simulator.Run(true, (double)duration.Value, att, P, I, D, new[] { 0.0, 0, 0 }, setpoint, perturbations));
            }
            ClearChart(simChart); simModel.ClearPositionTrail();
            foreach (ChartArea a in simChart.ChartAreas) {
                // The X axis is fixed from 0 to the duration, at least 1. The label step is
                // NiceWaveStep of a seventh of that span, which gives about seven labels, with
                // whole-number labels when the step is 1 or more.
                a.AxisX.Minimum = 0; a.AxisX.Maximum = Math.Max(1, (double)duration.Value); a.AxisX.IsMarginVisible = false;
                double step = NiceWaveStep(Math.Max(1, (double)duration.Value) / 7);
                a.AxisX.Interval = step; a.AxisX.LabelStyle.Format = step >= 1 ? "0" : "0.0#"; a.AxisX.LabelStyle.Angle = 0; a.AxisX.LabelStyle.IsStaggered = false; a.AxisX.IsLabelAutoFit = false; a.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            }
            ChartArea position = simChart.ChartAreas["position"];
            // Strip lines are cleared on every run so target markers do not pile up. In guided
            // mode each axis gets a zero-width dashed line at its target position.
            position.AxisY.StripLines.Clear();
            if (guided) {
                Color[] targetColors = { Color.Lime, Color.OrangeRed, Color.DeepSkyBlue };
                for (int axis = 0; axis < 3; axis++) position.AxisY.StripLines.Add(new StripLine { IntervalOffset = (double)targetPosition[axis].Value, StripWidth = 0, BorderWidth = 2, BorderDashStyle = ChartDashStyle.Dash, BorderColor = targetColors[axis], ForeColor = targetColors[axis], Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold), TextAlignment = StringAlignment.Far, Text = "目标 " + new[] { "X", "Y", "Z" }[axis] });
            }
            ApplySimulationAxes(guided);
            // Playback index and progress reset to zero before the clock and timer restart, so
            // every run plays from the first sample.
            simulationIndex = 0; simProgress.Value = 0; simLamp.Text = "● 播放计算过程"; simLamp.ForeColor = Color.Orange;
            RestartSimulationPlaybackClock();
            simulationTimer.Start();
        }

        private void StopSimulation(object sender, EventArgs e)
        {
            simulationTimer.Stop();
            simulationPlaybackClock.Stop();
            // The lamp text depends on whether playback had advanced past the first sample.
            simLamp.Text = simulationIndex > 0 ? "● 仿真已停止" : "● 仿真待机";
            simLamp.ForeColor = Color.OrangeRed;
        }

        private void ContinueSimulation(object sender, EventArgs e)
        {
            // Resumes from the current simulationIndex without recomputing. If the index is
            // already at the end, it only marks the run as finished and does not start the timer.
            if (simulation.Count == 0) { ShowLargeMessage("虚拟仿真", "当前没有可继续的仿真，请先单击“开始仿真”完成计算。"); return; }
            if (simulationIndex >= simulation.Count) { simLamp.Text = "● 仿真已完成"; simLamp.ForeColor = Color.Lime; return; }
            simLamp.Text = "● 继续播放计算过程"; simLamp.ForeColor = Color.Orange;
            RestartSimulationPlaybackClock();
            simulationTimer.Start();
        }
        private void SelectScript(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "仿真计算程序|*.py;*.m|Python|*.py|MATLAB|*.m" };
            // A .m extension selects program index 2 and any other file selects 1, matching the
            // dispatch in RunSimulation.
            if (dialog.ShowDialog() == DialogResult.OK) { customScriptPath = dialog.FileName; customScriptLabel.Text = Path.GetFileName(dialog.FileName); calculationProgram.SelectedIndex = string.Equals(Path.GetExtension(dialog.FileName), ".m", StringComparison.OrdinalIgnoreCase) ? 2 : 1; }
        }
    }
}
