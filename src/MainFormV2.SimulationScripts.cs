/*
 * Runs an external flight simulation, plays its samples back in the simulation view, and saves or
 * loads simulation and GPS data. The simulation runs in one of two ways: through a Python bridge
 * script with command-line arguments, or through a generated MATLAB/Octave wrapper around the
 * chosen .m file. Either way, the child process writes a temporary CSV that LoadTable reads into
 * samples. Playback shares the simulation list, simulationIndex, simulationPlaybackClock and
 * simulationPlaybackBaseTime. Each timer tick plays every sample up to the scaled elapsed time,
 * and RestartSimulationPlaybackClock must run before the timer starts so that time resumes from
 * the current index. Curve appearance overrides are stored in a pipe-delimited file whose keys are
 * Base64 encoded, and batch edits keep only the values that differ from each curve's defaults.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation{
public partial class MainFormV2:StationForm{
 /// <summary>
 /// Looks for the bridge script first among the runtime components and then in the application
 /// folder. The output CSV gets a GUID name in the temp folder, so concurrent runs never share a
 /// file.
 /// </summary>
 List<Sample> RunPythonSimulation(){
    if(string.IsNullOrEmpty(pythonPath)||!File.Exists(pythonPath))throw new Exception("请先在“程序设置”选择 python.exe");
    var script=RuntimeComponentPath("python_simulation_bridge.py");if(!File.Exists(script))script=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"python_simulation_bridge.py");if(!File.Exists(script))throw new Exception("运行组件中缺少 python_simulation_bridge.py");
    var output=Path.Combine(Path.GetTempPath(),"water_rocket_"+Guid.NewGuid().ToString("N")+".csv");
    // Gains are flattened per axis as kp, ki, kd, so axis i occupies indices i*3 to i*3+2; for
    // example, axis 1 fills slots 3, 4 and 5.
    var gains=new double[9];for(int i=0;i<3;i++){gains[i*3]=(double)kp[i].Value;gains[i*3+1]=(double)ki[i].Value;gains[i*3+2]=(double)kd[i].Value;}
    // Perturbations are sorted by time and encoded as "time:a,b,c" entries joined with semicolons.
    var pert=string.Join(";",perturbations.OrderBy(x=>x.Time).Select(x=>x.Time.ToString(CultureInfo.InvariantCulture)+":"+JoinArgs(x.Angles)));
    using(var process=Process.Start(new ProcessStartInfo(pythonPath,string.Format("\"{0}\" --model \"{1}\" --output \"{2}\" --duration {3} --initial {4} --setpoint {5} --gains {6} --deadband 0,0,0 --perturbations \"{7}\"",script,customScriptPath,output,((double)duration.Value).ToString(CultureInfo.InvariantCulture),JoinArgs(new[]{(double)r0.Value,(double)p0.Value,(double)y0.Value}),JoinArgs(desiredAngle.Select(x=>(double)x.Value).ToArray()),JoinArgs(gains),pert)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true})){
      // Both pipes are drained asynchronously before waiting, because a child that fills an unread
      // output pipe would block and never exit.
      var outTask=process.StandardOutput.ReadToEndAsync();var errTask=process.StandardError.ReadToEndAsync();
      // After 120 seconds the process is killed and the run fails; a Kill failure is ignored
      // because the process may have already exited.
      if(!process.WaitForExit(120000)){try{process.Kill();}catch{}throw new Exception("Python 计算超过 120 秒");}
      // A nonzero exit code turns the captured stderr text into the exception message.
      var error=errTask.Result;if(process.ExitCode!=0)throw new Exception(error);
    }
    return LoadTable(output);
 }
 List<Sample> RunMatlabSimulation(){
    if(string.IsNullOrWhiteSpace(customScriptPath)||!File.Exists(customScriptPath))throw new Exception("请选择有效的 .m 计算文件");
    var exe=ResolveMatlabExecutable();
    if(string.IsNullOrEmpty(exe))throw new Exception("未找到 MATLAB 或 GNU Octave。请在“程序设置 → MATLAB 计算环境”选择 matlab.exe、octave-cli.exe 或 octave.exe。");
    string output=Path.Combine(Path.GetTempPath(),"water_rocket_matlab_"+Guid.NewGuid().ToString("N")+".csv");
    var wrapper=Path.Combine(Path.GetTempPath(),"wrgs_matlab_wrapper_"+Guid.NewGuid().ToString("N")+".m");
    // Single quotes are doubled to escape them inside MATLAB string literals, so a path such as
    // a'b becomes a''b. The function name is the file name, because feval resolves the function by
    // file.
    string function=Path.GetFileNameWithoutExtension(customScriptPath),folder=Path.GetDirectoryName(customScriptPath).Replace("'","''"),outPath=output.Replace("'","''"),srcPath=customScriptPath.Replace("'","''");
    var gains=new double[9];for(int i=0;i<3;i++){gains[i*3]=(double)kp[i].Value;gains[i*3+1]=(double)ki[i].Value;gains[i*3+2]=(double)kd[i].Value;}
    // The first line that is neither blank nor a % comment decides whether the file is a function
    // or a plain script.
    string firstStatement=File.ReadLines(customScriptPath).Select(x=>x.Trim()).FirstOrDefault(x=>x.Length>0&&!x.StartsWith("%"))??"";
    bool isFunction=firstStatement.StartsWith("function",StringComparison.OrdinalIgnoreCase);
    var code=new StringBuilder();code.AppendLine("addpath('"+folder+"');");
    code.AppendLine("wrgs.output_csv='"+outPath+"';");
    // G17 with the invariant culture round-trips the double exactly and always uses '.' as the
    // decimal separator.
    code.AppendLine("wrgs.duration="+((double)duration.Value).ToString("G17",CultureInfo.InvariantCulture)+";");
    // Commas become spaces to form a MATLAB row vector, so "1,2,3" becomes [1 2 3].
    code.AppendLine("wrgs.initial=["+JoinArgs(new[]{(double)r0.Value,(double)p0.Value,(double)y0.Value}).Replace(',',' ')+"];");
    code.AppendLine("wrgs.setpoint=["+JoinArgs(desiredAngle.Select(x=>(double)x.Value).ToArray()).Replace(',',' ')+"];");
    code.AppendLine("wrgs.gains=["+JoinArgs(gains).Replace(',',' ')+"];");
    code.AppendLine("wrgs_result=[];");
    // Functions are first called with the wrgs struct. If that call throws, the (outputCsv,
    // duration) signature is tried, and if that also fails the first error is rethrown.
    if(isFunction)code.AppendLine("try, wrgs_result=feval('"+function+"',wrgs); catch first_error, try, feval('"+function+"',wrgs.output_csv,wrgs.duration); catch, rethrow(first_error); end, end");
    else code.AppendLine("run('"+srcPath+"');");
    // When the program wrote no CSV but left a result, the wrapper writes the result itself. A
    // table goes through writetable; a numeric matrix gets a header followed by its first four
    // columns.
    code.AppendLine("if ~exist(wrgs.output_csv,'file') && ~isempty(wrgs_result)");
    code.AppendLine(" if isa(wrgs_result,'table'), writetable(wrgs_result,wrgs.output_csv); elseif isnumeric(wrgs_result) && size(wrgs_result,2)>=4, fid=fopen(wrgs.output_csv,'w'); fprintf(fid,'time,roll,pitch,yaw\\n'); fclose(fid); dlmwrite(wrgs.output_csv,wrgs_result(:,1:4),'-append','delimiter',',','precision','%.12g'); else, error('wrgs_result must be a table or numeric matrix with time,roll,pitch,yaw columns'); end");
    code.AppendLine("end");
    code.AppendLine("if ~exist(wrgs.output_csv,'file'), error('The .m program did not create output CSV or wrgs_result'); end");
    // The wrapper is written as UTF-8 without a byte order mark.
    File.WriteAllText(wrapper,code.ToString(),new UTF8Encoding(false));
    // Octave is detected by the executable name's prefix. Octave runs the wrapper file directly,
    // while MATLAB gets -batch with run('...') and the wrapper path quote-escaped.
    bool octave=Path.GetFileName(exe).StartsWith("octave",StringComparison.OrdinalIgnoreCase);
    var args=octave?"--quiet --no-gui \""+wrapper+"\"":"-batch \"run('"+wrapper.Replace("'","''")+"')\"";
    var psi=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true,WorkingDirectory=folder};
    using(var process=Process.Start(psi)){
      var outTask=process.StandardOutput.ReadToEndAsync();var errTask=process.StandardError.ReadToEndAsync();
      if(!process.WaitForExit(120000)){try{process.Kill();}catch{}throw new Exception("MATLAB/Octave 计算超过 120 秒");}
      string stdout=outTask.Result,stderr=errTask.Result;
      // Stderr and stdout are combined because MATLAB and Octave may report errors on either
      // stream.
      if(process.ExitCode!=0)throw new Exception((stderr+Environment.NewLine+stdout).Trim());
    }
    // A zero exit code is not enough: the CSV must also exist before it is loaded.
    if(!File.Exists(output))throw new Exception(".m 程序没有生成 CSV。函数可接收 wrgs 结构并返回 table/数值矩阵，脚本可设置 wrgs_result；也兼容 函数(outputCsv,duration)。");
    return LoadTable(output);
 }
 /// <summary>
 /// Search order: the configured path, then each PATH folder tried with matlab.exe, octave-cli.exe
 /// and octave.exe in turn, then a recursive search under the Program Files MATLAB and GNU Octave
 /// folders. Null means nothing was found.
 /// </summary>
 string ResolveMatlabExecutable(){
    if(!string.IsNullOrWhiteSpace(matlabPath)&&File.Exists(matlabPath))return matlabPath;
    var names=new[]{"matlab.exe","octave-cli.exe","octave.exe"};
    // The try/catch skips PATH entries that Path.Combine or File.Exists reject, such as entries
    // with invalid characters.
    foreach(var folder in (Environment.GetEnvironmentVariable("PATH")??"").Split(';')){foreach(var name in names){try{var candidate=Path.Combine(folder.Trim(),name);if(File.Exists(candidate))return candidate;}catch{}}}
    var roots=new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MATLAB"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"GNU Octave")};
    // When several matches exist, the path that sorts last lexically is taken.
    foreach(var root in roots)if(Directory.Exists(root))foreach(var name in names){var found=Directory.GetFiles(root,name,SearchOption.AllDirectories).OrderByDescending(x=>x).FirstOrDefault();if(found!=null)return found;}
    return null;
 }
 /// <summary>
 /// Joins values with commas in round-trip invariant form, so {1.5, 0} becomes "1.5,0".
 /// </summary>
 string JoinArgs(double[]values){return string.Join(",",values.Select(x=>x.ToString("G17",CultureInfo.InvariantCulture)));}
 /// <summary>
 /// The base time is the T of the last played sample, or the first sample's T when nothing has
 /// played yet, so restarting resumes from the current position.
 /// </summary>
 void RestartSimulationPlaybackClock(){simulationPlaybackBaseTime=simulationIndex>0&&simulationIndex<=simulation.Count?simulation[simulationIndex-1].T:(simulation.Count>0?simulation[0].T:0);simulationPlaybackClock.Restart();}
 /// <summary>
 /// Timer handler. When every sample has been played it stops the timer and clock. In mode 1 it
 /// shows the Euclidean distance from the final position to the target position.
 /// </summary>
 void SimulationPlayback(object sender,EventArgs e){if(simulationIndex>=simulation.Count){simulationTimer.Stop();simulationPlaybackClock.Stop();if(simulationType.SelectedIndex==1&&simulation.Count>0){var last=simulation[simulation.Count-1];var err=Math.Sqrt(Enumerable.Range(0,3).Sum(i=>Math.Pow(last.Position[i]-(double)targetPosition[i].Value,2)));simLamp.Text="● 完成 · 距目标 "+err.ToString("0.00")+" m";}else simLamp.Text="● 仿真完成";simLamp.ForeColor=Color.Lime;return;}
 // Simulated time is the base time plus wall time scaled by the rate; for example, base 2 s,
 // elapsed 1.5 s and rate 2 give t = 5 s.
 double t=simulationPlaybackBaseTime+simulationPlaybackClock.Elapsed.TotalSeconds*(double)simulationRate.Value;
 // The stride keeps roughly 700 plotted points; 2000 samples give ceil(2.857) = 3, so every third
 // sample is plotted.
 int step=Math.Max(1,(int)Math.Ceiling(simulation.Count/700.0));Sample latest=null;
 while(simulationIndex<simulation.Count&&simulation[simulationIndex].T<=t){var s=simulation[simulationIndex];
   // Only stride samples and the final sample reach the chart, and NaN values are skipped. Series
   // 0–2 hold angles, 3–5 acceleration, 6–8 velocity and 9–11 position.
   if(simulationIndex%step==0||simulationIndex==simulation.Count-1)for(int i=0;i<3;i++){if(!double.IsNaN(s.Angle[i]))simChart.Series[i].Points.AddXY(s.T,s.Angle[i]);if(!double.IsNaN(s.Acceleration[i]))simChart.Series[3+i].Points.AddXY(s.T,s.Acceleration[i]);if(!double.IsNaN(s.Velocity[i]))simChart.Series[6+i].Points.AddXY(s.T,s.Velocity[i]);if(!double.IsNaN(s.Position[i]))simChart.Series[9+i].Points.AddXY(s.T,s.Position[i]);}
   latest=s;simulationIndex++;}
 // Only the newest sample consumed this tick moves the model, so there is one redraw per tick.
 if(latest!=null){simModel.Roll=latest.Angle[0];simModel.Pitch=latest.Angle[1];simModel.Yaw=latest.Angle[2];simModel.MoveX=latest.Position[0];simModel.MoveY=latest.Position[1];simModel.MoveZ=latest.Position[2];simModel.TrackPosition(latest.Position[0],latest.Position[1],latest.Position[2]);simModel.Invalidate();}
 // Progress uses a 0–1000 scale; index 350 of 1000 samples gives 350.
 if(simulation.Count>0)simProgress.Value=Math.Max(0,Math.Min(1000,simulationIndex*1000/simulation.Count));
 // Repeats the completion handling when this tick consumed the last sample.
 if(simulationIndex>=simulation.Count){simulationTimer.Stop();simulationPlaybackClock.Stop();if(simulationType.SelectedIndex==1&&simulation.Count>0){var last=simulation[simulation.Count-1];var err=Math.Sqrt(Enumerable.Range(0,3).Sum(i=>Math.Pow(last.Position[i]-(double)targetPosition[i].Value,2)));simLamp.Text="● 完成 · 距目标 "+err.ToString("0.00")+" m";}else simLamp.Text="● 仿真完成";simLamp.ForeColor=Color.Lime;}
 }
 /// <summary>
 /// Stops playback and rebuilds the chart and trail up to the progress bar's position; the timer is
 /// not restarted here.
 /// </summary>
 void SeekSimulation(){
   if(simulation.Count==0)return;
   simulationTimer.Stop();simulationPlaybackClock.Stop();
   // For example, progress 500 with 2001 samples gives index 1000, and the index is clamped to the
   // last sample.
   simulationIndex=Math.Min(simulation.Count-1,simProgress.Value*simulation.Count/1000);
   ClearChart(simChart);
   int step=Math.Max(1,(int)Math.Ceiling(simulation.Count/700.0));
   for(int k=0;k<=simulationIndex;k+=step)for(int i=0;i<3;i++){simChart.Series[i].Points.AddXY(simulation[k].T,simulation[k].Angle[i]);simChart.Series[3+i].Points.AddXY(simulation[k].T,simulation[k].Acceleration[i]);simChart.Series[6+i].Points.AddXY(simulation[k].T,simulation[k].Velocity[i]);simChart.Series[9+i].Points.AddXY(simulation[k].T,simulation[k].Position[i]);}
   // The trail is cleared and then rebuilt at the same stride, so it matches the redrawn chart.
   var s=simulation[simulationIndex];simModel.Roll=s.Angle[0];simModel.Pitch=s.Angle[1];simModel.Yaw=s.Angle[2];simModel.MoveX=s.Position[0];simModel.MoveY=s.Position[1];simModel.MoveZ=s.Position[2];simModel.ClearPositionTrail();
   for(int k=0;k<=simulationIndex;k+=step)simModel.TrackPosition(simulation[k].Position[0],simulation[k].Position[1],simulation[k].Position[2]);
   simModel.Invalidate();simLamp.Text="● 已定位 "+s.T.ToString("F2")+" s";simLamp.ForeColor=Color.DeepSkyBlue;
 }
 void SaveSimulationCsv(object sender,EventArgs e){if(simulation.Count==0){StationMessageBox.Show("请先运行仿真。",Text);return;}
  string path=ChooseOutputFile(Path.Combine(simulationDir,"数据"),".csv","仿真数据","CSV 仿真数据");if(string.IsNullOrEmpty(path))return;
  // A write failure shows the error and skips the success notice. The file is UTF-8 with a byte
  // order mark, and each sample is written through TeeLine.
  try{using(var sw=new StreamWriter(path,false,new UTF8Encoding(true))){WriteRawDataHeader(sw,false);foreach(var s in simulation)sw.WriteLine(TeeLine(s));}}catch(Exception x){StationMessageBox.Show("无法写入 CSV 文件："+x.Message,Text);return;}
  ShowSuccessNotice("仿真数据已保存：\n"+path);
 }
 void SaveSimulationTee(object sender,EventArgs e){if(simulation.Count==0){StationMessageBox.Show("请先运行仿真。",Text);return;}
  string path=ChooseOutputFile(Path.Combine(simulationDir,"波形"),".tee","仿真波形","TEE 仿真波形");if(string.IsNullOrEmpty(path))return;
  // The TEE format adds a version marker line and writes the header with the TEE flag set.
  using(var sw=new StreamWriter(path,false,new UTF8Encoding(true))){sw.WriteLine("# WaterRocket Simulation TEE v2");WriteRawDataHeader(sw,true);foreach(var s in simulation)sw.WriteLine(TeeLine(s));}
  ShowSuccessNotice("仿真 TEE 已保存：\n"+path);
 }
 void LoadSimulationFile(object sender,EventArgs e){var ofd=new OpenFileDialog{Filter="仿真数据|*.csv;*.tee|CSV|*.csv|TEE|*.tee",InitialDirectory=simulationDir};if(ofd.ShowDialog()!=DialogResult.OK)return;
  // Duration becomes the last sample's time rounded up and clamped to the control's range, so 12.3
  // s gives 13. The clock is restarted before the timer so playback starts at the first sample's
  // time.
  try{simulation.Clear();simulation.AddRange(LoadTable(ofd.FileName));ClearChart(simChart);simulationIndex=0;simProgress.Value=0;duration.Value=Math.Max(duration.Minimum,Math.Min(duration.Maximum,(decimal)Math.Ceiling(simulation.Last().T)));simChart.ChartAreas["position"].AxisY.StripLines.Clear();ApplySimulationAxes(false);simLamp.Text="● 播放已读取文件";RestartSimulationPlaybackClock();simulationTimer.Start();}catch(Exception ex){StationMessageBox.Show("读取仿真文件失败："+ex.Message,Text);}
 }
 /// <summary>
 /// Shifts times so the earliest sample plots at 0 and fits every X axis to the data span.
 /// </summary>
 void PlotSimple(Chart c,List<Sample> data)
 {
  ClearChart(c);
  // 波形从 0 秒开始显示，时间轴以最早的采样时间为起点。
  double originTime=data.Count==0?0:data.Min(x=>x.T);
  foreach(var s in data)
  {
   for(int i=0;i<3;i++)
   {
    double displayTime=Math.Max(0,s.T-originTime);
    if(!double.IsNaN(s.Angle[i])) c.Series[i].Points.AddXY(displayTime,s.Angle[i]);
    // Acceleration is drawn only on charts that have at least six series.
    if(c.Series.Count>=6&&!double.IsNaN(s.Acceleration[i])) c.Series[3+i].Points.AddXY(displayTime,s.Acceleration[i]);
   }
  }
  // The span is at least 1 s; samples from 3.0 to 3.4 s give max(1, 0.4) = 1.
  double displaySpan=data.Count==0?1:Math.Max(1,data.Max(x=>x.T)-originTime);
  foreach(ChartArea area in c.ChartAreas)
  {
   area.AxisX.Minimum=0;
   area.AxisX.Maximum=displaySpan;
   area.AxisX.IsMarginVisible=false;
  }
  UpdateAnalysisChartMode();return;
 }
 void SaveChart(Chart c,string prefix){string path=ChooseOutputFile(dataDir,".png",prefix=="analysis"?"分析图像":"波形图像","PNG 图像");if(!string.IsNullOrEmpty(path)){c.SaveImage(path,ChartImageFormat.Png);ShowSuccessNotice("图像已保存：\n"+path);}}
 /// <summary>
 /// Writes X as longitude and Y as latitude with nine significant digits; an empty track writes
 /// nothing.
 /// </summary>
 void ExportGps(object sender,EventArgs e){
   if(path.Track.Count==0){
      StationMessageBox.Show("当前没有差分 GPS / 差分位置数据，不会生成路径文件。",Text);
      return;
   }
   string p=ChooseOutputFile(Path.Combine(dataDir,"数据"),".csv","飞行路径","CSV 飞行路径");
   if(string.IsNullOrEmpty(p))return;
   try{
      using(var w=new StreamWriter(p,false,new UTF8Encoding(true)))
      {
         w.WriteLine("longitude,latitude");
         foreach(var pt in path.Track)
            w.WriteLine(pt.X.ToString("G9",CultureInfo.InvariantCulture)+","+pt.Y.ToString("G9",CultureInfo.InvariantCulture));
      }
   }catch(Exception x){StationMessageBox.Show("无法写入 CSV 文件："+x.Message,Text);return;}
   ShowSuccessNotice("GPS 路径已保存：\n"+p);
 }

 string AppearanceConfigPath{get{return namingConfigPath+".appearance";}}
 string ParameterSchemeDirectory{get{return Path.Combine(dataDir,"参数方案");}}
 /// <summary>
 /// Each line is either Curve|base64 key|HTML colour|dash style or Cursor|base64 path. A malformed
 /// line is skipped on its own, an unknown or NotSet dash style is rejected, and the cursor path is
 /// cleared when its scheme fails to load.
 /// </summary>
 void LoadAppearanceSettings(){
  if(!File.Exists(AppearanceConfigPath))return;
  string[] lines;
  try{lines=File.ReadAllLines(AppearanceConfigPath,Encoding.UTF8);}catch{return;}
  foreach(var line in lines)try{var f=line.Split('|');
   if(f.Length==4&&f[0]=="Curve"){ChartDashStyle dash;if(Enum.TryParse(f[3],out dash)&&Enum.IsDefined(typeof(ChartDashStyle),dash)&&dash!=ChartDashStyle.NotSet)waveAppearances[Encoding.UTF8.GetString(Convert.FromBase64String(f[1]))]=new WaveAppearance(ColorTranslator.FromHtml(f[2]),dash);}
   else if(f.Length==2&&f[0]=="Cursor")cursorSchemePath=Encoding.UTF8.GetString(Convert.FromBase64String(f[1]));
  }catch{}
  if(!string.IsNullOrEmpty(cursorSchemePath)){try{ImportedStationCursors.Load(cursorSchemePath);}catch{cursorSchemePath="";}}
 }
 /// <summary>
 /// The lines are written to a .tmp file first and then swapped in with File.Replace or File.Move,
 /// so the existing file is never left half-written. A Cursor line is always included.
 /// </summary>
 void SaveAppearanceSettings(){
  Directory.CreateDirectory(Path.GetDirectoryName(AppearanceConfigPath));
  var lines=waveAppearances.Select(p=>"Curve|"+Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Key))+"|"+ColorTranslator.ToHtml(p.Value.Color)+"|"+p.Value.Dash).ToList();
  lines.Add("Cursor|"+Convert.ToBase64String(Encoding.UTF8.GetBytes(cursorSchemePath)));
  string temp=AppearanceConfigPath+".tmp";File.WriteAllLines(temp,lines,new UTF8Encoding(false));
  if(File.Exists(AppearanceConfigPath))File.Replace(temp,AppearanceConfigPath,null);else File.Move(temp,AppearanceConfigPath);
 }
 /// <summary>
 /// The series' first-seen colour and dash are recorded as defaults. A key may carry a
 /// tab-separated suffix, and the part before the tab is the fallback key for overrides.
 /// </summary>
 void ApplyWaveAppearance(Series series,string key){
  series.Tag=key;if(!waveDefaults.ContainsKey(key))waveDefaults[key]=new WaveAppearance(series.Color,series.BorderDashStyle);
  WaveAppearance a;string logical=key.Split('\t')[0];
  if(waveAppearances.TryGetValue(key,out a)||(logical!=key&&waveAppearances.TryGetValue(logical,out a))){series.Color=a.Color;series.BorderDashStyle=a.Dash;}
  // Any non-solid dash switches the series to the plain Line chart type.
  if(series.BorderDashStyle!=ChartDashStyle.Solid)series.ChartType=SeriesChartType.Line;
 }
 /// <summary>
 /// Quantities 0–3 combine a prefix with an axis name, where quantity 2 uses X/Y/Z and the others
 /// use Roll/Pitch/Yaw; for example, (1, 2) gives "角速度 Yaw". Quantity 4 gives User1 and up, 5 gives
 /// PWM pins, and anything else gives Mag axes.
 /// </summary>
 string WaveCurveKey(int quantity,int curve){
  if(quantity<4){string[] q={"角度 ","角速度 ","加速度 ","力矩 "};string[] p=quantity==2?new[]{"X","Y","Z"}:new[]{"Roll","Pitch","Yaw"};return q[quantity]+p[curve];}
  if(quantity==4)return "User"+(curve+1);
  if(quantity==5)return "PWM "+new[]{"PE9","PE11","PD12","PD13"}[curve];
  return "Mag "+new[]{"X","Y","Z"}[curve];
 }
 /// <summary>
 /// Reset removes the staged entry, and keys with no recorded default are skipped. A null colour or
 /// dash keeps the already-staged value. A result equal to the default is removed, so pending holds
 /// only differences: restaging a default red solid curve as red solid clears it.
 /// </summary>
 void StageWaveAppearanceBatch(Dictionary<string,WaveAppearance>pending,IEnumerable<string>keys,Color?color,ChartDashStyle?dash,bool reset){
  foreach(string key in keys.Distinct()){
    if(reset){pending.Remove(key);continue;}WaveAppearance cur;if(!waveDefaults.TryGetValue(key,out cur))continue;
    WaveAppearance staged;if(!pending.TryGetValue(key,out staged))staged=cur;
    Color c=color==null?staged.Color:color.Value;ChartDashStyle d=dash==null?staged.Dash:dash.Value;
    if(c.ToArgb()==cur.Color.ToArgb()&&d==cur.Dash)pending.Remove(key);else pending[key]=new WaveAppearance(c,d);
  }
 }
}}
