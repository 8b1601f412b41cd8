/*
 * Holds what a scan of one COM port found and derives display texts from it. Received bytes choose
 * between data and failure wording, the failure kind picks the error text, and frame counts grade
 * how certain the telemetry is.
 */
using System.IO.Ports;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation {
    internal sealed class ComScanResult {
        public string Port;
        public string Detail;
        public long Bytes;
        public int Frames;
        public int ProtocolFrames;
        public int BadFrames;
        public bool Failed;
        public ComScanFailure Failure;
        /// <summary>
        /// Received bytes outrank a failure, so a port with data and Failed set still shows a data
        /// status.
        /// </summary>
        public string Status { get { return Bytes <= 0 ? (Failed ? (Failure == ComScanFailure.Busy ? "端口不可访问" : Failure == ComScanFailure.Timeout ? "连接超时" : Failure == ComScanFailure.Unavailable ? "端口不可用" : "无法检测") : "未收到数据") : (Frames >= 2 ? "发现遥测" : "收到数据"); } }
        public string Summary { get { return Bytes > 0 && Failed ? "已收到回传，连接异常请查看详情" : Failed ? (Failure == ComScanFailure.Busy ? "端口被占用或权限不足" : Failure == ComScanFailure.Timeout ? "未能建立连接，可手动重试" : Failure == ComScanFailure.Unavailable ? "端口不存在或设备不可用" : "检测失败，查看详情") : Frames >= 2 ? "可选择连接" : Frames == 1 ? "仅收到 1 帧，建议连接确认" : Bytes > 0 ? "有回传，尚未确认遥测" : "2 秒内没有收到数据"; } }
        /// <summary>
        /// Any received byte makes the port selectable, even with no frames.
        /// </summary>
        public bool Selectable { get { return Bytes > 0; } }
    }
}
