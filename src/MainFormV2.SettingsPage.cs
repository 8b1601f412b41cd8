/*
 * Builds the ground-station settings page and returns it as a panel holding a three-tab,
 * owner-drawn category control. Setting rows are first added to one temporary grid.
 * MoveSettingsRows is then given lists of that grid's row numbers to build one table per tab, and
 * the grid is disposed afterwards. Each tab has a layout callback that takes the available width,
 * positions its blocks and returns the content height. Many controls are form fields shared with
 * other code, and their handlers write back to saved* fields, ProtocolProfile or the model
 * viewers. Finally, every text box in the naming and user-data tables is rewrapped in a measured
 * SettingsFieldPanel frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Reads the form's saved* fields and ProtocolProfile while it builds the page, so those
        /// values must already be loaded when this runs.
        /// </summary>
        private Panel SettingsPage()
        {
            Panel page = Page("程序设置");

            // The storage block has three rows: a 52 px path frame, a 56 px button strip and a
            // percentage row for the note. The block is later placed at a fixed height of 142 px.
            TableLayoutPanel storage = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
            storage.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            storage.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            storage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            SettingsFieldPanel storageFrame = new SettingsFieldPanel { Name = "StorageLocationFrame", Tag = "storage-path", Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 8) };
            Label storageCaption = L("存储位置", 10.5F, cyan);
            storageCaption.Tag = "settings-heading";
            storageCaption.AutoSize = false;
            storageCaption.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
            storageCaption.TextAlign = ContentAlignment.MiddleLeft;
            storageLocationDisplay = new TextBox
            {
                Name = "StorageLocationDisplay",
                AccessibleName = "当前数据存储路径",
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 11.5F, FontStyle.Regular)
            };
            storageFrame.Controls.Add(storageCaption);
            storageFrame.Controls.Add(storageLocationDisplay);
            // Lays out the storage frame by hand. The caption sits at x=16 with width 86, and the
            // path box starts at x=106, spans the frame width minus 120 and is centred vertically.
            // For a 600×52 frame with a preferred height of 26, the path box lands at y=13 with
            // width 480, and the caption height is max(20, 36)=36.
            Action layoutStoragePath = delegate
            {
                storageCaption.SetBounds(16, 8, 86, Math.Max(20, storageFrame.ClientSize.Height - 16));
                int pathHeight = storageLocationDisplay.PreferredHeight;
                storageLocationDisplay.SetBounds(106, Math.Max(0, (storageFrame.ClientSize.Height - pathHeight) / 2),
                    Math.Max(60, storageFrame.ClientSize.Width - 120), pathHeight);
            };
            // The layout runs on resize and on font change because PreferredHeight depends on the
            // font.
            storageFrame.Resize += delegate { layoutStoragePath(); };
            storageLocationDisplay.FontChanged += delegate { layoutStoragePath(); };
            Button selectStorage = B("更改数据存储位置…", SelectStorageLocation); selectStorage.Name = "SelectStorageLocationButton"; selectStorage.Width = 245;
            Button openStorage = B("打开存储文件夹", delegate
            {
                // Shell execution opens the folder with the system's default handler, and a
                // failure is reported in a message box instead of being thrown.
                try { Process.Start(new ProcessStartInfo { FileName = storageRootPath, UseShellExecute = true }); }
                catch (Exception ex) { ShowLargeMessage("存储位置", ex.Message); }
            }); openStorage.Width = 220;
            FlowLayoutPanel storageActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            storageActions.Controls.Add(selectStorage);
            storageActions.Controls.Add(openStorage);
            storageLocationNote = L("", 10F, Color.Silver); storageLocationNote.AutoSize = false; storageLocationNote.Dock = DockStyle.Fill;
            storage.Controls.Add(storageFrame, 0, 0);
            storage.Controls.Add(storageActions, 0, 1);
            storage.Controls.Add(storageLocationNote, 0, 2);
            // Called after both storageLocationDisplay and storageLocationNote have been assigned
            // in this method.
            UpdateStorageLocationDisplay();

            // The temporary grid starts with 12 rows of 61 px and a row is added later, making 13.
            // Row 9 (alert tools) is widened to 129 px so its wrapping buttons fit, and row 11 is
            // later set to 120 px for the cursor controls.
            TableLayoutPanel form = new TableLayoutPanel { ColumnCount = 2, RowCount = 12 };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int r = 0; r < 12; r++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
            form.RowStyles[9].Height = 129;
            FlowLayoutPanel python = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button pickPy = B("选择 Python 解释器", SelectPython); pickPy.Width = 240;
            Button setupPy = B("配置文件夹 Python", OpenPythonSetup); setupPy.Width = 230;
            python.Controls.Add(pickPy); python.Controls.Add(setupPy);
            form.Controls.Add(Caption("Python 计算环境"), 0, 0); form.Controls.Add(python, 1, 0);
            Button pickMat = B("选择 MATLAB 程序", SelectMatlab); pickMat.Width = 240;
            form.Controls.Add(Caption("MATLAB 计算环境"), 0, 1); form.Controls.Add(pickMat, 1, 1);
            form.Controls.Add(Caption("模型展示视图"), 0, 2);
            modelView.Anchor = AnchorStyles.Left; modelView.Width = 280;
            modelView.Font = new Font("Microsoft YaHei UI", 10.5F);
            form.Controls.Add(modelView, 1, 2);
            FlowLayoutPanel modelActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button impModel = B("导入 OBJ 模型", SelectModel);
            Button clearModel = B("清除当前模型", ClearCurrentModel);
            Button openLib = B("打开模型库", delegate { try { Process.Start(new ProcessStartInfo { FileName = modelLibraryDir, UseShellExecute = true }); } catch (Exception ex) { ShowLargeMessage("模型库", ex.Message); } });
            impModel.Width = 190; clearModel.Width = 170; openLib.Width = 150;
            modelActions.Controls.Add(impModel); modelActions.Controls.Add(clearModel); modelActions.Controls.Add(openLib);
            form.Controls.Add(Caption("飞行器模型"), 0, 3); form.Controls.Add(modelActions, 1, 3);
            modelPathLabel.Dock = DockStyle.Fill;
            FlowLayoutPanel modelLodActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            modelFaceLimit.DecimalPlaces = 0;
            modelFaceLimit.Increment = 500;
            modelFaceLimit.Width = 130;
            Button applyLod = B("应用显示面数量", delegate
            {
                // The face limit is applied by reloading the model, so an existing OBJ path is
                // required first.
                if (string.IsNullOrEmpty(activeModelPath) || !File.Exists(activeModelPath))
                {
                    ShowLargeMessage("模型显示", "请先导入 OBJ 模型。");
                    return;
                }
                // The chained assignment gives both viewers the same integer limit. Both are then
                // reloaded from the same file so the limit takes effect, and the statistics are
                // refreshed.
                statusModel.RenderFaceLimit = simModel.RenderFaceLimit = (int)modelFaceLimit.Value;
                statusModel.LoadObj(activeModelPath);
                simModel.LoadObj(activeModelPath);
                UpdateModelStats();
            });
            applyLod.Width = 195;
            modelLodActions.Controls.Add(modelFaceLimit);
            modelLodActions.Controls.Add(applyLod);
            form.Controls.Add(Caption("模型顶点、显示面"), 0, 4);
            form.Controls.Add(modelLodActions, 1, 4);
            form.Controls.Add(modelPathLabel, 0, 5);
            form.SetColumnSpan(modelPathLabel, 2);
            UpdateModelStats();
            // Index 0 is the original mode and index 1 the extended mode with magnetometer and
            // PWM. The handler below relies on this order.
            parserModeBox.Items.AddRange(new object[] { "原始模式（用户自定义数据）", "扩展模式（磁力计 XYZ + 4 路 PWM）" });
            parserModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Give the two mode descriptions enough room before the list scrolls,
            // without leaving a gap after the control's right edge when collapsed.
            parserModeBox.DropDownWidth = 520;
            parserModeBox.Width = 500;
            // The initial selection is set before SelectedIndexChanged is subscribed, so building
            // the page does not rewrite ProtocolProfile or savedParserMode.
            parserModeBox.SelectedIndex = ProtocolProfile.IncludePwmMag ? 1 : 0;
            // Keeps ProtocolProfile.IncludePwmMag and the persisted "extended"/"original" string
            // in step, then rebuilds the choices that depend on the protocol.
            parserModeBox.SelectedIndexChanged += delegate { ProtocolProfile.IncludePwmMag = parserModeBox.SelectedIndex == 1; savedParserMode = ProtocolProfile.IncludePwmMag ? "extended" : "original"; RefreshProtocolDependentChoices(); };
            Label parserModeLabel = Caption("地面站解析模式");
            parserModeLabel.Dock = DockStyle.Fill;
            parserModeLabel.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
            parserModeLabel.TextAlign = ContentAlignment.MiddleLeft;
            parserModeBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            parserModeBox.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
            form.Controls.Add(parserModeLabel, 0, 6); form.Controls.Add(parserModeBox, 1, 6);
            AddRow(form, 7, "界面主题", themeBox);
            form.Controls.Add(Caption("鼠标样式"), 0, 11);
            form.Controls.Add(CursorSettingsControls(), 1, 11);
            form.RowStyles[11].Height = 120;
            FlowLayoutPanel workspaceProfileActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button exportProfile = B("保存工作区方案", ExportWorkspaceProfile); Button importProfile = B("加载工作区方案", ImportWorkspaceProfile); exportProfile.Width = importProfile.Width = 190;
            workspaceProfileActions.Controls.Add(exportProfile); workspaceProfileActions.Controls.Add(importProfile);
            form.Controls.Add(Caption("工作区方案"), 0, 8); form.Controls.Add(workspaceProfileActions, 1, 8);
            // The Checked state is restored before CheckedChanged is subscribed, so initialising
            // the box does not trigger SaveNamingSettings.
            alertsEnabledBox.Checked = savedAlertsEnabled;
            alertsEnabledBox.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
            alertsEnabledBox.CheckedChanged += delegate
            {
                savedAlertsEnabled = alertsEnabledBox.Checked;
                // The top status indicator shows a two-line label reflecting whether alerts are
                // on.
                topAlertStatus.Text = alertsEnabledBox.Checked ? "告警\r\n正常" : "告警\r\n关闭";
                SaveNamingSettings();
            };
            alertSoundEnabledBox.Checked = savedAlertSoundEnabled;
            alertSoundEnabledBox.CheckedChanged += delegate
            {
                savedAlertSoundEnabled = alertSoundEnabledBox.Checked;
                SaveNamingSettings();
            };
            // Wrapping is enabled so the two check boxes and four buttons can flow onto extra
            // lines inside the taller row 9.
            FlowLayoutPanel alertTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            alertTools.Controls.Add(alertsEnabledBox); alertTools.Controls.Add(alertSoundEnabledBox);
            Button eventAlerts = B("查看事件告警", OpenAlertViewer); eventAlerts.Width = 155;
            Button alertGuide = B("告警使用说明", ShowAlertGuide); alertGuide.Width = 155;
            Button importAlerts = B("导入告警模板", ImportAlertTemplate); importAlerts.Width = 175;
            Button exportAlerts = B("导出告警模板", ExportAlertTemplate); exportAlerts.Width = 175;
            alertTools.Controls.Add(eventAlerts); alertTools.Controls.Add(alertGuide);
            alertTools.Controls.Add(importAlerts); alertTools.Controls.Add(exportAlerts);
            form.Controls.Add(Caption("告警与低频工具"), 0, 9); form.Controls.Add(alertTools, 1, 9);
            FlowLayoutPanel protocolActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button allProtocols = B("导出该通讯协议", ExportAllProtocols); Button example = B("导出示例代码", ExportBoardExample);
            allProtocols.Width = 210; example.Width = 190;
            protocolActions.Controls.Add(allProtocols); protocolActions.Controls.Add(example);
            form.Controls.Add(Caption("协议与示例"), 0, 10); form.Controls.Add(protocolActions, 1, 10);
            TableLayoutPanel namingForm = new TableLayoutPanel { ColumnCount = 2, RowCount = 4, BackColor = Color.FromArgb(7, 34, 53), Padding = new Padding(10) };
            namingForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
            namingForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
            namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            namingForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            namingTemplate.Dock = DockStyle.Fill; namingTemplate.Font = new Font("Consolas", 10.5F);
            namingTemplate.Multiline = true; namingTemplate.WordWrap = true; namingTemplate.ScrollBars = ScrollBars.Vertical;
            namingParameters.Dock = DockStyle.Fill; namingParameters.Font = new Font("Consolas", 10.5F);
            namingPreview.AutoSize = false; namingPreview.Dock = DockStyle.Fill; namingPreview.TextAlign = ContentAlignment.MiddleLeft;
            namingPreview.AutoEllipsis = true;
            Button namingGuide = B("查看完整命名说明", delegate
            {
                // The guide text is a literal that is only displayed here.
                ShowLargeMessage("文件命名参数", "一、填写方法\r\n在“命名格式”中输入普通文字，并用半角花括号包围串口参数表里的完整英文名，例如：\r\nP-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}\r\n模板不需要填写 .csv、.tee 或 .png 扩展名，保存时会根据文件类型自动添加。\r\n\r\n二、时间、类别和实验序号\r\n{date} = 日期，格式 yyyyMMdd，例如 20260726。\r\n{time} = 时间，格式 HHmmss，例如 123554。\r\n{datetime} = 日期和时间，格式 yyyyMMdd_HHmmss。\r\n{type} = 本次输出类别，例如真实数据、真实波形、仿真数据、仿真波形、分析指标、飞行报告或飞行路径。\r\n{n} = 同组实验序号，从 1 开始；文件已存在时自动尝试 2、3……。即使模板未写 {n}，重名时也会自动追加 _N2、_N3。\r\n\r\n三、串口参数表参数\r\n现有 PID 参数可使用：{Kp_att_pitch}、{Kd_att_pitch}、{Kp_att_roll}、{Kd_att_roll}。\r\n花括号内的文字必须与“串口通讯”参数表的英文参数名一致，程序会自动提取该行当前值。以后新增任何参数后，无需修改程序代码，即可直接在模板中使用 {新增参数英文名}。\r\n参数表修改或收到 PARAM 回传后，命名结果立即同步，与指令是否发送成功无关。旧版 R_Kp、P_Kp 等简称仍可解析，但新模板建议统一使用完整英文名。\r\n\r\n四、自定义参数\r\n在“自定义参数”中使用 名称=值；名称=值 的格式，可用分号或换行分隔，例如：\r\nProject=WR-01; Program=LQR; Wind=Low\r\n随后可在模板中使用 {Project}、{Program}、{Wind}。名称必须以英文字母开头，只能包含字母、数字和下划线，最长 32 个字符；参数名称不区分大小写。\r\n\r\n五、错误与安全处理\r\n未定义的参数会显示为 UNSET-参数名，便于立即发现拼写错误。\r\nWindows 文件名禁止的字符会替换成下划线；首尾空格和句点会删除；最终基础文件名最长 180 个字符。\r\n页面中的“命名预览”会实时显示结果。每次导出仍会打开保存对话框，可在保存前修改最终名称和位置。\r\n\r\n六、推荐示例\r\n现有 PID：P-Kp{Kp_att_pitch}_Kd{Kd_att_pitch}__R-Kp{Kp_att_roll}_Kd{Kd_att_roll}__N{n}\r\n项目分类：{Project}_{Program}_{date}_{type}_N{n}\r\n简洁格式：{datetime}_{type}_N{n}");
            });
            namingGuide.Width = 360; namingGuide.MinimumSize = new Size(330, 52); namingGuide.Height = 52; namingGuide.Margin = new Padding(5, 3, 5, 3); namingGuide.Padding = Padding.Empty;
            namingGuide.Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold);
            namingForm.Controls.Add(Caption("命名格式"), 0, 0); namingForm.Controls.Add(namingTemplate, 1, 0);
            namingForm.Controls.Add(Caption("自定义参数"), 0, 1); namingForm.Controls.Add(namingParameters, 1, 1);
            namingForm.Controls.Add(Caption("即时预览"), 0, 2); namingForm.Controls.Add(namingPreview, 1, 2);
            namingForm.Controls.Add(namingGuide, 1, 3);
            // The preview is recomputed on every edit of either box and once immediately, so it is
            // correct before the user types.
            namingTemplate.TextChanged += delegate { UpdateNamingPreview(); };
            namingParameters.TextChanged += delegate { UpdateNamingPreview(); };
            UpdateNamingPreview();
            Panel metrics = new Panel { BackColor = Color.FromArgb(10, 32, 52) };
            Label mh = L("数据分析显示项目", 12F, cyan);
            Button formulaGuide = B("导出计算公式与编译说明", ExportAnalysisFormulaGuide);
            formulaGuide.Width = 245;
            formulaGuide.Height = 42;
            analysisVisibility.BackColor = ThemePalette.GridBgDark;
            analysisVisibility.ForeColor = Color.White;
            analysisVisibility.CheckOnClick = true;
            analysisVisibility.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold);
            analysisVisibility.ItemHeight = 46;
            // Builds one checklist item per metric grid column, in column order, with every item
            // checked by default. The saved visibility string relies on this positional order.
            foreach (DataGridViewColumn column in metricGrid.Columns)
            {
                string name = column.HeaderText; int bracket = name.IndexOf('(');
                // Drops a parenthesised suffix, so "Apogee(m)" becomes "Apogee". A header that
                // starts with '(' has bracket 0 and is kept whole.
                if (bracket > 0) name = name.Substring(0, bracket);
                analysisVisibility.Items.Add(name, true);
            }
            if (!string.IsNullOrEmpty(savedAnalysisVisibility))
            {
                // The saved value is a comma list where position i maps to column i and only "1"
                // means checked. For "1,0,1", items 0 and 2 are checked, item 1 is cleared and any
                // later items stay checked; extra entries are ignored.
                string[] parts = savedAnalysisVisibility.Split(',');
                for (int i = 0; i < analysisVisibility.Items.Count && i < parts.Length; i++) analysisVisibility.SetItemChecked(i, parts[i] == "1");
                UpdateAnalysisVisibility();
            }
            // ItemCheck fires before the checked state changes, so the update is deferred with
            // BeginInvoke until the new state is visible. The restore above runs before this
            // subscription.
            analysisVisibility.ItemCheck += delegate { BeginInvoke(new MethodInvoker(UpdateAnalysisVisibility)); };
            metrics.Controls.AddRange(new Control[] { mh, formulaGuide, analysisVisibility });

            Panel users = new Panel { BackColor = Color.FromArgb(10, 32, 52) };
            Label uh = L("12 路用户自定义数据（前 6 路 F1～F6 保持兼容，新增 F7～FC）", 12F, cyan);
            users.Controls.Add(uh);
            // Two side-by-side sections of three columns each (enable box, frame id, display
            // name), with a header row plus six data rows.
            TableLayoutPanel userForm = new TableLayoutPanel { ColumnCount = 6, RowCount = 7 };
            userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72)); userForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int r = 0; r < 7; r++) userForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            userForm.Controls.Add(Caption("使用"), 0, 0); userForm.Controls.Add(Caption("ANO帧"), 1, 0); userForm.Controls.Add(Caption("显示名称"), 2, 0);
            userForm.Controls.Add(Caption("使用"), 3, 0); userForm.Controls.Add(Caption("ANO帧"), 4, 0); userForm.Controls.Add(Caption("显示名称"), 5, 0);
            for (int i = 0; i < 12; i++)
            {
                // Channels 0–5 go in the left section and channels 6–11 in the right section
                // starting at column 3. For example, i=7 goes to column 3, row 2, with frame
                // caption 0xF8.
                int sectionColumn = (i / 6) * 3;
                int row = (i % 6) + 1;
                userForm.Controls.Add(userDataEnabled[i], sectionColumn, row);
                userForm.Controls.Add(Caption("0x" + (0xF1 + i).ToString("X2")), sectionColumn + 1, row);
                userDataNames[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
                userForm.Controls.Add(userDataNames[i], sectionColumn + 2, row);
                // Only RefreshWaveCurveChoices is guarded by the item-count check;
                // RefreshWaveCompareCurveChoices runs on every change.
                userDataEnabled[i].CheckedChanged += delegate { if (waveQuantity.Items.Count > 0) RefreshWaveCurveChoices(); RefreshWaveCompareCurveChoices(); };
                // Restarting the timer on each keystroke batches rapid typing into one refresh.
                // Edits made while applyingRecordedNames is set are ignored, so loading recorded
                // names does not mark them dirty.
                userDataNames[i].TextChanged += delegate { if (applyingRecordedNames) return; userNamesDirty = true; userNameRefreshTimer.Stop(); userNameRefreshTimer.Start(); };
                // Leaving the box flushes pending names at once instead of waiting for the timer.
                userDataNames[i].Leave += delegate { FlushUserDataNames(); };
            }
            // The heading is shortened after its creation, and both headings are tagged for
            // settings-heading styling.
            users.Controls.Add(userForm); uh.Text = "用户自定义数据 · 12 路"; uh.Tag = mh.Tag = "settings-heading";

            // Fixed 168×48 tabs drawn by the owner; every tab is painted through DrawUnifiedTab
            // with the cyan accent.
            ThemedTabControl categories = new ThemedTabControl { MinimalChrome = true, Name = "SettingsCategories", Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), DrawMode = TabDrawMode.OwnerDrawFixed, SizeMode = TabSizeMode.Fixed, ItemSize = new Size(168, 48) };
            categories.DrawItem += new DrawItemEventHandler(delegate(object sender, DrawItemEventArgs e) { DrawUnifiedTab(categories, e, cyan); });
            startupAnimationBox.Font = new Font("Microsoft YaHei UI", 11F);
            startupAnimationBox.CheckedChanged += StartupAnimationPreferenceChanged;
            // Keep this final appearance control in the same natural grid as the
            // surrounding interface choices (one text row plus a vertical gap).
            form.RowCount = 13;
            // Adds row 12 at the same 61 px height as the other single-line rows.
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
            form.Controls.Add(Caption("启动动画"), 0, 12); form.Controls.Add(startupAnimationBox, 1, 12);

            // The common tab takes theme (7), startup animation (12), cursor (11) and workspace
            // profile (8). The model tab takes rows 0–5, and the communication tab takes parser
            // mode (6), alert tools (9) and protocol export (10).
            TableLayoutPanel commonRows = MoveSettingsRows(form, new[] { 7, 12, 11, 8 });
            TableLayoutPanel modelRows = MoveSettingsRows(form, new[] { 0, 1, 2, 3, 4, 5 });
            TableLayoutPanel communicationRows = MoveSettingsRows(form, new[] { 6, 9, 10 });
            Label namingSection = L("文件命名", 11F, cyan);
            namingSection.Tag = "settings-heading";
            Label communicationSection = L("通讯与告警", 11F, cyan);
            communicationSection.Tag = "settings-heading";

            // The storage block takes the top 142 px and the common rows start at 148. The naming
            // heading sits 18 px below that group, with the 314 px naming form 36 px below the
            // heading. If the group is 400 high, commonTop is 566 and the callback returns 932.
            AddSettingsCategory(categories, "常用与文件", new Control[] { storage, commonRows, namingSection, namingForm }, delegate(int width)
            {
                storage.SetBounds(0, 0, width, 142);
                int commonTop = 148 + LayoutSettingsGroup(commonRows, 148, width) + 18;
                namingSection.SetBounds(14, commonTop, width - 28, 30);
                namingForm.SetBounds(0, commonTop + 36, width, 314);
                return commonTop + 366;
            });
            AddSettingsCategory(categories, "计算与通讯", new Control[] { modelRows, communicationSection, communicationRows }, delegate(int width)
            {
                // The model rows start at y=0 and the heading follows 18 px below them. The
                // communication rows start 36 px below the heading, and the extra 52 px in the
                // total covers that offset plus a 16 px bottom gap.
                int modelHeight = LayoutSettingsGroup(modelRows, 0, width) + 18;
                communicationSection.SetBounds(14, modelHeight, width - 28, 30);
                return modelHeight + 52 + LayoutSettingsGroup(communicationRows, modelHeight + 36, width);
            });
            AddSettingsCategory(categories, "数据与分析", new Control[] { users, metrics }, delegate(int width)
            {
                // Keep user-data rows and the analysis-column checklist side by side
                // on wide pages and stacked on narrow ones.
                bool split = width >= 1000;
                // At width 1200, the user panel is (1182×0.6)=709 wide and the metrics panel is
                // 1200−709−18=473. Below 1000, both panels span the full width and metrics start
                // at y=414.
                int userWidth = split ? (int)((width - 18) * 0.6) : width;
                users.SetBounds(0, 0, userWidth, 396);
                uh.SetBounds(16, 12, userWidth - 32, 32);
                userForm.SetBounds(16, 60, userWidth - 32, 308);
                int metricWidth = split ? width - userWidth - 18 : width;
                // IntegralHeight is turned off so the list keeps the exact computed height instead
                // of snapping to whole items.
                analysisVisibility.IntegralHeight = false;
                // The list height is at least 350 and otherwise fits every item plus 8 px. It is
                // capped at the larger of 520 and the page height minus 180. With 10 items at 46
                // px on an 800 px page, the result is 468, under the 620 cap.
                int desiredMetricListHeight = Math.Max(350, analysisVisibility.Items.Count * Math.Max(analysisVisibility.ItemHeight, analysisVisibility.Font.Height + 8) + 8);
                desiredMetricListHeight = Math.Min(desiredMetricListHeight, Math.Max(520, PageHeight(page) - 180));
                // The extra 130 px covers the heading and formula button above the list, which
                // starts at 114, and a 16 px bottom margin.
                int metricGroupHeight = desiredMetricListHeight + 130;
                metrics.SetBounds(split ? userWidth + 18 : 0, split ? 0 : 414, metricWidth, metricGroupHeight);
                mh.SetBounds(16, 12, metricWidth - 32, 32);
                formulaGuide.SetBounds(16, 54, Math.Min(300, metricWidth - 32), 44);
                analysisVisibility.SetBounds(16, 114, metricWidth - 32, desiredMetricListHeight);
                // When split, the height is the taller of the 396 px user panel and the metrics
                // group. When stacked, it is 414 plus the metrics group. A 20 px gap is added in
                // both cases.
                return (split ? Math.Max(396, metricGroupHeight) : 414 + metricGroupHeight) + 20;
            });
            // Disposed only after every MoveSettingsRows call, since this grid is the source of
            // those rows.
            form.Dispose();
            // Outline-only settings buttons prevent the earlier solid-blue
            // back-fill conflict with high-DPI themed-control borders.
            foreach (Button b in AllControls(categories).OfType<Button>()) b.Tag = "settings-button";
            // ToArray takes a snapshot, because the loop body removes and re-adds controls in the
            // same collection it iterates. Only TextBox controls placed directly in these two
            // tables are wrapped.
            foreach (TableLayoutPanel outputs in new[] { namingForm, userForm })
                foreach (TextBox input in outputs.Controls.OfType<TextBox>().ToArray())
            {
                // The cell is captured before removal, because the control has no table position
                // once it is removed.
                TableLayoutPanelCellPosition cell = outputs.GetPositionFromControl(input);
                // WinForms TextBox draws client-area borders inconsistently across
                // themes and high-DPI layouts. Keep the interior text control
                // borderless and draw one measured two-pixel outline around a
                // compact per-control frame reserved by the parent table.
                SettingsFieldPanel frame = new SettingsFieldPanel { Dock = DockStyle.Fill, Margin = new Padding(4, 6, 4, 6) };
                outputs.Controls.Remove(input);
                outputs.Controls.Add(frame, cell.Column, cell.Row);
                frame.Controls.Add(input);
                // The name text is deliberately not vertically stretched; explicit coordinates
                // keep its descender inside the visible two-pixel frame. The multi-line
                // template fills its frame.
                input.BorderStyle = BorderStyle.None;
                // The multi-line template is docked to fill its frame, and single-line boxes are
                // positioned by hand below.
                input.Dock = input.Multiline ? DockStyle.Fill : DockStyle.None;
                Action positionInput = delegate
                {
                    // Centres a single-line box with a 12 px side inset and at least 4 px from the
                    // top. In a 32 px frame with a preferred height of 23, y is max(4, 4)=4 and
                    // the width is the frame width minus 24.
                    if (!input.Multiline)
                        input.SetBounds(12, Math.Max(4, (frame.Height - input.PreferredHeight) / 2),
                            Math.Max(20, frame.Width - 24), input.PreferredHeight);
                };
                frame.Resize += delegate { positionInput(); };
                input.FontChanged += delegate { positionInput(); };
                input.Enter += delegate { frame.Invalidate(); };
                input.Leave += delegate { frame.Invalidate(); };
                // Runs once now so the box is placed even if the frame is never resized after
                // wrapping.
                positionInput();
            }
            page.Controls.Add(categories);
            // Reserve a normal page gutter around the category selector.
            MethodInvoker layout = () => categories.SetBounds(12, 8, Math.Max(860, PageWidth(page) - 24), Math.Max(300, PageHeight(page) - 20));
            // The layout is applied immediately for the current size and again on every page
            // resize.
            page.Resize += delegate { layout(); }; layout();
            return page;
        }
    }
}
