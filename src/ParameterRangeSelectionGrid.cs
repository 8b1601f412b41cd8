/*
 * Three grids add pointer-drag row selection. The range grid starts a drag on a right click or a
 * left click in the Parameter column. It keeps an anchor row plus a snapshot of retained rows, and
 * on every move or 70 ms timer tick it reselects the rows from anchor to pointer, scrolling near
 * the edges. It also turns a bare Enter in the Value column into ParameterEnter. The colour grid
 * drags one check value across its Include column, and the order grid keeps a multi-row selection
 * when a selected row is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WaterRocketGroundStation {
internal class ParameterRangeSelectionGrid : DataGridView {
    /// <summary>
    /// A set 0x8000 bit in the result means the key is down.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    private readonly Timer rangeTimer = new Timer { Interval = 70 };
    /// <summary>
    /// -1 means no range drag is in progress.
    /// </summary>
    private int anchor = -1;
    internal bool SingleRowWheel;
    private Action<bool> parameterEnter;
    public event Action<bool> ParameterEnter { add { parameterEnter += value; } remove { parameterEnter -= value; } }
    private bool testSendKey;
    private bool navigationValidationCancelled;

    protected override void OnCellValidating(DataGridViewCellValidatingEventArgs e) {
        base.OnCellValidating(e);
        if (e.Cancel) {
            navigationValidationCancelled = true;
        }
    }

    /// <summary>
    /// True only if the current cell really moved; an InvalidOperationException thrown after
    /// validation was cancelled becomes false, and any other exception propagates.
    /// </summary>
    internal bool TryNavigateToCell(DataGridViewCell destination) {
        navigationValidationCancelled = false;
        try {
            CurrentCell = destination;
            return CurrentCell == destination;
        }
        catch (InvalidOperationException) when (navigationValidationCancelled) {
            return false;
        }
    }

    /// <summary>
    /// Drives a click through the grid's own handlers without real input.
    /// </summary>
    internal void TestPointerClick(MouseButtons button, Point point) {
        OnMouseDown(new MouseEventArgs(button, 1, point.X, point.Y, 0));
        OnMouseUp(new MouseEventArgs(button, 1, point.X, point.Y, 0));
    }

    private bool HandleParameterKey(Keys keyData) {
        // Only a bare Enter in the Value column, with at least one subscriber, is consumed.
        if ((keyData & Keys.KeyCode) != Keys.Return || (keyData & (Keys.Shift | Keys.Control | Keys.Alt)) != 0
            || CurrentCell == null || Columns[CurrentCell.ColumnIndex].Name != "Value" || parameterEnter == null) {
            return false;
        }
        // True when S is held or SubmitParameterKey simulated it.
        parameterEnter(testSendKey || (GetKeyState(83 /* VK_S */) & 0x8000) != 0);
        return true;
    }

    protected override bool ProcessDialogKey(Keys keyData) {
        // Enter is checked on both key paths; returning true stops the grid's default Enter
        // handling.
        return HandleParameterKey(keyData) || base.ProcessDialogKey(keyData);
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e) {
        return HandleParameterKey(e.KeyData) || base.ProcessDataGridViewKey(e);
    }

    internal bool SubmitParameterKey(Keys keyData, bool sendHeld = false) {
        // finally clears the simulated flag even if a handler throws.
        testSendKey = sendHeld;
        try {
            return ProcessDialogKey(keyData);
        }
        finally {
            testSendKey = false;
        }
    }


    private bool[] initial;
    private Point pointer;
    private bool suppressRangeMenu;
    private MouseButtons rangeButton;
    public ParameterRangeSelectionGrid() {
        DoubleBuffered = true;
        rangeTimer.Tick += delegate {
            if (anchor < 0 || Rows.Count == 0) {
                return;
            }
            // Within 16 pixels below the header the grid scrolls up one row per tick, within 20
            // pixels of the bottom it scrolls down, and elsewhere it stays put.
            var edge = pointer.Y < ColumnHeadersHeight + 16 ? -1 : pointer.Y > ClientSize.Height - 20 ? 1 : 0;
            var first = FirstDisplayedScrollingRowIndex;
            if (first >= 0 && edge != 0) {
                FirstDisplayedScrollingRowIndex = Math.Max(0, Math.Min(Rows.Count - 1, first + edge));
            }
            // Reapplied every tick so rows scrolled into view join the range while the pointer is
            // still.
            UpdateRange(pointer);
        };
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        var hit = HitTest(e.X, e.Y);
        if (Enabled && hit.RowIndex >= 0 && hit.ColumnIndex >= 0 && (e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && Columns[hit.ColumnIndex].Name == "Parameter" && SelectionMode != DataGridViewSelectionMode.FullRowSelect))) {
            // Clicking the cell already in edit mode leaves the editor alone.
            if (CurrentCell == Rows[hit.RowIndex].Cells[hit.ColumnIndex] && IsCurrentCellInEditMode) return;
            int first = CurrentCell == null ? hit.RowIndex : CurrentCell.RowIndex;
            bool additive = (ModifierKeys & Keys.Control) != 0;
            // With Ctrl held, rows already holding a selected cell are retained; otherwise the
            // snapshot is all false.
            var initial = Rows.Cast<DataGridViewRow>().Select(row => additive && row.Cells.Cast<DataGridViewCell>().Any(cell => cell.Selected)).ToArray();
            // Shift keeps the anchor at the prior current row: with current row 3, a Shift-click
            // on row 7 selects rows 3 to 7.
            int last = (ModifierKeys & Keys.Shift) != 0 ? first : hit.RowIndex;
            // If validation refuses the move, no drag starts.
            if (!TryNavigateToCell(Rows[hit.RowIndex].Cells[hit.ColumnIndex])) {
                return;
            }
            rangeButton = e.Button;
            suppressRangeMenu = false;
            Focus();
            // Capture keeps move and release events arriving while the pointer is outside the
            // grid.
            Capture = true;
            this.initial = initial;
            anchor = last;
            pointer = e.Location;
            UpdateRange(pointer);
            rangeTimer.Start();
            return;
        }
        // Reordering handles can be dragged without discarding multiple rows.
        List<DataGridViewRow> handleRows = e.Button == MouseButtons.Left && hit.RowIndex >= 0 && hit.ColumnIndex >= 0
            && Columns[hit.ColumnIndex].Name == "ReorderHandle" && Rows[hit.RowIndex].Cells.Cast<DataGridViewCell>().Any(cell => cell.Selected)
            ? Rows.Cast<DataGridViewRow>().Where(row => row.Cells.Cast<DataGridViewCell>().Any(cell => cell.Selected)).ToList()
            : null;
        base.OnMouseDown(e);
        // The base handler narrows the selection to the clicked row, so rows selected before a
        // press on a selected ReorderHandle cell are reselected here.
        if (handleRows != null) foreach (DataGridViewRow row in handleRows) foreach (DataGridViewCell cell in row.Cells) cell.Selected = true;
    }
    internal void SelectRange(int first, int last, params bool[] retained) {
        ClearSelection();
        // Example: first 5 and last 2 selects rows 2 to 5, plus any rows flagged in retained; a
        // short retained array flags no later rows.
        int low = Math.Min(first, last), high = Math.Max(first, last);
        for (int i = 0; i < Rows.Count; i++) {
            bool selected = (i >= low && i <= high) || (retained != null && i < retained.Length && retained[i]);
            foreach (DataGridViewCell cell in Rows[i].Cells) cell.Selected = selected;
        }
    }
    private void UpdateRange(Point point) {
        // Clamping keeps the probe inside the cell area, so a pointer above the header or past an
        // edge maps to the nearest visible row.
        int y = Math.Max(ColumnHeadersHeight + 1, Math.Min(ClientSize.Height - 22, point.Y));
        var hit = HitTest(Math.Max(1, Math.Min(ClientSize.Width - 22, point.X)), y);
        if (hit.RowIndex >= 0) {
            // A right drag that leaves the anchor row arms suppression of the next context menu.
            if (rangeButton == MouseButtons.Right && hit.RowIndex != anchor) {
                suppressRangeMenu = true;
            }
            SelectRange(anchor, hit.RowIndex, initial);
        }
    }

    // A right-button range drag must not open the context menu when the button is released.
    protected override void WndProc(ref Message message) {
        const int WM_CONTEXTMENU = 0x007B;
        if (message.Msg == WM_CONTEXTMENU && suppressRangeMenu) {
            suppressRangeMenu = false;
            return;
        }
        base.WndProc(ref message);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        // While dragging, the base handler is bypassed so its selection logic does not override
        // the range.
        if (anchor >= 0) {
            pointer = e.Location;
            UpdateRange(pointer);
        } else {
            base.OnMouseMove(e);
        }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (anchor >= 0 && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)) {
            pointer = e.Location;
            UpdateRange(pointer);
            StopRange();
        } else {
            base.OnMouseUp(e);
        }
    }
    /// <summary>
    /// Runs twice when it releases capture, since OnMouseCaptureChanged calls it again; the second
    /// pass only repeats the resets.
    /// </summary>
    private void StopRange() {
        anchor = -1;
        initial = null;
        rangeTimer.Stop();
        Capture = false;
    }
    protected override void OnMouseCaptureChanged(EventArgs e) {
        // Losing capture, for example to another window, ends the drag and stops the timer.
        if (!Capture) {
            StopRange();
        }
        base.OnMouseCaptureChanged(e);
    }
    protected override void OnEnabledChanged(EventArgs e) {
        if (!Enabled) {
            StopRange();
        }
        base.OnEnabledChanged(e);
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            rangeTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
internal sealed class ParameterColorSelectionGrid : DataGridView {
    private readonly Timer scrollTimer = new Timer { Interval = 70 };
    private int anchor = -1;
    private bool dragging;
    /// <summary>
    /// Opposite of the anchor row's Include value at press time; written across the dragged range.
    /// </summary>
    private bool checkValue;
    private bool[] initial;
    private Point pointer;
    public ParameterColorSelectionGrid() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        scrollTimer.Tick += delegate {
            if (!dragging || Rows.Count == 0) {
                return;
            }
            int edge = pointer.Y < ColumnHeadersHeight + 16 ? -1 : pointer.Y > ClientSize.Height - 20 ? 1 : 0;
            // Moves one row toward the edge, clamped to valid rows; the property is set only when
            // it changes.
            var first = Math.Max(0, Math.Min(Rows.Count - 1, FirstDisplayedScrollingRowIndex + edge));
            if (edge != 0 && FirstDisplayedScrollingRowIndex != first) {
                FirstDisplayedScrollingRowIndex = first;
            }
            UpdateRange(pointer);
        };
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        var hit = HitTest(e.X, e.Y);
        if (e.Button != MouseButtons.Left || hit.RowIndex < 0) {
            base.OnMouseDown(e);
            return;
        }
        Focus();
        EndEdit();
        CurrentCell = Rows[hit.RowIndex].Cells["Parameter"];
        // Convert.ToBoolean reads a null Include value as false.
        initial = Rows.Cast<DataGridViewRow>().Select(row => Convert.ToBoolean(row.Cells["Include"].Value)).ToArray();
        anchor = hit.RowIndex;
        checkValue = !initial[anchor];
        dragging = true;
        Capture = true;
        pointer = e.Location;
        UpdateRange(pointer);
        scrollTimer.Start();
    }
    private void UpdateRange(Point location) {
        // Skipped once the row count differs from the snapshot, since initial would no longer
        // align by index.
        if (!dragging || initial == null || Rows.Count != initial.Length) {
            return;
        }
        int clampedY = Math.Max(ColumnHeadersHeight + 1, Math.Min(ClientSize.Height - 21, location.Y));
        int current = HitTest(Math.Max(1, Math.Min(ClientSize.Width - 22, location.X)), clampedY).RowIndex;
        if (current < 0) {
            // If the probe hits no row, a pointer above the header takes the first displayed row
            // and anything else takes the last displayed row.
            current = location.Y < ColumnHeadersHeight ? FirstDisplayedScrollingRowIndex : Math.Min(Rows.Count - 1, FirstDisplayedScrollingRowIndex + DisplayedRowCount(false) - 1);
        }
        if (current < 0) {
            return;
        }
        int first = Math.Min(anchor, current), last = Math.Max(anchor, current);
        for (int i = 0; i < Rows.Count; i++) {
            // Anchor 2 dragged to 5 sets rows 2 to 5 to checkValue and restores every other row
            // from the snapshot, so shrinking the drag undoes rows it left.
            bool value = i >= first && i <= last ? checkValue : initial[i];
            if (Convert.ToBoolean(Rows[i].Cells["Include"].Value) != value) {
                Rows[i].Cells["Include"].Value = value;
            }
            Rows[i].Selected = value;
        }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (!dragging) {
            base.OnMouseMove(e);
            return;
        }
        pointer = e.Location;
        UpdateRange(pointer);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (!dragging) {
            base.OnMouseUp(e);
            return;
        }
        UpdateRange(e.Location);
        dragging = false;
        scrollTimer.Stop();
        Capture = false;
    }
    protected override void OnMouseCaptureChanged(EventArgs e) {
        base.OnMouseCaptureChanged(e);
        if (!Capture) {
            dragging = false;
            scrollTimer.Stop();
        }
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        // Space toggles Include on the current row and is marked handled so the base grid does not
        // also process it.
        if (e.KeyCode == Keys.Space && CurrentCell != null) {
            var row = Rows[CurrentCell.RowIndex];
            row.Cells["Include"].Value = !Convert.ToBoolean(row.Cells["Include"].Value);
            e.Handled = e.SuppressKeyPress = true;
        } else {
            base.OnKeyDown(e);
        }
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            scrollTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
internal sealed class ParameterOrderGrid : ParameterRangeSelectionGrid {
    public ParameterOrderGrid() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    protected override void OnMouseDown(MouseEventArgs e) {
        var hit = HitTest(e.X, e.Y);
        // A plain left click on a selected row snapshots SelectedRows, so the multi-row selection
        // is restored after the base handler narrows it.
        var initialSelection = e.Button == MouseButtons.Left && ModifierKeys == Keys.None && hit.RowIndex >= 0
            && Rows[hit.RowIndex].Selected ? SelectedRows.Cast<DataGridViewRow>().ToList() : null;
        base.OnMouseDown(e);
        if (initialSelection != null) {
            foreach (DataGridViewRow row in initialSelection) {
                row.Selected = true;
            }
        }
    }
}
}
