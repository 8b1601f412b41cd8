/*
 * Event handlers and small helpers for the ground-station main form: plotting a neural-network
 * trace, toggling and saving settings, driving the resize and view-warmup timers, cleaning up on
 * close, and predicates and sort keys for grid rows, buttons, chart points and series. On resize,
 * OnWindowResize restarts resizeTimer, whose tick (ApplyDebouncedResize) lays out the current page
 * once and queues view warmup. WarmupTimerTick then handles one warmup step per tick and restarts
 * itself while work remains. These handlers share the formClosing flag, which OnFormClosingCleanup
 * sets first, and find the visible page through the pages dictionary keyed by currentPageName.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Drawing.Text;
using System.Linq;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Keeps two transition layers plus the requested page; Finish completes both layers,
        /// clears Requested and increments Generation, so each finished transition gets a new
        /// number.
        /// </summary>
        private sealed class TabTransitionState{public System.Windows.Forms.TabControl Tabs;public System.Windows.Forms.TabPage Requested;public PageTransitionLayer Active=new PageTransitionLayer();public PageTransitionLayer Spare=new PageTransitionLayer();public int Generation;public int SourceIndex;public void Finish(){Active.Finish();Spare.Finish();Requested=null;Generation++;}public void Dispose(){Active.Dispose();Spare.Dispose();}}

        private sealed class ButtonFitState{public string Text;public Size Size;public Font Font;public Padding Padding;public float Scale,Design;public int FlowWidth;public DockStyle Dock;}
        /// <summary>
        /// Four per-channel index arrays of length WaveChannelCount; every entry starts at -1, a
        /// value no non-negative index can take.
        /// </summary>
        private sealed class WaveEnvelope{public readonly int[] First=new int[WaveChannelCount],Last=new int[WaveChannelCount],Min=new int[WaveChannelCount],Max=new int[WaveChannelCount];public WaveEnvelope(){for(int c=0;c<WaveChannelCount;c++)First[c]=Last[c]=Min[c]=Max[c]=-1;}}
        /// <summary>
        /// Order and Color are nullable, and HasColor is stored separately from Color.
        /// </summary>
        private sealed class ImportedBoardParameter{public string Name,Value,ValueType;public int? Order;public bool HasColor;public Color? Color;public string Description;}
        private sealed class WaveAppearance{internal Color Color;internal ChartDashStyle Dash;internal WaveAppearance(Color color,ChartDashStyle dash){Color=color;Dash=dash;}}
        /// <summary>
        /// Parallel to NnColumnLabels: both hold 54 entries in the same order, and the label at
        /// index i describes the name at index i, so add, remove or reorder entries in both arrays
        /// together.
        /// </summary>
        private static readonly string[] NnColumnNames={"roll","pitch","yaw","target_roll","target_pitch","target_yaw","rate_roll","rate_pitch","rate_yaw","accel_x","accel_y","accel_z","torque_roll","torque_pitch","torque_yaw","position_x_m","position_y_m","position_z_m","altitude","vx","vy","vz","latitude","longitude","pwm_pe9_us","pwm_pe11_us","pwm_pd12_us","pwm_pd13_us","mag_x","mag_y","mag_z","user1","user2","user3","user4","user5","user6","user7","user8","user9","user10","user11","user12","sbus_active","sbus1","sbus2","sbus3","sbus4","sbus5","sbus6","sbus7","sbus8","sbus9","sbus10"};
        private static readonly string[] NnColumnLabels={"roll（横滚角 °）","pitch（俯仰角 °）","yaw（偏航角 °）","target_roll（期望横滚 °）","target_pitch（期望俯仰 °）","target_yaw（期望偏航 °）","rate_roll（横滚角速度 °/s）","rate_pitch（俯仰角速度 °/s）","rate_yaw（偏航角速度 °/s）","accel_x（加速度X m/s²）","accel_y（加速度Y m/s²）","accel_z（加速度Z m/s²）","torque_roll（横滚力矩）","torque_pitch（俯仰力矩）","torque_yaw（偏航力矩）","position_x_m（位置X m）","position_y_m（位置Y m）","position_z_m（位置Z m）","altitude（高度 m）","vx（X向速度 m/s）","vy（Y向速度 m/s）","vz（Z向速度 m/s）","latitude（纬度 °）","longitude（经度 °）","pwm_pe9_us（PE9 PWM μs）","pwm_pe11_us（PE11 PWM μs）","pwm_pd12_us（PD12 PWM μs）","pwm_pd13_us（PD13 PWM μs）","mag_x（磁力计X LSB）","mag_y（磁力计Y LSB）","mag_z（磁力计Z LSB）","user1（用户数据1）","user2（用户数据2）","user3（用户数据3）","user4（用户数据4）","user5（用户数据5）","user6（用户数据6）","user7（用户数据7）","user8（用户数据8）","user9（用户数据9）","user10（用户数据10）","user11（用户数据11）","user12（用户数据12）","sbus_active（遥控器在线）","sbus1（遥控通道1）","sbus2（遥控通道2）","sbus3（遥控通道3）","sbus4（遥控通道4）","sbus5（遥控通道5）","sbus6（遥控通道6）","sbus7（遥控通道7）","sbus8（遥控通道8）","sbus9（遥控通道9）","sbus10（遥控通道10）"};

        /// <summary>
        /// Eight colors.
        /// </summary>
        private static readonly Color[] SeriesColors=new Color[]{Color.Lime,Color.OrangeRed,Color.DeepSkyBlue,Color.Yellow,Color.Magenta,Color.Cyan,Color.White,Color.Orange};

        /// <summary>
        /// Plots the loaded model's trajectory between the start and end times into nnInferChart,
        /// either by integrating predicted increments or by predicting each time point directly,
        /// then writes a summary line.
        /// </summary>
        private void NnInferDrawTrace(object sender, EventArgs e)
        {
            if (nnLoadedModel == null) { StationMessageBox.Show("请先选择一个模型。", Text); return; }
            double[] baseInput;
            // When the inputs cannot be read, the method returns without clearing or drawing
            // anything.
            if (!NnReadInferenceInputs(out baseInput)) return;
            NnModel m = nnLoadedModel;
            double tStart = (double)nnTraceStart.Value, tEnd = (double)nnTraceEnd.Value;
            if (tEnd < tStart) { StationMessageBox.Show("结束时间不能小于起始时间。", Text); return; }
            // A non-positive IntegratorStep falls back to 0.05 s; both modes use h.
            double h = m.IntegratorStep > 0 ? m.IntegratorStep : 0.05;

            // Every series is cleared before either mode adds points, so an earlier trace never
            // mixes with the new one.
            foreach (var ser in nnInferChart.Series) ser.Points.Clear();

            // 支持两种递推模式：增量模式（以固定步长 h 预测增量并逐步累加到状态上）
            // 和全轨迹模式（对每个时间点直接用模型预测输出）
            if (m.Mode == "incremental")
            {
                // Rounded, not truncated: tStart 0, tEnd 1 and h 0.05 give 20 steps and 21 plotted
                // points. More than 5000 steps are refused before anything is drawn.
                int steps = (int)Math.Round((tEnd - tStart) / h);
                if (steps > 5000) { StationMessageBox.Show("模拟步数过多（>5000），请缩小时间范围（当前步长 h 固定）。", Text); return; }

                int[] outIdxs = new int[m.OutputColumns.Length];
                // Maps each output column to its position in the input vector, so a predicted
                // increment can be added back onto the matching state entry.
                for (int i = 0; i < outIdxs.Length; i++) outIdxs[i] = Array.IndexOf(m.InputColumns, m.OutputColumns[i]);
                // Becomes -1 when the model has no dt column in its inputs; the dt write below is
                // then skipped.
                int dtIdx = Array.IndexOf(m.InputColumns, m.DtColumn);

                // Works on a copy so baseInput keeps the initial values.
                double[] state = (double[])baseInput.Clone();
                for (int s = 0; s <= steps; s++)
                {
                    double t = tStart + s * h;
                    // The current state is plotted before it is advanced, so output i goes to
                    // chart series i and the first point is the initial value.
                    for (int i = 0; i < outIdxs.Length; i++) nnInferChart.Series[i].Points.AddXY(t, state[outIdxs[i]]);

                    // The last pass only plots, so steps predictions produce steps + 1 points.
                    if (s < steps)
                    {
                        if (dtIdx >= 0) state[dtIdx] = h;
                        double[] delta = m.Predict(state);
                        // Predict returns increments, one for each output column, in the same
                        // order as outIdxs.
                        for (int i = 0; i < outIdxs.Length; i++) state[outIdxs[i]] += delta[i];
                    }
                }
                nnPredictionBox.Text = "已递推积分 " + steps + " 步（固定步长 h = " + h.ToString("G4", CultureInfo.InvariantCulture) + " s），从初值出发模拟整条轨迹；与时间 t 的绝对大小无关。";
            }
            else
            {
                // 全轨迹模式：以 h 为步长在指定时间范围内取点，直接模型预测
                int n = (int)((tEnd - tStart) / h) + 1;
                // Truncated, not rounded: tStart 0, tEnd 1 and h 0.3 give 3 + 1 = 4 points at 0,
                // 0.3, 0.6 and 0.9, so the end time itself may not be sampled.
                if (n > 5000) { StationMessageBox.Show("点数过多（>5000），请缩小时间范围。", Text); return; }

                int tIdx = 0;
                // If no input column is named time, tIdx stays 0 and the first input column
                // receives t.
                for (int i = 0; i < m.InputColumns.Length; i++) if (m.InputColumns[i] == "time") { tIdx = i; break; }

                double[] input = (double[])baseInput.Clone();
                for (int s = 0; s < n; s++)
                {
                    double t = tStart + s * h;
                    // Only the time input changes between predictions; every other input keeps its
                    // base value.
                    input[tIdx] = t;
                    double[] outp = m.Predict(input);
                    for (int i = 0; i < outp.Length; i++) nnInferChart.Series[i].Points.AddXY(t, outp[i]);
                }
                nnPredictionBox.Text = "已绘制轨迹：" + n + " 个点，t 从 " + tStart.ToString("G4", CultureInfo.InvariantCulture) + " 到 " + tEnd.ToString("G4", CultureInfo.InvariantCulture) + " s（其他输入保持不变，仅 t 变化）。";
            }

            // The X axis is pinned to the requested range, and NaN on the Y axis returns it to
            // automatic scaling.
            nnInferChart.ChartAreas[0].AxisX.Minimum = tStart;
            nnInferChart.ChartAreas[0].AxisX.Maximum = tEnd;
            nnInferChart.ChartAreas[0].AxisY.Minimum = double.NaN;
            nnInferChart.ChartAreas[0].AxisY.Maximum = double.NaN;
        }

        private void ToggleCommunicationAutoStart(object sender, EventArgs e)
        {
// Flips the flag, shows the new state on the toggle's text and saves the settings straight away.
savedCommunicationAutoStart = !savedCommunicationAutoStart; autoStartCommunicationSoftware.Text = "自动打开通讯软件："+(savedCommunicationAutoStart?"开启":"关闭"); SaveNamingSettings();
        }

        private static bool IsSelfTestText(string text)
        {
// Ordinal, case-sensitive substring match.
return text.IndexOf("self-test",StringComparison.Ordinal)>=0;
        }

        private void ApplyModelViewMode(object sender, EventArgs e)
        {
 // Both model views get the same mode text and are repainted.
 statusModel.ViewMode=simModel.ViewMode=modelView.Text; statusModel.Invalidate(); simModel.Invalidate();
        }

        private void RefreshNamingPreview(object sender, EventArgs e)
        {
UpdateNamingPreview();
        }

        private void ApplyThemeSelection(object sender, EventArgs e)
        {
// SelectedIndex 1 passes true to ApplyTheme; any other index passes false. The choice is saved
// straight away.
ApplyTheme(themeBox.SelectedIndex==1); SaveNamingSettings();
        }

        private void PublishLiveSample(Sample s)
        {
// A sample with no updated fields is not published.
if (s.UpdatedMask == 0) return;
            // The source is named after the port while the port is open, and after a fixed label
            // otherwise.
            telemetryHub.Publish(s, TelemetrySourceKind.LiveSerial, serial.IsOpen ? serial.PortName : "实时串口");
        }

        private void FlushUserDataNamesTick(object sender, EventArgs e)
        {
FlushUserDataNames();
        }

        private void DisposeUserNameTimerOnClosed(object sender, FormClosedEventArgs e)
        {
// The timer is stopped before it is disposed, and transitions are finished as the form goes away.
userNameRefreshTimer.Stop();
userNameRefreshTimer.Dispose();
FinishPageTransitions();
        }

        private void FinishTransitionsWhenMinimized(object sender, EventArgs e)
        {
// Transitions are finished only when the window has just become minimized.
if(WindowState==FormWindowState.Minimized)FinishPageTransitions();
        }

        private void FinishTransitionsAfterFirstFrame(object sender, EventArgs e)
        {
            // Has no effect until the startup first frame is ready.
            if (startupFirstFrameReady) FinishPageTransitions();
        }

        private void RestartSimulationClockIfRunning(object sender, EventArgs e)
        {
            // The playback clock restarts only while the simulation timer is running.
            if (simulationTimer.Enabled) RestartSimulationPlaybackClock();
        }

        private void ApplyDebouncedResize(object sender, EventArgs e)
        {
            // Stopped at once, so the debounce fires a single time per burst of resize events.
            resizeTimer.Stop();
            Panel page;
            if (pages.TryGetValue(currentPageName, out page) && !page.IsDisposed)
            {
                // The page is never smaller than 640 by 480: a 500 by 300 client area still gives
                // a 640 by 480 page.
                page.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                page.PerformLayout();
                page.Invalidate(false);
            }
                        // Here fonts are applied after the page bounds are set; ReflowCurrentPage
                        // applies them before.
                        ApplyResponsiveFonts();
            QueueViewWarmup();
        }

        private void WarmupTimerTick(object sender, EventArgs e)
        {
            // Stopped while the step runs, so a slow step cannot be followed by a second tick.
            pageWarmupTimer.Stop();
            try
            {
                WarmNextView();
            }
            finally
            {
                // The finally block reschedules even when WarmNextView throws. The timer restarts
                // only when the form is not closing and a page or tab warmup is queued or the
                // startup animation is still waiting to be revealed.
                pageWarmupTimer.Stop();
                if (!formClosing && (pageWarmupQueue.Count > 0 || tabWarmupQueue.Count > 0 || startupAnimation != null && !startupRevealed))
                    pageWarmupTimer.Start();
            }
        }
private void OnWindowResize(object sender, EventArgs e)
        {
if(formClosing)return;
FormWindowState currentState=WindowState;
// True only on the change from minimized to another state; the observed state is updated right
// after for the next event.
bool restored=lastObservedWindowState==FormWindowState.Minimized && currentState!=FormWindowState.Minimized;
lastObservedWindowState=currentState;

// Do not touch page geometry, fonts or transition layers on every resize frame;
// perform one debounced rebuild only after the window has stopped changing.
resizeTimer.Stop();
// Each resize event restarts the countdown, so the debounced rebuild waits until the events stop.
resizeTimer.Start();
// BeginInvoke needs a window handle, so the delayed reflow is posted only once the handle exists.
if(restored && IsHandleCreated)
{
// After a restore from minimized, reflow the visible page one message later.
BeginInvoke((MethodInvoker)ReflowVisiblePageAfterWindowRestore);
}
        }

        /// <summary>
        /// Immediate version of the debounced rebuild: it cancels a pending resizeTimer tick,
        /// applies fonts first, lays out the current page and also repaints content.
        /// </summary>
        private void ReflowCurrentPage(object sender, EventArgs e)
        {
            if (formClosing) return;
            resizeTimer.Stop();
            ApplyResponsiveFonts();
            Panel page;
            if (pages.TryGetValue(currentPageName, out page) && !page.IsDisposed)
            {
                page.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                page.PerformLayout();
                page.Invalidate(false);
            }
            content.Invalidate(false);
            QueueViewWarmup();
        }

        private void OnFormClosingCleanup(object sender, FormClosingEventArgs e)
        {
// Set first, so the resize and warmup handlers stop doing work while shutdown runs.
formClosing=true;
            if(startupAnimation!=null)startupAnimation.CloseAfterReveal();
// Timers are stopped before the settings are saved and the port is closed; any error from closing
// the serial port is ignored so the rest of the cleanup still runs.
uiTimer.Stop();simulationTimer.Stop();resizeTimer.Stop();buttonMotionTimer.Stop();toastMotionTimer.Stop(); pageWarmupTimer.Stop(); serialReconnectTimer.Stop(); SaveNamingSettings(); try{if(serial.IsOpen)serial.Close();}catch{}
StopCameraRecording(false);
DisconnectCamera();
if(csvWriter!=null)csvWriter.Dispose(); NnStopAllCollections(true);
        }

        private void ScrollWaveChartBelowImport()
        {
// Scrolls to just below the import button; the vertical position is never negative.
waveChartViewport.AutoScrollPosition = new Point(0, Math.Max(0, waveMultiImportButton.Bottom));
        }

        private static bool IsUserWaveSeries(Series series)
        {
            // Series whose names start with two underscores or with MultiTeeSeries are excluded.
            return !series.Name.StartsWith("__") && !series.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal);
        }

        private bool IsWaveCompareCurveChecked(int index)
        {
            return waveCompareCurves.GetItemChecked(index);
        }

        private bool IsBoardParameterNonInteger(DataGridViewRow row)
        {
            return !BoardParameterIsInteger(row);
        }

        private static string BoardParameterName(DataGridViewRow row)
        {
            // Convert.ToString turns a null cell value into an empty string.
            return Convert.ToString(row.Cells["Parameter"].Value);
        }

        private static bool IsBatchColorSelectAllButton(Button button)
        {
            // Buttons are matched by their Name property, not by their text.
            return button.Name == "BatchColorSelectAll";
        }

        private static bool IsBoardParameterIncluded(DataGridViewRow row)
        {
            // Convert.ToBoolean returns false for a null cell value.
            return Convert.ToBoolean(row.Cells["Include"].Value);
        }

        private static bool IsBatchColorSelectNoneButton(Button button)
        {
            return button.Name == "BatchColorSelectNone";
        }

        private static bool IsApplyBatchColorButton(Button button)
        {
            return button.Name == "ApplyBatchParameterColor";
        }

        private static bool IsResetBatchColorButton(Button button)
        {
            return button.Name == "ResetBatchParameterColor";
        }

        private static bool IsStorageLocationButton(Button button)
        {
            return button.Name == "SelectStorageLocationButton";
        }

        private static bool IsPointAt800(DataPoint point)
        {
            // Exact double comparison on the first Y value.
            return point.YValues[0] == 800d;
        }

        private static bool IsPointAtMinus700(DataPoint point)
        {
            return point.YValues[0] == -700d;
        }

        private static bool IsPointAt900(DataPoint point)
        {
            return point.YValues[0] == 900d;
        }

        private static string TextOf(TextBox box)
        {
            return box.Text;
        }

        private void ApplyThemeToForm(Form form, bool light)
        {
            ApplyThemeToControl(form, light);
        }

        private static bool IsLargeLabel(Label label)
        {
            // The threshold is a font size of 10.4.
            return label.Font.Size >= 10.4f;
        }

        private static bool HasThreeTabs(TabControl tab)
        {
            return tab.TabCount == 3;
        }

        private static bool IsSettingsCategories(TabControl tabs)
        {
            return tabs.Name == "SettingsCategories";
        }

        private static bool IsButtonVisible(Button button)
        {
            return button.Visible;
        }

        private static bool IsNotLabel(Control control)
        {
            return !(control is Label);
        }

        private int BottomParameterRank(DataGridViewRow row)
        {
            // Sort key: names listed in bottomParameters get 1 and all others 0, so an ascending
            // sort puts them last.
            return bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)) ? 1 : 0;
        }

        private int BoardParameterOriginalIndex(DataGridViewRow row)
        {
            int order;
            // Names not found in boardParameterOriginalOrder get int.MaxValue and sort after every
            // known name.
            return boardParameterOriginalOrder.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out order) ? order : int.MaxValue;
        }

        private bool ExceedsAngleAlert(double value)
        {
            return Math.Abs(value) > alertAngleMaximum;
        }

        private bool ExceedsRateAlert(double value)
        {
            return Math.Abs(value) > alertRateMaximum;
        }

        private bool ExceedsAccelerationAlert(double value)
        {
            return Math.Abs(value) > alertAccelerationMaximum;
        }

        private bool ExceedsPwmAlert(double value)
        {
            // NaN and values of zero or below never alert; the bounds are inclusive, so a value
            // equal to alertPwmMinimum or alertPwmMaximum does alert.
            return !double.IsNaN(value) && value > 0d && (value <= alertPwmMinimum || value >= alertPwmMaximum);
        }

        private static double SquareOrZero(double value)
        {
            // NaN counts as zero.
            return double.IsNaN(value) ? 0d : value * value;
        }

        private static string PairKey(KeyValuePair<string, long> pair)
        {
            return pair.Key;
        }

        private Tuple<string[], Dictionary<string, bool>> ListSerialPortsWithDirections()
        {
            Dictionary<string, bool> directions = DetectBluetoothPortDirections();
            // Ports whose detected direction is true come first, then ports are ordered by the
            // number formed from their digits, so COM3 comes before COM12. A name with no digits,
            // or whose digits overflow an int, sorts last within its group.
            string[] ports = SerialPort.GetPortNames()
                .OrderByDescending(name => directions.ContainsKey(name) && directions[name])
                .ThenBy(name =>
                {
                    int number;
                    return int.TryParse(new string(name.Where(char.IsDigit).ToArray()), out number) ? number : int.MaxValue;
                })
                .ToArray();
            return Tuple.Create(ports, directions);
        }

        private static double ToDouble(int value)
        {
            return value;
        }

        private static string FormatRoundTrip(double value)
        {
            // G17 with the invariant culture writes a value that parses back to the same double.
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        private static PointF SamplePlanePoint(Sample sample)
        {
            // Uses longitude and latitude as x and y when GPS is present, and the first two
            // Position entries otherwise; both are narrowed to float.
            return sample.HasGps ? new PointF((float)sample.Longitude, (float)sample.Latitude) : new PointF((float)sample.Position[0], (float)sample.Position[1]);
        }

        private static bool HasStringTag(Series series)
        {
            return series.Tag is string;
        }

        private static string SeriesTagText(Series series)
        {
            // The direct cast throws if Tag is not a string; HasStringTag is the matching check.
            return (string)series.Tag;
        }
    }
}
