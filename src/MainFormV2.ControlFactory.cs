/*
 * Supplies the form's theme-aware colours and the small factories that build its labels, number
 * inputs and buttons. Each colour property checks lightThemeActive when it is read, so controls
 * that read them after a theme switch get the new palette. Buttons made by B go through
 * ConfigureReadableButton, which records their design font size and hooks FitButtonText to text
 * and size changes. FitButtonText then scales that font to the window size and grows the button to
 * fit. The rest resolves file paths and derives chart area and series names for the multi-tee
 * comparison view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
  public partial class MainFormV2 : StationForm
  {
    Color TextPrimary { get { return lightThemeActive ? ThemePalette.TextOnLight : Color.White; } }
    Color MutedText { get { return lightThemeActive ? ThemePalette.MutedLight : ThemePalette.MutedDark; } }
    Color AccentBright { get { return lightThemeActive ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark; } }
    Color WarnOrange { get { return lightThemeActive ? ThemePalette.WarnLight : ThemePalette.WarnDark; } }
    Color AccentHover { get { return lightThemeActive ? ThemePalette.AccentHoverLight : ThemePalette.AccentHoverDark; } }
    Color ToastBg { get { return lightThemeActive ? ThemePalette.ToastBgLight : ThemePalette.ToastBgDark; } }
    Color ScrollBarBg { get { return lightThemeActive ? ThemePalette.ScrollBarBgLight : ThemePalette.ScrollBarBgDark; } }
    Color ScrollBarLine { get { return lightThemeActive ? ThemePalette.ScrollBarLineLight : ThemePalette.ScrollBarLineDark; } }
    Color GridLineFaint { get { return lightThemeActive ? ThemePalette.GridLineFaintLight : ThemePalette.GridLineFaintDark; } }
    Color ReadoutBg { get { return lightThemeActive ? ThemePalette.ReadoutBgLight : ThemePalette.ReadoutBgDark; } }
    Color ReadoutBorder { get { return lightThemeActive ? ThemePalette.ReadoutBorderLight : ThemePalette.AccentBrightDark; } }
    Color ReadoutText { get { return lightThemeActive ? ThemePalette.ReadoutTextLight : ThemePalette.ReadoutTextDark; } }
    Color TabStripe { get { return lightThemeActive ? ThemePalette.TabStripeLight : ThemePalette.TabStripeDark; } }
    /// <summary>
    /// In the dark theme the tab text is derived from cyan darkened by 12 percent, not taken from
    /// the palette.
    /// </summary>
    Color TabText { get { return lightThemeActive ? ThemePalette.TabTextLight : ControlPaint.Dark(cyan, .12F); } }
    Color MetricTabText { get { return lightThemeActive ? ThemePalette.MetricTabTextLight : ThemePalette.MetricTabTextDark; } }
    Color DimmedText { get { return lightThemeActive ? ThemePalette.DimmedTextLight : ThemePalette.DimmedTextDark; } }
    Color HintText { get { return lightThemeActive ? ThemePalette.MutedLight : Color.Silver; } }
    Color NavTextMuted { get { return lightThemeActive ? ThemePalette.NavTextMutedLight : ThemePalette.NavTextMutedDark; } }
    Color NavMarker { get { return lightThemeActive ? ThemePalette.NavMarkerLight : ThemePalette.NavMarkerDark; } }
    /// <summary>
    /// In the light theme the selected item fills with white and unselected items use the light
    /// selection colour.
    /// </summary>
    Color NavFill(bool selected)
    {
      if (!lightThemeActive) return selected ? ThemePalette.NavFillSelDark : ThemePalette.NavFillDark;
      return selected ? Color.White : ThemePalette.NavFillSelLight;
    }
    /// <summary>
    /// In the light theme it is the unselected metric tab that gets plain white.
    /// </summary>
    Color MetricTabBack(bool selected)
    {
      if (!lightThemeActive) return selected ? ThemePalette.MetricTabSelDark : ThemePalette.MetricTabDark;
      return selected ? ThemePalette.MetricTabSelLight : Color.White;
    }
    /// <summary>
    /// Calls Finish on both page curtains and on every tab transition so that none is left
    /// part-way.
    /// </summary>
    void FinishPageTransitions()
    {
      pageTransitionCurtain.Finish(); pageTransitionSpare.Finish();
      foreach (TabTransitionState state in tabTransitions.Values) state.Finish();
    }
    int MultiTeeOuterHeight { get { return 400; } }
    int MultiTeePlotHeight { get { return 304; } }
    /// <summary>
    /// Keeps storage.conf in the same folder as the naming config, so a naming file at a\b\x.conf
    /// gives a\b\storage.conf.
    /// </summary>
    string StorageConfigPath
    {
      get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(namingConfigPath), "storage.conf"); }
    }
    /// <summary>
    /// Mode index 2 of waveMode is multi-tee and index 1 is single-quantity compare.
    /// </summary>
    bool IsMultiTeeMode { get { return waveMode.SelectedIndex == 2; } }
    bool IsSingleQuantityCompareMode { get { return waveMode.SelectedIndex == 1; } }
    /// <summary>
    /// Area and series names share the item's ChartKey. MultiArea returns null both for a null item
    /// and when no area with that name exists yet.
    /// </summary>
    string MultiAreaName(TeeComparisonWave item) { return "MultiTeeArea_" + item.ChartKey; }
    string MultiSeriesPrefix(TeeComparisonWave item) { return "MultiTeeSeries_" + item.ChartKey + "_"; }
    ChartArea MultiArea(TeeComparisonWave item) { return item == null ? null : waveChart.ChartAreas.FindByName(MultiAreaName(item)); }
    /// <summary>
    /// Font size is size + 1 with a floor of 10.5, and it turns bold from 12 up: size 9 gives 10.5
    /// regular, size 12 gives 13 bold.
    /// </summary>
    static Label L(string text, float size, Color color)
    {
      return new Label { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Microsoft YaHei UI", Math.Max(10.5f, size + 1), size >= 12 ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
    }
    /// <summary>
    /// Same sizing rules as L, but builds a BufferedLabel.
    /// </summary>
    static Label BL(string text, float size, Color color)
    {
      return new BufferedLabel { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Microsoft YaHei UI", Math.Max(10.5f, size + 1), size >= 12 ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
    }
    /// <summary>
    /// The initializer sets Minimum and Maximum before Value, and value must lie inside that range
    /// or NumericUpDown throws. This one shows one decimal place and steps by 0.5.
    /// </summary>
    static NumericUpDown N(decimal value, decimal min, decimal max)
    {
      return new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = 1, Increment = .5m, Width = 86 };
    }
    static NumericUpDown D(decimal value, decimal min, decimal max, decimal increment, int places = 0)
    {
      return new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = places, Increment = increment, Width = 112 };
    }
    /// <summary>
    /// Joins parts under the base directory's 运行组件 folder and returns that path if it exists as a
    /// file or folder. Otherwise it returns the same parts under 代码 without checking that they
    /// exist.
    /// </summary>
    string RuntimeComponentPath(params string[] parts)
    {
      string root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "运行组件");
      string path = System.Linq.Enumerable.Aggregate(parts, root, System.IO.Path.Combine);
      if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) return path;
      return System.Linq.Enumerable.Aggregate(parts, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "代码"), System.IO.Path.Combine);
    }
    /// <summary>
    /// A null action is allowed and leaves the button with no Click handler.
    /// </summary>
    Button B(string text, EventHandler action)
    {
      Button b = new Button {
        Text = text, Height = 46, FlatStyle = FlatStyle.Flat,
        BackColor = ThemePalette.ButtonBgDark, ForeColor = Color.FromArgb(232, 248, 255),
        Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold), Margin = new Padding(5),
        Padding = new Padding(10, 0, 10, 1), TextAlign = ContentAlignment.MiddleCenter,
        Cursor = Cursors.Hand, UseVisualStyleBackColor = false, UseMnemonic = false, AutoEllipsis = false,
        AccessibleDescription = "button-state:normal"
      };
      b.FlatAppearance.BorderColor = ThemePalette.ButtonBorderDark;
      b.FlatAppearance.BorderSize = 1;
      b.FlatAppearance.MouseOverBackColor = ThemePalette.ButtonHoverDark;
      b.FlatAppearance.MouseDownBackColor = ThemePalette.ButtonDownDark;
      // ConfigureReadableButton resets BorderSize to 0 and paints its own border, so the border
      // size set above does not stay.
      ConfigureReadableButton(b);
      if (action != null) b.Click += action;
      return b;
    }
    void ConfigureReadableButton(Button button)
    {
      // The design-size dictionary doubles as the configured-once guard: a second call for the
      // same button adds no further handlers.
      if (button == null || buttonDesignFontSizes.ContainsKey(button)) return;
      button.UseMnemonic = false;
      button.AutoEllipsis = false;
      // TopLeft is the default, so it is read as unset and replaced by centre alignment; any other
      // explicit alignment is kept.
      button.TextAlign = button.TextAlign == ContentAlignment.TopLeft ? ContentAlignment.MiddleCenter : button.TextAlign;
      buttonDesignFontSizes[button] = button.Font.Size;
      button.TextChanged += delegate { FitButtonText(button); };
      button.SizeChanged += delegate { FitButtonText(button); };
      button.FlatAppearance.BorderSize = 0;
      // Draws a 2.5 px frame inset by 2 px in the border colour. Disabled buttons get a faded fore
      // colour with alpha 90 instead. Buttons tagged settings-button and those under 2 px are
      // skipped.
      button.Paint += delegate(object sender, PaintEventArgs e) {
        Button owner = (Button)sender;
        if (Convert.ToString(owner.Tag) == "settings-button") return;
        if (owner.ClientSize.Width < 2 || owner.ClientSize.Height < 2) return;
        Color color = owner.Enabled ? owner.FlatAppearance.BorderColor : Color.FromArgb(90, owner.ForeColor);
        using (Pen pen = new Pen(color, 2.5F)) e.Graphics.DrawRectangle(pen, 2, 2, owner.ClientSize.Width - 5, owner.ClientSize.Height - 5);
      };
    }
    static void EnableControlDoubleBuffer(Control control)
    {
      if (control == null) return;
      try {
        // DoubleBuffered is a protected property of Control, so it is set through reflection, and
        // any failure is ignored.
        var property = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        if (property != null) property.SetValue(control, true, null);
      } catch (Exception) { }
    }
    void FitButtonText(Button button)
    {
      if (button == null || button.IsDisposed || button.ClientSize.Width < 24 || button.ClientSize.Height < 20 || string.IsNullOrWhiteSpace(button.Text)) return;
      // Any fit already in progress blocks every other call. Setting Font or Width below raises
      // SizeChanged, which would otherwise re-enter this method.
      if (fittingButtons.Count > 0) return;
      // Scale is 0.96 below 1500x860, 1.00 above it, and 1.04 from 2200 px wide. A design size of
      // 11.5 therefore gives 11.04 at 1280x720 and 11.5 at 1600x900.
      float scale = ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 1.04F : 1.00F) : .96F;
      float design;
      if (!buttonDesignFontSizes.TryGetValue(button, out design)) design = button.Font.Size;
      FlowLayoutPanel flow = button.Parent as FlowLayoutPanel;
      int flowWidth = flow == null ? 0 : flow.ClientSize.Width - flow.Padding.Horizontal;
      ButtonFitState state;
      // Returns early when text, size, font, padding, scale, design size, flow width and dock all
      // match the last completed fit.
      if (buttonFitStates.TryGetValue(button, out state) && state.Text == button.Text && state.Size == button.ClientSize && state.Font.Equals(button.Font) && state.Padding == button.Padding && state.Scale == scale && state.Design == design && state.FlowWidth == flowWidth && state.Dock == button.Dock) return;
      if (!fittingButtons.Add(button)) return;
      try {
        if (!buttonDesignFontSizes.TryGetValue(button, out design)) design = button.Font.Size;
        float scaleThisPass = ClientSize.Width >= 1500 && ClientSize.Height >= 860 ? (ClientSize.Width >= 2200 ? 1.04F : 1.00F) : .96F;
        float target = design * scaleThisPass;
        if (Math.Abs(button.Font.Size - target) > 0.1F) button.Font = new Font(button.Font.FontFamily, target, button.Font.Style);
        using (Font font = new Font(button.Font.FontFamily, target, button.Font.Style)) {
          int width = 0, height = 0;
          // Width is the widest line and height is the sum of the line heights. Required size adds
          // padding plus 12 px across and 8 px down.
          foreach (string line in button.Text.Replace("\r", "").Split('\n')) {
            Size size = TextRenderer.MeasureText(line, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            width = Math.Max(width, size.Width);
            height += size.Height;
          }
          int requiredWidth = width + button.Padding.Horizontal + 12;
          int requiredHeight = height + button.Padding.Vertical + 8;
          FlowLayoutPanel strip = button.Parent as FlowLayoutPanel;
          if (requiredWidth > button.ClientSize.Width && button.Dock == DockStyle.None) {
            // Only undocked buttons widen. Inside a flow strip the width is capped at the strip's
            // inner width less margins and 4 px, but never drops below the current width.
            int maximum = strip == null ? requiredWidth : Math.Max(button.Width, strip.ClientSize.Width - strip.Padding.Horizontal - button.Margin.Horizontal - 4);
            button.Width = Math.Min(requiredWidth, maximum);
          }
          // Height grows only for undocked buttons in a flow strip, and never past 56 px.
          if (requiredHeight > button.ClientSize.Height && strip != null && button.Dock == DockStyle.None) button.Height = Math.Min(56, requiredHeight);
        }
        FitTextToBounds(button, 8.5F, 8, 4);
      } finally {
        fittingButtons.Remove(button);
        // Saved in finally with the post-fit size, so later events that change nothing hit the
        // cache check and skip the work.
        if (!button.IsDisposed) buttonFitStates[button] = new ButtonFitState { Text = button.Text, Size = button.ClientSize, Font = button.Font, Padding = button.Padding, Scale = scale, Design = design, FlowWidth = flowWidth, Dock = button.Dock };
      }
    }
    void ShowLargeMessage(string title, string message)
    {
      // Sets the theme flag before the box is shown so it opens in the current theme.
      StationMessageBox.Light = lightThemeActive;
      StationMessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }
    Label Caption(string text) { return new Label { Text = text, ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11), AutoSize = true, Margin = new Padding(4, 9, 4, 3) }; }
    /// <summary>
    /// Unlike Caption, this fills its grid cell, centres vertically and cuts long text with an
    /// ellipsis.
    /// </summary>
    Label GridCaption(string text) { return new Label { Text = text, ForeColor = ThemePalette.MutedDark, Font = new Font("Microsoft YaHei UI", 11), AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(4, 4, 4, 4), AutoEllipsis = true }; }

    /// <summary>
    /// While a startup animation exists and has not been revealed, showing the form does not take
    /// focus.
    /// </summary>
    protected override bool ShowWithoutActivation
    {
      get { return startupAnimation != null && !startupRevealed; }
    }

    /// <summary>
    /// Passes null as the third argument to the three-parameter constructor.
    /// </summary>
    public MainFormV2(string startPage, bool smoothMode = false) : this(startPage, smoothMode, null) { }
  }
}
