/*
 * Pairs a model file path with the text a drop-down shows through ToString.
 */
namespace WaterRocketGroundStation
{
    // 一个可选模型：显示文本 + 绝对路径
    internal class NnModelItem
    {
        public string Path;   // 绝对路径（用于打开）
        public string Text;   // 下拉显示文本
        public override string ToString() { return Text; }
    }
}
