/*
 * Supplies the state holders behind the main form's event handlers, LINQ predicates and background
 * work, along with two async state machines written out by hand. The tab transition closure stores
 * the requested page and a generation counter. Its handlers compare that stored state so that an
 * outdated request ends the transition instead of revealing a page. The multi-file import machine
 * loads each chosen file on the thread pool, skips paths that are already loaded, picks a unique
 * display name and stops at MaxMultiTeeFiles, then rebuilds the list and chart. The text send
 * machine checks the connection and writes to the serial port off the UI thread, under the form's
 * serial command lock.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
private sealed partial class TabTransitionClosure {
            /// <summary>
            /// Handles a cancellable tab change. A change that is already cancelled ends the
            /// transition; otherwise the target page is remembered so RevealSelectedTab can verify
            /// it. With an active frame and a created handle, a check is posted that finishes the
            /// transition if the change was cancelled later by another handler and no newer request
            /// has arrived since.
            /// </summary>
            public void RequestTransition(object sender, System.Windows.Forms.TabControlCancelEventArgs e) {
                if (e.Cancel) {
                    state.Finish();
                } else {
                    state.Requested = e.TabPage;
                }
                // Without an active frame there is nothing to finish, and BeginInvoke needs the
                // control's handle.
                if (!state.Active.HasFrame || !tabClosure.tabs.IsHandleCreated) {
                    return;
                }
                // Each request gets a fresh ticket: Generation 4 becomes 5, and the posted check
                // acts only if the value is still 5 when it runs.
                int ticket = ++state.Generation;
                tabClosure.tabs.BeginInvoke(new MethodInvoker(delegate {
                    // e.Cancel is read again here, after the post, so a cancellation set by a
                    // handler that ran after this one is seen.
                    if (!owner.formClosing && !tabClosure.tabs.IsDisposed && state.Generation == ticket && e.Cancel) {
                        state.Finish();
                    }
                }));
            }
            /// <summary>
            /// Runs after the selection has changed. If nothing is selected, or the selection is
            /// not the requested page, the transition ends. Otherwise the page is prepared and laid
            /// out, then handed to RevealPreparedPage with a predicate that becomes false once a
            /// newer request bumps Generation or another page is selected.
            /// </summary>
            public void RevealSelectedTab(object sender, System.EventArgs e) {
                if (!state.Active.HasFrame) {
                    return;
                }
                TabPage target = tabClosure.tabs.SelectedTab;
                if (target == null || !ReferenceEquals(target, state.Requested)) {
                    state.Finish();
                    return;
                }
                owner.PrepareTabForDisplay(target);
                target.PerformLayout();
                // Snapshot taken now; the lambda compares it against the live counter whenever it
                // is evaluated later.
                int preparedGeneration = state.Generation;
                owner.RevealPreparedPage(
                    target,
                    state.Active,
                    () => state.Generation == preparedGeneration && ReferenceEquals(tabClosure.tabs.SelectedTab, target),
                    null
                );
            }
            public void FinishTransition(object sender, System.EventArgs e) {
                state.Finish();
            }
            /// <summary>
            /// Disposes both frames and drops this TabControl's entry from the owner's
            /// tabTransitions, so later lookups cannot find the disposed state.
            /// </summary>
            public void ReleaseTransition(object sender, System.EventArgs e) {
                state.Active.Dispose();
                state.Spare.Dispose();
                owner.tabTransitions.Remove(tabClosure.tabs);
            }
        }

/// <summary>
/// Captures one file path per import iteration. MatchesFile compares paths with case-insensitive
/// ordinal rules, so the same file chosen with different letter case counts as already loaded.
/// LoadSamples is the delegate run on the thread pool.
/// </summary>
private sealed class TeeFileClosure { public string @file; public MainFormV2 owner;
            public bool MatchesFile(TeeComparisonWave x) {
                return string.Equals(x.FilePath, @file, StringComparison.OrdinalIgnoreCase);
            }
            public System.Collections.Generic.List<Sample> LoadSamples() {
                return owner.LoadTable(@file);
            }
        }
/// <summary>
/// Holds the candidate display name that the import loop changes while probing for an unused one.
/// The match ignores case, so "Run" and "run" collide.
/// </summary>
private sealed class TeeNameClosure { public MainFormV2.TeeFileClosure fileClosure; public string displayName;
            public bool MatchesDisplayName(TeeComparisonWave x) {
                return string.Equals(x.Name, displayName, StringComparison.OrdinalIgnoreCase);
            }
        }
/// <summary>
/// Filter and selectors for one comparison wave's curve, identified by item.Quantity and the curve
/// index.
/// </summary>
private sealed class MultiTeeCurveClosure { public double firstTime; public MainFormV2 owner; public TeeComparisonWave item; public int curve;
            public bool IsPlottable(Sample sample) {
                double value = owner.MultiTeeValue(sample, item.Quantity, curve);
                // A sample is plotted only if it updates this curve and its value is finite; NaN
                // and both infinities are dropped.
                return owner.SampleUpdatesMultiTeeCurve(sample, item.Quantity, curve) && !double.IsNaN(value) && !double.IsInfinity(value);
            }
            /// <summary>
            /// Time relative to the first sample, clamped at zero: with firstTime 12.5, T 15.0
            /// gives 2.5 and T 12.0 gives 0.
            /// </summary>
            public double ElapsedTime(Sample sample) {
                return Math.Max(0d, sample.T - firstTime);
            }
            public double CurveValue(Sample sample) {
                return owner.MultiTeeValue(sample, item.Quantity, curve);
            }
        }
/// <summary>
/// The wave's index is looked up by reference on every change because the list can shrink or
/// reorder after the handler is attached. A removed wave gives -1 and the event is ignored;
/// otherwise ViewStart takes the bar value and the window for that index is reapplied.
/// </summary>
private sealed class MultiTeeTimeBarClosure { public TeeComparisonWave capturedItem; public WaveTimeBar timeBar; public MainFormV2 owner;
            public void ApplyTimeBarPosition(object sender, System.EventArgs e) {
                int index = owner.teeComparisonWaves.IndexOf(capturedItem);
                if (index < 0) {
                    return;
                }
                capturedItem.ViewStart = timeBar.Value;
                owner.ApplyMultiTeeWindow(index);
            }
        }
/// <summary>
/// Matches series by area name, not by object, because Series.ChartArea stores a name.
/// </summary>
private sealed class ChartAreaSeriesClosure { public System.Windows.Forms.DataVisualization.Charting.ChartArea area;
            public bool IsInArea(System.Windows.Forms.DataVisualization.Charting.Series x) {
                return x.ChartArea == area.Name;
            }
        }
/// <summary>
/// Title names are the prefix plus the index, so g = 3 matches "WaveCompareTitle3".
/// </summary>
private sealed class WaveCompareTitleClosure { public int g;
            public bool IsCompareTitle(System.Windows.Forms.DataVisualization.Charting.Title x) {
                return x.Name == "WaveCompareTitle" + g;
            }
        }
/// <summary>
/// Same naming rule as IsCompareTitle, keyed by quantity instead of g.
/// </summary>
private sealed class WaveCompareQuantityTitleClosure { public int quantity;
            public bool IsQuantityTitle(System.Windows.Forms.DataVisualization.Charting.Title x) {
                return x.Name == "WaveCompareTitle" + quantity;
            }
        }
private sealed class VisibleAreaSeriesClosure { public System.Windows.Forms.DataVisualization.Charting.ChartArea area;
            public bool IsVisibleDataSeriesInArea(System.Windows.Forms.DataVisualization.Charting.Series x) {
                // Excludes disabled series and any series whose name starts with a double
                // underscore, then requires the area name to match.
                return x.Enabled && !x.Name.StartsWith("__") && x.ChartArea == area.Name;
            }
        }
/// <summary>
/// Starts the async-void import. State -1 means running with no pending await, and Start runs
/// MoveNext synchronously until the first load that does not complete at once.
/// </summary>
private void LoadMultiTeeFiles(object sender, System.EventArgs e) {
            var m = new LoadMultiTeeFilesStateMachine { form = this, sender = sender, state = -1, builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create() };
            m.builder.Start(ref m); }
/// <summary>
/// Every value the import needs after a suspension lives in a field. State -1 means running, 0
/// means waiting on a file load, -2 means finished.
/// </summary>
private struct LoadMultiTeeFilesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {

            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainFormV2 form;
            public object sender;
            public int scrollTop;
            public int scrollMax;
            public bool scrollToEndAfterImport;
            public System.Windows.Forms.OpenFileDialog dialog;
            public System.Windows.Forms.Control importButton;
            public System.Collections.Generic.List<string> failures;
            public bool limitReached;
            public int fileIndex;
            public System.Collections.Generic.List<Sample> samples;
            public string baseName;
            public int suffix;
            public TeeComparisonWave wave;
            public MainFormV2.TeeNameClosure nameMatch;
            public System.Func<System.Collections.Generic.List<Sample>> loader;
            public MainFormV2.TeeFileClosure fileMatch;
            public System.Windows.Forms.MethodInvoker scrollToEnd;
            private System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<Sample>> awaiter;

            /// <summary>
            /// On the first pass (state not 0) MoveNext captures the scroll position, shows the
            /// dialog, disables the button and enters the file loop. When a load is still pending,
            /// it stores the awaiter, sets state 0 and returns with runFinally false. On resume,
            /// every "state != 0" guard skips the setup, so control falls straight back to the
            /// await point inside the loop body.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                try {
                    bool runFinally = true;
                    if (this.state != 0) {
                        this.scrollToEnd = null;
                        // AutoScrollPosition.Y is negative when scrolled down, so negating it
                        // gives the offset: -600 becomes 600.
                        this.scrollTop = System.Math.Max(
                            0,
                            -this.form.waveChartViewport.AutoScrollPosition.Y
                        );
                        // Maximum scroll is content height minus visible height, for example 2000
                        // - 700 = 1300, clamped at zero for short content.
                        this.scrollMax = System.Math.Max(
                            0,
                            this.form.waveChartViewport.AutoScrollMinSize.Height -
                                this.form.waveChartViewport.ClientSize.Height
                        );
                        // The view scrolls to the end afterwards if the dedicated import button
                        // started the import, or if the user was within 100 pixels of the bottom:
                        // with scrollMax 1300 the threshold is 1200, so scrollTop 1250 qualifies.
                        this.scrollToEndAfterImport = ReferenceEquals(
                            this.sender,
                            this.form.waveMultiImportButton
                        ) || this.scrollTop >= System.Math.Max(0, this.scrollMax - 100);
                        this.dialog = new System.Windows.Forms.OpenFileDialog();
                        this.dialog.Filter = "遥测记录|*.tee;*.csv|TEE|*.tee|CSV|*.csv";
                        this.dialog.InitialDirectory = System.IO.Path.Combine(
                            this.form.dataDir, "波形"
                        );
                        this.dialog.Multiselect = true;
                        this.dialog.Title = "选择需要对比的 TEE 文件";
                    }
                    // Short-circuit evaluation keeps the dialog from being shown again when
                    // MoveNext resumes.
                    if (this.state == 0 || this.dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        if (this.state != 0) {
                            // A sender that is not a Control leaves importButton null, and every
                            // button update below is then skipped.
                            this.importButton = this.sender as System.Windows.Forms.Control;
                            this.failures = new System.Collections.Generic.List<string>();
                            this.limitReached = false;
                        }
                        try {
                            if (this.state != 0) {
                                if (this.importButton != null) {
                                    this.importButton.Enabled = false;
                                    this.importButton.Text = "正在读取对比文件…";
                                }
                                this.form.waveMultiImportProgress.Minimum = 0;
                                // Maximum is at least 1 so the progress bar always has a non-empty
                                // range.
                                this.form.waveMultiImportProgress.Maximum = System.Math.Max(1, this.dialog.FileNames.Length);
                                this.form.waveMultiImportProgress.Value = 0;
                                this.form.waveMultiImportState.Text = "波形导入中（0/" +
                                    this.dialog.FileNames.Length + "）";
                                this.form.waveMultiImportStatus.Visible = true;
                                this.form.waveMultiImportStatus.BringToFront();
                                // Refresh paints the status panel immediately instead of waiting
                                // for the message loop.
                                this.form.waveMultiImportStatus.Refresh();
                                this.fileIndex = 0;
                            }
                            // On resume state is 0, so the condition holds without re-checking
                            // fileIndex, and the body re-enters at the await.
                            while (this.state == 0 || this.fileIndex < this.dialog.FileNames.Length) {
                                if (this.state != 0) {
                                    this.loader = null;
                                    // A new closure per file keeps each captured path separate
                                    // from the next iteration's.
                                    this.fileMatch = new MainFormV2.TeeFileClosure();
                                    this.fileMatch.owner = this.form;
                                    this.fileMatch.@file = this.dialog.FileNames[this.fileIndex];
                                    this.form.waveMultiImportState.Text = "波形导入中（" + (this.fileIndex + 1) + "/" +
                                        this.dialog.FileNames.Length + "）：" +
                                        System.IO.Path.GetFileName(this.fileMatch.@file);
                                    this.form.waveMultiImportStatus.Refresh();
                                    // A path that is already loaded counts as processed: progress
                                    // advances and the file is skipped without being reported as a
                                    // failure.
                                    if (this.form.teeComparisonWaves.Any(this.fileMatch.MatchesFile)) {
                                        this.form.waveMultiImportProgress.Value =
                                            System.Math.Min(
                                                this.form.waveMultiImportProgress.Maximum,
                                                this.fileIndex + 1
                                            );
                                        this.fileIndex++;
                                        continue;
                                    }
                                    // The limit is checked only for new files. Once it is reached,
                                    // the remaining selections are not read, and limitReached
                                    // triggers the notice after the loop.
                                    if (this.form.teeComparisonWaves.Count >= MaxMultiTeeFiles) {
                                        this.limitReached = true;
                                        break;
                                    }
                                }
                                try {
                                    try {
                                        System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<Sample>> pending;
                                        if (this.state != 0) {
                                            this.nameMatch = new MainFormV2.TeeNameClosure();
                                            this.nameMatch.fileClosure = this.fileMatch;
                                            if (this.loader == null) {
                                                this.loader = new System.Func<System.Collections.Generic.List<Sample>>(this.fileMatch.LoadSamples);
                                            }
                                            // LoadTable runs on the thread pool so the UI stays
                                            // responsive. A task that has already completed
                                            // continues synchronously without suspending.
                                            pending = System.Threading.Tasks.Task.Run(this.loader).GetAwaiter();
                                            if (!pending.IsCompleted) {
                                                this.state = 0;
                                                this.awaiter = pending;
                                                // Schedules MoveNext to run again when the load
                                                // finishes. The TaskAwaiter resumes on the captured
                                                // context, which is the UI thread when this started
                                                // from a WinForms event, and the control updates
                                                // after the await rely on that.
                                                this.builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                                // Prevents the finally blocks from advancing
                                                // progress or re-enabling the button while the load
                                                // is still pending.
                                                runFinally = false;
                                                return;
                                            }
                                        } else {
                                            // Restores the pending awaiter, clears the field, and
                                            // sets state back to -1 so the next file starts a new
                                            // load.
                                            pending = this.awaiter;
                                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<Sample>>);
                                            this.state = -1;
                                        }
                                        // GetResult rethrows any exception from LoadTable; the
                                        // catch below records it for this file and the loop
                                        // continues.
                                        this.samples = pending.GetResult();
                                        // A file with no samples is treated as a failure rather
                                        // than added as an empty wave.
                                        if (this.samples.Count == 0) {
                                            throw new System.IO.InvalidDataException("文件没有有效采样点");
                                        }
                                        this.baseName = System.IO.Path.GetFileNameWithoutExtension(this.fileMatch.@file);
                                        this.nameMatch.displayName = this.baseName;
                                        // Numbering starts at 2: if "flight" is taken the name
                                        // becomes "flight (2)", then "flight (3)", until no
                                        // existing wave has that name.
                                        this.suffix = 2;
                                        while (this.form.teeComparisonWaves
                                                   .Any(this.nameMatch.MatchesDisplayName)) {
                                            this.nameMatch.displayName = this.baseName + " (" + this.suffix++ + ")";
                                        }
                                        this.wave = new TeeComparisonWave();
                                        this.wave.Name = this.nameMatch.displayName;
                                        this.wave.FilePath = this.fileMatch.@file;
                                        this.wave.Samples = this.samples;
                                        // New waves start on quantity 0.
                                        this.wave.Quantity = 0;
                                        this.wave.UserNames = RecordedUserNames.Read(this.fileMatch.@file);
                                        this.form.teeComparisonWaves.Add(
                                            this.wave
                                        );
                                    }
                                    catch (System.Exception exception) {
                                        // Each failure is stored as the file name plus the
                                        // exception message and shown together after the loop.
                                        this.failures.Add(
                                            System.IO.Path.GetFileName(
                                                this.fileMatch.@file
                                            ) + "：" + exception.Message
                                        );
                                    }
                                }
                                finally {
                                    // Progress counts every attempted file, whether it succeeded
                                    // or failed, but not while the machine is suspended.
                                    if (runFinally) {
                                        this.form.waveMultiImportProgress.Value =
                                            System.Math.Min(
                                                this.form.waveMultiImportProgress.Maximum,
                                                this.fileIndex + 1
                                            );
                                    }
                                }
                                this.fileIndex++;
                            }
                            // Selects the last wave, which after a successful import is the most
                            // recently added; the Max keeps an empty list at index 0.
                            this.form.RefreshMultiTeeFileList(System.Math.Max(
                                0,
                                this.form.teeComparisonWaves.Count - 1
                            ));
                            this.form.RebuildMultiTeeChart();
                            if (this.scrollToEndAfterImport && this.form.waveMultiImportButton.Visible) {
                                if (this.scrollToEnd == null) {
                                    this.scrollToEnd = new System.Windows.Forms.MethodInvoker(this.form.ScrollWaveChartBelowImport);
                                }
                                // Posted instead of called directly, so the scroll runs from the
                                // message queue after this pass over the rebuilt chart returns.
                                this.form.BeginInvoke(this.scrollToEnd);
                            }
                            if (this.failures.Count > 0) {
                                StationMessageBox.Show(
                                    "以下文件读取失败：\r\n" + string.Join("\r\n", this.failures),
                                    this.form.Text
                                );
                            }
                            // The limit notice is shown after any failure list, once the chart has
                            // already been rebuilt.
                            if (this.limitReached) {
                                StationMessageBox.Show("为保证大量波形稳定显示，多波形对比最多同时保留 " +
                                    MaxMultiTeeFiles +
                                    " 个文件。可批量删除不需要的文件后继续添加。", this.form.Text);
                            }
                        }
                        finally {
                            // The status is hidden and the button restored only when execution
                            // really leaves this block; a disposed button is left alone.
                            if (runFinally) {
                                this.form.waveMultiImportStatus.Visible = false;
                                if (this.importButton != null && !this.importButton.IsDisposed) {
                                    this.importButton.Enabled = true;
                                    this.importButton.Text = "添加TEE波形";
                                }
                            }
                        }
                    }
                }
                catch (System.Exception exception) {
                    // Any exception that escapes finishes the machine, and the builder reports it
                    // as an async-void failure.
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            /// <summary>
            /// Required by IAsyncStateMachine; it only forwards to the builder.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                this.builder.SetStateMachine(stateMachine);
            }
        }
/// <summary>
/// Timer-driven check of the add-parameter dialog. Ticks before the dialog opens do nothing. The
/// first tick that finds it clicks the add button, and the next tick measures the dialog, stores
/// the outcome in result and closes it.
/// </summary>
private sealed class AddParameterDialogTestClosure { public bool result; public int stage; public MainFormV2 owner;
            public void OnTimerTick(object sender, System.EventArgs e) {
                Form dialog = System.Windows.Forms.Application
                    .OpenForms.Cast<Form>().FirstOrDefault(form =>
                        !ReferenceEquals(form, this.owner) && form.Text == "新增调试参数");
                if (dialog == null) {
                    return;
                }
                // stage advances only on ticks that find the dialog, so the click happens exactly
                // once.
                if (this.stage++ == 0) {
                    Button addButton = MainFormV2.AllControls(dialog).OfType<Button>()
                        .FirstOrDefault(button => button.Text.Contains("添加"));
                    if (addButton != null) {
                        addButton.PerformClick();
                    }
                    return;
                }
                var scroll = MainFormV2.AllControls(dialog).OfType<ThemedVerticalScrollBar>().FirstOrDefault();
                // Expected layout after one add: 2 panels tagged with the four-control tuple, 4
                // type buttons, 2 delete buttons with empty text, and 6 text boxes.
                int panels = MainFormV2.AllControls(dialog).OfType<Panel>().Count(panelControl =>
                    panelControl.Tag is
                        System.Tuple<TextBox, TextBox, TextBox, ComboBox>);
                int rows = MainFormV2.AllControls(dialog).OfType<Button>().Count(button =>
                    button.Text == "浮点型" || button.Text == "整型");
                Button[] deleteButtons = MainFormV2.AllControls(dialog).OfType<Button>()
                    .Where(button => button.AccessibleName == "删除这一组参数").ToArray();
                var boxes = MainFormV2.AllControls(dialog).OfType<TextBox>().ToArray();
                Button[] dialogButtons = MainFormV2.AllControls(dialog).OfType<Button>()
                    .Where(button => button.Text == "+  添加参数" ||
                        button.Text == "确认新增" || button.Text == "取消")
                    .ToArray();
                // True when no visible text box has a pure white background. ToArgb makes named
                // and literal colours compare equal, and an empty set also yields true.
                bool undrawn = MainFormV2.AllControls(dialog)
                    .Where(control => control.Visible && control is TextBoxBase)
                    .All(control => control.BackColor.ToArgb() != Color.White.ToArgb());
                // Every condition must hold; for example, a dialog 930 pixels wide fails the width
                // check alone.
                result = dialog.Width >= 940 && dialog.Height >= 740 &&
                    scroll != null && panels == 2 && rows == 4 &&
                    deleteButtons.Length == 2 &&
                    deleteButtons.All(button => button.Text == "") &&
                    boxes.Length == 6 && boxes.All(box => box.Height >= 32) &&
                    dialogButtons.Length == 3 &&
                    dialogButtons.All(button => button.Height >= 50) &&
                    undrawn;
                // The dialog is closed with Cancel as its result.
                dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
            }
        }
/// <summary>
/// Matches a stored row by name and by a sixth field equal to the row's current colour as an
/// invariant decimal ARGB value; Color.Red is stored as "-65536".
/// </summary>
private sealed class ParameterColorRowClosure { public string name; public MainFormV2 owner;
            public bool MatchesStoredRow(string[] d) {
                return d[0] == name && d.Length >= 6 &&
                    d[5] == owner.parameterRowColors[name].ToArgb()
                               .ToString(CultureInfo.InvariantCulture);
            }
        }
private sealed class RevisitFontCounterClosure { public int revisitFontChanges; public MainFormV2 owner;
            public void CountRevisitFontChange(object sender, System.EventArgs e) {
                ++revisitFontChanges;
            }
        }
/// <summary>
/// Counts font-change events. The link to the revisit counter keeps both counts reachable from one
/// closure.
/// </summary>
private sealed class FontCounterClosure { public MainFormV2.RevisitFontCounterClosure revisitClosure; public int fontChanges;
            public void CountFontChange(object sender, System.EventArgs e) {
                ++fontChanges;
            }
        }
/// <summary>
/// Membership tests use a linear search of the list. ContainsLiveControl also rejects controls that
/// have been disposed.
/// </summary>
private sealed class ControlSetClosure { public System.Collections.Generic.List<System.Windows.Forms.Control> all;
            public bool ContainsLiveControl(System.Windows.Forms.Control control) {
                return all.Contains(control) && !control.IsDisposed;
            }
            public bool ContainsTextBox(System.Windows.Forms.TextBox control) {
                return all.Contains(control);
            }
            public bool ContainsCheckBox(System.Windows.Forms.CheckBox control) {
                return all.Contains(control);
            }
        }
private sealed class GroupLabelClosure { public System.Windows.Forms.TableLayoutPanel group;
            /// <summary>
            /// Accepts only labels placed in column 0 that span a single column.
            /// </summary>
            public bool IsFirstColumnLabel(System.Windows.Forms.Label control) {
                return this.group.GetPositionFromControl(control).Column == 0 &&
                    this.group.GetColumnSpan(control) == 1;
            }
        }
/// <summary>
/// Retries the attach on each tick until it succeeds or 8 ticks have passed, then stops and
/// disposes the timer.
/// </summary>
private sealed class HcPcAttachClosure { public System.Windows.Forms.Timer attachTimer; public int attempts; public MainFormV2 owner;
            public void OnAttachTimerTick(object sender, System.EventArgs e) {
                ++attempts;
                if (owner.TryAttachHcPc() || attempts >= 8) {
                    attachTimer.Stop();
                    attachTimer.Dispose();
                }
            }
        }
/// <summary>
/// Snapshot of the payload, the port object and the serial generation taken when the send began.
/// </summary>
private sealed class CustomBoardTextSendClosure {
            public byte[] payload;
            public System.IO.Ports.SerialPort target;
            public int generation;
            public MainFormV2 owner;

            /// <summary>
            /// Runs on the thread pool. Under serialCommandLock it checks again that the connection
            /// is unchanged since the snapshot: same generation and port object, port still open,
            /// and no connect, reconnect or parameter send in progress. Otherwise it throws so the
            /// UI reports a failure. Holding the lock serialises this write with other code that
            /// takes the same lock.
            /// </summary>
            public void WritePayload() {
                lock (this.owner.serialCommandLock) {
                    if (this.generation != this.owner.serialGeneration || !System.Object.ReferenceEquals(this.target, this.owner.serial) || !this.target.IsOpen || this.owner.connectionAttempting || this.owner.reconnectScheduled || this.owner.parameterSendBusy)
                        throw new System.InvalidOperationException("连接状态已变化或正在调参，本次文字未发送。");
                    this.target.Write(this.payload, 0, this.payload.Length);
                }
            }
        }
        /// <summary>
        /// Starts the async-void send; state -1 means running with no pending await.
        /// </summary>
        private void SendCustomBoardText(object sender, System.EventArgs e) {
            var m = new SendCustomBoardTextStateMachine { form = this, sender = sender, state = -1, builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create() };
            m.builder.Start(ref m); }
        private struct SendCustomBoardTextStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainFormV2 form;
            public object sender;
            public System.Windows.Forms.Button button;
            public string portName; public string text; public MainFormV2.CustomBoardTextSendClosure send;
            private System.Runtime.CompilerServices.TaskAwaiter awaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
            try {
                bool runFinally = true;
                // While a send is already in progress the whole handler does nothing; on resume,
                // state 0 bypasses this flag check.
                if (this.state == 0 || !this.form.customBoardTextSending) {
                    if (this.state != 0)
                        this.button = this.sender as System.Windows.Forms.Button;
                    try {
                        try {
                            System.Runtime.CompilerServices.TaskAwaiter pending;
                            if (this.state != 0) {
                                this.send = new MainFormV2.CustomBoardTextSendClosure();
                                this.send.owner = this.form;
                                this.send.payload = MainFormV2.EncodeCustomBoardText(this.form.customBoardText.Text);
                                // Busy connection states are rejected before anything is written;
                                // the inner catch shows the message, and the finally still clears
                                // the flag and re-enables the button.
                                if (this.form.connectionAttempting || this.form.reconnectScheduled || this.form.parameterSendBusy)
                                    throw new System.InvalidOperationException("正在连接、重连或发送参数，请稍后发送文字。");
                                // The generation and port captured here let WritePayload detect a
                                // reconnect that happens before the write.
                                this.send.target = this.form.serial;
                                this.send.generation = this.form.serialGeneration;
                                if (!this.send.target.IsOpen)
                                    throw new System.InvalidOperationException("请先连接 COM 串口；文字发送使用地面站直连串口。");
                                this.portName = this.send.target.PortName;
                                this.text = this.form.customBoardText.Text;
                                // The flag is set only after every check has passed and is cleared
                                // in the finally.
                                this.form.customBoardTextSending = true;
                                if (this.button != null)
                                    this.button.Enabled = false;
                                this.form.customBoardTextState.Text = "正在发送到 " + this.portName + "…";
                                pending = System.Threading.Tasks.Task.Run(new System.Action(this.send.WritePayload)).GetAwaiter();
                                if (!pending.IsCompleted) {
                                    this.state = 0;
                                    this.awaiter = pending;
                                    this.builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                    runFinally = false;
                                    return;
                                }
                            } else {
                                pending = this.awaiter;
                                this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                                this.state = -1;
                            }
                            // Rethrows any exception from WritePayload into the catch below.
                            pending.GetResult();
                            // The form may have started closing during the write, so UI updates
                            // are skipped in that case.
                            if (!this.form.formClosing && !this.form.IsDisposed) {
                                this.form.customBoardTextState.Text = "已写入 " + this.portName + "（" + this.send.payload.Length + " 字节，含行尾）；板端未确认。";
                                this.form.customBoardTextState.ForeColor = this.form.cyan;
                                this.form.AppendCommunicationLog("自定义文字已写入 " + this.portName + "（UTF-8 / CRLF）：" + this.text + "；板端未确认。");
                            }
                        }
                        catch (System.Exception ex) {
                            if (!this.form.formClosing && !this.form.IsDisposed) {
                                this.form.customBoardTextState.Text = "文字发送失败：" + ex.Message;
                                this.form.customBoardTextState.ForeColor = System.Drawing.Color.OrangeRed;
                                this.form.AppendCommunicationLog(this.form.customBoardTextState.Text);
                            }
                        }
                    }
                    finally {
                        // Skipped while the write is pending, so the button stays disabled until
                        // the send completes or fails.
                        if (runFinally) {
                            this.form.customBoardTextSending = false;
                            if (this.button != null && !this.button.IsDisposed)
                                this.button.Enabled = true;
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                // An exception that escapes ends the machine and is reported through the builder.
                this.state = -2;
                this.builder.SetException(ex);
                return;
            }
            this.state = -2;
            this.builder.SetResult();
        }
        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
            this.builder.SetStateMachine(stateMachine);
        } }
/// <summary>
/// Keeps rows that are not in the moving set, using a linear search per row.
/// </summary>
private sealed class MovingRowsClosure { public System.Collections.Generic.List<System.Windows.Forms.DataGridViewRow> moving;
            public bool IsNotMoving(System.Windows.Forms.DataGridViewRow row) {
                return !moving.Contains(row);
            }
        }
/// <summary>
/// Shares one TabControl reference among the transition handlers.
/// </summary>
private sealed class TabControlClosure { public System.Windows.Forms.TabControl tabs; }
private sealed partial class TabTransitionClosure { public TabTransitionState state; public MainFormV2.TabControlClosure tabClosure; public MainFormV2 owner; }
private sealed partial class ParameterReorderScope { 
/// <summary>
/// Shared state for drag-reordering rows in the parameter grid: drag start point, whether a drag
/// may begin, the target drop position, and callbacks for refresh, insert, move and hit-testing.
/// </summary>
public System.Windows.Forms.Form dialog; public System.Windows.Forms.DataGridView grid; public System.Action refresh; public System.Action<System.Collections.Generic.List<System.Windows.Forms.DataGridViewRow>, int> insert; public System.Action<int> move; public System.Drawing.Point start; public bool canDrag; public int dropPosition; public System.Func<System.Drawing.Point, int> positionAt; public MainFormV2 owner;
            /// <summary>
            /// Writes 1-based positions into the "Position" column in the current row order, so
            /// three rows read 1, 2, 3 after any reorder.
            /// </summary>
            public void RenumberPositions() {
                int index = 0;
                while (index < this.grid.Rows.Count) {
                    this.grid.Rows[index].Cells["Position"].Value = 1 + index;
                    ++index;
                }
            }
        }
    }
}
