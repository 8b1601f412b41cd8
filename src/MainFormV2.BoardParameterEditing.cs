/*
 * Edits the board parameter table in boardParameterGrid: reordering it through a separate dialog,
 * adding and removing rows, validating and normalizing names and values, and storing the table as
 * text. The reorder dialog copies the grid's rows into its own grid, rearranges them with buttons,
 * box selection and drag-and-drop, and hands back only the resulting name order through
 * ApplyParameterOrder. A typed value passes a key filter and a text filter, then
 * BoardParameterAssignment rewrites the cell in a fixed number format before SyncNamingParameters
 * and SaveNamingSettings persist it. Row colours are looked up by parameter name in
 * parameterRowColors both for painting and for serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Builds the reorder dialog without showing it; the caller shows it and reads
        /// DialogResult. boardParameterGrid itself is untouched until the apply button runs.
        /// </summary>
        private Form CreateParameterOrderDialog()
        {
            Form dialog = new StationForm
            {
                Text = "参数排序",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1080, 760),
                MinimumSize = new Size(960, 640),
                Font = new Font("Microsoft YaHei UI", 11F)
            };
            // Read-only so names and values cannot be typed over here; full-row multi-selection is
            // what the button moves, box selection and dragging all work on.
            ParameterOrderGrid grid = new ParameterOrderGrid
            {
                Name = "ParameterOrderGrid",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowDrop = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            grid.RowTemplate.Height = 42;
            EnableControlDoubleBuffer(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Position",
                HeaderText = "顺序",
                Width = 68,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns.Add("Parameter", "参数名");
            grid.Columns.Add("Value", "当前值");
            grid.Columns.Add("Description", "中文说明");
            grid.Columns["Value"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns["Value"].Width = 140;
            grid.Columns["Parameter"].FillWeight = 48;
            grid.Columns["Description"].FillWeight = 52;
            // Sorting is disabled so row order changes only through the moves below.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // Copies name, value and description with a 1-based position; row Tags and types stay
            // behind because only the name order goes back.
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                grid.Rows.Add(grid.Rows.Count + 1,
                    row.Cells["Parameter"].Value,
                    row.Cells["Value"].Value,
                    row.Cells["Description"].Value);
            }
            // Rows are moved as objects, so after every move the Position column is renumbered
            // 1..N from the current indexes and each named row's colour is applied again.
            Action refresh = delegate
            {
                for (int index = 0; index < grid.Rows.Count; index++)
                {
                    grid.Rows[index].Cells["Position"].Value = index + 1;
                    grid.Rows[index].Selected = grid.SelectedRows.Contains(grid.Rows[index]);
                }
                foreach (DataGridViewRow row in grid.Rows)
                {
                    Color color;
                    if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out color))
                    {
                        SetParameterRowColor(row, color, null);
                    }
                }
            };
            // position is an insertion index into the grid before the move (0 to Count); removing
            // selected rows above it shifts the target up by their number. Example with A–F, B and
            // C selected, dropped at 5 (before F): two selected rows lie above, position becomes
            // 3; after removal A D E F remain, and inserting at 3 and 4 gives A D E B C F.
            Action<List<DataGridViewRow>, int> insert = delegate(List<DataGridViewRow> selected, int position)
            {
                if (selected.Count == 0)
                {
                    return;
                }
                position = Math.Max(0, Math.Min(position, grid.Rows.Count));
                position -= selected.Count(delegate(DataGridViewRow row) { return row.Index < position; });
                foreach (DataGridViewRow row in selected)
                {
                    grid.Rows.Remove(row);
                }
                position = Math.Max(0, Math.Min(position, grid.Rows.Count));
                foreach (DataGridViewRow row in selected)
                {
                    grid.Rows.Insert(position++, row);
                }
                refresh();
                // Reselects the moved rows, keeping the current cell in the Value column if it was
                // there and otherwise in Parameter; the last row of the list ends up current.
                foreach (DataGridViewRow row in selected)
                {
                    grid.Rows[row.Index].Selected = true;
                    if (grid.CurrentCell != null &&
                        grid.Columns[grid.CurrentCell.ColumnIndex].Name == "Value")
                    {
                        grid.CurrentCell = grid.Rows[row.Index].Cells["Value"];
                    }
                    else
                    {
                        grid.CurrentCell = grid.Rows[row.Index].Cells["Parameter"];
                    }
                }
            };
            // direction is -1 for up and +1 for down. Rows are taken top to bottom and reversed
            // when moving down, so the row nearest the destination moves first and the rest follow
            // into the gap it leaves.
            Action<int> move = delegate(int direction)
            {
                List<DataGridViewRow> selected = grid.SelectedRows.Cast<DataGridViewRow>()
                    .Where(delegate(DataGridViewRow row) { return !row.IsNewRow; })
                    .OrderBy(delegate(DataGridViewRow row) { return row.Index; })
                    .ToList();
                if (selected.Count == 0)
                {
                    return;
                }
                if (direction > 0)
                {
                    selected.Reverse();
                }
                foreach (DataGridViewRow row in selected)
                {
                    int target = row.Index + direction;
                    // A row stays if it would leave the grid or land on a selected row, so a block
                    // at an edge does not move: with rows 0 and 1 selected moving up, row 0 has no
                    // target and row 1 would land on selected row 0.
                    if (target < 0 || target >= grid.Rows.Count || grid.Rows[target].Selected)
                    {
                        continue;
                    }
                    grid.Rows.Remove(row);
                    grid.Rows.Insert(target, row);
                }
                refresh();
                // Selection is restored from the saved list after the moves; grid.Select gives
                // focus back to the grid from the clicked button.
                foreach (DataGridViewRow row in selected)
                {
                    row.Selected = true;
                }
                grid.Select();
            };
            Point start = Point.Empty;
            bool canDrag = false;
            int dropPosition = -1;
            // Maps a screen point to an insertion index: the first row whose vertical middle lies
            // below the pointer, else Count; an empty grid gives 0. Example: the pointer in the
            // lower half of row 3 returns 4, meaning before row 4.
            Func<Point, int> positionAt = delegate(Point point)
            {
                Point local = grid.PointToClient(point);
                if (grid.Rows.Count == 0)
                {
                    return 0;
                }
                for (int index = 0; index < grid.Rows.Count; index++)
                {
                    Rectangle bounds = grid.GetRowDisplayRectangle(index, false);
                    if (local.Y < bounds.Top + (bounds.Height / 2))
                    {
                        return index;
                    }
                }
                return grid.Rows.Count;
            };
            // Draws a 4-pixel bar at the top edge of the row at dropPosition, or along the bottom
            // of the last row when the drop is at the end; -1 means no drag is over the grid.
            grid.Paint += delegate(object paintSender, PaintEventArgs paint)
            {
                if (dropPosition < 0)
                {
                    return;
                }
                using (Brush brush = new SolidBrush(Color.FromArgb(30, 87, 166)))
                {
                    if (dropPosition >= grid.Rows.Count)
                    {
                        paint.Graphics.FillRectangle(brush,
                            grid.GetRowDisplayRectangle(grid.Rows.Count - 1, false).Left,
                            grid.GetRowDisplayRectangle(grid.Rows.Count - 1, false).Bottom - 3,
                            grid.Width, 4);
                    }
                    else
                    {
                        Rectangle bounds = grid.GetRowDisplayRectangle(dropPosition, false);
                        paint.Graphics.FillRectangle(brush, bounds.Left, bounds.Top - 3, grid.Width, 4);
                    }
                }
            };
            grid.MouseDown += delegate(object downSender, MouseEventArgs down)
            {
                // The press point is the origin for both the drag threshold and box selection.
                start = down.Location;
                DataGridView.HitTestInfo hit = grid.HitTest(down.X, down.Y);
                bool blankBelowRows = hit.Type == DataGridViewHitTestType.None ||
                    hit.RowIndex < 0 || hit.RowIndex >= grid.Rows.Count;
                // Right-drag on blank space begins a box selection. A right-click on an unselected row
                // selects that row; an already-selected (possibly multi-row) selection is preserved so it
                // can still be dragged for a batch move.
                if (down.Button == MouseButtons.Right)
                {
                    if (blankBelowRows)
                    {
                        grid.ClearSelection();
                    }
                    else if (!grid.Rows[hit.RowIndex].Selected)
                    {
                        grid.ClearSelection();
                        grid.Rows[hit.RowIndex].Selected = true;
                    }
                }
                refresh();
            };
            grid.MouseMove += delegate(object moveSender, MouseEventArgs moveArgs)
            {
                // Nothing starts until a button is held and the pointer has moved at least
                // DragSize.Height pixels in Manhattan distance, e.g. 3 right and 2 down counts as
                // 5.
                if ((moveArgs.Button != MouseButtons.Left && moveArgs.Button != MouseButtons.Right) ||
                    Math.Abs(moveArgs.X - start.X) + Math.Abs(moveArgs.Y - start.Y) < SystemInformation.DragSize.Height)
                {
                    return;
                }
                DataGridView.HitTestInfo hit = grid.HitTest(moveArgs.X, moveArgs.Y);
                bool blankBelowRows = hit.Type == DataGridViewHitTestType.None ||
                    hit.RowIndex < 0 || hit.RowIndex >= grid.Rows.Count;
                // Right-dragging from blank space reselects on every move: each row whose bottom
                // is at or below the press point and whose top is at or above the pointer, which
                // are the rows covered when dragging downward.
                if (moveArgs.Button == MouseButtons.Right && blankBelowRows &&
                    (moveArgs.Button & MouseButtons.Left) == MouseButtons.None)
                {
                    grid.ClearSelection();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        Rectangle bounds = grid.GetRowDisplayRectangle(row.Index, true);
                        if (bounds.Bottom >= start.Y && bounds.Top <= moveArgs.Y)
                        {
                            row.Selected = true;
                        }
                    }
                    refresh();
                    return;
                }
                // A left drag from blank space does nothing; any other drag past the threshold
                // moves the current selection.
                if (moveArgs.Button == MouseButtons.Left &&
                    (moveArgs.Button & MouseButtons.Right) == MouseButtons.None && blankBelowRows)
                {
                    return;
                }
                // Sorted by index so insert keeps the rows' relative order at the drop point.
                List<DataGridViewRow> selected = grid.SelectedRows.Cast<DataGridViewRow>()
                    .Where(delegate(DataGridViewRow row) { return !row.IsNewRow; })
                    .OrderBy(delegate(DataGridViewRow row) { return row.Index; })
                    .ToList();
                if (selected.Count == 0)
                {
                    return;
                }
                canDrag = true;
                // Block again while dragging so the grid cannot rebuild or scroll during the move.
                grid.BeginInvoke(refresh);
                dropPosition = -1;
                // The row list itself is the drag data, and DragOver and DragDrop accept only that
                // type, so other drags are refused. DoDragDrop returns only when the drag ends.
                grid.DoDragDrop(selected, DragDropEffects.Move);
            };
            grid.MouseUp += delegate(object upSender, MouseEventArgs up)
            {
                canDrag = false;
                // Critical: never rebuild the grid inside MouseUp. That would Clear+Add the rows while
                // WinForms is still completing the interaction, immediately jumping the viewport.
                grid.BeginInvoke(refresh);
            };
            grid.DragOver += delegate(object dragSender, DragEventArgs drag)
            {
                // On each move over the grid with compatible data, the insertion index is
                // recalculated and the grid repainted to move the bar.
                drag.Effect = drag.Data.GetDataPresent(typeof(List<DataGridViewRow>))
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
                if (drag.Effect == DragDropEffects.Move)
                {
                    dropPosition = positionAt(new Point(drag.X, drag.Y));
                    grid.Invalidate();
                }
            };
            grid.DragLeave += delegate
            {
                dropPosition = -1;
                grid.Invalidate();
            };
            grid.DragDrop += delegate(object dragSender, DragEventArgs drag)
            {
                // Moves the dragged rows to the pointer's insertion index, then hides the bar.
                if (!drag.Data.GetDataPresent(typeof(List<DataGridViewRow>)))
                {
                    return;
                }
                insert((List<DataGridViewRow>)drag.Data.GetData(typeof(List<DataGridViewRow>)),
                    positionAt(new Point(drag.X, drag.Y)));
                dropPosition = -1;
            };
            grid.KeyDown += delegate(object keySender, KeyEventArgs key)
            {
                // Handled and SuppressKeyPress keep the grid from also processing Ctrl+S.
                if (key.Control && key.KeyCode == Keys.S)
                {
                    key.Handled = key.SuppressKeyPress = true;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
            };

            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Each entry is a label, a direction and a control name: ±1 steps the selection one
            // row through move, ±2 sends it to the top or bottom in a single MoveParameterRows
            // call with target 0 or Count.
            foreach (Tuple<string, int, string> item in new[]
            {
                Tuple.Create("置顶", -2, "OrderTop"),
                Tuple.Create("上移", -1, "OrderUp"),
                Tuple.Create("下移", 1, "OrderDown"),
                Tuple.Create("置底", 2, "OrderBottom")
            })
            {
                // Copied into a local so each button's handler keeps its own direction.
                int localDirection = item.Item2;
                Button button = B(item.Item1, delegate
                {
                    // 置顶/置底：选中行整体放到首/尾并保持视角（逐行移动一万格会越界而不动）。
                    if (localDirection == -2 || localDirection == 2)
                    {
                        MoveParameterRows(grid, grid.SelectedRows.Cast<DataGridViewRow>().ToList(), localDirection < 0 ? 0 : grid.Rows.Count);
                        refresh();
                    }
                    else
                    {
                        move(localDirection);
                    }
                });
                button.Name = item.Item3;
                button.Width = 100;
                tools.Controls.Add(button);
            }
            // Rebuilds the list from boardParameterGrid, which the dialog has not changed, so
            // every move since opening is undone.
            Button restore = B("恢复打开时顺序", delegate
            {
                grid.Rows.Clear();
                foreach (DataGridViewRow row in boardParameterGrid.Rows)
                {
                    grid.Rows.Add(grid.Rows.Count + 1,
                        row.Cells["Parameter"].Value,
                        row.Cells["Value"].Value,
                        row.Cells["Description"].Value);
                }
                refresh();
            });
            restore.Width = 200;
            tools.Controls.Add(restore);
            Label hint = BL("右键按住框选多个参数，再左键拖动选中行一起移动；Ctrl 追加、Shift 连选。放置后保持当前视角，确认后保存顺序。", 10F, Color.Silver);
            hint.AutoSize = false;
            hint.Dock = DockStyle.Fill;
            Button apply = B("应用顺序", delegate
            {
                // Passes the names in the dialog's order to ApplyParameterOrder, then restyles the
                // main grid, saves settings and sets the status text before closing with OK.
                ApplyParameterOrder(grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells["Parameter"].Value)).ToArray());
                StyleBoardParameterGrid(lightThemeActive); SaveNamingSettings(); commandState.Text = "参数顺序已保存";
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            });
            apply.Name = "ApplyParameterOrder";
            apply.Width = 160;
            SetButtonState(apply, "positive");
            Button cancel = B("取消", delegate
            {
                dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
            });
            cancel.Width = 120;
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            actions.Controls.Add(apply);
            actions.Controls.Add(cancel);
            // Four rows top to bottom: hint, move buttons, the grid taking all remaining height,
            // then apply and cancel.
            TableLayoutPanel panel = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                RowCount = 4,
                ColumnCount = 1
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            panel.Controls.Add(hint, 0, 0);
            panel.Controls.Add(tools, 0, 1);
            panel.Controls.Add(grid, 0, 2);
            panel.Controls.Add(actions, 0, 3);
            dialog.Controls.Add(panel);
            // Esc runs the cancel button.
            dialog.CancelButton = cancel;
            ApplyThemeToControl(dialog, lightThemeActive);
            AttachParameterColorPainting(grid);
            // First colouring of the dialog rows; refresh repeats it after every move.
            foreach (DataGridViewRow row in grid.Rows)
            {
                Color color;
                if (parameterRowColors.TryGetValue(Convert.ToString(row.Cells["Parameter"].Value), out color))
                {
                    SetParameterRowColor(row, color, null);
                }
            }
            return dialog;
        }

        /// <summary>
        /// Reads the ';'-separated list written by SerializeBoardParameterDefinitions, each item
        /// Base64 of UTF-8 text with tab-separated fields. Items that are not valid Base64 or have
        /// fewer than four fields are skipped, so one damaged item does not lose the rest; null
        /// gives an empty list.
        /// </summary>
        private List<string[]> ParseBoardParameterDefinitions(string text)
        {
            List<string[]> definitions = new List<string[]>();
            foreach (string item in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(item)).Split('\t');
                    if (fields.Length >= 4)
                    {
                        definitions.Add(fields);
                    }
                }
                catch
                {
                }
            }
            return definitions;
        }

        /// <summary>
        /// One Base64 item per row, joined with ';': name, value, description, row Tag, int or
        /// float, and the colour as an ARGB integer or empty. Base64 output never contains ';' or a
        /// tab, so field content cannot collide with either separator.
        /// </summary>
        private string SerializeBoardParameterDefinitions()
        {
            return string.Join(";", boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow row)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    Convert.ToString(row.Cells["Parameter"].Value) + "\t" +
                    Convert.ToString(row.Cells["Value"].Value) + "\t" +
                    Convert.ToString(row.Cells["Description"].Value) + "\t" +
                    Convert.ToString(row.Tag) + "\t" +
                    (BoardParameterIsInteger(row) ? "int" : "float") + "\t" +
                    (parameterRowColors.ContainsKey(Convert.ToString(row.Cells["Parameter"].Value))
                        ? parameterRowColors[Convert.ToString(row.Cells["Parameter"].Value)].ToArgb()
                            .ToString(CultureInfo.InvariantCulture)
                        : "")));
            }));
        }

        /// <summary>
        /// Parses ';'-separated name=value pairs, trimmed, with case-insensitive keys, splitting at
        /// the first '=' so a value may contain more. Items without '=' or starting with it are
        /// dropped and a later duplicate overwrites. Example: "Kp = 1.5;kp=2;=3" gives Kp → "2".
        /// </summary>
        private Dictionary<string, string> ParseSavedBoardParameters(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = item.IndexOf('=');
                if (split > 0)
                {
                    values[item.Substring(0, split).Trim()] = item.Substring(split + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>
        /// First row whose name matches ignoring case, or null when none does.
        /// </summary>
        private DataGridViewRow FindBoardParameterRow(string name)
        {
            return boardParameterGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(delegate(DataGridViewRow row)
            {
                return string.Equals(Convert.ToString(row.Cells["Parameter"].Value), name,
                    StringComparison.OrdinalIgnoreCase);
            });
        }

        private void ValidateBoardParameterRow(int rowIndex)
        {
            // Out-of-range indexes are ignored, which covers the -1 HandleParameterEnter passes
            // when there is no current row.
            if (rowIndex < 0 || rowIndex >= boardParameterGrid.Rows.Count)
            {
                return;
            }
            DataGridViewRow row = boardParameterGrid.Rows[rowIndex];
            string name = Convert.ToString(row.Cells["Parameter"].Value).Trim();
            // An ASCII letter, then up to 63 letters, digits or underscores, 64 in all. A bad name
            // only shows a message; the row stays as entered and nothing is saved.
            if (!Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,63}$"))
            {
                ShowLargeMessage("参数名称", "参数名称必须以英文字母开头，只能包含英文字母、数字和下划线，最长 64 个字符。");
                return;
            }
            // Names must be unique ignoring case and surrounding spaces, e.g. "Kp" and " kp "
            // clash.
            if (boardParameterGrid.Rows.Cast<DataGridViewRow>().Any(delegate(DataGridViewRow other)
            {
                return !ReferenceEquals(other, row) && string.Equals(
                    Convert.ToString(other.Cells["Parameter"].Value).Trim(), name, StringComparison.OrdinalIgnoreCase);
            }))
            {
                ShowLargeMessage("参数名称", "参数名称不能重复：" + name);
                return;
            }
            // BoardParameterAssignment rewrites the value cell or throws FormatException; only on
            // success is the row synced, the grid restyled and the settings saved.
            try
            {
                BoardParameterAssignment(row);
                SyncNamingParameters(new[] { row });
                StyleBoardParameterGrid(lightThemeActive);
                SaveNamingSettings();
            }
            catch (Exception exception)
            {
                ShowLargeMessage("参数数值", exception.Message);
            }
        }

        private void AddBoardParameter(object sender, EventArgs e)
        {
            // A modal dialog of input cards over a custom-scrolled list: the FlowLayoutPanel does
            // not scroll itself, its Top is set to minus the scrollbar value inside the viewport.
            using (Form dialog = new StationForm
            {
                Text = "新增调试参数",
                Width = 980,
                Height = 780,
                StartPosition = FormStartPosition.CenterParent,
                MinimumSize = new Size(860, 700),
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Microsoft YaHei UI", 11F),
                FormBorderStyle = FormBorderStyle.Sizable
            })
            {
                FlowLayoutPanel entries = new FlowLayoutPanel
                {
                    AutoScroll = false,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new Padding(6, 4, 6, 8)
                };
                Label emptyState = L("尚未添加参数\r\n点击左下角“+ 添加一组”开始填写", 11F, Color.Silver);
                emptyState.AutoSize = false;
                emptyState.Dock = DockStyle.Fill;
                emptyState.TextAlign = ContentAlignment.MiddleCenter;
                emptyState.Visible = false;
                Panel entriesViewport = new BufferedPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = Padding.Empty
                };
                ThemedVerticalScrollBar entriesScroll = new ThemedVerticalScrollBar
                {
                    Dock = DockStyle.Right
                };
                Panel entriesFrame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1) };
                entriesViewport.Controls.Add(entries);
                entriesViewport.Controls.Add(emptyState);
                entriesFrame.Controls.Add(entriesViewport);
                entriesFrame.Controls.Add(entriesScroll);
                // Declared before it is assigned so addEntry and the SizeChanged handler can test
                // it for null.
                Action updateEntryScroll = null;
                // Each card's Tag pairs its input box with its index label; the pair marks a
                // control as a card and lets the labels be renumbered 1..N by child order.
                Action refreshEntryCards = delegate
                {
                    foreach (Control item in entries.Controls)
                    {
                        if (item is Panel && item.Tag is KeyValuePair<RoundedInputControl, Label>)
                        {
                            KeyValuePair<RoundedInputControl, Label> value =
                                (KeyValuePair<RoundedInputControl, Label>)item.Tag;
                            value.Value.Text = (entries.Controls.GetChildIndex(item) + 1).ToString(CultureInfo.InvariantCulture);
                            value.Key.Invalidate();
                        }
                    }
                };
                // Content height is the card count times the last card's height (92 before any
                // card exists), e.g. 6 cards give 552 against the viewport's client height; with
                // no cards the empty-state label shows.
                updateEntryScroll = delegate
                {
                    // WinForms measures a control in its old host before its Dock assignment reaches
                    // the new host. Query the viewport directly so the scrollbar remains visible.
                    int entryHeight = 92;
                    int count = 0;
                    foreach (Control card in entries.Controls)
                    {
                        if (card.Tag is KeyValuePair<RoundedInputControl, Label>)
                        {
                            count++;
                            entryHeight = card.Height;
                        }
                    }
                    emptyState.Visible = count == 0;
                    entriesScroll.SetRange(count * entryHeight, entriesViewport.ClientSize.Height); entries.Top = -entriesScroll.Value;
                    refreshEntryCards();
                };
                entriesScroll.ValueChanged += delegate
                {
                    entries.Top = -entriesScroll.Value;
                };
                // Wheel delta is halved and negated: one notch up (+120) scrolls the list 60
                // pixels toward the top.
                MouseEventHandler scrollEntries = delegate(object scrollSender, MouseEventArgs scroll)
                {
                    entriesScroll.ScrollBy(-(scroll.Delta / 2));

                };
                entriesViewport.MouseWheel += scrollEntries;
                entries.MouseWheel += scrollEntries;
                Action addEntry = null;
                // Creates one card, appends it, sizes it to the viewport width less 8 with a
                // 300-pixel minimum, updates the scroll range and focuses its input box.
                addEntry = delegate
                {
                    const int cardHeight = 92;

                    Panel card = new Panel
                    {
                        Width = Math.Max(300, entriesViewport.ClientSize.Width - 8),
                        Height = cardHeight,
                        Top = 0,
                        Padding = new Padding(12, 4, 12, 5),
                        Margin = Padding.Empty,
                        BackColor = Color.Transparent
                    };
                    Label indexLabel = L("", 9.5F, Color.Silver);
                    indexLabel.AutoSize = false;
                    indexLabel.Dock = DockStyle.Left;
                    indexLabel.Width = 40;
                    indexLabel.TextAlign = ContentAlignment.MiddleCenter;
                    indexLabel.BackColor = Color.Transparent;
                    RoundedInputControl box = new RoundedInputControl
                    {
                        Multiline = true,
                        ScrollBars = ScrollBars.None,
                        BorderStyle = BorderStyle.None,
                        Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                        TextAlign = HorizontalAlignment.Left
                    };
                    Panel contents = new BufferedPanel
                    {
                        Dock = DockStyle.Fill,
                        Padding = new Padding(5, 9, 5, 24),
                        Cursor = Cursors.IBeam
                    };
                    box.Dock = DockStyle.Fill;
                    contents.Controls.Add(box);
                    card.Controls.Add(contents);
                    card.Controls.Add(indexLabel);
                    card.Tag = new KeyValuePair<RoundedInputControl, Label>(box, indexLabel);
                    card.AccessibleDescription = "参数输入组";
                    // Clicking anywhere in a card, including its padding, edits that card's input box.
                    EventHandler focusInput = delegate
                    {
                        box.Focus();
                    };
                    card.Click += focusInput;
                    contents.Click += focusInput;
                    entries.Controls.Add(card);
                    entries.PerformLayout();
                    // A FlowLayoutPanel does not necessarily apply Dock.Fill to a child inserted after
                    // its initial layout. Keep the card width 8px inside its viewport, where the custom
                    // scrollbar has room to appear when the entries exceed the visible height.
                    card.Width = Math.Max(300, entriesViewport.ClientSize.Width - 8);
                    if (updateEntryScroll != null)
                    {
                        updateEntryScroll();
                    }
                    box.Focus();
                    contents.Padding = new Padding(5, 9, 5, 8);
                    contents.PerformLayout();
                    ApplyThemeToControl(card, lightThemeActive);
                };

                Panel entriesToolbar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 12, 8, 7) };
                // Adds a card and asks the list to bring the new last card into view.
                Button addEntryButton = B("+  添加参数", delegate
                    {
                        addEntry();
                        entries.ScrollControlIntoView(entries.Controls[entries.Controls.Count - 1]);
                    });
                addEntryButton.AccessibleName = "增加一组参数输入";
                addEntryButton.Width = 158;
                addEntryButton.Height = 52;
                addEntryButton.Dock = DockStyle.Left;
                SetButtonState(addEntryButton, "positive");
                Button cancelDialog = B("取消", delegate
                {
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                });
                // Has no text and is the dialog's Enter target; its click clears every card only
                // when its AccessibleName is the clear-all name, otherwise it resets each card's
                // background to the list's background.
                Button toggleEntryRows = B("", null);
                toggleEntryRows.Width = 152;
                cancelDialog.Width = 124;
                toggleEntryRows.Height = cancelDialog.Height = 52;
                toggleEntryRows.Dock = cancelDialog.Dock = DockStyle.Right;
                SetButtonState(toggleEntryRows, "positive");
                toggleEntryRows.Click += delegate
                {
                    if (toggleEntryRows.AccessibleName == "全部取消这些参数")
                    {
                        entries.Controls.Clear();
                        updateEntryScroll();
                        return;
                    }
                    foreach (Control card in entries.Controls)
                    {
                        KeyValuePair<RoundedInputControl, Label> value =
                            (KeyValuePair<RoundedInputControl, Label>)card.Tag;
                        if (value.Key != null)
                        {
                            card.BackColor = entries.BackColor;
                        }
                    }
                };
                entriesToolbar.Controls.Add(toggleEntryRows);
                entriesToolbar.Controls.Add(cancelDialog);
                entriesToolbar.Controls.Add(addEntryButton);
                Panel format = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
                Label caption = L("填写参数信息；整型不接受小数，浮点型统一显示三位小数。可一次加入多组参数。", 10.5F, Color.Silver);
                caption.AutoSize = false;
                caption.Dock = DockStyle.Fill;
                caption.TextAlign = ContentAlignment.MiddleLeft;
                format.Controls.Add(caption);
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(20, 16, 20, 16),
                    RowCount = 3,
                    ColumnCount = 1
                };
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
                panel.Controls.Add(format, 0, 0);
                panel.Controls.Add(entriesFrame, 0, 1);
                panel.Controls.Add(entriesToolbar, 0, 2);
                // On resize the list is refitted to the viewport width, every card is rewidthed,
                // the scroll offset is kept and the range recomputed.
                entriesViewport.SizeChanged += delegate
                {
                    entries.Left = 0;
                    entries.Width = entriesViewport.ClientSize.Width;
                    entries.Top = -entriesScroll.Value;
                    foreach (Control card in entries.Controls)
                    {
                        card.Width = Math.Max(300, entriesViewport.ClientSize.Width - 8);
                    }
                    if (updateEntryScroll != null)
                    {
                        updateEntryScroll();
                    }
                };
                // The dialog opens with one empty card.
                addEntry();
                dialog.Controls.Add(panel);
                dialog.AcceptButton = toggleEntryRows;
                dialog.CancelButton = cancelDialog;
                ApplyThemeToControl(dialog, lightThemeActive);
                entriesScroll.SetTheme(lightThemeActive);
                updateEntryScroll();
                dialog.ShowDialog(this);
            }
        }

        private List<DataGridViewRow> SelectedBoardParameterRows()
        {
            // Rows touched by selected cells or selected whole rows, deduplicated and in grid
            // order, or the current row alone when nothing is selected. Example: cells in rows 4
            // and 2 plus full row 4 give rows 2 and 4.
            IEnumerable<int> selectedCells = boardParameterGrid.SelectedCells.Cast<DataGridViewCell>()
                .Select(delegate(DataGridViewCell cell) { return cell.RowIndex; });
            IEnumerable<int> selectedRows = boardParameterGrid.SelectedRows.Cast<DataGridViewRow>()
                .Select(delegate(DataGridViewRow row) { return row.Index; });
            List<int> indexes = selectedCells.Concat(selectedRows)
                .Where(delegate(int index) { return index >= 0 && index < boardParameterGrid.Rows.Count; })
                .Distinct()
                .OrderBy(delegate(int index) { return index; })
                .ToList();
            if (indexes.Count == 0 && boardParameterGrid.CurrentRow != null)
            {
                indexes.Add(boardParameterGrid.CurrentRow.Index);
            }
            return indexes.Select(delegate(int index) { return boardParameterGrid.Rows[index]; }).ToList();
        }

        private void RemoveBoardParameters(object sender, EventArgs e)
        {
            List<DataGridViewRow> rows = SelectedBoardParameterRows();
            if (rows.Count == 0)
            {
                ShowLargeMessage("删除参数", "请先选择要删除的参数。");
                return;
            }
            if (StationMessageBox.Show(this,
                    "确认从参数表中删除选中的 " + rows.Count + " 个参数？",
                    "删除参数",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // The new-row placeholder is skipped, and each removed name also leaves
            // bottomParameters; afterwards the order is recaptured and every remaining row
            // resynced before saving.
            foreach (DataGridViewRow row in rows)
            {
                if (!row.IsNewRow)
                {
                    bottomParameters.Remove(Convert.ToString(row.Cells["Parameter"].Value));
                    boardParameterGrid.Rows.Remove(row);
                }
            }
            CaptureBoardParameterOrder();
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
            SaveNamingSettings();
        }

        /// <summary>
        /// Validates one row, rewrites its value cell and returns name=value. The value is parsed
        /// with the invariant culture, then the current culture, and written invariantly with no
        /// decimals for integer rows and three for float rows. Examples: float "2" becomes "2.000";
        /// "1,5" fails invariant parsing but passes in a comma-decimal culture and becomes "1.500";
        /// "1e3" gives "1000.000".
        /// </summary>
        private string BoardParameterAssignment(DataGridViewRow row)
        {
            string name = Convert.ToString(row.Cells["Parameter"].Value).Trim();
            string text = Convert.ToString(row.Cells["Value"].Value).Trim();
            if (!Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,63}$"))
            {
                throw new FormatException("参数名称无效：" + name);
            }
            decimal value;
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                throw new FormatException(name + " 的数值无效");
            }
            bool integer = BoardParameterIsInteger(row);
            // Integer rows also need plain digits with an optional sign, so "7.0" or "1e3" is
            // refused even though it parses.
            if (integer && !Regex.IsMatch(text, @"^[+-]?\d+$"))
            {
                throw new FormatException(name + " 是整型参数，不能输入小数");
            }
            string normalized = value.ToString(integer ? "0" : "0.000", CultureInfo.InvariantCulture);
            row.Cells["Value"].Value = normalized;
            return name + "=" + normalized;
        }

        private bool BoardParameterCommandAvailable()
        {
            // Tries three command paths in order: an imported communication process with the HcPc
            // adapter active or attachable decides alone through HcPcReportsConnected; otherwise a
            // running external program whose protocol is ready; otherwise an open serial port with
            // the board channel ready.
            Process imported = FindImportedCommunicationProcess();
            if (imported != null && (hcPcAdapterActive || TryAttachHcPc()))
            {
                return HcPcReportsConnected();
            }
            if (communicationSoftware != null)
            {
                try
                {
                    // If HasExited throws, the serial check below decides.
                    if (!communicationSoftware.HasExited && externalProtocolReady)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return serial.IsOpen && boardCommandChannelReady;
        }
        private void ShowParameterShortcuts(object sender, EventArgs e)
        {
            ShowLargeMessage("快捷键提示",
                "在线调参\r\n\r\n" +
                "Enter：保存当前值并跳到下一项，不发送。\r\n" +
                "按住字母 S 再按 Enter：保存并发送当前参数 SET，成功写出后跳到下一项。\r\n\r\n" +
                "按住参数名上下拖动：框选多项，边缘自动滚动。\r\n" +
                "Ctrl + 鼠标框选：追加选择。\r\n" +
                "Shift + 点击参数名：连续选择。\r\n" +
                "Ctrl+C：复制选中内容。\r\n" +
                "最左侧三横线：拖动调整参数顺序。\r\n\r\n" +
                "点击“设置选中参数”：发送所选参数，每条至少间隔 500 ms。\r\n" +
                "数值框仅支持数字及浮点型的一个小数点；整型仅支持数字。");
        }

        private async void SendSelectedBoardParameters(object sender, EventArgs e)
        {
            Form owner = FindForm();
            // Sends only when the pointer lies inside the owning form's client area as the handler
            // runs; otherwise the event is ignored.
            if (owner != null && owner.ClientRectangle
                .Contains(owner.PointToClient(Control.MousePosition)))
            {
                await SendBoardParameters();
            }
        }

        private void ParameterValueKeyPress(object sender, KeyPressEventArgs e)
        {
            // Control keys and digits pass; '.' passes only when the current row exists and is a
            // float row; every other character, signs included, is swallowed.
            if (char.IsControl(e.KeyChar)) return;
            if (e.KeyChar >= '0' && e.KeyChar <= '9') return;
            e.Handled = e.KeyChar != '.' || boardParameterGrid.CurrentRow == null ||
                        BoardParameterIsInteger(boardParameterGrid.CurrentRow);
        }

        private void ParameterValueTextChanged(object sender, EventArgs e)
        {
            // Catches text that bypasses the key filter, such as a paste. A match with the row
            // type's pattern becomes the new fallback; anything else is replaced by the last valid
            // text with the caret clamped to its length. Example: "12.5" turned into "12.5a"
            // reverts to "12.5" and the caret moves from 5 to 4.
            if (restoringParameterEditor || parameterValueEditor == null ||
                boardParameterGrid.CurrentRow == null || boardParameterGrid.CurrentCell == null ||
                boardParameterGrid.Columns[boardParameterGrid.CurrentCell.ColumnIndex].Name != "Value")
            {
                return;
            }
            string text = parameterValueEditor.Text;
            if (Regex.IsMatch(text, BoardParameterIsInteger(boardParameterGrid.CurrentRow)
                ? @"^[0-9]*$" : @"^[0-9]*(\.[0-9]*)?$"))
            {
                parameterValueEditorValidText = text;
                return;
            }
            int selection = parameterValueEditor.SelectionStart;
            // Setting Text raises TextChanged again; the flag makes that nested call return at
            // once.
            restoringParameterEditor = true;
            try
            {
                parameterValueEditor.Text = parameterValueEditorValidText;
                parameterValueEditor.SelectionStart = Math.Min(selection, parameterValueEditor.TextLength);
            }
            finally
            {
                restoringParameterEditor = false;
            }
        }

        private async void HandleParameterEnter(bool send)
        {
            // A first Enter while a cell is being edited only commits the edit; the next Enter
            // validates the current row, optionally awaits sending, then moves to the next row's
            // Value cell.
            bool committing = boardParameterGrid.IsCurrentCellInEditMode;
            boardParameterGrid.EndEdit();
            if (committing)
            {
                return;
            }
            DataGridViewRow row = boardParameterGrid.CurrentRow;
            ValidateBoardParameterRow(row == null ? -1 : row.Index);
            if (send)
            {
                await SendBoardParameters();
            }
            // The current row is read again after the await; on the last row the cursor stays
            // where it is.
            int next = boardParameterGrid.CurrentRow == null ? 0 : boardParameterGrid.CurrentRow.Index + 1;
            if (next < boardParameterGrid.Rows.Count)
            {
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[next].Cells["Value"];
                boardParameterGrid.ClearSelection();
                boardParameterGrid.Rows[next].Selected = true;
            }
        }


        private Dictionary<string, string> ParseImportedParameterTypes(IEnumerable<string> lines)
        {
            // Collects "TYPE name = int|float" lines ignoring case, storing the type lower-case;
            // other lines are ignored and a later line for the same name wins. Example: "type
            // Kp=FLOAT" gives Kp → "float".
            Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines ?? Enumerable.Empty<string>())
            {
                Match match = Regex.Match((line ?? "").Trim(),
                    @"^TYPE\s+([A-Za-z][A-Za-z0-9_]{0,63})\s*=\s*(int|float)$",
                    RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    types[match.Groups[1].Value] = match.Groups[2].Value.ToLowerInvariant();
                }
            }
            return types;
        }
    }
}
