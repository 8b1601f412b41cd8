using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private void ApplyBatchParameterColors(IEnumerable<string> names, Color? color)
        {
            // Names with no row in the table are dropped, and duplicates differing only in case
            // collapse, so the reported count covers only rows that exist.
            List<string> selectedNames = names.Where(name => FindBoardParameterRow(name) != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string name in selectedNames)
            {
                // A null colour removes the entry, and the row falls back to its group colour.
                if (color.HasValue) parameterRowColors[name] = color.Value; else parameterRowColors.Remove(name);
            }
            // The whole grid is restyled because styling resets every row to its group colour
            // before reapplying custom colours; a removed entry only reverts this way.
            StyleBoardParameterGrid(lightThemeActive);
            SaveNamingSettings();
            commandState.Text = "已" + (color.HasValue ? "设置" : "恢复默认") + " " + selectedNames.Count + " 项参数行颜色";
            commandState.ForeColor = Color.LimeGreen;
        }
        private Form CreateBatchParameterColorDialog()
        {
            var dialog = new StationForm { Text = "批量设置参数颜色", StartPosition = FormStartPosition.CenterParent, Size = new Size(980, 760), MinimumSize = new Size(900, 650), Font = new Font("Microsoft YaHei UI", 11F) };
            var selected = new HashSet<string>(SelectedBoardParameterRows().Select(row => Convert.ToString(row.Cells["Parameter"].Value)), StringComparer.OrdinalIgnoreCase);
            var grid = new ParameterColorSelectionGrid
            {
                Name = "BatchParameterColorGrid",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditProgrammatically
            };
            grid.RowTemplate.Height = 42;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Include", HeaderText = "勾选", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 65, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parameter", HeaderText = "参数名", ReadOnly = true, FillWeight = 45F, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "中文说明", ReadOnly = true, FillWeight = 55F, SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (DataGridViewRow source in boardParameterGrid.Rows)
            {
                string name = Convert.ToString(source.Cells["Parameter"].Value);
                grid.Rows.Add(selected.Contains(name), name, Convert.ToString(source.Cells["Description"].Value));
            }
            grid.CurrentCellDirtyStateChanged += (s, ev) =>
            {
                // The checkbox edit is committed at once so CellValueChanged fires and the count
                // updates on each click, not only when the cell loses focus.
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            Func<List<string>> checkedNames = () =>
            {
                // EndEdit first, so a checkbox still being edited is counted.
                grid.EndEdit();
                return grid.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells["Include"].Value)).Select(row => Convert.ToString(row.Cells["Parameter"].Value)).ToList();
            };
            var hint = L("按住鼠标上下框选；从未勾选行开始为勾选，从已勾选行开始为取消。拖至边缘自动滚动。", 10F, Color.Silver);
            hint.AutoSize = false;
            hint.Dock = DockStyle.Fill;
            var count = L("", 11F, cyan);
            count.AutoSize = false;
            count.Width = 180;
            count.Height = 42;
            count.TextAlign = ContentAlignment.MiddleLeft;
            var apply = B("应用颜色", null);
            var reset = B("恢复默认颜色", null);
            var close = B("取消", (s, ev) => { dialog.DialogResult = DialogResult.Cancel; });
            apply.Name = "ApplyBatchParameterColor";
            reset.Name = "ResetBatchParameterColor";
            Action updateCount = () =>
            {
                int n = grid.Rows.Cast<DataGridViewRow>().Count(row => Convert.ToBoolean(row.Cells["Include"].Value));
                count.Text = "已勾选 " + n + " 项";
                apply.Enabled = reset.Enabled = n > 0;
            };
            Action<int> selectRows = mode =>
            {
                grid.EndEdit();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Mode 1 checks all rows, mode 0 clears them, and mode 2 restores the rows
                    // selected in the main grid when the dialog was opened.
                    bool include = mode == 1 ||
                        (mode == 2 && selected.Contains(Convert.ToString(row.Cells["Parameter"].Value)));
                    row.Cells["Include"].Value = include;
                    // Row selection mirrors the check state, because the custom painting outlines
                    // only selected coloured rows.
                    row.Selected = include;
                }
                updateCount();
            };
            var all = B("全选", (s, ev) => selectRows(1));
            var none = B("清空勾选", (s, ev) => selectRows(0));
            var selectedOnly = B("仅勾选表内选中", (s, ev) => selectRows(2));
            all.Name = "BatchColorSelectAll";
            none.Name = "BatchColorSelectNone";
            all.Width = 110;
            none.Width = 140;
            selectedOnly.Width = 200;
            var selectionButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false
            };
            selectionButtons.Controls.Add(all);
            selectionButtons.Controls.Add(none);
            selectionButtons.Controls.Add(selectedOnly);
            selectionButtons.Controls.Add(count);
            var chosen = Color.FromArgb(57, 116, 150);
            Color existing;
            // The colour starts from a selected parameter that already has a custom colour.
            // Otherwise the default above stays.
            if (selected.Count > 0 && parameterRowColors.TryGetValue(selected.First(), out existing)) chosen = existing;
            var swatch = L("颜色预览", 11F, Color.White);
            swatch.AutoSize = false;
            swatch.Width = 220;
            swatch.Height = 42;
            swatch.TextAlign = ContentAlignment.MiddleCenter;
            Action updateSwatch = () =>
            {
                swatch.BackColor = chosen;
                // Perceived brightness uses weights 0.299/0.587/0.114, and at 145 or above the
                // text turns dark. For the default (57,116,150) this gives 17.0+68.1+17.1 ≈ 102.2,
                // so the text is white.
                swatch.ForeColor = chosen.R * .299 + chosen.G * .587 + chosen.B * .114 >= 145 ? Color.FromArgb(12, 28, 38) : Color.White;
            };
            var choose = B("选择颜色…", (s, ev) => { using (var ColorDialog = new ColorDialog { FullOpen = true, Color = chosen })
                { if (ColorDialog.ShowDialog(dialog) == DialogResult.OK) { chosen = ColorDialog.Color; updateSwatch(); } } });
            choose.Width = 170;
            var colorButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false
            };
            colorButtons.Controls.Add(choose);
            colorButtons.Controls.Add(swatch);
            apply.Click += (s, ev) => { List<string> names = checkedNames();
                // After applying, the dialog closes with OK. The empty check covers a click that
                // arrives while nothing is checked.
                if (names.Count == 0) return; ApplyBatchParameterColors(names, chosen); dialog.DialogResult = DialogResult.OK; };
            reset.Click += (s, ev) => { List<string> names = checkedNames();
                if (names.Count == 0) return; ApplyBatchParameterColors(names, null); dialog.DialogResult = DialogResult.OK; };
            apply.Width = reset.Width = 180;
            close.Width = 120;
            SetButtonState(apply, "positive");
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            buttons.Controls.Add(apply);
            buttons.Controls.Add(reset);
            buttons.Controls.Add(close);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.Controls.Add(hint, 0, 0);
            layout.Controls.Add(selectionButtons, 0, 1);
            layout.Controls.Add(grid, 0, 2);
            layout.Controls.Add(colorButtons, 0, 3);
            layout.Controls.Add(buttons, 0, 4);
            dialog.Controls.Add(layout);
            // Escape closes the dialog through the cancel button.
            dialog.CancelButton = close;
            ApplyThemeToControl(dialog, lightThemeActive);
            AttachParameterColorPainting(grid);
            Color r;
            foreach (DataGridViewRow row in grid.Rows)
                if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out r)) SetParameterRowColor(row, r);
            // The grid's default selection is dropped so that only the checked rows appear
            // selected.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
                row.Selected = Convert.ToBoolean(row.Cells["Include"].Value);
            updateSwatch();
            updateCount();
            // This is subscribed last, so filling and colouring the rows does not run updateCount;
            // it is called once explicitly above.
            grid.CellValueChanged += (s, ev) => updateCount();
            return dialog;
        }
        private void PinSelectedParametersBottom(object sender, EventArgs e)
        {
            List<DataGridViewRow> selectedRows = SelectedBoardParameterRows();
            if (selectedRows.Count == 0)
            {
                ShowLargeMessage("参数置底", "请先选择一个或多个参数单元格。");
                return;
            }
            foreach (DataGridViewRow row in selectedRows)
                bottomParameters.Add(Convert.ToString(row.Cells["Parameter"].Value));
            ApplyBottomParameterOrder();
            SaveNamingSettings();
            // The count is the number of selected rows, including any that were already pinned.
            commandState.Text = "已将 " + selectedRows.Count +
                " 个参数固定在表格底部";
            commandState.ForeColor = Color.LimeGreen;
        }
        private void UnpinSelectedParametersBottom(object sender, EventArgs e)
        {
            List<DataGridViewRow> selectedRows = SelectedBoardParameterRows();
            if (selectedRows.Count == 0)
            {
                ShowLargeMessage("取消参数置底", "请先选择一个或多个参数单元格。");
                return;
            }
            foreach (DataGridViewRow row in selectedRows)
                bottomParameters.Remove(Convert.ToString(row.Cells["Parameter"].Value));
            ApplyBottomParameterOrder();
            SaveNamingSettings();
            commandState.Text = "已取消 " + selectedRows.Count + " 个参数的置底记忆";
            commandState.ForeColor = Color.LimeGreen;
        }
        private void ApplyBottomParameterOrder()
        {
            // With no columns the grid is not built yet, so there is nothing to order.
            if (boardParameterGrid.Columns.Count == 0) return;
            // Rows are sorted by BottomParameterRank, and ties keep their captured original
            // position, so the order is stable.
            List<DataGridViewRow> ordered = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                .OrderBy(BottomParameterRank)
                .ThenBy(BoardParameterOriginalIndex)
                .ToList();
            // DataGridView has no move operation, so every row is removed and re-added in the new
            // order.
            foreach (DataGridViewRow row in ordered) boardParameterGrid.Rows.Remove(row);
            foreach (DataGridViewRow row in ordered) boardParameterGrid.Rows.Add(row);
        }
        private void CaptureBoardParameterOrder()
        {
            // Positions are snapshotted by name; rows with blank names get no entry.
            boardParameterOriginalOrder.Clear();
            for (int i = 0; i < boardParameterGrid.Rows.Count; i++)
            {
                string name = Convert.ToString(boardParameterGrid.Rows[i].Cells["Parameter"].Value);
                if (!string.IsNullOrWhiteSpace(name)) boardParameterOriginalOrder[name] = i;
            }
        }
        private bool BoardParameterIsInteger(DataGridViewRow row)
        {
            return row != null && string.Equals(Convert.ToString(row.Cells["ValueType"].Value), "整型", StringComparison.Ordinal);
        }
        private void AddBoardParameterRow(string name, string value, string description, string category, string valueType = null)
        {
            // A new name gets the next index so it sorts after existing rows; a known name keeps
            // its first index.
            if (!boardParameterOriginalOrder.ContainsKey(name)) boardParameterOriginalOrder[name] = boardParameterOriginalOrder.Count;
            // The type is integer for "int" in any case, for "整型", or when no type is given and
            // the name starts with "PWM_"; anything else is float.
            string normalizedType = string.Equals(valueType, "int", StringComparison.OrdinalIgnoreCase)
                || string.Equals(valueType, "整型", StringComparison.Ordinal)
                || (string.IsNullOrWhiteSpace(valueType) && name.StartsWith("PWM_", StringComparison.OrdinalIgnoreCase))
                ? "整型" : "浮点型";
            decimal numeric;
            // Parseable numbers are reformatted culture-invariantly, e.g. "12.6" becomes "13" for
            // integers and "1.5" becomes "1.500" for floats. Unparseable text is kept as given.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric))
                value = numeric.ToString(normalizedType == "整型" ? "0" : "0.000", CultureInfo.InvariantCulture);
            int index = boardParameterGrid.Rows.Add("☰", name, value, normalizedType, description ?? "");
            DataGridViewRow row = boardParameterGrid.Rows[index];
            // The category is stored in Tag and picks the row's group background; a blank category
            // becomes "自定义".
            row.Tag = string.IsNullOrWhiteSpace(category) ? "自定义" : category;
            row.Cells["Value"].Style.Font = new Font("Consolas", 11F, FontStyle.Bold);
        }
        private void CopyBoardParameterSelection()
        {
            DataObject selectionToCopy = boardParameterGrid.GetClipboardContent();
            if (selectionToCopy != null)
            {
                // Passing true keeps the copied data on the clipboard after the application exits.
                Clipboard.SetDataObject(selectionToCopy, true);
                commandState.Text = "已复制选中的单元格";
                commandState.ForeColor = Color.LimeGreen;
            }
        }
        private void StyleBoardParameterGrid(bool light)
        {
            // There is nothing to style until the columns exist.
            if (boardParameterGrid.Columns.Count == 0) return;
            boardParameterGrid.BackgroundColor = light ? Color.FromArgb(244, 247, 249) : Color.FromArgb(2, 10, 18);
            boardParameterGrid.GridColor = light ? Color.FromArgb(153, 171, 181) : Color.FromArgb(18, 48, 67);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor = light ? Color.FromArgb(215, 231, 239) : Color.FromArgb(5, 29, 45);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            // Header selection colours equal the normal colours, so headers never look
            // highlighted.
            boardParameterGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor;
            boardParameterGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor;
            boardParameterGrid.DefaultCellStyle.ForeColor = light ? Color.FromArgb(12, 28, 38) : Color.FromArgb(232, 245, 250);
            boardParameterGrid.DefaultCellStyle.SelectionBackColor = light ? Color.FromArgb(196, 224, 236) : Color.FromArgb(16, 94, 126);
            boardParameterGrid.DefaultCellStyle.SelectionForeColor = light ? Color.FromArgb(12, 28, 38) : Color.White;
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                string group = Convert.ToString(row.Tag);
                Color normal = light ? (group == "姿态" ? Color.FromArgb(235, 242, 246)
                    : group == "PWM幅度" ? Color.FromArgb(228, 235, 243) : Color.FromArgb(229, 240, 235))
                    : group == "姿态" ? Color.FromArgb(5, 27, 39) : group == "PWM幅度" ? Color.FromArgb(13, 22, 41) : Color.FromArgb(8, 31, 29);
                row.DefaultCellStyle.BackColor = normal;
                row.DefaultCellStyle.ForeColor = light ? Color.FromArgb(12, 28, 38) : Color.FromArgb(232, 245, 250);
                row.DefaultCellStyle.SelectionBackColor = boardParameterGrid.DefaultCellStyle.SelectionBackColor;
                row.DefaultCellStyle.SelectionForeColor = boardParameterGrid.DefaultCellStyle.SelectionForeColor;
                row.Cells["Value"].Style.BackColor = light ? Color.FromArgb(255, 249, 220) : Color.FromArgb(28, 34, 30);
                row.Cells["Value"].Style.ForeColor = light ? Color.FromArgb(116, 65, 0) : Color.FromArgb(255, 211, 78);
                row.Cells["Value"].Style.SelectionBackColor = light ? Color.FromArgb(245, 230, 164) : Color.FromArgb(16, 94, 126);
                row.Cells["Value"].Style.SelectionForeColor = light ? Color.FromArgb(90, 50, 0) : Color.White;
                Color rowColor;
                // Custom colours must come after the group and Value-cell styling, since they
                // overwrite both.
                if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out rowColor))
                { SetParameterRowColor(row, rowColor, light); }
            }
        }
        private static Color ParameterContrast(Color color)
        {
            return color.R * .299 + color.G * .587 + color.B * .114 >= 145 ? Color.FromArgb(12, 28, 38) : Color.White;
        }
        private Color ParameterDisplayColor(Color color, bool light)
        {
            // In the dark theme the chosen colour is blended with a dark background colour, weight
            // .38, before display; the light theme shows it unchanged.
            return light ? color : MixColor(color, Color.FromArgb(21, 32, 43), .38);
        }
        private void SetParameterRowColor(DataGridViewRow row, Color color, bool? light = null)
        {
            color = ParameterDisplayColor(color, light ?? lightThemeActive);
            // The selection colour is the row colour nudged 18% toward its contrast colour, so
            // selected rows stay distinguishable.
            Color selected = MixColor(color, ParameterContrast(color), .18);
            row.DefaultCellStyle.BackColor = color;
            row.DefaultCellStyle.ForeColor = ParameterContrast(color);
            row.DefaultCellStyle.SelectionBackColor = selected;
            row.DefaultCellStyle.SelectionForeColor = ParameterContrast(selected);
            // The dialog grid has no Value column, so the per-cell override applies only to grids
            // that do.
            if (row.DataGridView.Columns.Contains("Value"))
            {
                row.Cells["Value"].Style.BackColor = color;
                row.Cells["Value"].Style.ForeColor = ParameterContrast(color);
                row.Cells["Value"].Style.SelectionBackColor = selected;
                row.Cells["Value"].Style.SelectionForeColor = ParameterContrast(selected);
            }
        }
        private void AttachParameterColorPainting(DataGridView grid)
        {
            grid.CellPainting += (sender, e) =>
            {
                // Only real, selected cells at least 3px in each direction get the border; header
                // cells and tiny cells fall through to default painting.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || (e.State & DataGridViewElementStates.Selected) == 0 ||
                    e.CellBounds.Width < 3 || e.CellBounds.Height < 3) return;
                Color c;
                if (!parameterRowColors.TryGetValue(Convert.ToString(grid.Rows[e.RowIndex].Cells["Parameter"].Value), out c)) return;
                // The row's back colour is used instead of the stored colour, because in the dark
                // theme the row shows a blended display colour and the border must contrast with
                // what is actually drawn.
                c = grid.Rows[e.RowIndex].DefaultCellStyle.BackColor;
                // This paints every part except the focus rectangle, then draws a 2px border
                // inside the cell. Setting Handled stops the grid from painting the cell again on
                // top of the border.
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border |
                    DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground |
                    DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.SelectionBackground);
                using (var pen = new Pen(MixColor(c, ParameterContrast(c), .38), 2F))
                    e.Graphics.DrawRectangle(pen, e.CellBounds.X + 1, e.CellBounds.Y + 1,
                        e.CellBounds.Width - 3, e.CellBounds.Height - 3);
                e.Handled = true;
            };
        }
        private void ApplyParameterOrder(IEnumerable<string> names)
        {
            // A value that fails to commit blocks reordering with an exception rather than losing
            // the edit.
            if (!boardParameterGrid.EndEdit())
                throw new InvalidOperationException("请先修正参数值，再调整顺序。");
            // The given names come first in their order, with unknown names skipped and duplicates
            // removed. All remaining rows follow in their current order.
            List<DataGridViewRow> ordered = names.Select(FindBoardParameterRow).Where(row => row != null).Distinct().ToList();
            ordered.AddRange(boardParameterGrid.Rows.Cast<DataGridViewRow>().Where(row => !ordered.Contains(row)).ToArray());
            // The current cell is released before the rows are cleared and re-added.
            boardParameterGrid.CurrentCell = null;
            boardParameterGrid.SuspendLayout();
            try
            {
                boardParameterGrid.Rows.Clear();
                foreach (DataGridViewRow row in ordered) boardParameterGrid.Rows.Add(row);
            }
            finally
            {
                boardParameterGrid.ResumeLayout();
            }
            // An explicit order replaces pinning, and the new layout becomes the original order.
            bottomParameters.Clear();
            CaptureBoardParameterOrder();
        }
        private void ShowParameterOrder(object sender, EventArgs e)
        {
            // When a pending edit cannot be committed, the dialog is not opened.
            if (!boardParameterGrid.EndEdit()) return;
            using (Form dialog = CreateParameterOrderDialog())
                dialog.ShowDialog(this);
        }
    }
}
