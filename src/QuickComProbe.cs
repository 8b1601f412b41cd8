/*
 * Finds which serial port carries telemetry by probing candidate ports. Each probe runs in a new
 * copy of the running executable, so a probe that hangs can be killed after ProcessMilliseconds.
 * ScanPorts keeps up to ParallelPorts probes running and cancels the rest once one port yields two
 * measured frames. Probe adds one retry around ProbeOnce, which starts the child process and polls
 * for its result file. Worker listens on a port and hands its outcome to SaveResult, whose
 * seven-field record is what ProbeOnce validates and parses back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal static class QuickComProbe
    {
        /// <summary>
        /// Listening window used by Worker; listening ends sooner once two measured frames arrive.
        /// </summary>
        internal const int ListenMilliseconds = 2000;
        /// <summary>
        /// How long ProbeOnce waits for a result file before reporting a timeout; the timeout
        /// detail text quotes 12 seconds, so the two must change together.
        /// </summary>
        internal const int ProcessMilliseconds = 12000;
        /// <summary>
        /// Maximum number of probes ScanPorts keeps in flight; SelfTest asserts that the peak
        /// concurrency equals this value.
        /// </summary>
        internal const int ParallelPorts = 3;

        /// <summary>
        /// Returns true as soon as a finished probe reports at least two frames and some bytes. The
        /// completed callback gets every result handled before that point, and checking gets the
        /// in-flight port names before each wait. A linked token source lets the scan cancel its
        /// own remaining probes without cancelling the caller's token. A caller cancellation, or an
        /// exception thrown by a callback, surfaces only after every started probe has stopped.
        /// </summary>
        internal static async Task<bool> ScanPorts(string[] ports, int baud,
            CancellationToken cancel, Action<ComScanResult> completed,
            Action<string[]> checking, Func<string, int, CancellationToken,
                Task<ComScanResult>> probe = null)
        {
            // A null probe falls back to the real process-based Probe; SelfTest passes fakes here.
            probe = probe ?? ((port, rate, token) => Probe(port, rate, token));
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Maps each in-flight task to its port, so checking can list port names and
                // cleanup can await the tasks.
                var queued = new Dictionary<Task<ComScanResult>, string>();
                int next = 0;
                bool found = false;
                Exception failure = null;
                try
                {
                    while (next < ports.Length || queued.Count > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Refilling pauses while any task has already finished, so finished
                        // results are handled before more ports start. With four ports and slow
                        // probes, COM1 to COM3 start and COM4 waits for a slot.
                        while (next < ports.Length && queued.Count < ParallelPorts
                            && !queued.Keys.Any(task => task.IsCompleted))
                        {
                            string candidate = ports[next++];
                            queued.Add(ProbeSafely(probe, candidate, baud, cts.Token),
                                candidate);
                        }
                        checking(queued.Values.ToArray());
                        // WhenAny hands back the finished task without throwing; awaiting that
                        // task on the next line is what raises a cancellation.
                        Task<ComScanResult> done = await Task.WhenAny(queued.Keys);
                        queued.Remove(done);
                        ComScanResult result = await done;
                        completed(result);
                        // Both conditions are needed: two frames with zero bytes do not end the
                        // scan.
                        if (result.Frames >= 2 && result.Bytes > 0)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                catch (Exception ex) { failure = ex; }
                // Runs on both success and failure; without it the remaining probes would each run
                // to completion before the method could return.
                cts.Cancel();
                // Lets the cancelled probes wind down, ignoring their cancellation exceptions, so
                // none of them still holds a port or a process when the method returns.
                try { await Task.WhenAll(queued.Keys); } catch { }
                // Rethrows the captured exception with its original stack trace, only after
                // cleanup has finished.
                if (failure != null) System.Runtime.ExceptionServices
                    .ExceptionDispatchInfo.Capture(failure).Throw();
                // A caller cancellation that arrives after the loop still throws, instead of
                // returning a result from a cancelled scan.
                cancel.ThrowIfCancellationRequested();
                return found;
            }
        }

        /// <summary>
        /// Turns any unexpected probe exception into a failed Helper result for that port, so one
        /// bad port cannot fault the scan; cancellation is rethrown so ScanPorts can stop.
        /// </summary>
        static async Task<ComScanResult> ProbeSafely(
            Func<string, int, CancellationToken, Task<ComScanResult>> probe,
            string port, int baud, CancellationToken cancel)
        {
            try
            {
                return await probe(port, baud, cancel);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new ComScanResult { Port = port,
                    Failed = true, Failure = ComScanFailure.Helper,
                    Detail = ex.Message };
            }
        }

        /// <summary>
        /// Elapsed milliseconds become seconds with one decimal, so 5000 prints as 5.0. Then come
        /// the valid, measured and bad frame counts, one hint and the preview as spaced hex. The
        /// hint is chosen in order: no bytes received; then more valid frames than samples with a
        /// nonzero UpdatedMask; then zero frames; otherwise none. For AA AA EE 00 42 with no
        /// measured frame, the second hint applies and the hex reads AA AA EE 00 42.
        /// </summary>
        internal static string Describe(ComScanResult result,
            AnoParser parser, byte[] preview, long elapsed)
        {
            return string.Format("监听 {0:F1} 秒；校验通过 {1} 帧，测量 {2} 帧，错误 {3} 帧。{4}首段 HEX：{5}",
                elapsed / 1000.0, parser.ValidFrames, result.Frames, parser.BadFrames,
                result.Bytes == 0 ? "本次窗口未收到字节，不代表端口无设备。" :
                parser.ValidFrames > result.Frames ? "存在尚未解码的帧，请核对解析模式及帧类型。" :
                result.Frames == 0 ? "请核对波特率和协议。" : "",
                preview.Length == 0 ? "无" : BitConverter.ToString(preview).Replace('-', ' '));
        }

        /// <summary>
        /// Drops the active port and case-insensitive duplicates. The preferred port comes first
        /// and the saved port second. The rest sort by the number after the first three characters,
        /// and names with no number there sort last. OrderBy keeps input order among ties. Example:
        /// COM10, COM2, COM3, COM4, COM2 with preferred COM3, saved COM10 and active COM4 gives
        /// COM3, COM10, COM2.
        /// </summary>
        internal static string[] OrderPorts(IEnumerable<string> ports,
            string preferred, string saved, string active)
        {
            return ports.Where(p => !string.Equals(p, active, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase) ? 0
                    : string.Equals(p, saved, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(p => int.TryParse(p.Substring(Math.Min(3, p.Length)), out int number) ? number : int.MaxValue)

                .ToArray();
        }

        /// <summary>
        /// Opens the port with DTR and RTS off and listens until the window ends or two measured
        /// samples arrive. It records the byte count, measured frames, parser counters, a 32-byte
        /// preview and a summary. Each exception type maps to a ComScanFailure with its own detail
        /// text. The result is written on success and on failure, and the return value carries no
        /// outcome.
        /// </summary>
        internal static int Worker(string port, int baud, string resultPath)
        {
            var result = new ComScanResult { Port = port };
            SerialPort serial = new SerialPort(port, baud,
                Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None, DtrEnable = false, RtsEnable = false,
                ReadTimeout = 250, ReadBufferSize = 262144
            };
            try
            {
                var parser = new AnoParser();
                // Counts only samples with a nonzero UpdatedMask; this count, not ValidFrames,
                // stops the listening loop and decides whether ScanPorts treats the port as found.
                parser.SampleReady += delegate(Sample s) { if (s.UpdatedMask != 0) result.Frames++; };
                var preview = new List<byte>();
                serial.Open();
                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < ListenMilliseconds
                    && result.Frames < 2)
                {
                    // Polls the buffered count every 10 ms instead of blocking in Read, so the
                    // window and frame checks run at least that often.
                    int count = serial.BytesToRead;
                    if (count == 0) { Thread.Sleep(10); continue; }
                    // Reads at most 32 KiB per pass, sized to what the driver has already
                    // buffered.
                    byte[] buffer = new byte[Math.Min(32768, count)];
                    int read;
                    // A read that times out even though bytes were reported just restarts the
                    // loop.
                    try { read = serial.Read(buffer, 0, buffer.Length); }
                    catch (TimeoutException) { continue; }
                    if (read > 0)
                    {
                        result.Bytes += read;
                        // Fills the preview up to 32 bytes: a first read of 50 bytes keeps 32, and
                        // after that 32 minus the count is zero, so nothing more is added.
                        preview.AddRange(buffer.Take(Math.Min(read, 32 - preview.Count)));
                        // A partly filled buffer is trimmed so that its unused zero tail is never
                        // parsed.
                        parser.Feed(read == buffer.Length ? buffer :
                            buffer.Take(read).ToArray());
                    }
                }
                result.Detail = Describe(result, parser, preview.ToArray(),
                    timer.ElapsedMilliseconds);
                // Parser counters are copied after listening ends, so they cover the whole window.
                result.ProtocolFrames = parser.ValidFrames;
                result.BadFrames = parser.BadFrames;
            }
            catch (UnauthorizedAccessException)
            {
                result.Failed = true;
                result.Failure = ComScanFailure.Busy;
                // Access denial maps to Busy, which ShouldRetry never retries.
                result.Detail = "端口被占用或权限不足，可使用“查询占用程序”";
            }
            catch (ArgumentException ex)
            { result.Failed = true; result.Failure = ComScanFailure.Unavailable;
              result.Detail = "打开或监听失败：" + ex.Message; }
            catch (IOException ex)
            { result.Failed = true; result.Failure = ComScanFailure.OpenFailed;
              result.Detail = "打开或监听失败：" + ex.Message; }
            catch (Exception ex)
            { result.Failed = true; result.Failure = ComScanFailure.Helper;
              result.Detail = "打开或监听失败：" + ex.Message; }
            // Placed outside the try so that every outcome reaches the result file.
            SaveResult(result, resultPath);
            // Disposal happens after the result is saved, and a failing dispose is ignored.
            try { serial.Dispose(); } catch { }
            return 0;
        }

        /// <summary>
        /// Field order: failed flag as 1 or 0, bytes, measured frames, protocol frames, bad frames,
        /// Base64 of the UTF-8 detail, and the failure code. Base64 keeps tabs and line breaks in
        /// the detail from splitting fields; the transport self-test checks this with a tab and
        /// CRLF.
        /// </summary>
        internal static void SaveResult(ComScanResult result, string path)
        {
            string text = (result.Failed ? "1" : "0") + "\t" + result.Bytes + "\t" +
                result.Frames + "\t" + result.ProtocolFrames + "\t" +
                result.BadFrames + "\t" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Detail)) + "\t" +
                (int)result.Failure;
            // Writes a side file and then renames it, so ProbeOnce, which waits only for the final
            // name, never reads a half-written record.
            File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Outside transport test mode, a result that ShouldRetry accepts is probed once more after
        /// 200 ms, and the retry's detail carries the first attempt's detail appended.
        /// </summary>
        internal static async Task<ComScanResult> Probe(string port, int baud,
            CancellationToken cancel, bool transportTest = false)
        {
            ComScanResult result = await ProbeOnce(port, baud, cancel, transportTest);
            if (!transportTest && ShouldRetry(result))
            {
                await Task.Delay(200, cancel);
                var retry = await ProbeOnce(port, baud, cancel, false);
                retry.Detail += Environment.NewLine + "已自动重试一次；首次结果：" +
                    result.Detail;
                return retry;
            }
            return result;
        }

        /// <summary>
        /// Retries only failures with no bytes that were open errors or helper failures. A failed
        /// result with bytes, which SelfTest shows is still Selectable, is kept as it is.
        /// </summary>
        internal static bool ShouldRetry(ComScanResult result)
        {
            return result.Failed && result.Bytes == 0 && (result.Failure ==
                ComScanFailure.OpenFailed || result.Failure == ComScanFailure.Helper);
        }

        /// <summary>
        /// Starts the current executable with the port, the baud rate, the IncludePwmMag flag and
        /// an encoded result path. It then polls every 40 ms until the file appears, the process
        /// exits or ProcessMilliseconds pass. With no file it returns a Timeout or Helper failure;
        /// otherwise it validates and parses the record. The inner finally kills a still-running
        /// process and deletes its files on every path, including cancellation.
        /// </summary>
        static async Task<ComScanResult> ProbeOnce(string port, int baud,
            CancellationToken cancel, bool transportTest)
        {
            // An already cancelled token stops here, before any process starts; SelfTest depends
            // on this.
            cancel.ThrowIfCancellationRequested();
            // A fresh GUID name keeps concurrent probes from sharing a result file.
            string result = Path.Combine(Path.GetTempPath(),
                "wrgs-com-probe-" + Guid.NewGuid().ToString("N") + ".result");
            // Base64 keeps spaces, commas or non-ASCII characters in the temp path from breaking
            // the comma-separated argument.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(result));
            var process = new Process { StartInfo = new ProcessStartInfo {
                FileName = Application.ExecutablePath,
                Arguments = transportTest ? "--quick-com-probe-test=" + encoded :
                    "--quick-com-probe=" + port + "," + baud + "," +
                    (ProtocolProfile.IncludePwmMag ? "1" : "0") + "," + encoded,
                UseShellExecute = false, CreateNoWindow = true } };
            try
            {
                process.Start();
                try
                {
                    bool killed = false;
                    var timer = Stopwatch.StartNew();
                    while (!File.Exists(result) && !process.HasExited &&
                        timer.ElapsedMilliseconds < ProcessMilliseconds)
                    {
                        await Task.Delay(40, cancel);
                    }
                    // Cancellation during the wait ends here or inside Task.Delay, and the finally
                    // blocks still kill the process and remove its files.
                    cancel.ThrowIfCancellationRequested();
                    // No file and a process still running after the wait means the helper hung.
                    if (!File.Exists(result) && !process.HasExited)
                        return new ComScanResult { Port = port, Failed = true,
                            Failure = ComScanFailure.Timeout,
                            Detail = "打开或监听超过 12 秒，已终止本次检测；不能据此判断无回传" };
                    // The process exited without writing a file; the exit code is the only detail
                    // available.
                    if (!File.Exists(result))
                        return new ComScanResult { Port = port, Failed = true,
                            Failure = ComScanFailure.Helper,
                            Detail = "检测进程异常退出或未写入结果（退出码 " +
                            process.ExitCode + "），请检查安全软件或运行权限" };
                    // The file can appear before the helper exits. A 200 ms grace period lets it
                    // release the port; if it is still running after that, the finally kills it
                    // and the result is kept but marked.
                    if (!process.HasExited)
                    {
                        await Task.Delay(200, cancel);
                        killed = !process.HasExited;
                    }
                    // Size is checked before the file is read into memory.
                    if (new FileInfo(result).Length > 65536)
                        throw new InvalidDataException("检测结果文件过大");
                    string text = File.ReadAllText(result,
                        Encoding.UTF8).Trim();
                    string[] parts = text.Split('\t');
                    long bytes; int frames, proto, bad, failureCode;
                    // Every count must parse and be non-negative, and the failure code must be 0
                    // to 5; any other content is reported as a corrupt result and no field is
                    // used.
                    if (parts.Length != 7 || (parts[0] != "0" && parts[0] != "1") ||
                        !long.TryParse(parts[1], out bytes) || bytes < 0 ||
                        !int.TryParse(parts[2], out frames) || frames < 0 ||
                        !int.TryParse(parts[3], out proto) || proto < 0 ||
                        !int.TryParse(parts[4], out bad) || bad < 0 ||
                        !int.TryParse(parts[6], out failureCode) ||
                        failureCode < 0 || failureCode > 5)
                        return new ComScanResult { Port = port, Failed = true,
                            Failure = ComScanFailure.Helper,
                            Detail = "检测结果格式损坏" };
                    return new ComScanResult { Port = port, Failed = parts[0] == "1",
                        Failure = (ComScanFailure)failureCode,
                        Bytes = bytes, Frames = frames,
                        ProtocolFrames = proto, BadFrames = bad,
                        Detail = Encoding.UTF8.GetString(
                            Convert.FromBase64String(parts[5])) +
                            (killed ? "；端口释放较慢，已结束检测进程，接收结果保留。" : "") };
                }
                finally
                {
                    // The process can exit between the HasExited check and Kill; those errors are
                    // swallowed only when the process has in fact exited.
                    try
                    {
                        if (!process.HasExited) { process.Kill(); process.WaitForExit(1000); }
                    }
                    catch (InvalidOperationException) { if (!process.HasExited) throw; }
                    catch (System.ComponentModel.Win32Exception) { if (!process.HasExited) throw; }
                    // Removes the result and any leftover temp file, ignoring deletion errors so
                    // that cleanup never replaces the real outcome.
                    foreach (string file in new[] { result, result + ".tmp" })
                        try { if (File.Exists(file)) File.Delete(file); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            finally
            {
                // Releases the Process object even when Start throws.
                process.Dispose();
            }
        }

        /// <summary>
        /// Returns true only if every check passes: scan scheduling and early stop, an empty scan,
        /// caller cancellation, port ordering, status and retry rules, a real helper round trip, a
        /// pre-cancelled probe and AnoParser framing.
        /// </summary>
        internal static bool SelfTest()
        {
            int running = 0, peak = 0, started = 0, stopped = 0, received = 0;
            // Fake probe in which COM2 reports two frames after 80 ms and every other port waits 5
            // s unless cancelled; the counters record concurrency, starts and cancellations.
            Func<string, int, CancellationToken, Task<ComScanResult>> probe =
                async (port, rate, token) =>
                {
                    int now = Interlocked.Increment(ref running);
                    peak = Math.Max(peak, now);
                    Interlocked.Increment(ref started);
                    try
                    {
                        await Task.Delay(port == "COM2" ? 80 : 5000, token);
                        return new ComScanResult { Port = port, Bytes = 20, Frames = 2 };
                    }
                    catch (OperationCanceledException)
                    { Interlocked.Increment(ref stopped); throw; }
                    finally { Interlocked.Decrement(ref running); }
                };
            // Three probes start, COM2 finishes first and ends the scan, COM1 and COM3 are
            // cancelled, and COM4 never starts: peak 3, started 3, stopped 2, one result, running
            // 0.
            bool ok = ScanPorts(new[] { "COM1", "COM2", "COM3", "COM4" }, 9600,
                CancellationToken.None, r => received++, p => { }, probe)
                .GetAwaiter().GetResult();
            ok &= ok && peak == ParallelPorts && started == ParallelPorts &&
                stopped == ParallelPorts - 1 && running == 0 && received == 1;
            int emptyResults = 0;
            // Six probes return no bytes or frames, so the scan must visit all six and find
            // nothing.
            bool noTelemetry = ScanPorts(new[] { "COM1", "COM2", "COM3", "COM4",
                "COM5", "COM6" }, 9600, CancellationToken.None,
                r => emptyResults++, p => { }, async (port, rate, token) =>
                {
                    await Task.Delay(15, token);
                    return new ComScanResult { Port = port, Detail = "无数据" };
                }).GetAwaiter().GetResult();
            ok &= !noTelemetry && emptyResults == 6;
            using (var cts = new CancellationTokenSource())
            {
                // Cancels at 30 ms, before COM2's 80 ms result, so the scan must throw and leave
                // no probe running.
                cts.CancelAfter(30);
                bool canceled = false;
                try
                {
                    ScanPorts(new[] { "COM1", "COM2", "COM3", "COM4" }, 9600,
                        cts.Token, r => { }, p => { }, probe).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { canceled = true; }
                ok &= canceled && running == 0;
            }
            string[] ordered = OrderPorts(new[] { "COM10", "COM2", "COM3",
                "COM4", "COM2" }, "COM3", "COM10", "COM4");
            // Status moves from no bytes to bytes and then to two frames; a failed result keeps
            // its data-based status, stays Selectable and is not retried.
            var sharedResult = new ComScanResult();
            ok &= sharedResult.Status == "未收到数据";
            sharedResult.Bytes = 8;
            ok &= sharedResult.Status == "收到数据" && sharedResult.Selectable;
            sharedResult.Frames = 1;
            ok &= sharedResult.Status == "收到数据";
            sharedResult.Frames = 2;
            ok &= sharedResult.Status == "发现遥测";
            sharedResult.Failed = true;
            ok &= sharedResult.Selectable && sharedResult.Status == "发现遥测" &&
                !ShouldRetry(sharedResult);
            ok &= ShouldRetry(new ComScanResult { Failed = true,
                Failure = ComScanFailure.OpenFailed });
            ComScanResult busyResult = new ComScanResult { Failed = true,
                Failure = ComScanFailure.Busy };
            ok &= !ShouldRetry(busyResult) && !ShouldRetry(new ComScanResult
                { Failed = true, Failure = ComScanFailure.Timeout });
            ok &= new ComScanResult { Failed = true,
                Failure = ComScanFailure.Busy }.Status == "端口不可访问";
            ok &= new ComScanResult { Failed = true,
                Failure = ComScanFailure.Timeout }.Status == "连接超时";
            // ProtocolFrames alone do not raise the status above received data.
            ok &= new ComScanResult { Bytes = 5, ProtocolFrames = 1 }.Status == "收到数据";
            // Real helper probe of a port number that cannot exist; it must fail with no bytes and
            // an open-failure detail.
            ComScanResult missing = Probe("COM999999", 9600,
                CancellationToken.None).GetAwaiter().GetResult();
            var transportTimer = Stopwatch.StartNew();
            // Transport test mode expects fixed values back within 2.5 s, which exercises the
            // argument, the result file and the Base64 round trip.
            ComScanResult transport = Probe("COM999999", 9600,
                CancellationToken.None, true).GetAwaiter().GetResult();
            ok &= !transport.Failed && transport.Bytes == 12345 &&
                transport.Frames == 2 &&
                transport.Detail.StartsWith("中文测试\t完整结果\r\n第二行") &&
                transportTimer.ElapsedMilliseconds < 2500;
            bool canceledProbe = false;
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                try
                {
                    Probe("COM999999", 9600, cts.Token, false)
                        .GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { canceledProbe = true; }
            }
            var incrementalParser = new AnoParser();
            int samples = 0;
            incrementalParser.SampleReady += delegate(Sample s)
                { if (s.UpdatedMask != 0) samples++; };
            incrementalParser.Feed(Encoding.ASCII.GetBytes("123"));
            ok &= samples == 0;
            // The last byte becomes the 8-bit sum of the other eight: AA+AA+F1+04+01 = 586, which
            // wraps to 0x4A.
            var binaryFrame = new byte[] { 0xAA, 0xAA, 0xF1, 0x04, 0,0,0,1, 0 };
            for (int i = 0; i < binaryFrame.Length - 1; i++)
                binaryFrame[binaryFrame.Length - 1] += binaryFrame[i];
            // The first four bytes give no sample; the remainder completes the frame, and a whole
            // frame adds a second sample, so partial frames survive across Feed calls.
            incrementalParser.Feed(binaryFrame.Take(4).ToArray());
            ok &= samples == 0;
            incrementalParser.Feed(binaryFrame.Skip(4).ToArray());
            incrementalParser.Feed(binaryFrame);
            ok &= samples == 2;

            var resynchronizingParser = new AnoParser();
            int recoveredSamples = 0;
            resynchronizingParser.SampleReady += delegate(Sample s)
                { if (s.UpdatedMask != 0) recoveredSamples++; };
            // Leading noise and a header whose declared length overlaps the real frame must still
            // yield both frames, with bad frames counted.
            resynchronizingParser.Feed(new byte[] { 0xAA, 0xAA, 0xEE, 0x04 }
                .Concat(binaryFrame).ToArray());
            resynchronizingParser.Feed(new byte[] { 0xAB, 0x01, 0xFF, 0xEE, 0xFF, 0x0F }
                .Concat(binaryFrame).ToArray());
            ok &= recoveredSamples == 2 && resynchronizingParser.BadFrames > 0;

            // IncludePwmMag is static state that is also passed to helper processes, so it is
            // restored in finally.
            bool priorPwm = ProtocolProfile.IncludePwmMag;
            try
            {
                foreach (bool include in new[] { false, true })
                {
                    ProtocolProfile.IncludePwmMag = include;
                    var frameParser = new AnoParser();
                    int decoded = 0;
                    frameParser.SampleReady += delegate(Sample s)
                        { if (s.UpdatedMask != 0) decoded++; };
                    frameParser.Feed(binaryFrame);
                    frameParser.Feed(binaryFrame);
                    ok &= decoded == 2 && frameParser.ValidFrames == 2;
                }
                var ctrlParser = new AnoParser();
                // Zero-length frame whose checksum AA+AA+EE = 578 wraps to 0x42; it counts as
                // valid without being a measured frame, so Describe reports undecoded frames.
                byte[] ctrl = { 0xAA,0xAA,0xEE,0x00,0x42 };
                ctrlParser.Feed(ctrl);
                var ctrlResult = new ComScanResult { Bytes = ctrl.Length };
                string ctrlDetail = Describe(ctrlResult, ctrlParser, ctrl, 5000);
                ok &= ctrlParser.ValidFrames == 1 &&
                    ctrlDetail.Contains("尚未解码") && ctrlDetail.Contains("AA AA EE");
            }
            finally { ProtocolProfile.IncludePwmMag = priorPwm; }

            // Also folds in the helper-probe, pre-cancel and ordering results taken earlier.
            return ok && canceledProbe && missing.Failed &&
                missing.Bytes == 0 && missing.Detail.StartsWith("打开或监听失败：") &&
                ordered.SequenceEqual(new[] { "COM3", "COM10", "COM2" });
        }
    }
}
