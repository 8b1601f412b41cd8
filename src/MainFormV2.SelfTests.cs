/*
 * Runs a long regression pass over the main station form, driving real controls, files and the
 * wave pipeline, and writes one named true/false line per check to validation.txt in an output
 * folder beside the executable. The checks run one after another on the same form: parameter grid
 * editing and row colors, storage location switching, import preview layout, the wave envelope
 * index and point budget, the frame parser, custom text encoding, user channel names, the neural
 * page layout and the PWM axis. Steps that change shared state, such as row colors, storage paths,
 * theme and user names, restore it before the next step. Screenshots are saved next to the report.
 * The result is true only when every flag in the final expression is true.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Preconditions: the board parameter grid must have a non-integer row that is not the last
        /// row, and at least three rows in total. At least twelve user name boxes must exist. If
        /// any of these is missing, First or an index access throws instead of returning false.
        /// </summary>
        internal bool V136RegressionSelfTest()
        {
            // All screenshots, temporary storage folders, the .tee files and the report go under
            // this folder. CreateDirectory does nothing if the folder already exists, so repeated
            // runs overwrite their earlier files.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", "v1.36-validation");
            Directory.CreateDirectory(root);
            var checks = new System.Collections.Generic.List<string>();
            bool scheme = AppearanceSelfTest(root);
            checks.Add("curveCursorAndSchemeAppearance=" + scheme);
            bool scroll = StationScrollReplacement.SelfTest(root);
            // The scrollbar and context menu self-tests share one flag, so a failure in either one
            // marks the same report line false.
            scroll &= StationContextMenus.SelfTest(root);
            checks.Add("customScrollbarReplacementDeepLightAndPosition=" + scroll);

            // The page is shown and the message queue pumped before any cell rectangles are
            // measured, because display rectangles depend on a completed layout.
            ShowPage("串口通讯");
            Application.DoEvents();
            // Picks the first row that BoardParameterIsInteger rejects, so the decimal text 3.125
            // is a legal value for that row.
            DataGridViewRow target = boardParameterGrid.Rows.Cast<DataGridViewRow>().First(r => !BoardParameterIsInteger(r));
            boardParameterGrid.CurrentCell = target.Cells["Value"];
            boardParameterGrid.BeginEdit(true);
            var editor = (TextBox)boardParameterGrid.EditingControl;
            editor.Text = "3.125";
            DataGridViewRow nextTarget = boardParameterGrid.Rows[target.Index + 1];
            Rectangle nextRect = boardParameterGrid.GetCellDisplayRectangle(boardParameterGrid.Columns["Value"].Index, nextTarget.Index, false);
            // Packs the click point as a Win32 mouse lParam, with y in the high word and x in the
            // low word. Addition binds tighter than the shift. For a cell at Left 100, Width 80,
            // Top 40, Height 20, this gives (50 << 16) | 140.
            IntPtr nextLocation = (IntPtr)((nextRect.Top + nextRect.Height / 2 << 16) | (nextRect.Left + nextRect.Width / 2));
            // Sends a left button down (0x0201, with wParam 1 meaning the left button is held) and
            // then a button up (0x0202). This is a real click on the next row's Value cell while
            // the editor still holds uncommitted text.
            SendMessage(boardParameterGrid.Handle, 0x0201, (IntPtr)1, nextLocation);
            SendMessage(boardParameterGrid.Handle, 0x0202, IntPtr.Zero, nextLocation);
            Application.DoEvents();
            // Passes only if the click both moved the current cell to the next row and committed
            // the edited text into the original row.
            bool mouseColumnNav = ReferenceEquals(boardParameterGrid.CurrentCell, nextTarget.Cells["Value"]) && Convert.ToString(target.Cells["Value"].Value) == "3.125";
            boardParameterGrid.EndEdit();
            Application.DoEvents();
            checks.Add("mouseEditNavigation=" + mouseColumnNav);
            bool invalidEditRecovers = true;
            // Three invalid texts (empty, a lone dot, and 33 nines) are each tried with both mouse
            // buttons, six rounds in all. Every round starts a fresh edit on the same target cell.
            foreach (string invalidText in new[] { "", ".", new string('9', 33) })
            foreach (MouseButtons button in new[] { MouseButtons.Right, MouseButtons.Left })
            {
                boardParameterGrid.CurrentCell = target.Cells["Value"];
                boardParameterGrid.BeginEdit(true);
                var invalidEditor = boardParameterGrid.EditingControl as TextBox;
                invalidEditor.Text = invalidText;
                Rectangle rowHeaderRect = boardParameterGrid.GetCellDisplayRectangle(
                    boardParameterGrid.Columns["Parameter"].Index, nextTarget.Index, false);
                // Clicks the Parameter cell of the next row while the editor holds invalid text.
                // The expectation is that the grid refuses to leave the cell and keeps the text.
                boardParameterGrid.TestPointerClick(button, new Point(
                    rowHeaderRect.Left + rowHeaderRect.Width / 2,
                    rowHeaderRect.Top + rowHeaderRect.Height / 2));
                // After the refused click, the cell must still be in edit mode with the same
                // invalid text. The grid must not keep mouse capture, and the last committed
                // value, 3.125, must be unchanged.
                invalidEditRecovers &= ReferenceEquals(boardParameterGrid.CurrentCell, target.Cells["Value"])
                    && boardParameterGrid.IsCurrentCellInEditMode
                    && ((TextBox)boardParameterGrid.EditingControl).Text == invalidText
                    && !boardParameterGrid.Capture
                    && Convert.ToString(target.Cells["Value"].Value) == "3.125";
                ((TextBox)boardParameterGrid.EditingControl).Text = "3.125";
                // Once the text is valid again, the same click must now move the current cell to
                // the clicked Parameter cell.
                boardParameterGrid.TestPointerClick(button, new Point(
                    rowHeaderRect.Left + rowHeaderRect.Width / 2,
                    rowHeaderRect.Top + rowHeaderRect.Height / 2));
                invalidEditRecovers &= ReferenceEquals(boardParameterGrid.CurrentCell, nextTarget.Cells["Parameter"]);
                Application.DoEvents();
            }
            // The mouse navigation flag also takes the recovery result. The report line written
            // above still shows only the first click's outcome.
            mouseColumnNav &= invalidEditRecovers;
            checks.Add("invalidEditPointerNavigationPreservesEditorAndRecovery=" + invalidEditRecovers);

            string parameterName = Convert.ToString(target.Cells["Parameter"].Value);
            // Sets a temporary row color keyed by parameter name. StyleBoardParameterGrid(false)
            // must display it through ParameterDisplayColor, and the row's Value cell must show
            // the same back color as the row.
            parameterRowColors[parameterName] = Color.FromArgb(215, 60, 85);
            StyleBoardParameterGrid(false);
            bool rowColorWorks = target.DefaultCellStyle.BackColor == ParameterDisplayColor(parameterRowColors[parameterName], false)
                && target.Cells["Value"].Style.BackColor == target.DefaultCellStyle.BackColor;
            // Round-trips the definitions through serialize and parse. Field 5 must hold the
            // color's ARGB as an invariant-culture integer. For 255,215,60,85 that is 0xFFD73C55,
            // written as -2671531.
            var defsWithColor = ParseBoardParameterDefinitions(SerializeBoardParameterDefinitions());
            rowColorWorks &= defsWithColor.Any(d => d[0] == parameterName && d.Length >= 6
                && d[5] == parameterRowColors[parameterName].ToArgb().ToString(CultureInfo.InvariantCulture));
            // With true, the row must show the stored color unchanged. With false, the same color
            // goes through ParameterDisplayColor.
            StyleBoardParameterGrid(true);
            rowColorWorks &= target.DefaultCellStyle.BackColor == parameterRowColors[parameterName];
            // Removing the entry must reset the row's styling, so the test color must no longer
            // appear after a restyle.
            parameterRowColors.Remove(parameterName);
            StyleBoardParameterGrid(false);
            rowColorWorks &= target.DefaultCellStyle.BackColor != Color.FromArgb(215, 60, 85);
            checks.Add("rowColorPersistenceAndReset=" + rowColorWorks);

            // Takes the names of the first three grid rows. The third row gets a color up front,
            // so the dialog can be shown to leave rows it does not include untouched.
            string[] batchNames = boardParameterGrid.Rows.Cast<DataGridViewRow>().Take(3).Select(r => Convert.ToString(r.Cells["Parameter"].Value)).ToArray();
            parameterRowColors[batchNames[2]] = Color.FromArgb(120, 80, 160);
            bool batchWorks = true;
            using (var dialog = CreateBatchParameterColorDialog())
            {
                dialog.Show(this); Application.DoEvents();
                var grid = AllControls(dialog).OfType<DataGridView>().Single();
                // Select All must tick every Include cell. Select None then clears them, and Apply
                // must be disabled while nothing is selected.
                AllControls(dialog).OfType<Button>().Single(b => b.Name == "BatchColorSelectAll").PerformClick();
                batchWorks &= grid.Rows.Cast<DataGridViewRow>().All(r => Convert.ToBoolean(r.Cells["Include"].Value));
                AllControls(dialog).OfType<Button>().Single(b => b.Name == "BatchColorSelectNone").PerformClick();
                Button applyBtn = AllControls(dialog).OfType<Button>().Single(b => b.Name == "ApplyBatchParameterColor");
                batchWorks &= !applyBtn.Enabled;   // selecting no rows must not change existing colors
                // Only the first two dialog rows are included before Apply. The screenshot records
                // the dialog in that state.
                grid.Rows[0].Cells["Include"].Value = true;
                grid.Rows[1].Cells["Include"].Value = true;
                using (var bitmap = new Bitmap(dialog.Width, dialog.Height))
                {
                    dialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(root, "batch-parameter-colors.png"));
                }
                applyBtn.PerformClick();
                dialog.Close();
            }
            // After Apply, the first two names must share one color, and the pre-colored third row
            // must keep its own color.
            batchWorks &= parameterRowColors.ContainsKey(batchNames[0]) && parameterRowColors.ContainsKey(batchNames[1])
                && parameterRowColors[batchNames[0]] == parameterRowColors[batchNames[1]]
                && parameterRowColors[batchNames[2]] == Color.FromArgb(120, 80, 160);
            using (var dialog = CreateBatchParameterColorDialog())
            {
                dialog.Show(this); Application.DoEvents();
                var grid = AllControls(dialog).OfType<DataGridView>().Single();
                // A second dialog includes only dialog rows 0 and 1 and presses Reset. Those two
                // entries must be removed, and the third row's color must survive.
                foreach (DataGridViewRow row in grid.Rows) row.Cells["Include"].Value = row.Index < 2;
                AllControls(dialog).OfType<Button>().Single(b => b.Name == "ResetBatchParameterColor").PerformClick();
                dialog.Close();
            }
            batchWorks &= !parameterRowColors.ContainsKey(batchNames[0]) && !parameterRowColors.ContainsKey(batchNames[1])
                && parameterRowColors[batchNames[2]] == Color.FromArgb(120, 80, 160);
            // Removes the last test color and restyles, so the grid ends this block with none of
            // the batch colors.
            parameterRowColors.Remove(batchNames[2]);
            StyleBoardParameterGrid(false);
            rowColorWorks &= batchWorks;
            checks.Add("batchColorSelectionApplyReset=" + batchWorks);

            // The current root path and the raw config text (null when there is no config file)
            // are captured first, so the finally block can restore both whatever happens inside
            // the try.
            string storagePath = storageRootPath;
            string savedStorageConfig = File.Exists(StorageConfigPath) ? File.ReadAllText(StorageConfigPath) : null;
            bool storageWorks = true;
            string tempStorageRoot = Path.Combine(root, "storage-location-test");
            try
            {
                ChangeStorageLocation(tempStorageRoot);
                string expectedRoot = Path.Combine(tempStorageRoot, "RALSATEC-WATERPOCKET");
                // A selected folder gets a fixed station subfolder appended. The data, simulation
                // and model library folders are all derived from that root.
                storageWorks &= storageRootPath == expectedRoot
                    && dataDir == Path.Combine(expectedRoot, "飞行数据")
                    && simulationDir == Path.Combine(expectedRoot, "虚拟仿真")
                    && modelLibraryDir == Path.Combine(expectedRoot, "模型库");
                storageWorks &= Directory.Exists(ParameterSchemeDirectory)
                    && Directory.Exists(Path.Combine(dataDir, "波形")) && Directory.Exists(Path.Combine(dataDir, "视频"))
                    && Directory.Exists(NnModelDir) && Directory.Exists(NnSharedDatasetDir)
                    && Path.GetDirectoryName(eventLogPath) == Path.Combine(dataDir, "事件日志");
                // Selecting an existing station folder returns that folder,
                // matching the packaged install: <root>\BUAA-WATERPOCKET.
                storageWorks &= StorageRootForSelection(expectedRoot) == expectedRoot;
                // File.WriteAllText needs the folder to exist already, so this write depends on
                // ChangeStorageLocation having created the data subfolder.
                string oldDataPath = Path.Combine(dataDir, "数据", "old-record.csv");
                File.WriteAllText(oldDataPath, "old-data");
                // Only the in-memory paths are reverted here; the config file written by
                // ChangeStorageLocation stays in place. InitializeStorageLocation must then read
                // the root back from that file.
                ApplyStoragePaths(storagePath);
                InitializeStorageLocation();
                // Existing configuration takes precedence across app restarts.
                storageWorks &= storageRootPath == expectedRoot;
                // Choosing the root that is already active must leave it unchanged.
                ChangeStorageLocation(expectedRoot);
                storageWorks &= storageRootPath == expectedRoot;

                string originalConfig = File.ReadAllText(StorageConfigPath);
                // A plain file at the target path makes directory creation fail. The change must
                // throw IOException and leave both the active root and the config file text
                // exactly as they were.
                string uncreatablePath = Path.Combine(root, "storage-path-is-file.txt");
                File.WriteAllText(uncreatablePath, "not-a-directory");
                bool failedKeepsOldRoot = false;
                try { ChangeStorageLocation(uncreatablePath); }
                catch (IOException) { failedKeepsOldRoot = true; }
                storageWorks &= failedKeepsOldRoot && storageRootPath == expectedRoot
                    && File.ReadAllText(StorageConfigPath) == originalConfig;

                // Switch the selected root while a data file is actively open.
                // The old file remains readable/flushable; new writes use the new root.
                string activeOldPath = Path.Combine(dataDir, "数据", "active-record.csv");
                // The writer keeps its handle across the root switch. The later check needs both
                // lines in the old file, the earlier old-data file untouched, and dataDir now
                // under the second location.
                using (var activeOld = new StreamWriter(activeOldPath))
                {
                    activeOld.WriteLine("before");
                    ChangeStorageLocation(Path.Combine(root, "second-storage-location"));
                    activeOld.WriteLine("after");
                }
                storageWorks &= File.ReadAllText(oldDataPath) == "old-data"
                    && File.ReadAllText(activeOldPath).Contains("after")
                    && dataDir.StartsWith(Path.Combine(root, "second-storage-location"), StringComparison.OrdinalIgnoreCase);

                EnsurePage("程序设置");
                // The settings page must contain the storage picker button, and the displayed path
                // must include the root that is active now, which is the second location.
                storageWorks &= AllControls(pages["程序设置"]).OfType<Button>()
                    .Any(b => b.Name == "SelectStorageLocationButton")
                    && storageLocationDisplay.Text.Contains(storageRootPath);
                ShowPage("程序设置"); Application.DoEvents();
                Control pathCard = storageLocationDisplay.Parent;
                using (var bitmap = new Bitmap(pathCard.Width, pathCard.Height))
                {
                    pathCard.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(root, "storage-path-style.png"));
                }
                ShowPage("串口通讯");
            }
            finally
            {
                // Restores the paths captured before the try. The config file is rewritten, or
                // deleted when none existed at the start, so the test leaves no storage setting
                // behind.
                ApplyStoragePaths(storagePath);
                if (savedStorageConfig != null) File.WriteAllText(StorageConfigPath, savedStorageConfig);
                else if (File.Exists(StorageConfigPath)) File.Delete(StorageConfigPath);
            }
            // Storage failures also fail the combined row color flag. Storage is checked again on
            // its own in the final result.
            rowColorWorks &= storageWorks;
            checks.Add("storageLocationCreatePersistFailureAndActiveRecord=" + storageWorks);

            bool preservingLayout = true;
            // The preview layout is checked in both themes, starting with the non-light one. Each
            // theme is checked at two window sizes, with a screenshot per theme.
            foreach (bool light in new[] { false, true })
            {
                ApplyTheme(light);
                using (var preview = CreateBoardParameterPreview("回归测试.wrparam",
                    new System.Collections.Generic.List<Tuple<string, string, string, string>>
                    {
                        Tuple.Create("Kp_att_pitch", "120.000", "3.125", "变化"),
                        Tuple.Create("PWM_CENTER_PE9_US", "1730", "1500", "变化")
                    }, null))
                {
                    ApplyThemeToControl(preview, light);
                    preview.Show(this);
                    Application.DoEvents();
                    DataGridView grid = AllControls(preview).OfType<DataGridView>().Single();
                    foreach (Size previewSize in new[] { new Size(900, 650), new Size(720, 500) })
                    {
                        preview.Size = previewSize;
                        preview.PerformLayout();
                        Application.DoEvents();
                        // Row index -1 gives the column header cell. The header must start inside
                        // the grid and be at least the measured header text height plus 4 pixels.
                        // The first data row must begin at or below the header's bottom edge.
                        Rectangle leftHeader = grid.GetCellDisplayRectangle(0, -1, false);
                        Rectangle firstLeftCell = grid.GetCellDisplayRectangle(0, 0, false);
                        int headerMinHeight = TextRenderer.MeasureText(
                            "当前值", grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font).Height + 4;
                        preservingLayout &= leftHeader.Top >= 0
                            && leftHeader.Height >= headerMinHeight
                            && firstLeftCell.Top >= leftHeader.Bottom;
                    }
                    using (var bitmap = new Bitmap(preview.Width, preview.Height))
                    {
                        preview.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(Path.Combine(root, light ? "parameter-preview-light.png" : "parameter-preview-dark.png"));
                    }
                    preview.Close();
                }
            }
            // Puts the theme back to the one used by the first preview pass, since the loop ends
            // in the light theme.
            ApplyTheme(false);
            checks.Add("importHeaderAndFirstRow=" + preservingLayout);
            ShowPage("数据波形"); Application.DoEvents();
            ClearWaveData();
            // 200000 samples at T = j / 10000 cover 0 to 19.9999 seconds, which is 10 kHz.
            // UpdatedMask alternates 1 and 2. One-sample spikes are placed at j 123456 (800),
            // 123458 (-700) and, on Rate[0], 123457 (900), around T 12.3456.
            for (int j = 0; j < 200000; j++)
            {
                var y = new Sample { T = j / 10000.0, UpdatedMask = j % 2 == 0 ? 1 : 2 };
                y.Angle[0] = j == 123456 ? 800 : j == 123458 ? -700 : Math.Sin(j * 0.01);
                y.Rate[0] = j == 123457 ? 900 : Math.Cos(j * 0.02);
                waveTelemetry.Add(y);
            }
            // Index timing excludes the simulated serial stream insert itself.
            var indexTime = Stopwatch.StartNew(); EnsureWaveEnvelopeIndex(); long indexMs = indexTime.ElapsedMilliseconds;
            // The fixed seed makes the 40 random ranges the same on every run. Start is below
            // 198000, and end is start plus 1 to 3999, clamped to the count. Example: start 197999
            // plus 3999 clamps to 200000.
            bool extrema = true; var rnd = new Random(136);
            for (int r = 0; r < 40; r++)
            {
                int start = rnd.Next(waveTelemetry.Count - 2000), end = Math.Min(waveTelemetry.Count, start + rnd.Next(1, 4000));
                // The indexed query must match a brute-force envelope built sample by sample with
                // AddEnvelopeSample. First, last, min and max must agree on every channel.
                var fast = QueryWaveEnvelope(start, end);
                var slow = new WaveEnvelope();
                for (int x = start; x < end; x++) AddEnvelopeSample(slow, x);
                for (int ch = 0; ch < WaveChannelCount; ch++)
                    extrema &= fast.First[ch] == slow.First[ch] && fast.Last[ch] == slow.Last[ch]
                        && fast.Min[ch] == slow.Min[ch] && fast.Max[ch] == slow.Max[ch];
            }
            // Renders the whole 0 to 20 second span with a budget of 1200 points. The
            // single-sample spikes must still appear in series 0, so the downsampling must keep
            // extremes.
            var renderTime = Stopwatch.StartNew(); RebuildSingleWaveRender(0, 20, 1200); long renderMs = renderTime.ElapsedMilliseconds;
            bool spikes = waveChart.Series[0].Points.Any(p => p.YValues[0] == 800) && waveChart.Series[0].Points.Any(p => p.YValues[0] == -700);
            // The point budget applies only to the chart. The raw sample list must still hold all
            // 200000 samples.
            bool boundedPoints = WaveMaximumPointCount() <= 1200 && waveTelemetry.Count == 200000;
            var appended = new Sample { T = 20.0001, UpdatedMask = 2 };
            // Appends one sample after indexing and re-runs EnsureWaveEnvelopeIndex. A query over
            // the last 21 samples expects the new 1000 as the maximum of envelope channel 3.
            appended.Rate[0] = 1000; waveTelemetry.Add(appended); EnsureWaveEnvelopeIndex();
            var incremental = QueryWaveEnvelope(199980, waveTelemetry.Count);
            bool incrementalWorks = incremental.Max[3] == 1000;
            // Series 0 to 5 are enabled so the zoomed render includes series 3. Over the 2 ms
            // window around T 12.3457, the 900 spike must show at full detail.
            for (int series = 0; series < 6; series++) waveChart.Series[series].Enabled = true;
            RebuildSingleWaveRender(12.345, 12.347, 1200);
            bool zoomDetail = waveChart.Series[3].Points.Any(p => p.YValues[0] == 900);
            // After a clear and a single new sample, the index must report exactly one indexed
            // sample, and that sample's channel 0 value must come back as 0.
            ClearWaveData(); waveTelemetry.Add(new Sample { T = 0 }); EnsureWaveEnvelopeIndex();
            bool clearWorks = waveEnvelopeIndexed == 1 && QueryWaveEnvelope(0, 1).First[0] == 0;
            checks.Add("extremaVsRaw=" + extrema);
            checks.Add("shortSpikes=" + spikes);
            checks.Add("pointBudgetAndRawPreserved=" + boundedPoints);
            checks.Add("incrementalAndReset=" + (incrementalWorks && clearWorks));
            checks.Add("zoomRestoresDetail=" + zoomDetail);
            checks.Add("samples=200000; syntheticRate=10000Hz; indexMs=" + indexMs + "; renderMs=" + renderMs);
            bool settingsCategories = SettingsCategoriesSelfTest(root);
            checks.Add("settingsCategoriesAndLayouts=" + settingsCategories);
            bool serialStatus = SerialSignalMonitor.SelfTest();
            checks.Add("serialSignalStatus=" + serialStatus);

            int beforePending;
            // The pending count is read under the same lock used for pending, before and after
            // each feed.
            lock (pending) beforePending = pending.Count;
            // The first byte sequence must leave pending unchanged. The second must add exactly
            // one entry. The unknownIgnored flag requires both.
            parser.Feed(new byte[] { 0xaa, 0xaa, 0xee, 0, 0x42 });
            bool unknownClosed;
            lock (pending) unknownClosed = pending.Count == beforePending;
            byte[] unknown = new byte[] { 0xaa, 0xaa, 0xf1, 4, 0, 0, 0, 1, 74 };
            parser.Feed(unknown);
            bool unknownIgnored;
            lock (pending) unknownIgnored = unknownClosed && pending.Count == beforePending + 1;
            checks.Add("unknownProtocolFramesDoNotPublishTelemetry=" + unknownIgnored);

            // The expected bytes are the UTF-8 encoding of the text followed by CR LF. The second
            // check covers a character outside the Basic Multilingual Plane, which UTF-8 encodes
            // as four bytes.
            bool customTextWorks = EncodeCustomBoardText("你好").SequenceEqual(new byte[] { 0xE4, 0xBD, 0xA0, 0xE5, 0xA5, 0xBD, 0x0D, 0x0A });
            customTextWorks &= Encoding.UTF8.GetString(EncodeCustomBoardText("hello 😀")) == "hello 😀\r\n";
            // Whitespace-only text, text with an embedded newline, and a 257-character string must
            // each throw ArgumentException. Any other exception type ends the whole self-test.
            foreach (string invalidText in new[] { "   ", "a\nb", new string('a', 257) })
            {
                bool rejected = false;
                try { EncodeCustomBoardText(invalidText); }
                catch (ArgumentException) { rejected = true; }
                customTextWorks &= rejected;
            }
            customBoardText.Text = "测试文字";
            // With no open port, the send handler must only report the prompt in the state label.
            SendCustomBoardText(null, EventArgs.Empty); // Never writes without an active COM port.
            customTextWorks &= customBoardTextState.Text.Contains("先连接 COM");
            checks.Add("customTextUtf8CrLfAndDisconnectedGuard=" + customTextWorks);

            // Each keystroke raises a change event; the refreshes must be
            // coalesced until the names are flushed.
            string[] namesBeforeNameDebounce = userDataNames.Select(x => x.Text).ToArray();
            // 101 text assignments, from 100 a's down to an empty string, must not trigger a
            // refresh. One flush must then trigger exactly one.
            int nameRefreshBefore = userNameRefreshCount;
            for (int x = 100; x >= 0; x--) userDataNames[0].Text = new string('a', x);
            bool nameDebounced = userNameRefreshCount == nameRefreshBefore;
            FlushUserDataNames();
            nameDebounced &= userNameRefreshCount == nameRefreshBefore + 1;
            // The first name contains a comma and a vertical bar, so the header round trip must
            // keep those characters intact. Index 11 checks that the twelfth name is carried too.
            userDataNames[0].Text = "温度,压力 | μ";
            userDataNames[11].Text = "第十二通道";
            string firstNameTee = Path.Combine(root, "names-transfer.tee");
            string legacyNameTee = Path.Combine(root, "names-legacy.tee");
            var namedSample = new Sample { T = 1 }; namedSample.UserData[0] = 12.34;
            using (var writer = new StreamWriter(firstNameTee, false, Encoding.UTF8))
            { WriteRawDataHeader(writer, true); writer.WriteLine(TeeLine(namedSample)); }
            using (var writer = new StreamWriter(legacyNameTee, false, Encoding.UTF8))
            { WriteRawDataHeader(writer, false); writer.WriteLine(TeeLine(namedSample)); }
            string[] archivedNames = RecordedUserNames.Read(firstNameTee);
            nameDebounced &= archivedNames != null && archivedNames[0] == "温度,压力 | μ"
                && archivedNames[11] == "第十二通道" && RecordedUserNames.Read(legacyNameTee) == null;
            // Both files must still load their data rows. The first row's user value must read
            // back as 12.34 within 0.00001, and the legacy file must yield exactly one row.
            nameDebounced &= Math.Abs(LoadTable(firstNameTee)[0].UserData[0] - 12.34) < 0.00001
                && LoadTable(legacyNameTee).Count == 1;
            // Names saved on another computer are restored from the file;
            // a file without names keeps the current ones.
            userDataNames[0].Text = "另一台电脑名称";
            ApplyRecordedUserNames(archivedNames);
            nameDebounced &= userDataNames[0].Text == "温度,压力 | μ"
                && MultiTeeCurveLabels(4, archivedNames)[11] == "第十二通道";
            ApplyRecordedUserNames(null);
            nameDebounced &= userDataNames[0].Text == "温度,压力 | μ";
            // Restores the names captured before the debounce test, so later checks and the saved
            // settings see the original names.
            ApplyRecordedUserNames(namesBeforeNameDebounce);
            checks.Add("userNameEditCoalescedAndTeeMetadataRoundTrip=" + nameDebounced);

            bool telemetryRepaintClean = TelemetryStatusPaintSelfTest(root);
            checks.Add("telemetryFixedLinesAndCleanRepaint=" + telemetryRepaintClean);
            bool parameterWorkflow = ParameterWorkflowSelfTest(root);
            checks.Add("parameterDragSelectionOrderAndSchemeMetadata=" + parameterWorkflow);
            bool pageSwitchSafe = PageSwitchSafetySelfTest();
            checks.Add("pageSwitchAndZeroSizeButtonSafety=" + pageSwitchSafe);
            bool pageTransition = PageTransitionSelfTest(root);
            checks.Add("pageTransitionLiveTextStableRapidReplaceResizeAndRelease=" + pageTransition);
            bool quickComLayout = QuickComScanForm.LayoutSelfTest((form, light) => ApplyThemeToControl(form, light), root);
            checks.Add("quickComHeadersAndLayouts=" + quickComLayout);

            ShowPage("神经网络训练"); Application.DoEvents();
            // The pack button passes if it ends above the session label, or if its right edge plus
            // an 8-pixel gap does not reach the label's left edge.
            bool neuralHeaderClear = nnPackButton.Bottom <= nnSessionLabel.Top
                || !(nnPackButton.Right + 8 > nnSessionLabel.Left);
            neuralHeaderClear &= AllControls(pages["神经网络训练"]).OfType<Label>()
                .All(label => label.Font.Size >= 10.4f);
            // Uses the first TabControl on the page that has exactly three tabs.
            TabControl neuralTabs = AllControls(pages["神经网络训练"]).OfType<TabControl>()
                .First(tab => tab.TabCount == 3);
            for (int neuralTabIndex = 0; neuralTabIndex < neuralTabs.TabCount; neuralTabIndex++)
            {
                neuralTabs.SelectedIndex = neuralTabIndex; Application.DoEvents();
                // The advanced section is collapsed on first use. Its drawing layout
                // (expanded or collapsed) must therefore be separately verified so a
                // later expansion cannot reveal overlapping controls and labels.
                if (neuralTabIndex == 1)
                {
                    foreach (bool advancedVisible in new[] { false, true })
                    {
                        nnAdvancedPanel.Visible = advancedVisible;
                        // nnTrainLayout is invoked directly so the new Visible state is laid out
                        // before the bounds are read.
                        nnTrainLayout.Invoke();
                        Application.DoEvents();
                        Control actionCluster = nnTrainButton.Parent;
                        // Only visible controls placed above the train button are checked, minus
                        // the listed controls. Each must stay clear of the train and interrupt
                        // buttons.
                        foreach (Control area in actionCluster.Controls)
                            if (area.Visible && !ReferenceEquals(area, nnTrainButton)
                                && !ReferenceEquals(area, nnInterruptButton)
                                && !ReferenceEquals(area, nnTrainingState)
                                && !ReferenceEquals(area, nnTrainOutput)
                                && !ReferenceEquals(area, nnProgressBar)
                                && !ReferenceEquals(area, nnFilterTimeMin)
                                && !ReferenceEquals(area, nnFilterTimeMax)
                                && !ReferenceEquals(area, nnFilterSigma)
                                && area.Top < nnTrainButton.Top)
                                neuralHeaderClear &= !area.Bounds.IntersectsWith(nnTrainButton.Bounds)
                                    && !area.Bounds.IntersectsWith(nnInterruptButton.Bounds);
                        // The time filter must start at least 16 pixels below the lower of the two
                        // buttons. Example: bottoms of 300 and 305 require a Top of 321 or more.
                        neuralHeaderClear &= nnFilterTimeMin.Top >= Math.Max(
                            nnTrainButton.Bottom, nnInterruptButton.Bottom) + 16;
                    }
                    // Collapses the advanced panel again, matching its state on first use.
                    nnAdvancedPanel.Visible = false;
                    nnTrainLayout.Invoke();
                    Application.DoEvents();
                }
                using (var bitmap = new Bitmap(pages["神经网络训练"].Width, pages["神经网络训练"].Height))
                {
                    pages["神经网络训练"].DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(root, "nn-readable-" + neuralTabIndex + ".png"));
                }
            }
            checks.Add("neuralHeaderSeparatedAndReadable=" + neuralHeaderClear);

            // The PWM axis must stay nonnegative for automatic, manual and zoomed ranges.
            var pwmReadable = waveChart.ChartAreas["C5"];
            // ZoomReset(0) clears every zoom level before the fixed range is set. A manual minimum
            // of -100 must be raised to 0.
            pwmReadable.AxisY.ScaleView.ZoomReset(0);
            pwmReadable.AxisY.Minimum = -100; pwmReadable.AxisY.Maximum = 2200;
            EnforceNonnegativePwmAxis(pwmReadable);
            bool pwmRangeOk = pwmReadable.AxisY.Minimum == 0;
            // A zoom view reaching down to -100 must be clamped so its visible minimum is at least
            // 0.
            pwmReadable.AxisY.ScaleView.Zoom(-100, 400);
            EnforceNonnegativePwmAxis(pwmReadable);
            pwmRangeOk &= pwmReadable.AxisY.ScaleView.ViewMinimum >= 0;
            pwmReadable.AxisY.ScaleView.ZoomReset(0);
            // An automatic range computed from values 1500 and 1600 must keep a nonnegative
            // minimum and still include 1600.
            SetReadableAxisRange(pwmReadable.AxisY, new[] { 1500d, 1600d }, false, false, 1);
            EnforceNonnegativePwmAxis(pwmReadable);
            pwmRangeOk &= pwmReadable.AxisY.Minimum >= 0 && pwmReadable.AxisY.Maximum >= 1600;
            checks.Add("pwmAutomaticManualAndZoomNonnegative=" + pwmRangeOk);
            // The report is written as UTF-8 without a byte order mark, one check per line.
            File.WriteAllLines(Path.Combine(root, "validation.txt"), checks, new UTF8Encoding(false));
            // Some flags also contain other results: mouseColumnNav includes the invalid-edit
            // recovery, and rowColorWorks includes the batch and storage results. A report line
            // can therefore read true while a combined flag is false.
            return scheme && scroll && mouseColumnNav && rowColorWorks && storageWorks && preservingLayout
                && extrema && spikes && boundedPoints && incrementalWorks && zoomDetail && clearWorks
                && settingsCategories && serialStatus && unknownIgnored && customTextWorks
                && nameDebounced && telemetryRepaintClean && parameterWorkflow && pageSwitchSafe
                && pageTransition && quickComLayout && neuralHeaderClear && pwmRangeOk;
        }
    }
}
