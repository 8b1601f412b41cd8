/*
 * Builds the settings screen layout and carries out the settings actions. Rows are moved out of
 * one table into compact two-column groups, and those groups are stacked in scrollable tab pages.
 * The file also chooses and persists a data storage root, imports OBJ models into a content-hashed
 * library, records external tool paths, and writes and reads workspace profiles. Storage changes
 * follow one order: resolve the root, create the subfolders, probe that the root is writable,
 * persist the config, then apply the paths to the form's fields. Each layout handler keeps its own
 * reentrancy flag inside its closure.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using System.IO;
using System.Timers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Globalization;

namespace WaterRocketGroundStation {
public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Height is the sum of all row style heights plus vertical padding, rounded up. For example,
    /// rows of 61, 61 and 170 with padding 4+4 give 300. The height is returned so the caller can
    /// stack the next group below this one.
    /// </summary>
    int LayoutSettingsGroup(TableLayoutPanel group,int top,int width){group.Width=width;int h=(int)Math.Ceiling(group.RowStyles.Cast<RowStyle>().Sum(row=>row.Height))+group.Padding.Vertical;group.SetBounds(0,top,width,h);return h;}
    /// <summary>
    /// Vertically centres each unanchored caption label on the control in column 1 of its row. When
    /// that control is a FlowLayoutPanel, the label is centred on the first Button or ComboBox
    /// inside it instead.
    /// </summary>
    void AlignSettingsCaptions(TableLayoutPanel group){
        foreach(Label l in group.Controls.OfType<Label>().Where(c=>c.Anchor==AnchorStyles.None)){
            int row=group.GetPositionFromControl(l).Row;Control value=group.GetControlFromPosition(1,row);if(value==null)continue;
            Control aligned=value is FlowLayoutPanel ? value.Controls.Cast<Control>().FirstOrDefault(c=> c is Button || c is ComboBox) : value;
            if(aligned==null)aligned=value;
            // Example: value.Top=10, aligned.Top=20 and Height=30 give a centre of 45. With
            // l.Top=8 and a font height of 20, the top padding is 45-8-10=27. The result is
            // clamped at 0. Padding is only reassigned when it differs, which avoids needless
            // relayouts.
            int center=value.Top+(aligned==value ? value.Height/2 : aligned.Top+aligned.Height/2);int top=Math.Max(0,center-l.Top-l.Font.Height/2);
            l.TextAlign=ContentAlignment.TopLeft;if(l.Padding.Top!=top)l.Padding=new Padding(0,top,0,0);
        }
    }
    /// <summary>
    /// Reparents every control in the listed source rows into a new two-column table, with a 210px
    /// caption column. New rows follow the order of sourceRows, and each control keeps its original
    /// column and column span. Source row 9 gets 170px, row 11 gets 120px, and all other rows get
    /// 61px.
    /// </summary>
    TableLayoutPanel MoveSettingsRows(TableLayoutPanel source,int[] sourceRows){
        TableLayoutPanel group=new BufferedTableLayoutPanel{ColumnCount=2,RowCount=sourceRows.Length,Padding=new Padding(14,4,14,4)};
        group.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        for(int row=0;row<sourceRows.Length;row++){
            int oldRow=sourceRows[row];group.RowStyles.Add(new RowStyle(SizeType.Absolute,oldRow==9 ? 170 : oldRow==11 ? 120 : 61));
            // ToList snapshots the matches first, because adding a control to group removes it
            // from source.Controls during the loop.
            foreach(Control c in source.Controls.Cast<Control>().Where(c=> source.GetPositionFromControl(c).Row==oldRow).ToList()){
                int column=source.GetPositionFromControl(c).Column;int span=source.GetColumnSpan(c);group.Controls.Add(c,column,row);if(span>1)group.SetColumnSpan(c,span);
                if(c is Label){c.Dock=DockStyle.Fill;c.Margin=new Padding(0,0,12,0);((Label)c).TextAlign=ContentAlignment.TopLeft;}
                FlowLayoutPanel tools=c as FlowLayoutPanel;
                if(tools!=null){tools.WrapContents=true;tools.Dock=DockStyle.Fill;}
                if(oldRow==9 && c is Label){((Label)c).TextAlign=ContentAlignment.TopLeft;c.Padding=new Padding(0,8,0,0);}
                // Row heights for rows 9 and 11 track the flow panel's wrapped height whenever the
                // table is resized. The available width is the client width minus the caption
                // column and padding, but at least 300. The result is the preferred height plus
                // 12, but at least 78. The loop variable is copied into targetRow because a
                // for-loop variable is shared by every closure created in the loop.
                if((oldRow==9 || oldRow==11) && tools!=null){int targetRow=row;FlowLayoutPanel toolRow=tools;group.SizeChanged+=delegate{group.RowStyles[targetRow].Height=(float)Math.Max(78,toolRow.GetPreferredSize(new Size(Math.Max(300,group.ClientSize.Width-210-group.Padding.Horizontal),0)).Height+12);};}
            }
        }
        // AlignSettingsCaptions changes label padding, which raises Layout again; this flag stops
        // that recursion.
        bool aligning=false;
        group.Layout+=delegate{
            if(aligning)return;
            aligning=true;
            try{AlignSettingsCaptions(group);}
            finally{aligning=false;}
        };
        return group;
    }

    /// <summary>
    /// Builds one scrolling tab page. The inner panel is shifted up by the custom scrollbar's
    /// value, so scrolling is done by moving inner inside the clipped viewport. layoutControls
    /// receives the content width and must return the content height. body sits 12px below the top
    /// of inner.
    /// </summary>
    void AddSettingsCategory(TabControl categories,string title,Control[] controls,Func<int,int> layoutControls){
        TabPage category=new TabPage(title){Padding=new Padding(14),UseVisualStyleBackColor=false};
        BufferedPanel viewport=new BufferedPanel{Dock=DockStyle.Fill,Name="SettingsViewport"};
        ThemedVerticalScrollBar scroll=new ThemedVerticalScrollBar{Dock=DockStyle.Right};
        BufferedPanel inner=new BufferedPanel{Name="SettingsCategoryContent"};
        BufferedPanel body=new BufferedPanel();foreach(Control child in controls)body.Controls.Add(child);
        inner.Controls.Add(body);viewport.Controls.Add(inner);category.Controls.Add(viewport);category.Controls.Add(scroll);categories.TabPages.Add(category);
        bool layingOut=false;
        Action layout=delegate{
            if(layingOut)return;layingOut=true;
            try{
                // Width never drops below 780, so a narrow viewport clips the content instead of
                // squeezing it.
                int width=Math.Max(780,viewport.ClientSize.Width-8);int contentHeight=layoutControls(width);
                body.SetBounds(0,12,width,contentHeight);inner.SetBounds(0,-scroll.Value,width,12+contentHeight);
                // inner.Top is set again after SetRange so that it uses the scroll value as it
                // stands after the new range is applied.
                scroll.SetRange(inner.Height,viewport.ClientSize.Height);inner.Top=-scroll.Value;
            }finally{layingOut=false;}
        };
        // The layout is recomputed on resize and when the page becomes visible, because a hidden
        // page may not have its final size.
        viewport.Resize+=delegate{layout();};category.VisibleChanged+=delegate{if(category.Visible)layout();};
        scroll.ValueChanged+=delegate{inner.Top=-scroll.Value;};
        MouseEventHandler wheel=delegate(object sender,MouseEventArgs e){
            // Each 120-unit wheel notch scrolls 72px, and wheeling down scrolls forward. For
            // example, a Delta of -240 gives ScrollBy(144). Integer division drops partial
            // notches, so a Delta of 60 gives 0.
            scroll.ScrollBy((-(e.Delta/120))*72);
        };
        viewport.MouseWheel+=wheel;
        // Handlers attach only to controls present at this point. Wheel forwarding covers panels,
        // labels and buttons, so other controls keep their own wheel behaviour.
        foreach(Control child in AllControls(inner)){
            if(child is Panel || child is Label || child is Button)child.MouseWheel+=wheel;
            Control target=child;
            // When focus enters a control, the page scrolls just far enough to show it whole. The
            // control's top p is measured in inner coordinates, which equal scroll coordinates. A
            // control above the view is aligned to the top, and one below the view is aligned to
            // the bottom.
            if(target.TabStop)target.Enter+=delegate{
                int p=inner.PointToClient(target.PointToScreen(Point.Empty)).Y;
                if(p<scroll.Value)scroll.ScrollBy(p-scroll.Value);
                else if(p+target.Height>scroll.Value+viewport.ClientSize.Height)scroll.ScrollBy(p+target.Height-scroll.Value-viewport.ClientSize.Height);
            };
        }
        scroll.SetTheme(lightThemeActive);layout();
    }

    /// <summary>
    /// Turns a chosen folder into the storage root. The root is the folder itself if it is already
    /// named RALSATEC-WATERPOCKET, otherwise that name is appended. For example, "D:\" becomes
    /// "D:\RALSATEC-WATERPOCKET".
    /// </summary>
    static string StorageRootForSelection(string selectedDirectory) {
        if(string.IsNullOrWhiteSpace(selectedDirectory) || !Path.IsPathRooted(selectedDirectory))throw new ArgumentException("请选择有效的完整文件夹路径。");
        string root=Path.GetFullPath(selectedDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        // Trimming "D:\" leaves "D:", which is drive-relative, so the separator is put back.
        if(root.Length==2 && root[1]==':')root+=Path.DirectorySeparatorChar;
        return string.Equals(Path.GetFileName(root),"RALSATEC-WATERPOCKET",StringComparison.OrdinalIgnoreCase) ? root : Path.Combine(root,"RALSATEC-WATERPOCKET");
    }

    void PrepareStorageDirectories(string root) {
        // Forward slashes are converted to the platform separator. CreateDirectory also creates
        // any missing parents and does nothing for folders that already exist.
        string[] f={"飞行数据","飞行数据/波形","飞行数据/数据","飞行数据/参数方案","飞行数据/视频","飞行数据/事件日志","飞行数据/神经网络模型","飞行数据/神经网络数据集库","虚拟仿真/波形","虚拟仿真/数据","模型库"};
        foreach(string name in f)Directory.CreateDirectory(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
    }

    static void VerifyStorageWritable(string root) {
        // A unique probe name cannot clash with an existing file. CreateNew fails if the file
        // exists, and DeleteOnClose removes the probe once the stream is disposed. Any exception
        // means the root is unusable.
        string file=Path.Combine(root,".wrgs-write-check-"+Guid.NewGuid().ToString("N"));
        using(FileStream probe=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){probe.WriteByte(0);probe.Flush();}
    }

    void ApplyStoragePaths(string root) {
        storageRootPath=root;dataDir=Path.Combine(root,"飞行数据");simulationDir=Path.Combine(root,"虚拟仿真");modelLibraryDir=Path.Combine(root,"模型库");
        // The event log file name carries the current local day as yyyyMMdd, and it is assigned
        // under eventLogLock.
        lock(eventLogLock)eventLogPath=Path.Combine(dataDir,"事件日志","事件_"+DateTime.Now.ToString("yyyyMMdd")+".log");
        UpdateStorageLocationDisplay();
    }

    /// <summary>
    /// The program directory is the fallback. The config holds a Base64-encoded UTF-8 path, which
    /// must be rooted and end in RALSATEC-WATERPOCKET. Any failure in decoding, validating,
    /// creating folders or probing keeps the fallback and stores the reason for display.
    /// </summary>
    void InitializeStorageLocation() {
        string root=AppDomain.CurrentDomain.BaseDirectory;
        if(File.Exists(StorageConfigPath)){
            try{
                string saved=Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(StorageConfigPath,Encoding.UTF8).Trim()));
                if(!Path.IsPathRooted(saved) || !string.Equals(Path.GetFileName(saved.TrimEnd(Path.DirectorySeparatorChar)),"RALSATEC-WATERPOCKET",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("存储位置配置无效。");
                PrepareStorageDirectories(saved);VerifyStorageWritable(saved);root=saved;
            }catch(Exception e){storageLocationError="已保存的位置不可用，暂用程序目录；请重新选择。原因："+e.Message;}
        }
        // Subfolders are created for whichever root won, including the program-directory fallback.
        PrepareStorageDirectories(root);ApplyStoragePaths(root);
    }

    void ChangeStorageLocation(string selectedDirectory) {
        // All validation and probing happen before the config is touched, so a failure leaves both
        // the stored config and the current paths unchanged.
        string root=StorageRootForSelection(selectedDirectory);
        PrepareStorageDirectories(root);VerifyStorageWritable(root);
        Directory.CreateDirectory(Path.GetDirectoryName(StorageConfigPath));
        // The config is written to a unique temp file and then swapped in. File.Replace swaps the
        // file when it already exists, and Move is used otherwise. The finally block removes a
        // temp file left behind by a failed write or swap.
        string temp=StorageConfigPath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.WriteAllText(temp,Convert.ToBase64String(Encoding.UTF8.GetBytes(root)),new UTF8Encoding(false));
            if(File.Exists(StorageConfigPath))File.Replace(temp,StorageConfigPath,null);else File.Move(temp,StorageConfigPath);
        }finally{if(File.Exists(temp))File.Delete(temp);}
        // Any earlier load error is cleared only after the new root has been saved.
        storageLocationError="";ApplyStoragePaths(root);
    }

    void SelectStorageLocation(object sender,EventArgs e) {
        // The dialog opens at the current root. The exception path needs no rollback because
        // ApplyStoragePaths runs last in ChangeStorageLocation.
        using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择存储位置：程序会在此处创建 RALSATEC-WATERPOCKET，并沿用现有数据子目录。",SelectedPath=storageRootPath,ShowNewFolderButton=true}){
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            try{ChangeStorageLocation(dialog.SelectedPath);ShowSuccessNotice("默认数据存储位置已保存：\n"+storageRootPath);}
            catch(Exception x){ShowLargeMessage("无法更改存储位置","原存储位置保持不变。\r\n"+x.Message);}
        }
    }

    void UpdateStorageLocationDisplay() {
        // Labels that are still null are skipped, so this can run before the settings controls
        // exist.
        if(storageLocationDisplay!=null)storageLocationDisplay.Text=storageRootPath;
        if(storageLocationNote!=null)storageLocationNote.Text=String.IsNullOrEmpty(storageLocationError)?"自动创建 RALSATEC-WATERPOCKET 并记住位置；已有文件和进行中的记录保留原路径。":storageLocationError;
    }

    void UpdateAnalysisVisibility() {
        // Column i's visibility follows check item i. The loop stops at whichever count is
        // smaller.
        for(int i=0;i<metricGrid.Columns.Count && i<analysisVisibility.Items.Count;i++)metricGrid.Columns[i].Visible=analysisVisibility.GetItemChecked(i);
    }
    void SelectModel(object sender, EventArgs e) {
        OpenFileDialog d=new OpenFileDialog{Filter="Wavefront OBJ 模型|*.obj"};
        if(d.ShowDialog()!=DialogResult.OK)return;
        try{
            // The library file name uses the first 12 lowercase hex characters of the SHA-256
            // hash. An existing file with that prefix counts as the same model, whatever its name.
            string hash;using(SHA256 sha=SHA256.Create())using(FileStream fs=File.OpenRead(d.FileName))hash=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
            string existing=Directory.GetFiles(modelLibraryDir,"*.obj").FirstOrDefault(file=>Path.GetFileName(file).StartsWith(hash.Substring(0,12)+"_",StringComparison.OrdinalIgnoreCase));
            bool duplicate=!String.IsNullOrEmpty(existing);
            if(!duplicate){
                // Each run of characters that are not letters, digits, _ or - becomes one _. For
                // example, "My Rocket (v2)" gives "My_Rocket_v2_" and the file name "<12
                // hex>_My_Rocket_v2_.obj". Copy never overwrites.
                string cleanName=Regex.Replace(Path.GetFileNameWithoutExtension(d.FileName),@"[^\p{L}\p{N}_-]+","_");
                existing=Path.Combine(modelLibraryDir,hash.Substring(0,12)+"_"+cleanName+".obj");File.Copy(d.FileName,existing,false);
            }
            // Both model views load the library copy rather than the picked file. The choice is
            // then persisted.
            activeModelPath=existing;statusModel.LoadObj(activeModelPath);simModel.LoadObj(activeModelPath);UpdateModelStats();SaveNamingSettings();
            ShowSuccessNotice(duplicate?"该模型已存在，已切换到模型库中的同一模型。":"模型已复制到地面站模型库，并设为当前模型。");
        }catch(Exception x){ShowLargeMessage("导入模型失败", x.Message);}
    }

    void ClearCurrentModel(object sender,EventArgs e){
        // Both views are cleared and given the placeholder name. The empty path is then persisted.
        activeModelPath="";statusModel.ClearModel();simModel.ClearModel();statusModel.ModelName=simModel.ModelName="尚未导入模型";UpdateModelStats();SaveNamingSettings();
    }
    void UpdateModelStats() {
        modelPathLabel.Text=String.IsNullOrEmpty(activeModelPath)?"当前：尚未导入模型":"当前："+Path.GetFileName(activeModelPath)+"\u3000｜\u3000顶点 "+statusModel.VertexCount+"\u3000显示面 "+statusModel.FaceCount+"\u3000（模型库已记忆）";
    }

    void SelectPython(object sender, EventArgs e) {
        OpenFileDialog d=new OpenFileDialog{Filter="Python 解释器|python.exe|可执行程序|*.exe"};
        if(d.ShowDialog()==DialogResult.OK){pythonPath=d.FileName;SaveNamingSettings();ShowSuccessNotice("已选择 Python：\n"+pythonPath+"\n需安装 numpy；matplotlib 可选。");}
    }

    void ExportWorkspaceProfile(object sender,EventArgs e){
        SaveFileDialog d=new SaveFileDialog{Filter="地面站工作区方案|*.wrworkspace",FileName="工作区_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".wrworkspace"};
        if(d.ShowDialog()!=DialogResult.OK)return;
        // A header line carries the format version, followed by KEY=value lines. Free-text values
        // are Base64-encoded UTF-8, so any characters stay on one line.
        string[] lines=new[]{"WRGS-WORKSPACE 1","PAGE="+Convert.ToBase64String(Encoding.UTF8.GetBytes(currentPageName??"飞控状态")),"PARSER="+(ProtocolProfile.IncludePwmMag?"extended":"original"),"WAVE_MODE="+waveMode.SelectedIndex,"WAVE_QUANTITY="+waveQuantity.SelectedIndex,"XSPAN="+V(xSpan.Value),"LINE_WIDTH="+V(waveLineWidth.Value),"MODEL_VIEW="+Convert.ToBase64String(Encoding.UTF8.GetBytes(modelView.Text??"")),"MODEL_PATH="+Convert.ToBase64String(Encoding.UTF8.GetBytes(activeModelPath??""))};
        File.WriteAllLines(d.FileName,lines,new UTF8Encoding(false));ShowSuccessNotice("工作区方案已保存。它只保存界面与显示配置，不包含飞行数据。 ");
    }

    void ImportWorkspaceProfile(object sender,EventArgs e){
        OpenFileDialog d=new OpenFileDialog{Filter="地面站工作区方案|*.wrworkspace"};
        if(d.ShowDialog()!=DialogResult.OK)return;
        string[] lines=File.ReadAllLines(d.FileName,Encoding.UTF8);
        // Only the exact header, after trimming, is accepted.
        if(lines.Length==0 || lines[0].Trim()!="WRGS-WORKSPACE 1"){ShowLargeMessage("工作区方案","文件格式不正确。");return;}
        // Returns the value of the first line whose key matches case-insensitively, or "" when the
        // key is absent.
        Func<string,string> get=(key)=> {string p=lines.FirstOrDefault(x=> x.StartsWith(key+"=",StringComparison.OrdinalIgnoreCase));return p==null?"":p.Substring(key.Length+1);};
        // A missing or unknown PARSER value selects index 0. Every other missing or invalid key
        // leaves the current setting alone.
        parserModeBox.SelectedIndex=String.Equals(get("PARSER"),"extended",StringComparison.OrdinalIgnoreCase)?1:0; int i;
        if(int.TryParse(get("WAVE_MODE"),out i) && i>=0 && i<waveMode.Items.Count)waveMode.SelectedIndex=i;
        if(int.TryParse(get("WAVE_QUANTITY"),out i) && i>=0 && i<waveQuantity.Items.Count)waveQuantity.SelectedIndex=i;
        decimal value;
        // Parsed numbers are clamped into each control's Minimum..Maximum range, so out-of-range
        // values cannot throw.
        if(decimal.TryParse(get("XSPAN"),NumberStyles.Float,CultureInfo.InvariantCulture,out value))xSpan.Value=Math.Max(xSpan.Minimum,Math.Min(xSpan.Maximum,value));
        if(decimal.TryParse(get("LINE_WIDTH"),NumberStyles.Float,CultureInfo.InvariantCulture,out value))waveLineWidth.Value=Math.Max(waveLineWidth.Minimum,Math.Min(waveLineWidth.Maximum,value));
        // Bad Base64 is ignored, and a view not in the list is skipped.
        try{string view=Encoding.UTF8.GetString(Convert.FromBase64String(get("MODEL_VIEW")));if(modelView.Items.Contains(view))modelView.SelectedItem=view;}catch{}
        try{string path=Encoding.UTF8.GetString(Convert.FromBase64String(get("MODEL_PATH")));
            // The model is loaded only if the file exists and its full path lies under the model
            // library folder.
            if(File.Exists(path) && Path.GetFullPath(path).StartsWith(Path.GetFullPath(modelLibraryDir),StringComparison.OrdinalIgnoreCase)){activeModelPath=path;statusModel.LoadObj(path);simModel.LoadObj(path);UpdateModelStats();}}catch{}
        try{string page=Encoding.UTF8.GetString(Convert.FromBase64String(get("PAGE")));
            // Only pages known to pageFactories are shown.
            if(pageFactories.ContainsKey(page))ShowPage(page);}catch{}
        SaveNamingSettings();ShowSuccessNotice("工作区方案已加载：页面、解析模式、波形显示和模型视图已恢复。 ");
    }

    void SelectMatlab(object sender, EventArgs e) {
        OpenFileDialog d=new OpenFileDialog{Filter="MATLAB / GNU Octave|matlab.exe;octave-cli.exe;octave.exe|可执行程序|*.exe"};
        if(d.ShowDialog()==DialogResult.OK){matlabPath=d.FileName;SaveNamingSettings();ShowSuccessNotice("已选择 MATLAB 兼容环境：\n"+matlabPath);}
    }

    void OpenPythonSetup(object sender, EventArgs e) {
        // The runtime components location is tried first, then the program directory. The script
        // runs through the shell with its own folder as the working directory.
        string path=RuntimeComponentPath("配置Python环境.cmd");
        if(!File.Exists(path))path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"配置Python环境.cmd");
        if(!File.Exists(path)){StationMessageBox.Show("运行组件中缺少“配置Python环境.cmd”。",Text);return;}
        try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)});}catch(Exception ex){StationMessageBox.Show(ex.Message,Text);}
    }

    /// <summary>
    /// The caption goes in column 0 and the control fills column 1. Both use the same 11pt font.
    /// </summary>
    void AddRow(TableLayoutPanel f, int row, string name, Control c) {
        Label l=Caption(name);
        l.Dock=DockStyle.Fill;
        l.Font=new Font("Microsoft YaHei UI", 11f, FontStyle.Regular);
        l.TextAlign=ContentAlignment.MiddleLeft;
        c.Dock=DockStyle.Fill;
        c.Margin=new Padding(4,8,6,8);
        c.Font=new Font("Microsoft YaHei UI", 11f, FontStyle.Regular);
        f.Controls.Add(l,0,row);
        f.Controls.Add(c,1,row);
    }

    void StyleButton(Button b) {
        b.Height=44;
        b.FlatStyle=FlatStyle.Flat;
        b.BackColor=ThemePalette.ButtonBgDark;
        b.ForeColor=Color.FromArgb(232,248,255);
        b.FlatAppearance.BorderColor=ThemePalette.ButtonBorderDark;
        b.FlatAppearance.BorderSize=2;
        b.FlatAppearance.MouseOverBackColor=ThemePalette.ButtonHoverDark;
        b.FlatAppearance.MouseDownBackColor=ThemePalette.ButtonDownDark;
        b.Font=new Font("Microsoft YaHei UI", 11.50f, FontStyle.Bold);
        b.Padding=new Padding(10,2,10,2);
        b.Cursor=Cursors.Hand;
        b.UseVisualStyleBackColor=false;
        b.UseMnemonic=false;
        b.AutoEllipsis=false;
        // The button state is kept in AccessibleDescription as "button-state:<name>". An existing
        // state is left as is.
        if(String.IsNullOrEmpty(b.AccessibleDescription))b.AccessibleDescription="button-state:normal";
        ConfigureReadableButton(b);
        FitButtonText(b);
    }

    void SetButtonState(Button button,string state) {
        if(button==null)return;
        // A null state becomes "normal". The theme is then reapplied for the current light or dark
        // setting.
        button.AccessibleDescription="button-state:"+(state??"normal");
        ApplyButtonTheme(button,lightThemeActive);
    }
}}
