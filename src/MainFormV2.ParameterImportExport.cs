/*
 * Saves the board-parameter grid to a line-based scheme file and loads such files back into it.
 * Export writes a header line, then for each valid row a TYPE, ORDER, COLOR and DESCRIPTION
 * metadata line followed by the plain name=value line. Import reads the file and parses it with
 * ParseImportedBoardParameters, which checks the header and gathers each metadata kind through
 * ParseParameterMetadata. It then compares every entry with the current grid and shows a preview
 * dialog. Only after the user confirms does ApplyImportedParameters write values, types,
 * descriptions, colors and order. BeginParameterSend and EndParameterSend share the busy and
 * cancel flags and lock the grid and buttons while a send runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Turns scheme lines into a list of parameters, in file order or in ORDER order. Metadata
        /// lines such as "ORDER KP=2" have a space before the name, so they fail both regexes in
        /// the loop and are skipped there. Any other line that looks like an assignment but has a
        /// non-numeric value throws. If a name appears twice, the later entry replaces the earlier
        /// one and keeps the first position. Empty input, a wrong header, or no valid entries each
        /// throw InvalidDataException.
        /// </summary>
        private List<ImportedBoardParameter> ParseImportedBoardParameters(IEnumerable<string> sourceLines)
        {
            // Drop the leading blank lines only.
            string[] lines = (sourceLines ?? Enumerable.Empty<string>()).SkipWhile(string.IsNullOrWhiteSpace).ToArray();
            // Trims the first line and removes a leading U+FEFF, so a header that still carries a
            // byte-order mark is accepted.
            if (lines.Length > 0) lines[0] = (lines[0] == null ? "" : lines[0]).Trim().TrimStart('\uFEFF');
            // The header must be exactly "WRGS-PARAMETERS 1", compared without regard to case and
            // after trimming.
            if (lines.Length == 0 || !string.Equals((lines[0] == null ? "" : lines[0]).Trim(), "WRGS-PARAMETERS 1", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("不是地面站导出的参数方案文件。");
            // Declared types come only from lines after the header.
            Dictionary<string, string> declaredTypes = ParseImportedParameterTypes(lines.Skip(1));
            Dictionary<string, string> orderMetadata = ParseParameterMetadata(lines, "ORDER");
            Dictionary<string, string> colorMetadata = ParseParameterMetadata(lines, "COLOR");
            Dictionary<string, string> descriptionMetadata = ParseParameterMetadata(lines, "DESCRIPTION");
            List<ImportedBoardParameter> parameters = new List<ImportedBoardParameter>();
            Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in lines.Skip(1))
            {
                // The name starts with a letter and is at most 64 characters long. The value is a
                // signed decimal with an optional exponent: "KP = 1.5e-3" and "X=.5" match,
                // "KP=abc" does not.
                Match parameter = Regex.Match((rawLine == null ? "" : rawLine).Trim(), @"^([A-Za-z][A-Za-z0-9_]{0,63})\s*=\s*([-+]?(?:(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?))\s*$");
                if (!parameter.Success)
                {
                    string malformed = (rawLine == null ? "" : rawLine).Trim();
                    // A failed line is an error only if it starts like "name=". PARSER and
                    // EXPORTED are exempt because the exporter writes non-numeric values for them,
                    // such as "PARSER=extended". Blank lines and comments fall through to
                    // continue.
                    if (Regex.IsMatch(malformed, @"^[A-Za-z][A-Za-z0-9_]{0,63}\s*=") && !Regex.IsMatch(malformed, @"^(PARSER|EXPORTED)\s*=", RegexOptions.IgnoreCase)) throw new InvalidDataException("参数行的数值格式无效：" + malformed);
                    continue;
                }
                string name = parameter.Groups[1].Value;
                string value = parameter.Groups[2].Value;
                decimal numeric;
                // This check fails on values outside the decimal range, for example "1e30".
                if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric)) throw new InvalidDataException(name + " 的数值超出支持范围。");
                string valueType = ResolveImportedParameterType(declaredTypes, name, value);
                if (string.Equals(valueType, "int", StringComparison.Ordinal))
                {
                    decimal integer;
                    // Integer values may be written with a fraction or exponent as long as the
                    // result is whole. "3.0" becomes "3", "1e2" becomes "100", and "3.5" throws.
                    if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out integer) || integer != decimal.Truncate(integer)) throw new InvalidDataException(name + " 是整型参数，参数方案中的值必须为整数。");
                    value = integer.ToString("0", CultureInfo.InvariantCulture);
                }
                ImportedBoardParameter imported = new ImportedBoardParameter { Name = name, Value = value, ValueType = valueType };
                string metadata;
                if (orderMetadata.TryGetValue(name, out metadata))
                {
                    int order;
                    // NumberStyles.None accepts digits only, with no sign, spaces or separators.
                    // An order of 0 or lower is rejected.
                    if (!int.TryParse(metadata, NumberStyles.None, CultureInfo.InvariantCulture, out order) || order < 1) throw new InvalidDataException(name + " 的顺序无效。");
                    imported.Order = order;
                }
                if (colorMetadata.TryGetValue(name, out metadata))
                {
                    imported.HasColor = true;
                    if (!string.Equals(metadata, "default", StringComparison.OrdinalIgnoreCase))
                    {
                        int rgb;
                        // Color must be exactly "#RRGGBB". For "#FF8000", rgb is 0xFF8000, which
                        // gives R=255, G=128, B=0 with full alpha. "default" leaves Color null
                        // while HasColor is true, and that null later means the custom color is
                        // removed.
                        if (!Regex.IsMatch(metadata, @"^#[0-9A-Fa-f]{6}$") || !int.TryParse(metadata.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) throw new InvalidDataException(name + " 的颜色无效。");
                        imported.Color = Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
                    }
                }
                if (descriptionMetadata.TryGetValue(name, out metadata))
                {
                    // The description is Base64 text decoded as UTF-8, with invalid bytes set to
                    // throw. A bad Base64 string and bad UTF-8 both come out as the same
                    // InvalidDataException.
                    try { imported.Description = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(metadata)); }
                    catch (Exception exception) { throw new InvalidDataException(name + " 的说明格式无效。", exception); }
                }
                int existingPosition;
                // A duplicate name overwrites the stored entry at its first position, so the list
                // never holds the same name twice.
                if (positions.TryGetValue(name, out existingPosition)) parameters[existingPosition] = imported;
                else
                {
                    positions[name] = parameters.Count;
                    parameters.Add(imported);
                }
            }
            if (parameters.Count == 0) throw new InvalidDataException("参数方案中没有识别到有效的“参数名=数值”条目。");
            // Ordering is all or nothing. If any entry has an order, every entry must have one and
            // all orders must differ. For example, 1,2,2 or 1,(none),3 throws. Gaps such as 1,3,7
            // are allowed and just sort.
            if (parameters.Any(parameter => parameter.Order.HasValue))
            {
                if (parameters.Any(parameter => !parameter.Order.HasValue) || parameters.Select(parameter => parameter.Order.Value).Distinct().Count() != parameters.Count) throw new InvalidDataException("参数排序不完整或有重复，请重新导出方案。");
                parameters = parameters.OrderBy(parameter => parameter.Order.Value).ToList();
            }
            return parameters;
        }

        /// <summary>
        /// Collects "KIND name=value" lines for one kind into a case-insensitive map, with values
        /// trimmed and allowed to be empty. The first line is skipped as the header. A line that
        /// starts with the kind and a space but does not match the pattern throws. A later line for
        /// the same name overwrites the earlier one.
        /// </summary>
        private Dictionary<string, string> ParseParameterMetadata(IEnumerable<string> lines, string kind)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines.Skip(1))
            {
                string line = (raw == null ? "" : raw).Trim();
                if (!line.StartsWith(kind + " ", StringComparison.OrdinalIgnoreCase)) continue;
                Match match = Regex.Match(line, "^" + kind + @"\s+([A-Za-z][A-Za-z0-9_]{0,63})\s*=\s*(.*)$", RegexOptions.IgnoreCase);
                if (!match.Success) throw new InvalidDataException(kind + " 元数据格式无效。");
                metadata[match.Groups[1].Value] = match.Groups[2].Value.Trim();
            }
            return metadata;
        }

        /// <summary>
        /// Chooses a type in this order: a declared TYPE line (anything other than "int" counts as
        /// float), then the existing grid row, then the name rules, and last the value text. For
        /// example, an undeclared, unknown "GAIN=2.0" is float, while "GAIN=1e3" is int because it
        /// has no '.'.
        /// </summary>
        private string ResolveImportedParameterType(Dictionary<string, string> declaredTypes, string name, string value)
        {
            string declared;
            if (declaredTypes != null && declaredTypes.TryGetValue(name, out declared)) return string.Equals(declared, "int", StringComparison.OrdinalIgnoreCase) ? "int" : "float";
            // The grid is consulted only once it has columns, since FindBoardParameterRow reads
            // cells by column name.
            if (boardParameterGrid != null && boardParameterGrid.Columns.Count > 0)
            {
                DataGridViewRow current = FindBoardParameterRow(name);
                if (current != null) return BoardParameterIsInteger(current) ? "int" : "float";
            }
            // Names with the PWM_ prefix or the _MODE suffix are treated as integers even when the
            // value has a fraction. A fractional value for such a name then fails the whole-number
            // check in the parser.
            if ((name ?? "").StartsWith("PWM_", StringComparison.OrdinalIgnoreCase) || (name ?? "").EndsWith("_MODE", StringComparison.OrdinalIgnoreCase)) return "int";
            return (value ?? "").IndexOf('.') < 0 ? "int" : "float";
        }

        /// <summary>
        /// Commits any pending cell edit first and aborts quietly if the edit cannot be committed.
        /// The file is written as UTF-8 without a BOM, and its default name carries the current
        /// timestamp.
        /// </summary>
        private void ExportBoardParameters(object sender, EventArgs e)
        {
            SetupBoardParameterGrid();
            if (!boardParameterGrid.EndEdit()) return;
            Directory.CreateDirectory(ParameterSchemeDirectory);
            SaveFileDialog dialog = new SaveFileDialog { InitialDirectory = ParameterSchemeDirectory, RestoreDirectory = true, Filter = "地面站参数方案|*.wrparam", FileName = "飞控参数方案_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wrparam" };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            File.WriteAllLines(dialog.FileName, BuildParameterSchemeLines(), new UTF8Encoding(false));
            commandState.Text = "参数方案已导出：" + Path.GetFileName(dialog.FileName);
            commandState.ForeColor = Color.LimeGreen;
        }

        /// <summary>
        /// Rows whose name or value is not a plain identifier or number are skipped. That includes
        /// the empty new-row, where the cells convert to "", and values with an exponent. ORDER is
        /// the row's grid index plus one, so skipped rows leave gaps, but every order still
        /// differs, which import accepts.
        /// </summary>
        private List<string> BuildParameterSchemeLines()
        {
            List<string> lines = new List<string>
            {
                "WRGS-PARAMETERS 1",
                "PARSER=" + (ProtocolProfile.IncludePwmMag ? "extended" : "original"),
                "EXPORTED=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
            };
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                string name = Convert.ToString(row.Cells["Parameter"].Value).Trim();
                string value = Convert.ToString(row.Cells["Value"].Value).Trim();
                if (!Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{0,63}$") || !Regex.IsMatch(value, @"^[-+]?(?:\d+(?:\.\d*)?|\.\d+)$")) continue;
                // All four metadata lines come before the value line for each name. The parser
                // reads metadata in separate passes, so the order inside the file does not matter
                // to it.
                lines.Add("TYPE " + name + "=" + (BoardParameterIsInteger(row) ? "int" : "float"));
                lines.Add("ORDER " + name + "=" + (row.Index + 1).ToString(CultureInfo.InvariantCulture));
                Color rowColor;
                // A stored color is written as "#RRGGBB" without alpha. With no custom color the
                // value is "default", which clears the color when imported.
                lines.Add("COLOR " + name + "=" + (parameterRowColors.TryGetValue(name, out rowColor)
                    ? "#" + rowColor.R.ToString("X2") + rowColor.G.ToString("X2") + rowColor.B.ToString("X2")
                    : "default"));
                // Base64 keeps descriptions containing '=', line breaks or any other text on one
                // line.
                lines.Add("DESCRIPTION " + name + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToString(row.Cells["Description"].Value))));
                lines.Add(name + "=" + value);
            }
            return lines;
        }

        /// <summary>
        /// Parses the chosen file, labels each entry as new, unchanged or changed, and applies it
        /// only after the preview is confirmed. Any exception from reading or parsing is reported
        /// in a message box and leaves the grid untouched.
        /// </summary>
        private void ImportBoardParameters(object sender, EventArgs e)
        {
            SetupBoardParameterGrid();
            if (!boardParameterGrid.EndEdit()) return;
            Directory.CreateDirectory(ParameterSchemeDirectory);
            OpenFileDialog dialog = new OpenFileDialog { InitialDirectory = ParameterSchemeDirectory, RestoreDirectory = true, Filter = "地面站参数方案|*.wrparam|文本文件|*.txt", Title = "导入飞控参数方案" };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            try
            {
                // The setup and edit commit are repeated after the dialog closes. If the commit
                // fails here, import stops silently, without reading the file.
                SetupBoardParameterGrid();
                if (!boardParameterGrid.EndEdit()) return;
                List<ImportedBoardParameter> imported = ParseImportedBoardParameters(File.ReadAllLines(dialog.FileName, Encoding.UTF8));
                List<Tuple<string, string, string, string>> changes = new List<Tuple<string, string, string, string>>();
                foreach (ImportedBoardParameter parameter in imported)
                {
                    DataGridViewRow current = FindBoardParameterRow(parameter.Name);
                    // "—" stands for the current value of a parameter that has no row yet.
                    string oldValue = current == null ? "—" : Convert.ToString(current.Cells["Value"].Value);
                    Color currentColor;
                    // A missing COLOR entry counts as the same color. An explicit color must equal
                    // the stored one by ARGB value. "default" counts as the same only when no
                    // custom color is stored.
                    bool sameColor = !parameter.HasColor ? true : parameter.Color.HasValue ? parameterRowColors.TryGetValue(parameter.Name, out currentColor) && currentColor.ToArgb() == parameter.Color.Value.ToArgb() : !parameterRowColors.ContainsKey(parameter.Name);
                    bool sameOrder = !parameter.Order.HasValue || (current != null && current.Index + 1 == parameter.Order.Value);
                    // A null description (no DESCRIPTION line) counts as unchanged.
                    bool sameDescription = parameter.Description == null || (current != null && Convert.ToString(current.Cells["Description"].Value) == parameter.Description);
                    // The type counts as unchanged only if the existing row's integer flag agrees
                    // with the imported type.
                    bool sameMetadata = current != null && BoardParameterIsInteger(current) == (parameter.ValueType == "int");
                    // Values are compared as text, so "1.50" against "1.5" is shown as changed.
                    string state = current == null ? "新增" : oldValue == parameter.Value && sameColor && sameOrder && sameDescription && sameMetadata ? "不变" : "变化";
                    changes.Add(Tuple.Create(parameter.Name, oldValue, parameter.Value, state));
                }
                if (!ShowParameterDiffPreview(Path.GetFileName(dialog.FileName), changes, imported)) return;
                int added = ApplyImportedParameters(imported);
                commandState.Text = "已导入 " + imported.Count + " 项、新增 " + added + " 项，已恢复方案顺序与颜色。框选需要发送的参数后点击“设置选中参数”。";
                commandState.ForeColor = Color.LimeGreen;
            }
            catch (Exception exception) { ShowLargeMessage("导入参数方案", "无法导入参数方案：\r\n" + exception.Message); }
        }

        /// <summary>
        /// Adds rows for unknown names, then writes type, value and description onto each row. A
        /// color entry either sets or removes the custom row color. The names are passed on in list
        /// order, which the parser has already sorted by ORDER, so the grid follows the scheme.
        /// Returns how many rows were added.
        /// </summary>
        private int ApplyImportedParameters(List<ImportedBoardParameter> parameters)
        {
            int added = 0;
            foreach (ImportedBoardParameter parameter in parameters)
            {
                DataGridViewRow row = FindBoardParameterRow(parameter.Name);
                // The row is looked up again after adding so that the following cell writes go to
                // the new row.
                if (row == null) { AddBoardParameterRow(parameter.Name, parameter.Value, "由参数方案导入", "导入", parameter.ValueType); row = FindBoardParameterRow(parameter.Name); added++; }
                row.Cells["ValueType"].Value = parameter.ValueType == "int" ? "整型" : "浮点型";
                row.Cells["Value"].Value = parameter.Value;
                BoardParameterAssignment(row);
                // Without a DESCRIPTION line the current description is kept.
                if (parameter.Description != null) row.Cells["Description"].Value = parameter.Description;
                if (parameter.HasColor)
                {
                    if (parameter.Color.HasValue) parameterRowColors[parameter.Name] = parameter.Color.Value; else parameterRowColors.Remove(parameter.Name);
                }
            }
            // The parser guarantees that either every entry has an order or none does, so this
            // check covers both cases.
            if (parameters.Any(parameter => parameter.Order.HasValue)) ApplyParameterOrder(parameters.Select(parameter => parameter.Name).ToArray());
            else ApplyBottomParameterOrder();
            StyleBoardParameterGrid(lightThemeActive);
            SyncNamingParameters(boardParameterGrid.Rows.Cast<DataGridViewRow>());
            SaveNamingSettings();
            return added;
        }

        private bool ShowParameterDiffPreview(string fileName, List<Tuple<string, string, string, string>> changes, List<ImportedBoardParameter> parameters = null)
        {
            // The form is disposed when the dialog closes. The result is true only when it closed
            // with OK.
            using (Form preview = CreateBoardParameterPreview(fileName, changes, parameters)) return preview.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>
        /// Builds, but does not show, the diff dialog. Without parameters it has four columns:
        /// name, current value, imported value and state. With parameters it is larger and adds
        /// order, color and description columns, where "保留当前" marks values that import will leave
        /// as they are.
        /// </summary>
        private Form CreateBoardParameterPreview(string fileName, List<Tuple<string, string, string, string>> changes, List<ImportedBoardParameter> parameters = null)
        {
            Form preview = new StationForm
        {
            Text = "参数方案差异预览", StartPosition = FormStartPosition.CenterParent,
            Size = parameters == null ? new Size(900, 650) : new Size(1080, 720), MinimumSize = parameters == null ? new Size(720, 500) : new Size(960, 600), Font = new Font("Microsoft YaHei UI", 10.5f)
        };
        DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, Margin = new Padding(0, 6, 0, 6)
        };
        grid.Columns.Add("Name", "参数"); grid.Columns.Add("Old", "当前值"); grid.Columns.Add("New", "导入值");
        grid.Columns.Add("State", "状态"); grid.Columns["Name"].MinimumWidth = 180;
        grid.Columns["Name"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        foreach (Tuple<string, string, string, string> c in changes) grid.Rows.Add(new object[] { c.Item1, c.Item2, c.Item3, c.Item4 });
        if (parameters != null)
        {
            grid.Columns.Add("Order", "方案顺序"); grid.Columns.Add("Color", "行颜色"); grid.Columns.Add("Description", "中文说明");
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The lookup is by exact, case-sensitive name. Every row name came from this same
                // list, so First finds a match.
                ImportedBoardParameter p = parameters.First(item => item.Name == Convert.ToString(row.Cells["Name"].Value));
                row.Cells["Order"].Value = p.Order.HasValue ? p.Order.Value.ToString() : "保留当前";
                row.Cells["Color"].Value = p.HasColor ? (p.Color.HasValue ? "#" + (p.Color.Value.ToArgb() & 0xffffff).ToString("X6") : "默认") : "保留当前";
                row.Cells["Description"].Value = p.Description ?? "保留当前";
                row.Cells["Description"].ToolTipText = p.Description ?? "旧方案未保存中文说明，保留当前内容";
                row.Cells["New"].ToolTipText = (p.ValueType == "int" ? "整型" : "浮点型") + "\r\n" + (p.Description ?? "保留当前中文说明");
            }
        }
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Name gets the largest share. Description's 100 from this line is replaced by 260 on
            // a later line.
            column.FillWeight = column.Name == "Name" ? 300 : column.Name == "State" ? 80 : column.Name == "Color" ? 110 : 100;
            // In DataGridView, FillWeight changes column sizes only after Fill mode is restored.
            if (column.Name != "Name") column.MinimumWidth = column.Name == "Description" ? 220 : column.Name == "State" ? 75 : 95;
            if (column.Name == "Description") { column.FillWeight = 260; column.DefaultCellStyle.WrapMode = DataGridViewTriState.True; }
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The header counts each state label from the change list.
        Label info = L("文件：" + fileName + "　变化 " + changes.Count(x => x.Item4 == "变化") + " 项，新增 " + changes.Count(x => x.Item4 == "新增") + " 项，不变 " + changes.Count(x => x.Item4 == "不变") + " 项。确认后恢复值、类型、说明及方案内的顺序和颜色；然后框选需要发送的参数并点击“设置选中参数”。旧方案无顺序/颜色时保留当前设置。", 9F, Color.Silver);
        info.AutoSize = false; info.Dock = DockStyle.Fill; info.TextAlign = ContentAlignment.MiddleLeft;
        // Setting DialogResult closes the modal form and returns that value from ShowDialog.
        Button cancel = B("取消", delegate { preview.DialogResult = DialogResult.Cancel; });
        Button confirm = B("确认导入", delegate { preview.DialogResult = DialogResult.OK; });
        cancel.Width = confirm.Width = 140; SetButtonState(confirm, "positive");
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.Add(confirm); actions.Controls.Add(cancel);
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 3, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        root.Controls.Add(info, 0, 0); root.Controls.Add(grid, 0, 1); root.Controls.Add(actions, 0, 2); preview.Controls.Add(root);
        preview.AcceptButton = confirm; preview.CancelButton = cancel;
        ApplyThemeToControl(preview, lightThemeActive);
        // Only explicit colors get a swatch cell. "default" and missing colors keep the themed
        // look.
        if (parameters != null)
            foreach (DataGridViewRow row in grid.Rows)
            {
                ImportedBoardParameter p = parameters.First(item => item.Name == Convert.ToString(row.Cells["Name"].Value));
                if (p.Color.HasValue) { Color sample = ParameterDisplayColor(p.Color.Value, lightThemeActive); row.Cells["Color"].Style.BackColor = sample; row.Cells["Color"].Style.ForeColor = ParameterContrast(sample); row.Cells["Color"].Style.SelectionBackColor = sample; row.Cells["Color"].Style.SelectionForeColor = ParameterContrast(sample); }
            }
        return preview;
        }

        /// <summary>
        /// Skips null rows and the grid's new-row placeholder, and returns one assignment string
        /// per remaining row, in source order. A null source gives an empty list.
        /// </summary>
        private List<string> BuildBoardParameterAssignments(IEnumerable<DataGridViewRow> source)
        {
            List<DataGridViewRow> rows = source == null
                ? new List<DataGridViewRow>()
                : source.Where(row => row != null && !row.IsNewRow).ToList();
            return rows.Select(row => BoardParameterAssignment(row)).ToList();
        }

        private List<string> BuildAllBoardParameterCommands(IEnumerable<DataGridViewRow> source)
        {
            // Each command is the row's assignment text with "SET " in front.
            return BuildBoardParameterAssignments(source).Select(assignment => "SET " + assignment).ToList();
        }

        /// <summary>
        /// Returns false and shows a message if a send is already running. Otherwise it clears any
        /// old cancel request, sets the busy flag and disables the grid and every buttons that are
        /// not disposed. Each true result must be matched by a call to EndParameterSend, or the
        /// controls stay locked.
        /// </summary>
        private bool BeginParameterSend(string title)
        {
            if (parameterSendBusy) { ShowLargeMessage(title, "上一批参数仍在发送中，请等它结束后再操作。"); return false; }
            parameterSendCancelRequested = false;
            parameterSendBusy = true;
            foreach (Button button in parameterOperationButtons) if (!button.IsDisposed) button.Enabled = false;
            boardParameterGrid.Enabled = false;
            return true;
        }

        /// <summary>
        /// Clears both flags and re-enables the controls, skipping any that were disposed in the
        /// meantime, such as when the form is closing.
        /// </summary>
        private void EndParameterSend()
        {
            parameterSendBusy = false;
            parameterSendCancelRequested = false;
            foreach (Button button in parameterOperationButtons) if (!button.IsDisposed) button.Enabled = true;
            if (!boardParameterGrid.IsDisposed) boardParameterGrid.Enabled = true;
        }
    }
}
