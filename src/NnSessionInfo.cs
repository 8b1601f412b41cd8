/*
 * Holds the mutable state of one modelling session: directory, name, training status, log,
 * progress and process handle, plus the settings and counters of a data collection. Its only
 * behaviour is ToString, which builds the list text from Name, State, Progress and Packed. Other
 * code reads and writes the fields directly.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace WaterRocketGroundStation
{
    // 一个建模会话：数据采集、训练进程与状态
    internal class NnSessionInfo
    {
        public string Dir;
        public string Name;
        public string State = "未训练";
        public string LogText = "";
        public bool Packed;
        public double Progress;
        public Process TrainProcess;
        public bool Interrupted;            // 用户主动中止
        public bool HasModel;               // 训练过程中产出了模型，可中断继续
        public bool Collecting;             // 正在采集
        public System.IO.StreamWriter CollectWriter;   // 采集数据流（保持打开，逐行写入）
        public string CollectCsvPath = "";
        public string CollectMetaPath = "";
        public double StartT = double.NaN;
        /// <summary>
        /// Negative infinity is smaller than any real T, so the first frame's T always compares
        /// greater.
        /// </summary>
        public double LastT = double.NegativeInfinity;   // 全程去重：同一帧 T
        public double Hz = 20;
        public double LinkT0 = double.NaN;  // 首条遥测到达时刻
        public string[] CollectInputs = new string[0];
        public string[] CollectOutputs = new string[0];
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> CollectConstants = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> CollectOutputConsts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
        public System.Collections.Generic.List<string> InputSel = new System.Collections.Generic.List<string>();   // 采该行的那些【输入】
        public System.Collections.Generic.List<string> OutputSel = new System.Collections.Generic.List<string>();  // 采该行的那些【输出】
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> CustomConsts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();  // 其他常量
        public double CollectHz = 20;
        /// <summary>
        /// A long counts received frames, while FramesWritten is an int counting frames actually
        /// written to the CSV.
        /// </summary>
        public long LinkFrames;          // 收到的遥测帧数
        public int FramesWritten;      // 写入 CSV 的帧数
        public string DatasetName = "";    // 训练数据集名

        public override string ToString()
        {
            // The percentage appears only while State equals "训练中". Progress is capped at 100 and
            // truncated, so 57.9 shows " 57%" and 130 shows " 100%".
            string pct = State == "训练中" ? " " + (int)Math.Min(100.0, Progress) + "%" : "";
            return Name + "  |  " + State + pct + (Packed ? "  ●已打包" : "");
        }
    }
}
