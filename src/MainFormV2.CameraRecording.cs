/*
 * Starts and stops AVI camera recording for the form using one of two backends. If a DirectShow
 * session exists, it is disposed and rebuilt with the output path to record, then rebuilt without
 * a path to return to preview only. Otherwise a capture window is driven by capture messages. Both
 * methods share the cameraRecording flag, the recording clock, the chosen file path and the status
 * labels, and the stop method reports the path that the last successful start stored in
 * cameraRecordingFile.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Returns true when recording is running, including when it already was. Returns false
        /// when the camera is disconnected, no path was obtained, or startup threw; only that last
        /// case also shows an error box.
        /// </summary>
        private bool StartCameraRecording(bool startedWithWave)
        {
            if (!CameraConnected)
            {
                cameraState.Text = "● 波形已开始，但摄像头未连接，未启动录像";
                cameraState.ForeColor = Color.DarkOrange;
                return false;
            }
            // Repeat calls keep the current recording running without choosing a new file.
            if (cameraRecording)
            {
                return true;
            }
            string path = null;
            // Whether a DirectShow session exists at call time picks the backend and also decides
            // whether the file label shows a codec line.
            bool directShowCamera = cameraDirectShowSession != null;
            try
            {
                string defaultFolder = Path.Combine(dataDir, "视频");

                // 随波形开始的录像直接使用建议文件名，不再弹出保存对话框。
                path = startedWithWave
                    ? SuggestedFile(defaultFolder, ".avi", "真实视频")
                    : ChooseOutputFile(defaultFolder, ".avi", "真实视频", "AVI 摄像头录像");
                // A null or empty path, for example a cancelled save dialog, returns without
                // touching any state or labels.
                if (string.IsNullOrEmpty(path)) return false;

                if (directShowCamera)
                {
                    // DirectShow 会话需在创建时绑定录像文件；先释放当前会话，再带文件路径重建。
                    cameraDirectShowSession.Dispose();
                    cameraDirectShowSession = null;
                    // A fixed 350 ms pause sits between releasing and recreating the session;
                    // every session rebuild in this file uses the same pause.
                    Thread.Sleep(350);
                    cameraDirectShowSession = new DirectShowCameraSession(
                        cameraSelectedDeviceIndex,
                        cameraPreviewHost.Handle,
                        Math.Max(1, cameraPreviewHost.ClientSize.Width),
                        Math.Max(1, cameraPreviewHost.ClientSize.Height),
                        path);
                }
                else
                {
                    // A zero result from the set-file message counts as failure and is routed to
                    // the catch block.
                    if (SendMessage(
                            cameraCaptureWindow,
                            WM_CAP_FILE_SET_CAPTURE_FILE,
                            IntPtr.Zero,
                            path) == IntPtr.Zero)
                        throw new IOException("无法创建录像文件");

                    // The current sequence settings are read first, so any fields not assigned
                    // below keep the driver's values; the structure size is passed along with
                    // them.
                    CaptureParameters parameters = new CaptureParameters();
                    int structureSize = Marshal.SizeOf(typeof(CaptureParameters));
                    SendMessage(cameraCaptureWindow, WM_CAP_GET_SEQUENCE_SETUP,
                        (IntPtr)structureSize, ref parameters);

                    // 约 30 fps 录像。
                    parameters.RequestMicrosecondsPerFrame = 33333;
                    // The capture starts without a confirmation prompt, records no audio, cannot
                    // be aborted by key or mouse, and has no time limit. A drop limit of 100
                    // percent allows any share of dropped frames without an error.
                    parameters.MakeUserHitOkToCapture = 0;
                    parameters.PercentDropForError = 100;
                    parameters.Yield = 1;
                    parameters.CaptureAudio = 0;
                    parameters.AbortVirtualKey = 0;
                    parameters.AbortLeftMouse = 0;
                    parameters.AbortRightMouse = 0;
                    parameters.LimitEnabled = 0;
                    if (SendMessage(cameraCaptureWindow, WM_CAP_SET_SEQUENCE_SETUP,
                            (IntPtr)structureSize, ref parameters) == IntPtr.Zero)
                        throw new InvalidOperationException("摄像头不接受当前录像参数");

                    if (SendMessage(
                            cameraCaptureWindow,
                            WM_CAP_SEQUENCE,
                            IntPtr.Zero,
                            IntPtr.Zero) == IntPtr.Zero)
                        throw new InvalidOperationException("摄像头未能开始录像");
                }

                // Recording state is set only after the backend started, so any throw above leaves
                // cameraRecording false.
                cameraRecording = true;
                cameraRecordingStartedWithWave = startedWithWave;
                cameraRecordingFile = path;
                cameraRecordingClock.Restart();
                cameraRecordButton.Text = "停止并保存录像";
                SetButtonState(cameraRecordButton, "positive");
                cameraState.Text = "● 正在录像 · 00:00:00";
                cameraState.ForeColor = Color.OrangeRed;
                cameraFileState.Text =
                    "当前文件：\r\n" + path +
                    (directShowCamera ? "\r\n编码：" + cameraDirectShowSession.RecordingCodec : "");
                cameraFileState.ForeColor = ThemePalette.SuccessDark;
                return true;
            }
            catch (Exception exception)
            {
                // A failure after the old DirectShow session was disposed but before the new one
                // existed leaves no session. Preview is then rebuilt without a file unless the
                // camera is disconnecting, and any error there is swallowed so the original
                // message still shows.
                if (directShowCamera && cameraDirectShowSession == null && !cameraDisconnecting)
                {
                    try
                    {
                        Thread.Sleep(350);
                        cameraDirectShowSession = new DirectShowCameraSession(
                            cameraSelectedDeviceIndex,
                            cameraPreviewHost.Handle,
                            Math.Max(1, cameraPreviewHost.ClientSize.Width),
                            Math.Max(1, cameraPreviewHost.ClientSize.Height),
                            null);
                    }
                    catch { }
                }
                cameraRecording = false;
                cameraRecordingStartedWithWave = false;
                // Reset zeroes the clock, since nothing was recorded.
                cameraRecordingClock.Reset();
                cameraRecordButton.Text = "开始录像";
                SetButtonState(cameraRecordButton, "normal");
                cameraState.Text = "● 录像启动失败";
                cameraState.ForeColor = Color.OrangeRed;
                StationMessageBox.Show(
                    "无法开始录像：" + exception.Message,
                    Text);
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless recording is active; showMessage only controls the success notice.
        /// </summary>
        private void StopCameraRecording(bool showMessage)
        {
            if (!cameraRecording)
            {
                return;
            }

            bool directShowCamera = cameraDirectShowSession != null;
            if (directShowCamera)
            {
                // 释放录像会话以结束文件写入，随后重建仅用于预览的会话。
                try { cameraDirectShowSession.Dispose(); }
                catch { }
                cameraDirectShowSession = null;
                // While disconnecting, the session stays null and no preview session is rebuilt.
                if (!cameraDisconnecting)
                {
                    try
                    {
                        Thread.Sleep(350);
                        cameraDirectShowSession = new DirectShowCameraSession(
                            cameraSelectedDeviceIndex,
                            cameraPreviewHost.Handle,
                            Math.Max(1, cameraPreviewHost.ClientSize.Width),
                            Math.Max(1, cameraPreviewHost.ClientSize.Height),
                            null);
                    }
                    catch { }
                }
            }
            else
            {
                try
                {
                    // The stop message is sent only when there is a capture window handle. Errors
                    // are ignored so the state below is always reset.
                    if (cameraCaptureWindow != IntPtr.Zero)
                        SendMessage(cameraCaptureWindow, WM_CAP_STOP, IntPtr.Zero, IntPtr.Zero);
                }
                catch { }
            }
            cameraRecording = false;
            cameraRecordingStartedWithWave = false;
            // Stop keeps the elapsed time instead of zeroing it, unlike the failure path of the
            // start.
            cameraRecordingClock.Stop();
            cameraRecordButton.Text = "开始录像";
            SetButtonState(cameraRecordButton, "normal");
            // The status text follows CameraConnected at stop time, so a stop during disconnect
            // shows the not-connected text.
            cameraState.Text = CameraConnected ? "● 录像已保存 · 实时预览中" : "● 摄像头未连接";
            cameraState.ForeColor = CameraConnected ? ThemePalette.SuccessDark : Color.Silver;
            cameraFileState.Text = "已保存：\r\n" + cameraRecordingFile;
            cameraFileState.ForeColor = ThemePalette.SuccessDark;
            if (showMessage)
            {
                ShowSuccessNotice("摄像头录像已保存：\n" + cameraRecordingFile);
            }
        }
    }
}
