/*
 * Static palette of fixed colors for a light look and a dark look, with many entries paired as
 * Light and Dark variants of the same role. Every three-argument FromArgb entry is fully opaque;
 * only the two Readout backgrounds carry their own alpha.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    static class ThemePalette
    {
        /// <summary>
        /// The page backgrounds sit at the extremes of brightness: PageBgLight has max 250 and min
        /// 246, so Color.GetBrightness gives 248/255 ≈ 0.97, while PageBgDark gives (25 + 4) / 2 /
        /// 255 ≈ 0.06.
        /// </summary>
        public static readonly Color PageBgSmoothLight = Color.FromArgb(0xF4, 0xF7, 0xF9);
        public static readonly Color PageBgSmoothDark = Color.FromArgb(0x03, 0x0F, 0x18);
        public static readonly Color PageBgLight = Color.FromArgb(0xF6, 0xF8, 0xFA);
        public static readonly Color PageBgDark = Color.FromArgb(0x04, 0x0E, 0x19);
        /// <summary>
        /// The Init entries form a mid-dark set of their own; PanelInit gives brightness (54 + 27)
        /// / 2 / 255 ≈ 0.16, below the 0.5 threshold that TelemetryStatusLabel uses for its border.
        /// </summary>
        public static readonly Color PageBgInit = Color.FromArgb(0x11, 0x1B, 0x26);
        public static readonly Color PanelInit = Color.FromArgb(0x1B, 0x28, 0x36);
        public static readonly Color PanelSmoothDark = Color.FromArgb(0x08, 0x1F, 0x2D);
        public static readonly Color PanelDark = Color.FromArgb(0x09, 0x1D, 0x2F);
        public static readonly Color AccentInit = Color.FromArgb(0x43, 0xA0, 0xCD);
        public static readonly Color AccentLight = Color.FromArgb(0x00, 0x70, 0x99);
        public static readonly Color AccentClassicLight = Color.FromArgb(0x00, 0x4E, 0x74);
        /// <summary>
        /// AccentBrightDark has the same value as the first SeriesDark entry, so changing one does
        /// not carry over to the other.
        /// </summary>
        public static readonly Color AccentBrightDark = Color.FromArgb(0x37, 0xE1, 0xFF);
        public static readonly Color AccentClassicDark = Color.FromArgb(0x2D, 0xD8, 0xFF);
        public static readonly Color TextOnLight = Color.FromArgb(0x0A, 0x1C, 0x28);
        public static readonly Color MutedLight = Color.FromArgb(0x46, 0x5B, 0x68);
        public static readonly Color MutedDark = Color.FromArgb(0x9B, 0xB7, 0xC6);
        /// <summary>
        /// Success has only a dark variant, and GridBgDark, GridHeaderBgDark and the button colors
        /// below are dark-only too.
        /// </summary>
        public static readonly Color SuccessDark = Color.FromArgb(0x56, 0xE2, 0xBA);
        public static readonly Color WarnDark = Color.FromArgb(0xFF, 0xB0, 0x46);
        public static readonly Color WarnLight = Color.FromArgb(0xAE, 0x4E, 0x00);
        public static readonly Color GridBgDark = Color.FromArgb(0x08, 0x18, 0x28);
        public static readonly Color GridHeaderBgDark = Color.FromArgb(0x12, 0x43, 0x5E);
        public static readonly Color ButtonBgDark = Color.FromArgb(0x0C, 0x36, 0x52);
        public static readonly Color ButtonBorderDark = Color.FromArgb(0x23, 0xAE, 0xD6);
        public static readonly Color ButtonHoverDark = Color.FromArgb(0x12, 0x52, 0x73);
        public static readonly Color ButtonDownDark = Color.FromArgb(0x0C, 0x70, 0x8E);
        /// <summary>
        /// Both arrays hold six entries, and entries at the same index share a similar hue: darker
        /// on the light side and brighter on the dark side.
        /// </summary>
        public static readonly Color[] SeriesLight = { Color.FromArgb(0x00,0x69,0x8F), Color.FromArgb(0xB8,0x56,0x12), Color.FromArgb(0x16,0x80,0x4B), Color.FromArgb(0x8A,0x3B,0x8F), Color.FromArgb(0x92,0x70,0x00), Color.FromArgb(0x4A,0x5D,0xB5) };
        public static readonly Color[] SeriesDark = { Color.FromArgb(0x37,0xE1,0xFF), Color.FromArgb(0xFF,0xA0,0x4B), Color.FromArgb(0x49,0xE0,0x98), Color.FromArgb(0xFF,0x74,0xD4), Color.FromArgb(0xFF,0xE0,0x6A), Color.FromArgb(0x9F,0xA8,0xFF) };
        public static readonly Color NavFillSelLight = Color.FromArgb(0xE7, 0xED, 0xF1);
        public static readonly Color NavFillSelDark = Color.FromArgb(0x0C, 0x2A, 0x3A);
        /// <summary>
        /// NavFillDark has no light counterpart, unlike the selected fill.
        /// </summary>
        public static readonly Color NavFillDark = Color.FromArgb(0x06, 0x19, 0x25);
        public static readonly Color NavTextDark = Color.FromArgb(0xDC, 0xF0, 0xF8);
        public static readonly Color NavTextLight = Color.FromArgb(0x0A, 0x22, 0x31);
        public static readonly Color NavTextMutedLight = Color.FromArgb(0x3D, 0x4F, 0x5A);
        public static readonly Color NavTextMutedDark = Color.FromArgb(0x91, 0xAE, 0xBE);
        public static readonly Color NavMarkerLight = Color.FromArgb(0xC4, 0xD0, 0xD6);
        public static readonly Color NavMarkerDark = Color.FromArgb(0x1A, 0x3D, 0x4D);
        public static readonly Color AccentHoverLight = Color.FromArgb(0x00, 0x69, 0x97);
        public static readonly Color AccentHoverDark = Color.FromArgb(0x3C, 0xDC, 0xF6);
        /// <summary>
        /// Both toast backgrounds stay below 0.5 brightness: (118 + 15) / 2 / 255 ≈ 0.26 and (132 +
        /// 12) / 2 / 255 ≈ 0.28.
        /// </summary>
        public static readonly Color ToastBgLight = Color.FromArgb(0x0F, 0x76, 0x66);
        public static readonly Color ToastBgDark = Color.FromArgb(0x0C, 0x70, 0x84);
        public static readonly Color ScrollBarBgLight = Color.FromArgb(0xE2, 0xEB, 0xF0);
        public static readonly Color ScrollBarBgDark = Color.FromArgb(0x09, 0x28, 0x35);
        public static readonly Color ScrollBarLineLight = Color.FromArgb(0xAE, 0xC3, 0xCD);
        public static readonly Color ScrollBarLineDark = Color.FromArgb(0x19, 0x58, 0x6C);
        public static readonly Color GridLineFaintLight = Color.FromArgb(0xDA, 0xE2, 0xE7);
        public static readonly Color GridLineFaintDark = Color.FromArgb(0x12, 0x32, 0x46);
        /// <summary>
        /// The four-argument FromArgb takes alpha first, so these backgrounds are slightly
        /// translucent, at 238 and 232 out of 255.
        /// </summary>
        public static readonly Color ReadoutBgLight = Color.FromArgb(0xEE, 0xFF, 0xFF, 0xFF);
        public static readonly Color ReadoutBgDark = Color.FromArgb(0xE8, 0x03, 0x14, 0x1F);
        /// <summary>
        /// ReadoutBorder has only a light variant.
        /// </summary>
        public static readonly Color ReadoutBorderLight = Color.FromArgb(0x00, 0x5C, 0x7E);
        public static readonly Color ReadoutTextLight = Color.FromArgb(0x0C, 0x20, 0x2C);
        public static readonly Color ReadoutTextDark = Color.FromArgb(0xEB, 0xF9, 0xFD);
        public static readonly Color TabStripeLight = Color.FromArgb(0x70, 0x84, 0x8F);
        public static readonly Color TabStripeDark = Color.FromArgb(0x25, 0x4C, 0x62);
        public static readonly Color TabTextLight = Color.FromArgb(0x14, 0x2A, 0x37);
        public static readonly Color MetricTabSelLight = Color.FromArgb(0xD8, 0xEB, 0xF2);
        public static readonly Color MetricTabSelDark = Color.FromArgb(0x0A, 0x55, 0x6F);
        public static readonly Color MetricTabDark = Color.FromArgb(0x07, 0x23, 0x31);
        public static readonly Color MetricTabTextLight = Color.FromArgb(0x19, 0x2D, 0x38);
        public static readonly Color MetricTabTextDark = Color.FromArgb(0xE0, 0xF4, 0xFA);
        /// <summary>
        /// TelemetryStatusLabel draws its border in DimmedTextLight whenever its background
        /// brightness exceeds 0.5.
        /// </summary>
        public static readonly Color DimmedTextLight = Color.FromArgb(0x52, 0x65, 0x71);
        public static readonly Color DimmedTextDark = Color.FromArgb(0x84, 0x9E, 0xAD);
    }
}
