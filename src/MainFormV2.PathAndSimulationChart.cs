/*
 * Builds three parts of the main window: a modal dialog that edits the shared `perturbations` list
 * of timed three-axis angle offsets, the simulation chart and its curve filters, and the
 * flight-path page with live and guidance tabs. The dialog copies the list into a grid and writes
 * it back, sorted by time, only when every row passes the range checks. The chart depends on a
 * fixed series order: `SetupSimulationChart` adds twelve series in groups of three, and
 * `UpdateSimulationVisibility` finds a group by its index times three. `LoadGuidancePath` turns a
 * CSV or text file into metre offsets from its first point, which the guidance tab then shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {

 /// <summary>
 /// Opens a modal editor for `perturbations`. The grid works on text copies, so cancelling or
 /// closing the window leaves the list unchanged.
 /// </summary>
 void OpenPerturbationSettings(object sender,EventArgs e){
  using (var dialog = new StationForm()) {
   dialog.Text = "微扰设置"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.Size = new Size(920, 620); dialog.MinimumSize = new Size(760, 520); dialog.BackColor = bg; dialog.ForeColor = TextPrimary; dialog.Font = new Font("Microsoft YaHei UI", 11);
   var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = panel, Padding = new Padding(14) }; var title = L("按时间顺序设置多组三轴角度微扰", 14, cyan); title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft; var add = B("＋ 新增一组微扰", null); add.Dock = DockStyle.Right; add.Width = 155; header.Controls.Add(title); header.Controls.Add(add);
   var grid = new DataGridView { Dock=DockStyle.Fill, BackgroundColor=panel, ForeColor=Color.White, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, Font=new Font("Microsoft YaHei UI",11)}; grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersHeight=52; grid.RowTemplate.Height=52; grid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark; grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White; grid.DefaultCellStyle.BackColor=ThemePalette.GridBgDark; grid.DefaultCellStyle.ForeColor=Color.White;
   grid.Columns.Add("time","时刻 (s)"); grid.Columns.Add("roll","Roll 微扰 (°)"); grid.Columns.Add("pitch","Pitch 微扰 (°)"); grid.Columns.Add("yaw","Yaw 微扰 (°)"); grid.Columns.Add(new DataGridViewButtonColumn{Name="remove",HeaderText="操作",Text="删除",UseColumnTextForButtonValue=true,FlatStyle=FlatStyle.Flat});
   // Rows are listed in time order with two decimals, the same format the add handler uses.
   foreach(var p in perturbations.OrderBy(x=>x.Time)) grid.Rows.Add(p.Time.ToString("F2"),p.Angles[0].ToString("F2"),p.Angles[1].ToString("F2"),p.Angles[2].ToString("F2"));
   // A new row starts 5 s after the last grid row and is capped at 120 s. For example, a last row
   // of 7.50 gives 12.50 and a last row of 118 gives 120.00. With no rows it starts at 5. If the
   // last time cannot be parsed, `CellDouble` returns 0 and the new row is 5.00. The last row is
   // not always the latest time, because times can be edited.
   add.Click += (s,ev)=> { double t=grid.Rows.Count==0?5:Math.Min(120,CellDouble(grid.Rows[grid.Rows.Count-1].Cells[0].Value,0)+5); grid.Rows.Add(t.ToString("F2"),"0.00","0.00","0.00"); };
   // `RowIndex>=0` ignores clicks on the column header, and the column check limits removal to the
   // 删除 button column.
   grid.CellContentClick += (cellSender,cell)=> { if(cell.RowIndex>=0 && cell.ColumnIndex==grid.Columns["remove"].Index) grid.Rows.RemoveAt(cell.RowIndex); };
   var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = panel, Padding = new Padding(12) }; var ok = B("确定设置", null); var cancel = B("取消", null); ok.Width=cancel.Width=145; ok.Dock=cancel.Dock=DockStyle.Right; footer.Controls.Add(ok); footer.Controls.Add(cancel);
   cancel.Click += (s,ev)=> { dialog.DialogResult=DialogResult.Cancel; dialog.Close(); };
   ok.Click += (s,ev)=>{
    try {
     var items = new List<PerturbationEvent>();
     foreach (DataGridViewRow r in grid.Rows) {
      // A NaN fallback makes an empty or unparsable cell fail the range check below instead of
      // being read as 0.
      double t = CellDouble(r.Cells[0].Value,double.NaN);
      double[] angles = new double[]{ CellDouble(r.Cells[1].Value,double.NaN), CellDouble(r.Cells[2].Value,double.NaN), CellDouble(r.Cells[3].Value,double.NaN)};
      // One bad row rejects the whole set. The exception jumps to the catch below, so
      // `perturbations` is untouched and the dialog stays open for correction.
      if(double.IsNaN(t) || t<0 || t>120 || angles.Any(x=>double.IsNaN(x) || x<-90 || x>90)) throw new InvalidDataException("时刻范围为 0～120 s，三轴微扰范围为 -90°～+90°。");
      items.Add(new PerturbationEvent {Time=t, Angles=angles});
     }
     // The shared list is replaced only after every row is valid, and it is stored sorted by time
     // whatever order the grid rows were in.
     perturbations.Clear(); perturbations.AddRange(items.OrderBy(x=>x.Time));
     // The summary lists at most four times, using "0.##" so that 2.50 shows as "2.5". Five events
     // at 1 to 5 s show "已设置 5 组：1 s、2 s、3 s、4 s…".
     perturbationSummary.Text = perturbations.Count==0 ? "未设置微扰" : "已设置 " + perturbations.Count + " 组：" + string.Join("、", perturbations.Take(4).Select(x=>x.Time.ToString("0.##")+" s")) + (perturbations.Count>4 ? "…" : "");
     dialog.DialogResult=DialogResult.OK; dialog.Close();
    } catch(Exception ex) { StationMessageBox.Show(ex.Message,"微扰设置",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
   };
   // The Fill grid is added first, so the header and footer are docked before it and the grid
   // takes only the space left between them.
   dialog.Controls.Add(grid); dialog.Controls.Add(footer); dialog.Controls.Add(header);
   ApplyThemeToControl(dialog,lightThemeActive);
   // The dialog result is not checked here, because the OK handler has already applied the
   // changes. The `using` block disposes the dialog when `ShowDialog` returns.
   dialog.ShowDialog(this);
  }
 }

 /// <summary>
 /// Parses with the current culture first and then with the invariant culture. "1.5" is accepted
 /// everywhere, and "1,5" is accepted where the comma is the decimal mark. A null value becomes an
 /// empty string and returns `fallback`.
 /// </summary>
 double CellDouble(object value,double fallback){
  double x;
  if(!double.TryParse(Convert.ToString(value),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out x) &&
     !double.TryParse(Convert.ToString(value),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out x)) return fallback;
  return x;
 }
 /// <summary>
 /// Puts a caption in column 0 and makes the value control span every remaining column of that row.
 /// </summary>
 void SimSpanRow(TableLayoutPanel form,int row,string name,Control value){ form.Controls.Add(Caption(name),0,row); value.Dock=DockStyle.Fill; form.Controls.Add(value,1,row); form.SetColumnSpan(value,form.ColumnCount-1); }

 /// <summary>
 /// All four chart areas share one plot rectangle, so only the visible area is seen at a time.
 /// Series are added in the fixed order angle 0–2, accel 3–5, velocity 6–8, position 9–11, with the
 /// same three colours per axis. `UpdateSimulationVisibility` depends on that order.
 /// </summary>
 void SetupSimulationChart(){
  simChart.BackColor=panel; simChart.Legends.Add(LegendDark());
  var angle=Area("angle","姿态角 (°)"); var accel=Area("accel","加速度 (m/s²)"); var vel=Area("velocity","速度 (m/s)"); var pos=Area("position","位置 (m)");
  angle.Position=accel.Position=vel.Position=pos.Position=new ElementPosition(8,13,88,79); simChart.ChartAreas.Add(angle); simChart.ChartAreas.Add(accel); simChart.ChartAreas.Add(vel); simChart.ChartAreas.Add(pos);
  Color[] cs={Color.FromArgb(49,230,139),Color.FromArgb(255,148,66),Color.FromArgb(54,197,240)}; string[] axes={"Roll","Pitch","Yaw"}; string[] xyz={"X","Y","Z"};
  for(int i=0;i<3;i++){var s=Line(axes[i],"angle",cs[i]); s.ChartType=SeriesChartType.FastLine; s.MarkerStyle=MarkerStyle.None; s.BorderWidth=2; simChart.Series.Add(s);}
  for(int i=0;i<3;i++){var s=Line("加速度 "+xyz[i],"accel",cs[i]); s.ChartType=SeriesChartType.FastLine; s.MarkerStyle=MarkerStyle.None; s.BorderWidth=2; simChart.Series.Add(s);}
  for(int i=0;i<3;i++){var s=Line("速度 "+xyz[i],"velocity",cs[i]); s.ChartType=SeriesChartType.FastLine; s.MarkerStyle=MarkerStyle.None; s.BorderWidth=2; simChart.Series.Add(s);}
  for(int i=0;i<3;i++){var s=Line("位置 "+xyz[i],"position",cs[i]); s.ChartType=SeriesChartType.FastLine; s.MarkerStyle=MarkerStyle.None; s.BorderWidth=2; simChart.Series.Add(s);}
  // The curve list must be filled before the axes are sized. `false` leaves target positions out
  // of the position range.
  RefreshSimulationCurveChoices(); ApplySimulationAxes(false);
 }
 /// <summary>
 /// Picks the three labels for the selected quantity: 1 acceleration, 2 velocity, 3 position, and
 /// anything else attitude. Every item starts checked, and `UpdateSimulationVisibility` then
 /// applies the selection.
 /// </summary>
 void RefreshSimulationCurveChoices(){ simVisibility.Items.Clear(); string[] labels=simQuantity.SelectedIndex==1?new[]{"加速度 X","加速度 Y","加速度 Z"}:simQuantity.SelectedIndex==2?new[]{"速度 X","速度 Y","速度 Z"}:simQuantity.SelectedIndex==3?new[]{"位置 X","位置 Y","位置 Z"}:new[]{"Roll","Pitch","Yaw"}; foreach(var label in labels) simVisibility.Items.Add(label,true); UpdateSimulationVisibility(); }
 void UpdateSimulationVisibility(){
  // With no selection (-1) the attitude group is used. For group 2, base index 6 enables series 6,
  // 7 and 8, each one only if check item 0, 1 or 2 is ticked.
  int group=Math.Max(0,simQuantity.SelectedIndex); int baseIndex=group*3;
  for(int i=0;i<12;i++) simChart.Series[i].Enabled=(i>=baseIndex && i<baseIndex+3 && simVisibility.GetItemChecked(i%3));
  simChart.ChartAreas["angle"].Visible=group==0; simChart.ChartAreas["accel"].Visible=group==1; simChart.ChartAreas["velocity"].Visible=group==2; simChart.ChartAreas["position"].Visible=group==3;
  // The position of the shown area is reset so it fills the same rectangle whichever group is
  // selected.
  var active=simChart.ChartAreas[group==2?"velocity":group==1?"accel":group==0?"angle":"position"]; active.Position=new ElementPosition(8,13,88,79);
 }
 /// <summary>
 /// Returns early until `SetupSimulationChart` has created all four areas.
 /// </summary>
 void ApplySimulationAxes(bool guided){
  if(simChart.ChartAreas.Count<4) return;
  // With no samples the time axis uses `duration` but at least 1 s, so a duration of 0 gives 0–1
  // s. With samples it runs to the last sample time, with a floor of 0.001 s that keeps the span
  // above zero.
  double span=simulation.Count==0?Math.Max(1,(double)duration.Value):Math.Max(.001,simulation.Max(x=>x.T));
  foreach(var area in simChart.ChartAreas) SetReadableTimeAxis(area.AxisX,0,span);
  // The angle axis also covers the setpoints, so commanded and actual angles fit on one scale.
  SetReadableAxisRange(simChart.ChartAreas["angle"].AxisY,simulation.SelectMany(x=>x.Angle).Concat(simulation.SelectMany(x=>x.Setpoint)),true,false,10);
  SetReadableAxisRange(simChart.ChartAreas["accel"].AxisY,simulation.SelectMany(x=>x.Acceleration),false,true,12);
  SetReadableAxisRange(simChart.ChartAreas["velocity"].AxisY,simulation.SelectMany(x=>x.Velocity),true,false,5);
  // In guided mode the target positions widen the position axis so the target stays on screen.
  IEnumerable<double> positionValues=simulation.SelectMany(x=>x.Position); if(guided) positionValues=positionValues.Concat(targetPosition.Select(x=>(double)x.Value)); SetReadableAxisRange(simChart.ChartAreas["position"].AxisY,positionValues,false,true,10);
 }

 /// <summary>
 /// Builds the flight-path page with a live GPS tab and an uploaded guidance tab. Each tab lays out
 /// its children by hand.
 /// </summary>
 Panel PathPage(){
  var p=Page("飞行路径");
  var tabs=new ThemedTabControl{Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",12,FontStyle.Bold),ItemSize=new Size(230,46),SizeMode=TabSizeMode.Fixed,DrawMode=TabDrawMode.OwnerDrawFixed};
  var live=new TabPage("实时路径"){BackColor=bg}; var guidance=new TabPage("制导路径"){BackColor=bg};
  // The live tab is accented cyan and the guidance tab in the warning colour, which has a separate
  // light-theme shade. When `smoothUi` is set, all drawing goes to `DrawUnifiedTab`.
  tabs.DrawItem += (tabSender,draw)=>{ bool sel=draw.Index==tabs.SelectedIndex; Color accent=draw.Index==0?cyan:ThemePalette.WarnDark; if(lightThemeActive && draw.Index==1) accent=ThemePalette.WarnLight; if(smoothUi){ DrawUnifiedTab(tabs,draw,accent); return; }
   // The fallback drawing fills the tab background, draws a 3 px bar along the bottom inset by 7
   // px on each side, and centres the tab text.
   Color c=lightThemeActive?(sel?Color.White:Color.FromArgb(226,233,238)):(sel?Color.FromArgb(13,55,78):Color.FromArgb(7,27,43)); using(var b=new SolidBrush(c))draw.Graphics.FillRectangle(b,draw.Bounds); var indicator=new Rectangle(draw.Bounds.X+7,draw.Bounds.Bottom-4,draw.Bounds.Width-14,3); using(var b=new SolidBrush(sel?accent:TabStripe))draw.Graphics.FillRectangle(b,indicator); Color text=sel?accent:TabText; TextRenderer.DrawText(draw.Graphics,tabs.TabPages[draw.Index].Text,tabs.Font,draw.Bounds,text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);};
  bool pathTabsResizing=false;
  // Setting `ItemSize` can raise Resize again, and the flag stops that re-entry. Each tab gets
  // half the client width in 96-dpi units, minus 10, and at least 230. For example, 1200 px at 144
  // dpi gives scale 1.5 and (800−10)/2 = 395. Before the handle exists the scale stays 1.
  tabs.Resize += (s,ev)=>{ if(pathTabsResizing) return; pathTabsResizing=true; try { float scale=1; if(tabs.IsHandleCreated) using(var g=tabs.CreateGraphics()) scale=Math.Max(1,g.DpiX/96f); int tabW=Math.Max(230,(int)((tabs.ClientSize.Width/scale-10)/2)); if(tabs.ItemSize.Width!=tabW) tabs.ItemSize=new Size(tabW,46); tabs.Invalidate(); } finally { pathTabsResizing=false; } };
  var tools=new FlowLayoutPanel{BackColor=bg,Padding=new Padding(3)}; var clear=B("清空路径",(s,e)=>{path.Track.Clear();gpsPathText.Text="无差分 GPS 数据";path.Invalidate();}); clear.Width=160; var export=B("导出 GPS CSV",ExportGps); export.Width=185; tools.Controls.Add(gpsPathText);tools.Controls.Add(clear);tools.Controls.Add(export);
  live.Controls.Add(tools); live.Controls.Add(path);
  var guidanceInfo=L("尚未上传制导路径。支持 CSV/TXT：X,Y；East,North；或 Longitude,Latitude。",10,Color.Silver);
  // `SetTrack` runs only after `LoadGuidancePath` returns, so a file that fails to load leaves the
  // current guidance track as it was. The info text shows the file name, the point count and the
  // X/Y extents in invariant format.
  var guideTools=new FlowLayoutPanel{BackColor=bg,Padding=new Padding(3),WrapContents=false}; var importPath=B("上传制导路径",(s,e)=>{ var o=new OpenFileDialog{Filter="路径数据|*.csv;*.txt;*.tsv|CSV|*.csv|文本|*.txt;*.tsv",Title="上传 PC 制导路径"}; if(o.ShowDialog()!=DialogResult.OK)return; try{ var pts=LoadGuidancePath(o.FileName); guidancePath.SetTrack(pts); float xs=pts.Max(q=>q.X)-pts.Min(q=>q.X), ys=pts.Max(q=>q.Y)-pts.Min(q=>q.Y); guidanceInfo.Text=Path.GetFileName(o.FileName)+"    "+pts.Count+" 点    X 范围 "+xs.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" m    Y 范围 "+ys.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" m";}catch(Exception ex){ShowLargeMessage("制导路径","读取失败：\r\n"+ex.Message);} }); importPath.Width=195;
  var clearGuide=B("清空制导路径",(s,e)=>{guidancePath.Track.Clear();guidancePath.Invalidate();guidanceInfo.Text="尚未上传制导路径。";}); clearGuide.Width=195;
  guideTools.Controls.Add(importPath);guideTools.Controls.Add(clearGuide);guideTools.Controls.Add(guidanceInfo);guidance.Controls.Add(guideTools);guidance.Controls.Add(guidancePath);
  tabs.TabPages.Add(live);tabs.TabPages.Add(guidance);p.Controls.Add(tabs); tabs.SelectedIndex=0;
  // Avoid endless resize/layout feedback while tabs and flow panels are
  // created.
  bool pathLayoutRunning=false;
  // The toolbar takes the top 56 px and the path starts at y 62. The tab size is floored at
  // 600×360 and the path height at 200, so the children can overflow a small tab. For example, a
  // live tab of 800×500 gives a path of 800×438.
  MethodInvoker layout=()=>{
   if(pathLayoutRunning || p.IsDisposed) return;
   pathLayoutRunning=true;
   try {
    int w=Math.Max(600,live.ClientSize.Width), h=Math.Max(360,live.ClientSize.Height); tools.SetBounds(0,0,w,56); path.SetBounds(0,62,w,Math.Max(200,h-62));
    int guideW=Math.Max(600,guidance.ClientSize.Width), guideH=Math.Max(360,guidance.ClientSize.Height); guideTools.SetBounds(0,0,guideW,58); guidancePath.SetBounds(0,64,guideW,Math.Max(200,guideH-64));
   } finally { pathLayoutRunning=false; }
  };
  // Runs once now so both tabs are laid out before their first resize.
  live.Resize+=(s,e)=>layout(); guidance.Resize+=(s,e)=>layout(); layout();
  return p;
 }
 /// <summary>
 /// The file is decoded as strict UTF-8, which throws on invalid bytes, and falls back to GB18030.
 /// Blank lines are dropped, and at least two lines and two parsable points are required.
 /// </summary>
 List<PointF> LoadGuidancePath(string file){
  byte[] raw=File.ReadAllBytes(file); string text;
  try{ text=new UTF8Encoding(false,true).GetString(raw); }catch(DecoderFallbackException){ text=Encoding.GetEncoding("GB18030").GetString(raw); }
  string[] rows=text.Split(new[]{"\r\n","\n","\r"},StringSplitOptions.RemoveEmptyEntries); string[] data=rows.Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray();
  if(data.Length<2) throw new InvalidDataException("路径文件至少需要两个有效点。");
  // Fields may be separated by comma, tab, semicolon or space. A stray U+FEFF is trimmed so that a
  // byte-order mark does not hide the first header name.
  Func<string,string[]> split=line=>line.Split(new char[]{',','\t',';',' '},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim().Trim('\ufeff')).ToArray();
  // The first row counts as a header if any field has a letter or a non-ASCII character. Header
  // names are lowercased, with underscores and spaces removed, before matching.
  string[] first=split(data[0]); bool header=first.Any(x=>x.Any(char.IsLetter) || x.Any(c=>c>127)); string[] cols=header?first.Select(x=>x.ToLowerInvariant().Replace("_","").Replace(" ","")).ToArray():new string[0];
  // Without a header, column 0 is X and column 1 is Y, and the values are treated as planar.
  int xi=0,yi=1; bool geographic=false;
  // Takes the first column matching each axis. Any longitude or latitude name switches to
  // geographic mode, so "Longitude,Latitude" gives xi 0, yi 1 and geographic.
  if(header){ xi=Array.FindIndex(cols,x=>x=="x"||x.Contains("east")||x.Contains("easting")||x.Contains("longitude")||x=="lon"||x.Contains("经度")); yi=Array.FindIndex(cols,x=>x=="y"||x.Contains("north")||x.Contains("northing")||x.Contains("latitude")||x=="lat"||x.Contains("纬度")); geographic=cols.Any(x=>x.Contains("longitude")||x=="lon"||x.Contains("latitude")||x=="lat"||x.Contains("经度")||x.Contains("纬度"));
   if(xi<0||yi<0) throw new InvalidDataException("未识别到 X/Y、East/North 或 Longitude/Latitude 表头。"); }
  var raw2=new List<double[]>();
  // A row is skipped without notice if it lacks either column or either value does not parse in
  // the invariant culture.
  for(int li=header?1:0;li<data.Length;li++){ string[] v=split(data[li]); double a,b; if(xi<v.Length&&yi<v.Length&&double.TryParse(v[xi],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out a)&&double.TryParse(v[yi],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out b))raw2.Add(new[]{a,b}); }
  if(raw2.Count<2) throw new InvalidDataException("没有找到至少两个可识别的路径坐标点。");
  // The first valid point becomes the origin (0,0) of the returned path.
  double x0=raw2[0][0],y0=raw2[0][1];
  // Converts to flat east/north metres with the equatorial Earth radius, with east scaled by the
  // cosine of the first latitude. For example, 0.0001° of latitude is about 11.13 m, and at 22.5°
  // N 0.0001° of longitude is about 10.29 m.
  if(geographic){ double cosLat=Math.Cos(y0*Math.PI/180); return raw2.Select(q=>new PointF((float)((q[0]-x0)*Math.PI/180*6378137*cosLat),(float)((q[1]-y0)*Math.PI/180*6378137))).ToList(); }
  // Planar input is only shifted to start at the first point, with no scaling.
  return raw2.Select(q=>new PointF((float)(q[0]-x0),(float)(q[1]-y0))).ToList();
 }
}}
