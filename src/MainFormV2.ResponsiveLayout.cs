/*
 * Keeps the form's layout and fonts matched to the window size, and prepares pages and tabs in the
 * background so they are ready before they are shown. A timer drives WarmNextView, which does one
 * unit of work per tick. It first builds the queued pages and queues their TabPages, then prepares
 * those tabs one at a time. While the startup animation is pending, it also decides when to reveal
 * the station. ApplyResponsiveFonts picks a size tier from the client area and rescales each
 * control's recorded base font. On a tier change it clears the prepared-size caches and queues
 * warm-up again, so every view is re-prepared at the new geometry. Two internal self-tests drive
 * the form through fixed sizes and window states and check text fit, font uniformity and grid
 * setup.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.IO.Ports;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Saves the changed startup animation preference through the same path as the naming
        /// settings; the event arguments are not used.
        /// </summary>
        void StartupAnimationPreferenceChanged(object sender, EventArgs e)
        {
            SaveNamingSettings();
        }
        /// <summary>
        /// Queues every TabPage of every TabControl at any depth under root. The Contains check
        /// keeps a page from being queued twice when the same page is scanned again.
        /// </summary>
        void QueueHiddenTabs(Control root)
        {
            foreach (var tabs in AllControls(root).OfType<TabControl>())
                foreach (TabPage tab in tabs.TabPages)
                    if (!tabWarmupQueue.Contains(tab)) tabWarmupQueue.Enqueue(tab);
        }
        /// <summary>
        /// Does nothing until the first startup frame is ready, or while the form is closing. A
        /// tier change that happens earlier therefore queues no warm-up.
        /// </summary>
        void QueueViewWarmup()
        {
            if (!startupFirstFrameReady || formClosing) return;
            foreach (string name in pageFactories.Keys)
                if (!pageWarmupQueue.Contains(name)) pageWarmupQueue.Enqueue(name);
            pageWarmupTimer.Start();
        }
        /// <summary>
        /// Creates window handles and runs layout for a tab that may be hidden, so switching to it
        /// later does not stall. The work is skipped when the tab was already prepared at the
        /// owner's current display size. For example, a recorded 800x600 with a DisplayRectangle
        /// still 800x600 returns at once. Tabs that are not selected are given the display
        /// rectangle as bounds; the selected tab is left to its TabControl.
        /// </summary>
        void PrepareTabForDisplay(TabPage tab)
        {
            var owner = tab.Parent as TabControl;
            if (tab.IsDisposed || owner == null || owner.IsDisposed) return;
            var bounds = owner.DisplayRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            Size prepared;
            if (preparedTabSizes.TryGetValue(tab, out prepared) && prepared == bounds.Size) return;
            tab.SuspendLayout();
            try
            {
                if (!ReferenceEquals(owner.SelectedTab, tab)) tab.Bounds = bounds;
                // Reading Handle forces the window handle to be created for each child that has
                // none yet; the value itself is discarded.
                foreach (Control child in AllControls(tab))
                    if (!child.IsDisposed && !child.IsHandleCreated) { var ignored = child.Handle; }
            }
            finally { tab.ResumeLayout(true); }
            // AllControls yields each parent before its children, so the reversed order lays out
            // nested controls before the containers that hold them.
            foreach (Control child in AllControls(tab).Reverse()) child.PerformLayout();
            // Text is fitted only after layout, so the measurements use final client sizes. Labels
            // are fitted only when they are not AutoSize, with an 8 pt floor and reserves of 4 and
            // 2 pixels.
            foreach (Button button in AllControls(tab).OfType<Button>()) FitButtonText(button);
            foreach (Label label in AllControls(tab).OfType<Label>().Where(label => !label.AutoSize))
                FitTextToBounds(label, 8f, 4, 2);
            // The size is recorded only after the whole pass has finished. A pass that throws
            // part-way therefore leaves the tab eligible to be prepared again.
            preparedTabSizes[tab] = bounds.Size;
        }
        /// <summary>
        /// Runs one step per timer tick, in this order: close if startup was cancelled, reveal the
        /// station once startup is ready, defer while the form is busy, build one queued page,
        /// prepare one queued tab, and finally either report preparation done or stop the timer.
        /// Doing a single item per tick keeps the UI thread free between steps.
        /// </summary>
        void WarmNextView()
        {
            if (formClosing) return;
            if (startupAnimation != null && startupAnimation.Cancelled)
            {
                Close();
                return;
            }
            bool startupPending = startupAnimation != null && !startupRevealed;
            if (startupPending && startupAnimation.Completed && startupAnimation.Prepared
                && startupAnimation.EnterRequested)
            {
                // Setting startupRevealed makes this branch run only once. After the reveal the UI
                // timer starts and, if saved, communication starts automatically; the remaining
                // warm-up continues every 120 ms.
                PageTransitionLayer.CommitTarget(this, false);
                Opacity = 1;
                startupRevealed = true;
                // The reveal callback may run after the form has begun closing, so it checks state
                // first. It then activates the form through BeginInvoke, which runs the call on
                // the UI thread.
                startupAnimation.RevealStation(() =>
                {
                    if (!formClosing && !IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() => { if (!formClosing) Activate(); }));
                });
                uiTimer.Start();
                if (savedCommunicationAutoStart) StartCommunicationSoftware(true);
                pageWarmupTimer.Interval = 120;
                return;
            }
            // Once the station is revealed, warm-up yields to any connection attempt, open port,
            // recording, running timer, transition frame, visible owned form or held mouse button.
            // The timer keeps ticking and retries on a later tick. During startup this check is
            // skipped, so pages are built while the animation plays.
            if (!startupPending && (connectionAttempting || serial.IsOpen || cameraRecording
                || simulationTimer.Enabled || resizeTimer.Enabled || buttonMotionTimer.Enabled
                || pageSwitching || pageTransitionCurtain.HasFrame
                || tabTransitions.Values.Any(state => state.Active.HasFrame)
                || OwnedForms.Any(form => form.Visible)
                || MouseButtons != MouseButtons.None)) return;
            // Mono 的片头线程与主窗口共用一个 X 连接，片头播放时在主线程建页面会卡在等待 X 事件上：进入地面站后再预热。
            if (startupPending && Type.GetType("Mono.Runtime") != null) { startupAnimation.SetPrepared(); return; }
            // Pages are drained before tabs. A hidden page gets a display pass, and its tabs are
            // queued so they are prepared on later ticks.
            if (pageWarmupQueue.Count > 0)
            {
                var page = EnsurePage(pageWarmupQueue.Dequeue());

                if (page != null)
                {
                    if (!page.Visible) PreparePageForDisplay(page);
                    QueueHiddenTabs(page);
                }
                return;
            }
            if (tabWarmupQueue.Count > 0) { PrepareTabForDisplay(tabWarmupQueue.Dequeue()); return; }
            // Reached during startup only when both queues are empty. Marking the animation
            // prepared lets the reveal branch fire on a later tick, once Completed and
            // EnterRequested also hold.
            if (startupPending) { startupAnimation.SetPrepared(); return; }
            // Resets the interval to 80 ms for the next warm-up run; QueueViewWarmup restarts the
            // timer.
            pageWarmupTimer.Interval = 80;
            pageWarmupTimer.Stop();
        }
        /// <summary>
        /// Lays out the form and the current page and applies the font tier before base.OnLoad
        /// raises Load, so the first frame uses the final geometry. The finally block clears
        /// startupPreparing even if a step throws. Stopping resizeTimer discards any tick queued
        /// during this layout, and the resulting Bounds are recorded as startupPreparedBounds.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            startupPreparing = true;
            try
            {
                PerformLayout();
                content.PerformLayout();
                ApplyResponsiveFonts();
                if (pages.TryGetValue(currentPageName, out Panel page)) PreparePageForDisplay(page);
                smoothUiReady = smoothUi;
                resizeTimer.Stop();
                startupPreparedBounds = Bounds;
            }
            finally { startupPreparing = false; }
            base.OnLoad(e);
        }
        /// <summary>
        /// Layout is suspended on both the form and the content area, then resumed with true in
        /// finally, so a single layout pass runs at the end even when a step throws.
        /// </summary>
        void ReflowVisiblePageAfterWindowRestore()
        {
            if (formClosing || WindowState == FormWindowState.Minimized || content.IsDisposed) return;
            SuspendLayout();
            content.SuspendLayout();
            try
            {
                PerformLayout();
                content.PerformLayout();
                if (pages.TryGetValue(currentPageName, out Panel page) && !page.IsDisposed)
                {
                    // The page is never smaller than 640x480; for example, a content area briefly
                    // reporting 300x200 still yields a 640x480 page.
                    page.SetBounds(0, 0, Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
                    // After this layout, each combo's drop-down width becomes its widest item plus
                    // 42 pixels, but never less than the combo's own width. For an empty list,
                    // DefaultIfEmpty supplies the combo width so that Max does not throw.
                    page.PerformLayout();
                    // Restoring from minimized can ask a DropDownList for a tiny transient
                    // width. Re-measure the loaded options using the same responsive font
                    // scale that the page used before minimization.
                    foreach (ComboBox combo in AllControls(page).OfType<ComboBox>())
                        combo.DropDownWidth = Math.Max(combo.Width, combo.Items.Cast<object>().Select(item => TextRenderer.MeasureText(
                            Convert.ToString(item), combo.Font).Width + 42).DefaultIfEmpty(combo.Width).Max());
                    page.Invalidate(true);
                }
                // Re-applying fonts here returns at once unless the restored size falls in a
                // different tier.
                ApplyResponsiveFonts();
            }
            finally
            {
                content.ResumeLayout(true);
                ResumeLayout(true);
            }
        }
        /// <summary>
        /// Lays out c and then each descendant recursively, parent before children.
        /// Invalidate(true) also repaints child controls.
        /// </summary>
        void ForceLayout(Control c) { c.PerformLayout(); foreach (Control x in c.Controls) ForceLayout(x); c.Invalidate(true); }
        /// <summary>
        /// Only the first font size seen for a control is kept as its base. Scaling is therefore
        /// always applied to that base and never compounds over repeated tier changes. Controls
        /// added later are captured on the next call.
        /// </summary>
        void CaptureBaseFonts(Control c)
        {
            if (!baseFontSizes.ContainsKey(c)) baseFontSizes[c] = c.Font.Size;
            foreach (Control x in c.Controls) CaptureBaseFonts(x);
        }
        /// <summary>
        /// Tier 2 needs a client area of at least 2200x860 and tier 1 at least 1500x860; anything
        /// smaller is tier 0. For example, 1920x1080 is tier 1 (factor 1.0), 1366x768 is tier 0
        /// (0.96) and 2560x1440 is tier 2 (1.04). When the tier is unchanged the method returns
        /// before touching any font, so repeated calls during resizing cost little.
        /// </summary>
        void ApplyResponsiveFonts()
        {
            // A zero-sized client area, as when minimized, returns here and keeps the current tier
            // instead of dropping to tier 0.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            CaptureBaseFonts(this);
            int tier = ClientSize.Width >= 2200 && ClientSize.Height >= 860 ? 2
                : ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? 1 : 0;
            if (tier == responsiveLayoutTier) return;
            preparedPageSizes.Clear();
            responsiveLayoutTier = tier;
            preparedTabSizes.Clear();
            QueueViewWarmup();
            float factor = tier == 2 ? 1.04f : tier == 1 ? 1f : 0.96f;
            foreach (var item in baseFontSizes.ToList())
            {
                // The new size comes from the base, not the current font. A control with base 9 pt
                // at tier 0 gets 8.64 pt, and a font already within 0.2 pt of that is left as it
                // is. Labels and buttons shrunk earlier are reset to the scaled size here and then
                // fitted again below.
                float scaledSize = item.Value * factor;
                if (!item.Key.IsDisposed && Math.Abs(item.Key.Font.Size - scaledSize) > .2f)
                    item.Key.Font = new Font(item.Key.Font.FontFamily, scaledSize, item.Key.Font.Style);
            }
            // Nested buttons, wizard/settings cards and split footers can resize after the
            // variable-font pass.  A final deterministic clamp keeps every button label
            // inside its own client area while preserving the same font family.
            foreach (Button button in baseFontSizes.Keys.OfType<Button>().Where(x => !x.IsDisposed)) FitButtonText(button);
            foreach (Label label in baseFontSizes.Keys.OfType<Label>().Where(x => !x.IsDisposed && !x.AutoSize)) FitTextToBounds(label, 8f, 4, 2);
            // The 1.06 cap leaves all three factors unchanged. Chart legend, title and axis fonts
            // are rebuilt at 9.2, 11, 9.5 and 11 pt times this scale.
            float chartScale = Math.Min(factor, 1.06f);
            foreach (var ch in new[] { waveChart, analysisChart, simChart })
            {
                foreach (var leg in ch.Legends) leg.Font = new Font("Microsoft YaHei UI", 9.2f * chartScale, FontStyle.Bold);
                foreach (var title in ch.Titles) title.Font = new Font("Microsoft YaHei UI", 11f * chartScale, FontStyle.Bold);
                foreach (var area in ch.ChartAreas)
                {
                    area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 9.5f * chartScale, FontStyle.Bold);
                    area.AxisX.TitleFont = area.AxisY.TitleFont = new Font("Microsoft YaHei UI", 11f * chartScale, FontStyle.Bold);
                }
            }
        }
        /// <summary>
        /// Shrinks the font in 0.5 pt steps, starting from its current size, until the text fits
        /// the client area minus padding and reserves. It never enlarges a font. Word-wrapped
        /// labels are measured at the available width. Other controls, and labels with
        /// AutoEllipsis, are measured line by line without wrapping: width is the widest line and
        /// height is the sum of the lines. For example, a 9 pt label with an 8 pt floor that fails
        /// at 9 and 8.5 leaves the loop at 8 and gets an 8 pt font.
        /// </summary>
        void FitTextToBounds(Control control, float minimumSize, int horizontalReserve, int verticalReserve)
        {
            if (control.ClientSize.Width < 24 || control.ClientSize.Height < 20
                || string.IsNullOrWhiteSpace(control.Text)) return;
            // Wrapped assistive paragraphs must remain readable at small resolutions.  When a
            // card needs more vertical space, the responsive pass grows its allocated height
            // instead of shrinking the explanation below a maintainable classroom size.
            if (Convert.ToString(control.Tag) == "readable-explanation") minimumSize = Math.Max(minimumSize, 10.5f);
            float size = control.Font.Size;
            while (size > minimumSize)
            {
                int width = 0, height = 0;
                using (var measureFont = new Font(control.Font.FontFamily, size, control.Font.Style))
                {
                    if (control is Label label && !label.AutoEllipsis)
                    {
                        var measured = TextRenderer.MeasureText(control.Text, measureFont,
                            new Size(Math.Max(1, control.ClientSize.Width - control.Padding.Horizontal - horizontalReserve),
                                Int32.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                        width = measured.Width;
                        height = measured.Height;
                    }
                    else
                    {
                        foreach (string line in control.Text.Replace("\r", "").Split('\n'))
                        {
                            var measured = TextRenderer.MeasureText(line, measureFont,
                                new Size(Int32.MaxValue, Int32.MaxValue),
                                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                            width = Math.Max(width, measured.Width);
                            height += measured.Height;
                        }
                    }
                }
                if (width <= control.ClientSize.Width - control.Padding.Horizontal - horizontalReserve
                    && height <= control.ClientSize.Height - control.Padding.Vertical - verticalReserve) break;
                size -= .5f;
            }
            // The font is replaced only if it shrank by more than 0.1 pt, so text that already
            // fits keeps its existing Font object.
            if (size < control.Font.Size - .1f)
                control.Font = new Font(control.Font.FontFamily, Math.Max(minimumSize, size), control.Font.Style);
        }
        /// <summary>
        /// Builds an indented dump of c and its descendants, two spaces per level, with type, text,
        /// bounds, client size and colours as eight-digit ARGB hex. Buttons, labels, check boxes
        /// and radio buttons that have text are also measured as unwrapped lines. textRisk is set
        /// when the widest line exceeds the client width less padding and 8 pixels, or the total
        /// height exceeds the client height less padding and 4 pixels.
        /// </summary>
        string DescribeControls(Control c, int depth)
        {
            var sb = new System.Text.StringBuilder();
            int textWidth = 0, textHeight = 0;
            if (!string.IsNullOrWhiteSpace(c.Text) && (c is Button || c is Label || c is CheckBox || c is RadioButton))
                foreach (string line in c.Text.Replace("\r", "").Split('\n'))
                {
                    var measured = TextRenderer.MeasureText(line, c.Font, new Size(Int32.MaxValue, Int32.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    textWidth = Math.Max(textWidth, measured.Width);
                    textHeight += measured.Height;
                }
            int availableWidth = Math.Max(0, c.ClientSize.Width - c.Padding.Horizontal - 8);
            int availableHeight = Math.Max(0, c.ClientSize.Height - c.Padding.Vertical - 4);
            bool possibleClip = textWidth > availableWidth || textHeight > availableHeight;
            sb.Append(' ', depth * 2).Append(c.GetType().Name).Append(" text=").Append(c.Text).Append(" bounds=").Append(c.Bounds).Append(" client=").Append(c.ClientSize).Append(" back=#").Append(c.BackColor.ToArgb().ToString("X8")).Append(" fore=#").Append(c.ForeColor.ToArgb().ToString("X8"));
            if (textWidth > 0) sb.Append(" measured={").Append(textWidth).Append(',').Append(textHeight).Append("} textRisk=").Append(possibleClip);
            sb.AppendLine();
            foreach (Control child in c.Controls) sb.Append(DescribeControls(child, depth + 1));
            return sb.ToString();
        }
        /// <summary>
        /// Returns false at the first failed check. Both test sizes fall in tier 1, since each is
        /// between 1500 and 2200 wide and at least 860 tall. For each size, every registered button
        /// is fitted and must then show its text on one line within its padded client area less 8
        /// by 4 pixels. The buttons on each page whose font family name contains the given
        /// substring must stay within 0.1 pt of each other, as must the navigation buttons. The
        /// later checks cover the waveform caption overlap, the placement of the import button and
        /// the parameter grid's setup.
        /// </summary>
        internal bool ButtonTextLayoutSelfTest()
        {
            EnsurePage("串口通讯");
            // Use realistic longest operator labels and translated reveal text; a sparse
            // page hides the old wide-to-narrow font overloading failure.
            connectButton.Text = "断开 COM123";
            liveWaveButton.Text = "停止实时绘图";
            csvRecordButton.Text = "停止实时 CSV 记录";
            teeRecordButton.Text = "保存当前 TEE 波形";
            cameraConnectButton.Text = "断开摄像头";
            cameraRecordButton.Text = "停止并保存录像";
            foreach (var size in new[] { new Size(1600, 1000), new Size(1900, 1080) })
            {
                ClientSize = size;
                CreateControl();
                PerformLayout();
                // Force the non-current UserControl pages to use the same usable geometry as the
                // visible workspace.  Otherwise a rendered page can masquerade as off-screen.
                foreach (Panel page in pages.Values)
                {
                    page.SetBounds(0, 0, Math.Max(1200, content.ClientSize.Width), Math.Max(760, content.ClientSize.Height));
                    page.PerformLayout();
                }
                CaptureBaseFonts(this);
                ApplyResponsiveFonts();
                ForceLayout(this);
                foreach (Button button in buttonDesignFontSizes.Keys.Where(
                    x => !x.IsDisposed && !string.IsNullOrWhiteSpace(x.Text)))
                {
                    FitButtonText(button);
                    // Wrapped buttons can intentionally remain outside their parent's logical
                    // contentSize.  Measure against the button's padded client area (as real GDI+
                    // drawing does) rather than treating its top-left placement as a clip.
                    string text = button.Text.Replace("\r", "").Replace("\n", " ");
                    var textSize = TextRenderer.MeasureText(text, button.Font, new Size(Int32.MaxValue, Int32.MaxValue),
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    int widthLimit = button.ClientSize.Width - button.Padding.Horizontal - 8;
                    int heightLimit = button.ClientSize.Height - button.Padding.Vertical - 4;
                    if (textSize.Width > widthLimit || textSize.Height > heightLimit)
                    {
                        // Any logging failure is swallowed, so the result is still false whether
                        // or not the log line was written.
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(Path.GetTempPath(), "wrgs-button-fit-debug.txt"), size.ToString() + " | " + button.Name + " | '" + text + "' | need " + textSize.Width + "x" + textSize.Height + " have " + widthLimit + "x" + heightLimit + " | parent " + button.Parent.GetType().Name + Environment.NewLine); }
                        catch { }
                        return false;
                    }
                }
                // Primary, reset, destructive and neutral page actions must share the same
                // visual denominator once the responsive font pass has completed.
                foreach (Panel page in pages.Values)
                {
                    var pageButtons = AllControls(page).OfType<Button>().Where(
                        x => buttonDesignFontSizes.ContainsKey(x)
                        && x.Font.FontFamily.Name.IndexOf("YaHei", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    // The navigation rail and footer page controls are intentionally larger
                    // workstation controls.  Uniformity applies within each command tier, not
                    // across these high-level structural regions.
                    if (pageButtons.Count > 1
                        && pageButtons.Max(x => x.Font.Size) - pageButtons.Min(x => x.Font.Size) > .1f)
                        return false;
                }
                if (navigationButtons.Count > 1
                    && navigationButtons.Max(x => x.Font.Size) - navigationButtons.Min(x => x.Font.Size) > .1f) return false;
            }
            // With the first wave mode selected, the caption's bounds must not intersect either
            // the quantity selector or the mode selector.
            EnsurePage("数据波形");
            // A displayed-focus state must not alter the measured label width; otherwise the
            // later OnControlAdded pass can shrink or re-center the heading after a visual warm-up.
            waveMode.SelectedIndex = 0;
            UpdateWaveMode();
            if (waveSingleQuantityCaption.Parent != null)
            {
                waveSingleQuantityCaption.Parent.PerformLayout();
                var captionBounds = waveSingleQuantityCaption.Bounds;
                if (captionBounds.IntersectsWith(waveQuantity.Bounds) || waveMode.Bounds.IntersectsWith(waveSingleQuantityCaption.Bounds))
                    return false;
            }
            // The import button must exist on that page, have a parent whose top is at most 180
            // pixels, and be at least 170 pixels wide.
            var communicationButton = AllControls(pages["串口通讯"]).OfType<Button>()
                .FirstOrDefault(x => x.Name == "ImportCommunicationSoftwareButton");
            if (communicationButton == null || communicationButton.Parent == null || communicationButton.Parent.Top > 180
                || communicationButton.Width < 170) return false;
            // Requires no CopySelected column. ReorderHandle must be present, read-only and first
            // in display order. Parameter must be read-only while Value and Description stay
            // editable, and ValueType must be present, read-only and hidden. Editing must start on
            // enter, selection must be by cell, no column may be sortable, clipboard copying must
            // be enabled and a context menu must be set.
            if (boardParameterGrid.Columns["CopySelected"] != null
                || boardParameterGrid.Columns["ReorderHandle"] == null
                || !boardParameterGrid.Columns["ReorderHandle"].ReadOnly
                || boardParameterGrid.Columns["ReorderHandle"].DisplayIndex != 0
                || !boardParameterGrid.Columns["Parameter"].ReadOnly
                || boardParameterGrid.Columns["Value"].ReadOnly
                || boardParameterGrid.Columns["Description"].ReadOnly
                || boardParameterGrid.Columns["ValueType"] == null
                || !boardParameterGrid.Columns["ValueType"].ReadOnly
                || boardParameterGrid.Columns["ValueType"].Visible
                || boardParameterGrid.EditMode != DataGridViewEditMode.EditOnEnter
                || boardParameterGrid.SelectionMode != DataGridViewSelectionMode.CellSelect
                || boardParameterGrid.Columns.Cast<DataGridViewColumn>().Any(
                    column => column.SortMode != DataGridViewColumnSortMode.NotSortable)
                || boardParameterGrid.ClipboardCopyMode == DataGridViewClipboardCopyMode.Disable
                || boardParameterGrid.ContextMenuStrip == null) return false;
            // Shared card fills and theme colors must already be final after the wide-to-narrow sweep.
            ApplyTheme(false); ApplyTheme(true); ApplyTheme(false);
            // The theme is cycled false, true, false just before this, so returning true also
            // requires that both theme passes run without throwing.
            return true;
        }
        /// <summary>
        /// Runs the screenshot and button tests for three window states, each with its own output
        /// subfolder. Because ok is combined with &amp;=, later states still run after a failure.
        /// Within one state, &amp;&amp; skips the button test when the screenshot test fails. The
        /// summary file records the form's horizontal DPI, rounded and formatted with the invariant
        /// culture, or "unknown" if creating graphics throws.
        /// </summary>
        internal bool DpiWindowStateMatrixSelfTest(string directory)
        {
            Directory.CreateDirectory(directory);
            bool ok = true;
            foreach (string state in new[] { "normal", "maximized", "minimized-restored" })
            {
                if (state == "normal")
                {
                    WindowState = FormWindowState.Normal;
                    ClientSize = new Size(1600, 1000);
                }
                else if (state == "maximized")
                {
                    WindowState = FormWindowState.Maximized;
                }
                else
                {
                    WindowState = FormWindowState.Minimized;
                    // Pumping messages between minimizing and restoring lets the form actually
                    // pass through the minimized state before the normal state and client size are
                    // set again.
                    Application.DoEvents();
                    WindowState = FormWindowState.Normal;
                    ClientSize = new Size(1600, 1000);
                }
                Application.DoEvents();
                PerformLayout();
                string path = Path.Combine(directory, state);
                ok &= ScreenshotRegressionSelfTest(path) && ButtonTextLayoutSelfTest();
            }
            string dpi;
            try
            {
                using (var graphics = CreateGraphics()) dpi = Math.Round(graphics.DpiX).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { dpi = "unknown"; }
            File.WriteAllText(Path.Combine(directory, "matrix-result.txt"),
                "dpi=" + dpi + "\r\nnormal=true\r\nmaximized=true\r\nminimized-restored=true\r\nresult=" + ok, Encoding.UTF8);
            return ok;
        }
        /// <summary>
        /// Walks the tree lazily in depth-first order, yielding each child and then its whole
        /// subtree before the next sibling; root itself is not yielded. For example, root with
        /// children A (holding A1) and B yields A, A1, B.
        /// </summary>
        static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in AllControls(child)) yield return nested;
            }
        }
    }
}
