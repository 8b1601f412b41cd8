/*
 * Runs three UI self-tests on the main form and returns a pass/fail flag for each.
 * ParameterWorkflowSelfTest drives the board parameter grid and its color, order and preview
 * dialogs through synthetic Win32 mouse messages and direct edits. It checks selection, command
 * text, keyboard filtering and how order, color and descriptions round-trip through scheme lines,
 * writes probe text and screenshots into the given directory, and reapplies the scheme it captured
 * at the start. PageSwitchSafetySelfTest collapses the content panel and cycles pages, and
 * TelemetryStatusPaintSelfTest compares rendered pixels of the status label across scales and
 * themes. Every test ANDs each check into one success flag, so a failed check does not skip the
 * later ones.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true only if every check passes. Files are written straight into directory, so
        /// it must already exist. The main grid and both dialog grids need at least four rows,
        /// because rows 0 to 3 are addressed by index.
        /// </summary>
        private bool ParameterWorkflowSelfTest(string directory)
        {
            // Showing the page and pumping messages lets the grid lay out its cells;
            // GetCellDisplayRectangle returns an empty rectangle for a cell that is not displayed,
            // and then the synthetic clicks would miss.
            ShowPage("串口通讯");
            Application.DoEvents();
            // Snapshot of the current scheme, which the finally block parses and reapplies so the
            // test leaves the grid as it found it.
            List<string> originalLines = BuildParameterSchemeLines();
            bool success = true;
            // Parameter names in their on-screen order before any reordering; later checks use
            // originalNames[0] and originalNames.Last() to see where rows moved.
            var originalNames = boardParameterGrid.Rows.Cast<DataGridViewRow>()
                .Select(row => Convert.ToString(row.Cells["Parameter"].Value)).ToArray();

            try
            {
                Rectangle firstCell = boardParameterGrid.GetCellDisplayRectangle(
                    boardParameterGrid.Columns["Parameter"].Index, 0, false);
                // The page must have no button with the text "设置全部参数" and must have the
                // shortcut-help button.
                success &= !AllControls(pages["串口通讯"]).OfType<Button>().Any(button => button.Text == "设置全部参数");
                success &= AllControls(pages["串口通讯"]).OfType<Button>().Any(
                    button => button.Name == "ParameterShortcutHelp" && button.Text == "快捷键提示");
                Rectangle fourthCell = boardParameterGrid.GetCellDisplayRectangle(
                    boardParameterGrid.Columns["Parameter"].Index, 3, false);
                // A mouse message lParam packs client y in the high 16 bits and x in the low 16.
                // Addition binds tighter than the shift, so for Top 24, Height 22 and Left 40 we
                // get y = 35 and x = 52, giving 35 << 16 | 52 = 2293812.
                IntPtr topPoint = (IntPtr)((firstCell.Top + firstCell.Height / 2 << 16) | (firstCell.Left + 12));
                IntPtr bottomPoint = (IntPtr)((fourthCell.Top + fourthCell.Height / 2 << 16) |
                                              (fourthCell.Left + 12));
                // 0x0201 is WM_LBUTTONDOWN with MK_LBUTTON (1) in wParam. The probe records the
                // selected-row count and mouse capture after each step, so a failed drag can be
                // diagnosed.
                SendMessage(boardParameterGrid.Handle, 0x0201u, (IntPtr)1, topPoint);
                string downProbe = "down=" + SelectedBoardParameterRows().Count + "/" +
                                   boardParameterGrid.Capture;
                // WM_MOUSEMOVE with the left button still held, over row 3, simulates a drag. The
                // client size and the HitTest row are logged to show whether the point landed on
                // that row.
                SendMessage(boardParameterGrid.Handle, 0x0200u, (IntPtr)1, bottomPoint);
                downProbe += "; move=" + SelectedBoardParameterRows().Count + "/" +
                             boardParameterGrid.Capture + "; size=" + boardParameterGrid.ClientSize + "; hit=" +
                             boardParameterGrid.HitTest(fourthCell.Left + 12,
                                 fourthCell.Top + fourthCell.Height / 2).RowIndex;
                // WM_LBUTTONUP ends the drag; the check below expects exactly rows 0 through 3 to
                // be selected.
                SendMessage(boardParameterGrid.Handle, 0x0202u, IntPtr.Zero, bottomPoint);
                List<DataGridViewRow> selected = SelectedBoardParameterRows();
                // WriteAllText overwrites the diagnostics file on each run, and the later sections
                // append to it.
                File.WriteAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                    downProbe + "; start=" + firstCell + "; end=" + fourthCell + "; selected=" +
                    string.Join(",", selected.Select(row => row.Index)) + "; capture=" +
                    boardParameterGrid.Capture);
                success &= selected.Count == 4 && selected.First().Index == 0 && selected.Last().Index == 3;

                // There must be one command per selected row. Each must read "SET name=number",
                // where the name starts with a letter and has at most 64 characters and the number
                // has an optional sign and fraction. Joining on CRLF and splitting again must
                // still give four lines, so no command carries its own line break.
                List<string> commands = BuildAllBoardParameterCommands(selected);
                string hardwareText = string.Join("\r\n", commands) + "\r\n";
                success &= commands.Count == 4 &&
                          hardwareText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length == 4 &&
                          commands.All(command => Regex.IsMatch(command,
                              @"^SET [A-Za-z][A-Za-z0-9_]{0,63}=[+-]?\d+(\.\d+)?$"));

                boardParameterGrid.SelectRange(3, 1, true, false, false, false);
                // After this range selection, the four-row selection must still count four rows.
                success &= SelectedBoardParameterRows().Count == 4;
                // The numeric Value editor must have IME disabled, so composed text cannot be
                // entered into a number cell.
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[0].Cells["Value"];
                boardParameterGrid.BeginEdit(true);
                var numericEdit = boardParameterGrid.EditingControl as TextBox;
                success &= numericEdit.ImeMode == ImeMode.Disable;
                // The Return commit with false must move to row 1, store the value with three
                // decimals ("7.25" becomes "7.250") and show a status containing "未发送".
                numericEdit.Text = "7.25";
                success &= boardParameterGrid.SubmitParameterKey(Keys.Return, false) &&
                           boardParameterGrid.CurrentCell.RowIndex == 1 &&
                           Convert.ToString(boardParameterGrid.Rows[0].Cells["Value"].Value) == "7.250" &&
                           commandState.Text.Contains("未发送");
                // The second Return must leave the current row at 1 with the cell in edit mode.
                success &= boardParameterGrid.SubmitParameterKey(Keys.Return, false) &&
                           boardParameterGrid.CurrentCell.RowIndex == 1 && boardParameterGrid.IsCurrentCellInEditMode;
                numericEdit = boardParameterGrid.EditingControl as TextBox;
                numericEdit.Text = "8.5";
                // With the second argument true, committing "8.5" must keep row 1 current and
                // leave the not-sent status.
                success &= boardParameterGrid.SubmitParameterKey(Keys.Return, true) &&
                           boardParameterGrid.CurrentCell.RowIndex == 1 && commandState.Text.Contains("未发送");
                boardParameterGrid.BeginEdit(true);
                numericEdit = boardParameterGrid.EditingControl as TextBox;
                // The editor filters assigned text. "S", "1.2.3" and "-9" must each leave the text
                // unchanged, so letters, a second decimal point and a minus sign are all rejected
                // here.
                string expectedText = numericEdit.Text;
                numericEdit.Text = "S";
                success &= numericEdit.Text == expectedText;
                numericEdit.Text = "1.2.3";
                success &= numericEdit.Text == expectedText;
                numericEdit.Text = "-9";
                success &= numericEdit.Text == expectedText;
                // The appended keyboardValid value is the overall success so far, not only the
                // keyboard checks.
                File.AppendAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                    "\r\nkeyboardValid=" + success + "; expected=" + expectedText + "; actual=" +
                    numericEdit.Text + "; row=" + boardParameterGrid.CurrentCell.RowIndex + "; status=" +
                    commandState.Text);
                // The editor is fetched again and set to a valid value before EndEdit commits it.
                numericEdit = boardParameterGrid.EditingControl as TextBox;
                if (numericEdit != null) numericEdit.Text = "8.5";
                boardParameterGrid.EndEdit();
                // The Description column must keep IME enabled so that Chinese text can still be
                // typed, unlike the Value column.
                boardParameterGrid.CurrentCell = boardParameterGrid.Rows[1].Cells["Description"];
                boardParameterGrid.BeginEdit(true);
                var descriptionEdit = boardParameterGrid.EditingControl as TextBox;
                success &= descriptionEdit != null && descriptionEdit.ImeMode != ImeMode.Disable;
                descriptionEdit.Text = "中文说明仍可输入";
                boardParameterGrid.EndEdit();

                // While a send is in progress, the grid and every parameter operation button must
                // be disabled, and EndParameterSend must enable them all again.
                success &= BeginParameterSend("回归检查");
                success &= !boardParameterGrid.Enabled &&
                           parameterOperationButtons.All(button => !button.Enabled);
                EndParameterSend();
                success &= boardParameterGrid.Enabled &&
                           parameterOperationButtons.All(button => button.Enabled);
                using (var serialBitmap = new Bitmap(pages["串口通讯"].Width, pages["串口通讯"].Height))
                {
                    pages["串口通讯"].DrawToBitmap(serialBitmap,
                        new Rectangle(Point.Empty, serialBitmap.Size));
                    serialBitmap.Save(Path.Combine(directory, "serial-parameter-workflow.png"));
                }
                // Gives the first original row its own color. After restyling, that row's
                // selection back color must differ from the grid default, and its Value cell must
                // use the same color, so the highlight stays visible while selected.
                Color highlightedColor = Color.FromArgb(200, 60, 90);
                parameterRowColors[originalNames[0]] = highlightedColor;
                StyleBoardParameterGrid(false);
                success &= boardParameterGrid.Rows[0].DefaultCellStyle.SelectionBackColor !=
                           boardParameterGrid.DefaultCellStyle.SelectionBackColor &&
                           boardParameterGrid.Rows[0].Cells["Value"].Style.SelectionBackColor ==
                           boardParameterGrid.Rows[0].DefaultCellStyle.SelectionBackColor;

                // The dialog is shown modeless so the test can drive it. SelectNone clears every
                // Include box first, so the count below only reflects the drag.
                using (var colorDialog = CreateBatchParameterColorDialog())
                {
                    colorDialog.Show(this);
                    Application.DoEvents();
                    DataGridView dialogGrid = AllControls(colorDialog).OfType<DataGridView>().Single();
                    AllControls(colorDialog).OfType<Button>().Single(
                        button => button.Name == "BatchColorSelectNone").PerformClick();
                    // Column 1 of rows 0 and 3 serves as the drag start and end points.
                    Rectangle first = dialogGrid.GetCellDisplayRectangle(1, 0, false);
                    Rectangle last = dialogGrid.GetCellDisplayRectangle(1, 3, false);
                    IntPtr firstPoint = (IntPtr)((first.Top + first.Height / 2 << 16) | (first.Left + 12));
                    IntPtr lastPoint = (IntPtr)((last.Top + last.Height / 2 << 16) | (last.Left + 12));
                    SendMessage(dialogGrid.Handle, 0x0201u, (IntPtr)1, firstPoint);
                    SendMessage(dialogGrid.Handle, 0x0200u, (IntPtr)1, lastPoint);
                    SendMessage(dialogGrid.Handle, 0x0202u, IntPtr.Zero, lastPoint);
                    // A left drag over rows 0 to 3 must tick exactly four Include boxes.
                    success &= dialogGrid.Rows.Cast<DataGridViewRow>()
                                  .Count(row => Convert.ToBoolean(row.Cells["Include"].Value)) == 4;
                    // Dragging back over the same four ticked rows must leave no row included;
                    // since SelectNone cleared the rest, All covers every row.
                    SendMessage(dialogGrid.Handle, 0x0201u, (IntPtr)1, lastPoint);
                    SendMessage(dialogGrid.Handle, 0x0200u, (IntPtr)1, firstPoint);
                    SendMessage(dialogGrid.Handle, 0x0202u, IntPtr.Zero, firstPoint);
                    success &= dialogGrid.Rows.Cast<DataGridViewRow>().All(
                        row => !Convert.ToBoolean(row.Cells["Include"].Value));
                    // Everything is ticked before the screenshot so the saved image shows a full
                    // selection.
                    AllControls(colorDialog).OfType<Button>().Single(
                        button => button.Name == "BatchColorSelectAll").PerformClick();
                    using (var dialogBitmap = new Bitmap(colorDialog.Width, colorDialog.Height))
                    {
                        colorDialog.DrawToBitmap(dialogBitmap,
                            new Rectangle(Point.Empty, dialogBitmap.Size));
                        dialogBitmap.Save(Path.Combine(directory, "batch-parameter-drag-selection.png"));
                    }
                    colorDialog.Close();
                }

                using (var orderDialog = CreateParameterOrderDialog())
                {
                    orderDialog.Show(this);
                    Application.DoEvents();
                    DataGridView orderGrid = AllControls(orderDialog).OfType<DataGridView>().Single();
                    Rectangle orderFirst = orderGrid.GetCellDisplayRectangle(1, 0, false);
                    Rectangle orderThird = orderGrid.GetCellDisplayRectangle(1, 2, false);
                    IntPtr rangeStart = (IntPtr)((orderFirst.Top + orderFirst.Height / 2 << 16) |
                                                 (orderFirst.Left + 12));
                    IntPtr rangeEnd = (IntPtr)((orderThird.Top + orderThird.Height / 2 << 16) |
                                               (orderThird.Left + 12));
                    // 0x0204 and 0x0205 are WM_RBUTTONDOWN and WM_RBUTTONUP, with MK_RBUTTON (2)
                    // held during the move, so a right-button drag over rows 0 to 2 must select
                    // three rows.
                    SendMessage(orderGrid.Handle, 0x0204u, (IntPtr)2, rangeStart);
                    SendMessage(orderGrid.Handle, 0x0200u, (IntPtr)2, rangeEnd);
                    SendMessage(orderGrid.Handle, 0x0205u, IntPtr.Zero, rangeEnd);
                    bool orderSuccess = orderGrid.SelectedRows.Count == 3;
                    int selectedScrollPosition = orderGrid.FirstDisplayedScrollingRowIndex;
                    AllControls(orderDialog).OfType<Button>()
                        .Single(button => button.Name == "OrderBottom").PerformClick();
                    // OrderBottom must move the three rows as a group without scrolling the view
                    // or losing the selection. The first original name lands at Count - 3, which
                    // shows the group kept its internal order.
                    orderSuccess &= orderGrid.FirstDisplayedScrollingRowIndex == selectedScrollPosition &&
                                    orderGrid.SelectedRows.Count == 3 &&
                                    Convert.ToString(orderGrid.Rows[orderGrid.Rows.Count - 3].Cells["Parameter"].Value) ==
                                    originalNames[0];
                    File.AppendAllText(Path.Combine(directory, "parameter-send-selection.txt"),
                        "\r\nrightRangeAndGroupMoveKeepViewport=" + orderSuccess);
                    success &= orderSuccess && orderDialog.Icon != null;
                    // The restore button resets the dialog order, then only the last row is moved
                    // to the top. The main grid's first row must be unchanged, so the dialog
                    // reorders its own copy until it is applied.
                    AllControls(orderDialog).OfType<Button>()
                        .Single(button => button.Text == "恢复打开时顺序").PerformClick();
                    orderGrid.ClearSelection();
                    orderGrid.Rows[orderGrid.Rows.Count - 1].Selected = true;
                    AllControls(orderDialog).OfType<Button>()
                        .Single(button => button.Name == "OrderTop").PerformClick();
                    success &= Convert.ToString(orderGrid.Rows[0].Cells["Parameter"].Value) ==
                               originalNames.Last() &&
                               Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) ==
                               originalNames[0];
                    using (var orderBitmap = new Bitmap(orderDialog.Width, orderDialog.Height))
                    {
                        orderDialog.DrawToBitmap(orderBitmap,
                            new Rectangle(Point.Empty, orderBitmap.Size));
                        orderBitmap.Save(Path.Combine(directory, "parameter-order.png"));
                    }
                    AllControls(orderDialog).OfType<Button>()
                        .Single(button => button.Name == "ApplyParameterOrder").PerformClick();
                    orderDialog.Close();
                    // After Apply, the main grid's first row is the last original name and
                    // bottomParameters must be empty.
                    success &= Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) ==
                               originalNames.Last() && bottomParameters.Count == 0;
                }

                // Taken after the reorder and recoloring, so savedParameters must list the last
                // original name first and carry the highlight color.
                List<string> savedLines = BuildParameterSchemeLines();
                List<ImportedBoardParameter> savedParameters = ParseImportedBoardParameters(savedLines);
                // A multi-line description with CRLF, Chinese and symbol characters must survive
                // being written to scheme lines, overwritten with "临时" and reapplied, coming back
                // unchanged.
                DataGridViewRow descriptionTarget = FindBoardParameterRow(originalNames[0]);
                descriptionTarget.Cells["Description"].Value = "中文说明：俯仰增益\r\n第二行（℃ / 中文符号）";
                List<ImportedBoardParameter> visibleDescriptionParameters =
                    ParseImportedBoardParameters(BuildParameterSchemeLines());
                string visibleDescriptionBeforeBlankMap = Convert.ToString(
                    descriptionTarget.Cells["Description"].Value);
                descriptionTarget.Cells["Description"].Value = "临时";
                ApplyImportedParameters(visibleDescriptionParameters);
                success &= Convert.ToString(FindBoardParameterRow(originalNames[0]).Cells["Description"].Value) ==
                           visibleDescriptionBeforeBlankMap;
                // An empty description in the scheme must also be applied, clearing "临时" rather
                // than being skipped as missing.
                descriptionTarget.Cells["Description"].Value = "";
                visibleDescriptionParameters = ParseImportedBoardParameters(BuildParameterSchemeLines());
                descriptionTarget.Cells["Description"].Value = "临时";
                ApplyImportedParameters(visibleDescriptionParameters);
                success &= Convert.ToString(FindBoardParameterRow(originalNames[0]).Cells["Description"].Value) == "";
                success &= savedParameters.Count == originalNames.Length &&
                           savedParameters[0].Name == originalNames.Last() &&
                           savedParameters.Single(parameter => parameter.Name == originalNames[0]).Color ==
                           highlightedColor;
                // Resetting order and clearing colors and then applying savedParameters must
                // restore both, with the last name first and the highlight color back.
                ApplyParameterOrder(originalNames);
                parameterRowColors.Clear();
                ApplyImportedParameters(savedParameters);
                success &= Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) ==
                           originalNames.Last() && parameterRowColors[originalNames[0]] == highlightedColor;
                // The legacy input has only a header, TYPE and value lines, with no order or
                // color. Applying it must leave the current color and row order untouched.
                List<ImportedBoardParameter> legacyParameters = ParseImportedBoardParameters(
                    new[] { "WRGS-PARAMETERS 1", "TYPE " + originalNames[0] + "=float",
                        originalNames[0] + "=1.250" });
                ApplyImportedParameters(legacyParameters);
                success &= parameterRowColors[originalNames[0]] == highlightedColor &&
                           Convert.ToString(boardParameterGrid.Rows[0].Cells["Parameter"].Value) ==
                           originalNames.Last();
                // The parser must skip a leading blank line and a BOM before the header, yield
                // exactly one parameter, and keep the value text "1.25" as written.
                success &= ParseImportedBoardParameters(new[]
                    { "", "\uFEFFWRGS-PARAMETERS 1", "TYPE A=float", "A=1.25" }).Single().Value == "1.25";
                // Each set must raise InvalidDataException: two parameters claiming ORDER 1, a
                // non-hex color, the value 1e99, and a non-numeric value. Any other exception type
                // escapes the loop and the method.
                string[][] invalidLines =
                {
                    new[] { "WRGS-PARAMETERS 1", "A=1", "B=2", "ORDER A=1", "ORDER B=1" },
                    new[] { "WRGS-PARAMETERS 1", "A=1", "COLOR A=#GG0000" },
                    new[] { "WRGS-PARAMETERS 1", "A=1e99" },
                    new[] { "WRGS-PARAMETERS 1", "A=1", "B=invalid" }
                };
                foreach (string[] lines in invalidLines)
                {
                    bool rejected = false;
                    try { ParseImportedBoardParameters(lines); }
                    catch (InvalidDataException) { rejected = true; }
                    success &= rejected;
                }
                // The preview gets tuples whose old and new values are equal and whose label is
                // "变化". It is only rendered to a screenshot; nothing in it is checked.
                using (var previewDialog = CreateBoardParameterPreview(
                    "含顺序与颜色.wrparam",
                    savedParameters.Select(parameter => Tuple.Create(
                        parameter.Name, parameter.Value, parameter.Value, "变化")).ToList(),
                    savedParameters))
                {
                    previewDialog.Show(this);
                    Application.DoEvents();
                    using (var previewBitmap = new Bitmap(previewDialog.Width, previewDialog.Height))
                    {
                        previewDialog.DrawToBitmap(previewBitmap,
                            new Rectangle(Point.Empty, previewBitmap.Size));
                        previewBitmap.Save(Path.Combine(directory, "parameter-metadata-preview.png"));
                    }
                    previewDialog.Close();
                }
            }
            finally
            {
                // Runs even if a check throws. It re-enables the grid and buttons and reapplies
                // the scheme saved at the start, undoing order, color and description changes.
                EndParameterSend();
                ApplyImportedParameters(ParseImportedBoardParameters(originalLines));
            }
            return success;
        }

        /// <summary>
        /// Undocks the content panel and sets its size to zero, then shows each page. Every page
        /// must still be at least 640x480, must become current, and must leave pageSwitching
        /// cleared. The serial page appears twice to cover returning to a page already shown.
        /// </summary>
        private bool PageSwitchSafetySelfTest()
        {
            string originalPage = currentPageName;
            Size originalSize = content.Size;
            DockStyle originalDock = content.Dock;
            bool success = true;
            try
            {
                content.Dock = DockStyle.None;
                content.Size = Size.Empty;
                foreach (string pageName in new[] { "串口通讯", "程序设置", "数据波形", "飞控状态", "串口通讯" })
                {
                    ShowPage(pageName);
                    success &= pages[pageName].Width >= 640 &&
                               pages[pageName].Height >= 480 &&
                               currentPageName == pageName &&
                               !pageSwitching;
                }
                // FitButtonText is called on zero and 1x1 sizes with no result check, so only an
                // exception fails this part. The inner finally restores the button before the
                // outer one restores the panel.
                Button target = AllControls(pages["串口通讯"]).OfType<Button>().First();
                Size originalButtonSize = target.Size;
                try
                {
                    target.Size = Size.Empty;
                    FitButtonText(target);
                    target.Size = new Size(1, 1);
                    FitButtonText(target);
                }
                finally
                {
                    target.Size = originalButtonSize;
                }
            }
            finally
            {
                // Size is restored before Dock so the saved dock style takes over layout again,
                // and then the original page is shown.
                content.Size = originalSize;
                content.Dock = originalDock;
                ShowPage(originalPage);
            }
            return success;
        }

        /// <summary>
        /// Both themes are tried at four scales; for example, 1.75 gives a 210x126 label with a
        /// 14-point font. Growing the byte count on the third line from 0 to a 12-digit number must
        /// not change any pixel in the top half (63 rows at 1.75). Redrawing the original text must
        /// then reproduce the first bitmap exactly, so nothing from the longer text is left behind.
        /// </summary>
        private bool TelemetryStatusPaintSelfTest(string directory)
        {
            bool success = true;
            foreach (bool lightTheme in new[] { true, false })
            {
                foreach (float scale in new[] { 1F, 1.25F, 1.5F, 1.75F })
                {
                    using (var label = new TelemetryStatusLabel
                    {
                        Size = new Size((int)(120F * scale), (int)(72F * scale)),
                        BackColor = lightTheme ? Color.White : Color.FromArgb(8, 40, 61),
                        ForeColor = lightTheme ? Color.Black : Color.Silver
                    })
                    using (var font = new Font("Microsoft YaHei UI", 8F * scale, FontStyle.Bold))
                    using (var first = new Bitmap(label.Width, label.Height))
                    using (var second = new Bitmap(label.Width, label.Height))
                    {
                        label.Font = font;
                        label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 0 字节";
                        label.DrawToBitmap(first, label.ClientRectangle);
                        label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 999,999,999,999 字节";
                        label.DrawToBitmap(second, label.ClientRectangle);
                        for (int y = 0; y < label.Height / 2; y++)
                        {
                            for (int x = 0; x < label.Width; x++)
                            {
                                success &= first.GetPixel(x, y) == second.GetPixel(x, y);
                            }
                        }
                        label.Text = "遥测状态\r\n有数据 · 无有效遥测\r\n接收 0 字节";
                        label.DrawToBitmap(second, label.ClientRectangle);
                        for (int y = 0; y < label.Height; y++)
                        {
                            for (int x = 0; x < label.Width; x++)
                            {
                                success &= first.GetPixel(x, y) == second.GetPixel(x, y);
                            }
                        }
                        // Only the 1x images are saved, one for the light theme and one for the
                        // dark theme.
                        if (scale == 1F)
                        {
                            second.Save(Path.Combine(directory, "telemetry-status-" +
                                (lightTheme ? "light" : "dark") + ".png"));
                        }
                    }
                }
            }
            return success;
        }
    }
}
