namespace WaterRocketGroundStation
{
    // 一个可选数据集（[路径] + 描述）
    internal class NnDatasetItem
    {
        public string Path;     // CSV 绝对路径
        public string Text;     // 显示文本
        public bool Shared;     // 来自共享目录
        /// <summary>
        /// ToString returns Text so a list control shows the description instead of the path.
        /// </summary>
        public override string ToString() { return Text; }
    }

    // 一次 CSV 导入的结果
    internal class NnCsvImportResult
    {
        public string Name; public int Rows;
    }
}
