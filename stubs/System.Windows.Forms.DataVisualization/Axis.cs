// Stand-in for Mono's hollow System.Windows.Forms.DataVisualization: chart areas, axes (automatic range,
// value <-> pixel mapping, ticks and labels) and the zoom/scroll view, written from this program's callers.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class ChartArea : ChartNamedElement
    {
        readonly ElementPosition position = new ElementPosition(), inner = new ElementPosition();
        bool visible = true;
        internal RectangleF Outer, Plot;   // pixels, from the latest layout

        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, true); AxisY = new Axis(this, false);
            CursorX = new Cursor(); CursorY = new Cursor();
        }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Color BackColor { get; set; }
        public Cursor CursorX { get; private set; }
        public Cursor CursorY { get; private set; }
        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); Chart.Touch(chart); } }
        public ElementPosition InnerPlotPosition { get { return inner; } set { inner.CopyFrom(value); Chart.Touch(chart); } }
        public virtual bool Visible { get { return visible; } set { visible = value; Chart.Touch(chart); } }

        // Enabled series drawn in this area (an empty Series.ChartArea means the first area).
        internal IEnumerable<Series> DrawnSeries()
        {
            if (chart == null) yield break;
            foreach (Series s in chart.Series)
                if (s.Enabled && (s.ChartArea == Name || (s.ChartArea.Length == 0 && chart.ChartAreas.Count > 0 && chart.ChartAreas[0] == this)))
                    yield return s;
        }
    }

    public class Axis : ChartNamedElement
    {
        double minimum = double.NaN, maximum = double.NaN, interval;
        int cacheStamp = -1; double autoMin, autoMax;
        bool margin = true;
        internal readonly ChartArea Area;
        internal readonly bool IsX;

        internal Axis(ChartArea area, bool isX)
        {
            Area = area; IsX = isX;
            Name = isX ? "X axis" : "Y axis";
            MajorGrid = new Grid(true); MinorGrid = new Grid(false); MajorTickMark = new TickMark();
            LabelStyle = new LabelStyle(); StripLines = new StripLinesCollection(this);
            ScaleView = new AxisScaleView(this); ScrollBar = new AxisScrollBar();
        }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public AxisScaleView ScaleView { get; private set; }
        public AxisScrollBar ScrollBar { get; private set; }
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public Color TitleForeColor { get; set; } = Color.Black;
        public Font TitleFont { get; set; } = DefaultFont;
        public string Title { get; set; } = "";
        public Grid MajorGrid { get; private set; }
        public Grid MinorGrid { get; private set; }
        public TickMark MajorTickMark { get; private set; }
        public LabelStyle LabelStyle { get; private set; }
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
        public StripLinesCollection StripLines { get; private set; }
        public bool IsLabelAutoFit { get; set; } = true;
        public bool IsMarginVisible { get { return margin; } set { margin = value; cacheStamp = -1; } }
        public double Interval { get { return interval; } set { interval = double.IsNaN(value) ? 0 : value; } }
        public double IntervalOffset { get; set; }

        // Reading back an automatic bound gives the range computed from the enabled series.
        public double Minimum { get { double lo, hi; GetRange(out lo, out hi); return lo; } set { minimum = value; Chart.Touch(Area.chart); } }
        public double Maximum { get { double lo, hi; GetRange(out lo, out hi); return hi; } set { maximum = value; Chart.Touch(Area.chart); } }

        // 1, 2 or 5 times a power of ten: at least raw, or (nearest) the closest one on a log scale.
        internal static double NiceStep(double raw, bool nearest = false)
        {
            if (!(raw > 0) || double.IsInfinity(raw)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / p;
            if (nearest) return (f < 1.414 ? 1 : f < 3.162 ? 2 : f < 7.071 ? 5 : 10) * p;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * p;
        }

        internal void GetRange(out double lo, out double hi)
        {
            lo = minimum; hi = maximum;
            if (!double.IsNaN(lo) && !double.IsNaN(hi) && hi > lo) return;
            if (cacheStamp != DataStamp)
            {
                double dmin = double.PositiveInfinity, dmax = double.NegativeInfinity;
                foreach (Series s in Area.DrawnSeries())
                    foreach (DataPoint p in s.Points)
                    {
                        double v = IsX ? p.XValue : (p.YValues.Length > 0 ? p.YValues[0] : double.NaN);
                        if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                        if (v < dmin) dmin = v;
                        if (v > dmax) dmax = v;
                    }
                if (dmin > dmax) { dmin = 0; dmax = 1; }
                if (!IsX) { if (dmin > 0) dmin = 0; else if (dmax < 0) dmax = 0; }   // value axis starts from zero
                if (dmax <= dmin) dmax = dmin + 1;
                if (!IsX || IsMarginVisible)
                {
                    double step = NiceStep((dmax - dmin) / 8);
                    dmin = Math.Floor(dmin / step) * step; dmax = Math.Ceiling(dmax / step) * step;
                }
                autoMin = dmin; autoMax = dmax; cacheStamp = DataStamp;
            }
            bool fixedLo = !double.IsNaN(lo), fixedHi = !double.IsNaN(hi);
            if (!fixedLo) lo = autoMin;
            if (!fixedHi) hi = autoMax;
            if (hi <= lo)
            {
                double span = Math.Max(autoMax - autoMin, 1e-9);
                if (fixedLo && !fixedHi) hi = lo + span; else lo = hi - span;
            }
        }

        // The zoomed view keeps its size and is moved inside the axis range.
        internal void GetView(out double a, out double b)
        {
            double lo, hi; GetRange(out lo, out hi);
            if (!ScaleView.IsZoomed) { a = lo; b = hi; return; }
            double size = Math.Min(ScaleView.Size, hi - lo);
            a = Math.Max(lo, Math.Min(hi - size, ScaleView.Position)); b = a + size;
        }
        internal double ViewMin { get { double a, b; GetView(out a, out b); return a; } }
        internal double ViewMax { get { double a, b; GetView(out a, out b); return b; } }

        // Pixel mapping over the current view of this axis, in chart client coordinates.
        internal double ToPixel(double v, RectangleF plot, double vmin, double vmax)
        {
            double f = (v - vmin) / (vmax - vmin);
            return IsX ? plot.Left + f * plot.Width : plot.Bottom - f * plot.Height;
        }
        internal double FromPixel(double px, RectangleF plot, double vmin, double vmax)
        {
            double f = IsX ? (px - plot.Left) / plot.Width : (plot.Bottom - px) / plot.Height;
            return vmin + f * (vmax - vmin);
        }
        internal double PixelOf(double v) { return ToPixel(v, Area.Plot, ViewMin, ViewMax); }
        internal double ValueAt(double px) { return FromPixel(px, Area.Plot, ViewMin, ViewMax); }
        public double ValueToPixelPosition(double axisValue) { return ToPixel(axisValue, PlotForMapping(), ViewMin, ViewMax); }
        public double PixelPositionToValue(double position) { return FromPixel(position, PlotForMapping(), ViewMin, ViewMax); }
        RectangleF PlotForMapping()
        {
            if (Area.chart == null) throw new InvalidOperationException("图表区域尚未加入图表。");
            Area.chart.EnsureLayout(Area);
            return Area.Plot;
        }

        // Major interval: the set one, or a readable automatic step for the given plot length.
        internal double StepFor(float pixels, double vmin, double vmax)
        {
            double span = vmax - vmin;
            if (interval > 0 && span / interval <= 1000) return interval;
            return NiceStep(span / Math.Max(2, pixels / (IsX ? 90f : 45f)), true);
        }
        // Tick values from a set minimum (else from zero) plus offset, limited to the visible range.
        internal List<double> Ticks(double step, double vmin, double vmax)
        {
            var list = new List<double>();
            if (!(step > 0) || !(vmax > vmin)) return list;
            double origin = (double.IsNaN(minimum) ? 0 : minimum) + IntervalOffset, eps = step * 1e-7;
            for (double k = Math.Ceiling((vmin - origin - eps) / step); list.Count < 2000; k++)
            {
                double v = origin + k * step;
                if (v > vmax + eps) break;
                if (Math.Abs(v) < eps) v = 0;
                list.Add(v);
            }
            return list;
        }
        internal string Label(double v)
        {
            string f = LabelStyle.Format;
            if (string.IsNullOrEmpty(f)) return Math.Round(v, 10).ToString("G", CultureInfo.CurrentCulture);
            try { return v.ToString(f, CultureInfo.CurrentCulture); } catch (FormatException) { return v.ToString(CultureInfo.CurrentCulture); }
        }
    }

    public class AxisScaleView
    {
        readonly Axis axis;
        readonly Stack<double[]> history = new Stack<double[]>();
        /// <summary>
        /// Size is an internal field in this stub, whereas the library exposes it as a public
        /// settable property.
        /// </summary>
        internal double Size = double.NaN;
        internal AxisScaleView(Axis axis) { this.axis = axis; Position = double.NaN; }

        /// <summary>
        /// Position has a private setter in this stub, unlike the library, where it can be set
        /// directly. Here it changes only through Zoom, Scroll and ZoomReset.
        /// </summary>
        public double Position { get; private set; }
        public bool Zoomable { get; set; } = true;
        public bool IsZoomed { get { return !double.IsNaN(Size) && Size > 0 && !double.IsNaN(Position); } }
        public double ViewMinimum { get { return axis.ViewMin; } }
        public double ViewMaximum { get { return axis.ViewMax; } }

        void Set(double position, double size) { Position = position; Size = size; Chart.Touch(axis.Area.chart); }
        public void Zoom(double viewStart, double viewEnd)
        {
            if (double.IsNaN(viewStart) || double.IsNaN(viewEnd) || viewEnd <= viewStart) return;
            Set(viewStart, viewEnd - viewStart);
        }
        // User zoom keeps the previous view so ZoomReset(1) can return to it.
        internal void UserZoom(double viewStart, double viewEnd)
        {
            history.Push(new[] { Position, Size });
            Zoom(viewStart, viewEnd);
        }
        // Keeps the view size and moves its start, within the axis range.
        public void Scroll(double newPosition)
        {
            if (!IsZoomed || double.IsNaN(newPosition)) return;
            double lo, hi; axis.GetRange(out lo, out hi);
            Set(Math.Max(lo, Math.Min(hi - Size, newPosition)), Size);
        }
        // 0 restores the unzoomed view; n undoes n user zoom steps.
        public void ZoomReset(int numberOfViews)
        {
            double[] state = { double.NaN, double.NaN };
            if (numberOfViews <= 0) history.Clear();
            else for (int i = 0; i < numberOfViews && history.Count > 0; i++) state = history.Pop();
            Set(state[0], state[1]);
        }
    }
}
