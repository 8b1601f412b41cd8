// Stand-in for Mono's hollow System.Windows.Forms.DataVisualization (its Chart has null Legends, Titles,
// Points, AxisX, ...): a small replacement written from this program's callers. Only the members the
// ground station uses; type names, base classes and enum numbers match the framework's reference assembly.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartDashStyle { NotSet = 0, Dash = 1, DashDot = 2, DashDotDot = 3, Dot = 4, Solid = 5 }
    public enum SeriesChartType { Line = 3, FastLine = 6 }
    public enum MarkerStyle { None = 0, Circle = 2 }
    public enum Docking { Top = 0, Right = 1, Bottom = 2, Left = 3 }
    [Flags] public enum LabelAutoFitStyles { None = 0 }
    public enum LegendTableStyle { Auto = 0, Wide = 1 }
    [Flags] public enum ScrollBarButtonStyles { None = 0, SmallScroll = 1 }
    public enum ChartImageFormat { Png = 1 }

    public abstract class ChartElement : IDisposable
    {
        // Bumped whenever data or series membership changes; axes cache their automatic range against it.
        internal static int DataStamp;
        internal static readonly Font DefaultFont = new Font(FontFamily.GenericSansSerif, 8f);
        public object Tag { get; set; }
        public virtual void Dispose() { }
    }

    public abstract class ChartNamedElement : ChartElement
    {
        string name = "";
        internal Chart chart;
        public virtual string Name { get { return name; } set { name = value ?? ""; Chart.Touch(chart); } }
    }

    public abstract class ChartElementCollection<T> : Collection<T>
    {
        internal virtual Chart Owner { get { return null; } }
        void Changed() { ChartElement.DataStamp++; Chart.Touch(Owner); }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Changed(); }
        protected override void ClearItems() { base.ClearItems(); Changed(); }
    }

    public abstract class ChartNamedElementCollection<T> : ChartElementCollection<T> where T : ChartNamedElement
    {
        readonly Chart owner;
        internal ChartNamedElementCollection(Chart owner) { this.owner = owner; }
        internal override Chart Owner { get { return owner; } }
        public virtual T FindByName(string name)
        {
            foreach (T item in this) if (item.Name == name) return item;
            return null;
        }
        public T this[string name]
        {
            get
            {
                T item = FindByName(name);
                if (item == null) throw new ArgumentException("图表元素 '" + name + "' 不存在。", "name");
                return item;
            }
        }
        protected override void InsertItem(int index, T item)
        {
            if (string.IsNullOrEmpty(item.Name))   // unnamed elements get "Legend1", "Series2", ...
                for (int n = 1; ; n++) if (FindByName(typeof(T).Name + n) == null) { item.Name = typeof(T).Name + n; break; }
            item.chart = owner;
            base.InsertItem(index, item);
        }
        protected override void RemoveItem(int index) { this[index].chart = null; base.RemoveItem(index); }
        protected override void ClearItems() { foreach (T item in this) item.chart = null; base.ClearItems(); }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea> { internal ChartAreaCollection(Chart c) : base(c) { } }
    public class SeriesCollection : ChartNamedElementCollection<Series> { internal SeriesCollection(Chart c) : base(c) { } }
    public class LegendCollection : ChartNamedElementCollection<Legend> { internal LegendCollection(Chart c) : base(c) { } }
    public class TitleCollection : ChartNamedElementCollection<Title> { internal TitleCollection(Chart c) : base(c) { } }

    public class ElementPosition : ChartElement
    {
        internal bool Auto = true;
        internal ElementPosition() { }
        public ElementPosition(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; Auto = false; }
        /// <summary>
        /// Here the coordinates can be set only through the constructor, CopyFrom or SetComputed,
        /// and Auto is internal. The framework's ElementPosition has public setters for X, Y, Width
        /// and Height and a public Auto property.
        /// </summary>
        public float X { get; private set; }
        public float Y { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        // Assigning a position copies its values (one instance may be assigned to several elements).
        internal void CopyFrom(ElementPosition p)
        {
            if (p == null) { Auto = true; return; }
            X = p.X; Y = p.Y; Width = p.Width; Height = p.Height; Auto = p.Auto;
        }
        // Records the computed layout of an automatic element, in percent of the container.
        internal void SetComputed(RectangleF r, RectangleF container)
        {
            if (!Auto || container.Width <= 0 || container.Height <= 0) return;
            X = (r.X - container.X) * 100f / container.Width; Y = (r.Y - container.Y) * 100f / container.Height;
            Width = r.Width * 100f / container.Width; Height = r.Height * 100f / container.Height;
        }
        internal RectangleF Resolve(RectangleF container)
        {
            return new RectangleF(container.X + container.Width * X / 100f, container.Y + container.Height * Y / 100f,
                container.Width * Width / 100f, container.Height * Height / 100f);
        }
    }

    public class Title : ChartNamedElement
    {
        readonly ElementPosition position = new ElementPosition();
        bool visible = true;
        internal RectangleF Bounds;
        /// <summary>
        /// This Title has no parameterless constructor, unlike the framework's Title, which has
        /// one.
        /// </summary>
        public Title(string text) { Text = text; }
        public Title(string text, Docking docking, Font font, Color color) : this(text) { Docking = docking; Font = font; ForeColor = color; }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public virtual bool Visible { get { return visible; } set { visible = value; Chart.Touch(chart); } }
        public string DockedToChartArea { get; set; } = "";
        public bool IsDockedInsideChartArea { get; set; } = true;
        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); Chart.Touch(chart); } }
        public string Text { get; set; } = "";
        public Font Font { get; set; } = DefaultFont;
        public Color ForeColor { get; set; } = Color.Black;
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
        public Docking Docking { get; set; } = Docking.Top;
        public string ToolTip { get; set; } = "";
    }

    public class Legend : ChartNamedElement
    {
        readonly ElementPosition position = new ElementPosition();
        internal RectangleF Bounds;
        public Legend() { }
        public Legend(string name) { Name = name; }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public ElementPosition Position { get { return position; } set { position.CopyFrom(value); Chart.Touch(chart); } }
        public bool IsEquallySpacedItems { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsTextAutoFit { get; set; } = true;
        public int AutoFitMinFontSize { get; set; } = 7;
        public LegendTableStyle TableStyle { get; set; }
        public Color BackColor { get; set; }
        public Font Font { get; set; } = DefaultFont;
        public Color ForeColor { get; set; } = Color.Black;
        public StringAlignment Alignment { get; set; }
        public Docking Docking { get; set; } = Docking.Right;
    }

    public class DataPointCustomProperties : ChartNamedElement
    {
        internal DataPointCustomProperties() { }
        public Color Color { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public int BorderWidth { get; set; } = 1;
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; } = 5;
        public string ToolTip { get; set; } = "";
        public bool IsVisibleInLegend { get; set; } = true;
        public string LegendText { get; set; } = "";
    }

    public class Series : DataPointCustomProperties
    {
        bool enabled = true;
        string area = "";
        /// <summary>
        /// Only a constructor that takes a name exists here. The framework's Series also has a
        /// parameterless constructor.
        /// </summary>
        public Series(string name) { Name = name; Points = new DataPointCollection(this); }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public string Legend { get; set; } = "";
        public DataPointCollection Points { get; private set; }
        public bool Enabled { get { return enabled; } set { enabled = value; DataStamp++; Chart.Touch(chart); } }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;
        public string ChartArea { get { return area; } set { area = value ?? ""; DataStamp++; Chart.Touch(chart); } }
    }

    public class DataPoint : DataPointCustomProperties
    {
        /// <summary>
        /// Because this constructor is internal, points can be created only through AddXY. The
        /// framework's DataPoint has public constructors, including one that takes x and y.
        /// </summary>
        internal DataPoint(double x, double y) { XValue = x; YValues = new[] { y }; }
        public override string Name { get { return base.Name; } set { base.Name = value; } }
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : ChartElementCollection<DataPoint>
    {
        readonly Series series;
        internal DataPointCollection(Series series) { this.series = series; }
        internal override Chart Owner { get { return series.chart; } }
        public int AddXY(double xValue, double yValue) { Add(new DataPoint(xValue, yValue)); return Count - 1; }
    }

    public class Grid
    {
        internal Grid(bool enabled) { Enabled = enabled; }
        public double Interval { get; set; }
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public int LineWidth { get; set; } = 1;
        public bool Enabled { get; set; }
    }

    public class TickMark : Grid { internal TickMark() : base(true) { } }

    public class LabelStyle : ChartElement
    {
        internal LabelStyle() { }
        public Font Font { get; set; } = DefaultFont;
        public Color ForeColor { get; set; } = Color.Black;
        public int Angle { get; set; }
        public bool IsStaggered { get; set; }
        public bool TruncatedLabels { get; set; }
        public string Format { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    public class StripLine : ChartElement
    {
        public StripLine() { }
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public Color BorderColor { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public int BorderWidth { get; set; } = 1;
        public string Text { get; set; } = "";
        public Color ForeColor { get; set; } = Color.Black;
        public StringAlignment TextAlignment { get; set; } = StringAlignment.Far;
        public Font Font { get; set; } = DefaultFont;
    }

    public class StripLinesCollection : ChartElementCollection<StripLine>
    {
        readonly Axis axis;
        internal StripLinesCollection(Axis axis) { this.axis = axis; }
        internal override Chart Owner { get { return axis.Area.chart; } }
    }

    public class Cursor : IDisposable
    {
        internal Cursor() { }
        public bool AutoScroll { get; set; } = true;
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        public double Interval { get; set; } = 1;
        public double SelectionStart { get; set; } = double.NaN;
        public double SelectionEnd { get; set; } = double.NaN;
        public virtual void Dispose() { }
    }

    public class AxisScrollBar : IDisposable
    {
        internal AxisScrollBar() { }
        public Color BackColor { get; set; } = Color.White;
        public Color ButtonColor { get; set; } = Color.LightGray;
        public Color LineColor { get; set; } = Color.Black;
        public ScrollBarButtonStyles ButtonStyle { get; set; } = ScrollBarButtonStyles.SmallScroll;
        public bool Enabled { get; set; } = true;
        public bool IsPositionedInside { get; set; } = true;
        public double Size { get; set; } = 14;
        public virtual void Dispose() { }
    }

    public class HitTestResult
    {
        internal HitTestResult(object o) { Object = o; }
        public object Object { get; set; }
    }

    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(Axis axis) { Axis = axis; }
        public Axis Axis { get; private set; }
        public ChartArea ChartArea { get { return Axis.Area; } }
    }

    public class ChartGraphics : ChartElement
    {
        internal ChartGraphics(Graphics g) { Graphics = g; }
        public Graphics Graphics { get; set; }
    }

    public class ChartPaintEventArgs : EventArgs
    {
        internal ChartPaintEventArgs(object element, ChartGraphics graphics) { ChartElement = element; ChartGraphics = graphics; }
        public object ChartElement { get; private set; }
        public ChartGraphics ChartGraphics { get; private set; }
    }
}
