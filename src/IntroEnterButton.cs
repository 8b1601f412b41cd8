/*
 * Builds a flat button with a hand cursor and a bold 18-point font. Its background, text, border,
 * hover and press colors come from one of two fixed palettes, picked by the light flag.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal sealed class IntroEnterButton : Button
    {
        internal IntroEnterButton(bool light)
        {
            Color accent = light ? Color.FromArgb(18, 125, 153) : Color.FromArgb(100, 216, 235);
            Color ink = light ? Color.FromArgb(18, 43, 57) : Color.FromArgb(230, 248, 248);
            Color gold = light ? Color.FromArgb(164, 117, 48) : Color.FromArgb(238, 207, 151);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold);
            BackColor = light ? Color.FromArgb(237, 242, 242) : Color.FromArgb(3, 10, 20);
            ForeColor = ink;
            FlatAppearance.BorderColor = accent;
            FlatAppearance.BorderSize = 2;
            // The hover and press tints are the accent and gold colors at alpha 48 and 96 out of
            // 255, so each one is a partly transparent version of that color.
            FlatAppearance.MouseOverBackColor = Color.FromArgb(48, accent);
            FlatAppearance.MouseDownBackColor = Color.FromArgb(96, gold);
            // Without this, visual styles may paint their own background and ignore BackColor.
            UseVisualStyleBackColor = false;
        }
    }
}
