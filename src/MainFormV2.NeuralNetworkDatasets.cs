/*
 * Imports external CSV files into a dataset library as a cleaned CSV plus a JSON metadata file
 * with the same base name, and copies such pairs into the shared library or to a user-chosen
 * place. Both the session and shared libraries are listed in a training checklist, from whose
 * checked entries the input and output column checklists are rebuilt. The column lists depend on
 * which datasets are checked, so the dataset list is refreshed before the columns are populated.
 * User-defined constants are kept in nnExtraConsts and appended as extra input columns. A
 * self-test runs a small import in a temporary folder.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Reads the source file, drops its header row, and writes a new CSV whose first column is
        /// time, rebased to the first kept row and multiplied by timeScale, followed by the
        /// selected columns. The headers list is supplied by the caller, so the indices in inputs
        /// and outputs refer to it. Returns the dataset name and the number of rows written. Throws
        /// if fewer than two rows survive, after deleting any partial output.
        /// </summary>
        private NnCsvImportResult NnImportCsvFile(string source, List<string> headers, int timeIndex,
            double timeScale, List<int> inputs, List<int> outputs, string destinationDirectory = null)
        {
            // A null or empty destination falls back to the shared dataset directory.
            string destination = string.IsNullOrEmpty(destinationDirectory) ? NnSharedDatasetDir : destinationDirectory;
            Directory.CreateDirectory(destination);
            var safeNames = new Dictionary<int, string>();
            // "time" is reserved up front, compared case-insensitively, so a source header named
            // Time is written as Time_2 and cannot collide with the rebased time column.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "time" };
            // Distinct gives a column that is both input and output a single name. Headers that
            // clean to the same text get numbered suffixes, e.g. "a b" and "a-b" become a_b and
            // a_b_2.
            foreach (int i in inputs.Concat(outputs).Distinct())
            {
                string baseName = NnSafeColumnName(headers[i], "column_" + (i + 1));
                string name = baseName;
                int suffix = 2;
                while (!used.Add(name)) { name = baseName + "_" + suffix++; }
                safeNames[i] = name;
            }
            // Column order is the inputs, then the outputs not already listed as inputs; the
            // header line and every data row follow this order.
            var copiedColumns = inputs.Concat(outputs).Distinct().ToList();
            string baseFile = NnSafeFileName(Path.GetFileNameWithoutExtension(source));
            // A name that is empty after cleaning falls back to a timestamped name.
            if (string.IsNullOrEmpty(baseFile)) { baseFile = "导入数据集_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"); }
            // The JSON path is derived from the unique CSV path, and uniqueness is checked against
            // both extensions, so the new pair never overwrites an existing file.
            string csvPath = NnUniqueDatasetPath(destination, baseFile, ".csv");
            string jsonPath = Path.ChangeExtension(csvPath, ".json");
            // firstTime stays NaN until the first kept row, which marks where rebasing starts.
            int rows = 0; double firstTime = double.NaN; double endTime = 0;
            try
            {
                // The reader detects a byte order mark and otherwise assumes UTF-8; the output CSV
                // is written with a BOM.
                using (var reader = new StreamReader(source, Encoding.UTF8, true))
                using (var writer = new StreamWriter(csvPath, false, new UTF8Encoding(true)))
                {
                    // The first line is discarded as the header, since column names come from the
                    // headers argument.
                    reader.ReadLine();
                    writer.WriteLine("time," + string.Join(",", copiedColumns.Select(i => safeNames[i]).ToArray()));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var cells = NnParseCsvLine(line);
                        double time;
                        // Rows with a missing, unparsable, NaN or infinite time are skipped
                        // without error.
                        if (timeIndex >= cells.Count || !double.TryParse(cells[timeIndex].Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out time) ||
                            double.IsNaN(time) || double.IsInfinity(time)) { continue; }
                        var values = new double[copiedColumns.Count];
                        bool allValid = true;
                        for (int j = 0; j < copiedColumns.Count; j++)
                        {
                            int index = copiedColumns[j];
                            // One bad or missing cell among the copied columns drops the whole
                            // row, so every written row is complete.
                            if (index >= cells.Count || !double.TryParse(cells[index].Trim(),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out values[j]) ||
                                double.IsNaN(values[j]) || double.IsInfinity(values[j])) { allValid = false; break; }
                        }
                        if (!allValid) { continue; }
                        // Scaling happens before rebasing. In the self-test, 1000 ms × 0.001 gives
                        // 1 s, which becomes firstTime, and 1100 ms gives 0.1 s after rebasing.
                        time *= timeScale;
                        if (double.IsNaN(firstTime)) { firstTime = time; }
                        // Rows whose time is earlier than the first kept row are clamped to 0
                        // rather than going negative.
                        time = Math.Max(0, time - firstTime);
                        // endTime is the largest rebased time seen, not the time of the last row.
                        endTime = Math.Max(endTime, time);
                        // G17 with invariant culture writes doubles so they round-trip exactly,
                        // with '.' as the decimal point.
                        writer.Write(time.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                        foreach (double value in values) { writer.Write("," + value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)); }
                        writer.WriteLine(); rows++;
                    }
                }
                // This throws inside the try, so the catch below removes the CSV just written.
                // endTime stays 0 when no later row has a time after the first.
                if (rows < 2 || endTime <= 0) { throw new InvalidDataException("有效数值行不足 2 行，或时间列没有递增。"); }
                var displayNames = new Dictionary<string, object>();
                // display_names maps each cleaned column name back to its trimmed original header.
                foreach (var pair in safeNames) { displayNames[pair.Value] = headers[pair.Key].Trim(); }
                // sample_rate_hz is (rows − 1) / endTime; three rows spanning 0.1 s give 20 Hz.
                // input_columns starts with time, output_columns does not, and columns lists time
                // followed by the file's column order.
                var metaInfo = new Dictionary<string, object>
                {
                    {"format","nn_dataset_v1"},{"name",Path.GetFileNameWithoutExtension(csvPath)},
                    {"created",DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")},{"source",source},
                    {"shared",true},{"start_time",0.0},{"end_time",endTime},{"frame_count",rows},
                    {"sample_rate_hz",rows > 1 ? (rows - 1) / endTime : 0.0},
                    {"input_columns",new object[]{"time"}.Concat(inputs.Select(i => (object)safeNames[i])).ToArray()},
                    {"output_columns",outputs.Select(i => (object)safeNames[i]).ToArray()},{"constant_columns",new object[0]},
                    {"columns",new object[]{"time"}.Concat(copiedColumns.Select(i => (object)safeNames[i])).ToArray()},
                    {"display_names",displayNames}
                };
                // The JSON is written without a BOM, unlike the CSV.
                File.WriteAllText(jsonPath, new JavaScriptSerializer().Serialize(metaInfo), new UTF8Encoding(false));
                return new NnCsvImportResult { Name = Path.GetFileNameWithoutExtension(csvPath), Rows = rows };
            }
            catch
            {
                // Cleanup is best-effort; a failed delete is ignored so the rethrow below still
                // reports the original exception.
                try { if (File.Exists(csvPath)) { File.Delete(csvPath); } } catch { }
                try { if (File.Exists(jsonPath)) { File.Delete(jsonPath); } } catch { }
                throw;
            }
        }

        /// <summary>
        /// Publishes the selected dataset by copying its CSV and JSON into the shared directory
        /// under a unique name, then refreshes the lists.
        /// </summary>
        private void NnShareSelectedDataset(object sender, EventArgs e)
        {
            NnDatasetItem selected = nnDatasetList.SelectedItem as NnDatasetItem;
            if (selected == null) { StationMessageBox.Show("请先选择当前模型中的一组数据集。", Text); return; }
            try
            {
                Directory.CreateDirectory(NnSharedDatasetDir);
                // Items hold the JSON path; the CSV is the same path with its extension changed.
                string source = Path.ChangeExtension(selected.Path, ".csv");
                string destination = NnUniqueDatasetPath(NnSharedDatasetDir, Path.GetFileNameWithoutExtension(source), ".csv");
                // overwrite is false, but NnUniqueDatasetPath has already chosen a name not in use
                // for either extension.
                File.Copy(source, destination, false);
                File.Copy(selected.Path, Path.ChangeExtension(destination, ".json"), false);
                // Sets are refreshed before columns, because NnPopulateTrainColumns reads the
                // checked items of nnTrainSets.
                NnRefreshTrainSets(); NnPopulateTrainColumns();
                ShowSuccessNotice("数据集已发布到共享库，其他模型现在可以直接调用：" + Path.GetFileNameWithoutExtension(destination));
            }
            catch (Exception ex) { StationMessageBox.Show("发布数据集失败：" + ex.Message, Text); }
        }

        /// <summary>
        /// Saves the selected dataset's CSV at a user-chosen path and its JSON beside it,
        /// overwriting existing files.
        /// </summary>
        private void NnExportSelectedDataset(object sender, EventArgs e)
        {
            NnDatasetItem selected = nnDatasetList.SelectedItem as NnDatasetItem;
            if (selected == null) { StationMessageBox.Show("请先选择要导出的数据集。", Text); return; }
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV 数据|*.csv", FileName = Path.GetFileNameWithoutExtension(selected.Path) + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    // The JSON is written next to the chosen CSV with the same base name, keeping
                    // the pair together.
                    File.Copy(Path.ChangeExtension(selected.Path, ".csv"), dialog.FileName, true);
                    File.Copy(selected.Path, Path.ChangeExtension(dialog.FileName, ".json"), true);
                    ShowSuccessNotice("数据集 CSV 与元数据已导出到：" + Path.GetDirectoryName(dialog.FileName));
                }
                catch (Exception ex) { StationMessageBox.Show("导出失败：" + ex.Message, Text); }
            }
        }

        /// <summary>
        /// Returns directory/baseName+extension, or baseName_N2, _N3 and so on, taking the first
        /// where neither that file nor a .json file of the same base name exists.
        /// </summary>
        private static string NnUniqueDatasetPath(string directory, string baseName, string extension)
        {
            string path = Path.Combine(directory, baseName + extension);
            int index = 2;
            while (File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".json")))
            {
                path = Path.Combine(directory, baseName + "_N" + index + extension);
                index += 1;
            }
            return path;
        }

        /// <summary>
        /// Splits on characters invalid in file names and rejoins with underscores, dropping empty
        /// pieces, so "a:b" and "a::b" both become "a_b". A null name gives an empty string.
        /// </summary>
        private static string NnSafeFileName(string name)
        {
            return string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars(),
                StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// Every character that is not a letter, a digit or an underscore becomes an underscore,
        /// then outer underscores are trimmed. "风速 m-s" becomes 风速_m_s, since char.IsLetterOrDigit
        /// accepts CJK letters. An empty result returns the fallback.
        /// </summary>
        private static string NnSafeColumnName(string name, string fallback)
        {
            StringBuilder safe = new StringBuilder();
            string source = (name ?? "").Trim();
            foreach (char c in source)
            {
                safe.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            string result = safe.ToString().Trim('_');
            return string.IsNullOrEmpty(result) ? fallback : result;
        }

        /// <summary>
        /// Splits one line on commas outside quotes. A doubled quote inside a quoted field yields
        /// one literal quote, and a field cannot span lines. The result always has at least one
        /// cell; an empty or null line gives a single empty cell.
        /// </summary>
        private static List<string> NnParseCsvLine(string line)
        {
            var cells = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line ?? "").Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // A quote anywhere else toggles quoted mode and is not copied into the cell.
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else { quoted = !quoted; }
                }
                else if (c == ',' && !quoted)
                {
                    cells.Add(current.ToString()); current.Clear();
                }
                else { current.Append(c); }
            }
            // The trailing cell is added even when empty, so "a,b," yields three cells.
            cells.Add(current.ToString());
            return cells;
        }

        /// <summary>
        /// Imports a three-row file in milliseconds into a throwaway library and returns true if
        /// the rows, line count, header prefix, column counts and display_names all match. Any
        /// exception returns false, and the temporary folder is always removed.
        /// </summary>
        internal bool NnCsvImportSelfTest()
        {
            string temp = Path.Combine(Path.GetTempPath(), "wrgs_nn_import_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(temp);
                string source = Path.Combine(temp, "source.csv");
                string destination = Path.Combine(temp, "library");
                File.WriteAllText(source,
                    "time_ms,风速 m-s,响应角\r\n1000,2.5,0\r\n1050,2.7,1.2\r\n1100,2.8,2.1\r\n",
                    new UTF8Encoding(true));
                var headers = NnParseCsvLine("time_ms,风速 m-s,响应角");
                var result = NnImportCsvFile(source, headers, 0, 0.001,
                    new List<int> { 1 }, new List<int> { 2 }, destination);
                // Single throws unless exactly one JSON was created, and the catch turns that into
                // false.
                string json = Directory.GetFiles(destination, "*.json").Single();
                string csv = Path.ChangeExtension(json, ".csv");
                var meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(json));
                string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
                // Four lines means one header plus three rows. input_columns has two entries
                // because time is prepended to the single input.
                return result.Rows == 3 && lines.Length == 4 &&
                    lines[0].StartsWith("time,", StringComparison.Ordinal) &&
                    NnJson.Arr(meta["input_columns"]).Length == 2 &&
                    NnJson.Arr(meta["output_columns"]).Length == 1 &&
                    meta.ContainsKey("display_names");
            }
            catch { return false; }
            finally { try { if (Directory.Exists(temp)) { Directory.Delete(temp, true); } } catch { } }
        }

        /// <summary>
        /// Shows the session name, its dataset names and the summed frame_count, plus the count of
        /// shared datasets. Metadata files that cannot be read are skipped.
        /// </summary>
        private void NnRefreshTrainSummary()
        {
            if (nnTrainSummary == null || nnTrainSummary.IsDisposed) { return; }
            if (string.IsNullOrEmpty(nnSessionDir) || !Directory.Exists(NnSessionDataDir)) { nnTrainSummary.Text = "当前模型：未开始\r\n请先点击“开始新模型”，再收集数据。"; return; }
            // MaxJsonLength is raised to int.MaxValue so large metadata files do not exceed the
            // serializer's default limit.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            int rows = 0; List<string> names = new List<string>();
            foreach (string file in Directory.GetFiles(NnSessionDataDir, "*.json"))
            {
                try { var m = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); rows += Convert.ToInt32(m["frame_count"], System.Globalization.CultureInfo.InvariantCulture); names.Add(m["name"].ToString()); } catch { }
            }
            nnTrainSummary.Text = "当前模型：" + Path.GetFileName(nnSessionDir) + "\r\n数据集：" + (names.Count == 0 ? "（无）" : string.Join("、", names.ToArray())) + "\r\n当前共 " + names.Count + " 组 / 约 " + rows + " 行样本；共享库 " + (Directory.Exists(NnSharedDatasetDir) ? Directory.GetFiles(NnSharedDatasetDir, "*.json").Length : 0) + " 组。\r\n请在下方按需勾选 [当前] 或 [共享] 数据集。";
        }

        /// <summary>
        /// Rebuilds the training checklist from session datasets and then shared datasets. Shared
        /// ones are also mirrored into nnSharedDatasetList when that control exists.
        /// </summary>
        private void NnRefreshTrainSets()
        {
            if (nnTrainSets == null || nnTrainSets.IsDisposed) { return; }
            nnTrainSets.Items.Clear();
            if (nnSharedDatasetList != null) { nnSharedDatasetList.Items.Clear(); }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            List<KeyValuePair<string, bool>> sources = new List<KeyValuePair<string, bool>>();
            if (!string.IsNullOrEmpty(nnSessionDir) && Directory.Exists(NnSessionDataDir)) { sources.AddRange(Directory.GetFiles(NnSessionDataDir, "*.json").Select(x => new KeyValuePair<string, bool>(x, false))); }
            if (Directory.Exists(NnSharedDatasetDir)) { sources.AddRange(Directory.GetFiles(NnSharedDatasetDir, "*.json").Select(x => new KeyValuePair<string, bool>(x, true))); }
            foreach (var source in sources)
            {
                try
                {
                    string file = source.Key;
                    var meta = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                    int rows = Convert.ToInt32(meta["frame_count"], System.Globalization.CultureInfo.InvariantCulture); double duration = Convert.ToDouble(meta["end_time"], System.Globalization.CultureInfo.InvariantCulture);
                    string text = (source.Value ? "[共享] " : "[当前] ") + meta["name"] + "  |  " + rows + " 行  |  " + duration.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s";
                    nnTrainSets.Items.Add(new NnDatasetItem { Path = file, Text = text, Shared = source.Value });
                    if (source.Value && nnSharedDatasetList != null) { nnSharedDatasetList.Items.Add(new NnDatasetItem { Path = file, Text = text, Shared = true }); }
                }
                catch { }
            }
            // By default only current-session datasets are checked when any exist; otherwise every
            // shared dataset is checked.
            bool hasCurrent = nnTrainSets.Items.Cast<NnDatasetItem>().Any(x => !x.Shared);
            for (int i = 0; i < nnTrainSets.Items.Count; i++)
            {
                nnTrainSets.SetItemChecked(i, !hasCurrent || !((NnDatasetItem)nnTrainSets.Items[i]).Shared);
            }
        }

        /// <summary>
        /// Builds the input and output checklists from the union of columns across checked
        /// datasets, counting how many checked sets contain each column so partial coverage can be
        /// marked.
        /// </summary>
        private void NnPopulateTrainColumns()
        {
            if (nnTrainInputs == null) { return; }
            nnTrainInputs.Items.Clear(); nnTrainOutputs.Items.Clear();
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            HashSet<string> inputColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> outputColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> inputSetCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> outputSetCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // When several sets give a display name for the same column, the last one read wins.
            Dictionary<string, string> importedDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int checkedSetCount = 0;
            if (nnTrainSets != null)
            {
                for (int i = 0; i < nnTrainSets.Items.Count; i++)
                {
                    if (!nnTrainSets.GetItemChecked(i)) { continue; }
                    // The count rises before the metadata is read, so a set whose JSON fails to
                    // load still counts toward the total.
                    checkedSetCount++;
                    try
                    {
                        var info = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(((NnDatasetItem)nnTrainSets.Items[i]).Path));
                        object rawDisplayNames;
                        if (info.TryGetValue("display_names", out rawDisplayNames) && rawDisplayNames is Dictionary<string, object>)
                        {
                            foreach (var pair in (Dictionary<string, object>)rawDisplayNames)
                            {
                                importedDisplayNames[pair.Key] = Convert.ToString(pair.Value,
                                    System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        foreach (object c in NnJson.Arr(info["input_columns"]))
                        {
                            string column = c.ToString();
                            // time and the bookkeeping columns updated_mask and frame_id are never
                            // offered as training columns.
                            if (column == "time" || column == "updated_mask" || column == "frame_id") { continue; }
                            inputColumns.Add(column);
                            int seen; inputSetCount.TryGetValue(column, out seen); inputSetCount[column] = seen + 1;
                        }
                        foreach (object c in NnJson.Arr(info["output_columns"]))
                        {
                            string column = c.ToString();
                            if (column == "time" || column == "updated_mask" || column == "frame_id") { continue; }
                            outputColumns.Add(column);
                            int seen; outputSetCount.TryGetValue(column, out seen); outputSetCount[column] = seen + 1;
                        }
                    }
                    catch { }
                }
            }
            // Columns are listed in ordinal order, and every item starts checked.
            foreach (string column in inputColumns.OrderBy(x => x, StringComparer.Ordinal))
            {
                string note = "";
                int seen;
                // The partial note appears only when more than one set is checked and the column
                // is in fewer of them; with 3 sets checked, a column found in 2 is marked.
                if (checkedSetCount > 1 && inputSetCount.TryGetValue(column, out seen) && seen < checkedSetCount) { note = "（部分组缺失）"; }
                // const_ columns are shown as constants with the six-character prefix removed.
                if (column.StartsWith("const_", StringComparison.Ordinal)) { nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = column, Display = "常量 " + column.Substring(6) + note }, true); continue; }
                // An input that is also an output is labelled as standing for the previous time
                // step's state.
                if (outputColumns.Contains(column))
                    nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = column, Display = NnTrainingColumnDisplay(column, importedDisplayNames) + "（=输出列，自动作为上一时刻状态）" + note }, true);
                else
                    nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = column, Display = NnTrainingColumnDisplay(column, importedDisplayNames) + note }, true);
            }
            foreach (string column in outputColumns.OrderBy(x => x, StringComparer.Ordinal))
            {
                string note = "";
                int seen;
                if (checkedSetCount > 1 && outputSetCount.TryGetValue(column, out seen) && seen < checkedSetCount) { note = "（部分组缺失）"; }
                if (column.StartsWith("const_", StringComparison.Ordinal))
                    nnTrainOutputs.Items.Add(new NnTrainColumnItem { Name = column, Display = "常量 " + column.Substring(6) + "（恒定输出）" + note }, true);
                else
                    nnTrainOutputs.Items.Add(new NnTrainColumnItem { Name = column, Display = NnTrainingColumnDisplay(column, importedDisplayNames) + note }, true);
            }
            // User constants are appended after the dataset columns as const_ inputs, checked by
            // default.
            foreach (var kv in nnExtraConsts)
            {
                nnTrainInputs.Items.Add(new NnTrainColumnItem { Name = "const_" + kv.Key, Display = "常量 " + kv.Key }, true);
            }
            nnTrainInputs.Invalidate(); nnTrainOutputs.Invalidate();
        }

        /// <summary>
        /// Uses the imported display name when one exists, adding the stored name in brackets if it
        /// differs; otherwise NnDisplayName decides.
        /// </summary>
        private string NnTrainingColumnDisplay(string column, Dictionary<string, string> importedNames)
        {
            string imported;
            if (importedNames != null && importedNames.TryGetValue(column, out imported) && !string.IsNullOrWhiteSpace(imported))
            {
                return imported + (string.Equals(imported, column, StringComparison.Ordinal) ? "" : "  [" + column + "]");
            }
            return NnDisplayName(column);
        }

        /// <summary>
        /// Asks for a constant's name and value and adds it to nnExtraConsts, which
        /// NnPopulateTrainColumns turns into an extra input column.
        /// </summary>
        private void NnAddTrainConst(object sender, EventArgs e)
        {
            using (Form dlg = new StationForm())
            {
                dlg.Text = "添加自定义输入参数（不在回传信息中的参数）";
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(430, 200); dlg.BackColor = Color.FromArgb(4, 14, 25); dlg.ForeColor = Color.White; dlg.Font = new Font("Microsoft YaHei UI", 12);
                Label label1 = new Label { Text = "参数名称（如：重量、风速、发射角）", Location = new Point(22, 18), AutoSize = true, ForeColor = Color.White };
                TextBox txtName = new TextBox { Location = new Point(22, 46), Width = 386, Font = new Font("Microsoft YaHei UI", 11) };
                Label label2 = new Label { Text = "参数值（训练时该组数据共享此值）", Location = new Point(22, 82), AutoSize = true, ForeColor = Color.White };
                TextBox txtValue = new TextBox { Location = new Point(22, 110), Width = 386, Font = new Font("Microsoft YaHei UI", 11) };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(210, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold) };
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(313, 156), Size = new Size(95, 40), BackColor = Color.FromArgb(12, 54, 82), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold) };
                dlg.Controls.AddRange(new Control[] { label1, txtName, label2, txtValue, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                string name = txtName.Text.Trim();
                // Commas, quotes, line breaks and colons are stripped, then the name is trimmed
                // again, so "a, b" becomes "a b".
                name = name.Replace(",", "").Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace(":", "").Trim();
                if (name.Length == 0) { StationMessageBox.Show("参数名称不能为空。", Text); return; }
                double val;
                // Parsed with invariant culture and no thousands separator, so "1.5" is accepted
                // and "1,5" is rejected.
                if (!double.TryParse(txtValue.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                { StationMessageBox.Show("参数值必须是数字。", Text); return; }
                // The duplicate check compares names ordinally and is case-sensitive.
                if (nnExtraConsts.Any(k => k.Key == name)) { StationMessageBox.Show("该参数已存在：" + name + "。如需修改请先删除后重新添加。", Text); return; }
                nnExtraConsts.Add(new KeyValuePair<string, double>(name, val));
                // The column list is rebuilt so the new constant appears right away.
                NnPopulateTrainColumns();
                ShowSuccessNotice("已添加自定义输入：常量 " + name + " = " + val + "（将注入所有数据集参与训练）");
            }
        }
    }
}
