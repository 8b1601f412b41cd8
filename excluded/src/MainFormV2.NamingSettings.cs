/*
 * Loads a recorded CSV into the wave chart, either through the history replay dialog or through
 * the Tee CSV dialog. Both handlers take a snapshot of the recorder before a background load and
 * hand it back with RestoreLeased afterwards. They thin the samples to DataHistoryWindowLimit,
 * then, under sync, clear live data and positions, load the chart, stop any CSV playback and reset
 * the connect button and the view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Media;
using System.Threading.Tasks;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private async void OpenHistoricalReplay(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { InitialDirectory = Directory.Exists(dataDir) ? dataDir : AppDomain.CurrentDomain.BaseDirectory, Filter = "Tee 数据过程文件|*.csv|所有文件|*.*", Title = "加载历史数据回放" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    SetStatus("正在后台载入回放数据：" + Path.GetFileName(dialog.FileName), true);
                    // The snapshot is taken before the await and given back after it; if loading
                    // throws, RestoreLeased is skipped and only the error is shown.
                    var leased = recorder.CopySnapshot().ToList();
                    List<Sample> history = null;
                    await Task.Run(() => history = RecordingStudio.LoadHistory(dialog.FileName));
                    recorder.RestoreLeased(leased);
                    history = DecimateWaveSamples(history, DataHistoryWindowLimit);
                    // csvPath points at the loaded file only when the chart accepted it and no
                    // recording file is open, so an active recording keeps its own path.
                    lock (sync) { data.Clear(); position.Clear(); bool loaded = chart.LoadHistory(history, out string error); if (loaded && recorder.RecordingFile == null) csvPath = dialog.FileName; currentPositionIndex = 0; if (csvPlaybackActive) { csvPlaybackActive = false; csvButton.Text = "回放CSV"; } lastDataTime = DateTime.Now; connectButton.Text = "连接(&C)"; set(false, false); RenderWave(true); ShowChartsAction?.Invoke(); }
                }
                catch (Exception ex) { SetStatus("历史回放失败：" + SerialErrorMessage(ex), false); MessageBox.Show(SerialErrorMessage(ex), "历史回放失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private async void LoadTee(object sender, EventArgs e)
        {
            using (var d = new OpenFileDialog { Filter = "Tee 16字段 CSV|*.csv|所有文件|*.*" })
            {
                if (d.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var leased = recorder.CopySnapshot().ToList();
                    List<Sample> sampled = null;
                    // Here loading and decimation both run on the pool, while the replay handler
                    // decimates on the UI thread after its load.
                    await Task.Run(() => sampled = DecimateWaveSamples(Tee.Tee.Load(d.FileName), DataHistoryWindowLimit));
                    recorder.RestoreLeased(leased);
                    lock (sync) { data.Clear(); position.Clear(); chart.LoadHistory(sampled, out _); if (recorder.RecordingFile == null) csvPath = d.FileName; currentPositionIndex = 0; if (csvPlaybackActive) { csvPlaybackActive = false; csvButton.Text = "回放CSV"; } lastDataTime = DateTime.Now; connectButton.Text = "连接(&C)"; set(false, false); RenderWave(true); }
                }
                catch (Exception ex)
                {
                    // Diagnostics come from the inner exception when there is one, else from the
                    // exception itself, and are appended only when non-empty.
                    var diagnostics = (ex.InnerException ?? ex).Data["diagnostics"] as string;
                    MessageBox.Show(ex.Message + (string.IsNullOrEmpty(diagnostics) ? "" : "\r\n\r\n详细信息：\r\n" + diagnostics), "CSV读取失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

    }
}
