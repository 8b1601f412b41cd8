/*
 * Builds the board-parameter grid once and wires all of its behaviour: columns, context menu, dark
 * styling, initial rows, editing and validation, copying, row colours and drag reordering. Rows
 * come from saved definitions when any exist; otherwise they come from a built-in default table,
 * with saved values laid over it. After an edit ends, a deferred callback either revalidates the
 * row or saves settings. Dragging from the handle column passes a row list to MoveParameterRows,
 * which rebuilds the rows in the new order; the pin set is then cleared and the order and settings
 * are saved. Shared state includes parameterRowColors, bottomParameters and the tracked value
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
using System.Globalization;

namespace WaterRocketGroundStation {
    public partial class MainFormV2 : StationForm {
        private void SetupBoardParameterGrid() {
            // Once columns exist the method returns at once, so a second call cannot add duplicate
            // columns, rows or event subscriptions.
            if (boardParameterGrid.Columns.Count > 0) return;
            boardParameterGrid.AllowUserToAddRows = false;
            boardParameterGrid.AllowUserToDeleteRows = false;
            boardParameterGrid.AllowUserToResizeRows = false;
            boardParameterGrid.MultiSelect = true;
            boardParameterGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            boardParameterGrid.RowHeadersVisible = false;
            boardParameterGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            boardParameterGrid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            var ctx = new ContextMenuStrip();
            var miCopy = new ToolStripMenuItem("复制选中内容");
            var pinParameterBottom = new ToolStripMenuItem("将选中参数置底"); var unpinParameterBottom = new ToolStripMenuItem("取消选中参数置底");
            miCopy.Click += (s,e)=> CopyBoardParameterSelection();
            pinParameterBottom.Click += PinSelectedParametersBottom; unpinParameterBottom.Click += UnpinSelectedParametersBottom;
            var miColor = new ToolStripMenuItem("设置选中参数行颜色…");
            var miResetColor = new ToolStripMenuItem("恢复选中参数行默认颜色");
            // The dialog starts from the first selected row's back colour. The chosen colour is
            // stored under each row's Parameter text, so it follows the parameter name rather than
            // the row position, and it survives reordering.
            miColor.Click += (s,e) => {
                var selectedRows = SelectedBoardParameterRows();
                if (selectedRows.Count == 0) return;
                using (var dlg = new ColorDialog { FullOpen = true, Color = selectedRows[0].DefaultCellStyle.BackColor }) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    foreach (var row in selectedRows) parameterRowColors[Convert.ToString(row.Cells["Parameter"].Value)] = dlg.Color;
                }
                StyleBoardParameterGrid(lightThemeActive); SaveNamingSettings();
            };
            miResetColor.Click += (s,e) => {
                // Removing the key lets StyleBoardParameterGrid fall back to the default colour.
                // Names that have no stored colour are ignored by Remove.
                foreach (var row in SelectedBoardParameterRows()) parameterRowColors.Remove(Convert.ToString(row.Cells["Parameter"].Value));
                StyleBoardParameterGrid(lightThemeActive); SaveNamingSettings();
            };
            ctx.Items.Add(miColor); ctx.Items.Add(miResetColor); ctx.Items.Add(new ToolStripSeparator());
            var miBatchColors = new ToolStripMenuItem("批量设置参数颜色…");
            miBatchColors.Click += ShowBatchParameterColors;
            ctx.Items.Add(miBatchColors); ctx.Items.Add(miCopy);
            ctx.Items.Add(new ToolStripSeparator()); ctx.Items.Add(pinParameterBottom); ctx.Items.Add(unpinParameterBottom);
            boardParameterGrid.ContextMenuStrip = ctx;
            // The pin item shows only if some selected row is not in bottomParameters, and the
            // unpin item only if some selected row is. A mixed selection shows both. With no
            // selected rows the menu does not open.
            ctx.Opening += (sender,e)=> {
                var selected = SelectedBoardParameterRows();
                bool hasTop = selected.Any(row=>!bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)));
                bool hasBottom = selected.Any(row=>bottomParameters.Contains(Convert.ToString(row.Cells["Parameter"].Value)));
                pinParameterBottom.Visible = hasTop; unpinParameterBottom.Visible = hasBottom; e.Cancel = selected.Count == 0;
            };
            boardParameterGrid.BackgroundColor = Color.FromArgb(5,19,31);
            boardParameterGrid.BorderStyle = BorderStyle.FixedSingle;
            boardParameterGrid.GridColor = Color.FromArgb(31,83,108);
            boardParameterGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemePalette.ButtonBgDark;
            boardParameterGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            boardParameterGrid.EnableHeadersVisualStyles = false;
            boardParameterGrid.DefaultCellStyle.BackColor = Color.FromArgb(8,28,44);
            boardParameterGrid.DefaultCellStyle.ForeColor = Color.White;
            boardParameterGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(18,94,125);
            boardParameterGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            boardParameterGrid.Font = new Font("Microsoft YaHei UI", 11f);
            boardParameterGrid.RowTemplate.Height = 40;
            boardParameterGrid.ColumnHeadersHeight = 42;
            boardParameterGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleVertical;
            boardParameterGrid.AllowDrop = true;
            AttachParameterColorPainting(boardParameterGrid);
            // The handle glyph comes from NullValue, so these cells hold no value. A drag can only
            // start from this column (see MouseDown).
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReorderHandle", HeaderText = "", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 48, MinimumWidth = 48, Resizable = DataGridViewTriState.False, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 14f, FontStyle.Bold), ForeColor = cyan, NullValue = "☰" } });
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parameter", HeaderText = "参数名", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 48 });
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "参数值", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 135 });
            var valueTypeColumn = new DataGridViewComboBoxColumn { Name = "ValueType", HeaderText = "类型", ReadOnly = true, Visible = false, SortMode = DataGridViewColumnSortMode.NotSortable, Width = 100, FlatStyle = FlatStyle.Flat };
            valueTypeColumn.Items.AddRange("浮点型", "整型");
            boardParameterGrid.Columns.Add(valueTypeColumn);
            boardParameterGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "中文说明", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 52 });
            // Each default row holds category, display label, parameter name, value text and unit.
            // The table is used only when there are no saved definitions.
            object[,] defaults = {
                {"姿态","Pitch Kp","Kp_att_pitch","120.000",""},
                {"姿态","Roll Kp","Kp_att_roll","10.000",""},
                {"姿态","Pitch Kd","Kd_att_pitch","0.000",""},
                {"姿态","Roll Kd","Kd_att_roll","0.000",""},
                {"姿态","Pitch 死区","ATTITUDE_DEADBAND_PITCH_DEG","2.000","°"},
                {"姿态","Roll 死区","ATTITUDE_DEADBAND_ROLL_DEG","0.500","°"},
                {"姿态","偏航舵机附加角度限幅","YAW_SERVO_ANGLE_LIMIT_DEG","10.000","°"},
                {"PWM幅度","PE9 幅度","PWM_AMPLITUDE_PE9_US","161","μs"},
                {"PWM幅度","PE11 幅度","PWM_AMPLITUDE_PE11_US","161","μs"},
                {"PWM幅度","PD12 幅度","PWM_AMPLITUDE_PD12_US","222","μs"},
                {"PWM幅度","PD13 幅度","PWM_AMPLITUDE_PD13_US","222","μs"},
                {"PWM中心","PE9 中心","PWM_CENTER_PE9_US","1730","μs"},
                {"PWM中心","PE11 中心","PWM_CENTER_PE11_US","1530","μs"},
                {"PWM中心","PD12 中心","PWM_CENTER_PD12_US","1568","μs"},
                {"PWM中心","PD13 中心","PWM_CENTER_PD13_US","1370","μs"}
            };
            var overridden = ParseSavedBoardParameters(savedBoardParameters);
            var savedDefinitions = ParseBoardParameterDefinitions(savedBoardParameterDefinitions);
            // When saved definitions exist they alone define the rows, and the default table and
            // overrides are skipped for them. The fields are passed by position. A sixth field
            // that parses as an invariant-culture integer becomes an ARGB row colour, keyed by the
            // first field.
            if (savedDefinitions.Count > 0) {
                foreach(var row in savedDefinitions) {
                    AddBoardParameterRow(row[0], row[1], row[2], row[3], row.Length >= 5 ? row[4] : null);
                    int rowColor; if(row.Length >= 6 && int.TryParse(row[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out rowColor)) parameterRowColors[row[0]] = Color.FromArgb(rowColor);
                }
            } else for (int i = 0; i < defaults.GetLength(0); i++) {
                string cat=(string)defaults[i,0], label=(string)defaults[i,1], name=(string)defaults[i,2];
                string value=(string)defaults[i,3], unit=(string)defaults[i,4];
                // A saved override replaces the default value text when the name matches.
                if (overridden.ContainsKey(name)) value = overridden[name];
                // The unit is added in full-width parentheses, so "Pitch 死区" with unit "°" becomes
                // "Pitch 死区（°）". Entries with an empty unit get no suffix.
                AddBoardParameterRow(name, value, label + (string.IsNullOrEmpty(unit)?"":"（" + unit + "）"), cat, null);
            }
            // Guarantees the yaw limit row exists even when saved definitions lack it. It uses a
            // saved override if there is one, otherwise 10.000.
            if (FindBoardParameterRow("YAW_SERVO_ANGLE_LIMIT_DEG") == null) {
                string angleLimit=overridden.ContainsKey("YAW_SERVO_ANGLE_LIMIT_DEG")?overridden["YAW_SERVO_ANGLE_LIMIT_DEG"]:"10.000";
                AddBoardParameterRow("YAW_SERVO_ANGLE_LIMIT_DEG", angleLimit, "偏航舵机附加角度限幅（°）", "姿态", null);
            }
            // Edit mode is allowed only in the Value and Description columns. This backs up the
            // ReadOnly settings of the other columns.
            boardParameterGrid.CellBeginEdit += (sender,e)=> {
                if (e.ColumnIndex!=boardParameterGrid.Columns["Value"].Index && e.ColumnIndex!=boardParameterGrid.Columns["Description"].Index)
                    e.Cancel=true;
            };
            boardParameterGrid.CellClick += (sender,e)=> {
                if (e.RowIndex<0) return;
                // Clicking a name cell copies the name to the clipboard instead of editing it. A
                // clipboard exception is caught and reported in commandState rather than thrown.
                if (e.ColumnIndex==boardParameterGrid.Columns["Parameter"].Index) {
                    string name=Convert.ToString(boardParameterGrid.Rows[e.RowIndex].Cells["Parameter"].Value);
                    if (!string.IsNullOrWhiteSpace(name)) {
                        try { Clipboard.SetText(name); commandState.Text="已复制参数名："+name; commandState.ForeColor=Color.LimeGreen; }
                        catch (Exception ex) { commandState.Text="复制失败："+ex.Message; commandState.ForeColor=Color.OrangeRed; }
                    }
                    return;
                }
                if (e.ColumnIndex!=boardParameterGrid.Columns["Value"].Index &&
                    e.ColumnIndex!=boardParameterGrid.Columns["Description"].Index) return;
                // If the grid refuses to move the current cell, for example because the cell being
                // left fails validation, no edit starts.
                if (!boardParameterGrid.TryNavigateToCell(boardParameterGrid.Rows[e.RowIndex].Cells[e.ColumnIndex])) return;
                boardParameterGrid.BeginEdit(true);
                // Select-all is deferred with BeginInvoke so it runs after the click has been
                // handled and the editing control exists.
                BeginInvoke((MethodInvoker)delegate {
                    var editor = boardParameterGrid.EditingControl as TextBox;
                    if (editor != null) editor.SelectAll();
                });
            };
            boardParameterGrid.CellValidating += (sender,e)=> {
                if (e.RowIndex<0 || e.ColumnIndex!=boardParameterGrid.Columns["Value"].Index) return;
                decimal number;
                string text=Convert.ToString(e.FormattedValue).Trim();
                // The text is tried as invariant culture first and then as the current culture,
                // both with NumberStyles.Float (sign, decimal point, exponent, no thousands
                // separators). For example, "1e3" passes, and "1,5" passes only under a culture
                // that uses a comma as the decimal separator.
                if (!decimal.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out number) &&
                    !decimal.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out number)) {
                    // Cancelling keeps focus in the cell until the user enters a valid number.
                    e.Cancel=true;
                    commandState.Text="参数值必须是有效数字"; commandState.ForeColor=Color.OrangeRed; return;
                }
                // Integer rows also require an optional sign followed by digits only. So "12.0"
                // and "1e3" pass the decimal check but are rejected here.
                if (BoardParameterIsInteger(boardParameterGrid.Rows[e.RowIndex]) &&
                    !Regex.IsMatch(text, @"^[+-]?\d+$")) {
                    e.Cancel=true; commandState.Text="整型参数不能输入小数"; commandState.ForeColor=Color.OrangeRed; return;
                }
            };
            boardParameterGrid.CellEndEdit += (sender,e)=> {
                // The value filters are detached when the edit ends, so an editing TextBox reused
                // for a Description cell no longer carries them.
                if (parameterValueEditor != null) {
                    parameterValueEditor.KeyPress -= ParameterValueKeyPress; parameterValueEditor.TextChanged -= ParameterValueTextChanged; parameterValueEditor = null;
                }
                if (e.RowIndex<0) return;
                var editedRow = boardParameterGrid.Rows[e.RowIndex];
                // This runs after the grid finishes ending the edit. It skips if the form is
                // disposed or the row is no longer in this grid, because a removed row's
                // DataGridView is null.
                BeginInvoke((MethodInvoker)delegate {
                    if (IsDisposed || !ReferenceEquals(editedRow.DataGridView, boardParameterGrid)) return;
                    // A Value edit that has truly ended, with the grid not editing or the current
                    // cell elsewhere, revalidates the row and returns without saving here. A
                    // Description edit, or a Value cell that went straight back into edit mode,
                    // saves settings instead.
                    if (e.ColumnIndex==boardParameterGrid.Columns["Value"].Index &&
                        (!boardParameterGrid.IsCurrentCellInEditMode ||
                         !ReferenceEquals(boardParameterGrid.CurrentCell, editedRow.Cells["Value"]))) {
                        ValidateBoardParameterRow(editedRow.Index);
                        return;
                    }
                    SaveNamingSettings();
                });
            };
            boardParameterGrid.KeyDown += (sender,e)=> {
                if (!e.Control || e.KeyCode!=Keys.C) return;
                // SuppressKeyPress stops the grid's built-in clipboard copy from also running
                // after the custom copy.
                CopyBoardParameterSelection(); e.Handled=true; e.SuppressKeyPress=true;
            };
            boardParameterGrid.ParameterEnter += ApplyBoardParameterFromGridAsync;
            boardParameterGrid.EditingControlShowing += (sender,e)=> {
                var editor = e.Control as TextBox;
                bool valueCell = boardParameterGrid.CurrentCell != null &&
                                 boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name == "Value";
                // IME is disabled only while editing a value, so number entry is not held in
                // input-method composition. Description cells keep normal IME.
                if (editor != null) editor.ImeMode = valueCell ? ImeMode.Disable : ImeMode.NoControl;
                // The grid can reuse one TextBox across cells, so handlers from the last value
                // edit are removed first. Subscribing again without this would fire them twice.
                if (parameterValueEditor != null) {
                    parameterValueEditor.KeyPress -= ParameterValueKeyPress;
                    parameterValueEditor.TextChanged -= ParameterValueTextChanged;
                }
                parameterValueEditor = null;
                if (boardParameterGrid.CurrentCell == null ||
                    boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name != "Value") return;
                parameterValueEditor = e.Control as TextBox;
                if (parameterValueEditor == null) return;
                // The editor's starting text is recorded as the last valid value for the attached
                // handlers.
                parameterValueEditorValidText = parameterValueEditor.Text;
                parameterValueEditor.KeyPress += ParameterValueKeyPress;
                parameterValueEditor.TextChanged += ParameterValueTextChanged;
            };
            // Drag state shared by the lambdas below: the row pressed on the handle (-1 when not
            // armed), the insertion index (-1 when no indicator shows) and the mouse-down point.
            int draggedParameterRow=-1; int parameterDropRow=-1; Point parameterDragStart=Point.Empty;
            boardParameterGrid.CellMouseEnter += (s,e)=> { if(e.ColumnIndex==boardParameterGrid.Columns["ReorderHandle"].Index && e.RowIndex>=0) boardParameterGrid.Cursor=ThemeCursors.Hand(lightThemeActive); };
            boardParameterGrid.CellMouseLeave += (s,e)=> { if(e.ColumnIndex==boardParameterGrid.Columns["ReorderHandle"].Index) boardParameterGrid.Cursor=ThemeCursors.Arrow(lightThemeActive); };
            boardParameterGrid.MouseDown += (s,e)=> {
                var hit=boardParameterGrid.HitTest(e.X,e.Y);
                // A right-click on an unselected row makes that row the only selection, so the
                // context menu acts on it. A right-click inside the current selection keeps the
                // selection as it is.
                if(e.Button==MouseButtons.Right && hit.RowIndex>=0 && hit.ColumnIndex>=0) {
                    bool rowSelected=boardParameterGrid.Rows[hit.RowIndex].Cells.Cast<DataGridViewCell>().Any(cell=>cell.Selected);
                    if(!rowSelected) {
                        if(!boardParameterGrid.TryNavigateToCell(boardParameterGrid.Rows[hit.RowIndex].Cells["Parameter"])) return;
                        boardParameterGrid.ClearSelection(); boardParameterGrid.Rows[hit.RowIndex].Selected=true;
                    }
                }
                // A drag is armed only by a left press on the handle column. Any other press
                // resets the row to -1.
                draggedParameterRow=e.Button==MouseButtons.Left && hit.RowIndex>=0 && hit.ColumnIndex==boardParameterGrid.Columns["ReorderHandle"].Index?hit.RowIndex:-1;
                parameterDragStart=e.Location;
            };
            boardParameterGrid.MouseMove += (s,e)=> {
                if(e.Button != MouseButtons.Left || draggedParameterRow<0 || draggedParameterRow>=boardParameterGrid.Rows.Count) return;
                Size dragArea = SystemInformation.DragSize;
                // Dragging starts once the pointer moves at least half the system drag size on
                // either axis. With a 4×4 drag size, 2 px is enough.
                if(Math.Abs(e.X-parameterDragStart.X)<dragArea.Width/2 && Math.Abs(e.Y-parameterDragStart.Y)<dragArea.Height/2) return;
                // If the pressed row is selected, the whole selection moves together; otherwise
                // only that row moves. DoDragDrop returns after the drop ends, and the drag is
                // then disarmed.
                var data = SelectedBoardParameterRows(); if(!data.Contains(boardParameterGrid.Rows[draggedParameterRow])) data = new List<DataGridViewRow>{boardParameterGrid.Rows[draggedParameterRow]};
                boardParameterGrid.DoDragDrop(data,DragDropEffects.Move);draggedParameterRow=-1;
            };
            boardParameterGrid.DragOver += (s,e)=> {
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>))) { e.Effect=DragDropEffects.None;return; }
                Point p=boardParameterGrid.PointToClient(new Point(e.X,e.Y));var hit=boardParameterGrid.HitTest(p.X,p.Y);
                // Points below the rows or on the header give a miss and insert at the end. A
                // point in the lower half of a row inserts after it, so hovering low on row 3
                // gives index 4. The result is clamped to 0..Rows.Count.
                int idx=hit.RowIndex<0?boardParameterGrid.Rows.Count:hit.RowIndex;
                if(hit.RowIndex>=0){ var r=boardParameterGrid.GetRowDisplayRectangle(hit.RowIndex,false); if(p.Y>r.Top+r.Height/2) idx++; }
                parameterDropRow=Math.Max(0,Math.Min(idx,boardParameterGrid.Rows.Count));
                e.Effect=DragDropEffects.Move;boardParameterGrid.Invalidate();
            };
            boardParameterGrid.Paint += (s,e)=> {
                if(parameterDropRow<0 || boardParameterGrid.Rows.Count==0) return;
                // The 3 px line is drawn at the top of the target row. When the index equals
                // Rows.Count, it goes at the bottom of the last row.
                Rectangle r=boardParameterGrid.GetRowDisplayRectangle(Math.Min(parameterDropRow,boardParameterGrid.Rows.Count-1),false);
                int y=parameterDropRow>=boardParameterGrid.Rows.Count?r.Bottom-1:r.Top;
                using(var pen=new Pen(cyan,3)) e.Graphics.DrawLine(pen,0,y,boardParameterGrid.Width-20,y);
            };
            // Leaving the grid clears the indicator, so a cancelled drag leaves no line behind.
            boardParameterGrid.DragLeave += (s,e)=> { parameterDropRow=-1;boardParameterGrid.Invalidate(); };
            boardParameterGrid.DragDrop += (s,e)=> {
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)) || parameterDropRow<0) return;
                MoveParameterRows(boardParameterGrid,(List<DataGridViewRow>)e.Data.GetData(typeof(List<DataGridViewRow>)),parameterDropRow);
                // A manual reorder discards bottom pins. The set is cleared and the new order
                // captured before restyling and saving.
                parameterDropRow=-1; bottomParameters.Clear();CaptureBoardParameterOrder();StyleBoardParameterGrid(lightThemeActive);
                SaveNamingSettings(); commandState.Text="已拖动调整参数顺序";commandState.ForeColor=Color.LimeGreen;
            };
            new ToolTip().SetToolTip(boardParameterGrid,"按住参数名或右键框选多行（Ctrl 追加、Shift 连选）；拖动选中行左侧三横线可一起排序，放置后保持视角");
            // Pinned parameters move to the bottom only after every row is added. Styling and
            // naming sync then run on that final order.
            ApplyBottomParameterOrder();
            StyleBoardParameterGrid(lightThemeActive);
            boardParameterGrid.ClearSelection();
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
        }

        private void ShowBatchParameterColors(object sender, EventArgs e) {
            // The using block disposes the dialog once its modal session closes.
            using (var dialog = CreateBatchParameterColorDialog()) dialog.ShowDialog(this);
        }

        /// <summary>
        /// Moves rows by rebuilding the collection. For example, with five rows, moving rows 1 and
        /// 3 to position 4: two moving rows lie before 4, so target is 2. The remaining rows
        /// [0,2,4] become [0,2,1,3,4], placing the moved rows just before old row 4.
        /// </summary>
        private static void MoveParameterRows(DataGridView grid, List<DataGridViewRow> moving, int position) {
            // The scroll position is saved first because Rows.Clear resets it.
            int first = grid.FirstDisplayedScrollingRowIndex;
            int horizontal = grid.HorizontalScrollingOffset;
            var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
            // Keeps only moving rows that are in this grid, in grid order. The order of the
            // dragged list does not matter, and foreign rows are dropped.
            moving = rows.Where(moving.Contains).ToList();
            position = Math.Max(0, Math.Min(position, rows.Count));
            int target = position - rows.Take(position).Count(moving.Contains);
            var remaining = rows.Where(row => !moving.Contains(row)).ToList();
            remaining.InsertRange(target, moving);
            // No cell is left current while its row is removed. The same row objects are added
            // back, so their values and cell styles are kept.
            grid.CurrentCell = null; grid.Rows.Clear(); foreach(var row in remaining) grid.Rows.Add(row);
            // The moved rows end up selected, so a further drag or menu action still applies to
            // them.
            grid.ClearSelection(); foreach(var row in moving) foreach(DataGridViewCell cell in row.Cells) cell.Selected = true;
            // The first visible row is restored and clamped to the last row, so the view does not
            // jump after the drop.
            if(first >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(first, grid.Rows.Count - 1);
            grid.HorizontalScrollingOffset = horizontal;
        }
    }
}
