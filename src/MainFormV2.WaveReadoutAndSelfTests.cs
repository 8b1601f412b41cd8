/*
 * Handles the pointer readout, wheel zoom and scrolling for the waveform chart, and holds
 * self-test methods that return true when their checks pass. A mouse position goes through
 * WaveAreaAt to find the chart area under the pointer. It is then converted to axis values and
 * handed to SetWaveReadLines, which writes the shared marker fields (time, value, area name,
 * readout) that painting reads after Invalidate. BuildWaveReadout samples each shown data series
 * at the pointer time with a binary search, and ZoomWaveAxis narrows or widens one axis around the
 * pointer. The self-tests drive the form's real controls, so running them changes chart data,
 * settings and the visible page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Seeds one telemetry sample, one chart point and a zoom on both axes, then expects
    /// ClearWaveData to do several things: empty every series not prefixed "__", keep the "__axis"
    /// helper series with exactly two points, drop both zooms, and restore X to 0..xSpan and Y to
    /// -10..10.
    /// </summary>
    internal bool WaveClearRetainsAxesSelfTest() {
        ChartArea area=waveChart.ChartAreas["A0"];
        waveTelemetry.Add(new Sample{T=1});
        waveChart.Series[0].Points.AddXY(1,5);
        area.AxisX.ScaleView.Zoom(2,8); area.AxisY.ScaleView.Zoom(-2,2);
        ClearWaveData();
        Series axis=waveChart.Series.FindByName("__axis");
        bool observationsClear=waveChart.Series.Cast<Series>().Where(x=>!x.Name.StartsWith("__")).All(x=>x.Points.Count==0);
        return waveTelemetry.Count==0&&observationsClear&&axis!=null&&axis.Points.Count==2&&
            !area.AxisX.ScaleView.IsZoomed&&!area.AxisY.ScaleView.IsZoomed&&
            Math.Abs(area.AxisX.Minimum)<1e-9&&Math.Abs(area.AxisX.Maximum-(double)xSpan.Value)<1e-9&&
            Math.Abs(area.AxisY.Minimum+10)<1e-9&&Math.Abs(area.AxisY.Maximum-10)<1e-9;
    }
    /// <summary>
    /// Areas are tested in collection order and the first visible one containing the point wins.
    /// ChartArea.Position is in percent of the chart, so each edge is client size times percent /
    /// 100. Example: on a 1000 px wide chart, an area at X 50 with Width 50 covers pixels 500 to
    /// 1000. Edges are inclusive, so a point on a shared border goes to the earlier area. The
    /// result is null when no area contains the point.
    /// </summary>
    private ChartArea WaveAreaAt(Point point) {
        return waveChart.ChartAreas.Cast<ChartArea>().FirstOrDefault(candidate=>
            candidate.Visible&&point.X>=waveChart.ClientSize.Width*candidate.Position.X/100f&&
            point.X<=waveChart.ClientSize.Width*(candidate.Position.X+candidate.Position.Width)/100f&&
            point.Y>=waveChart.ClientSize.Height*candidate.Position.Y/100f&&
            point.Y<=waveChart.ClientSize.Height*(candidate.Position.Y+candidate.Position.Height)/100f);
    }
    /// <summary>
    /// Full update: maps the pointer to data units, stores the marker, builds the readout text and
    /// repaints. Any exception clears the marker instead of propagating.
    /// </summary>
    private void UpdateWaveReadLines(Point location) {
        try {
            ChartArea area=WaveAreaAt(location);
            // Outside every area the marker is hidden with NaN coordinates and empty strings, and
            // a repaint removes the old lines.
            if(area==null){waveMarkerTime=waveMarkerValue=double.NaN;waveMarkerAreaName=waveMarkerReadout="";waveChart.Invalidate();return;}
            double time=area.AxisX.PixelPositionToValue(location.X),value=area.AxisY.PixelPositionToValue(location.Y);
            // The visible range is the scale view while zoomed, otherwise the full axis range.
            // SetWaveReadLines uses it to hide the marker when the pointer is over the area margin
            // outside the plotted range.
            double xMin=area.AxisX.ScaleView.IsZoomed?area.AxisX.ScaleView.ViewMinimum:area.AxisX.Minimum;
            double xMax=area.AxisX.ScaleView.IsZoomed?area.AxisX.ScaleView.ViewMaximum:area.AxisX.Maximum;
            double yMin=area.AxisY.ScaleView.IsZoomed?area.AxisY.ScaleView.ViewMinimum:area.AxisY.Minimum;
            double yMax=area.AxisY.ScaleView.IsZoomed?area.AxisY.ScaleView.ViewMaximum:area.AxisY.Maximum;
            SetWaveReadLines(area,time,value,xMin,xMax,yMin,yMax);
            waveMarkerLocation=location;
            waveMarkerReadout=BuildWaveReadout(area,time,value);waveChart.Invalidate();
        } catch { waveMarkerTime=waveMarkerValue=double.NaN;waveMarkerAreaName=waveMarkerReadout=""; }
    }
    /// <summary>
    /// Tracking variant: the same mapping and marker lines but with an empty readout. It forces a
    /// synchronous repaint through Update so the lines follow the pointer without waiting in the
    /// message queue. Failures are swallowed and leave the previous marker untouched.
    /// </summary>
    private void UpdateWaveTrackingLines(Point location) {
        try {
            ChartArea area=WaveAreaAt(location);
            if(area==null){waveMarkerTime=waveMarkerValue=double.NaN;waveMarkerAreaName=waveMarkerReadout="";return;}
            double time=area.AxisX.PixelPositionToValue(location.X),value=area.AxisY.PixelPositionToValue(location.Y);
            double xMin=area.AxisX.ScaleView.IsZoomed?area.AxisX.ScaleView.ViewMinimum:area.AxisX.Minimum;
            double xMax=area.AxisX.ScaleView.IsZoomed?area.AxisX.ScaleView.ViewMaximum:area.AxisX.Maximum;
            double yMin=area.AxisY.ScaleView.IsZoomed?area.AxisY.ScaleView.ViewMinimum:area.AxisY.Minimum;
            double yMax=area.AxisY.ScaleView.IsZoomed?area.AxisY.ScaleView.ViewMaximum:area.AxisY.Maximum;
            SetWaveReadLines(area,time,value,xMin,xMax,yMin,yMax);
            waveMarkerLocation=location;waveMarkerReadout="";
            waveChart.Invalidate(false);waveChart.Update();
        } catch { }
    }
    /// <summary>
    /// Bounds are inclusive, and anything outside them resets every marker field. Example: time 12
    /// against an X range of 0..10 clears the marker even though an area was found.
    /// </summary>
    private void SetWaveReadLines(ChartArea area,double time,double value,double xMin,double xMax,double yMin,double yMax) {
        if(area==null||time<xMin||time>xMax||value<yMin||value>yMax) {
            waveMarkerTime=waveMarkerValue=double.NaN;waveMarkerAreaName=waveMarkerReadout="";
            return;
        }
        waveMarkerTime=time;waveMarkerValue=value;waveMarkerAreaName=area.Name;
    }
    /// <summary>
    /// The first line holds the pointer time to three decimals and the pointer's Y value. The
    /// second line lists enabled series of this area with their value at the nearest sample,
    /// skipping "__" helper series and points whose first Y is NaN or infinite. A blank LegendText,
    /// or one equal to the series name, falls back to the name.
    /// </summary>
    private string BuildWaveReadout(ChartArea area,double time,double pointerValue) {
        if(area==null) return "";
        List<string> parts=new List<string>();
        foreach(Series series in waveChart.Series.Cast<Series>().Where(s=>s.ChartArea==area.Name&&s.Enabled&&!s.Name.StartsWith("__"))) {
            DataPoint point=NearestWavePoint(series,time);
            if(point==null||point.YValues.Length==0||double.IsNaN(point.YValues[0])||double.IsInfinity(point.YValues[0])) continue;
            string label=string.IsNullOrWhiteSpace(series.LegendText)||series.LegendText==series.Name?series.Name:series.LegendText;
            parts.Add(label+" "+FormatWaveValue(point.YValues[0]));
            // At most four series values are listed, taken in series collection order.
            if(parts.Count>=4) break;
        }
        string line="t "+time.ToString("0.000",CultureInfo.InvariantCulture)+" s   指针 "+FormatWaveValue(pointerValue);
        return parts.Count==0?line:line+"\n"+string.Join("   ",parts.ToArray());
    }
    /// <summary>
    /// Assumes points sorted by ascending X. The loop finds the first index whose X is not below
    /// time, or the last index when all are below. The previous point is then taken if it is at
    /// least as close, so ties go to the earlier point. Example: X values 0, 1, 2 with time 1.4
    /// leave lo at 2; distance 0.6 loses to 0.4 at index 1, which is returned. Returns null for a
    /// null or empty series.
    /// </summary>
    private static DataPoint NearestWavePoint(Series series,double time) {
        if(series==null||series.Points.Count==0) return null;
        int lo=0,hi=series.Points.Count-1;
        while(lo<hi){int mid=lo+(hi-lo)/2;if(series.Points[mid].XValue<time)lo=mid+1;else hi=mid;}
        if(lo>0&&Math.Abs(series.Points[lo-1].XValue-time)<=Math.Abs(series.Points[lo].XValue-time))lo--;
        return series.Points[lo];
    }
    /// <summary>
    /// Fewer decimals for larger magnitudes: 1234.56 gives "1234.6", 12.3456 gives "12.35", 0.5
    /// gives "0.500". The invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string FormatWaveValue(double value) {
        double abs=Math.Abs(value);
        string format=abs>=1000?"0.0":abs>=10?"0.00":"0.000";
        return value.ToString(format,CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Scales the visible span by factor while keeping center at the same relative position in the
    /// view. The size is clamped between a thousandth of the full range and the full range, and at
    /// 99.5% of the full range the zoom resets instead. Example: full 0..100, no zoom, factor 0.8,
    /// center 25 gives size 80, ratio 0.25 and low 25-20=5, so the view becomes 5..85 with the
    /// pointer still a quarter across.
    /// </summary>
    private void ZoomWaveAxis(Axis axis,double center,double factor) {
        if(axis==null||factor<=0) return;
        double full0=axis.Minimum,full1=axis.Maximum;
        // An axis without a finite, increasing Minimum..Maximum range leaves the view untouched.
        if(double.IsNaN(full0)||double.IsNaN(full1)||double.IsInfinity(full0)||double.IsInfinity(full1)||full1<=full0) return;
        double current0=axis.ScaleView.IsZoomed?axis.ScaleView.ViewMinimum:full0,current1=axis.ScaleView.IsZoomed?axis.ScaleView.ViewMaximum:full1;
        double fullSpan=full1-full0,size=Math.Max(fullSpan/1000.0,Math.Min(fullSpan,(current1-current0)*factor));
        if(size>=fullSpan*0.995){axis.ScaleView.ZoomReset(0);return;}
        double ratio=(center-current0)/Math.Max(1e-7,current1-current0);
        ratio=Math.Max(0,Math.Min(1,ratio));
        double low=center-size*ratio;
        // Shifts the window back inside the full range when the pointer-anchored position would
        // overhang either end.
        low=Math.Max(full0,Math.Min(full1-size,low));
        axis.ScaleView.Zoom(low,low+size);
    }
    /// <summary>
    /// A positive wheel delta zooms in (span × 0.8) and a negative one zooms out (span × 1.25). The
    /// vertical flag picks the Y axis, otherwise X.
    /// </summary>
    private void ZoomWaveAt(Point location,int delta,bool vertical) {
        ChartArea area=WaveAreaAt(location);
        if(area==null||delta==0) return;
        double factor=delta>0?0.8:1.25;
        try {
            if(vertical) ZoomWaveAxis(area.AxisY,area.AxisY.PixelPositionToValue(location.Y),factor);
            else ZoomWaveAxis(area.AxisX,area.AxisX.PixelPositionToValue(location.X),factor);
            // After the zoom the render, tick spacing and readout are refreshed for the new view,
            // in that order.
            RebuildSingleWaveRenderForCurrentView();
            RefineWaveZoomTicks(area);
            UpdateWaveReadLines(location);
            waveChart.Invalidate(false);
        } catch { }
    }
    /// <summary>
    /// Each wheel event moves one step whatever the delta size: a sixth of the client height, but
    /// at least 72 px. A positive delta scrolls up. AutoScrollPosition reads back negative, hence
    /// the negation. Example: client 600, content 2000, top 0, delta -120 gives step 100 and target
    /// 100, within the 0..1400 clamp.
    /// </summary>
    private void ScrollMultiWaveViewport(int delta) {
        if(delta==0||!waveChartViewport.AutoScroll) return;
        int top=Math.Max(0,-waveChartViewport.AutoScrollPosition.Y);
        int maxTop=Math.Max(0,waveChartViewport.AutoScrollMinSize.Height-waveChartViewport.ClientSize.Height);
        int step=Math.Max(72,waveChartViewport.ClientSize.Height/6);
        int target=Math.Max(0,Math.Min(maxTop,top-Math.Sign(delta)*step));
        waveChartViewport.AutoScrollPosition=new Point(0,target);
    }
    /// <summary>
    /// Replaces series 0's points with one point (5, 1.25). It then expects an in-range marker to
    /// map to area A0 and the readout to contain the pointer time 5.000 and the point value 1.250.
    /// Last, it expects a null area to clear every marker field.
    /// </summary>
    internal bool WavePointerLinesSelfTest() {
        ChartArea area=waveChart.ChartAreas["A0"];
        waveChart.Series[0].Points.Clear();waveChart.Series[0].Points.AddXY(5,1.25);waveChart.Series[0].Enabled=true;
        SetWaveReadLines(area,5,0,0,10,-10,10);
        bool linesMapped=!double.IsNaN(waveMarkerTime)&&!double.IsNaN(waveMarkerValue)&&waveMarkerAreaName=="A0";
        bool exactReadout=BuildWaveReadout(area,5,0).Contains("5.000")&&BuildWaveReadout(area,5,0).Contains("1.250");
        SetWaveReadLines(null,0,0,0,10,-10,10);
        return linesMapped&&exactReadout&&double.IsNaN(waveMarkerTime)&&double.IsNaN(waveMarkerValue)&&waveMarkerAreaName.Length==0;
    }
    /// <summary>
    /// Each sample sets one UpdatedMask bit. The expected mapping: bit 0 fills series 0–2, bit 1
    /// fills series 3–5, bit 19 fills series 23, bit 20 fills series 24 and bit 21 fills series 30.
    /// Series 6 gets no points. Rate series therefore hold two points, the first at time 0.2 and
    /// the second with roll-rate value 11.
    /// </summary>
    internal bool WavePointMappingSelfTest() {
        ClearChart(waveChart);
        Sample angle=new Sample{T=.1,UpdatedMask=1};angle.Angle[0]=1;angle.Angle[1]=2;angle.Angle[2]=3;
        Sample rate=new Sample{T=.2,UpdatedMask=2};rate.Rate[0]=10;rate.Rate[1]=20;rate.Rate[2]=30;
        Sample nextRate=new Sample{T=.3,UpdatedMask=2};nextRate.Rate[0]=11;nextRate.Rate[1]=21;nextRate.Rate[2]=31;
        Sample extendedUpdate=new Sample{T=.4,UpdatedMask=1<<19};extendedUpdate.UserData[11]=42.5;
        Sample pwmUpdate=new Sample{T=.5,UpdatedMask=1<<20};pwmUpdate.Pwm[0]=1500;
        Sample magUpdate=new Sample{T=.6,UpdatedMask=1<<21};magUpdate.Mag[2]=-321;
        AppendWave(angle,true);AppendWave(rate,true);AppendWave(nextRate,true);AppendWave(extendedUpdate,true);AppendWave(pwmUpdate,true);AppendWave(magUpdate,true);
        return waveChart.Series[0].Points.Count==1&&waveChart.Series[1].Points.Count==1&&waveChart.Series[2].Points.Count==1&&
            waveChart.Series[3].Points.Count==2&&waveChart.Series[4].Points.Count==2&&waveChart.Series[5].Points.Count==2&&
            waveChart.Series[6].Points.Count==0&&waveChart.Series[23].Points.Count==1&&waveChart.Series[23].Points[0].YValues[0]==42.5&&
            waveChart.Series[24].Points.Count==1&&waveChart.Series[24].Points[0].YValues[0]==1500&&
            waveChart.Series[30].Points.Count==1&&waveChart.Series[30].Points[0].YValues[0]==-321&&
            waveChart.Series[3].Points[0].XValue==.2&&waveChart.Series[3].Points[1].YValues[0]==11;
    }
    /// <summary>
    /// Expects twelve user channels in the name and enable arrays and twelve series named "User…".
    /// For each channel, the CSV header must have a column user1..user12 whose TeeLine value parses
    /// back to the written number. A label showing the frame id 0xF1..0xFC must also exist.
    /// </summary>
    internal bool UserDataExpansionSelfTest() {
        EnsurePage("数据波形");EnsurePage("程序设置");
        if(userDataNames.Length!=12||userDataEnabled.Length!=12||waveChart.Series.Cast<Series>().Count(x=>x.Name.StartsWith("User",StringComparison.Ordinal))!=12) return false;
        string[] headers=DataHeader().Split(',');Sample sample=new Sample();
        for(int i=0;i<12;i++)sample.UserData[i]=100+i+.25;
        string[] values=TeeLine(sample).Split(',');
        for(int i=0;i<12;i++){
            int h=Array.IndexOf(headers,"user"+(i+1));double v;
            if(h<0||h>=values.Length||!double.TryParse(values[h],NumberStyles.Float,CultureInfo.InvariantCulture,out v)||Math.Abs(v-sample.UserData[i])>1e-9)return false;
            string frameLabel="0x"+(241+i).ToString("X2");
            if(!AllControls(this).OfType<Label>().Any(x=>string.Equals(x.Text,frameLabel,StringComparison.Ordinal)))return false;
        }
        return true;
    }
    /// <summary>
    /// NnField names are one-based while the arrays are zero-based, so "user6" reads UserData[5]
    /// and "sbus10" reads Sbus[9]. The layout check sizes the page to 1200×760 and expects three
    /// tabs. On each tab, every visible child must lie inside the tab's client area, with 2 px of
    /// slack on the right and bottom.
    /// </summary>
    internal bool NnTrainingFeatureSelfTest() {
        EnsurePage("神经网络训练");
        Sample sample=new Sample();sample.Angle[0]=12.5;sample.UserData[5]=6.25;sample.UserData[11]=12.25;sample.Sbus[9]=1510;sample.HasSbus=true;
        string trainingScript=RuntimeComponentPath(new string[]{"nn_training","nn_training.py"});
        string crossCheckScript=RuntimeComponentPath(new string[]{"nn_training","crosscheck_python.py"});
        Panel panel=pages["神经网络训练"];
        panel.SetBounds(0,0,1200,760);panel.PerformLayout();
        TabControl tabs=AllControls(panel).OfType<TabControl>().FirstOrDefault();
        bool layoutFits=tabs!=null&&tabs.TabPages.Count==3;
        if(layoutFits) {
            foreach(TabPage tab in tabs.TabPages) {
                tabs.SelectedTab=tab;tab.PerformLayout();
                layoutFits=tab.Controls.Cast<Control>().Where(x=>x.Visible).All(x=>x.Left>=0&&x.Top>=0&&x.Right<=tab.ClientSize.Width+2&&x.Bottom<=tab.ClientSize.Height+2);
                if(!layoutFits) break;
            }
        }
        return pageFactories.ContainsKey("神经网络训练")&&pages.ContainsKey("神经网络训练")&&pages["神经网络训练"].Controls.Count>0&&nnSessionList!=null&&nnInputList!=null&&nnTrainInputs!=null&&nnModelBox!=null&&nnInferChart!=null&&
            Math.Abs(NnField(sample,"roll")-12.5)<1e-9&&Math.Abs(NnField(sample,"user6")-6.25)<1e-9&&Math.Abs(NnField(sample,"user12")-12.25)<1e-9&&NnField(sample,"sbus10")==1510&&layoutFits&&NnCsvImportSelfTest()&&
            File.Exists(trainingScript)&&File.Exists(crossCheckScript);
    }
    /// <summary>
    /// The downsampling check reduces 100000 sine samples to 1200 indices. It must keep the first
    /// and last samples and the spike of 100 at index 54321, which dwarfs the unit sine. Results
    /// are also written to a file when the environment variable names one.
    /// </summary>
    internal bool V130RegressionSelfTest() {
        EnsurePage("程序设置");EnsurePage("数据波形");EnsurePage("虚拟仿真");
        bool title=Text=="水上火箭地面站 v1.36";
        bool parser=parserModeBox.DropDownWidth>=500&&parserModeBox.Items.Count==2&&parserModeBox.Items[1].ToString().Contains("4 路 PWM");
        List<Sample> points=new List<Sample>();
        for(int i=0;i<100000;i++){var s=new Sample{T=i*.01};s.Angle[0]=System.Math.Sin(i*.01);if(i==54321)s.Angle[0]=100;points.Add(s);}
        List<int> selected=LttbIndices(points,1200,p=>p.T,p=>p.Angle[0]);
        bool lttb=selected.Count==1200&&selected[0]==0&&selected[selected.Count-1]==points.Count-1&&selected.Any(i=>points[i].Angle[0]>50);
        bool bridge=File.Exists(RuntimeComponentPath(new string[]{"python_simulation_bridge.py"}));
        string[] lines={"WRGS-PARAMETERS 1","PARSER=extended","Kp_att_roll=65.5","PWM_CENTER_PE9_US=1500"};
        // A line counts only with a letter-led name of up to 64 word characters and a plain
        // decimal value. "PARSER=extended" fails, so two of the three lines after the header
        // match.
        int paramCount=lines.Skip(1).Count(line=>Regex.IsMatch(line,@"^([A-Za-z][A-Za-z0-9_]{0,63})=([-+]?(?:\d+(?:\.\d*)?|\.\d+))$"));
        string report=Environment.GetEnvironmentVariable("GROUNDSTATION_V130_TEST_REPORT");
        if(!String.IsNullOrEmpty(report)) File.WriteAllText(report,"title="+title+"\r\nparser="+parser+"\r\nlttb="+lttb+"\r\nexternalAdapter="+bridge+"\r\nparams="+paramCount,Encoding.UTF8);
        return title&&parser&&lttb&&bridge&&paramCount==2;
    }
    /// <summary>
    /// ShowAddBoardParameterDialog blocks until the dialog closes, while the WinForms timer keeps
    /// ticking on the UI thread inside that modal loop. The outcome comes from the closure object
    /// that handles those ticks, and any exception from showing the dialog forces false. The timer
    /// is stopped and disposed in finally so it never outlives the test.
    /// </summary>
    private bool AddParameterDialogSelfTest() {
        var tick=new AddParameterDialogTestClosure{owner=this};
        System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=60};
        timer.Tick+=tick.OnTimerTick;
        try {
            try {
                ApplyTheme(false);
                timer.Start();
                ShowAddBoardParameterDialog(null,EventArgs.Empty);
            } catch { tick.result=false; }
        } finally { timer.Stop(); timer.Dispose(); }
        return tick.result;

    }
    /// <summary>
    /// Pumps messages for at most 20 s until startup is revealed and both warmup queues are empty.
    /// The first time the intro animation completes, it records whether the window is still hidden
    /// with no entry requested, saves a preview image and simulates entry. Afterwards it checks
    /// page and tab preparation, final opacity and bounds, and that visiting every page adds no
    /// typography pass or automatic operation. It also checks that the intro preference saves off
    /// and on.
    /// </summary>
    internal bool StartupPreloadSelfTest(List<string> report) {
        savedCommunicationAutoStart=false;
        Stopwatch watch=Stopwatch.StartNew();
        bool enterBeforeWarmup=false;
        bool captureChecked=false;
        bool warmupReady=false;
        while((!startupRevealed||pageWarmupQueue.Count>0||tabWarmupQueue.Count>0)&&watch.ElapsedMilliseconds<20000) {
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
            if(!captureChecked&&startupAnimation!=null&&startupAnimation.Completed) {
                enterBeforeWarmup=!startupRevealed&&Opacity==0&&!startupAnimation.EnterRequested;
                report.Add("native window paints="+startupAnimation.PaintedFrames+"; mean draw="+startupAnimation.MeanPaintMs.ToString("0.00",CultureInfo.InvariantCulture)+"ms");
                startupAnimation.SavePreview(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"output","startup-preload-validation",startupAnimation.Light?"intro-light.png":"intro-dark.png"));
                startupAnimation.EnterForTest();
                captureChecked=true;
            }
        }
        watch.Stop();
        warmupReady=startupRevealed&&pageWarmupQueue.Count==0&&tabWarmupQueue.Count==0;
        report.Add("allStartupWarmupFinishedBeforeEntry="+warmupReady);
        // Waiting for entry only passes if all warmup had also finished.
        enterBeforeWarmup&=warmupReady;
        bool preparedAll=pages.Count==pageFactories.Count&&pages.All(pair=>preparedPageSizes.ContainsKey(pair.Value));
        bool tabsAll=pages.Values.SelectMany(page=>AllControls(page).OfType<TabControl>()).SelectMany(tabs=>tabs.TabPages.Cast<TabPage>()).All(tab=>preparedTabSizes.ContainsKey(tab));
        bool readyOnce=startupRevealed&&Opacity==1&&Bounds==startupPreparedBounds;
        int passes=pageTypographyPasses;int nnBefore=nnSessions.Count;string visiblePage=currentPageName;
        foreach(string visited in pageFactories.Keys.ToArray()) {ShowPage(visited);FinishPageTransitions();Application.DoEvents();}
        bool warmValues=passes==pageTypographyPasses;
        bool noOperation=!serial.IsOpen&&!simulationTimer.Enabled&&!cameraRecording&&nnSessions.Count==nnBefore;
        EnsurePage("程序设置");
        bool savedIntro=startupAnimationBox.Checked;
        startupAnimationBox.Checked=false; SaveNamingSettings();
        bool savedOff=!StartupAnimationSession.Preference(namingConfigPath,"StartupAnimation",true);
        // Detaching the handler lets Checked be set back to true without saving, so
        // LoadNamingSettings must restore false from the saved file.
        startupAnimationBox.CheckedChanged-=StartupAnimationPreferenceChanged;
        startupAnimationBox.Checked=true;
        LoadNamingSettings();
        savedOff&=!startupAnimationBox.Checked;
        startupAnimationBox.CheckedChanged+=StartupAnimationPreferenceChanged;
        startupAnimationBox.Checked=true; SaveNamingSettings();
        bool savedOn=StartupAnimationSession.Preference(namingConfigPath,"StartupAnimation",false);
        report.Add("allMainPagesPrepared="+preparedAll+"; pages="+pages.Count);
        report.Add("completedIntroWaitsForEnterButton="+enterBeforeWarmup);
        report.Add("allSubTabsPrepared="+tabsAll+"; tabs="+preparedTabSizes.Count);
        report.Add("readyRealFirstFrameAndStableBounds="+readyOnce+"; readyMs="+watch.ElapsedMilliseconds);
        report.Add("firstVisitsReusePreparedTypography="+warmValues+"; noAutomaticOperations="+noOperation);
        report.Add("startupAnimationDefaultsOnAndPersistsOffOn="+(savedIntro&&savedOff&&savedOn));
        // Returns to the page that was visible before the walk through every page.
        ShowPage(visiblePage); FinishPageTransitions();
        return enterBeforeWarmup&&preparedAll&&tabsAll&&readyOnce&&warmValues&&noOperation&&(savedIntro&&savedOff&&savedOn);
    }
}
}
