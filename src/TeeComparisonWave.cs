/*
 * Holds one waveform loaded for comparison: name, source path, user names, samples, quantity, view
 * start and curve visibility flags, plus a chart key made unique per instance from a new GUID.
 */
using System.Collections.Generic;
using System.Linq;

namespace WaterRocketGroundStation
{
    internal sealed class TeeComparisonWave
    {
        public readonly string ChartKey;
        public string Name, FilePath;
        public string[] UserNames;
        public List<Sample> Samples;
        public int Quantity;
        public double ViewStart;
        public readonly bool[][] VisibleCurves;
        public override string ToString() { return Name ?? "TEE 波形"; }
        public TeeComparisonWave()
        {
            ChartKey = System.Guid.NewGuid().ToString("N");
            Samples = new List<Sample>();
            // Seven visibility groups; the fifth has twelve flags with only the first three on,
            // and every flag in the others starts on.
            VisibleCurves = new bool[][] { new[]{ true, true, true }, new[]{ true, true, true }, new[]{ true, true, true }, new[]{ true, true, true }, Enumerable.Range(0, 12).Select(index => index < 3).ToArray(), new[]{ true, true, true, true }, new[]{ true, true, true } };
        }
    }
}
