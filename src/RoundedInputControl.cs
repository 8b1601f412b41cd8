using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Declares no members of its own, so it behaves exactly like a TextBox.
    /// </summary>
    internal sealed class RoundedInputControl : TextBox
    {
    }
}
