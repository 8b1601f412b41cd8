/*
 * Builds the neural-network training page of the main form and runs an appearance self-test for
 * the station UI. The self-test snapshots the wave appearances, imported cursors, cursor scheme
 * path, theme flag and raw appearance config file. It then exercises cursor theming, batch curve
 * styling, save/load round trips and the curve editor, restores those snapshots in a finally
 * block, and writes a pass/fail report. NnField and NnDisplayName map network column names to
 * sample values and readable labels. The page builder wires the session list, the model name box
 * and three owner-drawn tabs to a layout routine that reruns on every resize, and NnStartNewModel
 * creates a uniquely named session folder holding a session.json.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Runs every appearance check against live form state and returns true only if all pass;
        /// each check also appends a "name=bool" line to the report, which is written to
        /// appearance-validation.txt in the given directory. An exception skips the report file but
        /// still passes through the restoring finally block.
        /// </summary>
        private bool AppearanceSelfTest(string directory) {
            EnsurePage("数据波形");
            // Copies of the preferences, imported cursors, scheme path, theme and config file
            // bytes are taken up front so the finally block can put everything back, because the
            // checks below overwrite the real settings and the config file on disk.
            var oldWaveAppearances = new Dictionary<string, WaveAppearance>(waveAppearances);
            var oldImportedCursors = new Dictionary<string, System.Windows.Forms.Cursor>(ImportedStationCursors.Active);
            string oldCursorSchemePath = cursorSchemePath;
            bool oldLightActive = lightThemeActive;
            // A null value means no config file existed, which tells the finally block to delete
            // any file the test saved rather than rewrite it.
            byte[] oldAppearanceBytes = File.Exists(AppearanceConfigPath)
                ? File.ReadAllBytes(AppearanceConfigPath) : null;
            List<string> report = new List<string>();
            bool ok = true;
            try {
                // Imported cursors are cleared first so the checks below exercise the built-in
                // theme cursors rather than a user scheme.
                ImportedStationCursors.Active.Clear();
            ThemeCursors.SaveArtworkPreview(Path.Combine(directory, "cursor-defaults.png"));
                using (var button = new Button { Cursor = Cursors.Hand })
                using (var box = new TextBox { Cursor = Cursors.IBeam }) {
                    // For both a Hand button and an IBeam text box, applying the dark and then the
                    // light theme must change the cursor. Assigning the stock cursor again
                    // afterwards must leave the themed cursor equal to it.
                    ThemeCursors.Apply(button, true);
                    var darkCursor = button.Cursor;
                    ThemeCursors.Apply(button, false);
                    ok &= button.Cursor != darkCursor;
                    var explicitCursor = button.Cursor;
                    button.Cursor = Cursors.Hand;
                    ok &= button.Cursor == explicitCursor;
                    ThemeCursors.Apply(box, true);
                    darkCursor = box.Cursor;
                    ThemeCursors.Apply(box, false);
                    ok &= box.Cursor != darkCursor;
                    explicitCursor = box.Cursor;
                    box.Cursor = Cursors.IBeam;
                    ok &= box.Cursor == explicitCursor;
                }
                report.Add("defaultHandAndTextSwitchTheme=" + ok);
                using (var bitmap = new Bitmap(96, 48))
                using (var graphics = Graphics.FromImage(bitmap)) {
                    graphics.Clear(Color.FromArgb(7, 30, 44));
                    // The left half (x 0–47) is drawn with the false flag and the right half (from
                    // x 48) with true. The sampled left pixel must be more than 0.25 brighter than
                    // the matching right pixel for the check to pass.
                    ThemeCursors.DrawNativeCursor(graphics, false, 0);
                    ThemeCursors.DrawNativeCursor(graphics, true, 48);
                    var darkStrokePixel = bitmap.GetPixel(6, 10);
                    var lightFillPixel = bitmap.GetPixel(54, 10);
                    bool nativeDistinct = darkStrokePixel.GetBrightness() > lightFillPixel.GetBrightness() + 0.25f;
                    report.Add("nativeDarkCursorHasLightFill=" + nativeDistinct);
                    ok &= nativeDistinct;
                    bitmap.Save(Path.Combine(directory, "cursor-native.png"));
                }
                // Up to three distinct string tags are taken from the chart series to act as curve
                // keys for the batch checks.
                var representative = waveChart.Series
                    .Where(s => s.Tag is string)
                    .Select(s => (string)s.Tag)
                    .Distinct()
                    .Take(3)
                    .ToArray();
                // Staging works on a copy of the preferences, so these checks never touch
                // waveAppearances itself.
                var batch = new Dictionary<string, WaveAppearance>(waveAppearances);
                StageWaveAppearanceBatch(batch, representative.Take(2), Color.Coral,
                    ChartDashStyle.Dash, false);
                // Requires at least three keys. The first two must pick up Coral with Dash, and
                // the third must be absent from the batch, which means it must not already be in
                // the copied preferences either.
                bool batchOk = representative.Length >= 3 &&
                    representative.Take(2).All(batchKey =>
                        batch[batchKey].Color == Color.Coral &&
                        batch[batchKey].Dash == ChartDashStyle.Dash) &&
                    !batch.ContainsKey(representative[2]);
                // Passing null for the colour while giving Dot: the check expects the staged Coral
                // to stay and only the dash to change.
                StageWaveAppearanceBatch(batch, representative.Take(2), null,
                    ChartDashStyle.Dot, false);
                batchOk &= representative.Take(2).All(batchKey =>
                    batch[batchKey].Color == Color.Coral &&
                    batch[batchKey].Dash == ChartDashStyle.Dot);
                // With the reset flag and only the first key, that key's entry must be removed
                // while the second key's entry survives.
                StageWaveAppearanceBatch(batch, representative.Take(1), null, null, true);
                batchOk &= !batch.ContainsKey(representative[0]) &&
                           batch.ContainsKey(representative[1]);
                report.Add("batchCurveSelectedOnlyPartialApplyAndReset=" + batchOk);
                ok &= batchOk;
                // The flag is cleared in the finally block, so an exception in either theme pass
                // cannot leave it set for later code.
                waveAppearancePreviewForTest = true;
                try {
                    foreach (var light in new[] { false, true }) {
                        ApplyTheme(light);
                        EditWaveAppearance(null, EventArgs.Empty);
                    }
                } finally {
                    waveAppearancePreviewForTest = false;
                }
                // The first series must exist and carry a string Tag, otherwise the cast throws
                // and the test aborts into the restoring finally block.
                var testSeries = waveChart.Series[0];
                string testKey = (string)testSeries.Tag;
                var custom = new WaveAppearance(Color.FromArgb(174, 61, 153), ChartDashStyle.DashDot);
                waveAppearances[testKey] = custom;
                // An empty scheme path is set before saving so this round trip stores only the
                // curve preference. The dictionary is then cleared so the following load must
                // rebuild the entry from disk.
                cursorSchemePath = "";
                SaveAppearanceSettings();
                waveAppearances.Clear();
                LoadAppearanceSettings();
                bool curveOk = waveAppearances[testKey].Color.ToArgb() ==
                    Color.FromArgb(174, 61, 153).ToArgb() &&
                    waveAppearances[testKey].Dash == ChartDashStyle.DashDot;
                // For both themes, after switching and redrawing at a density of 10000, the series
                // must keep the custom ARGB colour, the DashDot style and the Line chart type.
                foreach (var light in new[] { true, false }) {
                    ApplyThemeToControl(waveChart, light);
                    UpdateWaveRenderingDensity(10000);
                    curveOk &= testSeries.Color.ToArgb() ==
                        Color.FromArgb(174, 61, 153).ToArgb() &&
                        testSeries.BorderDashStyle == ChartDashStyle.DashDot &&
                        testSeries.ChartType == SeriesChartType.Line;
                }
                // A freshly built series given the (0,0) curve key must end up looking exactly
                // like the first chart series.
                using (var staleSeries = Line("test", "A0", Color.Blue)) {
                    ApplyWaveAppearance(staleSeries, WaveCurveKey(0, 0));
                    curveOk &= staleSeries.Color == testSeries.Color &&
                        staleSeries.BorderDashStyle == testSeries.BorderDashStyle;
                }
                // A file-specific key is the base key, a tab, then the file path. Applying that
                // key gives Brown/Dot, while the same base key with another path must fall back to
                // the first series' look.
                string fileCurveKey = WaveCurveKey(0, 0) + "\t" + @"C:\test\flight.tee";
                waveAppearances[fileCurveKey] = new WaveAppearance(Color.Brown, ChartDashStyle.Dot);
                using (var curve = Line("file", "A0", Color.Blue)) {
                    ApplyWaveAppearance(curve, fileCurveKey);
                    curveOk &= curve.Color == Color.Brown && curve.BorderDashStyle == ChartDashStyle.Dot;
                    ApplyWaveAppearance(curve, WaveCurveKey(0, 0) + "\t" + @"C:\test\other.tee");
                    curveOk &= curve.Color == testSeries.Color &&
                        curve.BorderDashStyle == testSeries.BorderDashStyle;
                }
                ok &= curveOk;
                report.Add("curvePersistenceThemeDenseRendererAndComparison=" + curveOk);
                string cursorDir = Path.Combine(directory, "cursor-import");
                Directory.CreateDirectory(cursorDir);
                string lightCursorPath = Path.Combine(cursorDir, "light.cur");
                string darkCursorPath = Path.Combine(cursorDir, "dark.cur");
                string schemePath = Path.Combine(cursorDir, "test.wrcursor");
                ThemeCursors.WriteTestCursor(lightCursorPath, true);
                ThemeCursors.WriteTestCursor(darkCursorPath, false);
                // The scheme file names its cursors relative to its own folder and is written as
                // UTF-8 without a byte-order mark; this tests that Load resolves such relative
                // names.
                File.WriteAllLines(schemePath,
                    new[] { "LightArrow=light.cur", "DarkArrow=dark.cur" },
                    new UTF8Encoding(false));
                ImportedStationCursors.Load(schemePath);
                cursorSchemePath = schemePath;
                // The scheme path is saved, the active cursors are cleared, and the settings are
                // reloaded. Reloading must bring back both cursors and give distinct light and
                // dark arrows.
                SaveAppearanceSettings();
                ImportedStationCursors.Active.Clear();
                LoadAppearanceSettings();
                bool cursorOk = ImportedStationCursors.Active.Count == 2 &&
                    ThemeCursors.Arrow(true) != ThemeCursors.Arrow(false);
                using (var control = new Panel { Cursor = Cursors.Arrow }) {
                    ThemeCursors.Apply(control, true);
                    var lightCursor = control.Cursor;
                    ThemeCursors.Apply(control, false);
                    cursorOk &= control.Cursor != lightCursor;
                }
                string badPath = Path.Combine(cursorDir, "bad.wrcursor");
                // A scheme pointing at a missing file must make Load throw, and the dark arrow
                // must stay the same cursor object as before, showing that a failed import rolls
                // back.
                File.WriteAllText(badPath, "LightArrow=missing.cur\nDarkArrow=dark.cur");
                var beforeBadCursor = ThemeCursors.Arrow(false);
                bool rejected = false;
                try {
                    ImportedStationCursors.Load(badPath);
                } catch {
                    rejected = true;
                }
                cursorOk &= rejected && ThemeCursors.Arrow(false) == beforeBadCursor;
                report.Add("cursorSchemeRelativePathsPersistenceThemeAndInvalidRollback=" + cursorOk);
                ok &= cursorOk;
                // Passes only when the parameter-scheme folder exists and sits exactly at the data
                // root's 参数方案 subfolder.
                bool parameterOk = Directory.Exists(ParameterSchemeDirectory) &&
                    ParameterSchemeDirectory == Path.Combine(dataDir, "参数方案");
                ok &= parameterOk;
                report.Add("parameterSchemeDirectoryFollowsDataRoot=" + parameterOk);
                bool editorLayout = false, editorCancelled = false;
                // Ticks arrive every 80 ms through the message loop, so the handler can reach the
                // editor window opened by EditWaveAppearance below. It polls until a window with
                // that exact title appears, then stops itself so it acts only once.
                using (var close = new Timer { Interval = 80 }) {
                    close.Tick += (s, e) => {
                        var form = Application.OpenForms.Cast<Form>().FirstOrDefault(
                            f => f.Text == "曲线颜色与样式");
                        if (form == null) return;
                        close.Stop();
                        var buttons = AllControls(form).OfType<Button>().ToArray();
                        // The layout passes only with exactly one combo box, exactly one grid, and
                        // every button at least 100×30 pixels.
                        editorLayout = AllControls(form).OfType<ComboBox>().Count() == 1 &&
                            AllControls(form).OfType<DataGridView>().Count() == 1 &&
                            buttons.All(b => b.Width >= 100 && b.Height >= 30);
                        using (var shot = new Bitmap(form.Width, form.Height))
                        { form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                        shot.Save(Path.Combine(directory, "curve-appearance-editor.png")); }
                        var combos = AllControls(form).OfType<ComboBox>().ToArray();
                        // The last combo box is changed before Cancel is clicked, so the DashDot
                        // check afterwards proves that cancelling discarded the edit.
                        combos[combos.Length - 1].SelectedIndex = 4;
                        buttons.Single(b => b.Text == "取消").PerformClick();
                        editorCancelled = true;
                    };
                    close.Start();
                    EditWaveAppearance(null, EventArgs.Empty);
                }
                ok &= editorLayout && editorCancelled &&
                    waveAppearances[testKey].Dash == ChartDashStyle.DashDot;
                report.Add("curveEditorLayoutAndCancelLeavesPreferences=" +
                    (editorLayout && editorCancelled && waveAppearances[testKey].Dash ==
                        ChartDashStyle.DashDot));
            } finally {
                // The restore steps run even when a check throws. They refill the dictionaries in
                // place rather than replacing them and rewrite or delete the config file to match
                // the snapshot.
                waveAppearances.Clear();
                foreach (var a in oldWaveAppearances) waveAppearances[a.Key] = a.Value;
                ImportedStationCursors.Active.Clear();
                foreach (var c in oldImportedCursors)
                    ImportedStationCursors.Active[c.Key] = c.Value;
                cursorSchemePath = oldCursorSchemePath;
                if (oldAppearanceBytes == null) {
                    if (File.Exists(AppearanceConfigPath)) File.Delete(AppearanceConfigPath);
                } else File.WriteAllBytes(AppearanceConfigPath, oldAppearanceBytes);
                // The saved theme is reapplied last, after the preferences and cursors are
                // restored, so controls are repainted with the original settings.
                ApplyTheme(oldLightActive);
            }
            File.WriteAllLines(Path.Combine(directory, "appearance-validation.txt"), report, new UTF8Encoding(false));
            return ok;
        }
        /// <summary>
        /// Returns the numeric field named by a column, with 0 for null or unknown names, so an
        /// unknown column cannot be told apart from a real zero reading.
        /// </summary>
        private static double NnField(Sample s, string col) {
            int u;
            // The "user" prefix is matched without regard to case, and only user1–user12 are
            // accepted. For example, "user3" reads UserData[2], while "user0" or "user13" falls
            // through to the switch and returns 0.
            if (col != null && col.StartsWith("user", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(col.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out u) &&
                u >= 1 && u <= 12) return s.UserData[u - 1];
            // Names in the switch match with case sensitivity. "altitude" is an alias for
            // position_z_m, and sbus_active turns the flag into 1 or 0.
            switch (col) {
                case "time": return s.T;
                case "roll": return s.Angle[0]; case "pitch": return s.Angle[1]; case "yaw": return s.Angle[2];
                case "target_roll": return s.Setpoint[0]; case "target_pitch": return s.Setpoint[1]; case "target_yaw": return s.Setpoint[2];
                case "rate_roll": return s.Rate[0]; case "rate_pitch": return s.Rate[1]; case "rate_yaw": return s.Rate[2];
                case "accel_x": return s.Acceleration[0]; case "accel_y": return s.Acceleration[1]; case "accel_z": return s.Acceleration[2];
                case "torque_roll": return s.Torque[0]; case "torque_pitch": return s.Torque[1]; case "torque_yaw": return s.Torque[2];
                case "position_x_m": return s.Position[0]; case "position_y_m": return s.Position[1]; case "position_z_m": return s.Position[2];
                case "altitude": return s.Position[2];
                case "vx": return s.Velocity[0]; case "vy": return s.Velocity[1]; case "vz": return s.Velocity[2];
                case "latitude": return s.Latitude; case "longitude": return s.Longitude;
                case "pwm_pe9_us": return s.Pwm[0]; case "pwm_pe11_us": return s.Pwm[1]; case "pwm_pd12_us": return s.Pwm[2]; case "pwm_pd13_us": return s.Pwm[3];
                case "mag_x": return s.Mag[0]; case "mag_y": return s.Mag[1]; case "mag_z": return s.Mag[2];
                case "sbus_active": return s.HasSbus ? 1d : 0d;
                case "sbus1": return s.Sbus[0]; case "sbus2": return s.Sbus[1]; case "sbus3": return s.Sbus[2]; case "sbus4": return s.Sbus[3]; case "sbus5": return s.Sbus[4];
                case "sbus6": return s.Sbus[5]; case "sbus7": return s.Sbus[6]; case "sbus8": return s.Sbus[7]; case "sbus9": return s.Sbus[8]; case "sbus10": return s.Sbus[9];
                case "frame_id": return s.FrameId; case "updated_mask": return s.UpdatedMask; default: return 0; }
        }

        /// <summary>传感器列/神经网络通道的人类可读名称。</summary>
        private string NnDisplayName(string column) {
            if (string.IsNullOrEmpty(column)) return "";
            int u;
            if (column.StartsWith("user", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(column.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out u) &&
                u >= 1 && u <= userDataNames.Length) {
                string n = userDataNames[u - 1].Text.Trim();
                return string.IsNullOrEmpty(n) ? column : n + "（" + column + "）";
            }
            // Other columns look up their label at the same index in NnColumnLabels. The raw
            // column is returned when the name is unknown or the label array is shorter.
            int idx = Array.IndexOf(NnColumnNames, column);
            return idx >= 0 && idx < NnColumnLabels.Length ? NnColumnLabels[idx] : column;
        }

        // ---------- 模型库目录 ----------
        private string NnModelDir { get { return Path.Combine(dataDir, "神经网络模型"); } }
        /// <summary>
        /// Yields an empty string when no session is current, and the derived paths below also
        /// return empty instead of combining with it, so callers must check for empty before using
        /// them.
        /// </summary>
        private string nnSessionDir { get { return nnCurrentSession == null ? "" : nnCurrentSession.Dir; } }
        private string NnSessionDataDir { get { return string.IsNullOrEmpty(nnSessionDir) ? "" : Path.Combine(nnSessionDir, "数据集"); } }
        private string NnSharedDatasetDir { get { return Path.Combine(dataDir, "神经网络数据集库"); } }
        private string NnSessionJson { get { return string.IsNullOrEmpty(nnSessionDir) ? "" : Path.Combine(nnSessionDir, "session.json"); } }

        /// <summary>
        /// Builds the training page: a session list and delete button on the left, with the model
        /// name box, pack button, status label and tab control on the right.
        /// </summary>
        private System.Windows.Forms.Panel NnTrainingPage() {
            var p = Page("神经网络训练");
            var title = L("神经网络训练", 15f, cyan);
            var note = L("当前训练模块统一管理数据收集、后台训练与模型推理。", 12f, Color.White);
            title.AutoSize = note.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleLeft;
            note.TextAlign = ContentAlignment.MiddleLeft;
            nnModelNameBox = new TextBox { Text = "", Font = new Font("Microsoft YaHei UI", 12f), Width = 180 };
            nnNewModelButton = B("＋ 新开模型", NnStartNewModel);
            nnPackButton = B("结束并打包当前模型", NnPackModel);
            nnSessionLabel = L("当前模型：未开始", 12f, Color.FromArgb(145, 185, 210));
            nnSessionLabel.AutoSize = false;
            nnSessionList = new StationListBox {
                Font = new Font("Microsoft YaHei UI", 11.5f)
            };
            // Reselecting the session that is already current does nothing, so only a real change
            // of selection loads a session.
            nnSessionList.SelectedIndexChanged += (s, e) => {
                var selected = nnSessionList.SelectedItem as NnSessionInfo;
                if (selected != null && selected != nnCurrentSession) NnSelectSession(selected);
            };
            nnDeleteSessionButton = B("删除选中模型", NnDeleteSession);
            var modelNameCaption = Caption("模型名称");
            modelNameCaption.AutoSize = false;
            modelNameCaption.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            modelNameCaption.TextAlign = ContentAlignment.MiddleLeft;

            var tabs = new ThemedTabControl {
                Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                ItemSize = new System.Drawing.Size(230, 48),
                SizeMode = TabSizeMode.Fixed,
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            var collect = new TabPage("数据收集") { BackColor = bg };
            var train = new TabPage("模型训练") { BackColor = bg };
            var infer = new TabPage("模型推理") { BackColor = bg };
            tabs.DrawItem += (sender, e) => {
                Color[] colors = {
                    Color.FromArgb(26, 128, 180),
                    Color.FromArgb(31, 158, 111),
                    Color.FromArgb(221, 128, 34)
                };
                // The tab index is clamped into the three-colour range, so an index of -1 or above
                // 2 still gets a colour. A selected tab is drawn 18% lighter.
                Color tabColor = colors[Math.Max(0, Math.Min(colors.Length - 1, e.Index))];
                if (smoothUi) { DrawUnifiedTab(tabs, e, tabColor); return; }
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (var back = new SolidBrush(selected
                    ? ControlPaint.Light(tabColor, 0.18f) : tabColor))
                    e.Graphics.FillRectangle(back, e.Bounds);
                using (var format = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(tabs.TabPages[e.Index].Text, tabs.Font, Brushes.White, e.Bounds, format);
            };
            BuildNnCollectTab(collect);
            BuildNnTrainTab(train);
            BuildNnInferTab(infer);
            tabs.TabPages.Add(collect); tabs.TabPages.Add(train); tabs.TabPages.Add(infer);
            p.Controls.Add(tabs);
            p.Controls.Add(note);
            p.Controls.Add(title);
            p.Controls.Add(nnSessionLabel);
            p.Controls.Add(nnPackButton);
            p.Controls.Add(nnNewModelButton);
            p.Controls.Add(nnModelNameBox);
            p.Controls.Add(modelNameCaption);
            p.Controls.Add(nnDeleteSessionButton);
            p.Controls.Add(nnSessionList);
            // Sizes are clamped to at least 640×480. For example, a 1000×700 page gives a list
            // width of 232, controls starting at x 262, and a right panel width of 723.
            MethodInvoker layout = () => {
                int width = Math.Max(640, p.ClientSize.Width);
                int height = Math.Max(480, p.ClientSize.Height);
                title.SetBounds(15, 6, 420, 36);
                note.SetBounds(15, 42, Math.Max(420, width - 30), 30);
                int listWidth = width < 1250 ? 232 : 270;
                nnNewModelButton.SetBounds(15, 78, listWidth, 46);
                nnSessionList.SetBounds(15, 128, listWidth, Math.Max(120, height - 246));
                nnDeleteSessionButton.SetBounds(15, Math.Max(120, height - 116), listWidth, 46);
                int controlLeft = 15 + listWidth + 15;
                int modelPanelRight = Math.Max(320, width - controlLeft - 15);
                modelNameCaption.SetBounds(controlLeft, 78, 126, 42);
                nnModelNameBox.SetBounds(controlLeft + 132, 82, Math.Max(170, Math.Min(320, modelPanelRight - 142)), 38);
                nnPackButton.SetBounds(controlLeft, 130, 270, 48);
                // Below 570 pixels of panel width, the status label moves under the pack button
                // and the tabs start at 242 instead of 190. For the 723-wide example the label
                // stays beside the button at x 548, and the tabs are 496 high.
                bool stackStatus = modelPanelRight < 570;
                nnSessionLabel.SetBounds(stackStatus ? controlLeft : controlLeft + 286,
                    stackStatus ? 184 : 132, stackStatus ? modelPanelRight : modelPanelRight - 286, 44);
                int contentTop = stackStatus ? 242 : 190;
                tabs.SetBounds(controlLeft, contentTop, modelPanelRight, Math.Max(260, height - contentTop - 14));
                // Tab width is recomputed after the tabs are resized so that three tabs fill the
                // new client width, with 150 pixels as the minimum.
                tabs.ItemSize = new System.Drawing.Size(Math.Max(150, (tabs.ClientSize.Width - 6) / 3), 48);
            };
            p.Resize += (s, e) => layout();
            layout();
            // Every label that has no tag gets a default one, and its font is raised to at least
            // 11.5 pt.
            foreach (var lb in AllControls(p).OfType<Label>()) {
                if (lb.Tag == null) lb.Tag = "readable-explanation";
                if (lb.Font.Size < 11.5f) lb.Font = new Font(lb.Font.FontFamily, 11.5f, lb.Font.Style);
            }
            NnUpdateSessionLabel();
            return p;
        }

        /// <summary>
        /// Creates a session folder under the model directory, writes its metadata, registers the
        /// session and makes it current. Any failure shows the exception message instead of
        /// throwing.
        /// </summary>
        private void NnStartNewModel(object sender, EventArgs e) {
            string name = nnModelNameBox.Text.Trim();
            // An empty name becomes a timestamped default. The listed separator, quote and
            // line-break characters are removed before the name is used as a folder name.
            if (name.Length == 0) name = "模型_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            name = name.Replace(":", "").Replace("/", "").Replace("\\", "").Replace(",", "")
                       .Replace("\"", "").Replace("\r", "").Replace("\n", "");
            try {
                string dir = Path.Combine(NnModelDir, name);
                int n = 2;
                // Duplicate names get numbered suffixes: if "rocket" exists, "rocket_2" is tried
                // next, then "rocket_3", and so on.
                while (Directory.Exists(dir)) {
                    dir = Path.Combine(NnModelDir, name + "_" + n);
                    n += 1;
                }
                // Creating the 数据集 subfolder also creates the session folder itself. The session's
                // name comes from the final folder, so it includes any suffix.
                Directory.CreateDirectory(Path.Combine(dir, "数据集"));
                var session = new NnSessionInfo { Dir = dir, Name = Path.GetFileName(dir), State = "未训练" };
                var meta = new Dictionary<string, object> {
                    {"format", "nn_session_v1"}, {"name", session.Name}, {"status", "collecting"},
                    {"created", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")}
                };
                // The metadata starts in status "collecting" and is written as UTF-8 without a
                // byte-order mark.
                File.WriteAllText(Path.Combine(dir, "session.json"),
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(meta),
                    new UTF8Encoding(false));
                // The new session is set as current before the list is refreshed, so if the
                // refresh selects this entry, the selection handler skips it.
                nnSessions.Add(session); nnCurrentSession = session;
                NnRefreshSessions(); NnSelectSession(session);
                ShowSuccessNotice("已新开模型：" + session.Name +
                    "。可继续新开其他模型并行收集与后台训练；推理共用模型列表。");
            } catch (Exception ex) {
                StationMessageBox.Show("创建模型失败：" + ex.Message, Text);
            }
        }
    }
}
