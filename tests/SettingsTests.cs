/*
 * Drives the station's settings and introduction pages through their own controls, then closes and
 * restarts the main window to check that each choice comes back from the files under the local
 * application data folder. The constructor saves the bytes of those files, removes naming.conf and
 * the appearance file, and points storage.conf at a fresh temp folder. Dispose writes the saved
 * bytes back, clears imported cursors and restores the parser flag. Dialogs are answered by
 * Answer, which must be armed before the click that opens them, because that click blocks in the
 * dialog's modal loop until the armed timer closes it. Any trouble the timer meets is left in
 * dialogFailure for the test to assert.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    // 程序设置 and 地面站介绍, used through their own controls; every test starts from its own
    // storage folder and puts naming.conf, storage.conf and the appearance file back afterwards.
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// The folder holding naming.conf, storage.conf and the appearance file; it is created in
        /// the constructor if it is missing.
        /// </summary>
        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation");
        static readonly string Conf = Path.Combine(DataDir, "naming.conf");
        /// <summary>
        /// The constructor, Dispose and the cursor test address these by index: 0 is naming.conf, 1
        /// is storage.conf and 2 is the appearance file, so the order must stay.
        /// </summary>
        static readonly string[] Kept = { Conf, Path.Combine(DataDir, "storage.conf"), Conf + ".appearance" };
        /// <summary>
        /// One entry per Kept path, null where that file did not exist at the start, which tells
        /// Dispose to delete rather than restore.
        /// </summary>
        readonly byte[][] saved;
        /// <summary>
        /// IncludePwmMag is static and some tests switch to extended mode, so the value from before
        /// the test is kept here and put back in Dispose.
        /// </summary>
        readonly bool extendedParser = ProtocolProfile.IncludePwmMag;
        /// <summary>
        /// A new folder name for each test instance, so tests never share files; Dispose removes it
        /// with everything inside.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "wrgs-settings-" + Guid.NewGuid().ToString("N"));
        readonly string root;
        /// <summary>
        /// Written by Answer's timer when an act throws, when a dialog is still open 8 s after
        /// being acted on, or when none appears within 10 s; tests assert it is null after their
        /// clicks.
        /// </summary>
        string dialogFailure;

        static SettingsTests()
        {
            // Mono's file dialogs fall back to the desktop folder when the last one is gone; this machine has none.
            if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)))
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());
        }

        public SettingsTests()
        {
            // Read before anything is deleted, so that Dispose can put back exactly what was
            // there.
            saved = Kept.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
            Directory.CreateDirectory(DataDir);
            // Without naming.conf and the appearance file, the station starts from its defaults;
            // storage.conf is overwritten below rather than deleted.
            if (File.Exists(Conf)) File.Delete(Conf);
            if (File.Exists(Kept[2])) File.Delete(Kept[2]);
            // The storage test expects a chosen folder to gain a child of this same name, so root
            // matches the layout the station makes; the model import test reads its 模型库 folder.
            root = Path.Combine(temp, "RALSATEC-WATERPOCKET");
            Directory.CreateDirectory(root);
            // storage.conf holds the Base64 of the UTF-8 path, the same encoding ConfText decodes
            // from naming.conf.
            File.WriteAllText(Kept[1], Convert.ToBase64String(Encoding.UTF8.GetBytes(root)));
        }

        public void Dispose()
        {
            // A null entry means the file was absent before the test, so any copy the test made is
            // deleted.
            for (int i = 0; i < Kept.Length; i++)
                if (saved[i] != null) File.WriteAllBytes(Kept[i], saved[i]); else if (File.Exists(Kept[i])) File.Delete(Kept[i]);
            // Active is static, so a cursor imported here would otherwise still be set in the next
            // test.
            ImportedStationCursors.Active.Clear();
            ProtocolProfile.IncludePwmMag = extendedParser;
            // Only IOException is ignored, so a temp folder that cannot be removed does not fail
            // the test.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        [Fact]
        public void SettingsChangedOnTheirPageAreInForceAfterTheNextStart()
        {
            // Both files are empty; the test checks only that their paths are chosen, kept and
            // written back.
            string python = Write("python3", ""), octave = Write("octave-cli", "");
            MainFormV2 form = OpenSettings(Ui.StartStation());
            try
            {
                // Combo finds the combo box on the settings page by one of its items; index 1 is
                // the light theme, as the BackColor check after the restart shows.
                Combo(form, "浅色模式").SelectedIndex = 1;
                Check(form, "启动时播放开场动画").Checked = false;
                TextBox template = NamingBox(form, true), parameters = NamingBox(form, false);
                template.Text = "{Project}_{type}_{date}_N{n}";
                parameters.Text = "Project=WR-01; Program=LQR";
                // The template and parameters above give "WR-01" for {Project}, 真实数据 for {type},
                // today's yyyyMMdd for {date} and 1 for {n}, then ".csv".
                string preview = "命名预览：WR-01_真实数据_" + DateTime.Now.ToString("yyyyMMdd") + "_N1.csv";
                Assert.Equal(preview, Label(form, "命名预览").Text);
                Combo(form, "扩展模式（磁力计 XYZ + 4 路 PWM）").SelectedIndex = 1;
                Combo(form, "顶视图").SelectedItem = "顶视图";
                Check(form, "启用事件告警").Checked = false;
                Check(form, "故障声音提示").Checked = true;
                // The first user field still carries its default name; it is renamed, and
                // UserSwitch finds the check box on its row.
                TextBox user1 = Ui.All(form).OfType<TextBox>().First(t => t.Text == "User Data 1");
                user1.Text = "Pressure kPa";
                UserSwitch(user1).Checked = true;
                // Unchecking RMSE here hides the RMSE column on the 数据分析 page after the restart
                // while IAE stays visible.
                Metrics(form).SetItemChecked(Metrics(form).Items.IndexOf("RMSE"), false);
                // Answer is armed first because Click blocks in the modal file dialog until the
                // timer types the path and accepts it.
                Answer(FileName(python)); Click(form, "选择 Python 解释器");
                Answer(FileName(octave)); Click(form, "选择 MATLAB 程序");
                Assert.Null(dialogFailure);
                // Gives the message loop 100 ms so work queued by the last changes runs before
                // Restart closes the window.
                Ui.Pump(100);

                // Restart disposes this window and starts a new one, which reads naming.conf
                // again.
                form = OpenSettings(Restart(form));
                Assert.Equal(1, Combo(form, "浅色模式").SelectedIndex);
                Assert.Equal(ThemePalette.PageBgSmoothLight, form.BackColor);
                Assert.False(Check(form, "启动时播放开场动画").Checked);
                Assert.Null(StartupAnimationSession.StartSaved());   // what Program.Main asks before the next start
                Assert.Equal("{Project}_{type}_{date}_N{n}", NamingBox(form, true).Text);
                Assert.Equal(preview, Label(form, "命名预览").Text);
                Assert.Equal(1, Combo(form, "扩展模式（磁力计 XYZ + 4 路 PWM）").SelectedIndex);
                // The static parser flag follows the restored mode; Dispose sets it back.
                Assert.True(ProtocolProfile.IncludePwmMag);
                Assert.All(Ui.All(form).OfType<RocketModelControl>(), m => Assert.Equal("顶视图", m.ViewMode));
                Assert.False(Check(form, "启用事件告警").Checked);
                Assert.True(Check(form, "故障声音提示").Checked);
                TextBox restored = Ui.All(form).OfType<TextBox>().First(t => t.Text == "Pressure kPa");
                Assert.True(UserSwitch(restored).Checked);
                Assert.False(Metrics(form).GetItemChecked(Metrics(form).Items.IndexOf("RMSE")));
                Assert.False(MetricColumn(form, "RMSE").Visible);
                Assert.True(MetricColumn(form, "IAE").Visible);
                // Closing the second session is what writes naming.conf again; form is nulled so
                // the finally block does not dispose it twice.
                form.Close(); form.Dispose(); form = null;
                Assert.Equal(python, ConfText("PythonPath"));        // the next session had it in force and wrote it back
                Assert.Equal(octave, ConfText("MatlabPath"));
            }
            finally { if (form != null) form.Dispose(); }
        }

        [Fact]
        public void SettingsStayWhenALaterSessionEndsBeforeTheSettingsPageIsBuilt()
        {
            // The first session changes settings that live only on the settings page and closes
            // normally.
            using (MainFormV2 form = OpenSettings(Ui.StartStation()))
            {
                Check(form, "启用事件告警").Checked = false;
                Check(form, "故障声音提示").Checked = true;
                Metrics(form).SetItemChecked(Metrics(form).Items.IndexOf("IAE"), false);
                Ui.Pump(100);
                form.Close();
            }
            // A window opened straight on 飞控状态 with these arguments never builds the settings
            // controls, as the DoesNotContain check shows; closing it must leave the stored alert,
            // sound and metric choices as they were.
            using (MainFormV2 quick = new MainFormV2("飞控状态", true, null))
            {
                quick.Show();
                Assert.DoesNotContain(Ui.All(quick), c => c.Text == "故障声音提示");
                quick.Close();
            }
            // A third session reads the file left by the quick one, so every value set in the
            // first session must still be there.
            using (MainFormV2 form = OpenSettings(Ui.StartStation()))
            {
                Assert.False(Check(form, "启用事件告警").Checked);
                Assert.True(Check(form, "故障声音提示").Checked);
                Assert.False(Metrics(form).GetItemChecked(Metrics(form).Items.IndexOf("IAE")));
                Assert.False(MetricColumn(form, "IAE").Visible);
            }
        }

        [Fact]
        public void ThemeSwitchRepaintsTheWholeWindowAndIsSaved()
        {
            using (MainFormV2 form = OpenSettings(Ui.StartStation()))
            {
                Cursor.Position = Point.Empty; Ui.Pump(100);   // no button under the pointer keeps a hover colour
                // Text boxes, grids, buttons and page roots are the controls the theme recolours;
                // grids are compared by BackgroundColor, the area outside their cells.
                Control[] colored = Ui.All(form).Where(c => c is TextBoxBase || c is DataGridView || c is Button || Convert.ToString(c.Tag) == "page-root").ToArray();
                Color[] dark = colored.Select(c => c is DataGridView ? ((DataGridView)c).BackgroundColor : c.BackColor).ToArray();
                // The average brightness of the dark window, the baseline for the light one.
                double darkLight = Brightness(form);

                Combo(form, "浅色模式").SelectedIndex = 1;
                Ui.Pump(300);
                Assert.Equal(ThemePalette.PageBgSmoothLight, form.BackColor);
                int changed = colored.Where((c, i) => (c is DataGridView ? ((DataGridView)c).BackgroundColor : c.BackColor) != dark[i]).Count();
                // At least nine in ten must change, in integer steps: with 50 controls, 50 * 9 /
                // 10 = 45 must take new colours.
                Assert.True(changed >= colored.Length * 9 / 10, changed + " of " + colored.Length + " controls took the light colours");
                // Brightness is on a 0 to 255 scale, so the light window must average more than 80
                // points above the dark one.
                Assert.True(Brightness(form) > darkLight + 80);
                // LightTheme is stored as plain True or False, so it is read with ConfValue rather
                // than decoded with ConfText.
                Assert.Equal("True", ConfValue("LightTheme"));

                Ui.All(form).OfType<Button>().First(b => b.Text == "切换深色").PerformClick();
                Ui.Pump(300);
                Assert.Equal(0, Combo(form, "浅色模式").SelectedIndex);
                // Switching back must restore every control's dark colour exactly, in the same
                // order as the snapshot.
                Assert.Equal(dark, colored.Select(c => c is DataGridView ? ((DataGridView)c).BackgroundColor : c.BackColor).ToArray());
                Assert.Equal("False", ConfValue("LightTheme"));
            }
        }

        [Fact]
        public void StorageLocationIsCheckedCreatedAndUsedByTheNextStart()
        {
            string chosen = Path.Combine(temp, "chosen");
            Directory.CreateDirectory(chosen);
            // Choosing a folder places the station's own folder inside it, so choosing "chosen"
            // gives chosen/RALSATEC-WATERPOCKET.
            string expected = Path.Combine(chosen, "RALSATEC-WATERPOCKET");
            MainFormV2 form = OpenSettings(Ui.StartStation());
            try
            {
                Answer(Folder(chosen)); Click(form, "更改数据存储位置");
                Assert.Null(dialogFailure);
                Assert.Equal(expected, Named<TextBox>(form, "StorageLocationDisplay").Text);
                // Choosing the folder also creates its 飞行数据/波形 and 模型库 subfolders.
                Assert.True(Directory.Exists(Path.Combine(expected, "飞行数据", "波形")) && Directory.Exists(Path.Combine(expected, "模型库")));
                Answer(Folder(expected)); Click(form, "更改数据存储位置");   // the folder itself is taken, not nested again
                Assert.Equal(expected, Named<TextBox>(form, "StorageLocationDisplay").Text);
                Assert.False(Directory.Exists(Path.Combine(expected, "RALSATEC-WATERPOCKET")));

                // After the restart the display shows the path read back from storage.conf.
                form = OpenSettings(Restart(form));
                Assert.Equal(expected, Named<TextBox>(form, "StorageLocationDisplay").Text);

                form.Close(); form.Dispose();
                Directory.Delete(expected, true); File.WriteAllText(expected, "");   // the saved place is no longer a folder
                form = OpenSettings(Ui.StartStation());
                // When the saved place cannot be used, the display falls back to the program's
                // base directory and a label starting with 已保存的位置不可用 explains it.
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Named<TextBox>(form, "StorageLocationDisplay").Text);
                Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Text.StartsWith("已保存的位置不可用"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ImportedObjModelJoinsTheLibraryAndShowsOnStatusAndSimulation()
        {
            // Four vertices and four triangular faces, the counts checked on both model views.
            string obj = Write("rocket.obj", "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 3\nf 1 2 3\nf 1 2 4\nf 2 3 4\nf 1 3 4\n");
            MainFormV2 form = OpenSettings(Ui.StartStation());
            try
            {
                Answer(FileName(obj)); Click(form, "导入 OBJ 模型");
                Ui.Pump(100);
                string[] library = Directory.GetFiles(Path.Combine(root, "模型库"), "*.obj");
                Assert.Single(library);
                // The copy in 模型库 keeps the original name after an underscore-ended prefix.
                Assert.EndsWith("_rocket.obj", library[0]);
                Assert.Contains("顶点 4", Label(form, "当前：").Text);
                Combo(form, "前视图").SelectedItem = "前视图";
                // Opening 虚拟仿真 builds its own model view, which is why two views are found and
                // both must show the imported mesh in the chosen 前视图 mode.
                Click(form, "虚拟仿真");
                RocketModelControl[] views = Ui.All(form).OfType<RocketModelControl>().ToArray();
                Assert.Equal(2, views.Length);
                Assert.All(views, m => { Assert.Equal(4, m.VertexCount); Assert.Equal(4, m.FaceCount); Assert.Equal("前视图", m.ViewMode); });
                Click(form, "程序设置");
                Answer(FileName(obj)); Click(form, "导入 OBJ 模型");          // the same model again is not copied twice
                Assert.Single(Directory.GetFiles(Path.Combine(root, "模型库"), "*.obj"));

                form = Restart(form);
                // The first visible model view after the restart is the one on the start page,
                // which loads the model later; hence the wait of up to 3 s.
                RocketModelControl status = Ui.All(form).OfType<RocketModelControl>().First(m => m.Visible);
                Assert.True(Ui.Until(() => status.VertexCount == 4, 3000));
                Assert.Equal("前视图", status.ViewMode);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void NamingPreviewTakesBoardParametersAndMarksOrCleansWhatCannotBeInAFileName()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // Opening this page first fills the board parameter table, so {Kp_att_pitch}
                // resolves to a value.
                Click(form, "串口通讯");   // the board parameter table the names draw on
                OpenSettings(form);
                TextBox template = NamingBox(form, true);
                template.Text = "P{Kp_att_pitch}/{Missing}_{type}";
                // {Kp_att_pitch} becomes 120.000, the unknown {Missing} becomes UNSET-Missing, and
                // the '/' that cannot be in a file name becomes '_'.
                Assert.Equal("命名预览：P120.000_UNSET-Missing_真实数据.csv", Label(form, "命名预览").Text);
                template.Text = ". {type} ..";
                // Dots and spaces at both ends are dropped, so ". {type} .." leaves only 真实数据.
                Assert.Equal("命名预览：真实数据.csv", Label(form, "命名预览").Text);
                template.Text = " ";   // an empty template falls back to the default one
                Assert.StartsWith("命名预览：P-Kp120.000_Kd0.000__R-Kp10.000_Kd0.000__N1", Label(form, "命名预览").Text);
            }
        }

        [Fact]
        public void AlertTemplateGoesOutAndComesBackAsWralertAndABadLineChangesNothing()
        {
            using (MainFormV2 form = OpenSettings(Ui.StartStation()))
            {
                string exported = Path.Combine(temp, "alerts.wralert");
                Answer(FileName(exported)); Click(form, "导出告警模板");
                Assert.Null(dialogFailure);
                string[] lines = File.ReadAllLines(exported);
                // The first line is the format header with its version; the values follow as
                // KEY=value lines.
                Assert.Equal("WRGS-ALERT-TEMPLATE 1", lines[0]);
                Assert.Contains("ANGLE_MAX_DEG=35", lines);

                // The exported file with one value changed from 35 to 42, joined with "\n".
                string edited = Write("edited.wralert", string.Join("\n", lines.Select(l => l == "ANGLE_MAX_DEG=35" ? "ANGLE_MAX_DEG=42" : l)));
                Answer(FileName(edited)); Click(form, "导入告警模板");
                // The imported template is stored Base64-encoded under AlertTemplate in
                // naming.conf.
                Assert.Contains("ANGLE_MAX_DEG=42", ConfText("AlertTemplate"));

                string message = null;
                // Two Answers are armed at once: the first acts only on the file dialog, the
                // second (fileDialog false) only on the error message that follows.
                Answer(FileName(Write("bad.wralert", "WRGS-ALERT-TEMPLATE 1\nANGLE_MAX_DEG=abc\n")));
                Answer(Message(m => message = m), false);
                Click(form, "导入告警模板");
                // The message names the line that could not be read.
                Assert.Contains("ANGLE_MAX_DEG=abc", message);
                string again = Path.Combine(temp, "again.wralert");
                Answer(FileName(again)); Click(form, "导出告警模板");
                // Exporting again still gives 42, so the rejected file left the template as the
                // earlier import set it.
                Assert.Contains("ANGLE_MAX_DEG=42", File.ReadAllLines(again));
            }
        }

        [Fact]
        public void CursorFromACurFileIsUsedKeptForTheNextStartAndABadFileKeepsIt()
        {
            string cur = Path.Combine(temp, "arrow.cur");
            ThemeCursors.WriteTestCursor(cur, false);
            MainFormV2 form = OpenSettings(Ui.StartStation());
            try
            {
                Answer(FileName(cur)); Click(form, "鼠标样式导入");
                Assert.Null(dialogFailure);
                // The imported file is filed under DarkArrow and is set on the settings controls
                // at once.
                Cursor imported = ImportedStationCursors.Active["DarkArrow"];
                Assert.Equal(imported, Ui.Find<Button>(form, "鼠标样式导入").Parent.Cursor);

                string message = null;
                Answer(FileName(Write("broken.cur", "not a cursor")));
                Answer(Message(m => message = m), false);
                Click(form, "鼠标样式导入");
                Assert.Contains("broken.cur", message);
                // A file that is not a cursor is reported by name and leaves the imported cursor
                // in place.
                Assert.True(ImportedStationCursors.Active.ContainsKey("DarkArrow"));

                ImportedStationCursors.Active.Clear();   // as in a new process
                form = OpenSettings(Restart(form));
                // The next start reloads both cursor keys from the appearance file.
                Assert.True(ImportedStationCursors.Active.ContainsKey("LightArrow") && ImportedStationCursors.Active.ContainsKey("DarkArrow"));
                Assert.Equal(ImportedStationCursors.Active["DarkArrow"], Ui.Find<Button>(form, "鼠标样式导入").Parent.Cursor);

                Click(form, "恢复默认鼠标");
                Assert.Empty(ImportedStationCursors.Active);
                Assert.Contains("Cursor|", File.ReadAllText(Kept[2]));
                // "Cursor|" is 7 characters, so a line longer than that would still carry a
                // cursor; after 恢复默认鼠标 the key stays with an empty value.
                Assert.DoesNotContain(File.ReadAllLines(Kept[2]), l => l.StartsWith("Cursor|") && l.Length > 7);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void IntroductionShowsTheManualAndExportsManualProtocolAndTheModeProtocol()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // Alt+0 opens 地面站介绍, the first page in the order the shortcut test walks.
                Assert.True(Key(form, Keys.Alt | Keys.D0).Handled);
                Panel intro = Page(form, "地面站介绍");
                string manualFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "使用说明.txt");
                RichTextBox manual = Ui.All(intro).OfType<RichTextBox>().First();
                // Line endings are normalised on both sides, so only the text itself must match
                // the manual file.
                Assert.Equal(File.ReadAllText(manualFile).Replace("\r\n", "\n"), manual.Text.Replace("\r\n", "\n"));
                foreach (string heading in new[] { "一、", "二、", "三、", "四、", "五、", "六、", "七、", "八、", "九、", "十、" })
                    Assert.Contains(manual.Lines, l => l.StartsWith(heading));   // the headings the page highlights
                Assert.Contains(Ui.All(intro).OfType<TextBoxBase>(), b => b.Text.StartsWith("数据分析项目计算逻辑"));
                Assert.Contains(Ui.All(intro).OfType<TextBoxBase>(), b => b.Text.StartsWith("虚拟仿真计算说明"));

                string manualOut = Path.Combine(temp, "manual.txt"), protocolOut = Path.Combine(temp, "protocol.txt");
                // Each export first asks for a file, then shows a message that is answered with
                // OK.
                Answer(FileName(manualOut)); Answer(Message(m => { }), false); Click(intro, "导出使用说明 TXT");
                Answer(FileName(protocolOut)); Answer(Message(m => { }), false); Click(intro, "导出地面站通讯协议");
                Assert.Null(dialogFailure);
                // The exports are byte-for-byte copies of the files shipped in the program folder.
                Assert.Equal(File.ReadAllBytes(manualFile), File.ReadAllBytes(manualOut));
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "运行组件", "协议文档", "ANO帧与TEE格式说明.txt")), File.ReadAllBytes(protocolOut));

                OpenSettings(form);
                string original = Path.Combine(temp, "original.md"), extended = Path.Combine(temp, "extended.md");
                Answer(FileName(original)); Click(form, "导出该通讯协议");
                Combo(form, "扩展模式（磁力计 XYZ + 4 路 PWM）").SelectedIndex = 1;
                Answer(FileName(extended)); Click(form, "导出该通讯协议");
                // The heading in the exported protocol follows the parser mode chosen at the
                // moment of export.
                Assert.Contains("## 当前解析模式：原始模式", File.ReadAllText(original));
                Assert.Contains("## 当前解析模式：扩展模式", File.ReadAllText(extended));
                Assert.Contains("0xF0", File.ReadAllText(extended));
            }
        }

        [Fact]
        public void ShellShortcutsSwitchPagesOpenATeeAndLeaveTypingInTextBoxesAlone()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // Alt+0 to Alt+9 open these pages in this order.
                string[] order = { "地面站介绍", "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置" };
                for (int i = 0; i < 10; i++)
                {
                    // Keys.D0 + i gives the digit key for i, so i = 3 is Alt+3 and must show 视频跟踪.
                    Assert.True(Key(form, Keys.Alt | (Keys)((int)Keys.D0 + i)).Handled);
                    Assert.True(Ui.Until(() => Page(form, order[i]).Visible, 3000), order[i]);
                }
                // The number-pad digit does the same as the row digit.
                Key(form, Keys.Alt | Keys.NumPad1);
                Assert.True(Ui.Until(() => Page(form, "飞控状态").Visible, 3000));

                string[] choices = null;
                // Ctrl+O opens a file dialog; the act records the texts of its combo boxes and
                // cancels it, so nothing is opened.
                Answer(d => { choices = Ui.All(d).OfType<ComboBox>().Select(c => c.Text).ToArray(); d.DialogResult = DialogResult.Cancel; });
                Assert.True(Key(form, Keys.Control | Keys.O).Handled);
                Assert.Null(dialogFailure);
                Assert.Contains("遥测记录", choices);

                OpenSettings(form);
                TabControl categories = Ui.All(form).OfType<TabControl>().First(t => t.Name == "SettingsCategories");
                TextBox template = NamingBox(form, true);
                form.ActiveControl = template;
                KeyEventArgs typed = Key(form, Keys.E);
                // With focus in a text box, the shell ignores the letter shortcut and the settings
                // tab stays on its first category.
                Assert.False(typed.Handled);                       // the letter goes into the template
                Assert.Equal(0, categories.SelectedIndex);
                Key(form, Keys.Alt | Keys.D4);                    // the template is now on a hidden page
                Assert.True(Ui.Until(() => Page(form, "数据分析").Visible, 3000));
                // The largest tab control with more than one tab on the 数据分析 page, the one E and Q
                // step through.
                TabControl analysis = Ui.All(Page(form, "数据分析")).OfType<TabControl>().Where(t => t.TabCount > 1).OrderByDescending(t => t.Width * t.Height).First();
                // With the focused text box now hidden, E moves to the next analysis tab and Q
                // back to the previous one.
                Assert.True(Key(form, Keys.E).Handled);
                Assert.Equal(1, analysis.SelectedIndex);
                Assert.True(Key(form, Keys.Q).Handled);
                Assert.Equal(0, analysis.SelectedIndex);
            }
        }

        // ---- helpers: the settings page, its controls, naming.conf and the dialogs a user answers ----

        static MainFormV2 OpenSettings(MainFormV2 form)
        {
            Click(form, "程序设置");
            // Waits up to 3 s for the page to be shown, failing the test if it is not.
            Assert.True(Ui.Until(() => Page(form, "程序设置").Visible, 3000));
            return form;
        }

        static MainFormV2 Restart(MainFormV2 form)
        {
            // Closing lets the session write its settings before the next start reads them.
            form.Close(); form.Dispose();
            return Ui.StartStation();
        }

        /// <summary>
        /// Page roots are panels tagged "page-root" and named through AccessibleName.
        /// </summary>
        static Panel Page(Control form, string name) => Ui.All(form).OfType<Panel>().First(p => p.AccessibleName == name && Convert.ToString(p.Tag) == "page-root");
        static void Click(Control within, string text)
        {
            // Matches the first button whose text contains the given text, so a short text can
            // match a longer label.
            Button button = Ui.All(within).OfType<Button>().First(b => b.Text.Contains(text));
            for (Control c = button; c != null; c = c.Parent)   // open the settings category it sits on, as a user would
                if (c is TabPage && c.Parent is TabControl) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            button.PerformClick();
            // Gives the message loop 50 ms to run what the click queued.
            Ui.Pump(50);
        }
        /// <summary>
        /// Searches only the settings page, so a combo with the same item elsewhere is not picked.
        /// </summary>
        static ComboBox Combo(Control form, string item) => Ui.All(Page(form, "程序设置")).OfType<ComboBox>().First(c => c.Items.Contains(item));
        static CheckBox Check(Control form, string text) => Ui.All(Page(form, "程序设置")).OfType<CheckBox>().First(c => c.Text == text);
        /// <summary>
        /// Searches the whole window and returns the first label whose text starts with the given
        /// text.
        /// </summary>
        static Label Label(Control form, string start) => Ui.All(form).OfType<Label>().First(l => l.Text.StartsWith(start));
        static T Named<T>(Control form, string name) where T : Control => Ui.All(form).OfType<T>().First(c => c.Name == name);
        static CheckedListBox Metrics(Control form) => Ui.All(form).OfType<CheckedListBox>().First(c => c.Items.Contains("RMSE"));
        /// <summary>
        /// Searches every grid on the 数据分析 page; headers are matched by prefix, since they may
        /// carry more than the metric name.
        /// </summary>
        static DataGridViewColumn MetricColumn(Control form, string name) =>
            Ui.All(Page(form, "数据分析")).OfType<DataGridView>().SelectMany(g => g.Columns.Cast<DataGridViewColumn>()).First(c => c.HeaderText.StartsWith(name));
        /// <summary>
        /// The template and parameter boxes share a parent with the preview label; the multiline
        /// one is the template.
        /// </summary>
        static TextBox NamingBox(Control form, bool template) =>
            Ui.All(Label(form, "命名预览").Parent).OfType<TextBox>().First(t => t.Multiline == template);
        static CheckBox UserSwitch(TextBox name)
        {
            Control cell = name.Parent is TableLayoutPanel ? name : name.Parent;   // the page frames its text boxes
            var table = (TableLayoutPanel)cell.Parent;
            TableLayoutPanelCellPosition at = table.GetPositionFromControl(cell);
            // The on/off check box sits two columns left of the name cell, on the same row.
            return (CheckBox)table.GetControlFromPosition(at.Column - 2, at.Row);
        }

        static KeyEventArgs Key(Form form, Keys keys)
        {
            // The returned args tell the caller whether the form marked the key as handled.
            var e = new KeyEventArgs(keys);
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e });   // what KeyPreview hands the form
            Ui.Pump(50);
            return e;
        }

        static double Brightness(Form form)
        {
            // Samples every 7th pixel in each direction: a 700 x 500 client area gives 100 x 72 =
            // 7200 samples.
            using (var image = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                double sum = 0; int n = 0;
                // GetBrightness is 0 to 1, so scaling by 255 gives a 0 to 255 average.
                for (int y = 0; y < image.Height; y += 7) for (int x = 0; x < image.Width; x += 7) { sum += image.GetPixel(x, y).GetBrightness() * 255; n++; }
                return sum / n;
            }
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(temp, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns everything after "key=" on the first matching line of naming.conf; First throws
        /// if the key is absent.
        /// </summary>
        static string ConfValue(string key) => File.ReadAllLines(Conf).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        /// <summary>
        /// Values such as paths and templates are stored as the Base64 of their UTF-8 text.
        /// </summary>
        static string ConfText(string key) => Encoding.UTF8.GetString(Convert.FromBase64String(ConfValue(key)));

        // Answers the next modal dialog of its kind (file/folder dialog or message) as a user would.
        // A failure, or any dialog still open 8 s later, is closed and reported by the test, so nothing hangs.
        void Answer(Action<Form> act, bool fileDialog = true)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps running inside the modal
            // loop the test's click enters.
            var timer = new Timer { Interval = 40 };
            var clock = Stopwatch.StartNew();
            // Both stay -1 until the dialog is first seen and until the act has run.
            long acted = -1, seen = -1;
            timer.Tick += delegate
            {
                // The main window is left out, so only dialogs count.
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !(f is MainFormV2)).ToArray();
                // Once the act has run, the timer only waits for every dialog to close, cancelling
                // and recording any still open after 8 s.
                if (acted >= 0)
                {
                    if (open.Length == 0) { timer.Stop(); timer.Dispose(); }
                    else if (clock.ElapsedMilliseconds - acted > 8000)
                        foreach (Form stuck in open)
                        {
                            dialogFailure = dialogFailure ?? "left open: " + stuck.Text + " " + string.Join(" | ", Ui.All(stuck).Select(c => c.Text));
                            stuck.DialogResult = DialogResult.Cancel;
                        }
                    return;
                }
                // Dialogs whose type name contains CommonDialog are file or folder dialogs;
                // anything else is a message, and the newest matching one is taken.
                Form dialog = open.LastOrDefault(f => f.GetType().FullName.Contains("CommonDialog") == fileDialog);
                if (dialog == null) { if (clock.ElapsedMilliseconds > 10000) { timer.Stop(); dialogFailure = "no dialog"; } return; }
                if (seen < 0) seen = clock.ElapsedMilliseconds;
                if (clock.ElapsedMilliseconds - seen < 400) return;   // Mono's file dialog lists the folder on a worker first
                acted = clock.ElapsedMilliseconds;
                try { act(dialog); }   // acts that click post the click, so this timer keeps watching
                catch (Exception e) { dialogFailure = e.ToString(); dialog.DialogResult = DialogResult.Cancel; }
            };
            timer.Start();
        }

        /// <summary>
        /// Runs the action once, 10 ms later on the UI thread, after the current handler has
        /// returned.
        /// </summary>
        static void Later(Action action)
        {
            var once = new Timer { Interval = 10 };
            once.Tick += delegate { once.Stop(); once.Dispose(); action(); };
            once.Start();
        }

        static Action<Form> FileName(string path) => dialog =>
        {
            // The path is typed into the editable combo box placed directly on the dialog.
            Ui.All(dialog).OfType<ComboBox>().First(c => c.Parent == dialog && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Button accept = Ui.All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save");
            // The accept click is deferred, so it runs outside the act and the watching timer sees
            // the dialog close.
            Later(accept.PerformClick);
        };

        static Action<Form> Folder(string path) => dialog =>
        {
            TreeView tree = Ui.All(dialog).OfType<TreeView>().First();
            // The tree's first node holds a "My Computer" node, under which a node tagged "/" is
            // the file system root.
            TreeNode computer = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "My Computer");
            computer.Expand();
            TreeNode node = computer.Nodes.Cast<TreeNode>().First(n => Equals(n.Tag, "/"));
            // Walks one tree node per path segment split on '/', expanding each so its children
            // exist before they are matched.
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == part);
            }
            tree.SelectedNode = node;
            Button accept = Ui.All(dialog).OfType<Button>().First(b => b.Text == "OK");
            Later(accept.PerformClick);
        };

        static Action<Form> Message(Action<string> read) => dialog =>
        {
            // Passes the dialog title and the text of its text boxes, one per line, then closes
            // the dialog with OK.
            read(dialog.Text + "\n" + string.Join("\n", Ui.All(dialog).OfType<TextBox>().Select(t => t.Text)));
            dialog.DialogResult = DialogResult.OK;
        };
    }
}
