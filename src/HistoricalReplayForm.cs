using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
// Independent replay window for a recorded .tee/.csv file: attitude curves, a time cursor, a slider and real-time play/pause.
// It keeps its own copy of the samples and never touches the main form.
internal sealed class HistoricalReplayForm : StationForm {
    /// <summary>
    /// Ascending by T, with no nulls, NaN or infinities; the binary search in Advance relies on
    /// this order.
    /// </summary>
    private readonly List<Sample> samples;
    private readonly Chart chart = new Chart();
    private readonly StripLine cursor;
    private readonly TrackBar slider = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, Minimum = 0 };
    private readonly Button play = new Button { Text = "播放", Dock = DockStyle.Left, Width = 120, FlatStyle = FlatStyle.Flat };
    private readonly Label readout = new Label { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0) };
    /// <summary>
    /// 40 ms gives about 25 cursor updates per second.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 40 };
    private readonly Stopwatch clock = new Stopwatch();
    private double playFrom;
    private bool advancing;

    public HistoricalReplayForm(List<Sample> recorded, string fileName) {
        // OrderBy is stable, so samples with equal T keep their file order.
        samples = (recorded ?? new List<Sample>()).Where(s => s != null && !double.IsNaN(s.T) && !double.IsInfinity(s.T)).OrderBy(s => s.T).ToList();
        bool light = StationMessageBox.Light;
        Color back = light ? ThemePalette.PageBgLight : ThemePalette.PageBgDark, fore = light ? ThemePalette.TextOnLight : Color.White;
        Color muted = light ? ThemePalette.MutedLight : ThemePalette.MutedDark, grid = light ? ThemePalette.GridLineFaintLight : ThemePalette.GridLineFaintDark;
        Color accent = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
        Text = "历史回放 - " + Path.GetFileName(fileName);
        ClientSize = new Size(1180, 700);
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10.5f);
        BackColor = back; ForeColor = fore;

        var area = new ChartArea("replay") { BackColor = back };
        foreach (Axis axis in new[] { area.AxisX, area.AxisY }) {
            axis.LineColor = muted; axis.TitleForeColor = muted; axis.MajorGrid.LineColor = grid;
            axis.LabelStyle.ForeColor = muted; axis.LabelStyle.Font = new Font("Microsoft YaHei UI", 9f);
        }
        area.AxisX.Title = "时间 (s)"; area.AxisY.Title = "姿态角 (°)"; area.AxisX.LabelStyle.Format = "0.##"; area.AxisX.IsMarginVisible = false;
        chart.BackColor = back; chart.Dock = DockStyle.Fill;
        chart.ChartAreas.Add(area);
        chart.Legends.Add(new Legend("replay") { BackColor = back, ForeColor = fore, Docking = Docking.Top, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold) });
        Color[] colors = light ? ThemePalette.SeriesLight : ThemePalette.SeriesDark;
        string[] names = { "横滚 Roll", "俯仰 Pitch", "偏航 Yaw" };
        // Only the chart is thinned; for example, 12000 samples give stride 2 and 6000 points,
        // while the slider and readout still use every sample.
        int stride = Math.Max(1, samples.Count / 5000);
        for (int axis = 0; axis < 3; axis++) {
            var series = new Series(names[axis]) { ChartType = SeriesChartType.FastLine, ChartArea = "replay", Legend = "replay", Color = colors[axis], BorderWidth = 2 };
            for (int i = 0; i < samples.Count; i += stride) series.Points.AddXY(samples[i].T, samples[i].Angle[axis]);
            chart.Series.Add(series);
        }
        cursor = new StripLine { StripWidth = 0, BorderWidth = 2, BorderColor = fore, BorderDashStyle = ChartDashStyle.Dash };
        area.AxisX.StripLines.Add(cursor);
        if (samples.Count > 0) {
            area.AxisX.Minimum = samples[0].T;
            // Keeps Maximum above Minimum when there is one sample or all samples share the same
            // T.
            area.AxisX.Maximum = Math.Max(samples[samples.Count - 1].T, samples[0].T + 0.001);
        }

        play.ForeColor = accent; play.FlatAppearance.BorderColor = accent;
        readout.ForeColor = fore;
        slider.Maximum = Math.Max(0, samples.Count - 1);
        slider.BackColor = back;
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 8, 12, 8), BackColor = back };
        bar.Controls.Add(slider); bar.Controls.Add(play);
        Controls.Add(chart); Controls.Add(readout); Controls.Add(bar);

        // With fewer than two samples, playback stays disabled, which also keeps Play from
        // indexing an empty list.
        play.Enabled = slider.Enabled = samples.Count > 1;
        play.Click += delegate { if (timer.Enabled) Pause(); else Play(); };
        // Only a user move during playback re-anchors the clock; timer-driven moves set advancing
        // so they don't restart it and lose elapsed time.
        slider.ValueChanged += delegate { ShowIndex(slider.Value); if (!advancing && timer.Enabled) { playFrom = samples[slider.Value].T; clock.Restart(); } };
        timer.Tick += delegate { Advance(); };
        // Stops ticks that would otherwise reach controls being torn down.
        FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        ShowIndex(0);
    }

    private void Play() {
        // Playing from the last frame starts over at the first.
        if (slider.Value >= slider.Maximum) slider.Value = 0;
        playFrom = samples[slider.Value].T;
        clock.Restart(); timer.Start();
        play.Text = "暂停";
    }

    private void Pause() {
        timer.Stop(); clock.Stop();
        play.Text = "播放";
    }

    private void Advance() {
        // For example, playback started at T = 2.5 with 1.2 s elapsed targets 3.7 s.
        double now = playFrom + clock.Elapsed.TotalSeconds;
        int lo = slider.Value, hi = samples.Count - 1;
        // Finds the last sample with T <= now, never going below the current index; the upper
        // midpoint keeps the loop finite when lo = mid.
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (samples[mid].T <= now) lo = mid; else hi = mid - 1; }
        advancing = true;
        try { slider.Value = lo; } finally { advancing = false; }
        // Stops at the last sample, and the next Play wraps to 0.
        if (lo >= samples.Count - 1) Pause();
    }

    private void ShowIndex(int index) {
        if (samples.Count == 0) { readout.Text = "文件中没有可回放的数据"; return; }
        // An index out of range is clamped for the sample lookup only.
        Sample s = samples[Math.Max(0, Math.Min(samples.Count - 1, index))];
        readout.Text = string.Format("第 {0}/{1} 帧    t = {2:0.000} s    横滚 {3:0.00}°    俯仰 {4:0.00}°    偏航 {5:0.00}°",
            index + 1, samples.Count, s.T, s.Angle[0], s.Angle[1], s.Angle[2]);
        cursor.IntervalOffset = s.T;
        chart.Invalidate();
    }
}
}
