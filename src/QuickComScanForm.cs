/*
 * Shows a dialog that probes a list of serial ports at one baud rate, lists what each port
 * returned, and lets the user pick one that produced data. The constructor builds a header with
 * progress text, a read-only result grid, a hidden diagnostics box and a footer of buttons, then
 * starts Scan once the window is shown. Scan passes the port list and a cancellation token to
 * QuickComProbe.ScanPorts and gets each finished port back through a callback. That callback adds
 * a grid row, advances the progress bar and colors the status cell. The scanning flag is read by
 * the button handlers, UpdateSelection and the closing handler; it blocks choosing and closing
 * until Scan's finally block clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
// Quick COM scanner dialog
internal sealed class QuickComScanForm : StationForm {
    private readonly string[] ports;
    private readonly int baud;
    private readonly DataGridView results;
    private readonly Label progress;
    private readonly ProgressBar scanProgress;
    private readonly Button cancel, choose, close, details;
    private readonly TextBox diagnostics;
    private readonly System.Threading.CancellationTokenSource cancellation;
    /// <summary>
    /// scanning starts true and is cleared only in Scan's finally block; closeRequested records
    /// that a close arrived mid-scan, so Scan can close the window once probing has stopped.
    /// </summary>
    private bool scanning, closeRequested;
    /// <summary>
    /// Assigned only by the choose handler, together with DialogResult.OK, so callers should read
    /// it after an OK result.
    /// </summary>
    public string SelectedPort;

    public QuickComScanForm(string[] candidates, int currentBaud, bool connected) {
        ports = candidates; baud = currentBaud;
        Text = "快速扫描回传口";
        ClientSize = new Size(1080, 680);
        MinimumSize = new Size(930, 540);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 11f);
        results = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        progress = new Label { Dock = DockStyle.Top, Height = 64,
            Padding = new Padding(12), AutoSize = false, ForeColor = Color.White };
        scanProgress = new ProgressBar { Dock = DockStyle.Bottom, Height = 6 };
        cancel = new Button { Text = "取消扫描", Width = 145, Height = 44 };
        // Starts disabled; UpdateSelection enables it only after scanning has ended and when the
        // current row holds a selectable result.
        choose = new Button { Text = connected ? "使用选中端口"
                                              : "选择并连接", Width = 170, Height = 44, Enabled = false };
        close = new Button { Text = "关闭", Width = 120, Height = 44 };
        details = new Button { Text = "查看详情", Width = 120, Height = 44, Enabled = false };
        diagnostics = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true,
            ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = false,
            BorderStyle = BorderStyle.None };
        cancellation = new System.Threading.CancellationTokenSource();
        scanning = true;

        results.Columns.Add("port", "COM 口");
        results.Columns.Add("state", "结果");
        results.Columns.Add("bytes", "接收字节");
        results.Columns.Add("frames", "测量帧");
        results.Columns.Add("detail", "提示");
        // The first four columns get fixed widths that also serve as their minimums; only the
        // detail column keeps the grid's Fill mode and takes the remaining width, never less than
        // 260 pixels.
        int[] columnWidths = {92, 160, 138, 114};
        for (int i = 0; i < columnWidths.Length; i++) {
            results.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            results.Columns[i].MinimumWidth = columnWidths[i];
            results.Columns[i].Width = columnWidths[i];
        }
        results.Columns[4].MinimumWidth = 260;
        foreach (DataGridViewColumn column in results.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        results.RowTemplate.Height = 54;
        results.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        results.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        results.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 12, 8, 12);
        results.DefaultCellStyle.Padding = new Padding(8, 10, 8, 10);
        results.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        results.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

        var header = new BufferedPanel { Dock = DockStyle.Top, Height = 138,
            Padding = new Padding(20, 12, 20, 8) };
        var title = new Label { Text = "查找有回传的 COM 口", Dock = DockStyle.Top,
            Height = 36, Tag = "settings-heading",
            Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold) };
        var subtitle = new Label { Text = baud + " bps  ·  同时检查最多 3 个口  ·  每口监听 2 秒",
            Dock = DockStyle.Top, Height = 30, ForeColor = ThemePalette.MutedDark };
        progress.Dock = DockStyle.Fill;
        progress.Padding = new Padding(0, 4, 0, 0);
        progress.Text = "准备扫描…";
        // Docked controls are laid out in reverse of the order they are added, so the Fill-docked
        // progress label, added first, gets whatever space the title, subtitle and bar leave.
        header.Controls.Add(progress);
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        header.Controls.Add(scanProgress);

        var resultPanel = new BufferedPanel { Dock = DockStyle.Fill,
            Padding = new Padding(18, 12, 18, 0) };
        resultPanel.Controls.Add(results);
        resultPanel.Controls.Add(diagnostics);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76,
            Padding = new Padding(16, 12, 16, 12), FlowDirection = FlowDirection.RightToLeft };
        close.Click += delegate { Close(); };
        CancelButton = close;
        // Right-to-left flow puts close at the far right, followed leftwards by choose, cancel and
        // details.
        footer.Controls.Add(close); footer.Controls.Add(choose);
        footer.Controls.Add(cancel); footer.Controls.Add(details);
        details.Click += delegate { diagnostics.Visible = !diagnostics.Visible;
            details.Text = diagnostics.Visible ? "收起详情" : "查看详情"; UpdateSelection(); };
        Controls.Add(resultPanel); Controls.Add(header); Controls.Add(footer);
        // Header widths are refitted whenever the grid's style content or font changes, since
        // either can alter measured header text.
        results.CellStyleContentChanged += delegate { FitHeaders(); };
        results.FontChanged += delegate { FitHeaders(); };
        cancel.Click += delegate { StopScan(false); };
        choose.Click += delegate {
            // The handler rechecks Selectable and scanning itself instead of relying only on the
            // button's enabled state.
            var result = results.CurrentRow == null ? null : results.CurrentRow.Tag as ComScanResult;
            if (result == null || !result.Selectable || scanning) return;
            SelectedPort = result.Port; DialogResult = DialogResult.OK; Close();
        };
        results.SelectionChanged += delegate { UpdateSelection(); };
        // A close during a scan is vetoed and turned into StopScan(true); the real close happens
        // later from Scan's finally, once the probe has observed cancellation.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (!scanning) return;
            e.Cancel = true;
            StopScan(true);
        };
        // Scanning waits until the window is shown, so the grid and labels exist before any result
        // callback arrives.
        Shown += async delegate { await Scan(); };
    }

    /// <summary>
    /// Runs after every selection change, row addition, details toggle and scan end; details needs
    /// only a tagged row, while choose also needs the scan to be over and the result to be
    /// Selectable.
    /// </summary>
    private void UpdateSelection() {
        var result = results.CurrentRow == null ? null : results.CurrentRow.Tag as ComScanResult;
        choose.Enabled = !scanning && result != null && result.Selectable;
        details.Enabled = result != null;
        diagnostics.Text = result == null ? "" :
            result.Port + " · 接收 " + result.Bytes.ToString("N0") + " 字节 · 测量 " +
            result.Frames + " 帧\r\n" + result.Detail;
    }

    /// <summary>
    /// Stores the result object in the row's Tag, which the choose handler and UpdateSelection read
    /// back, copies Detail into each cell's tooltip and returns the row index so the caller can
    /// style that row.
    /// </summary>
    private int AddResult(ComScanResult result) {
        var rowIndex = results.Rows.Add(result.Port, result.Status, result.Bytes,
                                        result.Frames, result.Summary);
        results.Rows[rowIndex].Tag = result;
        foreach (DataGridViewCell cell in results.Rows[rowIndex].Cells) cell.ToolTipText = result.Detail;
        UpdateSelection();
        return rowIndex;
    }

    private void StopScan(bool closeAfterStop) {
        // The OR-assignment means that once a close has been requested, it stays requested for the
        // rest of the scan.
        closeRequested |= closeAfterStop;
        cancel.Enabled = false; choose.Enabled = false;
        if (closeRequested) { close.Text = "正在关闭…"; close.Enabled = false; }
        progress.Text = closeRequested ? "正在停止扫描并释放检测端口，随后关闭窗口…"
                                      : "正在取消并释放检测端口…";
        // Only signals the token; the buttons and the window are settled in Scan's finally after
        // the probe reacts to it.
        cancellation.Cancel();
    }

    private bool fittingHeaders;
    /// <summary>
    /// Widens each column until its header text fits with 42 pixels of slack, and only ever grows
    /// widths and minimums. For example, a header measuring 70 pixels gives needed 112, so a
    /// 92-pixel column becomes 112 wide with a minimum of 112.
    /// </summary>
    private void FitHeaders() {
        // The flag makes a call that arrives while widths are being changed return at once.
        if (fittingHeaders) return;
        fittingHeaders = true;
        try {
            var font = results.ColumnHeadersDefaultCellStyle.Font ?? results.Font;
            foreach (DataGridViewColumn column in results.Columns) {
                int needed = TextRenderer.MeasureText(column.HeaderText, font).Width + 42;
                if (column.MinimumWidth < needed) column.MinimumWidth = needed;
                if (column.Width < needed) column.Width = needed;
            }
        } finally { fittingHeaders = false; }
    }

    private async Task Scan() {
        try {
            // Counts completed ports and is shared by both callbacks, so the progress text and bar
            // agree.
            int finished = 0;
            bool gotData = await QuickComProbe.ScanPorts(ports, baud, cancellation.Token,
                delegate(ComScanResult result) {
                    int rowIndex = AddResult(result);
                    // Math.Max keeps the bar's maximum at least 1 when the port list is empty.
                    // With four ports, the third result sets the value to 3 of 4.
                    scanProgress.Maximum = Math.Max(1, ports.Length);
                    scanProgress.Value = ++finished;
                    // There are four tiers: at least two frames with data, data without enough
                    // frames, a failed probe, and no data at all.
                    Color color = result.Frames >= 2 && result.Bytes > 0 ? Color.FromArgb(37, 154, 114) :
                                  result.Bytes > 0 ? Color.FromArgb(180, 135, 38) :
                                  result.Failed ? Color.FromArgb(212, 126, 65) : Color.FromArgb(113, 136, 152);
                    results.Rows[rowIndex].Cells[1].Style.ForeColor = color;
                    // Each result with at least two frames becomes the current row, so a later
                    // strong result takes the selection from an earlier one.
                    if (result.Frames >= 2 && result.Bytes > 0) results.CurrentCell = results.Rows[rowIndex].Cells[0];
                },
                delegate(string[] active) { progress.Text = "正在检查 " + string.Join("、", active) +
                    "（已完成 " + finished + "/" + ports.Length + "）…"; }, null);
            // The message falls back in order: the probe reported data, then any row received
            // bytes, then neither.
            progress.Text = gotData ? "已找到遥测端口，选择后连接。" :
                results.Rows.Cast<DataGridViewRow>()
                    .Any(r => r.Tag is ComScanResult && ((ComScanResult)r.Tag).Bytes > 0)
                    ? "收到数据，可选择端口连接确认。" : "未确认回传，请查看结果并检查设备。";
        } catch (OperationCanceledException) { progress.Text = "扫描已取消，已完成的结果保留。"; }
        finally { scanning = false; cancel.Enabled = false; UpdateSelection();
            // With a pending close, Close runs again and now succeeds, because scanning is already
            // false when the closing handler checks it.
            if (closeRequested) Close(); }
    }

    protected override void Dispose(bool disposing) {
        // The form owns the token source, so it is disposed together with the form.
        if (disposing) cancellation.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Recolors the top-level containers, then walks only one level below them, retinting the
    /// control tagged as the heading and flattening buttons; controls nested deeper keep their
    /// colors.
    /// </summary>
    internal void SetTheme(bool light) {
        BackColor = light ? ThemePalette.PageBgLight : ThemePalette.PageBgDark;
        foreach (Control c in Controls) c.BackColor = BackColor;
        progress.ForeColor = light ? ThemePalette.TextOnLight : Color.White;
        diagnostics.BackColor = light ? Color.White : ThemePalette.PageBgDark;
        diagnostics.ForeColor = light ? ThemePalette.TextOnLight : Color.White;
        foreach (Control panel in Controls)
            foreach (Control child in panel.Controls) {
                if (Convert.ToString(child.Tag) == "settings-heading")
                    child.ForeColor = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
                if (child is Button) { var b = (Button)child;
                    b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; }
            }
        FitHeaders();
    }

    /// <summary>
    /// Builds the dialog with no ports in dark and then light theme, adds two sample rows and
    /// checks header sizes at two client sizes. It also saves a screenshot for each theme and
    /// confirms that closing mid-scan disposes the form within about three seconds.
    /// </summary>
    internal static bool LayoutSelfTest(Action<Form, bool> theme, string directory) {
        bool ok = true;
        foreach (bool light in new[] { false, true }) {
            using (var form = new QuickComScanForm(new string[0], 115200, false)) {
                theme(form, light);
                form.SetTheme(light);
                form.Show();
                Application.DoEvents();
                // The first sample has bytes but no frames and the second has both, covering the
                // two data tiers in the grid.
                form.AddResult(new ComScanResult { Port = "COM8", Bytes = 12345,
                    Detail = "校验通过 0 帧，测量 0 帧；首段 HEX：31 32 33" });
                form.AddResult(new ComScanResult { Port = "COM10", Bytes = 2048,
                    Frames = 12, Detail = "校验通过 12 帧，测量 12 帧" });
                var sizes = new[] { new Size(920, 550), new Size(1080, 680) };
                foreach (var size in sizes) {
                    form.ClientSize = size;
                    form.PerformLayout();
                    form.FitHeaders();
                    Application.DoEvents();
                    foreach (DataGridViewColumn column in form.results.Columns) {
                        var cell = form.results.GetCellDisplayRectangle(column.Index, -1, false);
                        var text = TextRenderer.MeasureText(column.HeaderText,
                            form.results.ColumnHeadersDefaultCellStyle.Font ?? form.results.Font);
                        // Each header cell must exceed its measured text by at least 16 pixels in
                        // width and 12 in height; any failure clears ok.
                        ok &= cell.Width >= text.Width + 16 && cell.Height >= text.Height + 12;
                    }
                }
                Directory.CreateDirectory(directory);
                // The screenshot is saved under a theme-specific file name in the given directory,
                // which is created if needed.
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                  bitmap.Save(Path.Combine(directory,
                      light ? "quick-com-light.png" : "quick-com-dark.png")); }
                form.Close();
            }
        }
        // Opening a quick-scan window must not block for the full per-port timeout.
        using (var form = new QuickComScanForm(new[] { "COM999999" }, 9600, false)) {
            form.Show();
            // Clicking close while scanning is still true goes through the closing veto, so
            // StopScan(true) runs synchronously here.
            form.close.PerformClick();
            ok &= form.closeRequested && form.cancellation.IsCancellationRequested;
            var stop = Stopwatch.StartNew();
            // Messages are pumped so Scan's finally can run; a shown modeless form is disposed
            // when Close finally succeeds.
            while (!form.IsDisposed && stop.ElapsedMilliseconds < 3000) {
                Application.DoEvents(); System.Threading.Thread.Sleep(5);
            }
            ok &= form.IsDisposed;
        }
        return ok;
    }
}
}
