/*
 * Holds a button's resting, current and target colours and its hover flag.
 */
using System.Windows.Forms;
using System.Drawing;
namespace WaterRocketGroundStation {
internal sealed class ButtonMotionState {
    public Color Resting, Current, Target;
    public bool Hovered;
}
}
