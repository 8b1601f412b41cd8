/*
 * Passes telemetry samples from a live serial feed or a replay file to subscribers through one
 * event, tagging each with its source kind and name.
 */
using System;
using System.Collections.Generic;

namespace WaterRocketGroundStation
{
    internal enum TelemetrySourceKind { LiveSerial, ReplayFile }

    internal sealed class TelemetrySourceEventArgs : EventArgs
    {
        public Sample Sample;
        public TelemetrySourceKind Source;
        public string SourceName;
    }

    internal sealed class TelemetryDataHub
    {
        public event EventHandler<TelemetrySourceEventArgs> SamplePublished;

        public void Publish(Sample sample, TelemetrySourceKind source, string sourceName)
        {
            // Null samples are dropped without raising the event.
            if (sample == null) return;
            // Copying the handler keeps a subscriber removed between the check and the call from
            // causing a null call.
            var handler = SamplePublished;
            if (handler != null)
                handler(this, new TelemetrySourceEventArgs { Sample = sample, Source = source, SourceName = sourceName ?? "" });
        }

        public void PublishRange(IEnumerable<Sample> samples, TelemetrySourceKind source, string sourceName)
        {
            if (samples == null) return;
            // Raises one event per sample in order; null entries are skipped by Publish.
            foreach (Sample sample in samples) Publish(sample, source, sourceName);
        }
    }
}
