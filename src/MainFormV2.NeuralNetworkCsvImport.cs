/*
 * Imports a user-chosen CSV file into the neural network's shared dataset library, and also holds
 * a timer-driven check of the curve appearance editor window plus several plain native-style
 * structs. Clicking the import button runs NnImportSharedCsv, which drives
 * NnImportSharedCsvStateMachine. Its ChooseColumns step reads the CSV header, guesses the time
 * column and shows a modal column picker built from CsvColumnDialogControls. The picker fills one
 * shared CsvImportRequest that RunImport later passes to NnImportCsvFile on a thread-pool thread.
 * The import button stays disabled from just after the picker closes until the import has finished
 * or failed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private sealed partial class CurveEditorCheckTimer
        {
            /// <summary>
            /// Runs on each timer tick and polls Application.OpenForms for the editor by its exact
            /// title. It does nothing until that window exists, so the timer keeps firing until the
            /// editor opens.
            /// </summary>
            public void OnCloseTimerTick(object sender, EventArgs e)
            {
                System.Windows.Forms.Form editor = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<System.Windows.Forms.Form>(Application.OpenForms), (System.Windows.Forms.Form f) => f.Text == "曲线颜色与样式");
                if (editor == null)
                {
                    return;
                }
                // Stops the timer first, so a later tick cannot repeat the checks and screenshot
                // on the same window.
                close.Stop();
                System.Windows.Forms.Button[] buttons = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<System.Windows.Forms.Button>(AllControls(editor)));
                // The layout passes only with exactly one ComboBox, exactly one DataGridView and
                // every button at least 100 wide and 30 tall. An editor with no buttons still
                // passes, because All returns true on an empty sequence.
                result.editorLayout = System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<System.Windows.Forms.ComboBox>(AllControls(editor))) == 1 && System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<System.Windows.Forms.DataGridView>(AllControls(editor))) == 1 && System.Linq.Enumerable.All(buttons, (System.Windows.Forms.Button b) => b.Width >= 100 && !(b.Height < 30));
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(editor.Width, editor.Height))
                {
                    // Renders the whole window, sized from editor.Width and Height, into the
                    // bitmap, which is then saved under the shared directory.
                    editor.DrawToBitmap(bitmap, new System.Drawing.Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(System.IO.Path.Combine(shotDirectory.directory, "curve-appearance-editor.png"));
                }
                // Last throws if the editor has no ComboBox, and setting index 4 throws if that
                // box has fewer than five items. The selection is changed before Cancel is
                // clicked, so the editor closes through Cancel with a changed value pending.
                System.Linq.Enumerable.Last(System.Linq.Enumerable.OfType<System.Windows.Forms.ComboBox>(AllControls(editor))).SelectedIndex = 4;
                // Single throws unless exactly one button has this text.
                System.Linq.Enumerable.Single(buttons, (System.Windows.Forms.Button b) => b.Text == "取消").PerformClick();
                result.editorCancelled = true;
            }
        }
        /// <summary>
        /// Mutable holder for the screenshot folder, referenced by the timer object.
        /// </summary>
        private sealed class CurveEditorShotDirectory { public string directory; }
        /// <summary>
        /// Outcome flags written by OnCloseTimerTick: the layout verdict and whether Cancel was
        /// pressed.
        /// </summary>
        private sealed class CurveEditorCheckResult { public bool editorLayout; public bool editorCancelled; }
        private sealed partial class CurveEditorCheckTimer { public System.Windows.Forms.Timer close; public CurveEditorCheckResult result; public CurveEditorShotDirectory shotDirectory; }

        /// <summary>
        /// Carries the file, columns and time scale chosen in ChooseColumns and OnOkClick to the
        /// background import.
        /// </summary>
        private sealed class CsvImportRequest
        {
            /// <summary>
            /// The file dialog itself is kept, and its FileName is read later when the import runs.
            /// </summary>
            public OpenFileDialog open;

            /// <summary>
            /// Parsed header names. The time combo box and both check lists list them in this same
            /// order, so every list index is a header index.
            /// </summary>
            public System.Collections.Generic.List<string> headers;

            /// <summary>
            /// Header index of the time column. The guess from ChooseColumns is replaced by the
            /// combo selection when OK is accepted.
            /// </summary>
            public int timeIndex;

            public System.Collections.Generic.List<int> inputIndices;

            public System.Collections.Generic.List<int> outputIndices;

            /// <summary>
            /// Either 1.0 or 0.001, set from the unit combo box.
            /// </summary>
            public double timeScale;

            public MainFormV2 owner;

            /// <summary>
            /// Called through Task.Run, so it runs off the UI thread and returns whatever
            /// NnImportCsvFile produces. Any exception it throws surfaces later from the awaiter's
            /// GetResult.
            /// </summary>
            public NnCsvImportResult RunImport()
            {
                return owner.NnImportCsvFile(open.FileName, headers, timeIndex, timeScale, inputIndices, outputIndices, null);
            }
        }

        private sealed class CsvColumnDialogState
        {
            public CsvImportRequest request;

            public System.Windows.Forms.Form dialog;

            /// <summary>
            /// Setting DialogResult on a modal form closes it and makes ShowDialog return Cancel.
            /// </summary>
            public void OnCancelClick(object sender, EventArgs e)
            {
                dialog.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
        }

        private sealed class CsvColumnDialogControls
        {
            public CsvColumnDialogState dialogState;

            public CsvImportRequest request;

            public System.Windows.Forms.Label intro;

            public System.Windows.Forms.ComboBox timeBox;

            public System.Windows.Forms.ComboBox unitBox;

            public System.Windows.Forms.CheckedListBox inputs;

            public System.Windows.Forms.CheckedListBox outputs;

            public System.Windows.Forms.Label timeLabel;

            public System.Windows.Forms.Label inputLabel;

            public System.Windows.Forms.Label outputLabel;

            public System.Windows.Forms.Button ok;

            public System.Windows.Forms.Button cancel;

            public MethodInvoker layout;

            /// <summary>
            /// Rebuilds both index lists from the checked items, skipping the current time column.
            /// Example: with headers [time, a, b], time at index 0 and inputs 0 and 1 checked,
            /// inputIndices becomes [1]. A column may be checked in both lists. If either list is
            /// empty, a message is shown and DialogResult stays unset, so the dialog stays open and
            /// the next OK recomputes everything.
            /// </summary>
            public void OnOkClick(object sender, System.EventArgs e)
            {
                request.inputIndices = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, inputs.Items.Count), (int i) => inputs.GetItemChecked(i) && !(i == timeBox.SelectedIndex)));
                request.outputIndices = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, outputs.Items.Count), (int i) => outputs.GetItemChecked(i) && !(i == timeBox.SelectedIndex)));
                if (request.inputIndices.Count == 0)
                {
                    WaterRocketGroundStation.StationMessageBox.Show("请至少勾选一个输入列。", request.owner.Text);
                    return;
                }
                if (request.outputIndices.Count == 0)
                {
                    WaterRocketGroundStation.StationMessageBox.Show("请至少勾选一个输出列。", request.owner.Text);
                    return;
                }
                request.timeIndex = timeBox.SelectedIndex;
                // Index 1 is the millisecond entry, which gives a scale of 0.001. Any other
                // selection gives 1.0.
                request.timeScale = unitBox.SelectedIndex == 1 ? 0.001 : 1.0;
                // This is the only place that yields OK, and ChooseColumns treats any other result
                // as cancellation.
                dialogState.dialog.DialogResult = System.Windows.Forms.DialogResult.OK;
            }

            /// <summary>
            /// Positions every control from the current client size. At the initial 900×650 client,
            /// w = (900−40−8−16)/2 = 418. That puts the input list at x 20 and the output list at x
            /// 454, both 434 high from y 146. The time box is max(220, 540) = 540 wide from x 112,
            /// and the unit box spans x 668–880. The OK and Cancel buttons sit at y 594.
            /// </summary>
            public void LayoutControls()
            {
                int width = dialogState.dialog.ClientSize.Width;
                int height = dialogState.dialog.ClientSize.Height;
                int gap = 16;
                // The two list columns share the width left after the 20-pixel margins, an extra 8
                // pixels and the 16-pixel gap.
                int w = (width - 40 - 8 - gap) / 2;
                intro.SetBounds(20, 14, width - 40, 48);
                timeLabel.SetBounds(20, 68, 90, 32);
                timeBox.SetBounds(112, 68, Math.Max(220, width - 360), 34);
                unitBox.SetBounds(width - 232, 68, 212, 34);
                inputLabel.SetBounds(20, 112, w, 32);
                outputLabel.SetBounds(20 + w + gap, 112, w, 32);
                // The lists never shrink below 280 pixels high, even when the client height leaves
                // less room.
                inputs.SetBounds(20, 146, w, Math.Max(280, height - 216));
                outputs.SetBounds(20 + w + gap, 146, w, Math.Max(280, height - 216));
                ok.SetBounds(width - 330, height - 56, 180, 42);
                cancel.SetBounds(width - 140, height - 56, 120, 42);
            }

            /// <summary>
            /// Re-runs the layout through the stored delegate. The delegate must be assigned before
            /// this handler is attached, or the first resize would invoke null.
            /// </summary>
            public void OnDialogResize(object sender, System.EventArgs e)
            {
                layout.Invoke();
            }
        }

        /// <summary>
        /// Static predicates created on first use and then shared by every import on all instances
        /// of this form.
        /// </summary>
        private static System.Predicate<string> isTimeColumnName, mentionsTimeColumn;
        /// <summary>
        /// Button click handler that starts the import as an async void operation. Builder.Start
        /// runs MoveNext synchronously on the UI thread up to the first await that is not already
        /// complete.
        /// </summary>
        private void NnImportSharedCsv(object sender, EventArgs e)
        { var m = new NnImportSharedCsvStateMachine { form = this, machineState = -1, builder = AsyncVoidMethodBuilder.Create() }; m.builder.Start(ref m); }
        /// <summary>
        /// Auto layout lets the runtime arrange this struct's fields in any order.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct NnImportSharedCsvStateMachine : IAsyncStateMachine

        {
            /// <summary>
            /// -1 means not started or running, 0 means suspended on the import task, and -2 means
            /// finished.
            /// </summary>
            public int machineState;

            public AsyncVoidMethodBuilder builder;

            public MainFormV2 form;

            public string headerLine;

            public NnCsvImportResult importResult;

            public System.Windows.Forms.OpenFileDialog fileDialog;

            public System.Func<NnCsvImportResult> importWork;

            public CsvImportRequest request;

            /// <summary>
            /// Stores the pending task awaiter between suspension and resumption.
            /// </summary>
            private TaskAwaiter<NnCsvImportResult> awaiter;

            /// <summary>
            /// On first entry (state not 0) it shows the file and column dialogs, then disables the
            /// button and starts the import on the thread pool. If the task is not done, it stores
            /// the awaiter and returns. The continuation re-enters here in state 0 on the captured
            /// UI context to finish the refresh and notices.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                try
                {
                    bool restoreButton = true;
                    int state = machineState;
                    if (state != 0)
                    {
                        // If the user cancels, or reading or validating the header fails, the
                        // operation ends with no import and the button is never touched.
                        if (!ChooseColumns())
                        {
                            machineState = -2;
                            builder.SetResult();
                            return;
                        }
                        form.nnImportCsv.Enabled = false;
                        form.SetButtonState(form.nnImportCsv, "busy");
                    }
                    try
                    {
                        try
                        {
                            TaskAwaiter<NnCsvImportResult> taskAwaiter;
                            if (state != 0)
                            {
                                if (importWork == null)
                                {
                                    importWork = new Func<NnCsvImportResult>(request.RunImport);
                                }
                                // The import work runs on a thread-pool thread so the modal UI is
                                // not blocked while the file is parsed.
                                taskAwaiter = System.Threading.Tasks.Task.Run<NnCsvImportResult>(importWork).GetAwaiter();
                                if (!taskAwaiter.IsCompleted)
                                {
                                    machineState = 0;
                                    awaiter = taskAwaiter;
                                    builder.AwaitUnsafeOnCompleted<TaskAwaiter<NnCsvImportResult>, NnImportSharedCsvStateMachine>(ref taskAwaiter, ref this);
                                    // Clearing the flag keeps the finally block from re-enabling
                                    // the button while the import is still running. The resumed
                                    // call restores it.
                                    restoreButton = false;
                                    return;
                                }
                            }
                            else
                            {
                                taskAwaiter = awaiter;
                                // The stored awaiter is cleared once taken, so the struct no
                                // longer holds the finished task.
                                awaiter = default(TaskAwaiter<NnCsvImportResult>);
                                machineState = -1;
                            }
                            // Rethrows any exception from the import, which the catch below
                            // reports in a message box instead of ending the operation.
                            importResult = taskAwaiter.GetResult();
                            // Refreshes the training set list, columns and summary so the new
                            // dataset shows up before the success notice.
                            form.NnRefreshTrainSets();
                            form.NnPopulateTrainColumns();
                            form.NnRefreshTrainSummary();
                            form.ShowSuccessNotice(string.Concat(new object[]
                            {
                                "CSV 已导入共享库：",
                                importResult.Name,
                                "（",
                                importResult.Rows,
                                " 行），现在可在任意模型的训练页勾选使用。"
                            }));
                        }
                        catch (Exception e)
                        {
                            WaterRocketGroundStation.StationMessageBox.Show("导入 CSV 失败：" + e.Message, form.Text);
                        }
                    }
                    finally
                    {
                        // This runs after success and after a reported failure alike, but not
                        // while the method is suspended.
                        if (restoreButton)
                        {
                            form.nnImportCsv.Enabled = true;
                            form.SetButtonState(form.nnImportCsv, "normal");
                        }
                    }
                }
                catch (Exception exception)
                {
                    machineState = -2;
                    builder.SetException(exception);
                    return;
                }
                machineState = -2;
                builder.SetResult();
            }

            /// <summary>
            /// Returns true only when a file is picked, its first line yields at least two header
            /// names and the column dialog closes with OK. Every other path shows a message or ends
            /// silently and returns false.
            /// </summary>
            private bool ChooseColumns()
            {
                importWork = null;
                request = new CsvImportRequest();
                request.owner = form;
                OpenFileDialog openFileDialog = fileDialog = new OpenFileDialog();
                openFileDialog.Filter = "CSV 数据|*.csv";
                openFileDialog.Title = "导入 CSV 到神经网络共享数据集库";
                request.open = openFileDialog;
                if (request.open.ShowDialog(form) != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                try
                {
                    // Reads only the header line. UTF-8 is the default, and a byte order mark can
                    // switch the encoding.
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(request.open.FileName, System.Text.Encoding.UTF8, true))
                    {
                        headerLine = streamReader.ReadLine();
                    }
                }
                catch (Exception exception)
                {
                    WaterRocketGroundStation.StationMessageBox.Show("导入 CSV 失败：" + exception.Message, form.Text);
                    return false;
                }
                // An empty file gives a null line, which is rejected here the same way as a blank
                // one.
                if (string.IsNullOrWhiteSpace(headerLine))
                {
                    WaterRocketGroundStation.StationMessageBox.Show("CSV 文件没有表头。", form.Text);
                    return false;
                }
                request.headers = MainFormV2.NnParseCsvLine(headerLine);
                if (request.headers.Count < 2)
                {
                    WaterRocketGroundStation.StationMessageBox.Show("CSV 至少需要时间列和一个数据列。", form.Text);
                    return false;
                }
                // Time column guess: first an exact "time" after trimming, ignoring case. Failing
                // that, any header containing "time" or the Chinese word for time. Failing that,
                // column 0. Example: with ["Time (ms)", "x"], the exact match fails and the
                // substring match picks index 0.
                if (MainFormV2.isTimeColumnName == null)
                {
                    MainFormV2.isTimeColumnName = (string x) => string.Equals(x.Trim(), "time", StringComparison.OrdinalIgnoreCase);
                }
                request.timeIndex = request.headers.FindIndex(MainFormV2.isTimeColumnName);
                if (request.timeIndex < 0)
                {
                    if (MainFormV2.mentionsTimeColumn == null)
                    {
                        MainFormV2.mentionsTimeColumn = (string x) => x.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0 || x.Contains("时间");
                    }
                    request.timeIndex = request.headers.FindIndex(MainFormV2.mentionsTimeColumn);
                }
                if (request.timeIndex < 0)
                {
                    request.timeIndex = 0;
                }
                request.inputIndices = new System.Collections.Generic.List<int>();
                request.outputIndices = new System.Collections.Generic.List<int>();
                request.timeScale = 1.0;
                CsvColumnDialogState dialogState = new CsvColumnDialogState();
                dialogState.request = request;
                // Built as a StationForm with a fixed dark color scheme before the theme is
                // applied.
                dialogState.dialog = new StationForm();
                dialogState.dialog.Text = "选择 CSV 训练列";
                dialogState.dialog.StartPosition = FormStartPosition.CenterParent;
                dialogState.dialog.ClientSize = new Size(900, 650);
                dialogState.dialog.MinimumSize = new Size(760, 560);
                dialogState.dialog.BackColor = Color.FromArgb(5, 19, 31);
                dialogState.dialog.ForeColor = Color.White;
                try
                {
                    CsvColumnDialogControls controls = new CsvColumnDialogControls();
                    controls.dialogState = dialogState;
                    controls.request = request;
                    Label intro = controls.intro = new Label();
                    intro.Text = "选择时间列，并分别勾选要加入训练集的输入列与输出列。原始列名会保留为界面显示名，数据存入共享库后可被所有模型调用。";
                    intro.AutoSize = false;
                    intro.ForeColor = Color.White;
                    intro.Font = new Font("Microsoft YaHei UI", 12f);
                    intro.TextAlign = ContentAlignment.MiddleLeft;
                    ComboBox timeBox = controls.timeBox = new ComboBox();
                    timeBox.DropDownStyle = ComboBoxStyle.DropDownList;
                    timeBox.Font = new Font("Microsoft YaHei UI", 12f);
                    ComboBox unitBox = controls.unitBox = new ComboBox();
                    unitBox.DropDownStyle = ComboBoxStyle.DropDownList;
                    unitBox.Font = new Font("Microsoft YaHei UI", 12f);
                    // The time choices are the headers in order, so SelectedIndex equals the
                    // header index used by both check lists.
                    controls.timeBox.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(request.headers)));
                    controls.timeBox.SelectedIndex = request.timeIndex;
                    controls.unitBox.Items.AddRange(new object[]
                    {
                        "秒 (s)",
                        "毫秒 (ms)"
                    });
                    int unitIndex;
                    // Preselects milliseconds when the chosen time header contains "ms" in any
                    // case, so "Time (ms)" gets index 1.
                    if (request.headers[request.timeIndex].IndexOf("ms", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        unitIndex = 0;
                    }
                    else
                    {
                        unitIndex = 1;
                    }
                    controls.unitBox.SelectedIndex = unitIndex;
                    CheckedListBox inputs = controls.inputs = new StationCheckedListBox();
                    inputs.CheckOnClick = true;
                    inputs.Font = new Font("Microsoft YaHei UI", 12f);
                    inputs.BackColor = Color.FromArgb(9, 29, 47);
                    inputs.ForeColor = Color.White;
                    CheckedListBox outputs = controls.outputs = new StationCheckedListBox();
                    outputs.CheckOnClick = true;
                    outputs.Font = new Font("Microsoft YaHei UI", 12f);
                    outputs.BackColor = Color.FromArgb(9, 29, 47);
                    outputs.ForeColor = Color.White;
                    for (int i = 0; i < request.headers.Count; i++)
                    {
                        // Every non-time column starts checked as an input, and no output starts
                        // checked, so the user has to pick at least one output before OK is
                        // accepted.
                        controls.inputs.Items.Add(request.headers[i], i != request.timeIndex);
                        controls.outputs.Items.Add(request.headers[i], false);
                    }
                    Label timeLabel = controls.timeLabel = new Label();
                    timeLabel.Text = "时间列";
                    timeLabel.AutoSize = false;
                    timeLabel.ForeColor = Color.LightBlue;
                    timeLabel.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
                    timeLabel.TextAlign = ContentAlignment.MiddleLeft;
                    Label inputLabel = controls.inputLabel = new Label();
                    inputLabel.Text = "输入列（可多选）";
                    inputLabel.AutoSize = false;
                    inputLabel.ForeColor = Color.LightBlue;
                    inputLabel.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
                    inputLabel.TextAlign = ContentAlignment.MiddleLeft;
                    Label outputLabel = controls.outputLabel = new Label();
                    outputLabel.Text = "输出列（至少一列）";
                    outputLabel.AutoSize = false;
                    outputLabel.ForeColor = Color.LightBlue;
                    outputLabel.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
                    outputLabel.TextAlign = ContentAlignment.MiddleLeft;
                    controls.ok = form.B("导入到共享库", null);
                    controls.cancel = form.B("取消", null);
                    // Widths are set again after creation, and LayoutControls later sets the final
                    // bounds.
                    controls.ok.Width = 180;
                    controls.cancel.Width = 120;
                    controls.ok.Click += new EventHandler(controls.OnOkClick);
                    controls.cancel.Click += new EventHandler(dialogState.OnCancelClick);
                    dialogState.dialog.Controls.AddRange(new Control[]
                    {
                        controls.intro,
                        controls.timeLabel,
                        controls.timeBox,
                        controls.unitBox,
                        controls.inputLabel,
                        controls.outputLabel,
                        controls.inputs,
                        controls.outputs,
                        controls.ok,
                        controls.cancel
                    });
                    // The layout delegate is assigned before Resize is subscribed and then run
                    // once, so the controls get their bounds before the dialog is shown.
                    controls.layout = new MethodInvoker(controls.LayoutControls);
                    dialogState.dialog.Resize += new EventHandler(controls.OnDialogResize);
                    controls.layout();
                    // The theme is applied after the controls are added, so it reaches all of
                    // them.
                    form.ApplyThemeToControl(dialogState.dialog, form.lightThemeActive);
                    if (dialogState.dialog.ShowDialog(form) != System.Windows.Forms.DialogResult.OK)
                    {
                        return false;
                    }
                }
                finally
                {
                    // The column dialog is disposed on every exit, including a cancelled return
                    // and an exception.
                    if (dialogState.dialog != null)
                    {
                        dialogState.dialog.Dispose();
                    }
                }
                return true;
            }

            /// <summary>
            /// Forwards to the builder, which records the state machine instance.
            /// </summary>
            [DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Callback signature taking two native-sized handle values and returning bool.
        /// </summary>
        private delegate bool EnumWindowProc(nint handle, nint parameter);

        /// <summary>
        /// Plain struct of int and uint fields, which are laid out sequentially in declaration
        /// order by default.
        /// </summary>
        private struct CaptureParameters
        {
            public uint RequestMicrosecondsPerFrame;

            public int MakeUserHitOkToCapture;

            public uint PercentDropForError;

            public int Yield;

            public uint IndexSize;

            public uint ChunkGranularity;

            public int UsingDosMemory;

            public uint VideoBuffersRequested;

            public int CaptureAudio;

            public uint AudioBuffersRequested;

            public uint AbortVirtualKey;

            public int AbortLeftMouse;

            public int AbortRightMouse;

            public int LimitEnabled;

            public uint TimeLimitSeconds;

            public int MciControl;

            public int StepMciDevice;

            public uint MciStartTime;

            public uint MciStopTime;

            public int StepCaptureAt2x;

            public uint StepCaptureAverageFrames;

            public uint AudioBufferSize;

            public int DisableWriteCache;

            public uint AvStreamMaster;
        }

        /// <summary>
        /// Rectangle given by edge coordinates rather than size, so its width is Right − Left and
        /// its height is Bottom − Top.
        /// </summary>
        private struct NativeRect
        {
            public int Left;

            public int Top;

            public int Right;

            public int Bottom;
        }
    }
}
