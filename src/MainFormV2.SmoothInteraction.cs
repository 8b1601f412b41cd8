/*
 * Prepares pages for display, handles keyboard shortcuts, styles navigation and tabs, and runs the
 * animations for button colours and the toast. Pages are resized, given window handles, rescaled
 * for fonts and fitted for text once per content size; preparedPageSizes keeps those sizes.
 * InitializeSmoothInteractions must run before the button and toast helpers are used. It wires the
 * shared buttonMotions map, the two 15 ms timers and the toast controls that the later methods
 * read and write. The self-test methods drive the real shortcut, page, theme and model-loading
 * paths and report whether they pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        /// <summary>
        /// Skips all work when this page was last prepared at the same target size. The target is
        /// the content client size with a floor of 640x480, so a 500x400 content area prepares the
        /// page at 640x480.
        /// </summary>
        private void PreparePageForDisplay(Panel page) {
            Size targetSize = new Size(Math.Max(640, content.ClientSize.Width), Math.Max(480, content.ClientSize.Height));
            Size prepared;
            if (preparedPageSizes.TryGetValue(page, out prepared) && prepared == targetSize) return;
            // When this environment variable names a file, start and end markers plus elapsed
            // milliseconds are appended to it. Write failures are ignored so timing never breaks
            // display.
            string reportPath = Environment.GetEnvironmentVariable("GROUNDSTATION_PAGE_PERF_REPORT");
            Stopwatch prepareClock = Stopwatch.StartNew();
            if (!String.IsNullOrEmpty(reportPath)) { try { File.AppendAllText(reportPath, "prepare-start " + pages.First(pair => pair.Value == page).Key + Environment.NewLine); } catch {} }
            page.SuspendLayout();
            try {
                page.Bounds = new Rectangle(Point.Empty, targetSize);
                // Handles are forced only once the form has its own handle and is visible or in
                // startup preparation. Reading Handle makes WinForms create it now rather than on
                // first paint.
                if (IsHandleCreated && (Visible || startupPreparing)) {
                    foreach (Control ordinaryControl in new Control[] { page }.Concat(AllControls(page))) {

                        if (!ordinaryControl.IsDisposed && !ordinaryControl.IsHandleCreated) {
                            IntPtr handle = ordinaryControl.Handle;
                        }
                    }
                }
                // Fonts are rescaled inside the suspended layout, so the page lays out once with
                // the new sizes when ResumeLayout(true) runs.
                PreparePageTypography(page);
            } finally {
                page.ResumeLayout(true);
            }
            // Text fitting runs after layout has resumed, so buttons and fixed-size labels are
            // measured against their final bounds; auto-sized labels are skipped.
            foreach (Button button in AllControls(page).OfType<Button>()) FitButtonText(button);
            foreach (Label label in AllControls(page).OfType<Label>().Where(label => !label.AutoSize)) FitTextToBounds(label, 8f, 4, 2);
            // Recording the size here is what lets the early return skip the next call; the pass
            // counter counts only full preparations.
            preparedPageSizes[page] = targetSize;
            smoothLaidOutPages.Add(page);
            pageTypographyPasses++;
            if (!String.IsNullOrEmpty(reportPath)) { try { File.AppendAllText(reportPath, "prepare-end " + prepareClock.ElapsedMilliseconds + " ms" + Environment.NewLine); } catch {} }
        }
        /// <summary>
        /// Defers ShowPage to the UI message queue and drops the request if the form is closing or
        /// a newer request has changed pageRequestGeneration in the meantime.
        /// </summary>
        private void QueuePageRequest(string name, int generation) {
            BeginInvoke((MethodInvoker)delegate {
                if (!formClosing && generation == pageRequestGeneration) ShowPage(name);
            });
        }
        /// <summary>
        /// Scales every control from its captured base font size, not from its current font, so
        /// repeated passes never compound. The 0.2-point tolerance avoids recreating fonts that are
        /// already close enough.
        /// </summary>
        private void PreparePageTypography(Panel page) {
            CaptureBaseFonts(page);
            // Client 2200x900 gives 1.04; 1600x900 gives 1.0; anything narrower than 1500 or
            // shorter than 860 gives 0.96. Example: base 10 pt at 1400x900 becomes 9.6 pt.
            float extraScale = ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 1.04f : 1f) : 0.96f;
            float baseSize;
            foreach (Control control in AllControls(page)) {
                if (!control.IsDisposed && baseFontSizes.TryGetValue(control, out baseSize) && Math.Abs(control.Font.Size - baseSize * extraScale) > 0.2f) {
                    control.Font = new Font(control.Font.FontFamily, baseSize * extraScale, control.Font.Style);
                }
            }
        }
        /// <summary>
        /// Returns a bitmap the size of the content area that the caller must dispose, or null when
        /// the page is too small or capture fails.
        /// </summary>
        private Bitmap CapturePageFrame(Panel page) {
            if (page == null || page.IsDisposed || page.Width < 2 || page.Height < 2) return null;
            Bitmap frame = null;
            Bitmap pageFrame = null;
            try {
                pageFrame = CaptureControlFrame(page);
                if (pageFrame == null) return null;
                // When the page already fills the content area at the origin, the captured bitmap
                // is returned as is, with no copy.
                if (pageFrame.Size == content.ClientSize && page.Location == Point.Empty) return pageFrame;
                // Otherwise the page image is drawn at the page's offset onto a blank copy of the
                // content background and disposed once composited.
                using (pageFrame) {
                    frame = new Bitmap(content.ClientSize.Width, content.ClientSize.Height);
                    using (Graphics graphics = Graphics.FromImage(frame)) {
                        graphics.Clear(content.BackColor);
                        graphics.DrawImageUnscaled(pageFrame, page.Left, page.Top);
                    }
                    return frame;
                }
            } catch (ArgumentException) { if (frame != null) frame.Dispose(); return null; } catch (ExternalException) { if (frame != null) frame.Dispose(); return null; } catch (OutOfMemoryException) { if (frame != null) frame.Dispose(); return null; } catch (InvalidOperationException) { if (frame != null) frame.Dispose(); return null; }
        }
        /// <summary>
        /// If the system query fails, animations are treated as enabled.
        /// </summary>
        private static bool ClientAreaAnimationsEnabled() { bool enabled; return SystemParametersInfo(0x1042, 0, out enabled, 0) ? enabled : true; }
        private void HandleGlobalShortcut(object sender, KeyEventArgs e) {
            // While the startup animation has not revealed the form, every key is swallowed; only
            // Enter or Escape do something, which is to skip the animation.
            if (startupAnimation != null && !startupRevealed) {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) startupAnimation.Skip();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Alt+digit indexes this array directly, so Alt+0 opens the first page and Alt+9 the
            // last; the order must stay in step with ShortcutSelfTest.
            string[] pageNames = { "地面站介绍", "飞控状态", "数据波形", "视频跟踪", "数据分析", "神经网络训练", "虚拟仿真", "飞行路径", "串口通讯", "程序设置" };
            int pageIndex = -1;
            // Alt+8 gives (int)D8 - (int)D0 = 8, which selects the ninth name; the numeric keypad
            // maps the same way.
            if(e.Alt&&e.KeyCode>=Keys.D0&&e.KeyCode<=Keys.D9)pageIndex=e.KeyCode==Keys.D0?0:(int)e.KeyCode-(int)Keys.D0;
            else if(e.Alt&&e.KeyCode>=Keys.NumPad0&&e.KeyCode<=Keys.NumPad9)pageIndex=e.KeyCode==Keys.NumPad0?0:(int)e.KeyCode-(int)Keys.NumPad0;
            if(pageIndex>=0&&pageIndex<pageNames.Length){ShowPage(pageNames[pageIndex]);e.Handled=e.SuppressKeyPress=true;return;}
            // Q and E cycle tabs only without Ctrl or Alt, and not while a visible text box has
            // focus, so typing those letters still works.
            if(!e.Control&&!e.Alt&&(e.KeyCode==Keys.Q||e.KeyCode==Keys.E)&&!(ActiveControl is TextBoxBase&&ActiveControl.Visible)){
                Control current=pages.ContainsKey(currentPageName)?pages[currentPageName]:this;
                // Picks the largest visible tab control with more than one tab on the current
                // page, or on the whole form when the current page name is unknown.
                TabControl tabs=(from x in AllControls(current).OfType<TabControl>() where x.Visible&&x.TabCount>1 orderby x.Width*x.Height descending select x).FirstOrDefault();
                // Adding TabCount before the modulo wraps backwards: index 0 with Q on 4 tabs
                // gives (0 - 1 + 4) % 4 = 3.
                if(tabs!=null){int delta=e.KeyCode==Keys.E?1:-1;tabs.SelectedIndex=(tabs.SelectedIndex+delta+tabs.TabCount)%tabs.TabCount;e.Handled=e.SuppressKeyPress=true;return;}
            }
            // Each Ctrl shortcut first ensures that its owning page exists, so the controls and
            // handlers it calls are built before use.
            if(e.Control&&e.KeyCode==Keys.G){EnsurePage("串口通讯");SendBoardCommand("GET");e.Handled=e.SuppressKeyPress=true;}
            else if(e.Control&&!e.Shift&&e.KeyCode==Keys.S){EnsurePage("数据波形");SaveCurrentTee(null,EventArgs.Empty);e.Handled=e.SuppressKeyPress=true;}
            else if(e.Control&&e.KeyCode==Keys.O){EnsurePage("数据波形");LoadAsync(null);e.Handled=e.SuppressKeyPress=true;}
            else if(e.Control&&e.KeyCode==Keys.R){EnsurePage("数据波形");if(e.Shift)ToggleCsvRecording(csvRecordButton,EventArgs.Empty);else ToggleLiveWavePlotting(liveWaveButton,EventArgs.Empty);e.Handled=e.SuppressKeyPress=true;}
            else if(string.Equals(currentPageName,"串口通讯",StringComparison.Ordinal)&&e.Control&&e.KeyCode==Keys.F){communicationLogSearch.Focus();communicationLogSearch.SelectAll();e.Handled=e.SuppressKeyPress=true;}
            else if(string.Equals(currentPageName,"串口通讯",StringComparison.Ordinal)&&e.KeyCode==Keys.F5){ReloadPortsAsync();
e.Handled=e.SuppressKeyPress=true;}
        }
        /// <summary>
        /// Sends synthetic key events through the real handler and checks the resulting page. Alt+8
        /// must open the communication page, both kinds of 9 the settings page and both kinds of 0
        /// the home page. F1 must be left unhandled, and the home page must contain controls.
        /// </summary>
        internal bool ShortcutSelfTest() {
            KeyEventArgs communication = new KeyEventArgs(Keys.Alt | Keys.D8);
            HandleGlobalShortcut(this, communication);
            bool commandEntry = string.Equals(currentPageName, "串口通讯", StringComparison.Ordinal) && communication.Handled;
            bool pageShortcuts = true;
            Keys[] programKeys = { Keys.D9, Keys.NumPad9 };
            foreach (Keys programKey in programKeys) {
                KeyEventArgs programSettings = new KeyEventArgs(Keys.Alt | programKey);
                HandleGlobalShortcut(this, programSettings);
                pageShortcuts &= programSettings.Handled && currentPageName == "程序设置";
            }
            Keys[] homeKeys = { Keys.D0, Keys.NumPad0 };
            foreach (Keys homeKey in homeKeys) {
                KeyEventArgs homeSettings = new KeyEventArgs(Keys.Alt | homeKey);
                HandleGlobalShortcut(this, homeSettings);
                pageShortcuts &= homeSettings.Handled && currentPageName == "地面站介绍";
            }
            ShowPage("串口通讯");
            KeyEventArgs f1 = new KeyEventArgs(Keys.F1);
            HandleGlobalShortcut(this, f1);
            return commandEntry && pageShortcuts && !f1.Handled
                && String.Equals(currentPageName, "串口通讯", StringComparison.Ordinal)
                && pages.ContainsKey("地面站介绍") && pages["地面站介绍"].Controls.Count > 0;
        }
        /// <summary>
        /// True only when both viewers hold vertices and neither model name still contains the
        /// loading marker text.
        /// </summary>
        internal bool BackgroundModelsLoaded() { return statusModel.VertexCount > 0 && simModel.VertexCount > 0 && statusModel.ModelName.IndexOf("加载", StringComparison.OrdinalIgnoreCase) < 0 && simModel.ModelName.IndexOf("加载", StringComparison.OrdinalIgnoreCase) < 0; }
        /// <summary>
        /// Runs at most once per form. With no usable model path, both viewers get a placeholder
        /// name. Otherwise the status viewer loads in the background, and its callback fills the
        /// simulation viewer only if that page has been built.
        /// </summary>
        internal void BeginBackgroundModelLoading() { if (backgroundModelLoadingStarted) return; backgroundModelLoadingStarted = true; if (String.IsNullOrEmpty(activeModelPath) || !File.Exists(activeModelPath)) { statusModel.ModelName = simModel.ModelName = "尚未导入模型"; return; } statusModel.BeginLoadObj(activeModelPath, delegate { if (pages.ContainsKey("虚拟仿真")) simModel.LoadObj(activeModelPath); else simModel.ModelName = "模型解析完成，打开仿真页即可显示"; UpdateModelStats(); }); }
        internal void EnsureSimulationPageForSelfTest() { EnsurePage("虚拟仿真"); }
        /// <summary>
        /// With no active model file, a one-triangle OBJ is written to a temp path and deleted
        /// afterwards. The second load must finish within 1000 ms and match the first load's vertex
        /// and face counts.
        /// </summary>
        internal bool ModelLoadCacheSelfTest() {
            string path = activeModelPath;
            bool temporary = String.IsNullOrEmpty(path) || !File.Exists(path);
            if (temporary) { path = Path.Combine(Path.GetTempPath(), "wrgs_model_self_test_" + Guid.NewGuid().ToString("N") + ".obj"); File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n", new UTF8Encoding(false)); }
            statusModel.LoadObj(path); Stopwatch swatch = Stopwatch.StartNew(); simModel.LoadObj(path); swatch.Stop();
            // Renders the status viewer at 900x620 and counts it as drawn only if the centre pixel
            // is not transparent.
            bool rendered = false; statusModel.SetBounds(0, 0, 900, 620); Bitmap bitmap = new Bitmap(900, 620); try { statusModel.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); Color pixel = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2); rendered = pixel.ToArgb() != Color.Transparent.ToArgb(); } finally { bitmap.Dispose(); }
            bool ok = rendered && statusModel.VertexCount > 0 && simModel.VertexCount == statusModel.VertexCount && simModel.FaceCount == statusModel.FaceCount && swatch.ElapsedMilliseconds < 1000;
            if (temporary) { try { File.Delete(path); } catch {} }
            return ok;
        }
        /// <summary>
        /// Returns 0 on success or a bit mask: 1 if the reverse walk does not end on the first
        /// page, 2 if it takes 500 ms or more, 4 if light and dark colours fail to differ, and 8 if
        /// the smooth UI is off.
        /// </summary>
        internal int SmoothInteractionSelfTest() {
            if (!smoothUi) return 8;
            smoothUiReady = true;
            string[] warm = pageFactories.Keys.ToArray();
            // Every page is built and shown once before timing, so the timed reverse pass measures
            // only switching between pages that already exist.
            foreach (string pageName in warm) EnsurePage(pageName);
            string[] names = pageFactories.Keys.ToArray();
            foreach (string pageName in names) ShowPage(pageName);
            Stopwatch repeated = Stopwatch.StartNew();
            foreach (string pageName in names.Reverse()) ShowPage(pageName);
            repeated.Stop();
            // Captures the background and panel colours under each theme, then leaves the light
            // theme applied.
            ApplyTheme(false); Color lightBackground = bg; Color lightPanel = panel;
            ApplyTheme(true); Color darkBackground = bg; Color darkPanel = panel;
            ApplyTheme(false);
            int result = 0;
            if (!String.Equals(currentPageName, names.First(), StringComparison.Ordinal)) result |= 1;
            if (repeated.ElapsedMilliseconds >= 500) result |= 2;
            if (lightBackground == darkBackground || darkBackground == darkPanel || lightBackground == lightPanel) result |= 4;
            return result;
        }
        /// <summary>
        /// Restyles every navigation button on the first call or when forced. Otherwise it restyles
        /// only the previously active button and the one for the current page.
        /// </summary>
        private void ApplyNavigationStyle(bool forceAll = false) {
            Button desired = navigationButtons.FirstOrDefault(delegate(Button button) { return String.Equals(button.Tag as string, currentPageName, StringComparison.Ordinal); });
            IEnumerable<Button> targets = forceAll || activeNavigationButton == null ? (IEnumerable<Button>)navigationButtons : new Button[] { activeNavigationButton, desired }.Where(delegate(Button button) { return button != null; }).Distinct();
            foreach (Button button in targets) {
                bool active = String.Equals(button.Tag as string, currentPageName, StringComparison.Ordinal);
                if (lightThemeActive) {
                    button.BackColor = active ? Color.FromArgb(0, 86, 126) : Color.FromArgb(250, 252, 253);
                    button.FlatAppearance.BorderColor = active ? Color.FromArgb(0, 67, 99) : Color.FromArgb(72, 111, 132);
                    button.FlatAppearance.MouseOverBackColor = active ? Color.FromArgb(0, 96, 140) : Color.FromArgb(225, 237, 243);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(203, 223, 233);
                    button.ForeColor = active ? Color.White : Color.FromArgb(10, 34, 49);
                } else {
                    button.BackColor = active ? Color.FromArgb(9, 105, 139) : ThemePalette.ButtonBgDark;
                    button.FlatAppearance.BorderColor = active ? Color.FromArgb(62, 225, 255) : ThemePalette.ButtonBorderDark;
                    button.FlatAppearance.MouseOverBackColor = ThemePalette.ButtonHoverDark;
                    button.FlatAppearance.MouseDownBackColor = ThemePalette.ButtonDownDark;
                    button.ForeColor = active ? Color.White : Color.FromArgb(220, 240, 248);
                }
                // With the smooth UI on, these colours override the ones just assigned, so the
                // block above only sets the final look when the smooth UI is off.
                if (smoothUi && lightThemeActive) {
                    button.BackColor = active ? Color.FromArgb(0, 112, 153) : Color.FromArgb(248, 250, 251);
                    button.FlatAppearance.BorderColor = active ? Color.FromArgb(0, 92, 126) : Color.FromArgb(191, 207, 216);
                    button.ForeColor = active ? Color.White : Color.FromArgb(32, 57, 70);
                    button.FlatAppearance.MouseOverBackColor = active ? Color.FromArgb(0, 124, 168) : Color.FromArgb(231, 239, 243);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(215, 230, 237);
                } else if (smoothUi) {
                    button.BackColor = active ? Color.FromArgb(9, 94, 121) : Color.FromArgb(8, 38, 54);
                    button.FlatAppearance.BorderColor = active ? ThemePalette.AccentBrightDark : Color.FromArgb(25, 94, 118);
                    button.ForeColor = active ? Color.White : Color.FromArgb(185, 215, 226);
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(12, 57, 75);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(7, 71, 92);
                }
                button.FlatAppearance.BorderSize = active ? 2 : 1;
                // Resets the hover animation's resting colour to the new style; otherwise the next
                // MouseLeave would restore the old colour.
                if (smoothUi) SyncSmoothButtonBase(button);
            }
            activeNavigationButton = desired;
        }
        /// <summary>
        /// Linear blend per channel, alpha included, with the amount clamped to 0–1. Red 0 to 200
        /// at 0.24 gives 48; the cast truncates fractions.
        /// </summary>
        private static Color MixColor(Color from, Color to, double amount) {
            amount = Math.Max(0.0, Math.Min(1.0, amount));
            return Color.FromArgb((int)(from.A + (to.A - from.A) * amount), (int)(from.R + (to.R - from.R) * amount), (int)(from.G + (to.G - from.G) * amount), (int)(from.B + (to.B - from.B) * amount));
        }
        private void ApplySmoothButtonShape(Button button) {
            if (!smoothUi || button.Width < 24 || button.Height < 20) return;
            // The corner radius is the height divided by 7, kept within 5–8: height 35 gives 5,
            // and height 70 gives 10, capped at 8.
            int radius = Math.Min(8, Math.Max(5, button.Height / 7));
            using (GraphicsPath path = new GraphicsPath()) {
                int diameter = radius * 2, right = button.Width - 1, bottom = button.Height - 1;
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(Math.Max(0, right - diameter), 0, diameter, diameter, 270, 90);
                path.AddArc(Math.Max(0, right - diameter), Math.Max(0, bottom - diameter), diameter, diameter, 0, 90);
                path.AddArc(0, Math.Max(0, bottom - diameter), diameter, diameter, 90, 90);
                path.CloseFigure();
                // The old region is disposed only after the new one is assigned, so the button
                // never points at a freed region.
                Region previous = button.Region;
                button.Region = new Region(path);
                if (previous != null) previous.Dispose();
            }
        }
        private void DrawUnifiedTab(TabControl tabs, DrawItemEventArgs e, Color accent) {
            // A tab counts as selected if its index matches or the draw state says so. It gets the
            // accent text colour and a 3 px marker, while other tabs get a 1 px muted marker.
            bool selected = e.Index == tabs.SelectedIndex || (e.State & DrawItemState.Selected) != 0;
            Color fill = NavFill(selected), text = selected ? accent : NavTextMuted;
            using (Brush background = new SolidBrush(fill)) e.Graphics.FillRectangle(background, e.Bounds);
            Rectangle marker = new Rectangle(e.Bounds.X + 8, e.Bounds.Bottom - 4, Math.Max(1, e.Bounds.Width - 16), selected ? 3 : 1);
            using (Brush markerBrush = new SolidBrush(selected ? accent : NavMarker)) e.Graphics.FillRectangle(markerBrush, marker);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, e.Bounds, text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        private void InitializeSmoothInteractions() {
            EnableSmoothRendering(this);
            buttonMotionTimer.Interval = 15;
            // Each tick moves every tracked button 24% of the way to its target colour. Once the
            // summed RGB gap drops under 5 it snaps to the target, and the timer stops when no
            // button is still moving. Disposed buttons are pruned here.
            buttonMotionTimer.Tick += delegate {
                bool active = false;
                // Iterates over a copy because disposed buttons are removed from the map during
                // the loop.
                foreach (KeyValuePair<Button, ButtonMotionState> pair in buttonMotions.ToList()) {
                    Button button = pair.Key; ButtonMotionState state = pair.Value;
                    if (button.IsDisposed) { buttonMotions.Remove(button); continue; }
                    Color next = MixColor(state.Current, state.Target, 0.24);
                    if (Math.Abs(next.R - state.Target.R) + Math.Abs(next.G - state.Target.G) + Math.Abs(next.B - state.Target.B) < 5) next = state.Target;
                    state.Current = next; button.BackColor = next; active |= next.ToArgb() != state.Target.ToArgb();
                }
                if (!active) buttonMotionTimer.Stop();
            };
            RegisterSmoothButtons(this);
            // The toast is added to mainBody above other controls and starts hidden; its slide
            // position comes from UpdateSmoothToastPosition.
            smoothToast.Visible = false; smoothToast.BackColor = Color.FromArgb(13, 102, 133); smoothToast.Size = new Size(700, 94);
            smoothToast.Padding = new Padding(18, 10, 18, 10);
            smoothToastText.AutoSize = false; smoothToastText.Dock = DockStyle.Fill; smoothToastText.TextAlign = ContentAlignment.MiddleLeft;
            smoothToast.Controls.Add(smoothToastText); mainBody.Controls.Add(smoothToast); smoothToast.BringToFront();
            toastMotionTimer.Interval = 15; toastMotionTimer.Tick += delegate { UpdateSmoothToastPosition(); };
            // On resize the toast keeps its current vertical position but is re-aligned to the
            // right edge.
            mainBody.Resize += delegate { if (smoothToast.Visible) PositionSmoothToast(smoothToast.Top); };
        }
        private void EnableSmoothRendering(Control root) {
            if (root is Panel || root is TableLayoutPanel || root is FlowLayoutPanel || root is DataGridView || root is Chart || root is TabControl) {
                try {
                    // DoubleBuffered is non-public on Control, so it is set through reflection on
                    // container-like controls only; any failure leaves that control unbuffered.
                    PropertyInfo property = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (property != null) property.SetValue(root, true, null); } catch {
                }
            }
            foreach (Control child in root.Controls) EnableSmoothRendering(child);
        }
        /// <summary>
        /// Registers buttons at every depth; RegisterSmoothButton ignores buttons that are already
        /// tracked, so repeated calls add no duplicate handlers.
        /// </summary>
        private void RegisterSmoothButtons(Control root) {
            foreach (Button button in root.Controls.OfType<Button>()) RegisterSmoothButton(button);
            foreach (Control child in root.Controls) RegisterSmoothButtons(child);
        }
        private void RegisterSmoothButton(Button button) {
            if (buttonMotions.ContainsKey(button)) return;
            // The state object is shared by the closures below, so the timer and the mouse
            // handlers see the same colours.
            ButtonMotionState state = new ButtonMotionState { Resting = button.BackColor, Current = button.BackColor, Target = button.BackColor };
            buttonMotions[button] = state; ApplySmoothButtonShape(button); button.Resize += delegate { ApplySmoothButtonShape(button); };
            // Setting the flat hover and pressed colours equal to the base colour stops WinForms'
            // own flat-style colouring from fighting these handlers.
            button.FlatAppearance.MouseOverBackColor = button.BackColor; button.FlatAppearance.MouseDownBackColor = button.BackColor;
            button.MouseEnter += delegate {
                // The resting colour is read on each enter, so theme changes made between hovers
                // are picked up. The hover tint is 28% toward the accent.
                state.Hovered = true; state.Resting = button.BackColor; state.Target = MixColor(state.Resting, AccentHover, 0.28);
                state.Current = state.Target; button.BackColor = state.Target; button.Invalidate();
            };
            button.MouseLeave += delegate {
                state.Hovered = false; state.Target = state.Resting; state.Current = state.Target; button.BackColor = state.Target; button.Invalidate();
            };
            button.MouseDown += delegate(object sender, MouseEventArgs e) {
                // Only the left button produces the pressed tint, which is 42% toward cyan.
                if (e.Button != MouseButtons.Left) return;
                state.Target = MixColor(state.Resting, Color.FromArgb(45, 205, 232), 0.42); state.Current = state.Target;
                button.BackColor = state.Target; button.Invalidate();
            };
            button.MouseUp += delegate(object sender, MouseEventArgs e) {
                // On release the button returns to a hover tint if the pointer is still over it,
                // otherwise to its resting colour.
                state.Target = state.Hovered ? MixColor(state.Resting, Color.FromArgb(60, 220, 246), 0.28) : state.Resting;
                state.Current = state.Target; button.BackColor = state.Target; button.Invalidate();
            };
        }
        private void SyncSmoothButtonBase(Button button) {
            // An untracked button is registered instead, which captures its current colour as
            // resting.
            ButtonMotionState state; if (!buttonMotions.TryGetValue(button, out state)) { RegisterSmoothButton(button); return; }
            state.Resting = button.BackColor; state.Current = button.BackColor; state.Target = button.BackColor;
            button.FlatAppearance.MouseOverBackColor = button.BackColor; button.FlatAppearance.MouseDownBackColor = button.BackColor;
        }
        private void PositionSmoothToast(int y) {
            // Right-aligned with a 24 px margin, but never closer than 18 px to the left edge when
            // mainBody is narrow.
            smoothToast.SetBounds(Math.Max(18, mainBody.ClientSize.Width - smoothToast.Width - 24), y, smoothToast.Width, smoothToast.Height);
            smoothToast.BringToFront();
        }
        /// <summary>
        /// Follows a timeline from toastMotionClock: a 220 ms ease-out slide in to top 20, a hold
        /// until 2800 ms, a 300 ms ease-in slide out, then hide and stop the timer.
        /// </summary>
        private void UpdateSmoothToastPosition() {
            const int visibleTop = 20;
            // For a 94 px toast the hidden top is -102, just above the visible area.
            int hiddenTop = -smoothToast.Height - 8;
            double elapsed = toastMotionClock.Elapsed.TotalMilliseconds;
            int top;
            if (elapsed < 220) {
                // Cubic ease-out: at 110 ms progress = 1 - 0.5^3 = 0.875, so top = -102 + 122 *
                // 0.875 = 4.75, which rounds to 5.
                double progress = 1 - Math.Pow(1 - elapsed / 220, 3);
                top = (int)Math.Round(hiddenTop + (visibleTop - hiddenTop) * progress);
            } else if (elapsed < 2800) top = visibleTop;
            else if (elapsed < 3100) {
                // Quadratic ease-in: at 2950 ms progress is 0.5 and its square 0.25, so top = 20 -
                // 122 * 0.25 = -10.5, which rounds to -10.
                double progress = (elapsed - 2800) / 300;
                top = (int)Math.Round(visibleTop + (hiddenTop - visibleTop) * progress * progress);
            } else {
                toastMotionTimer.Stop(); smoothToast.Visible = false; return;
            }
            PositionSmoothToast(top);
        }
    }
}
