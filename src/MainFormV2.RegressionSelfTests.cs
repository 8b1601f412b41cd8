/*
 * Self-tests on the main form that drive the real UI and return pass/fail booleans. Each test
 * makes sure the pages it needs exist and are shown, then changes the client size, theme, wave
 * mode, alert template or grid cell values. It forces layout with PerformLayout and
 * Application.DoEvents, then checks control geometry, chart-area settings and the output of the
 * parameter and alert-template helpers. Some tests save PNG screenshots into a directory passed in
 * by the caller, and one writes a key=value report to a path taken from an environment variable.
 * The tests change live form state and put back only part of it, so they must run on the UI thread
 * once the form exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Passes when the settings page holds exactly three category tabs and every listed control
        /// sits under that page. In both themes and at two window sizes, every tab header must fit
        /// and every visible button must stay inside its parent.
        /// </summary>
        bool SettingsCategoriesSelfTest(string directory)
        {
            ShowPage("程序设置"); Application.DoEvents();
            // Single throws if no TabControl named SettingsCategories exists, or if more than one
            // does, so that case ends in an exception rather than a false result.
            TabControl tabs = AllControls(pages["程序设置"]).OfType<TabControl>().Single(t => t.Name == "SettingsCategories");
            bool ok = tabs.TabCount == 3;
            // A control in this list that is still referenced but already disposed fails the
            // check.
            Control[] moved = { storageLocationDisplay, themeBox, modelView, modelFaceLimit, modelPathLabel, parserModeBox, alertsEnabledBox, alertSoundEnabledBox, namingTemplate, namingParameters, namingPreview, analysisVisibility };
            List<Control> all = AllControls(pages["程序设置"]).ToList();
            // The userDataNames and userDataEnabled controls only need to be present; they are not
            // checked for disposal.
            ok &= moved.All(control => all.Contains(control) && !control.IsDisposed) && userDataNames.All(control => all.Contains(control)) && userDataEnabled.All(control => all.Contains(control));
            // Leaving the maximized state lets the ClientSize assignments below actually resize
            // the window.
            WindowState = FormWindowState.Normal;
            // Four passes run: dark then light, each at 1280×760 and then 1600×1000.
            foreach (bool light in new[] { false, true })
            foreach (Size size in new[] { new Size(1280, 760), new Size(1600, 1000) })
            {
                // Fonts and theme are applied before layout is forced, and DoEvents lets queued
                // messages run, so the bounds measured next reflect the new size.
                ClientSize = size; ApplyResponsiveFonts(); ApplyTheme(light); PerformLayout(); pages["程序设置"].PerformLayout(); Application.DoEvents();
                for (int i = 0; i < tabs.TabCount; i++)
                {
                    tabs.SelectedIndex = i; tabs.SelectedTab.PerformLayout(); Application.DoEvents();
                    // Each tab header rectangle must end within the tab control's client width.
                    ok &= tabs.GetTabRect(i).Right <= tabs.ClientSize.Width;
                    // Left and Top must be non-negative, and Right and Bottom may exceed the
                    // parent's client size by at most 2 px. With a parent width of 600, a Right of
                    // 602 passes and 603 fails.
                    foreach (Button b in AllControls(tabs.SelectedTab).OfType<Button>().Where(b => b.Visible))
                        ok &= b.Left >= 0 && b.Top >= 0 && b.Right <= b.Parent.ClientSize.Width + 2 && b.Bottom <= b.Parent.ClientSize.Height + 2;
                    // Screenshots are taken only at 1600×1000: three tabs × two themes gives six
                    // files named settings-<index>-light.png or settings-<index>-dark.png.
                    if (size.Width == 1600)
                    {
                        using (Bitmap image = new Bitmap(pages["程序设置"].Width, pages["程序设置"].Height))
                        { pages["程序设置"].DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.Combine(directory, "settings-" + i + (light ? "-light.png" : "-dark.png"))); }
                    }
                }
            }
            // The first tab and the dark theme are left selected whatever was active before; the
            // window size and window state are not restored.
            tabs.SelectedIndex = 0; ApplyTheme(false); return ok;
        }

        /// <summary>
        /// Runs a set of independent checks, optionally writes them to a report file, and passes
        /// only when the form title matches and every check is true.
        /// </summary>
        internal bool V132RegressionSelfTest()
        {
            EnsurePage("串口通讯");
            EnsurePage("程序设置");
            EnsurePage("数据波形");
            EnsurePage("飞控状态");
            SetupBoardParameterGrid();
            // Builds one command per grid row; the count is compared against Rows.Count next.
            List<string> commands = BuildAllBoardParameterCommands(boardParameterGrid.Rows.Cast<DataGridViewRow>());
            // Each line must look like "SET Kp_att_yaw=4.000": the name starts with a letter and
            // is 1–64 characters, and the value is decimal with no exponent. "SET 1x=2" fails, and
            // so does any duplicate line, through the Distinct count.
            bool commandsComplete = commands.Count == boardParameterGrid.Rows.Count && commands.Count > 0 && commands.All(line => Regex.IsMatch(line, @"^SET [A-Za-z][A-Za-z0-9_]{0,63}=[+-]?\d+(\.\d+)?$")) && commands.Distinct().Count() == commands.Count;
            // Keeps the current template text so it can be applied again once the test template
            // has been checked.
            string templateText = CurrentAlertTemplateText();
            string templateError;
            // Passes only if the template is accepted and alertLinkLossMs and alertPwmMaximum end
            // up at 2500 and 2480, within 0.01.
            bool templatesValid = TryApplyAlertTemplate(new[] { "WRGS-ALERT-TEMPLATE 1", "LINK_LOSS_MS=2500", "FRAME_WINDOW_MS=1800", "MIN_FRAME_RATE_HZ=8", "ANGLE_MAX_DEG=170", "RATE_MAX_DPS=2500", "ACCEL_MAX=120", "PWM_MIN_US=520", "PWM_MAX_US=2480", "MAG_MIN_LSB=60", "MAG_MAX_LSB=45000", "REPEAT_SUPPRESS_MS=4000", "NORMAL_WINDOW_MS=800" }, out templateError) && Math.Abs(alertLinkLossMs - 2500d) < .01 && Math.Abs(alertPwmMaximum - 2480d) < .01;
            // Puts the earlier template back, splitting on CRLF or LF and dropping empty lines;
            // the result of this call is ignored.
            TryApplyAlertTemplate(templateText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries), out templateError);
            // The three sizes must map to layout tiers 0, 1 and 2 in turn; the window stays at
            // 2560×1440 afterwards.
            ClientSize = new Size(1400, 820); ApplyResponsiveFonts(); bool apiCompactLayout = responsiveLayoutTier == 0;
            ClientSize = new Size(1900, 1080); ApplyResponsiveFonts(); bool apiStandardLayout = responsiveLayoutTier == 1;
            ClientSize = new Size(2560, 1440); ApplyResponsiveFonts(); bool apiWideLayout = responsiveLayoutTier == 2;
            ShowPage("飞控状态");
            PerformLayout();
            pages["飞控状态"].PerformLayout();
            // The horizon view must share a parent with statusGrid, be at least 260×260, and have
            // ResizeRedrawEnabled set.
            bool horizonReady = liveHorizon.Parent != null && liveHorizon.Parent.Controls.Contains(statusGrid) && liveHorizon.Width >= 260 && liveHorizon.Height >= 260 && liveHorizon.ResizeRedrawEnabled;
            ShowPage("数据波形");
            // Once shown, the waveform page must exactly fill the client area of content.
            bool activeLayoutReady = pages["数据波形"].Bounds.Size == new Size(content.ClientSize.Width, content.ClientSize.Height);
            // The button is looked up by its text; null is allowed here and shows up as "missing"
            // in the report.
            Button organizeButton = AllControls(pages["程序设置"]).OfType<Button>().FirstOrDefault(x => x.Text == "查看完整命名说明");
            bool namingButtonReady = organizeButton != null && organizeButton.Height >= 50 && organizeButton.Width >= 300;
            List<Button> parameterButtons = AllControls(pages["串口通讯"]).OfType<Button>().ToList();
            Button addParameter = parameterButtons.FirstOrDefault(x => x.Name == "AddBoardParameterButton");
            // The "+" button must sit below the grid with right edges aligned within 2 px. The
            // ReorderHandle column must be first in display order with drag-drop enabled, and none
            // of the listed reorder or 批量新增 button texts may appear.
            bool parameterControlsReady = addParameter != null && addParameter.Text == "+"
                && addParameter.Top >= boardParameterGrid.Bottom
                && Math.Abs(addParameter.Right - boardParameterGrid.Right) <= 2
                && boardParameterGrid.Columns["ReorderHandle"] != null && boardParameterGrid.Columns["ReorderHandle"].DisplayIndex == 0 && boardParameterGrid.AllowDrop
                && !parameterButtons.Any(x => x.Text == "调整参数顺序" || x.Text == "上移参数" || x.Text == "下移参数")
                && !parameterButtons.Any(x => x.Text.Contains("批量新增"));
            bool parameterDialogReady = AddParameterDialogSelfTest();
            // With fewer than three rows, Take(3) yields fewer commands and the check fails.
            List<string> setFallback = BuildAllBoardParameterCommands(boardParameterGrid.Rows.Cast<DataGridViewRow>().Take(3));
            bool setFallbackReady = setFallback.Count == 3 && setFallback.All(x => x.StartsWith("SET ", StringComparison.Ordinal));
            // First throws InvalidOperationException if the grid has no float row or no integer
            // row.
            DataGridViewRow floatParameter = boardParameterGrid.Rows.Cast<DataGridViewRow>().First(row => !BoardParameterIsInteger(row));
            DataGridViewRow integerParameter = boardParameterGrid.Rows.Cast<DataGridViewRow>().First(BoardParameterIsInteger);
            // The original values are kept so the finally block restores both cells even if a
            // check throws.
            object originalFloat = floatParameter.Cells["Value"].Value;
            object originalInteger = integerParameter.Cells["Value"].Value;
            bool parameterTypeReady = false;
            try
            {
                // An integer-looking value on a float parameter must be written with three
                // decimals, so "2" becomes "=2.000".
                floatParameter.Cells["Value"].Value = "2";
                bool floatFallback = BoardParameterAssignment(floatParameter).EndsWith("=2.000", StringComparison.Ordinal);
                integerParameter.Cells["Value"].Value = "2.5";
                bool integerRejected = false;
                // Only a FormatException counts as a rejection; any other exception propagates out
                // of the whole test.
                try { BoardParameterAssignment(integerParameter); } catch (FormatException) { integerRejected = true; }
                integerParameter.Cells["Value"].Value = "2";
                bool integerAccepted = BoardParameterAssignment(integerParameter).EndsWith("=2", StringComparison.Ordinal);
                // TYPE lines declare types explicitly, and the declared type must win even for the
                // value "2". Undeclared names must resolve "2" to int and "2.0" to float.
                Dictionary<string, string> typeHeader = ParseImportedParameterTypes(new[] { "TYPE declared_int=int", "TYPE declared_float=float" });
                bool typeResolution = ResolveImportedParameterType(typeHeader, "declared_int", "2") == "int"
                    && ResolveImportedParameterType(typeHeader, "declared_float", "2") == "float"
                    && ResolveImportedParameterType(typeHeader, "legacy_integer", "2") == "int"
                    && ResolveImportedParameterType(typeHeader, "legacy_float", "2.0") == "float";
                // Expects three entries: spaces around "=" are tolerated, and the repeated
                // Kp_att_yaw keeps first position but takes the later value 5.000.
                // PWM_CENTER_PE9_US given as 1500.000 must import as int "1500".
                List<ImportedBoardParameter> imported = ParseImportedBoardParameters(new[] { "WRGS-PARAMETERS 1", "PARSER=extended", "Kp_att_yaw = 4.000", "YKQ_MODE=1", "PWM_CENTER_PE9_US=1500.000", "Kp_att_yaw=5.000" });
                parameterTypeReady = floatFallback && integerRejected && integerAccepted && typeResolution && imported.Count == 3 && imported[0].Name == "Kp_att_yaw" && imported[0].Value == "5.000"
                    && imported.Any(x => x.Name == "YKQ_MODE" && x.ValueType == "int" && x.Value == "1")
                    && imported.Any(x => x.Name == "PWM_CENTER_PE9_US" && x.ValueType == "int" && x.Value == "1500");
            }
            finally { floatParameter.Cells["Value"].Value = originalFloat; integerParameter.Cells["Value"].Value = originalInteger; }
            // The report is written only when the variable names a non-blank path; the file is
            // overwritten in UTF-8.
            string report = Environment.GetEnvironmentVariable("GROUNDSTATION_V132_TEST_REPORT");
            if (!string.IsNullOrWhiteSpace(report))
                File.WriteAllText(report, "title=" + (Text == "水上火箭地面站 v1.36") + "\r\n" +
                    "commands=" + commandsComplete + "\r\nalerts=" + templatesValid + "\r\ncompact=" + apiCompactLayout + "\r\nstandard=" + apiStandardLayout +
                    "\r\nwide=" + apiWideLayout + "\r\nhorizon=" + horizonReady +
                    "\r\nhorizonView=" + liveHorizon.Bounds +
                    "\r\nactiveLayout=" + activeLayoutReady +
                    "\r\nnaming=" + namingButtonReady +
                    "\r\nparameterUi=" + parameterControlsReady +
                    "\r\nparameterDialog=" + parameterDialogReady +
                    "\r\nparameterAdd=" + (addParameter == null ? "missing" : addParameter.Bounds.ToString()) +
                    "\r\nparameterGrid=" + boardParameterGrid.Bounds +
                    "\r\nsetFallback=" + setFallbackReady +
                    "\r\nparameterType=" + parameterTypeReady +
                    "\r\npage=" + pages["数据波形"].Bounds + "\r\ncontent=" + content.ClientSize + "\r\nbutton=" + (organizeButton == null ? "missing" : organizeButton.Bounds.ToString()), Encoding.UTF8);
            // The report is written first, so failing flags are still recorded before this returns
            // false.
            return Text == "水上火箭地面站 v1.36" && commandsComplete && templatesValid && apiCompactLayout && apiStandardLayout && apiWideLayout && horizonReady && activeLayoutReady && namingButtonReady && parameterControlsReady && parameterDialogReady && setFallbackReady && parameterTypeReady;
        }

        /// <summary>
        /// Checks the metric grid setup, relative-time plotting and metric rows on synthetic data,
        /// then checks that the compare wave mode lines up its chart areas. It replaces
        /// analysisData and waveTelemetry and leaves waveMode at 1.
        /// </summary>
        internal bool AnalysisAndSingleCompareSelfTest()
        {
            EnsurePage("数据分析");
            EnsurePage("数据波形");
            // The grid must hide row headers, forbid column reordering, use cell selection, and
            // leave every column unsortable.
            bool numericGridReady = !metricGrid.RowHeadersVisible && !metricGrid.AllowUserToOrderColumns && metricGrid.SelectionMode == DataGridViewSelectionMode.CellSelect && metricGrid.Columns.Cast<DataGridViewColumn>().All(column => column.SortMode == DataGridViewColumnSortMode.NotSortable);
            List<Sample> samples = new List<Sample>();
            // Forty samples, 0.05 s apart from a large absolute timestamp, so they span 0 to 1.95
            // s once made relative.
            for (int i = 0; i < 40; i++)
            {
                Sample item = new Sample { T = 1700000000 + i * .05 };
                for (int ax = 0; ax < 3; ax++) { item.Angle[ax] = Math.Sin(i * .1 + ax); item.Rate[ax] = i + ax; item.Acceleration[ax] = Math.Cos(i * .1 + ax); }
                // The PWM channels ramp in opposite directions, one step per sample.
                item.Pwm[0] = 1730 + i; item.Pwm[1] = 1530 - i; item.Pwm[2] = 1568 + i; item.Pwm[3] = 1370 - i;
                samples.Add(item);
            }
            analysisData.Clear(); analysisData.AddRange(samples);
            PlotSimple(analysisChart, analysisData); FillMetrics(analysisData);
            // A first X value near 0 shows that time is plotted relative to the first sample; 39 ×
            // 0.05 = 1.95, so a maximum up to 2.1 leaves room for axis rounding.
            bool relativeTime = Math.Abs(analysisChart.Series[0].Points[0].XValue) < 1e-9 && analysisChart.ChartAreas["angle"].AxisX.Maximum <= 2.1;
            // Exactly three rows starting with 角速度 are expected. Column 9 must mention PWM in its
            // header, and the first three rows must not show "NULL" in any letter case; fewer than
            // ten columns makes the indexer throw.
            int angleRows = metricGrid.Rows.Cast<DataGridViewRow>().Count(row => Convert.ToString(row.Cells[0].Value).StartsWith("角速度", StringComparison.Ordinal)); bool pwmColumnVisible = metricGrid.Columns[9].HeaderText.Contains("PWM") && metricGrid.Rows.Cast<DataGridViewRow>().Take(3).All(row => !string.Equals(Convert.ToString(row.Cells[9].Value), "NULL", StringComparison.OrdinalIgnoreCase));
            waveTelemetry.Clear(); waveTelemetry.AddRange(samples);
            waveMode.SelectedIndex = 1; UpdateWaveMode(); ApplyWaveScale();
            // Compare areas are the visible ones whose names start with "C", ordered top to bottom
            // by Position.Y.
            List<ChartArea> compareAreas = waveChart.ChartAreas.Cast<ChartArea>().Where(area => area.Name.StartsWith("C", StringComparison.Ordinal) && area.Visible).ToList();
            List<ChartArea> orderedCompareAreas = compareAreas.OrderBy(area => area.Position.Y).ToList();
            // Every compare area must share the first area's X minimum and maximum within 1e-9.
            bool sameVisibleRange = compareAreas.Count >= 2 && compareAreas.All(area => Math.Abs(area.AxisX.Minimum - compareAreas[0].AxisX.Minimum) < 1e-9 && Math.Abs(area.AxisX.Maximum - compareAreas[0].AxisX.Maximum) < 1e-9);
            // Equal inner plot X and Width, within 0.01 percent, keep the plots aligned
            // vertically.
            bool samePlotX = orderedCompareAreas.Count >= 2 && orderedCompareAreas.All(area => Math.Abs(area.InnerPlotPosition.X - orderedCompareAreas[0].InnerPlotPosition.X) < .01f && Math.Abs(area.InnerPlotPosition.Width - orderedCompareAreas[0].InnerPlotPosition.Width) < .01f);
            // Only the bottom area may show X labels and the title "时间 (s)"; every area above it
            // needs labels off and an empty title.
            bool sharedTimeAxis = orderedCompareAreas.Count >= 2 && orderedCompareAreas.Take(orderedCompareAreas.Count - 1).All(area => !area.AxisX.LabelStyle.Enabled && string.IsNullOrEmpty(area.AxisX.Title)) && orderedCompareAreas.Last().AxisX.LabelStyle.Enabled && orderedCompareAreas.Last().AxisX.Title == "时间 (s)";
            // Each area needs a series named "__axis_" plus the area name, bound to that area and
            // holding exactly two points.
            bool visibleRowAxes = compareAreas.All(area => { Series axis = waveChart.Series.FindByName("__axis_" + area.Name); return axis != null && axis.ChartArea == area.Name && axis.Points.Count == 2; });
            return numericGridReady && relativeTime && angleRows == 3 && pwmColumnVisible && sameVisibleRange && samePlotX && sharedTimeAxis && visibleRowAxes;
        }

        /// <summary>
        /// Saves fixed-size screenshots of six pages and of two extra wave modes, then checks the
        /// file count and visible control sizes.
        /// </summary>
        internal bool ScreenshotRegressionSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            // The saved size is restored in the finally block even if drawing or saving throws.
            Size oldSize = ClientSize;
            ClientSize = new Size(1600, 1000);
            try
            {
                string[] pagesToCapture = { "飞控状态", "数据波形", "虚拟仿真", "串口通讯", "程序设置", "神经网络训练" };
                for (int i = 0; i < pagesToCapture.Length; i++)
                {
                    string title = pagesToCapture[i];
                    EnsurePage(title);
                    ShowPage(title);
                    PerformLayout();
                    pages[title].PerformLayout();
                    using (Bitmap image = new Bitmap(1600, 1000))
                    {
                        // The bitmap is a fixed 1600×1000 canvas, while the form's outer size
                        // includes borders, so anything past that area is cut off.
                        DrawToBitmap(image, new Rectangle(0, 0, 1600, 1000));
                        image.Save(Path.Combine(directory, title + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // Modes 1 and 2 give two extra captures named 数据波形-模式<mode>.png.
                foreach (int mode in new[] { 1, 2 })
                {
                    EnsurePage("数据波形"); ShowPage("数据波形"); waveMode.SelectedIndex = mode; UpdateWaveMode(); PerformLayout(); pages["数据波形"].PerformLayout();
                    using (Bitmap image = new Bitmap(1600, 1000))
                    {
                        DrawToBitmap(image, new Rectangle(0, 0, 1600, 1000));
                        image.Save(Path.Combine(directory, "数据波形-模式" + mode + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // Wave mode is reset to 0 after the captures.
                EnsurePage("数据波形"); ShowPage("数据波形"); waveMode.SelectedIndex = 0; UpdateWaveMode();
                // Any PNG already in the directory counts toward the six, and every visible
                // control must have a non-negative width and height.
                return Directory.GetFiles(directory, "*.png").Length >= 6 && AllControls(this).Where(x => x.Visible).All(x => x.Width >= 0 && x.Height >= 0);
            }
            finally { ClientSize = oldSize; }
        }
    }
}
