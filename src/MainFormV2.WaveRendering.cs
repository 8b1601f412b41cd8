/*
 * Turns telemetry samples into the live readouts, the position path and the waveform chart, and
 * scales that chart's axes. Live frames flow through UpdateLive and AddLivePosition into labels,
 * grids, trend strips and the horizon and model views. While plotting, AppendWave adds points for
 * only the channel groups flagged in each sample's UpdatedMask. For a stopped or loaded recording,
 * RebuildSingleWaveRender covers the visible time window with buckets and draws at most four
 * points per channel in each. Each bucket's first, min, max and last sample come from a cached
 * binary tree of envelopes over waveTelemetry, which ClearWaveData discards and
 * EnsureWaveEnvelopeIndex extends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Picks axis limits, tick interval and label format from the finite values only; NaN and
        /// infinities are dropped first. symmetric centres the axis on zero, and includeZero
        /// stretches the data range to reach zero. fallbackHalfRange sizes the axis when nothing is
        /// left to plot, and sets the minimum spread for flat data.
        /// </summary>
        void SetReadableAxisRange(Axis axis, IEnumerable<double> source, bool symmetric, bool includeZero, double fallbackHalfRange)
        {
            var values = source == null ? new List<double>() :
                source.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToList();

            double minimum;
            double maximum;
            if (values.Count == 0)
            {
                // Empty or all-NaN input gives a ±fallbackHalfRange axis, never narrower than
                // ±0.001, split into about three steps per side.
                var halfRange = Math.Max(0.001, fallbackHalfRange);
                var empty = NiceWaveStep(halfRange / 3.0);
                axis.Minimum = -halfRange;
                axis.Maximum = halfRange;
                axis.Interval = empty;
                axis.LabelStyle.Format = AxisNumberFormat(empty);
                return;
            }

            minimum = values.Min();
            maximum = values.Max();
            if (includeZero)
            {
                // includeZero widens, for example, data from 2 to 8 to the range 0 to 8.
                minimum = Math.Min(0, minimum);
                maximum = Math.Max(0, maximum);
            }

            if (symmetric)
            {
                var halfRange = Math.Max(Math.Abs(minimum), Math.Abs(maximum));
                // All-zero data would give a zero interval, so a tenth of the fallback, at least
                // 0.001, is used as the half range.
                if (halfRange < 0.000000001) halfRange = Math.Max(0.001, fallbackHalfRange * 0.1);
                // The full span of 2 × halfRange is grown by 8 % per side (2.16) and cut into
                // about six steps. If NiceWaveStep returned 2 for a half range of 5, the limits
                // would be ceil(5.4 / 2) × 2 = 6, giving an axis of −6 to 6.
                var symmetricInterval = NiceWaveStep(halfRange * 2.16 / 6.0);
                // The axis keeps at least two intervals on each side of zero.
                var symmetricHalf = Math.Max(symmetricInterval * 2, Math.Ceiling((halfRange * 1.08) / symmetricInterval) * symmetricInterval);
                axis.Minimum = -symmetricHalf;
                axis.Maximum = symmetricHalf;
                axis.Interval = symmetricInterval;
                axis.LabelStyle.Format = AxisNumberFormat(symmetricInterval);
            }
            else
            {
                var range = maximum - minimum;
                // Flat data, such as every value equal to 10, would give a zero-width axis. It is
                // padded by the largest of 8 % of |max| (0.8 here), a tenth of the fallback, and
                // 0.001.
                if (range < 0.000000001)
                {
                    var pad = Math.Max(Math.Abs(maximum) * 0.08, Math.Max(0.001, fallbackHalfRange * 0.1));
                    minimum -= pad;
                    maximum += pad;
                    range = maximum - minimum;
                }
                // The interval aims for about six steps over the range plus 16 %. If NiceWaveStep
                // returned 1 for data from 2 to 8, then pad2 = max(0.35, 0.48) = 0.48, and the
                // limits snap outward to floor(1.52) = 1 and ceil(8.48) = 9.
                var interval = NiceWaveStep(range * 1.16 / 6.0);
                var pad2 = Math.Max(interval * 0.35, range * 0.08);
                axis.Minimum = Math.Floor((minimum - pad2) / interval) * interval;
                axis.Maximum = Math.Ceiling((maximum + pad2) / interval) * interval;
                // Guards against rounding leaving an empty or inverted axis.
                if (axis.Maximum <= axis.Minimum) axis.Maximum = axis.Minimum + interval * 2;
                axis.Interval = interval;
                axis.LabelStyle.Format = AxisNumberFormat(interval);
            }
            axis.LabelStyle.IsStaggered = false;
            axis.MinorGrid.Enabled = false;
        }

        /// <summary>
        /// Time axis with about seven intervals that starts at zero or later and spans at least 1
        /// ms. Turning off auto-fit keeps labels flat and unstaggered, so the chart does not rotate
        /// or hide them as the range changes.
        /// </summary>
        void SetReadableTimeAxis(Axis axis, double minimum, double maximum)
        {
            minimum = Math.Max(0, minimum);
            maximum = Math.Max(minimum + 0.001, maximum);
            var interval = NiceWaveStep((maximum - minimum) / 7.0);
            axis.Minimum = minimum;
            axis.Maximum = maximum;
            axis.Interval = interval;
            axis.LabelStyle.Format = AxisNumberFormat(interval);
            axis.LabelStyle.Angle = 0;
            axis.LabelStyle.IsStaggered = false;
            axis.IsLabelAutoFit = false;
            axis.LabelAutoFitStyle = LabelAutoFitStyles.None;
            axis.LabelStyle.TruncatedLabels = false;
            axis.MinorGrid.Enabled = false;
        }

        /// <summary>
        /// Waveform time axis with a major grid on every label interval. Spans of one second or
        /// more are widened outward to whole seconds. For example, 2.3–14.6 s becomes 2–15 s with a
        /// step of about 12.3 / 12, as picked by NiceWaveStep.
        /// </summary>
        void SetWaveTimeAxis(Axis axis, double minimum, double maximum)
        {
            minimum = Math.Max(0, minimum);
            maximum = Math.Max(minimum + 0.001, maximum);
            var span = maximum - minimum;
            if (span >= 1.0)
            {
                minimum = Math.Floor(minimum);
                maximum = Math.Ceiling(maximum);
            }
            // span is measured before the snapping to whole seconds. Shorter spans aim for ten
            // steps with no step above one second.
            var interval = span < 1.0 ? Math.Min(1.0, NiceWaveStep(span / 10.0)) : NiceWaveStep(span / 12.0);
            axis.Minimum = minimum;
            // Keeps at least one full interval visible even when the snapped span is smaller.
            axis.Maximum = Math.Max(minimum + interval, maximum);
            axis.Interval = interval;
            axis.IntervalOffset = 0;
            axis.LabelStyle.Format = AxisNumberFormat(interval);
            axis.LabelStyle.Angle = 0;
            axis.LabelStyle.IsStaggered = false;
            axis.IsLabelAutoFit = false;
            axis.LabelAutoFitStyle = LabelAutoFitStyles.None;
            axis.LabelStyle.TruncatedLabels = false;
            axis.MajorGrid.Enabled = true;
            axis.MajorGrid.Interval = interval;
            axis.MinorGrid.Enabled = false;
        }

        /// <summary>
        /// Shows one sample across the live labels, grids, trend strips and 3D views. Every grid
        /// write is guarded by a row count, so a grid built with fewer rows is skipped rather than
        /// indexed out of range.
        /// </summary>
        void UpdateLive(Sample s)
        {
            // The flight mode is judged over at most the last 400 telemetry samples, not from this
            // sample alone.
            int startIndex = Math.Max(0, telemetry.Count - 400);
            bool guidedMode = IsGuidedMode(telemetry, startIndex);
            string flightMode = guidedMode ? "制导模式" : "自稳模式";
            liveFlightMode.Text = "飞行模式：" + flightMode;
            liveFlightMode.ForeColor = guidedMode ? Color.Lime : Color.Orange;
            liveRoll.Text = s.Angle[0].ToString("F2") + "°";
            livePitch.Text = s.Angle[1].ToString("F2") + "°";
            liveYaw.Text = s.Angle[2].ToString("F2") + "°";
            liveRate.Text = string.Format("{0:F1} / {1:F1} / {2:F1} °/s", s.Rate[0], s.Rate[1], s.Rate[2]);
            liveAccel.Text = string.Format("{0:F2} / {1:F2} / {2:F2} m/s²", s.Acceleration[0], s.Acceleration[1], s.Acceleration[2]);
            liveTorque.Text = string.Format("{0:F1} / {1:F1} / {2:F1}", s.Torque[0], s.Torque[1], s.Torque[2]);
            // Horizontal speed is the length of the X/Y velocity; 3 and 4 m/s give 5 m/s.
            double horizontalSpeed = Math.Sqrt(s.Velocity[0] * s.Velocity[0] + s.Velocity[1] * s.Velocity[1]);
            flightInfo.Text = string.Format("高度 {0:F2} m    水平速度 {1:F2} m/s    垂直速度 {2:F2} m/s",
                s.Position[2], horizontalSpeed, s.Velocity[2]);
            if (statusGrid.Rows.Count >= 3)
            {
                SetStatusRow(0, string.Format("{0:F2} °", s.Angle[0]), string.Format("{0:F2} °", s.Angle[1]), string.Format("{0:F2} °", s.Angle[2]));
                SetStatusRow(1, string.Format("{0:F2} °/s", s.Rate[0]), string.Format("{0:F2} °/s", s.Rate[1]), string.Format("{0:F2} °/s", s.Rate[2]));
                SetStatusRow(2, string.Format("{0:F3} m/s²", s.Acceleration[0]), string.Format("{0:F3} m/s²", s.Acceleration[1]), string.Format("{0:F3} m/s²", s.Acceleration[2]));
                for (int i = 0; i < 3; i++)
                {
                    // statusTrends is laid out as angles in 0–2, rates in 3–5 and accelerations in
                    // 6–8, one entry per axis.
                    statusTrends[i].AddValue(s.Angle[i]);
                    statusTrends[3 + i].AddValue(s.Rate[i]);
                    statusTrends[6 + i].AddValue(s.Acceleration[i]);
                }
            }
            if (statusDetailGrid.Rows.Count >= 7)
            {
                statusDetailGrid.Rows[0].Cells[2].Value = flightMode;
                statusDetailGrid.Rows[2].Cells[2].Value = s.Position[2].ToString("F2") + " m";
                statusDetailGrid.Rows[3].Cells[2].Value = horizontalSpeed.ToString("F2") + " m/s";
                statusDetailGrid.Rows[4].Cells[2].Value = s.Velocity[2].ToString("F2") + " m/s";
            }
            liveHorizon.Roll = s.Angle[0];
            liveHorizon.Pitch = s.Angle[1];
            liveHorizon.Yaw = s.Angle[2];
            // Do not redraw hidden tab pages.
            if (liveHorizon.Visible) liveHorizon.Invalidate();
            statusModel.Roll = s.Angle[0];
            statusModel.Pitch = s.Angle[1];
            statusModel.Yaw = s.Angle[2];
            statusModel.MoveX = s.Position[0];
            statusModel.MoveY = s.Position[1];
            statusModel.MoveZ = s.Position[2];
            if (statusModel.Visible) statusModel.Invalidate();
        }

        // 位置帧只占批次中的一部分，逐帧记入路径，避免只看批次末帧时丢失轨迹。
        void AddLivePosition(Sample s)
        {
            // Only differential frames change the path. A frame with GPS adds latitude and
            // longitude, while one without GPS adds the local X/Y position instead.
            if (s.HasDifferentialGps)
            {
                if (statusDetailGrid.Rows.Count >= 7) statusDetailGrid.Rows[1].Cells[2].Value = "有效";
                if (s.HasGps)
                {
                    if (statusDetailGrid.Rows.Count >= 7)
                    {
                        statusDetailGrid.Rows[5].Cells[2].Value = s.Latitude.ToString("F7") + " °";
                        statusDetailGrid.Rows[6].Cells[2].Value = s.Longitude.ToString("F7") + " °";
                    }
                    gpsText.Text = gpsPathText.Text = string.Format("差分 GPS：{0:F7}, {1:F7}", s.Latitude, s.Longitude);
                    path.AddGps(s.Latitude, s.Longitude);
                }
                else
                {
                    gpsText.Text = gpsPathText.Text = string.Format("差分位置：X {0:F2} m, Y {1:F2} m", s.Position[0], s.Position[1]);
                    path.AddRelative(s.Position[0], s.Position[1]);
                }
            }
        }

        /// <summary>
        /// Writes the X, Y and Z columns (cells 1–3) of one statusGrid row. Cell 0 is left
        /// unchanged.
        /// </summary>
        void SetStatusRow(int row, string x, string y, string z)
        {
            statusGrid.Rows[row].Cells[1].Value = x;
            statusGrid.Rows[row].Cells[2].Value = y;
            statusGrid.Rows[row].Cells[3].Value = z;
        }

        void ToggleLiveWavePlotting(object sender, EventArgs e)
        {
            // A second press stops plotting and re-applies the wave scale.
            if (liveWavePlotting) { StopLiveWavePlotting(); ApplyWaveScale(); return; }
            liveWavePlotting = true; viewingHistoricalData = false; liveWaveButton.Text = "停止实时绘图";
            SetButtonState(liveWaveButton, "positive");
            // Clearing happens inside BeginInit and SuspendLayout, so the chart is not repainted
            // once for each emptied series.
            waveChart.SuspendLayout();
            waveChart.BeginInit();
            try { ClearWaveData(); }
            finally { waveChart.EndInit(); waveChart.ResumeLayout(false); }
            liveWaveStartTime = double.NaN; lastWaveScaleUpdateMs = -1000;
            waveChart.Invalidate(false);
            // A camera recording started here passes true. StopLiveWavePlotting stops the camera
            // only when cameraRecordingStartedWithWave is set, so a recording started on its own
            // keeps running.
            if (cameraWaveSync.Checked && !cameraRecording) StartCameraRecording(true);
        }

        /// <summary>
        /// Writes the samples already plotted to a TEE file with times rebased so the first sample
        /// is at 0 s. It then adds that file to the comparison list unless a wave with the same
        /// path, compared case-insensitively, is already listed.
        /// </summary>
        void SaveCurrentTee(object sender, EventArgs e)
        {
            if (waveTelemetry.Count == 0)
            {
                StationMessageBox.Show("当前还没有已绘出的波形，请先开始实时绘图或读取 TEE 文件。", Text);
                return;
            }
            string filePath = ChooseOutputFile(Path.Combine(dataDir, "波形"), ".tee", "真实波形", "TEE 遥测波形");
            if (string.IsNullOrEmpty(filePath)) return;
            try
            {
                // ToList copies the sample list, so samples appended while the file is written do
                // not enter this file.
                var snapshot = waveTelemetry.ToList();
                double firstTime = snapshot[0].T;
                using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine("# WaterRocket TEE v2 - snapshot of the waveform already plotted on screen");
                    WriteRawDataHeader(writer, true);
                    foreach (var sample in snapshot)
                        writer.WriteLine(TeeLine(CloneSampleAtTime(sample, Math.Max(0.0, sample.T - firstTime))));
                }
                if (!teeComparisonWaves.Any(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
                {
                    teeComparisonWaves.Add(new TeeComparisonWave { Name = Path.GetFileNameWithoutExtension(filePath), FilePath = filePath,
                        Samples = snapshot.Select(x => CloneSampleAtTime(x, Math.Max(0.0, x.T - firstTime))).ToList(), Quantity = 0 });
                    // Passes the index of the wave just added, which is the last entry.
                    RefreshMultiTeeFileList(teeComparisonWaves.Count - 1);
                }
                ShowSuccessNotice("当前已绘波形已保存：\n" + filePath);
            }
            catch (Exception ex) { StationMessageBox.Show("无法保存当前 TEE 波形：" + ex.Message, Text); }
        }

        void StopLiveWavePlotting()
        {
            liveWavePlotting = false;
            // Rebuilds the chart from the envelope index before the live start time is cleared.
            RebuildSingleWaveRenderForCurrentView();
            liveWaveStartTime = double.NaN;
            liveWaveButton.Text = "开始实时绘图";
            SetButtonState(liveWaveButton, "normal");
            if (cameraRecording && cameraRecordingStartedWithWave) StopCameraRecording(false);
        }

        /// <summary>
        /// Deep copy of a sample with a new time. Array.Copy writes into the clone's own arrays, so
        /// a new Sample must already hold arrays at least as long as these counts (3, 4 for Pwm, 12
        /// for UserData, 10 for Sbus).
        /// </summary>
        Sample CloneSampleAtTime(Sample source, double time)
        {
            var clone = new Sample { T = time, Latitude = source.Latitude, Longitude = source.Longitude, HasGps = source.HasGps,
                HasDifferentialGps = source.HasDifferentialGps, HasSbus = source.HasSbus, FrameId = source.FrameId, UpdatedMask = source.UpdatedMask };
            Array.Copy(source.Angle, clone.Angle, 3); Array.Copy(source.Setpoint, clone.Setpoint, 3);
            Array.Copy(source.Rate, clone.Rate, 3); Array.Copy(source.Servo, clone.Servo, 3);
            Array.Copy(source.Torque, clone.Torque, 3); Array.Copy(source.Position, clone.Position, 3);
            Array.Copy(source.Velocity, clone.Velocity, 3); Array.Copy(source.Acceleration, clone.Acceleration, 3);
            Array.Copy(source.Control, clone.Control, 3); Array.Copy(source.Pwm, clone.Pwm, 4);
            Array.Copy(source.Mag, clone.Mag, 3); Array.Copy(source.UserData, clone.UserData, 12);
            Array.Copy(source.Sbus, clone.Sbus, 10); return clone;
        }

        /// <summary>
        /// Adds one live sample to the chart. A zero UpdatedMask means every channel is new.
        /// Otherwise bits 0–3 select the angle, rate, acceleration and torque triples, bits 8–19
        /// the twelve user channels, bit 20 the four PWM outputs and bit 21 the magnetometer.
        /// </summary>
        void AppendWave(Sample s, bool updateDensity = true)
        {
            bool allFrameChannels = s.UpdatedMask == 0;
            for (int i = 0; i < 3; i++)
            {
                if (allFrameChannels || (s.UpdatedMask & 1) != 0)
                    waveChart.Series[i].Points.AddXY(s.T, s.Angle[i]);
                if (allFrameChannels || (s.UpdatedMask & 2) != 0)
                    waveChart.Series[3 + i].Points.AddXY(s.T, s.Rate[i]);
                if (allFrameChannels || (s.UpdatedMask & 4) != 0)
                    waveChart.Series[6 + i].Points.AddXY(s.T, s.Acceleration[i]);
                if (allFrameChannels || (s.UpdatedMask & 8) != 0)
                    waveChart.Series[9 + i].Points.AddXY(s.T, s.Torque[i]);
            }
            for (int i = 0; i < 12; i++)
                if (allFrameChannels || (s.UpdatedMask & (1 << (8 + i))) != 0)
                    waveChart.Series[12 + i].Points.AddXY(s.T, s.UserData[i]);
            if (allFrameChannels || (s.UpdatedMask & (1 << 20)) != 0)
                for (int i = 0; i < 4; i++) waveChart.Series[24 + i].Points.AddXY(s.T, s.Pwm[i]);
            if (allFrameChannels || (s.UpdatedMask & (1 << 21)) != 0)
                for (int i = 0; i < 3; i++) waveChart.Series[28 + i].Points.AddXY(s.T, s.Mag[i]);
            if (updateDensity)
            {
                int pointCount = WaveMaximumPointCount();
                // Point counts of 1, 201 and 501 are where UpdateWaveRenderingDensity changes
                // style: markers on, markers off above 200, and FastLine above 500. Restyling only
                // there avoids walking every series on each sample.
                if (pointCount == 1 || pointCount == 201 || pointCount == 501)
                    UpdateWaveRenderingDensity(pointCount);
            }
        }

        /// <summary>
        /// Binary search for the first waveTelemetry index whose T is not below time, or Count if
        /// there is none. It relies on samples being in time order; for times 0, 1, 2, 3 and a time
        /// of 1.5 it returns 2.
        /// </summary>
        int WaveSampleLowerBound(double time)
        {
            int low = 0, high = waveTelemetry.Count;
            while (low < high)
            {
                int middle = low + ((high - low) >> 1);
                if (waveTelemetry[middle].T < time) low = middle + 1; else high = middle;
            }
            return low;
        }

        /// <summary>
        /// Redraws the window the scroll bar or zoom is showing. For data from 0 to 100 s, a 10 s
        /// span and the scroll bar at its midpoint, the window is 45–55 s. A margin of at least one
        /// second (44–56 s here) keeps small pans from showing unrendered edges.
        /// </summary>
        void RebuildSingleWaveRenderForCurrentView()
        {
            if (IsMultiTeeMode || waveTelemetry.Count == 0 || waveChart.IsDisposed) return;
            double firstTime = waveTelemetry[0].T, lastTime = waveTelemetry[waveTelemetry.Count - 1].T;
            double span = Math.Max(0.001, (double)xSpan.Value);
            double scrollable = Math.Max(0.0, lastTime - firstTime - span);
            double min = scrollable <= 0 ? firstTime : firstTime + scrollable * waveScroll.Value / Math.Max(1, waveScroll.Maximum);
            double max = Math.Min(lastTime, min + span);
            double marginSeconds = Math.Max(1.0, span * 0.08);
            // A zoomed visible chart area overrides the scroll-bar window.
            var zoomed = waveChart.ChartAreas.Cast<ChartArea>().FirstOrDefault(a => a.Visible && a.AxisX.ScaleView.IsZoomed);
            if (zoomed != null)
            {
                min = zoomed.AxisX.ScaleView.ViewMinimum;
                max = zoomed.AxisX.ScaleView.ViewMaximum;
            }
            // About two points per pixel of chart width, kept between 400 and 2000.
            int desiredPoints = Math.Max(400, Math.Min(2000, waveChart.ClientSize.Width * 2));
            RebuildSingleWaveRender(Math.Max(firstTime, min - marginSeconds), Math.Min(lastTime, max + marginSeconds), desiredPoints);
        }

        // 24 rendered analog channels followed by four PWM and three magnetometer channels.
        double WaveChannelValue(Sample s, int c)
        {
            // Maps channel index c to its sample field. Any index of 28 or more falls through to
            // Mag, so c must stay below 31.
            if (c < 3) return s.Angle[c];
            if (c < 6) return s.Rate[c - 3];
            if (c < 9) return s.Acceleration[c - 6];
            if (c < 12) return s.Torque[c - 9];
            if (c < 24) return s.UserData[c - 12];
            if (c < 28) return s.Pwm[c - 24];
            return s.Mag[c - 28];
        }

        bool WaveChannelUpdated(Sample s, int c)
        {
            // Channel to UpdatedMask bit, matching AppendWave. Channels 0–11 share one bit per
            // triple (c / 3), user channels 12–23 use bits 8–19 (c − 4), PWM uses bit 20 and the
            // magnetometer bit 21. Non-finite values count as not updated, so they never become an
            // envelope extreme.
            int bit = c < 12 ? c / 3 : c < 24 ? c - 4 : c < 28 ? 20 : 21;
            double v = WaveChannelValue(s, c);
            return (s.UpdatedMask == 0 || (s.UpdatedMask & (1 << bit)) != 0) &&
                !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Folds one sample into an envelope that stores sample indexes, not values, per channel. A
        /// negative First means the channel has no valid sample yet, so the first valid one sets
        /// First, Min and Max together.
        /// </summary>
        void AddEnvelopeSample(WaveEnvelope target, int index)
        {
            var sample = waveTelemetry[index];
            for (int c = 0; c < WaveChannelCount; c++)
            {
                if (!WaveChannelUpdated(sample, c)) continue;
                if (target.First[c] < 0) target.First[c] = target.Min[c] = target.Max[c] = index;
                target.Last[c] = index;
                double value = WaveChannelValue(sample, c);
                if (value < WaveChannelValue(waveTelemetry[target.Min[c]], c)) target.Min[c] = index;
                if (value > WaveChannelValue(waveTelemetry[target.Max[c]], c)) target.Max[c] = index;
            }
        }

        /// <summary>
        /// Merges a later envelope into target. source must cover samples after target's, because
        /// Last is simply replaced while First is taken only when target is still empty.
        /// </summary>
        void MergeEnvelope(WaveEnvelope target, WaveEnvelope source)
        {
            for (int c = 0; c < WaveChannelCount; c++)
            {
                if (source.First[c] < 0) continue;
                if (target.First[c] < 0) {
                    target.First[c] = source.First[c]; target.Min[c] = source.Min[c]; target.Max[c] = source.Max[c];
                }
                target.Last[c] = source.Last[c];
                if (WaveChannelValue(waveTelemetry[source.Min[c]], c) < WaveChannelValue(waveTelemetry[target.Min[c]], c))
                    target.Min[c] = source.Min[c];
                if (WaveChannelValue(waveTelemetry[source.Max[c]], c) > WaveChannelValue(waveTelemetry[target.Max[c]], c))
                    target.Max[c] = source.Max[c];
            }
        }

        /// <summary>
        /// Extends the envelope tree to every sample. Level 0 holds one envelope per
        /// WaveEnvelopeBlockSize samples, and each higher level merges two neighbours below it. The
        /// whole tree is rebuilt if the list shrank or its first sample object changed, which means
        /// earlier samples were removed or replaced.
        /// </summary>
        void EnsureWaveEnvelopeIndex()
        {
            if (waveTelemetry.Count == 0) return;
            if (waveEnvelopeIndexed > waveTelemetry.Count ||
                !ReferenceEquals(waveEnvelopeFirstSample, waveTelemetry[0])) {
                waveEnvelopeLevels.Clear();
                waveEnvelopeIndexed = 0;
                waveEnvelopeFirstSample = waveTelemetry[0];
            }
            if (waveEnvelopeLevels.Count == 0) waveEnvelopeLevels.Add(new List<WaveEnvelope>());
            while (waveEnvelopeIndexed < waveTelemetry.Count)
            {
                int index = waveEnvelopeIndexed++;
                int blockIndex = index / WaveEnvelopeBlockSize;
                if (index % WaveEnvelopeBlockSize == 0) waveEnvelopeLevels[0].Add(new WaveEnvelope());
                AddEnvelopeSample(waveEnvelopeLevels[0][blockIndex], index);
                // Works like a binary counter. After the fourth full block, end = 4: blocks 2 and
                // 3 merge into level-1 entry 1, then end = 2 merges level-1 entries 0 and 1 into
                // level-2 entry 0, and end = 1 stops.
                if (waveEnvelopeIndexed % WaveEnvelopeBlockSize == 0)
                {
                    int end = waveEnvelopeIndexed / WaveEnvelopeBlockSize, level = 0;
                    while (end % 2 == 0)
                    {
                        if (waveEnvelopeLevels.Count <= level + 1) waveEnvelopeLevels.Add(new List<WaveEnvelope>());
                        var parent = new WaveEnvelope();
                        MergeEnvelope(parent, waveEnvelopeLevels[level][end - 2]);
                        MergeEnvelope(parent, waveEnvelopeLevels[level][end - 1]);
                        waveEnvelopeLevels[++level].Add(parent);
                        end /= 2;
                    }
                }
            }
        }

        /// <summary>
        /// Envelope of samples from begin up to, but not including, end. Unaligned or short
        /// stretches are added sample by sample. From an aligned start it climbs to the largest
        /// whole tree node that still fits. With a block size B and a range of 0 to 5B, it merges
        /// the level-2 node for 0–4B and then level-0 block 4.
        /// </summary>
        WaveEnvelope QueryWaveEnvelope(int begin, int end)
        {
            var result = new WaveEnvelope();
            while (begin < end)
            {
                if (begin % WaveEnvelopeBlockSize != 0 || end - begin < WaveEnvelopeBlockSize)
                {
                    AddEnvelopeSample(result, begin++);
                    continue;
                }
                int block = begin / WaveEnvelopeBlockSize, level = 0, length = WaveEnvelopeBlockSize;
                while (level + 1 < waveEnvelopeLevels.Count && block % 2 == 0 && (long)length * 2 <= end - begin)
                {
                    block /= 2;
                    length *= 2;
                    level++;
                }
                MergeEnvelope(result, waveEnvelopeLevels[level][block]);
                begin += length;
            }
            return result;
        }

        /// <summary>
        /// Clears the data series and redraws the window from minimum to maximum as buckets of
        /// equal time. Each bucket gives every enabled channel at most four points (first, min,
        /// max, last) in index order. A request for 2000 samples makes 500 buckets and at most 2000
        /// points per channel, whatever the recording length.
        /// </summary>
        void RebuildSingleWaveRender(double minimum, double maximum, int maximumSamples)
        {
            if (waveTelemetry.Count == 0 || IsMultiTeeMode) return;
            int first = WaveSampleLowerBound(minimum);
            // The tiny offset includes a sample lying exactly at maximum. The clamp always draws
            // at least one sample and never reads past the list.
            int pastLast = WaveSampleLowerBound(maximum + 1.0e-9);
            pastLast = Math.Min(waveTelemetry.Count, Math.Max(first + 1, pastLast));
            EnsureWaveEnvelopeIndex();
            int targetBuckets = Math.Max(1, Math.Max(100, maximumSamples) / 4);
            waveChart.BeginInit();
            try
            {
                foreach (Series series in waveChart.Series)
                    if (!series.Name.StartsWith("__") && !series.Name.StartsWith("MultiTeeSeries", StringComparison.Ordinal))
                        series.Points.Clear();
                int start = first;
                for (int b = 0; b < targetBuckets && start < pastLast; b++)
                {
                    // The last bucket runs to pastLast, so rounding in the time split cannot drop
                    // the final samples. A bucket holding no samples is skipped.
                    int stop = b == targetBuckets - 1 ? pastLast :
                        Math.Min(pastLast, WaveSampleLowerBound(minimum + (maximum - minimum) * (b + 1) / targetBuckets));
                    if (stop <= start) continue;
                    var envelope = QueryWaveEnvelope(start, stop);
                    start = stop;
                    for (int c = 0; c < WaveChannelCount; c++)
                    {
                        if (!waveChart.Series[c].Enabled || envelope.First[c] < 0) continue;
                        var indexes = new[] { envelope.First[c], envelope.Min[c], envelope.Max[c], envelope.Last[c] };
                        Array.Sort(indexes);
                        int last = -1;
                        foreach (int index in indexes)
                        {
                            // Sorting and skipping repeats stops a sample that is both first and
                            // min, for example, from being added twice.
                            if (index == last) continue; last = index;
                            waveChart.Series[c].Points.AddXY(waveTelemetry[index].T, WaveChannelValue(waveTelemetry[index], c));
                        }
                    }
                }
            }
            finally { waveChart.EndInit(); }
            UpdateWaveRenderingDensity(WaveMaximumPointCount());
            waveChart.Invalidate(false);
        }

        /// <summary>
        /// Largest point count among the data series, ignoring "__" helper series.
        /// </summary>
        int WaveMaximumPointCount()
        {
            int maximum = 0;
            foreach (Series series in waveChart.Series)
                if (!series.Name.StartsWith("__") && series.Points.Count > maximum) maximum = series.Points.Count;
            return maximum;
        }

        /// <summary>
        /// Markers only for 1–200 points; FastLine only above 500 points and only for solid series,
        /// because dashed series stay as Line.
        /// </summary>
        void UpdateWaveRenderingDensity(int pointCount)
        {
            bool showMarkers = pointCount > 0 && pointCount <= 200;
            bool useFastLineRenderer = pointCount > 500;
            foreach (var series in waveChart.Series)
            {
                if (series.Name.StartsWith("__")) continue;
                series.MarkerStyle = showMarkers ? MarkerStyle.Circle : MarkerStyle.None;
                series.MarkerSize = showMarkers ? 3 : 0;
                series.ChartType = useFastLineRenderer && series.BorderDashStyle == ChartDashStyle.Solid ? SeriesChartType.FastLine : SeriesChartType.Line;
                series.BorderWidth = Math.Max(1, (int)waveLineWidth.Value);
            }
        }

        /// <summary>
        /// Along with the samples, the envelope tree is dropped, because its indexes would point at
        /// samples that no longer exist.
        /// </summary>
        void ClearWaveData()
        {
            waveTelemetry.Clear();
            waveEnvelopeLevels.Clear();
            waveEnvelopeIndexed = 0;
            waveEnvelopeFirstSample = null;
            ClearChart(waveChart);
            waveScroll.Value = waveScroll.Maximum;
            waveScroll.Enabled = false;
            waveScrollPanel.Visible = false;
            liveWaveStartTime = double.NaN;
            // Both timestamps go back to −1000 along with the start time.
            lastWaveScaleUpdateMs = lastWaveRenderRebuildMs = -1000;
        }

        /// <summary>
        /// Empties every series of any chart. For waveChart it also resets zoom, ignoring any
        /// exception, and clears the marker readout and the show-all state, then restores
        /// sparse-point styling and the axes.
        /// </summary>
        void ClearChart(Chart c)
        {
            foreach (Series series in c.Series) series.Points.Clear();
            if (!ReferenceEquals(c, waveChart)) return;
            foreach (ChartArea area in waveChart.ChartAreas)
            {
                try { area.AxisX.ScaleView.ZoomReset(0); area.AxisY.ScaleView.ZoomReset(0); }
                catch { }
            }
            waveMarkerTime = waveMarkerValue = double.NaN;
            waveMarkerAreaName = waveMarkerReadout = ""; waveShowingAllData = false;
            if (waveShowAllButton != null) waveShowAllButton.Text = "显示全部数据";
            UpdateWaveRenderingDensity(0);
            EnsureWaveAxes();
        }

        /// <summary>
        /// Stores the chosen program path both in the text box and in
        /// savedCommunicationSoftwarePath, then logs the import. Cancel changes nothing.
        /// </summary>
        void SelectCommunicationSoftware(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog {
                Filter = "通讯软件|*.exe|所有文件|*.*",
                Title = "选择外部通讯软件" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            communicationSoftwarePath.Text = dialog.FileName;
            savedCommunicationSoftwarePath = dialog.FileName;
            communicationSoftwareState.Text = "外部通讯软件：已导入";
            AppendCommunicationLog("已导入外部通讯软件：" + dialog.FileName);
        }

        bool IsHcPcPath(string path)
        {
            // Matches on the file name alone, case-insensitively; a null path counts as an empty
            // name.
            return Path.GetFileName(path ?? "").StartsWith("HC-PC", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads another window's text through WM_GETTEXTLENGTH and WM_GETTEXT. The buffer is
        /// length + 2, kept between 64 and 200000, so longer text is cut short. A zero handle
        /// returns "".
        /// </summary>
        string NativeWindowText(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return "";
            int length = (int)SendMessage(handle, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
            var buffer = new StringBuilder(Math.Max(64, Math.Min(200000, length + 2)));
            SendMessage(handle, WM_GETTEXT, (IntPtr)buffer.Capacity, buffer);
            return buffer.ToString();
        }

        string NativeClassName(IntPtr handle)
        {
            // Window class names are read into a fixed 256-character buffer.
            var buffer = new StringBuilder(256);
            GetClassName(handle, buffer, buffer.Capacity);
            return buffer.ToString();
        }

    }
}
