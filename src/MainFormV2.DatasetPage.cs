/*
 * Builds the multi-file dataset comparison page and the unified analysis page that hosts it beside
 * the single-run analysis page. It also provides helpers for running a Python script in the
 * background and for sizing pages. Choosing a folder walks it recursively and keeps CSV/TEE files,
 * skipping files whose header marks them as derived metric tables. Each remaining file is loaded
 * and scored per axis, and files whose names differ only by a trailing N-number are then
 * aggregated into group rows. Python output lines are streamed into a TextBox through BeginInvoke,
 * and exit success is reported on the UI thread once the process ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;
namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack. Files
    /// are yielded lazily as each directory is popped, and a directory that throws an access or IO
    /// error is skipped along with everything beneath it.
    /// </summary>
    static IEnumerable<string> ReadableFiles(string root){
      Stack<string> dirs=new Stack<string>();dirs.Push(root);
      while(dirs.Count>0){
        string dir=dirs.Pop();string[] found,subs;
        // Both listings share one try, so if GetDirectories fails, the files already found in that
        // directory are dropped as well.
        try{found=Directory.GetFiles(dir);subs=Directory.GetDirectories(dir);}catch(UnauthorizedAccessException){continue;}catch(IOException){continue;}
        foreach(string f in found)yield return f;
        foreach(string s in subs)dirs.Push(s);
      }
    }
    string DatasetGroupKey(string file){
      string name=Path.GetFileNameWithoutExtension(file);
      // Removes a trailing N-number, in any case, that follows "__", "_", "-" or whitespace:
      // "pid_a-N3" gives "pid_a" and "run N12" gives "run". A bare "N1" has no separator and stays
      // whole, and "_N1" would become empty, so the full name is used instead.
      string group=Regex.Replace(name,"(?i)(?:__|[_\\-\\s])N\\d+$","");
      return string.IsNullOrWhiteSpace(group)?name:group;
    }
    bool IsAnalysisMetricsFile(string file){
      try{
        // Only the first 8 lines are read. Comment and blank lines are passed over, and the first
        // other line decides the result.
        foreach(string raw in File.ReadLines(file,Encoding.UTF8).Take(8)){
          string head=raw.Trim().TrimStart('\uFEFF');
          if(head.StartsWith("# WaterRocket Analysis Metrics",StringComparison.OrdinalIgnoreCase))return true;
          if(head.StartsWith("#")||head.Length==0)continue;
          string schema=head.ToLowerInvariant();
          // A header whose comma-separated fields, after trimming, include time, roll, pitch and
          // yaw is raw telemetry, so the file is not treated as a metrics table.
          if(schema.Split(',').Select(x=>x.Trim()).Contains("time")&&schema.Split(',').Select(x=>x.Trim()).Contains("roll")
             &&schema.Split(',').Select(x=>x.Trim()).Contains("pitch")&&schema.Split(',').Select(x=>x.Trim()).Contains("yaw"))return false;
          // Otherwise the file counts as metrics only for the axis/data header or an overshoot
          // column together with rmse; any other first line means raw data.
          return head.StartsWith("轴/数据",StringComparison.OrdinalIgnoreCase)||(head.Contains("超调量")&&schema.Contains("rmse"));
        }
      }catch{}
      // Reached on a read error, or when all of the first 8 lines are comments or blank, so such
      // files are still tried as raw data.
      return false;
    }

    Panel DatasetPage(){
      Panel p=Page("多组数据对比");
      Panel summary=new Panel{Dock=DockStyle.Fill,BackColor=bg};
      Label title=L("多文件与同组数据分析",15,cyan),note=L("递归读取程序保存的 CSV、TEE 原始数据；同一 PID 文件名末尾的 N1、N2…视为同组重复试验。",11,Color.White),folder=L("尚未选择数据文件夹",10,Color.Silver),scanStatus=L("等待读取数据",9,Color.Silver);
      DataGridView grid=CreateDatasetGrid(new[]{"文件","组别","格式","样本数","时长(s)","Roll幅值","Pitch幅值","Yaw幅值","平均RMSE","累计IAE","累计ISE","飞行模式"});
      DataGridView groups=CreateDatasetGrid(new[]{"参数组","有效试验","格式","总样本","总时长(s)","Roll最大幅值","Pitch最大幅值","Yaw最大幅值","组内平均RMSE","RMSE标准差","平均IAE","平均ISE","飞行模式"});
      TabControl views=new ThemedTabControl{Font=new Font("Microsoft YaHei UI",10.5f,FontStyle.Bold),DrawMode=TabDrawMode.OwnerDrawFixed,SizeMode=TabSizeMode.Fixed,ItemSize=new Size(220,42)};
      TabPage perFile=new TabPage("逐文件分析"){BackColor=panel},grouped=new TabPage("同组汇总分析"){BackColor=panel};
      grid.Dock=groups.Dock=DockStyle.Fill;perFile.Controls.Add(grid);grouped.Controls.Add(groups);views.TabPages.Add(perFile);views.TabPages.Add(grouped);
      // Tab 0 is drawn blue and the other tab green; with smoothUi the shared tab renderer is used
      // instead of the flat fill and border.
      views.DrawItem+=(sender,e)=>{
        Color color=e.Index==0?Color.FromArgb(20,132,192):Color.FromArgb(31,158,111);
        if(smoothUi){DrawUnifiedTab(views,e,color);return;}
        bool selected=(e.State&DrawItemState.Selected)!=0;
        Color tabFill=selected?ControlPaint.Light(color,.16f):ControlPaint.Dark(color,.08f);
        using(Brush fill=new SolidBrush(tabFill))e.Graphics.FillRectangle(fill,e.Bounds);
        using(Pen border=new Pen(selected?Color.White:color,selected?2:1))e.Graphics.DrawRectangle(border,e.Bounds.X,e.Bounds.Y,e.Bounds.Width-1,e.Bounds.Height-1);
        using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})e.Graphics.DrawString(views.TabPages[e.Index].Text,views.Font,Brushes.White,e.Bounds,sf);
      };
      // Both grids are cleared before parsing so that repeated scans do not pile up rows;
      // datasetFolder is updated even if no file later parses.
      Button choose=B("上传数据文件夹",(_,__)=>{FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择包含 CSV 或 TEE 原始数据的文件夹"};if(dialog.ShowDialog()!=DialogResult.OK)return;datasetFolder=dialog.SelectedPath;folder.Text=datasetFolder;grid.Rows.Clear();groups.Rows.Clear();
        List<DatasetFileAnalysis> parsed=new List<DatasetFileAnalysis>();List<string> failed=new List<string>(),skippedMetrics=new List<string>();
        // Sorting by name fixes the row order and the order of files inside each group.
        string[] files=ReadableFiles(dialog.SelectedPath).Where(x=>string.Equals(Path.GetExtension(x),".csv",StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetExtension(x),".tee",StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).ToArray();
        foreach(string file in files){
          if(IsAnalysisMetricsFile(file)){skippedMetrics.Add(Path.GetFileName(file));continue;}
          // A file needs at least 2 samples to have a time span. Guided data uses the guided
          // metric for axes 0 to 2, and other data uses Simulator.Calculate with NaN. Duration is
          // clamped at 0 if the last timestamp precedes the first. Any load or scoring exception
          // puts the file and its message into failed.
          try{List<Sample> data=LoadTable(file);if(data.Count<2)throw new Exception("有效样本不足 2 个");bool guided=IsGuidedMode(data);Metric[] metrics=Enumerable.Range(0,3).Select(axis=>guided?CalculateGuidedMetric(data,axis):Simulator.Calculate(data,axis,double.NaN)).ToArray();DatasetFileAnalysis analysis=new DatasetFileAnalysis{FilePath=file,GroupKey=DatasetGroupKey(file),Data=data,Metrics=metrics,Guided=guided,Duration=Math.Max(0,data.Last().T-data.First().T)};parsed.Add(analysis);
            // Amplitude is the largest absolute angle per axis; mean RMSE averages the three axes,
            // while IAE and ISE sum them.
            grid.Rows.Add(Path.GetFileName(file),analysis.GroupKey,Path.GetExtension(file).TrimStart('.').ToUpperInvariant(),data.Count,F(analysis.Duration),F(data.Max(x=>Math.Abs(x.Angle[0]))),F(data.Max(x=>Math.Abs(x.Angle[1]))),F(data.Max(x=>Math.Abs(x.Angle[2]))),F(metrics.Average(x=>x.Rmse)),F(metrics.Sum(x=>x.Iae)),F(metrics.Sum(x=>x.Ise)),guided?"制导模式":"自稳模式");
          }catch(Exception ex){failed.Add(Path.GetFileName(file)+"："+ex.Message);}
        }
        foreach(IGrouping<string,DatasetFileAnalysis> group in parsed.GroupBy(x=>x.GroupKey).OrderBy(x=>x.Key,StringComparer.CurrentCultureIgnoreCase)){
          List<DatasetFileAnalysis> items=group.ToList();
          // Each file first averages its three axis RMSEs, and those per-file values are then
          // averaged across the group.
          double meanRmse=items.Average(x=>x.Metrics.Average(m=>m.Rmse));
          // Population standard deviation, dividing by the file count. File means 1.0 and 3.0 give
          // mean 2.0 and squared deviations 1 and 1, so sd is 1.0; a single-file group gives 0.
          double sdRmse=Math.Sqrt(items.Average(x=>Math.Pow(x.Metrics.Average(m=>m.Rmse)-meanRmse,2)));
          // Distinct extensions sorted alphabetically, so a mixed group shows "CSV+TEE".
          string formats=string.Join("+",items.Select(x=>Path.GetExtension(x.FilePath).TrimStart('.').ToUpperInvariant()).Distinct().OrderBy(x=>x));
          // Modes keep first-seen order, and a group mixing both modes lists both.
          string mode=string.Join("+",items.Select(x=>x.Guided?"制导":"自稳").Distinct());
          groups.Rows.Add(group.Key,items.Count,formats,items.Sum(x=>x.Data.Count),F(items.Sum(x=>x.Duration)),F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[0])))),F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[1])))),F(items.Max(x=>x.Data.Max(s=>Math.Abs(s.Angle[2])))),F(meanRmse),F(sdRmse),F(items.Average(x=>x.Metrics.Sum(m=>m.Iae))),F(items.Average(x=>x.Metrics.Sum(m=>m.Ise))),mode);
        }
        // The group count is taken from the group grid's rows, which hold one row per group
        // because the grid was cleared at the start.
        scanStatus.Text=$"扫描 {files.Length} 个文件，有效原始数据 {parsed.Count} 个，形成 {groups.Rows.Count} 个同组数据集；忽略派生指标 {skippedMetrics.Count} 个，异常 {failed.Count} 个。";scanStatus.ForeColor=parsed.Count>0?ThemePalette.SuccessDark:Color.OrangeRed;
        // When nothing parsed, at most 12 failure reasons are shown in the dialog; otherwise the
        // status only hints that details are available.
        if(parsed.Count==0)ShowLargeMessage("数据集分析","没有找到可分析的 CSV/TEE 原始数据。\r\n\r\n"+string.Join("\r\n",failed.Take(12)));
        else if(failed.Count>0)scanStatus.Text+=" 双击此提示查看异常原因。";
        // The failure list is kept on the label's Tag for the double-click handler below.
        scanStatus.Tag=failed;});
      choose.Width=190;
      scanStatus.DoubleClick+=(_,__)=>{if(scanStatus.Tag is List<string> failed&&failed.Count>0)ShowLargeMessage("已跳过的文件",string.Join("\r\n",failed));};
      summary.Controls.AddRange(new Control[]{title,note,folder,scanStatus,choose,views});
      // Layout assumes at least 800×600, so on a smaller panel controls keep their positions and
      // are clipped; the tab view is at least 300 high.
      p.Controls.Add(summary);MethodInvoker layout=()=>{int width=Math.Max(800,summary.ClientSize.Width),height=Math.Max(600,summary.ClientSize.Height);title.SetBounds(18,14,width-36,42);note.SetBounds(18,60,width-240,36);choose.SetBounds(width-210,55,190,42);folder.SetBounds(18,100,width-36,28);scanStatus.SetBounds(18,128,width-36,28);views.SetBounds(18,160,width-36,Math.Max(300,height-178));};
      summary.Resize+=(_,__)=>layout();layout();
      return p;
    }
    Panel UnifiedAnalysisPage(){
      Panel page=Page("数据分析");
      TabControl tabs=new ThemedTabControl{Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",11.5f,FontStyle.Bold),ItemSize=new Size(220,46),SizeMode=TabSizeMode.Fixed,DrawMode=TabDrawMode.OwnerDrawFixed};
      TabPage single=new TabPage("单组数据分析"){BackColor=bg},grouped=new TabPage("多组数据对比"){BackColor=bg};
      Panel analysis=AnalysisPage();Panel comparison=DatasetPage();analysis.Dock=comparison.Dock=DockStyle.Fill;
      single.Controls.Add(analysis);grouped.Controls.Add(comparison);tabs.TabPages.Add(single);tabs.TabPages.Add(grouped);
      tabs.DrawItem+=(sender,e)=>DrawUnifiedTab(tabs,e,e.Index==0?Color.FromArgb(18,151,194):Color.FromArgb(31,158,111));page.Controls.Add(tabs);return page;
    }
    /// <summary>
    /// Appends on the UI thread when the box has a handle, and directly when it does not.
    /// Exceptions are swallowed, for example when the box is disposed between the check and the
    /// call.
    /// </summary>
    static void AppendPythonOutput(TextBox box,string text){
      try{
        if(box==null||box.IsDisposed)return;
        if(box.IsHandleCreated)box.BeginInvoke(new MethodInvoker(()=>{if(!box.IsDisposed){box.AppendText(text);box.SelectionStart=box.TextLength;box.ScrollToCaret();}}));else box.AppendText(text);
      }catch{}
    }
    Process RunPythonAsync(string script,string arguments,TextBox box,Action<bool> onComplete,Action<string> onLine=null){
      // The "py" launcher is used when no interpreter path is set.
      string executable=string.IsNullOrEmpty(pythonPath)?"py":pythonPath;
      try{
        // Only the script path is quoted; arguments are passed as given, so callers quote their
        // own values.
        ProcessStartInfo info=new ProcessStartInfo(executable,"\""+script+"\" "+arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        Process process=new Process{StartInfo=info};
        // Empty lines are dropped. onLine runs on the output-reading thread, not the UI thread.
        process.OutputDataReceived+=(s,e)=>{if(string.IsNullOrEmpty(e.Data))return;AppendPythonOutput(box,e.Data+"\r\n");if(onLine!=null)onLine(e.Data);};
        process.ErrorDataReceived+=(s,e)=>{if(!string.IsNullOrEmpty(e.Data))AppendPythonOutput(box,e.Data+"\r\n");};
        process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
        // Waiting on a pool thread keeps the UI responsive. onComplete is marshalled through the
        // box, so it never runs if the box is null, disposed or has no handle.
        ThreadPool.QueueUserWorkItem(delegate(object unused){
          try{
            process.WaitForExit();
            if(box!=null&&!box.IsDisposed&&box.IsHandleCreated)box.BeginInvoke(new MethodInvoker(()=>{if(onComplete!=null)onComplete(process.ExitCode==0);}));
          }catch{}
        });
        return process;
      }catch(Exception ex){
        // On a start failure, onComplete(false) runs synchronously on the calling thread and null
        // is returned.
        AppendPythonOutput(box,"Python 启动失败："+ex.Message+"\r\n");
        if(onComplete!=null)onComplete(false);return null;
      }
    }
    void FillPage(Panel page,Control child){
      child.Dock=DockStyle.None;page.Controls.Add(child);
      // LayoutScale returns 1, so the child fills the page exactly, with a minimum of 1 pixel.
      MethodInvoker layout=()=>{float scale=LayoutScale(page);child.SetBounds(0,0,Math.Max(1,(int)(page.ClientSize.Width/scale)),Math.Max(1,(int)(page.ClientSize.Height/scale)));};
      page.Resize+=(_,__)=>layout();layout();
    }
    float LayoutScale(Control c){return 1f;}
    /// <summary>
    /// Before the page is laid out its width is 0, so the width is estimated from the form minus
    /// the navigation bar, with a floor of 640.
    /// </summary>
    int PageWidth(Panel p){int fallback=Math.Max(640,ClientSize.Width-navigation.Width);return Math.Max(640,p.ClientSize.Width>0?p.ClientSize.Width:fallback);}
    int PageHeight(Panel p){int fallback=Math.Max(480,ClientSize.Height-104);return Math.Max(480,p.ClientSize.Height>0?p.ClientSize.Height:fallback);}
    /// <summary>
    /// The caption is added last so it docks to the top first, and the value then fills what
    /// remains.
    /// </summary>
    Panel Card(string caption,Label value){Panel p=new Panel{BackColor=panel,Padding=new Padding(12),Margin=new Padding(5),Height=78,Width=210};Label h=Caption(caption);h.Dock=DockStyle.Top;value.Dock=DockStyle.Fill;value.TextAlign=ContentAlignment.MiddleLeft;p.Controls.Add(value);p.Controls.Add(h);return p;}
}
}
