/*
 * Label that paints itself through an optimized double buffer and repaints fully on every resize,
 * so changing text redraws without flicker.
 */
using System.Windows.Forms;
using Sys = System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    sealed class BufferedLabel : Label
    {
        public BufferedLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            UpdateStyles();
        }
    }
}
