/*
 * Drives the neural-network training page and the virtual-simulation page of a started station
 * through their own controls. xUnit makes a new instance for each test, so each test gets its own
 * temp storage root. The constructor snapshots naming.conf and storage.conf and rewrites them to
 * point at that root and at the first python3 on PATH that can import numpy; Dispose restores or
 * deletes them and removes the temp folder. Before clicking a button that opens a dialog, a test
 * enqueues an Action<Form> in answers. The guard timer hands each modal dialog to the next queued
 * answer; a dialog with nothing queued is recorded in messages and cancelled, so
 * Assert.Empty(messages) shows that no unexpected window appeared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    // 神经网络训练 and 虚拟仿真 through their own controls. Each test has its own storage folder and the
    // python3 of PATH as its saved Python (as 程序设置 keeps it); naming.conf and storage.conf are put back after.
    public class NnSimulationTests : IDisposable
    {
        /// <summary>
        /// The folder holding the two config files this class overwrites for a test and puts back
        /// afterwards.
        /// </summary>
        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation");
        /// <summary>
        /// Splits PATH on the platform separator, forms dir/python3 for each entry, keeps those
        /// that exist and takes the first one for which HasNumpy is true. An empty entry yields a
        /// bare "python3" checked against the current directory. If no entry qualifies, First
        /// throws inside a static initializer, which fails the type's initialization and with it
        /// every test in the class.
        /// </summary>
        static readonly string Python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, "python3")).Where(File.Exists).First(HasNumpy);   // the scripts need numpy; looked up once
        /// <summary>
        /// The order is fixed: index 0 is naming.conf and index 1 is storage.conf. The
        /// constructor's writes and saved are matched to these files by index.
        /// </summary>
        static readonly string[] Kept = { Path.Combine(DataDir, "naming.conf"), Path.Combine(DataDir, "storage.conf") };
        /// <summary>
        /// For each Kept file, its original bytes, or null when it did not exist, so Dispose can
        /// choose between rewriting and deleting.
        /// </summary>
        readonly byte[][] saved;
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no hyphens) keeps every instance's files apart,
        /// including across repeated runs; root lives inside it.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "wrgs-nn-sim-" + Guid.NewGuid().ToString("N"));
        readonly string root;
        /// <summary>
        /// FIFO of dialog handlers, consumed one per dialog in the order enqueued. When a click
        /// opens several dialogs in turn, such as a file chooser and then a column picker, their
        /// answers must be enqueued in that same order.
        /// </summary>
        readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        readonly List<string> messages = new List<string>();   // dialogs nobody expected, closed by the guard
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread whenever messages are pumped, including
        /// inside a modal dialog's own message loop. That is how it reaches a dialog that is still
        /// blocking the click that opened it.
        /// </summary>
        readonly Timer guard = new Timer { Interval = 40 };

        public NnSimulationTests()
        {
            // The snapshot must come before the WriteAllText calls below, or the originals would
            // be lost.
            saved = Kept.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
            root = Path.Combine(temp, "RALSATEC-WATERPOCKET");
            // The dataset-library folder is created in advance so WriteSharedDataset can write
            // into it directly.
            Directory.CreateDirectory(Path.Combine(root, "飞行数据", "神经网络数据集库"));
            // On a machine that has never run the station, the folder may be missing and the
            // writes below would throw DirectoryNotFoundException.
            Directory.CreateDirectory(DataDir);
            // Replaces the whole naming.conf with a single PythonPath line whose value is the
            // Base64 of the interpreter path's UTF-8 bytes.
            File.WriteAllText(Kept[0], "PythonPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Python)) + "\n");
            // storage.conf gets only the Base64 of root, with no key and no newline.
            File.WriteAllText(Kept[1], Convert.ToBase64String(Encoding.UTF8.GetBytes(root)));
            guard.Tick += delegate
            {
                // Takes the last modal, visible entry of Application.OpenForms, leaving out the
                // main window.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !(f is MainFormV2));
                if (dialog == null) return;
                // A queued answer receives the dialog and this tick ends. The answer must close
                // the dialog itself, by a button or by DialogResult. If it stays open, a later
                // tick finds it again and, with the queue empty, records it as unexpected and
                // cancels it.
                if (answers.Count > 0) { answers.Dequeue()(dialog); return; }
                // Records the title, a full-width colon and the text of every TextBox in the
                // dialog joined by spaces. The assertions that print or match messages depend on
                // this shape.
                messages.Add(dialog.Text + "：" + string.Join(" ", Ui.All(dialog).OfType<TextBox>().Select(t => t.Text)));
                // Setting DialogResult on a modal form closes it, and Cancel is returned to the
                // code that opened it.
                dialog.DialogResult = DialogResult.Cancel;
            };
            guard.Start();
        }

        /// <summary>
        /// Runs `python -c "import numpy"` without the shell and reports whether it exited with
        /// code 0.
        /// </summary>
        static bool HasNumpy(string python)
        {
            using (var check = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(python, "-c \"import numpy\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // stderr is drained before WaitForExit, so a long traceback from a failed import
                // cannot fill the pipe and leave both processes waiting.
                check.StandardError.ReadToEnd();
                check.WaitForExit();
                return check.ExitCode == 0;
            }
        }

        public void Dispose()
        {
            // The guard is stopped first, so no dialog is answered or cancelled while the files
            // are being restored.
            guard.Dispose();
            for (int i = 0; i < Kept.Length; i++)
                if (saved[i] != null) File.WriteAllBytes(Kept[i], saved[i]); else if (File.Exists(Kept[i])) File.Delete(Kept[i]);
            // Only IOException is swallowed, for example when a file under temp is still held
            // open; other exceptions propagate.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        [Fact]
        public void TrainingRunsTheScriptAndTheModelItWritesGivesInferenceOutputs()
        {
            // The shared dataset is written before the station starts.
            WriteSharedDataset();
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "神经网络训练");
                // 100 epochs with one ensemble member. The delegate runs after those are set and
                // before 开始训练 is clicked, so the advanced fields it fills are included in this
                // run.
                TabControl tabs = StartModelAndTrain(page, 100, delegate
                {
                    Click(page, "展开高级参数");
                    Beside(page, "网络层数(1-5)").Value = 3;
                    // Three hidden layers of 16, 12 and 8, checked below against
                    // model.HiddenSizes.
                    Beside(page, "隐层1宽(0=自动)").Value = 16; Beside(page, "隐层2宽(0=自动)").Value = 12; Beside(page, "隐层3宽(0=自动)").Value = 8;
                    // Answers the custom-input dialog: its first box gets "mass" and its second
                    // "2". This reappears as the input column const_mass and as the inference box
                    // "mass（常量）" filled with 2.
                    answers.Enqueue(d => { TextBox[] boxes = Ui.All(d).OfType<TextBox>().ToArray(); boxes[0].Text = "mass"; boxes[1].Text = "2"; Click(d, "确定"); });
                    Click(page, "添加自定义输入");                           // injected into every dataset
                });
                // The run counts as ended either when a control starting with 训练完成： appears or
                // when an unexpected dialog is recorded. The next assertion tells the two apart.
                Assert.True(Ui.Until(() => Text(page, "训练完成：") != null || messages.Count > 0, 60000), "training did not end");
                Assert.Empty(messages);
                // Single fails unless exactly one model folder exists under 神经网络模型, so this run
                // created exactly one.
                string dir = Directory.GetDirectories(Path.Combine(root, "飞行数据", "神经网络模型")).Single();
                NnModel model = NnModel.Load(Path.Combine(dir, "model.json"));
                // The dataset's two inputs followed by the custom constant, which is named with a
                // const_ prefix.
                Assert.Equal(new[] { "time", "throttle", "const_mass" }, model.InputColumns);
                Assert.Equal(new[] { 16, 12, 8 }, model.HiddenSizes);
                Assert.Equal(new[] { "thrust" }, model.OutputColumns);
                Assert.NotNull(Text(page, Path.Combine(dir, "数据集")));        // 数据收集: 当前模型库 path and 共享库 list
                // CheckedListBox derives from ListBox, so it is excluded explicitly to find the
                // plain list offering the bench dataset.
                Assert.Contains(Ui.All(page).OfType<ListBox>(), l => !(l is CheckedListBox) && l.Items.Cast<object>().Any(i => i.ToString().Contains("bench")));
                // The data lie exactly on a line, so a validation R² above 0.9 is expected; the
                // message shows the actual value on failure.
                Assert.True(model.ValR2Total > 0.9, "R² " + model.ValR2Total);
                // The status reads "当前模型：<folder name>", a full-width space and a bar, and ends
                // with 训练完成.
                Assert.Contains(Ui.All(page).OfType<Label>(), l => l.Text.StartsWith("当前模型：" + Path.GetFileName(dir) + "　|") && l.Text.EndsWith("训练完成"));

                tabs.SelectedIndex = 2; Ui.Pump(50);                        // 模型推理 has loaded the new model
                Input(page, "time").Text = "1";
                Input(page, "throttle").Text = "0.5";
                Input(page, "mass（常量）").Text = "2";
                Click(page, "单点预测");
                string shown = Text(page, "预测结果").Text;
                // Takes the token after "thrust = " and parses it with the invariant culture, so a
                // decimal point is expected. If nothing matches, Value is empty and Parse throws.
                double thrust = double.Parse(Regex.Match(shown, @"thrust = (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
                // The shown value must equal model.Predict for time 1, throttle 0.5 and mass 2 to
                // four decimal places.
                Assert.Equal(model.Predict(new[] { 1, 0.5, 2 })[0], thrust, 4);
                // At throttle 0.5 the data give 2·0.5 + 1 = 2; the range allows 0.3 of fitting
                // error either way.
                Assert.InRange(thrust, 1.7, 2.3);                             // thrust = 2·throttle + 1
            }
        }

        [Fact]
        public void InterruptedTrainingKeepsItsModelWhichIsPackedAndThenDeleted()
        {
            WriteSharedDataset();
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "神经网络训练");
                // 50000 epochs keep training running until the explicit interrupt.
                StartModelAndTrain(page, 50000, delegate
                {
                    Click(page, "展开高级参数");
                    Beside(page, "早停耐心(轮)").Value = 5000;           // no early stop before the interrupt
                });
                // The model folder already exists straight after the start click, since Single
                // finds it here.
                string dir = Directory.GetDirectories(Path.Combine(root, "飞行数据", "神经网络模型")).Single();
                // The interrupt is sent only once model.json exists, or once a dialog has been
                // recorded, so the interrupted run has a saved model to keep.
                Assert.True(Ui.Until(() => File.Exists(Path.Combine(dir, "model.json")) || messages.Count > 0, 30000));
                Click(page, "中断训练");
                Assert.True(Ui.Until(() => Text(page, "训练已中断") != null, 10000));
                Assert.Empty(messages);                                       // an interrupt is not reported as a failure
                // model.json is still readable after the interrupt and keeps thrust as its output.
                Assert.Equal(new[] { "thrust" }, NnModel.Load(Path.Combine(dir, "model.json")).OutputColumns);

                Click(page, "结束并打包当前模型");
                // Packing writes status completed into session.json; the check matches compact
                // JSON with no spaces.
                Assert.Contains("\"status\":\"completed\"", File.ReadAllText(Path.Combine(dir, "session.json")));
                // The session list is the ListBox holding exactly one NnSessionInfo item, the run
                // just packed.
                ListBox sessions = Ui.All(page).OfType<ListBox>().First(l => l.Items.Count == 1 && l.Items[0] is NnSessionInfo);
                Assert.Contains("已打包（中断）", sessions.Items[0].ToString());

                answers.Enqueue(d => d.DialogResult = DialogResult.Yes);      // 确定删除模型 …？
                Click(page, "删除选中模型");
                // Confirming with Yes removes the model folder from disk and its entry from the
                // list.
                Assert.False(Directory.Exists(dir));
                Assert.Empty(sessions.Items);
                Assert.Empty(messages);
            }
        }

        [Fact]
        public void ACsvImportedIntoTheSharedLibraryIsOfferedForTrainingAndAnUnreadableOneIsReported()
        {
            // Three rows lying on thrust = 2·throttle + 1.
            string csv = Path.Combine(temp, "bench.csv");
            File.WriteAllText(csv, "time,throttle,thrust\n0,0.1,1.2\n0.05,0.5,2\n0.1,0.9,2.8\n");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "神经网络训练");
                answers.Enqueue(d => Ui.ChooseFile(d, "/proc/self/mem"));   // there, but every read fails
                Click(page, "导入 CSV 到共享库");
                Assert.True(Ui.Until(() => messages.Count > 0, 3000), "nothing reported");
                // The failed read is reported in one dialog whose title is the main form's text.
                // Single also fails if more than one dialog appeared.
                Assert.StartsWith(form.Text + "：导入 CSV 失败：", messages.Single());
                // Cleared so the successful import is judged on its own.
                messages.Clear();
                answers.Enqueue(d => Ui.ChooseFile(d, csv));
                // Second dialog of the same click: checks the third entry (index 2) of the last
                // CheckedListBox, then imports.
                answers.Enqueue(d => { Ui.All(d).OfType<CheckedListBox>().Last().SetItemChecked(2, true); Click(d, "导入到共享库"); });
                Click(page, "导入 CSV 到共享库");
                Assert.True(Ui.Until(() => Ui.All(page).OfType<ListBox>().Any(l => l.Items.Cast<object>().Any(i => i.ToString().Contains("bench"))) || messages.Count > 0, 5000), "not offered");
                Assert.Empty(messages);
            }
        }

        [Fact]
        public void BuiltInSelfStabilisingRunTakesThePerturbationAndPlaysOnChartAndModel()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "虚拟仿真");
                // Cell reads column 1 of the caption's row: 4 s of simulation played at 20×.
                Cell(page, "仿真时长(s)", 1).Value = 4;
                Cell(page, "播放速率(倍)", 1).Value = 20;
                Cell(page, "Roll 滚转", 3).Value = 20;                      // Kd
                // Answers the 微扰设置 dialog with one row: time 0.5 s and value 8.
                answers.Enqueue(d =>
                {
                    Click(d, "新增一组微扰");
                    DataGridView grid = Ui.All(d).OfType<DataGridView>().Single();
                    grid.Rows[0].Cells[0].Value = "0.5"; grid.Rows[0].Cells[1].Value = "8";
                    Click(d, "确定设置");
                });
                Click(page, "微扰设置");
                // The page summarises the single perturbation by its time.
                Assert.Equal("已设置 1 组：0.5 s", Text(page, "已设置").Text);
                Click(page, "开始仿真");
                Assert.True(Ui.Until(() => Text(page, "● 仿真完成") != null, 10000));
                Assert.Empty(messages);

                DataPoint[] roll = Ui.All(page).OfType<Chart>().Single().Series["Roll"].Points.ToArray();
                Assert.Equal(401, roll.Length);                               // 0.01 s steps over 4 s
                // The first point at or after 0.5 s. The 1e-9 allows for 0.5 being reached through
                // steps of 0.01, so at is index 50.
                int at = Array.FindIndex(roll, p => p.XValue >= 0.5 - 1e-9);
                // Just before the perturbation, roll is still exactly 0 to six places.
                Assert.Equal(0, roll[at - 1].YValues[0], 6);
                Assert.Equal(8, roll[at].YValues[0], 1);                      // the perturbation lands at 0.5 s
                Assert.All(roll.Where(p => p.XValue > 3.25), p => Assert.InRange(p.YValues[0], -1, 1));   // and is controlled away
                RocketModelControl model = Ui.All(page).OfType<RocketModelControl>().Single();
                // The 3D model's Roll is the chart's final roll value to nine places.
                Assert.Equal(roll.Last().YValues[0], model.Roll, 9);
            }
        }

        [Fact]
        public void ExternalPythonRunGetsTheSettingsThroughTheBridgeAndItsResultIsPlayed()
        {
            string script = Path.Combine(temp, "echo_model.py");
            // simulate returns one row per 0.1 s: [t, initial[0], gains[2], setpoint[2] + i]. With
            // duration 2 that is int(20) + 1 = 21 rows and t from 0 to 2, so Roll shows the
            // initial roll, Pitch shows gains[2], and Yaw shows a ramp.
            File.WriteAllText(script, "def simulate(wrgs):\n    g = wrgs['gains']\n"
                + "    return [[i * 0.1, wrgs['initial'][0], g[2], wrgs['setpoint'][2] + i] for i in range(int(wrgs['duration'] * 10) + 1)]\n");
            using (MainFormV2 form = Ui.StartStation())
            {
                Panel page = OpenPage(form, "虚拟仿真");
                Cell(page, "仿真时长(s)", 1).Value = 2;
                Cell(page, "播放速率(倍)", 1).Value = 20;
                // rowsBelow 1 takes the cell one row under the 初始角度 caption in column 1, the Roll
                // initial angle.
                Cell(page, "初始角度", 1, 1).Value = 7;                      // Roll
                // Column 3 of the Roll row, the Kd gain, becomes gains[2] in the script.
                Cell(page, "Roll 滚转", 3).Value = 12.5m;                    // Kd
                answers.Enqueue(d => Ui.ChooseFile(d, script));
                Click(page, "选择 .py / .m 计算文件");
                // Choosing the .py file switches the calculation combo, identified by holding
                // 内置计算程序, to 外部 Python (.py).
                Assert.Equal("外部 Python (.py)", Ui.All(page).OfType<ComboBox>().First(c => c.Items.Contains("内置计算程序")).Text);
                Click(page, "开始仿真");
                Assert.True(Ui.Until(() => Text(page, "● 仿真完成") != null, 20000));
                Assert.Empty(messages);                                       // no fallback to the built-in program

                SeriesCollection series = Ui.All(page).OfType<Chart>().Single().Series;
                // 21 points, matching the 21 rows the script returns.
                Assert.Equal(21, series["Roll"].Points.Count);
                Assert.All(series["Roll"].Points, p => Assert.Equal(7, p.YValues[0], 9));
                Assert.All(series["Pitch"].Points, p => Assert.Equal(12.5, p.YValues[0], 9));
                // The last row has i = 20, so yaw is setpoint[2] + 20 = 20, which means the yaw
                // setpoint passed was 0.
                Assert.Equal(20, series["Yaw"].Points.Last().YValues[0], 9);
                Assert.Equal(2, series["Yaw"].Points.Last().XValue, 9);
            }
        }

        // ---- helpers ----

        void WriteSharedDataset()   // what an import into the shared library leaves: thrust = 2·throttle + 1
        {
            // The library folder the constructor created under root.
            string dir = Path.Combine(root, "飞行数据", "神经网络数据集库");
            var csv = new StringBuilder("time,throttle,thrust\n");
            for (int i = 0; i < 60; i++)
            {
                // Because 37 and 60 share no factor, i·37 mod 60 visits each residue 0–59 once.
                // Throttle thus takes every value k/60 exactly once in shuffled order: i = 1 gives
                // 37/60 and i = 2 gives 74 mod 60 = 14, so 14/60.
                double u = (i * 37 % 60) / 60.0;
                // Time runs from 0 to 59·0.05 = 2.95 s; invariant formatting keeps decimal points
                // in the CSV.
                csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2}\n", i * 0.05, u, 2 * u + 1);
            }
            File.WriteAllText(Path.Combine(dir, "bench.csv"), csv.ToString());
            // The JSON sidecar describes bench.csv: end_time 2.95 and frame_count 60 match the
            // rows written, time and throttle are inputs, thrust is the output, and there are no
            // constant columns.
            File.WriteAllText(Path.Combine(dir, "bench.json"), "{\"format\":\"nn_dataset_v1\",\"name\":\"bench\",\"end_time\":2.95,\"frame_count\":60,"
                + "\"input_columns\":[\"time\",\"throttle\"],\"output_columns\":[\"thrust\"],\"constant_columns\":[],\"columns\":[\"time\",\"throttle\",\"thrust\"]}");
        }

        TabControl StartModelAndTrain(Panel page, int epochs, Action setUp = null)
        {
            Click(page, "新开模型");
            // The tab control is the one that has a 模型训练 page; index 1 is selected before the
            // training fields are set.
            TabControl tabs = Ui.All(page).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "模型训练"));
            tabs.SelectedIndex = 1; Ui.Pump(50);
            Beside(page, "训练轮数").Value = epochs;
            // One ensemble member.
            Beside(page, "集成数").Value = 1;
            setUp?.Invoke();
            Click(page, "开始训练");
            return tabs;
        }

        static Panel OpenPage(MainFormV2 form, string name)
        {
            Ui.Find<Button>(form, name).PerformClick();
            Panel page = null;
            // The page is the visible Panel with this AccessibleName and Tag "page-root";
            // Convert.ToString turns a null Tag into "".
            Assert.True(Ui.Until(() => (page = Ui.All(form).OfType<Panel>().FirstOrDefault(p => p.AccessibleName == name && Convert.ToString(p.Tag) == "page-root" && p.Visible)) != null, 3000));
            return page;
        }

        /// <summary>
        /// Matches the first button whose text contains the fragment, not equals it; First throws
        /// if none does.
        /// </summary>
        static void Click(Control within, string text) { Ui.All(within).OfType<Button>().First(b => b.Text.Contains(text)).PerformClick(); Ui.Pump(50); }
        /// <summary>
        /// Returns null when no Label or TextBox text starts with the prefix, which is why callers
        /// compare the result with null.
        /// </summary>
        static Control Text(Control within, string start) => Ui.All(within).FirstOrDefault(c => (c is Label || c is TextBox) && c.Text.StartsWith(start));

        static NumericUpDown Beside(Control page, string caption)   // the box laid out on the caption's line
        {
            Label label = Ui.All(page).OfType<Label>().First(l => l.Text == caption);
            // Among the label's siblings, the nearest NumericUpDown to its right whose Top is
            // within 20 px of the label's; First throws if there is none.
            return label.Parent.Controls.OfType<NumericUpDown>().Where(n => Math.Abs(n.Top - label.Top) < 20 && n.Left > label.Left).OrderBy(n => n.Left).First();
        }

        static NumericUpDown Cell(Control page, string caption, int column, int rowsBelow = 0)
        {
            // Only labels placed directly in a TableLayoutPanel qualify, so the caption's row
            // index can be used.
            Label label = Ui.All(page).OfType<Label>().First(l => l.Text == caption && l.Parent is TableLayoutPanel);
            var table = (TableLayoutPanel)label.Parent;
            // Cell at the given column, rowsBelow rows under the caption. An empty cell yields
            // null, and a control of another type makes the cast throw.
            return (NumericUpDown)table.GetControlFromPosition(column, table.GetRow(label) + rowsBelow);
        }

        static TextBox Input(Control page, string caption)   // 模型推理 lists caption, box, caption, box …
        {
            // Prefix match, so "mass（常量）" and similar captions are found. The label's parent must
            // also contain a TextBox.
            Label label = Ui.All(page).OfType<Label>().First(l => l.Text.StartsWith(caption) && l.Parent.Controls.OfType<TextBox>().Any());
            // Relies on each box being added straight after its caption in the parent's Controls
            // collection.
            return (TextBox)label.Parent.Controls[label.Parent.Controls.IndexOf(label) + 1];
        }
    }
}
