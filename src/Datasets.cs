/*
 * Holds one analysed dataset file: its path, group key, samples, metrics, guided flag and
 * duration.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;
namespace WaterRocketGroundStation {
internal sealed class DatasetFileAnalysis {
    public string FilePath, GroupKey;
    public List<Sample> Data;
    public Metric[] Metrics;
    public bool Guided;
    public double Duration;
}
}
