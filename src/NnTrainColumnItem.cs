/*
 * Pairs a column name with the text a list shows through ToString.
 */
namespace WaterRocketGroundStation
{
    // 综合训练窗口里的一行：列名 + 显示文本
    internal class NnTrainColumnItem
    {
        public string Name;
        public string Display;
        public override string ToString() { return Display; }
    }
}
