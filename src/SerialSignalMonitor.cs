/*
 * Classifies serial-link activity into one of four status strings from running byte and frame
 * counts and their latest timestamps. AddBytes and AddFrame update the counts under one lock, and
 * State reads them under the same lock, so a reader on another thread gets a consistent snapshot.
 * Times come from the caller in whatever unit it uses. State judges freshness with a 2000-unit
 * window and prefers a recent frame over recent bytes. SelfTest drives these transitions alongside
 * AnoParser.
 */
using System.Linq;

namespace WaterRocketGroundStation
{
    sealed class SerialSignalMonitor
    {
        readonly object sync = new object();
        long bytes;
        long frames;
        /// <summary>
        /// -1 marks that nothing has arrived yet; State tests for &gt;= 0 before comparing ages.
        /// </summary>
        long lastByte = -1;
        long lastFrame = -1;

        public void AddBytes(int count, long now)
        {
            // Zero or negative counts return early, so they neither add bytes nor refresh
            // lastByte.
            if (count <= 0) return;
            lock (sync)
            {
                bytes += count;
                lastByte = now;
            }
        }

        public void AddFrame(long now)
        {
            lock (sync)
            {
                frames++;
                lastFrame = now;
            }
        }

        public string State(long now, out long byteCount, out long frameCount)
        {
            lock (sync)
            {
                byteCount = bytes;
                frameCount = frames;
                // The window is inclusive: with lastFrame 600, now 2600 still counts as recent and
                // now 2601 does not.
                if (lastFrame >= 0 && now - lastFrame <= 2000) return "遥测正常";
                if (lastByte >= 0 && now - lastByte <= 2000) return "有数据 · 无有效遥测";
                return bytes == 0 ? "等待回传" : "回传已停止";
            }
        }

        public static bool SelfTest()
        {
            var monitor = new SerialSignalMonitor();
            long byteCount, frameCount;
            bool result = monitor.State(0, out byteCount, out frameCount) == "等待回传" && byteCount == 0 && frameCount == 0;
            monitor.AddBytes(37, 100);
            var parser = new AnoParser();
            parser.Feed(Enumerable.Repeat((byte)0x31, 37).ToArray());
            result &= parser.ValidFrames == 0 && parser.BadFrames == 0;
            result &= monitor.State(500, out byteCount, out frameCount) == "有数据 · 无有效遥测" && byteCount == 37 && frameCount == 0;

            parser.SampleReady += s => monitor.AddFrame(600);
            var frame = new byte[] { 0xAA, 0xAA, 0xF1, 4, 0, 0, 0, 1, 0 };
            // The last byte becomes the wrapping byte sum of the others: 170 + 170 + 241 + 4 + 1 =
            // 586, and 586 mod 256 = 74.
            for (int i = 0; i < frame.Length - 1; i++) frame[frame.Length - 1] += frame[i];
            parser.Feed(frame.Take(4).ToArray());
            result &= monitor.State(550, out byteCount, out frameCount) == "有数据 · 无有效遥测";
            parser.Feed(frame.Skip(4).ToArray());
            result &= monitor.State(700, out byteCount, out frameCount) == "遥测正常" && frameCount == 1;
            monitor.AddBytes(12, 2800);
            // 2800 - 600 = 2200 is outside the frame window, so only the new bytes keep the link
            // active; the byte count is 37 + 12 = 49.
            result &= monitor.State(2800, out byteCount, out frameCount) == "有数据 · 无有效遥测" && byteCount == 49;
            result &= monitor.State(5000, out byteCount, out frameCount) == "回传已停止";
            monitor.AddBytes(9, 5100); monitor.AddFrame(5100);
            result &= monitor.State(5200, out byteCount, out frameCount) == "遥测正常";
            return result && new SerialSignalMonitor().State(6000, out byteCount, out frameCount) == "等待回传" && byteCount == 0 && frameCount == 0;
        }
    }
}
