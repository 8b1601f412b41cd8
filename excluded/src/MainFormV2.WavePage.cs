/*
 * Imports several TEE waveform files for side-by-side comparison. The size of the selection is
 * checked against MaximumMultiTeeFiles before reading, and the files are parsed in the background
 * behind a progress dialog. The combined total is checked again afterwards, so either every loaded
 * wave is appended or none is. The file list is then refreshed from the first new index, and the
 * view mode and time zoom are reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        async void LoadMultiTeeFiles(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "水箭波形文件 (*.tee)|*.tee|所有文件 (*.*)|*.*", Title = "读取多个 TEE 波形", Multiselect = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // This check counts only the new selection; the check after loading also counts
                // waves already open.
                if (dialog.FileNames.Length > MaximumMultiTeeFiles)
                {
                    MessageBox.Show(string.Format("一次最多可生成 {0} 个波形图表。请先叠加一批文件并逐个查看，然后再清空后导入剩余文件。", MaximumMultiTeeFiles), "超过最大图表数量", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                long totalBytes = dialog.FileNames.Sum(path => new FileInfo(path).Length);
                string visibleFileName = dialog.FileNames.Length == 1 ? Path.GetFileName(dialog.FileNames[0]) : string.Format("{0} 个文件", dialog.FileNames.Length);
                List<TeeComparisonWave> loaded;
                try {
                    waveMultiImportButton.Enabled = false;
                    ShowWaveMultiImportStatus("正在读取文件…", visibleFileName, "0%", 0);
                    loaded = await BackgroundWorkIOS.RunWithTextProgressDialogAsync("正在读取 TEE 波形",
                        delegate(IProgress<BackgroundWorkProgress> progress) {
                            return LoadTeeComparisonWavesInBackground(dialog.FileNames, progress);
                        });
                    // On failure the status bar shows the message at 0% and the handler returns;
                    // finally re-enables the button in both cases.
                    ShowWaveMultiImportStatus("正在添加波形…", visibleFileName, "100%", 1);
                } catch (Exception ex) {
                    ShowWaveMultiImportStatus("TEE 波形读取失败：" + ex.Message, visibleFileName, "0%", 0);
                    MessageBox.Show(this, "TEE 波形读取失败：" + ex.Message, "水上火箭地面站", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                } finally {
                    waveMultiImportButton.Enabled = true;
                }
                HideWaveMultiImportStatus();
                // For example, with 5 waves open, a limit of 6 and 2 files loaded, the total of 7
                // exceeds the limit and neither file is added.
                if (teeComparisonWaves.Count + loaded.Count > MaximumMultiTeeFiles)
                {
                    MessageBox.Show(string.Format("最多只能同时打开或导入 {0} 个波形图表；本次操作未导入任何文件。", MaximumMultiTeeFiles), "超过最大图表数量", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The old count is the index of the first appended wave and is passed so the list
                // refresh can start from it.
                int firstImportedIndex = teeComparisonWaves.Count;
                teeComparisonWaves.AddRange(loaded);
                RefreshMultiTeeFileList(firstImportedIndex);
                UpdateWaveMode();
                ResetMultiTeeTimeZoom();
            }
        }

    }
}
