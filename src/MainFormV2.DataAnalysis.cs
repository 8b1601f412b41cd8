/*
 * Parses recorded flight CSV tables into Sample lists, charts them, fills a metric grid, and
 * records live board samples to CSV at a capped rate. ImportAnalysis drives the analysis path:
 * LoadTable parses the file and publishes the rows to telemetryHub, the chart is plotted,
 * IsGuidedMode picks how angle metrics are computed, and FillMetrics fills the grid with
 * ApplyPwmFeedbackMetric supplying the servo columns. Recording shares csvLock and its timing
 * fields between ToggleCsvRecording, which opens the writer and resets them, and
 * TryWriteRealtimeCsv, which writes nothing until recording has been started.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO.Ports;
using System.Globalization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Throws if the file has no header line or no data rows, or lacks any of the time, roll,
        /// pitch or yaw columns. Header names are trimmed and lowercased, so matching ignores case
        /// and padding.
        /// </summary>
        internal List<Sample> LoadTable(string file)
        {   var S=new List<Sample>();
            // The first line that is neither blank nor starting with '#' is taken as the header.
            // Required angles and time default to 0 when a cell is missing or unparsable, while
            // optional quantities use NaN so later metrics can show NULL.
            using(var r=new StreamReader(file,Encoding.UTF8,true,65536)){string H=null,l;while((l=r.ReadLine())!=null){if(l.TrimStart().StartsWith("#")||l.Trim().Length==0)continue;H=l;break;}if(H==null)throw new Exception("文件中没有有效数据");var h=H.Split(',').Select(x=>x.Trim().ToLowerInvariant()).ToArray();int T=Col(h,"time","t","时间"),R=Col(h,"roll","rol","横滚"),P=Col(h,"pitch","pit","俯仰"),Y=Col(h,"yaw","偏航");if(T<0||R<0||P<0||Y<0)throw new Exception("必须包含 time、roll、pitch、yaw 列");
            // Optional engineering columns.
            int[] EA={Col(h,"target_roll"),Col(h,"target_pitch"),Col(h,"target_yaw")},ER={Col(h,"rate_roll"),Col(h,"rate_pitch"),Col(h,"rate_yaw")},EL={Col(h,"accel_x","acceleration_x","acceleration_x_m_s2"),Col(h,"accel_y","acceleration_y","acceleration_y_m_s2"),Col(h,"accel_z","acceleration_z","acceleration_z_m_s2")},EC={Col(h,"torque_roll"),Col(h,"torque_pitch"),Col(h,"torque_yaw")},EV={Col(h,"vx"),Col(h,"vy"),Col(h,"vz")},EP={Col(h,"position_x_m","position_x","pos_x"),Col(h,"position_y_m","position_y","pos_y"),Col(h,"position_z_m","position_z","pos_z","altitude","高度")},EU=Enumerable.Range(1,12).Select(i=>Col(h,"user"+i,"user_data_"+i)).ToArray(),EPWM={Col(h,"pwm_pe9_us"),Col(h,"pwm_pe11_us"),Col(h,"pwm_pd12_us"),Col(h,"pwm_pd13_us")},EMAG={Col(h,"mag_x"),Col(h,"mag_y"),Col(h,"mag_z")},ERC=Enumerable.Range(1,10).Select(i=>Col(h,"sbus"+i,"rc"+i)).ToArray();int ESBUS=Col(h,"sbus_active","sbus"),GL=Col(h,"latitude","lat","纬度"),GO=Col(h,"longitude","lon","经度"),FID=Col(h,"frame_id"),UMASK=Col(h,"updated_mask");
            while((l=r.ReadLine())!=null){if(l.Trim().Length==0||l.TrimStart().StartsWith("#"))continue;var v=l.Split(',');var s=new Sample{T=D(v,T)};s.Angle[0]=D(v,R);s.Angle[1]=D(v,P);s.Angle[2]=D(v,Y);for(int i=0;i<3;i++){s.Setpoint[i]=DN(v,EA[i]);s.Rate[i]=DN(v,ER[i]);s.Acceleration[i]=DN(v,EL[i]);s.Torque[i]=DN(v,EC[i]);s.Velocity[i]=D(v,EV[i]);s.Position[i]=D(v,EP[i]);}for(int i=0;i<12;i++)s.UserData[i]=DN(v,EU[i]);for(int i=0;i<4;i++)s.Pwm[i]=DN(v,EPWM[i]);for(int i=0;i<3;i++)s.Mag[i]=DN(v,EMAG[i]);s.HasSbus=D(v,ESBUS)>0.5;for(int i=0;i<10;i++)s.Sbus[i]=(int)D(v,ERC[i]);
            // Missing setpoints are derived from the SBUS stick channels.
            if(s.HasSbus)
            {
                // Stick channels 2, 3 and 1 map to roll, pitch and yaw; 1500 is centre and each
                // 500 of travel is 45 units, clamped to ±45. Example: Sbus[2]=1750 gives
                // (250)*45/500 = 22.5 roll; 2100 gives 54, clamped to 45.
                int[] sticks={2,3,1};for(int axis=0;axis<3;axis++)if(double.IsNaN(s.Setpoint[axis]))s.Setpoint[axis]=Math.Max(-45.0,Math.Min(45.0,(s.Sbus[sticks[axis]]-1500.0)*45.0/500.0));
            }
            // GPS counts only when both columns exist and both values are non-zero; a position X
            // or Y column alone also sets HasDifferentialGps. Missing frame or mask columns read
            // as 0.
            s.Latitude=D(v,GL);s.Longitude=D(v,GO);s.HasGps=GL>=0&&GO>=0&&s.Latitude!=0&&s.Longitude!=0;s.HasDifferentialGps=s.HasGps||EP[0]>=0||EP[1]>=0;s.FrameId=(int)D(v,FID);s.UpdatedMask=(int)D(v,UMASK);
            // Frame ID 240 without PWM columns: the user-data slots are
            // imported as PWM channels.
            if(s.FrameId==240&&EPWM[0]<0){for(int i=0;i<4;i++)s.Pwm[i]=s.UserData[i];s.UpdatedMask=0x00100000;}
            // Rows are appended in file order; nothing sorts them by time, and the metric loops
            // clamp negative time steps to zero.
            S.Add(s);
            }
            }
            // Publishing happens only after the whole file parsed, so a file that throws midway
            // sends nothing to the hub.
            if(S.Count==0)throw new Exception("文件中没有有效数据行");
            telemetryHub.PublishRange(S,TelemetrySourceKind.ReplayFile,file);
            return S;
        }
        /// <summary>
        /// Col returns the first header index matching any alias, or -1; with duplicate headers the
        /// first wins. D and DN differ only in their fallback, 0 versus NaN, and both accept an
        /// index of -1 or past the end of a short row.
        /// </summary>
        private int Col(string[] h,params string[] n){for(int i=0;i<h.Length;i++)if(n.Contains(h[i]))return i;return-1;}private double D(string[] v,int i){double x;return i>=0&&i<v.Length&&double.TryParse(v[i],NumberStyles.Float,CultureInfo.InvariantCulture,out x)?x:0;}private double DN(string[] v,int i){double x;return i>=0&&i<v.Length&&double.TryParse(v[i],NumberStyles.Float,CultureInfo.InvariantCulture,out x)?x:double.NaN;}
        /// <summary>
        /// Needs the two named chart areas and at least six series, with series 0–2 holding angles
        /// and 3–5 acceleration. A SelectedIndex of 0 or -1 (no selection) shows angles.
        /// </summary>
        private void UpdateAnalysisChartMode(){if(analysisChart.ChartAreas.Count<2||analysisChart.Series.Count<6)return;
        bool angular=analysisQuantity.SelectedIndex<=0;
        analysisChart.ChartAreas["angle"].Visible=angular;analysisChart.ChartAreas["accel"].Visible=!angular;
        for(int i=0;i<3;i++){analysisChart.Series[i].Enabled=angular;analysisChart.Series[3+i].Enabled=!angular;}
        if(analysisChart.Titles.Count>0)analysisChart.Titles[0].Text=angular?"姿态角数据分析":"三轴加速度数据分析";
        ApplyAnalysisAxes();
        }
        private void ApplyAnalysisAxes()
        {   if(analysisChart.ChartAreas.Count<2)return;
            // An empty data set uses a 20-unit axis; otherwise the span is the time range, at
            // least 0.001 so a single-timestamp file still gets a usable axis. Example: T from 3
            // to 8 gives span 5, and every X axis is laid out from 0 to 5.
            double span=analysisData.Count==0?20:Math.Max(0.001,analysisData.Max(x=>x.T)-analysisData.Min(x=>x.T));
            foreach(ChartArea a in analysisChart.ChartAreas)
            {   var axis=a.AxisX;SetReadableTimeAxis(axis,0,span);
                }

            SetReadableAxisRange(analysisChart.ChartAreas["angle"].AxisY,analysisData.SelectMany(x=>x.Angle),true,false,10.0);
            SetReadableAxisRange(analysisChart.ChartAreas["accel"].AxisY,analysisData.SelectMany(x=>x.Acceleration),false,false,12.0);
            // Up to 250 points get circle markers so individual samples are visible; above 1200
            // points FastLine is used; counts in between draw plain lines without markers.
            bool sparse=analysisData.Count>0&&analysisData.Count<=250,crowded=analysisData.Count>1200;
            for(int i=0;i<analysisChart.Series.Count;i++)
            {   analysisChart.Series[i].MarkerStyle=sparse?MarkerStyle.Circle:MarkerStyle.None;
                analysisChart.Series[i].MarkerSize=sparse?4:0;
                analysisChart.Series[i].ChartType=crowded?SeriesChartType.FastLine:SeriesChartType.Line;
                analysisChart.Series[i].BorderWidth=2;
            }
        }
        /// <summary>
        /// Shows a fixed help box explaining the RMSE, IAE and ISE columns and the NULL shown for
        /// missing data.
        /// </summary>
        private void ShowMetricHelp(object sender, EventArgs e) { StationMessageBox.Show("RMSE：均方根误差，越小表示整体偏差越小。\n\nIAE：绝对误差积分，累计误差大小，对正负误差同等计入。\n\nISE：平方误差积分，会更明显地放大较大的瞬时误差。\n\n加速度分析以 0 m/s² 为参考计算以上累计指标；缺失数据统一显示 NULL。", "分析指标说明", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        /// <summary>
        /// Acts as a start/stop toggle on csvRecording. Stopping clears the flag and disposes the
        /// writer inside csvLock, so a concurrent TryWriteRealtimeCsv cannot write to a closed
        /// stream.
        /// </summary>
        private void ToggleCsvRecording(object sender, EventArgs e)
        {   if(csvRecording)
            {   lock(csvLock){csvRecording=false;if(csvWriter!=null){csvWriter.Dispose();csvWriter=null;}}
                csvRecordButton.Text="开始实时 CSV 记录";SetButtonState(csvRecordButton,"normal");ShowSuccessNotice("实时 CSV 数据记录已保存。");return;
            }
            // Recording starts only for a rate between 0.1 and 1000 Hz, with the serial port open
            // and an output file chosen.
            double requestedHz=(double)csvFrequency.Value;
            if(requestedHz<0.1||requestedHz>1000)
            {StationMessageBox.Show("请输入 0.1～1000 Hz 范围内的记录频率，例如 20。",Text);return;}
            if(!serial.IsOpen)
            {StationMessageBox.Show("请先连接飞控串口。CSV 记录只写入真实电路板回传数据。",Text);return;}
            string file=ChooseOutputFile(Path.Combine(dataDir,"数据"),".csv","真实数据","CSV 飞行数据");
            if(string.IsNullOrEmpty(file))return;
            // If creating the writer or writing the header fails, the half-open writer is disposed
            // and csvRecording stays false. The writer uses a UTF-8 BOM and AutoFlush, so rows
            // reach disk as they are written.
            lock(csvLock)
            {   try{csvWriter=new StreamWriter(file,false,new UTF8Encoding(true));csvWriter.AutoFlush=true;WriteRawDataHeader(csvWriter,false);}catch(Exception x){if(csvWriter!=null){csvWriter.Dispose();csvWriter=null;}StationMessageBox.Show("无法写入 CSV 文件："+x.Message,Text);return;}
                // 记录频率是写入上限，而不是飞控发送频率。
                csvHz=requestedHz;csvStartTime=double.NaN;lastCsvSampleT=double.NegativeInfinity;csvRecording=true;
            }
            csvRecordButton.Text="停止实时 CSV 记录";SetButtonState(csvRecordButton,"positive");
            ShowSuccessNotice($"开始以最高 {requestedHz:G} Hz 写入真实飞控数据：\n{file}");
        }
        /// <summary>
        /// Times are rebased so the first written sample is at 0, and a sample is written only when
        /// at least 1/csvHz has passed since the last written one. Example at 20 Hz (0.05 s):
        /// samples at 0, 0.03, 0.06, 0.09, 0.12 write 0, 0.06 and 0.12.
        /// </summary>
        private void TryWriteRealtimeCsv(Sample s)
        {   lock(csvLock)
            {   if(!csvRecording || csvWriter == null) return;
                // A NaN start time marks a fresh recording; the first sample then fixes the time
                // origin.
                if(double.IsNaN(csvStartTime)) csvStartTime = s.T;
                double relativeTime = Math.Max(0, s.T - csvStartTime);
                // The epsilon keeps a gap that should equal 1/csvHz exactly from being rejected by
                // floating-point rounding.
                const double eps = 1e-9;
                if(double.IsNegativeInfinity(lastCsvSampleT) || relativeTime - lastCsvSampleT + eps >= 1.0/csvHz)
                {   csvWriter.WriteLine(TeeLine(CloneSampleAtTime(s,relativeTime)));
                    // The last written time, not a fixed grid, is stored, so the next write is
                    // measured from the actual sample.
                    lastCsvSampleT = relativeTime;
                }
            }
        }
        /// <summary>
        /// analysisData is cleared before loading, so a file that fails to parse leaves the
        /// analysis list empty and only shows the error.
        /// </summary>
        private void ImportAnalysis(object sender, EventArgs e){var d=new OpenFileDialog{Filter="CSV 数据|*.csv", InitialDirectory=Path.Combine(dataDir,"数据")};if(d.ShowDialog()!=DialogResult.OK)return;try{analysisData.Clear();analysisData.AddRange(LoadTable(d.FileName));ApplyRecordedUserNames(RecordedUserNames.Read(d.FileName));PlotSimple(analysisChart,analysisData);bool guided=IsGuidedMode(analysisData);analysisFlightMode.Text="飞行模式："+(guided?"制导模式（期望角持续变化）":"自稳模式");analysisFlightMode.ForeColor=guided?Color.Lime:Color.Orange;FillMetrics(analysisData);}catch(Exception x){StationMessageBox.Show("分析失败："+x.Message,Text);}}
        private void FillMetrics(List<Sample> data){metricGrid.Rows.Clear();
            // With fewer than two samples no time step exists, so every row is NULL.
            if(data.Count<2){AddNullMetricRows();return;}
            bool guided=IsGuidedMode(data);
            for(int i=0;i<3;i++)
            {   var m=guided?CalculateGuidedMetric(data,i):Simulator.Calculate(data,i,double.NaN);
                // The PWM step overwrites MaxServo and Saturation from whichever angle metric was
                // computed.
                ApplyPwmFeedbackMetric(m,data,i);
                metricGrid.Rows.Add("角度 "+m.Axis,F(m.Overshoot),F(m.Rise),F(m.Settle),F(m.Steady),F(m.MaxError),F(m.Rmse),F(m.Iae),F(m.Ise),F(m.MaxServo),F(m.Saturation),F(m.Delay));
            }
            for(int i=0;i<3;i++)
            {   var rows=data.Where(x=>!double.IsNaN(x.Rate[i])).ToList();
                // For rate, acceleration and user data the mean, peak and RMS go into the Steady,
                // MaxError and RMSE columns. Peak here is the signed maximum, not the largest
                // magnitude.
                if(rows.Count==0){metricGrid.Rows.Add("角速度 "+new[]{"ROLL","PITCH","YAW"}[i],"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");}
                else
                {double mean=rows.Average(x=>x.Rate[i]),peak=rows.Max(x=>x.Rate[i]),rms=Math.Sqrt(rows.Average(x=>x.Rate[i]*x.Rate[i]));
                    // IAE and ISE integrate against 0, using each row's value times the gap from
                    // the previous valid row; the first row contributes nothing. Example: rates 10
                    // then 20 at t=0 and 0.1 give IAE 2 and ISE 40.
                    double iae=0,ise=0;for(int k=1;k<rows.Count;k++){double dt=Math.Max(0,rows[k].T-rows[k-1].T);iae+=Math.Abs(rows[k].Rate[i])*dt;ise+=rows[k].Rate[i]*rows[k].Rate[i]*dt;}
                    metricGrid.Rows.Add("角速度 "+new[]{"ROLL","PITCH","YAW"}[i],"NULL","NULL","NULL",F(mean),F(peak),F(rms),F(iae),F(ise),"NULL","NULL","NULL");
                }
            }
            for(int i=0;i<3;i++)
            {   var rows=data.Where(x=>!double.IsNaN(x.Acceleration[i])).ToList();
                if(rows.Count==0){metricGrid.Rows.Add("加速度 "+"XYZ"[i],"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");}
                else
                {double mean=rows.Average(x=>x.Acceleration[i]),peak=rows.Max(x=>x.Acceleration[i]),rms=Math.Sqrt(rows.Average(x=>x.Acceleration[i]*x.Acceleration[i]));
                    double iae=0,ise=0;for(int k=1;k<rows.Count;k++){double dt=Math.Max(0,rows[k].T-rows[k-1].T);iae+=Math.Abs(rows[k].Acceleration[i])*dt;ise+=rows[k].Acceleration[i]*rows[k].Acceleration[i]*dt;}
                    metricGrid.Rows.Add("加速度 "+"XYZ"[i],"NULL","NULL","NULL",F(mean),F(peak),F(rms),F(iae),F(ise),"NULL","NULL","NULL");
                }
            }
            // Only checked user-data channels get a row; NaN and infinite values are dropped, peak
            // is the largest magnitude, and no integrals are computed.
            for(int chan=0;chan<12;chan++)if(userDataEnabled[chan].Checked)
            {   var rows=data.Select(x=>x.UserData[chan]).Where(x=>!double.IsNaN(x)&&!double.IsInfinity(x)).ToList();
                if(rows.Count==0){metricGrid.Rows.Add(userDataNames[chan].Text,"NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL","NULL");}
                else
                {double mean=rows.Average(),peak=rows.Max(x=>Math.Abs(x)),rms=Math.Sqrt(rows.Average(x=>x*x));
                    metricGrid.Rows.Add(userDataNames[chan].Text,"NULL","NULL","NULL",F(mean),F(peak),F(rms),"NULL","NULL","NULL","NULL","NULL");
                }
            }
        }
        private void ApplyPwmFeedbackMetric(Metric metric,List<Sample> data,int axis)
        {   if(metric==null||data==null||data.Count<2)return;
            // Table channels are PE9/PE11/PD12/PD13: roll uses PE9/PE11,
            // pitch PD12/PD13, yaw all four.
            var channels=axis==0?new[]{0,1}:axis==1?new[]{2,3}:new[]{0,1,2,3};
            // Centres come from the board parameter grid, defaulting to 1500 when a row is absent
            // or its value is not a number.
            double[] centers={ParseBoardParameterNumber("PWM_CENTER_PE9_US",1500),ParseBoardParameterNumber("PWM_CENTER_PE11_US",1500),ParseBoardParameterNumber("PWM_CENTER_PD12_US",1500),ParseBoardParameterNumber("PWM_CENTER_PD13_US",1500)};
            // Rows where every PWM channel is NaN are excluded; with none left both servo columns
            // become NULL.
            var valid=data.Where(x=>x.Pwm.Any(v=>!double.IsNaN(v))).ToList();
            if(valid.Count==0){metric.MaxServo=double.NaN;metric.Saturation=double.NaN;return;}
            metric.MaxServo=valid.Max(x=>channels.Max(c=>Math.Abs(x.Pwm[c]-centers[c])));
            // A row counts as saturated when any axis channel is at least 399 from its centre,
            // e.g. 1900 against centre 1500; its time gap from the previous valid row is added to
            // the total.
            double saturated=0;for(int i=1;i<valid.Count;i++)if(channels.Any(c=>Math.Abs(valid[i].Pwm[c]-centers[c])>=399.0))saturated+=Math.Max(0,valid[i].T-valid[i-1].T);
            metric.Saturation=saturated;
        }
        /// <summary>
        /// Parses the Value cell with the invariant culture, so a decimal comma reads as unparsable
        /// and returns the fallback.
        /// </summary>
        private double ParseBoardParameterNumber(string name,double fallback){var row=FindBoardParameterRow(name);double x;return row!=null&&double.TryParse(Convert.ToString(row.Cells["Value"].Value),NumberStyles.Float,CultureInfo.InvariantCulture,out x)?x:fallback;}
        private bool IsGuidedMode(List<Sample> data) { return IsGuidedMode(data,0); }
        /// <summary>
        /// An axis counts as guided when, from startIndex, it has at least 5 finite setpoints
        /// spanning at least 3, one step of 0.5 or more between consecutive finite setpoints, and
        /// either 0.5 s between the first and last such step or 1 s from the first step to the last
        /// finite setpoint.
        /// </summary>
        private bool IsGuidedMode(List<Sample> data,int startIndex)
        {   if(data == null) return false;
            // startIndex is clamped to the list, so an out-of-range value yields too few samples
            // and returns false.
            startIndex=Math.Max(0,Math.Min(startIndex,data.Count));
            if(data.Count-startIndex < 5) return false;
            for(int axis = 0; axis < 3; axis++)
            {   int n = 0;
                double low = double.PositiveInfinity,high = double.NegativeInfinity,previous = double.NaN,changeStart = double.NaN,changeEnd = double.NaN,lastTime = double.NaN;
                for(int i=startIndex;i<data.Count;i++)
                {   var s = data[i];
                    double v=s.Setpoint[axis];if(double.IsNaN(v)||double.IsInfinity(v))continue;
                    n++;low=Math.Min(low,v);high=Math.Max(high,v);lastTime=s.T;
                    if(!double.IsNaN(previous)&&Math.Abs(v-previous)>=0.5)
                    {if(double.IsNaN(changeStart))changeStart=s.T;changeEnd=s.T;}
                    previous=v;
                }
                // Example: setpoint 0 until t=2, then 10 held to t=4: range 10, first and last
                // change at 2, and 4−2 ≥ 1, so guided. A single step on the final sample gives 0
                // for both spans and is not guided.
                if(n >= 5 && high - low >= 3 && !double.IsNaN(changeStart) && (changeEnd - changeStart >= 0.5 || lastTime - changeStart >= 1.0))return true;
            }
            return false;
        }
    }
}
