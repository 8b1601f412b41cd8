/*
 * End-to-end UI tests that run the station against the Python board script, which exposes a serial
 * device at `Link`, and operate the 串口通讯 page and other pages as a user would. Each test starts
 * the station, connects, checks grid cells, labels and buttons, and disconnects. The class saves
 * `naming.conf` when it is constructed, and `Dispose` restores or deletes it and stops the board
 * process. A modal dialog blocks the click that opens it, so `Answer` must be armed before that
 * click. Its timer fills `dialogFailure`, which the test checks after the click returns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    // The board on the serial port: each test starts the board stand-in (stubs/board/board.py) on
    // /dev/ttyUSB6 and drives the station through the 串口通讯 page as a user would.
    // Needs root (the stand-in links into /dev) and the pty shim preloaded into the runner.
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// The device path the board script is told to create. `StartBoard` waits for it to exist
        /// and the tests pick it in the port list.
        /// </summary>
        const string Link = "/dev/ttyUSB6";
        static readonly string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterRocketGroundStation", "naming.conf");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test captures the settings file as
        /// they were before it ran. Null means there was no file.
        /// </summary>
        readonly byte[] savedConf = File.Exists(Conf) ? File.ReadAllBytes(Conf) : null;
        /// <summary>
        /// The running board script, or null when none was started or it has been stopped.
        /// </summary>
        Process board;
        /// <summary>
        /// The first failure reported by a dialog answer or the watchdog. It is written from timer
        /// callbacks on the UI thread and checked by the tests after their clicks.
        /// </summary>
        string dialogFailure;

        /// <summary>
        /// Runs after each test, even a failed one.
        /// </summary>
        public void Dispose()
        {
            StopBoard();
            // Restores the saved settings bytes, or removes a file the test created, so one test's
            // settings do not reach the next.
            if (savedConf != null) File.WriteAllBytes(Conf, savedConf); else if (File.Exists(Conf)) File.Delete(Conf);
        }

        [Fact]
        public void ConnectingOnTheSerialPageBringsLiveAnglesAndItCanDisconnectAndReconnect()
        {
            // The inner `Closing` is disposed first, so the form is closed, which closes the port,
            // before it is disposed.
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                // The physical-values grid is found by its first column header.
                DataGridView status = Ui.All(form).OfType<DataGridView>().First(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "真实飞控物理量");
                // Row 2, column 3 holds the z acceleration and stays "NULL" until telemetry
                // arrives.
                Assert.True(Ui.Until(() => Cell(status, 2, 3) != "NULL", 3000));
                // the board stands on the pad: 1 g on z and the 0.8 °/s gyro bias it has until ZEROCAL
                Assert.Equal("0.00 °", Cell(status, 0, 1));
                Assert.Equal("0.80 °/s", Cell(status, 1, 1));
                Assert.Equal("9.810 m/s²", Cell(status, 2, 3));
                Label top = Ui.All(form).OfType<TelemetryStatusLabel>().Single();
                Assert.True(Ui.Until(() => top.Text.Contains("遥测正常"), 2000), top.Text);

                // When connected, the connect button reads "断开 <port>". Clicking it disconnects
                // and the text becomes "重新连接", and clicking again reconnects.
                Button connect = ConnectButton(form);
                connect.PerformClick();
                Assert.True(Ui.Until(() => connect.Text == "重新连接", 3000), connect.Text);
                Assert.True(Ui.Until(() => top.Text.Contains("串口未连接"), 2000), top.Text);
                connect.PerformClick();
                // After the reconnect, the button text and the telemetry status must both return
                // to connected.
                Assert.True(Ui.Until(() => connect.Text == "断开 " + Link && top.Text.Contains("遥测正常"), 3000), connect.Text + " / " + top.Text);
                Disconnect(form);
            }
        }

        [Fact]
        public void RelativePositionFramesDrawTheLiveFlightPath()
        {
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                Ui.Find<Button>(form, "飞行路径").PerformClick();
                FlightPathControl path = null;
                // The live-path control is found by its caption prefix and must be visible, which
                // confirms that the 飞行路径 page is showing.
                Assert.True(Ui.Until(() => (path = Ui.All(form).OfType<FlightPathControl>().FirstOrDefault(p => p.CaptionText.StartsWith("差分 GPS 实时路径") && p.Visible)) != null, 3000));
                // 0x33 comes at 10 Hz between other frames; every one of them is a point of the track
                Assert.True(Ui.Until(() => path.Track.Count >= 5, 3000), "points: " + path.Track.Count);
                // the simulated rocket drifts 0.6 m/s east and 0.25 m/s north: every point lies on that line (cm steps)
                Assert.All(path.Track, p => Assert.InRange(p.Y - p.X * 0.25f / 0.6f, -0.011f, 0.011f));
                Assert.Equal("有效", Cell(Details(form), 1, 2));   // 差分 GPS on 飞控状态, from the same frames
                Disconnect(form);
            }
        }

        [Fact]
        public void GpsFramesFillTheLatitudeAndLongitudeRowsOfTheStatusTable()
        {
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                // The option string is appended directly to the script arguments, hence the
                // leading space.
                Connect(form, " --gps");
                DataGridView details = Details(form);
                // Rows 5 and 6 of the details grid hold latitude and longitude. Both must leave
                // "NULL" before their values are read.
                Assert.True(Ui.Until(() => Cell(details, 5, 2) != "NULL" && Cell(details, 6, 2) != "NULL", 3000), Cell(details, 5, 2));
                // the pad is at 22.5° N, 113.9° E and the rocket drifts a few metres from it
                Assert.InRange(double.Parse(Cell(details, 5, 2).Replace(" °", ""), CultureInfo.InvariantCulture), 22.4999, 22.5011);
                Assert.InRange(double.Parse(Cell(details, 6, 2).Replace(" °", ""), CultureInfo.InvariantCulture), 113.8999, 113.9011);
                Assert.Equal("有效", Cell(details, 1, 2));
                Disconnect(form);
            }
        }

        [Fact]
        public void ASavedToolWithAutoOpenOnIsStartedWithTheStation()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Conf));
            // The settings are written before the station starts so it reads them at launch. The
            // tool path is stored as Base64 of its UTF-8 bytes, and the opt-in makes the station
            // start it on its own.
            File.WriteAllLines(Conf, new[] { "StartupAnimation=False", "CommSoftware=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/bin/true")), "CommAutoStartOptIn=True" });
            using (MainFormV2 form = OpenSerialPage(Ui.StartStation()))
            using (Closing(form))   // closed, not only disposed: the tool's exit notice may come after the test
                Assert.Contains(Ui.All(form).OfType<TextBoxBase>(), t => t.Text.Contains("自动启动外部通讯软件。"));
        }

        [Fact]
        public void AToolThatFailsToStartLeavesBoardCommandsToTheSerialPort()
        {
            // An empty temporary file: the path exists, but starting it as a program fails.
            string notAProgram = Path.GetTempFileName();
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                // Armed before the import click, because the file dialog blocks that click until
                // it is answered.
                Answer(dialog => Ui.ChooseFile(dialog, notAProgram));
                Click(form, "导入通讯软件");
                // Null means the file dialog appeared and the answer ran without throwing.
                Assert.Null(dialogFailure);
                Click(form, "立即打开");
                Assert.True(Shown(form, "外部通讯软件：启动失败"));
                ParameterRangeSelectionGrid grid = Ui.All(form).OfType<ParameterRangeSelectionGrid>().Single();
                DataGridViewRow roll = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Parameter"].Value == "Kp_att_roll");
                // A value the board does not hold. Reading back 10.000 shows the read went out
                // over the serial port even though the tool failed.
                roll.Cells["Value"].Value = "77.000";
                Click(form, "读取参数");
                Assert.True(Ui.Until(() => (string)roll.Cells["Value"].Value == "10.000", 3000), "GET: " + roll.Cells["Value"].Value);
                Disconnect(form);
            }
            File.Delete(notAProgram);
        }

        [Fact]
        public void ReadingParametersFillsTheGridAndASetValueComesBackFromTheBoard()
        {
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                ParameterRangeSelectionGrid grid = Ui.All(form).OfType<ParameterRangeSelectionGrid>().Single();
                DataGridViewRow roll = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Parameter"].Value == "Kp_att_roll");
                // Starts from a value unlike the board's, so a read is seen to replace it.
                roll.Cells["Value"].Value = "77.000";
                Click(form, "读取参数");
                Assert.True(Ui.Until(() => (string)roll.Cells["Value"].Value == "10.000", 3000), "GET: " + roll.Cells["Value"].Value);

                // The row is selected through its current cell, which is what 设置选中参数 sends.
                roll.Cells["Value"].Value = "25";
                grid.ClearSelection();
                grid.CurrentCell = roll.Cells["Parameter"];
                Click(form, "设置选中参数");
                Assert.True(Ui.Until(() => Ui.All(form).OfType<Label>().Any(l => l.Text == "已接收参数：Kp_att_roll"), 3000));
                Ui.Pump(300);   // the echo stays shown; telemetry does not write over command messages
                Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Text == "已接收参数：Kp_att_roll");

                roll.Cells["Value"].Value = "33.000";
                Click(form, "读取参数");
                // Reading 25.000 back shows the board stored the value set above.
                Assert.True(Ui.Until(() => (string)roll.Cells["Value"].Value == "25.000", 3000), "after SET: " + roll.Cells["Value"].Value);
                // Only the grid cell is reset. The board process ends when the test is disposed.
                roll.Cells["Value"].Value = "10.000";
                Disconnect(form);
            }
        }

        [Fact]
        public void ZeroBiasCalibrationShowsTheBoardStepsAndKeepsTheResult()
        {
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);   // within the 3 s the simulated rocket stands on the pad
                DataGridView status = Ui.All(form).OfType<DataGridView>().First(g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "真实飞控物理量");
                Click(form, "开始零偏校准");
                // The board's calibration step is shown to the user word for word.
                Assert.True(Ui.Until(() => Shown(form, "物理指令：1/1 keep the rocket level and still"), 3000));
                Assert.True(Ui.Until(() => Shown(form, "零偏校准完成"), 3000));
                Ui.Pump(300);
                Assert.True(Shown(form, "零偏校准完成"));
                Assert.True(Ui.Until(() => Cell(status, 1, 1) == "0.00 °/s", 1000), Cell(status, 1, 1));   // bias gone
                Disconnect(form);
            }
        }

        [Fact]
        public void AddParameterDialogPutsANewIntegerRowIntoTheGrid()
        {
            // Editing the parameter table needs no connection, only the serial page.
            using (MainFormV2 form = OpenSerialPage(Ui.StartStation()))
            {
                Answer(dialog =>
                {
                    // The entry card is the one panel whose `Tag` holds the three text boxes and
                    // the type box. `Single` also checks that the dialog starts with exactly one
                    // card.
                    var card = Ui.All(dialog).OfType<Panel>().Select(p => p.Tag).OfType<Tuple<TextBox, TextBox, TextBox, ComboBox>>().Single();
                    card.Item1.Text = "SERVO_TRIM_US";
                    card.Item2.Text = "12";
                    card.Item3.Text = "舵机微调";
                    Ui.All(dialog).OfType<Button>().First(b => b.Text == "整型").PerformClick();
                    Ui.All(dialog).OfType<Button>().First(b => b.Text == "确认新增").PerformClick();
                });
                // The add button is found by its `Name`, not its text.
                Ui.All(form).OfType<Button>().First(b => b.Name == "AddBoardParameterButton").PerformClick();
                Assert.Null(dialogFailure);
                ParameterRangeSelectionGrid grid = Ui.All(form).OfType<ParameterRangeSelectionGrid>().Single();
                DataGridViewRow added = grid.Rows.Cast<DataGridViewRow>().Last();
                Assert.Equal("SERVO_TRIM_US", added.Cells["Parameter"].Value);
                Assert.Equal("12", added.Cells["Value"].Value);
                Assert.Equal("整型", added.Cells["ValueType"].Value);
                Assert.Equal("舵机微调", added.Cells["Description"].Value);
                Assert.True(Shown(form, "已新增 1 个调试参数"));
                // Removes the added row from the grid.
                grid.Rows.Remove(added);
            }
        }

        [Fact]
        public void ParameterOrderDialogMovesRowsToTopAndBottomAndApplyKeepsTheOrder()
        {
            using (MainFormV2 form = OpenSerialPage(Ui.StartStation()))
            {
                ParameterRangeSelectionGrid grid = Ui.All(form).OfType<ParameterRangeSelectionGrid>().Single();
                // The starting order. Every later check compares against it.
                string[] before = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Parameter"].Value).ToArray();
                // Moving the last row to the top: [a..g] becomes [g, a..f].
                Order(form, before.Length - 1, "OrderTop");
                Assert.Equal(new[] { before.Last() }.Concat(before.Take(before.Length - 1)),
                    grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Parameter"].Value));
                Assert.True(Shown(form, "参数顺序已保存"));
                // Moving that row back to the bottom must restore the starting order exactly.
                Order(form, 0, "OrderBottom");
                Assert.Equal(before, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Parameter"].Value));
                // two rows picked top-down go down by one together; then the top two, dragged onto row 5, land just above it
                Answer(dialog =>
                {
                    DataGridView rows = Ui.All(dialog).OfType<DataGridView>().Single(g => g.Name == "ParameterOrderGrid");
                    rows.ClearSelection(); rows.Rows[1].Selected = true; rows.Rows[2].Selected = true;
                    Ui.All(dialog).OfType<Button>().Single(b => b.Name == "OrderDown").PerformClick();
                    rows.ClearSelection(); rows.Rows[1].Selected = true; rows.Rows[0].Selected = true;
                    // The drop point is 2 px inside the top of row 5's visible rectangle, in
                    // screen coordinates, as `DragEventArgs` expects.
                    Point drop = rows.PointToScreen(new Point(10, rows.GetRowDisplayRectangle(5, false).Top + 2));
                    var moving = new DataObject(rows.SelectedRows.Cast<DataGridViewRow>().ToList());   // as a left drag hands them on
                    // `OnDragDrop` is protected, so reflection delivers the drop without a real
                    // mouse drag.
                    typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(rows, new object[] { new DragEventArgs(moving, 0, drop.X, drop.Y, DragDropEffects.Move, DragDropEffects.Move) });
                    Ui.All(dialog).OfType<Button>().Single(b => b.Name == "ApplyParameterOrder").PerformClick();
                });
                Click(form, "参数排序");
                Assert.Null(dialogFailure);
                // Trace: [0..6] with rows 1,2 moved down gives [0,3,1,2,4,5,6]. Items 0 and 3
                // dropped on item 5 land just above it, giving [1,2,4,0,3,5,6].
                Assert.Equal(new[] { 1, 2, 4, 0, 3, 5, 6 }.Select(i => before[i]), grid.Rows.Cast<DataGridViewRow>().Take(7).Select(r => (string)r.Cells["Parameter"].Value));
            }
        }

        [Fact]
        public void AModelChosenAgainKeepsEveryFieldItHadTickedForCollection()
        {
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                Ui.Find<Button>(form, "神经网络训练").PerformClick();
                Click(form, "＋ 新开模型");
                // The model list is the one list box whose selected item is a model session.
                ListBox models = Ui.All(form).OfType<ListBox>().First(l => l.SelectedItem is NnSessionInfo);
                var first = (NnSessionInfo)models.SelectedItem;
                // The collection page is the parent of the 数据集名称 label. Its first checked list
                // holds outputs and its last holds inputs.
                Control page = Ui.All(form).OfType<Label>().First(l => l.Text == "数据集名称").Parent;
                CheckedListBox outputs = page.Controls.OfType<CheckedListBox>().First(), inputs = page.Controls.OfType<CheckedListBox>().Last();
                // `Tick` returns false until a field appears, so this waits for telemetry to fill
                // both lists.
                Assert.True(Ui.Until(() => Tick(inputs, "rate_pitch") && Tick(inputs, "accel_z") && Tick(outputs, "pitch"), 3000), "fields not seen");
                page.Controls.OfType<TextBox>().Single().Text = "flight1";
                for (int run = 0; run < 2; run++)
                {
                    Click(form, "开始收集"); Ui.Pump(500); Click(form, "停止并保存");
                    Click(form, "＋ 新开模型");
                    models.SelectedItem = first;   // each 开始收集 refreshes the lists; the model keeps its choice
                    // The checked names are compared inputs first, then outputs, each in list
                    // order.
                    Assert.Equal(new[] { "rate_pitch", "accel_z", "pitch" }, Ticked(inputs).Concat(Ticked(outputs)));
                }
                page.Controls.OfType<TextBox>().Single().Text = "pad/boost";   // not a file name: kept as one data set
                Click(form, "开始收集"); Ui.Pump(500); Click(form, "停止并保存");
                string[] sets = Directory.GetFiles(Path.Combine(first.Dir, "数据集"), "*.csv");
                // The two flight1 runs give two files, and pad/boost gives a third.
                Assert.Equal(3, sets.Length);
                Assert.Contains(Path.Combine(first.Dir, "数据集", "pad_boost.csv"), sets);
                // Each file header is time, the ticked fields in tick-list order, and
                // updated_mask.
                Assert.All(sets, csv => Assert.Equal("time,rate_pitch,accel_z,pitch,updated_mask", File.ReadLines(csv).First()));
                Disconnect(form);
                Directory.Delete(Path.GetDirectoryName(first.Dir), true);   // the models made here, in the default storage beside the tests
            }
        }

        [Fact]
        public void LiveCsvRecordWritesTheBoardsSamplesAndReportsAFileItCannotWrite()
        {
            // A unique temporary name so runs do not share a file.
            string csv = Path.Combine(Path.GetTempPath(), "wrgs-live-" + Guid.NewGuid().ToString("N") + ".csv");
            using (MainFormV2 form = Ui.StartStation())
            using (Closing(form))
            {
                Connect(form);
                Ui.Find<Button>(form, "数据波形").PerformClick();
                string report = null;
                // Answers the file dialog with a path under /proc, where no file can be created,
                // then arms a second answer for the error message that follows. It records the
                // message text and confirms with OK.
                Answer(d => { Ui.ChooseFile(d, "/proc/live.csv"); Answer(m => { report = Ui.All(m).OfType<TextBox>().First().Text; m.DialogResult = DialogResult.OK; }); });
                Click(form, "开始实时 CSV 记录");
                Assert.True(Ui.Until(() => report != null, 3000) && dialogFailure == null, dialogFailure);
                Assert.StartsWith("无法写入 CSV 文件：", report);
                // The button still offers to start, so the failed attempt left recording off.
                Assert.Contains(Ui.All(form).OfType<Button>(), b => b.Text == "开始实时 CSV 记录");

                Answer(d => Ui.ChooseFile(d, csv));
                Click(form, "开始实时 CSV 记录");
                // About a second of recording, which must give more than five lines.
                Ui.Pump(1000);
                Click(form, "停止实时 CSV 记录");
                string[] lines = File.ReadAllLines(csv);
                Assert.StartsWith("time,roll,pitch,yaw", lines[0]);
                Assert.True(lines.Length > 5, lines.Length + " lines");
                Disconnect(form);
            }
            File.Delete(csv);
        }

        /// <summary>
        /// Ticks the first item with that field name. It returns whether the item was found, so
        /// callers can wait for it.
        /// </summary>
        static bool Tick(CheckedListBox list, string name)
        {
            int i = list.Items.Cast<NnTrainColumnItem>().ToList().FindIndex(c => c.Name == name);
            if (i >= 0) list.SetItemChecked(i, true);
            return i >= 0;
        }

        /// <summary>
        /// The checked field names in list order.
        /// </summary>
        static string[] Ticked(CheckedListBox list) { return list.CheckedItems.Cast<NnTrainColumnItem>().Select(c => c.Name).ToArray(); }

        [Fact]
        public void PortAndBoardParametersStayWhenASessionEndsBeforeTheSerialPageIsBuilt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Conf));
            // Saved port, baud rate and one board parameter, read when the station starts.
            File.WriteAllLines(Conf, new[] { "StartupAnimation=False", "SerialPort=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Link)),
                "SerialBaud=115200", "BoardParameters=Kp_att_roll=42.000" });
            // This window is shown and closed before its serial page is built, which the next
            // assertion checks.
            using (MainFormV2 quick = new MainFormV2("飞控状态", true, null))
            {
                quick.Show();
                Assert.DoesNotContain(Ui.All(quick), c => c.Text == "刷新端口");
                quick.Close();
            }
            // Closing must keep the saved board parameters even though the serial page never
            // loaded them.
            Assert.Contains("BoardParameters=Kp_att_roll=42.000", File.ReadAllText(Conf));
            StartBoard();   // a saved port is kept only while it is listed
            using (MainFormV2 form = OpenSerialPage(Ui.StartStation()))
            {
                // The saved port is selected once the board's device is listed.
                Assert.True(Ui.Until(() => Ui.All(form).OfType<ComboBox>().Any(c => c.Text == Link), 2000));
                Assert.Contains(Ui.All(form).OfType<ComboBox>(), c => c.Text == "115200");
                ParameterRangeSelectionGrid grid = Ui.All(form).OfType<ParameterRangeSelectionGrid>().Single();
                Assert.Equal("42.000", grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Parameter"].Value == "Kp_att_roll").Cells["Value"].Value);
            }
        }

        // ---- helpers ----

        // Closing the window closes the port too, so no reader keeps running after a failed test.
        sealed class CloseOnDispose : IDisposable
        {
            readonly Form form;
            public CloseOnDispose(Form form) { this.form = form; }
            /// <summary>
            /// Closes the form only if the test has not already disposed it.
            /// </summary>
            public void Dispose() { if (!form.IsDisposed) form.Close(); }
        }

        /// <summary>
        /// Used as an inner `using` so the form is closed before its own `using` disposes it.
        /// </summary>
        static IDisposable Closing(Form form) { return new CloseOnDispose(form); }

        /// <summary>
        /// Switches to the serial page and waits until its refresh button is visible. The form is
        /// returned so calls can be chained.
        /// </summary>
        static MainFormV2 OpenSerialPage(MainFormV2 form)
        {
            Ui.Find<Button>(form, "串口通讯").PerformClick();
            Assert.True(Ui.Until(() => Ui.All(form).OfType<Button>().Any(b => b.Text == "刷新端口" && b.Visible), 3000));
            return form;
        }

        static Button ConnectButton(MainFormV2 form)
        {
            // The connect button is found by any of its three texts: not yet connected,
            // disconnected, or connected.
            return Ui.All(form).OfType<Button>().First(b => b.Text == "连接" || b.Text == "重新连接" || b.Text.StartsWith("断开 ", StringComparison.Ordinal));
        }

        // As a user: open 串口通讯, start the board, 刷新端口, pick the port at 115200, 连接.
        void Connect(MainFormV2 form, string options = "")
        {
            OpenSerialPage(form);
            StartBoard(options);
            Click(form, "刷新端口");
            ComboBox port = null;
            // The port list is refreshed after the board starts, so the device can take a moment
            // to appear.
            Assert.True(Ui.Until(() => (port = Ui.All(form).OfType<ComboBox>().FirstOrDefault(c => c.Items.Contains(Link))) != null, 3000), "port not listed");
            port.Text = Link;
            Ui.All(form).OfType<ComboBox>().First(c => c.Items.Contains("115200")).Text = "115200";
            Button connect = ConnectButton(form);
            connect.PerformClick();
            // On failure, the assertion message carries the status labels.
            Assert.True(Ui.Until(() => connect.Text == "断开 " + Link, 3000),
                string.Join(" ", Ui.All(form).OfType<Label>().Where(l => l.Text.StartsWith("状态：", StringComparison.Ordinal)).Select(l => l.Text)));
            // commands go out once the first telemetry confirms the board
            Assert.True(Ui.Until(() => Shown(form, "地面站串口：电路板连接成功，可收发参数或开始校准"), 3000));
        }

        /// <summary>
        /// Clicks the connect button while connected and waits until it offers to reconnect.
        /// </summary>
        static void Disconnect(MainFormV2 form)
        {
            OpenSerialPage(form);
            Button connect = ConnectButton(form);
            connect.PerformClick();
            Assert.True(Ui.Until(() => connect.Text == "重新连接", 3000), connect.Text);
        }

        // The pointer is on the button when a user clicks it (设置选中参数 checks that).
        static void Click(MainFormV2 form, string text)
        {
            Button button = Ui.All(form).OfType<Button>().First(b => b.Text == text);
            // The pointer is moved to the button's centre in screen coordinates before the click.
            Cursor.Position = button.PointToScreen(new Point(button.Width / 2, button.Height / 2));
            button.PerformClick();
        }

        /// <summary>
        /// Matches the whole label text, and only labels that are visible.
        /// </summary>
        static bool Shown(MainFormV2 form, string text)
        {
            return Ui.All(form).OfType<Label>().Any(l => l.Visible && l.Text == text);
        }

        static DataGridView Details(MainFormV2 form)
        {
            // The status-details grid is the one with three columns whose third header is 当前值.
            return Ui.All(form).OfType<DataGridView>().First(g => g.Columns.Count == 3 && g.Columns[2].HeaderText == "当前值");
        }

        static string Cell(DataGridView grid, int row, int column)
        {
            // Invariant text of the cell value. A null value gives an empty string.
            return Convert.ToString(grid.Rows[row].Cells[column].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Arms an answer that selects one row of the order dialog, presses the named move button
        /// and applies. It then opens the dialog and checks that the answer ran.
        /// </summary>
        void Order(MainFormV2 form, int row, string move)
        {
            Answer(dialog =>
            {
                DataGridView grid = Ui.All(dialog).OfType<DataGridView>().Single(g => g.Name == "ParameterOrderGrid");
                grid.ClearSelection();
                grid.Rows[row].Selected = true;
                Ui.All(dialog).OfType<Button>().Single(b => b.Name == move).PerformClick();
                Ui.All(dialog).OfType<Button>().Single(b => b.Name == "ApplyParameterOrder").PerformClick();
            });
            Click(form, "参数排序");
            Assert.Null(dialogFailure);
        }

        // Answers the next modal dialog of the station from a timer; closes it if the answer fails.
        void Answer(Action<Form> act)
        {
            // A Windows Forms timer ticks on the UI thread, so it still fires while the modal
            // dialog's message loop runs inside the blocking click.
            var timer = new Timer { Interval = 50 };
            var clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                // Takes the most recent visible modal form other than the main window.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !(f is MainFormV2));
                // Gives up after 5 s and records that no dialog appeared.
                if (dialog == null) { if (clock.ElapsedMilliseconds > 5000) { timer.Stop(); dialogFailure = "no dialog"; } return; }
                // Stopped before acting, so dialogs opened by `act` do not trigger this timer
                // again.
                timer.Stop(); timer.Dispose();
                try { act(dialog); }
                catch (Exception e) { dialogFailure = e.ToString(); }
                CloseLeftOver(dialog);
            };
            timer.Start();
        }

        // A dialog the answer did not close (or a message it raised) is cancelled, so no test hangs.
        void CloseLeftOver(Form dialog)
        {
            // Every 2 s, while the answered dialog is still visible, cancels whatever modal form
            // is on top, which may be a message it opened. It keeps doing so until the answered
            // dialog closes.
            var watchdog = new Timer { Interval = 2000 };
            watchdog.Tick += delegate
            {
                Form open = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !(f is MainFormV2));
                // Stops once the answered dialog is gone, so it cannot cancel a later test's
                // dialogs.
                if (open == null || dialog.IsDisposed || !dialog.Visible) { watchdog.Stop(); watchdog.Dispose(); return; }   // not into the next test's dialogs
                // The first reported failure is kept.
                dialogFailure = dialogFailure ?? "dialog stayed open: " + open.Text;
                open.DialogResult = DialogResult.Cancel;
            };
            watchdog.Start();
        }

        void StartBoard(string options = "")
        {
            // Walks up from the test output folder until it finds stubs/board/board.py.
            // `TrimEnd('/')` makes `GetDirectoryName` step up a level, and the walk ends with null
            // at the root.
            string script = AppDomain.CurrentDomain.BaseDirectory;
            while (script != null && !File.Exists(Path.Combine(script, "stubs", "board", "board.py"))) script = Path.GetDirectoryName(script.TrimEnd('/'));
            Assert.NotNull(script);
            // Runs the script with python3, the device path to create, and any extra options.
            board = Process.Start(new ProcessStartInfo("python3", Path.Combine(script, "stubs", "board", "board.py") + " --link " + Link + options) { UseShellExecute = false });
            // Waits until the device exists or the script exits, and fails if it exited.
            Assert.True(Ui.Until(() => File.Exists(Link) || board.HasExited, 5000) && !board.HasExited, "board stand-in did not start");
        }

        void StopBoard()
        {
            if (board == null) return;
            if (!board.HasExited)
            {
                // SIGTERM is sent first so the script can end on its own, and it is force-killed
                // after 3 s.
                using (Process kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + board.Id) { UseShellExecute = false })) kill.WaitForExit();
                if (!board.WaitForExit(3000)) board.Kill();
            }
            board.Dispose();
            // Cleared so a second call, or `Dispose` after an explicit stop, does nothing.
            board = null;
        }
    }
}
