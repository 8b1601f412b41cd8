/*
 * Builds two appearance tools for the main form: a modal editor for the colors and dash styles of
 * the wave chart's curves, and the buttons that import or reset a custom mouse cursor scheme. The
 * curve editor stages every change in a private copy of `waveAppearances` through
 * `StageWaveAppearanceBatch`. That copy replaces the live dictionary only on save; if persisting
 * fails, the previous entries are put back. Cursor import copies the chosen files into a new
 * folder, writes a scheme that points at those copies, loads it, saves settings and reapplies the
 * theme. Any failure returns to the previous scheme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        void EditWaveAppearance(object sender, EventArgs e)
        {
            // Each group is one editable curve, keyed by the series' string Tag, so several series
            // sharing a tag are edited together. Series named with a leading "__" are excluded.
            // The list order is also the grid row order, so a row index maps straight to
            // `curves[index]`.
            var curves = waveChart.Series.Where(s => !s.Name.StartsWith("__") && s.Tag is string).GroupBy(s => (string)s.Tag).ToList();
            if (curves.Count == 0) { ShowLargeMessage("曲线样式", "请先选择要显示的波形通道。"); return; }
            using (var dialog = new StationForm { Text = "曲线颜色与样式", ClientSize = new Size(1020, 680), MinimumSize = new Size(960, 620), StartPosition = FormStartPosition.CenterParent, Font = new Font("Microsoft YaHei UI", 11F) })
            {
                // Edits go into this copy of the entries, so Cancel or closing the dialog leaves
                // `waveAppearances` untouched.
                var pending = new Dictionary<string, WaveAppearance>(waveAppearances);
                var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = bg };
                // Sorting is disabled so row indexes keep matching `curves`; `selectedKeys`,
                // `refresh` and the double-click handler all rely on that.
                grid.RowTemplate.Height = 42; grid.ColumnHeadersHeight = 44; grid.Columns.Add("Curve", "曲线 / 数据来源"); grid.Columns.Add("Style", "当前线型"); grid.Columns[0].FillWeight = 72; grid.Columns[1].FillWeight = 28; foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
                var names = new[] { "实线", "虚线", "点线", "点划线", "双点划线" };
                var styles = new[] { ChartDashStyle.Solid, ChartDashStyle.Dash, ChartDashStyle.Dot, ChartDashStyle.DashDot, ChartDashStyle.DashDotDot };
                // A tag may hold a name and a path separated by a tab. For the tag
                // "P\tC:\runs\a.csv" with no legend text, the row reads "a.csv · P".
                foreach (var group in curves) { var key = group.Key.Split('\t'); var label = string.IsNullOrEmpty(group.First().LegendText) ? key[0] : group.First().LegendText; grid.Rows.Add(key.Length > 1 ? Path.GetFileName(key[1]) + " · " + label : label, ""); }
                // The editor starts from the first curve's current look. `IndexOf` returns -1 for
                // a dash style outside the five listed, and `Math.Max` turns that into Solid.
                Color selected = curves[0].First().Color; var dash = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; dash.Items.AddRange(names); dash.SelectedIndex = Math.Max(0, Array.IndexOf(styles, curves[0].First().BorderDashStyle));
                var useColor = new CheckBox { Text = "应用颜色", Checked = true, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(0), TextAlign = ContentAlignment.MiddleLeft }; var useDash = new CheckBox { Text = "应用样式", Checked = true, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(0), TextAlign = ContentAlignment.MiddleLeft };
                // The combo index is cast directly to `DashStyle`, which works because the five
                // entries follow the enum order Solid, Dash, Dot, DashDot, DashDotDot (0 to 4).
                // The last point's x is at least 160, so the sample line keeps its shape in a
                // narrow panel.
                var selection = L("选择曲线", 12F, cyan); var preview = new Panel { Dock = DockStyle.Fill }; preview.Paint += (o, paintEvent) => { paintEvent.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var pen = new Pen(selected, 3F) { DashStyle = (DashStyle)Math.Max(0, dash.SelectedIndex) }) paintEvent.Graphics.DrawLines(pen, new[] { new Point(16, 46), new Point(70, 20), new Point(140, 60), new Point(Math.Max(160, preview.Width - 16), 30) }); }; dash.SelectedIndexChanged += (s, x) => preview.Invalidate();
                Func<string[]> selectedKeys = () => grid.SelectedRows.Cast<DataGridViewRow>().Select(row => curves[row.Index].Key).ToArray();
                // For each row, the staged value is shown if there is one, otherwise the curve's
                // default. The style cell's text color shows the curve color.
                Action refresh = () => { for (int i = 0; i < curves.Count; i++) { if (!pending.TryGetValue(curves[i].Key, out WaveAppearance appearance)) appearance = waveDefaults[curves[i].Key]; int index = Array.IndexOf(styles, appearance.Dash); grid.Rows[i].Cells[1].Value = names[Math.Max(0, index)]; grid.Rows[i].Cells[1].Style.ForeColor = appearance.Color; } selection.Text = "已选 " + grid.SelectedRows.Count + " / " + curves.Count + " 条曲线"; };
                grid.SelectionChanged += (s, x) => { selection.Text = "已选 " + grid.SelectedRows.Count + " / " + curves.Count + " 条曲线"; };
                // Row index -1 is the header, so it is ignored. The clicked curve's color and dash
                // become the editor's current values, ready to be applied to other rows.
                grid.CellDoubleClick += (o, args) => { if (args.RowIndex < 0) return; if (!pending.TryGetValue(curves[args.RowIndex].Key, out WaveAppearance appearance)) appearance = waveDefaults[curves[args.RowIndex].Key]; selected = appearance.Color; dash.SelectedIndex = Math.Max(0, Array.IndexOf(styles, appearance.Dash)); preview.Invalidate(); };
                // Unchecked options are passed as null, so staging changes only the checked
                // attributes. Reset passes true to return the selected curves to their defaults.
                // Staging needs at least one selected row and at least one checked option.
                var choose = B("选择颜色", (s, x) => { using (var picker = new ColorDialog { Color = selected, FullOpen = true }) if (picker.ShowDialog(dialog) == DialogResult.OK) { selected = picker.Color; preview.Invalidate(); } }); Button stage = B("应用到选中曲线", (s, x) => { var before = pending; StageWaveAppearanceBatch(before, selectedKeys(), useColor.Checked ? selected : (Color?)null, useDash.Checked ? styles[dash.SelectedIndex] : (ChartDashStyle?)null, false); refresh(); }); Button reset = B("恢复选中曲线", (s, x) => { StageWaveAppearanceBatch(pending, selectedKeys(), null, null, true); refresh(); }); Action updateActions = () => { stage.Enabled = grid.SelectedRows.Count > 0 && (useColor.Checked || useDash.Checked); reset.Enabled = grid.SelectedRows.Count > 0; }; grid.SelectionChanged += (s, x) => updateActions(); useColor.CheckedChanged += (s, x) => updateActions(); useDash.CheckedChanged += (s, x) => updateActions();
                // Nine fixed-height rows, in order: count label, color checkbox, color button,
                // dash checkbox, dash list, preview, apply, reset and hint.
                var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(16, 0, 0, 0) }; foreach (int height in new[] { 36, 44, 48, 44, 44, 62, 54, 54, 66 }) right.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); right.Controls.Add(selection, 0, 0); right.Controls.Add(useColor, 0, 1); right.Controls.Add(choose, 0, 2); right.Controls.Add(useDash, 0, 3); right.Controls.Add(dash, 0, 4); right.Controls.Add(preview, 0, 5); right.Controls.Add(stage, 0, 6); right.Controls.Add(reset, 0, 7); foreach (Button b in new[] { choose, stage, reset }) b.Dock = DockStyle.Fill; var hint = L("Ctrl 追加、Shift 连选。\n先应用到选中曲线，再保存。\n双击读取样式；取消放弃修改。", 10F, ThemePalette.MutedDark); hint.AutoSize = false; hint.Dock = DockStyle.Fill; right.Controls.Add(hint, 0, 8);
                var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); split.Controls.Add(grid, 0, 0); split.Controls.Add(right, 1, 0);
                var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                // Invert toggles each row on its own, so rows selected with Ctrl or Shift are
                // handled row by row.
                tools.Controls.Add(B("全选", (s, x) => grid.SelectAll())); tools.Controls.Add(B("反选", (s, x) => { foreach (DataGridViewRow row in grid.Rows) row.Selected = !row.Selected; })); tools.Controls.Add(B("清空选择", (s, x) => grid.ClearSelection())); tools.Controls[0].Width = 110; tools.Controls[1].Width = 110; tools.Controls[2].Width = 160;
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                // Save replaces `waveAppearances` with the staged entries and persists them. If
                // persisting throws, the snapshot is restored and the dialog stays open. Each
                // tagged series is then reset to its default color and dash before
                // `ApplyWaveAppearance` runs, so curves whose override was removed fall back to
                // the default. Finally the rendering density is recomputed and the chart is
                // redrawn.
                var save = B("保存设置", (s, x) => { var previousAppearances = new Dictionary<string, WaveAppearance>(waveAppearances); try { waveAppearances.Clear(); foreach (var item in pending) waveAppearances[item.Key] = item.Value; SaveAppearanceSettings(); } catch (Exception error) { waveAppearances.Clear(); foreach (var item in previousAppearances) waveAppearances[item.Key] = item.Value; ShowLargeMessage("保存失败", error.Message); return; } foreach (var series in waveChart.Series) if (series.Tag is string) { var appearance = waveDefaults[(string)series.Tag]; series.Color = appearance.Color; series.BorderDashStyle = appearance.Dash; ApplyWaveAppearance(series, (string)series.Tag); } UpdateWaveRenderingDensity(WaveMaximumPointCount()); waveChart.Invalidate(); dialog.DialogResult = DialogResult.OK; });
                var cancelText = "取消"; var cancel = B(cancelText, (s, x) => dialog.DialogResult = DialogResult.Cancel); save.Width = 160; cancel.Width = 120; actions.Controls.Add(save); actions.Controls.Add(cancel);
                // The grid and buttons are filled once here, after the layout and theme exist.
                // Later updates come from the event handlers.
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 }; root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); root.Controls.Add(tools, 0, 0); root.Controls.Add(split, 0, 1); root.Controls.Add(actions, 0, 2); dialog.Controls.Add(root); dialog.CancelButton = cancel; ApplyThemeToControl(dialog, lightThemeActive); refresh(); updateActions();
                // Test hook: `BeginInvoke` delays the capture until the shown dialog has been
                // painted. A dark or light screenshot is written under the output folder, and the
                // dialog is then cancelled so nothing is saved.
                if (waveAppearancePreviewForTest) dialog.Shown += delegate { dialog.BeginInvoke(new MethodInvoker(() => { using (var bitmap = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", "v1.36-validation", lightThemeActive ? "curve-batch-light.png" : "curve-batch-dark.png")); } dialog.DialogResult = DialogResult.Cancel; })); };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Restoring the default clears the scheme path and saves first. Only after a successful
        /// save are the imported cursors cleared and the theme reapplied. On failure the old path
        /// is put back.
        /// </summary>
        Control CursorSettingsControls()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            var import = B("鼠标样式导入", ImportCursorScheme); import.Width = 180;
            var restore = B("恢复默认鼠标", (s, x) => { var old = cursorSchemePath; cursorSchemePath = ""; try { SaveAppearanceSettings(); } catch (Exception error) { cursorSchemePath = old; ShowLargeMessage("保存失败", error.Message); return; } ImportedStationCursors.Active.Clear(); ApplyTheme(lightThemeActive); }); restore.Width = 180;
            // Help text describing the single-cursor and .wrcursor formats accepted by import.
            var help = B("导入格式说明", (s, x) => ShowLargeMessage("鼠标样式导入", "可导入单个 .cur 箭头，深浅模式共用。\r\n\r\n也可导入 UTF-8 的 .wrcursor 方案，示例：\r\nLightArrow=arrow-light.cur\r\nDarkArrow=arrow-dark.cur\r\nLightHand=hand-light.cur\r\nDarkHand=hand-dark.cur\r\nLightIBeam=text-light.cur\r\nDarkIBeam=text-dark.cur\r\n\r\n两种箭头必填，其他四项可省略并使用默认光标；文件路径相对于方案。程序保存光标副本，原文件移走后仍可使用。缩放和平移等操作保留专用系统光标。")); help.Width = 175;
            panel.Controls.Add(import); panel.Controls.Add(restore); panel.Controls.Add(help); return panel;
        }

        /// <summary>
        /// `ReadScheme` returns pairs of role name and source file. Each file is copied, and a new
        /// scheme whose entries are relative names is written next to the copies. That scheme is
        /// loaded and saved as `cursorSchemePath`. On any exception the previous path is restored.
        /// The previous scheme is reloaded if there was one; if there was none, or reloading fails,
        /// the imported cursors are cleared. The theme is then reapplied and the error is shown.
        /// </summary>
        void ImportCursorScheme(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Title = "鼠标样式导入", Filter = "鼠标样式|*.cur;*.wrcursor|光标文件|*.cur|深浅主题方案|*.wrcursor" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var old = cursorSchemePath;
                try
                {
                    var paths = ImportedStationCursors.ReadScheme(dialog.FileName);
                    // A new GUID-named folder per import keeps earlier copies from being
                    // overwritten. It also means the scheme keeps working after the originals are
                    // moved.
                    var directory = Path.Combine(Path.GetDirectoryName(namingConfigPath), "鼠标样式", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
                    foreach (var item in paths) File.Copy(item.Value, Path.Combine(directory, item.Key + ".cur"));
                    // Entries read like "LightArrow=LightArrow.cur", resolved against the scheme's
                    // own folder, and are written as UTF-8 without a byte-order mark.
                    var persisted = Path.Combine(directory, "style.wrcursor"); File.WriteAllLines(persisted, paths.Select(p => p.Key + "=" + p.Key + ".cur"), new UTF8Encoding(false));
                    ImportedStationCursors.Load(persisted); cursorSchemePath = persisted; SaveAppearanceSettings(); ApplyTheme(lightThemeActive); ShowSuccessNotice("鼠标样式已导入；切换主题时自动使用对应配色。");
                }
                catch (Exception error) { cursorSchemePath = old; if (string.IsNullOrEmpty(old)) ImportedStationCursors.Active.Clear(); else { try { ImportedStationCursors.Load(old); } catch { ImportedStationCursors.Active.Clear(); } } ApplyTheme(lightThemeActive); ShowLargeMessage("鼠标样式导入失败", error.Message); }
            }
        }
    }
}
