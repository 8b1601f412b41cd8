/*
 * Applies a light or dark color theme to the form and to every control beneath it, with a second
 * palette set that replaces the classic one whenever smoothUi is on. ApplyTheme resets the
 * page-transition caches and fills the shared bg, panel and cyan fields. It then walks the control
 * tree through ApplyThemeToControl, which picks a branch by control type and hands buttons, grids
 * and combo boxes to their own helpers. Special colors are chosen by role strings stored in Tag or
 * AccessibleDescription. Labels are recolored by matching their current ForeColor against known
 * light/dark pairs, and chart series take their colors from SeriesThemeColor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Web.Script.Serialization;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Reads the semantic state from AccessibleDescription: "button-state:danger" gives
        /// "danger", while a null, empty or unprefixed description gives "normal". A suffix that
        /// matches none of the four named states uses the same colors as "normal".
        /// </summary>
        private void ApplyButtonTheme(Button button, bool light)
        {
                                string role = button.AccessibleDescription ?? "";
string semanticState = role.StartsWith("button-state:", StringComparison.Ordinal)
    ? role.Substring("button-state:".Length)
    : "normal";
// Every branch below assigns all five colors, so they are definitely assigned before use.
Color back, fore, border, hover, down;
if (light)
{
    fore = Color.FromArgb(12, 32, 44);
    if (semanticState == "positive")
    { back = Color.FromArgb(218, 242, 226); border = Color.FromArgb(30, 121, 70); hover = Color.FromArgb(197, 233, 210); down = Color.FromArgb(174, 220, 193); }
    else if (semanticState == "warning")
    { back = Color.FromArgb(255, 239, 204); border = Color.FromArgb(171, 103, 0); hover = Color.FromArgb(250, 224, 169); down = Color.FromArgb(241, 207, 139); }
    else if (semanticState == "danger")
    { back = Color.FromArgb(255, 226, 226); border = Color.FromArgb(165, 50, 50); hover = Color.FromArgb(248, 207, 207); down = Color.FromArgb(239, 187, 187); }
    else if (semanticState == "busy")
    { back = Color.FromArgb(218, 238, 248); border = Color.FromArgb(25, 105, 145); hover = Color.FromArgb(197, 226, 240); down = Color.FromArgb(176, 213, 232); }
    else { back = Color.FromArgb(250, 252, 253); border = Color.FromArgb(62, 101, 122); hover = Color.FromArgb(225, 237, 243); down = Color.FromArgb(203, 223, 233); }
}
else
{
    fore = Color.FromArgb(232, 248, 255);
    if (semanticState == "positive")
    { back = Color.FromArgb(21, 132, 74); border = Color.FromArgb(76, 211, 132); hover = Color.FromArgb(27, 151, 86); down = Color.FromArgb(15, 105, 57); }
    else if (semanticState == "warning")
    { back = Color.FromArgb(156, 91, 13); border = Color.FromArgb(244, 172, 70); hover = Color.FromArgb(181, 108, 18); down = Color.FromArgb(126, 71, 8); }
    else if (semanticState == "danger")
    { back = Color.FromArgb(150, 45, 45); border = Color.FromArgb(242, 108, 108); hover = Color.FromArgb(174, 54, 54); down = Color.FromArgb(119, 31, 31); }
    else if (semanticState == "busy")
    { back = Color.FromArgb(20, 105, 160); border = Color.FromArgb(76, 194, 240); hover = Color.FromArgb(27, 124, 183); down = Color.FromArgb(13, 82, 128); }
    else { back = ThemePalette.ButtonBgDark; border = ThemePalette.ButtonBorderDark; hover = ThemePalette.ButtonHoverDark; down = ThemePalette.ButtonDownDark; }
}
                                // The smooth palettes assign all five colors in both branches, so
                                // when smoothUi is on the classic choice above is fully replaced
                                // and only matters in classic mode.
                                if (smoothUi && light)
{
    fore = Color.FromArgb(20, 43, 56);
    if (semanticState == "positive")
    { back = Color.FromArgb(226, 245, 235); border = Color.FromArgb(48, 143, 92); hover = Color.FromArgb(210, 238, 224); down = Color.FromArgb(191, 226, 208); }
    else if (semanticState == "warning")
    { back = Color.FromArgb(255, 244, 220); border = Color.FromArgb(185, 126, 25); hover = Color.FromArgb(248, 233, 198); down = Color.FromArgb(239, 217, 170); }
    else if (semanticState == "danger")
    { back = Color.FromArgb(253, 232, 232); border = Color.FromArgb(180, 75, 75); hover = Color.FromArgb(246, 217, 217); down = Color.FromArgb(236, 199, 199); }
    else if (semanticState == "busy")
    { back = Color.FromArgb(225, 241, 249); border = Color.FromArgb(38, 126, 167); hover = Color.FromArgb(209, 232, 244); down = Color.FromArgb(191, 221, 236); }
    else { back = Color.White; border = Color.FromArgb(104, 143, 163); hover = Color.FromArgb(232, 243, 247); down = Color.FromArgb(215, 234, 241); }
}
else if (smoothUi)
{
    fore = Color.FromArgb(224, 244, 250);
    if (semanticState == "positive")
    { back = Color.FromArgb(10, 101, 77); border = Color.FromArgb(60, 211, 157); hover = Color.FromArgb(14, 123, 93); down = Color.FromArgb(7, 79, 60); }
    else if (semanticState == "warning")
    { back = Color.FromArgb(126, 82, 19); border = Color.FromArgb(239, 175, 71); hover = Color.FromArgb(151, 99, 23); down = Color.FromArgb(100, 63, 13); }
    else if (semanticState == "danger")
    { back = Color.FromArgb(124, 44, 51); border = Color.FromArgb(239, 104, 115); hover = Color.FromArgb(149, 52, 60); down = Color.FromArgb(98, 31, 38); }
    else if (semanticState == "busy")
    { back = Color.FromArgb(12, 83, 120); border = Color.FromArgb(57, 191, 235); hover = Color.FromArgb(16, 103, 145); down = Color.FromArgb(8, 64, 94); }
    else { back = Color.FromArgb(10, 48, 66); border = Color.FromArgb(31, 143, 174); hover = Color.FromArgb(14, 67, 88); down = Color.FromArgb(7, 38, 54); }
}
// Only a settings button in the normal state gets a separate tinted background; its hover and
// pressed colors stay those of the normal palette, and it is drawn without a border.
bool settingsButton = Convert.ToString(button.Tag) == "settings-button";
if (settingsButton && semanticState == "normal")
    back = light ? Color.FromArgb(232, 242, 247) : Color.FromArgb(14, 54, 72);
button.BackColor = back;
button.ForeColor = fore;
button.FlatAppearance.BorderColor = border;
button.FlatAppearance.MouseOverBackColor = hover;
button.FlatAppearance.MouseDownBackColor = down;
button.FlatAppearance.BorderSize = settingsButton ? 0 : 1;
// Runs after every color has been written, so SyncSmoothButtonBase sees the final values.
if (smoothUi) SyncSmoothButtonBase(button);
        }

        /// <summary>
        /// Styles rows, alternating rows, selection, column headers, row headers and button columns
        /// of a grid; smoothUi swaps in a second set of five base colors before anything is
        /// written.
        /// </summary>
        private void ApplyDataGridTheme(DataGridView grid, bool light)
        {
            Color fore = light ? Color.FromArgb(12, 30, 42) : Color.FromArgb(232, 245, 250);
            Color rowBg = light ? Color.White : ThemePalette.GridBgDark;
            Color alt = light ? Color.FromArgb(234, 240, 244) : Color.FromArgb(14, 37, 59);
            Color sel = light ? Color.FromArgb(196, 224, 236) : Color.FromArgb(14, 103, 137);
            Color head = light ? Color.FromArgb(215, 231, 239) : ThemePalette.GridHeaderBgDark;
            if (smoothUi)
            {
                fore = light ? Color.FromArgb(25, 45, 56) : Color.FromArgb(220, 240, 247);
                rowBg = light ? Color.White : Color.FromArgb(7, 29, 42);
                alt = light ? Color.FromArgb(244, 247, 249) : Color.FromArgb(9, 38, 54);
                sel = light ? Color.FromArgb(216, 235, 242) : Color.FromArgb(10, 85, 111);
                head = light ? Color.FromArgb(230, 237, 241) : Color.FromArgb(10, 51, 69);
            }
            // Without this, Windows visual styles draw the column headers and ignore the header
            // colors set below.
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = light ? Color.FromArgb(244, 247, 249) : (smoothUi ? Color.FromArgb(3, 18, 28) : Color.FromArgb(5, 19, 31));
            grid.GridColor = light ? Color.FromArgb(192, 205, 212) : (smoothUi ? Color.FromArgb(20, 66, 84) : Color.FromArgb(35, 75, 100));
            // The board parameter grid keeps its own cell border style; ApplyTheme calls
            // StyleBoardParameterGrid for it after the tree walk.
            if (!object.ReferenceEquals(grid, boardParameterGrid))
                grid.CellBorderStyle = light ? DataGridViewCellBorderStyle.Single : DataGridViewCellBorderStyle.SingleHorizontal;
            grid.DefaultCellStyle.BackColor = rowBg; grid.DefaultCellStyle.ForeColor = fore;
            grid.RowsDefaultCellStyle.BackColor = rowBg; grid.RowsDefaultCellStyle.ForeColor = fore;
            grid.AlternatingRowsDefaultCellStyle.BackColor = alt; grid.AlternatingRowsDefaultCellStyle.ForeColor = fore;
            // In dark mode selected cell text is forced to white so it stays readable on the
            // darker selection color.
            grid.DefaultCellStyle.SelectionBackColor = sel; grid.DefaultCellStyle.SelectionForeColor = light ? fore : Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = head; grid.ColumnHeadersDefaultCellStyle.ForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            // Header selection colors equal the normal header colors, so selecting a cell does not
            // highlight its column header.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = head; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = light ? Color.FromArgb(14, 55, 76) : Color.White;
            grid.RowHeadersDefaultCellStyle.BackColor = light ? Color.FromArgb(225, 236, 242) : Color.FromArgb(10, 38, 57); grid.RowHeadersDefaultCellStyle.ForeColor = fore;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = sel; grid.RowHeadersDefaultCellStyle.SelectionForeColor = light ? fore : Color.White;
            // Button columns get their own fill and selection colors, a little lighter than plain
            // rows in light mode and darker in dark mode.
            foreach (var c in grid.Columns.OfType<DataGridViewButtonColumn>())
            {
                c.DefaultCellStyle.BackColor = light ? Color.FromArgb(244, 248, 250) : Color.FromArgb(15, 58, 83);
                c.DefaultCellStyle.ForeColor = fore;
                c.DefaultCellStyle.SelectionBackColor = light ? Color.FromArgb(218, 233, 240) : Color.FromArgb(20, 82, 111);
                c.DefaultCellStyle.SelectionForeColor = fore;
            }
        }

        /// <summary>
        /// Switches the whole form between light and dark; the method is also used when smoothUi is
        /// on and then picks that mode's palette.
        /// </summary>
        private void ApplyTheme(bool light)
        {
                                // Transitions are finished and the cached page and tab sizes
                                // cleared before any color changes, and a warmup is queued so they
                                // are rebuilt afterwards.
                                FinishPageTransitions();
preparedPageSizes.Clear();
preparedTabSizes.Clear();
QueueViewWarmup();
lightThemeActive = light;
            // The button caption names the theme it will switch to, not the current one.
            if (themeToggleButton != null) themeToggleButton.Text = light ? "切换深色" : "切换浅色";
            if (smoothUi)
            {
                // bg, panel and cyan are shared fields read throughout ApplyThemeToControl, so
                // they must be set before the tree walk below.
                bg = light ? ThemePalette.PageBgSmoothLight : ThemePalette.PageBgSmoothDark;
                panel = light ? Color.White : ThemePalette.PanelSmoothDark;
                cyan = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
            }
            else
            {
                bg = light ? ThemePalette.PageBgLight : ThemePalette.PageBgDark;
                panel = light ? Color.White : ThemePalette.PanelDark;
                cyan = light ? ThemePalette.AccentClassicLight : ThemePalette.AccentClassicDark;
            }
            // The walk starts at the form itself; StyleBoardParameterGrid runs afterwards so its
            // styling wins over what ApplyDataGridTheme set on that grid.
            ApplyThemeToControl(this, light);
            StyleBoardParameterGrid(light);
            BackColor = bg;
            ForeColor = light ? Color.FromArgb(24, 39, 52) : Color.White;
            ApplyNavigationStyle(true);
                                            // In smooth mode only the form and content are
                                            // repainted without their children; classic mode
                                            // invalidates the whole control tree.
                                            if (smoothUi) { Invalidate(false); content.Invalidate(false); } else Invalidate(true);
        }

        /// <summary>
        /// Returns a palette color for a chart series. On waveChart a series named "User" plus a
        /// number uses that channel number minus one, so "User3" takes entry 2. An unparseable
        /// suffix falls back to the series index, and any other wave series uses index % 3, so only
        /// the first three entries appear there. Other charts use the series index directly.
        /// </summary>
        private Color SeriesThemeColor(Chart chart, Series series, int index, bool light)
        {
            Color[] light8 = ThemePalette.SeriesLight;
            Color[] dark8 = ThemePalette.SeriesDark;
            int paletteIndex = index;
            if (object.ReferenceEquals(chart, waveChart))
            {
                int channel;
                if (series.Name.StartsWith("User", StringComparison.Ordinal))
                    paletteIndex = int.TryParse(series.Name.Substring(4), out channel) ? channel - 1 : index;
                else
                    paletteIndex = index % 3;
            }
            // Math.Abs and the modulo keep the index in range: "User0" gives -1, which becomes
            // entry 1. An index of 10 on a palette of 8 wraps to entry 2.
            Color[] palette = light ? light8 : dark8;
            return palette[Math.Abs(paletteIndex) % palette.Length];
        }

        /// <summary>
        /// Themes one control, then recurses into its children. The shared bg, panel and cyan
        /// fields must already be set by ApplyTheme.
        /// </summary>
        private void ApplyThemeToControl(Control c, bool light)
        {
            // These global theme flags are set again on every recursive call, once for each
            // control in the tree.
            StationMessageBox.Light = light;
            StationScrollReplacement.Apply(c, light);
            StationContextMenus.Apply(c, light);
            Color fore = light ? ThemePalette.TextOnLight : Color.White;
            Color muted = light ? ThemePalette.MutedLight : ThemePalette.MutedDark;
            // The checks form one else-if chain, so the first matching type wins. The custom drawn
            // controls theme themselves through SetTheme and skip the generic branches below.
            ThemeCursors.Apply(c, light);                                            if (c is HorizonControl) ((HorizonControl)c).SetTheme(light);
            else if (c is WaveTimeBar) ((WaveTimeBar)c).SetTheme(light);
            else if (c is MiniTrendControl) ((MiniTrendControl)c).SetTheme(light);
            else if (c is FlightPathControl) ((FlightPathControl)c).SetTheme(light);
            else if (c is RocketModelControl) ((RocketModelControl)c).SetTheme(light);
            else if (c is ThemedVerticalScrollBar) ((ThemedVerticalScrollBar)c).SetTheme(light);
            else if (c is Button) ApplyButtonTheme((Button)c, light);
            else if (c is DataGridView) ApplyDataGridTheme((DataGridView)c, light);                                            else if (c is System.Windows.Forms.DataVisualization.Charting.Chart)
            {
                Chart ch = (Chart)c;
                // Chart colors are first set from the classic palette; the smoothUi block further
                // down overwrites background, grid, axis and series colors.
                ch.BackColor = panel; ch.BorderlineDashStyle = light ? ChartDashStyle.Solid : ChartDashStyle.NotSet;
                ch.BorderlineWidth = light ? 1 : 0;
                ch.BorderlineColor = light ? Color.FromArgb(190, 205, 213) : Color.FromArgb(24, 73, 92);
                foreach (Legend l in ch.Legends) { l.BackColor = panel; l.ForeColor = fore; }
                foreach (Title t in ch.Titles) t.ForeColor = fore;
                foreach (ChartArea a in ch.ChartAreas)
                {
                    a.BackColor = panel; a.AxisX.LabelStyle.ForeColor = a.AxisY.LabelStyle.ForeColor = fore;
                    a.AxisX.TitleForeColor = a.AxisY.TitleForeColor = fore;
                    a.AxisX.MajorGrid.LineColor = a.AxisY.MajorGrid.LineColor = light ? Color.FromArgb(190, 202, 210) : Color.FromArgb(35, 75, 100);
                    a.AxisX.MinorGrid.LineColor = a.AxisY.MinorGrid.LineColor = light ? Color.FromArgb(218, 226, 231) : Color.FromArgb(18, 50, 70);
                    a.AxisX.LineColor = a.AxisY.LineColor = light ? Color.FromArgb(51, 75, 89) : Color.FromArgb(120, 175, 205);
                    a.AxisX.MajorTickMark.LineColor = a.AxisY.MajorTickMark.LineColor = light ? Color.FromArgb(51, 75, 89) : Color.FromArgb(69, 168, 205);
                    // Both axes' scroll bars are colored here; areas whose name starts with
                    // MultiTeeArea then get extra X-axis scroll bar styling.
                    foreach (System.Windows.Forms.DataVisualization.Charting.Axis axis in new[] { a.AxisX, a.AxisY })
                    {
                        axis.ScrollBar.BackColor = light ? Color.FromArgb(236, 242, 245) : Color.FromArgb(6, 31, 43);
                        axis.ScrollBar.ButtonColor = light ? Color.FromArgb(151, 177, 190) : Color.FromArgb(45, 137, 164);
                        axis.ScrollBar.LineColor = light ? Color.FromArgb(95, 122, 136) : Color.FromArgb(83, 182, 207);
                    }
                    if (a.Name.StartsWith("MultiTeeArea", StringComparison.Ordinal))
                        StyleMultiTeeTimeScrollBar(a.AxisX);
                }
                // Series whose names start with "__" keep whatever color they already have.
                for (int i = 0; i < ch.Series.Count; i++)
                    if (!ch.Series[i].Name.StartsWith("__"))
                        ch.Series[i].Color = SeriesThemeColor(ch, ch.Series[i], i, light);
                if (smoothUi)
                {
                    Color plotBg = light ? Color.White : Color.FromArgb(4, 24, 35);
                    ch.BackColor = plotBg;
                    foreach (Legend l in ch.Legends) l.BackColor = plotBg;
                    foreach (ChartArea a in ch.ChartAreas)
                    {
                        a.BackColor = plotBg;
                        a.AxisX.MajorGrid.LineColor = a.AxisY.MajorGrid.LineColor = light ? Color.FromArgb(205, 216, 222) : Color.FromArgb(22, 70, 87);
                        a.AxisX.MinorGrid.LineColor = a.AxisY.MinorGrid.LineColor = light ? Color.FromArgb(229, 235, 238) : Color.FromArgb(12, 45, 60);
                        a.AxisX.LineColor = a.AxisY.LineColor = light ? Color.FromArgb(84, 112, 126) : Color.FromArgb(71, 171, 198);
                    }
                    for (int i = 0; i < ch.Series.Count; i++)
                        if (!ch.Series[i].Name.StartsWith("__"))
                        {
                            Series sr = ch.Series[i];
                            sr.Color = SeriesThemeColor(ch, sr, i, light);
                            // For wave series carrying a string Tag, the new color is written back
                            // into waveDefaults under that tag and the wave appearance is
                            // reapplied. This keeps the stored defaults in line with the theme.
                            if (object.ReferenceEquals(ch, waveChart) && sr.Tag is string)
                            { waveDefaults[(string)sr.Tag].Color = sr.Color; ApplyWaveAppearance(sr, (string)sr.Tag); }
                        }
                }
            }
            else if (c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is CheckedListBox || c is ListBox)
            {
                // Input controls use white in light mode, and a dark field color in dark mode that
                // depends on smoothUi.
                c.BackColor = light ? Color.White : (smoothUi ? Color.FromArgb(7, 35, 49) : ThemePalette.GridBgDark);
                c.ForeColor = fore;
                                                // Text boxes inside a SettingsFieldPanel lose their
                                                // border because the panel draws its own outline;
                                                // elsewhere they get a single border only in smooth
                                                // mode, and in classic mode their border is left
                                                // unchanged.
                                                if (c is TextBoxBase && (smoothUi || c.Parent is SettingsFieldPanel)) ((TextBoxBase)c).BorderStyle = c.Parent is SettingsFieldPanel ? BorderStyle.None : BorderStyle.FixedSingle;
// Combo boxes are switched to owner drawing so their item list follows the theme.
if (c is ComboBox) ConfigureThemeCombo((ComboBox)c);
if (smoothUi && c is ListBox) ((ListBox)c).BorderStyle = BorderStyle.FixedSingle;
            }
            else if (c is CheckBox || c is RadioButton || c is TabControl)
            {
                // Check boxes, radio buttons and tab controls sit on the page background; a
                // ThemedTabControl with MinimalChrome draws its surface in the panel color
                // instead.
                c.ForeColor = fore; c.BackColor = bg;
                ThemedTabControl tc = c as ThemedTabControl;
                                if (tc != null)
                {
                tc.SurfaceColor = tc.MinimalChrome ? panel : bg;
                    tc.FrameColor = light ? Color.FromArgb(184, 201, 210) : Color.FromArgb(20, 70, 88);
                    tc.Invalidate();
                }
            }
            else if (c is TabPage || c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel || c is SplitContainer || object.ReferenceEquals(c, content) || object.ReferenceEquals(c, mainBody))
            {
                // Container controls pick a background by Tag role; a null Tag converts to an
                // empty string and, unless the control is content, mainBody, a TabPage or
                // navigation, falls through to the panel color.
                string role = Convert.ToString(c.Tag);
                                if (role == "storage-path") c.BackColor = light ? Color.White : (smoothUi ? Color.FromArgb(7, 35, 49) : ThemePalette.GridBgDark);
else if (role == "accent-orange") c.BackColor = light ? Color.FromArgb(196, 91, 0) : Color.FromArgb(221, 128, 34);
else if (role == "accent-line") c.BackColor = light ? Color.FromArgb(0, 78, 116) : Color.FromArgb(45, 216, 255);
else if (role == "top-header") c.BackColor = light ? Color.White : (smoothUi ? Color.FromArgb(4, 24, 36) : Color.FromArgb(5, 25, 43));
else if (role == "status-strip") c.BackColor = light ? Color.FromArgb(232, 238, 241) : (smoothUi ? Color.FromArgb(6, 36, 50) : Color.FromArgb(6, 31, 50));
else if (role == "page-root" || object.ReferenceEquals(c, content) || object.ReferenceEquals(c, mainBody) || c is TabPage) c.BackColor = bg;
else if (object.ReferenceEquals(c, navigation)) c.BackColor = light ? Color.FromArgb(235, 240, 243) : (smoothUi ? Color.FromArgb(4, 26, 38) : Color.FromArgb(7, 24, 40));
else c.BackColor = panel;
            }

            // Labels are checked after the chain above, so a label also gets these rules. Each
            // color rule below lists both the light and the dark value, which lets the theme
            // toggle repeatedly: a Lime label becomes (0, 112, 55) in light mode and Lime again in
            // dark mode.
            if (c is Label)
            {
                Label l = (Label)c;
                string role = Convert.ToString(l.Tag);
                if (role == "settings-heading") l.ForeColor = light ? ThemePalette.AccentLight : ThemePalette.AccentBrightDark;
                else if (role == "brand-title") l.ForeColor = light ? Color.FromArgb(0, 67, 99) : Color.FromArgb(45, 216, 255);
                else if (role == "brand-subtitle" || role == "nav-caption") l.ForeColor = light ? Color.FromArgb(35, 58, 72) : Color.FromArgb(112, 194, 222);
                else if (role == "status-card")
                {
                    l.BackColor = light ? Color.White : Color.FromArgb(8, 40, 61);
                    l.BorderStyle = light && !(l is TelemetryStatusLabel) ? BorderStyle.FixedSingle : BorderStyle.None;
                    // Among status cards, only the top frame status and the card whose text starts
                    // with "本地时间" (local time) are reset to the plain text color; the others keep
                    // their own ForeColor.
                    if (object.ReferenceEquals(l, topFrameStatus) || l.Text.StartsWith("本地时间", StringComparison.Ordinal))
                        l.ForeColor = fore;
                }
                else if (l.ForeColor == Color.FromArgb(45, 216, 255) || l.ForeColor == Color.FromArgb(0, 78, 116)) l.ForeColor = cyan;
                else if (l.ForeColor == ThemePalette.WarnDark || l.ForeColor == ThemePalette.WarnLight) l.ForeColor = light ? ThemePalette.WarnLight : ThemePalette.WarnDark;
                else if (l.ForeColor == Color.Lime || l.ForeColor == Color.FromArgb(0, 112, 55)) l.ForeColor = light ? Color.FromArgb(0, 112, 55) : Color.Lime;
                else if (l.ForeColor == Color.Orange || l.ForeColor == Color.OrangeRed || l.ForeColor == Color.FromArgb(170, 55, 0)) l.ForeColor = light ? Color.FromArgb(170, 55, 0) : (l.ForeColor == Color.OrangeRed ? Color.OrangeRed : Color.Orange);
                else if (l.ForeColor == Color.DeepSkyBlue || l.ForeColor == Color.FromArgb(0, 73, 145)) l.ForeColor = light ? Color.FromArgb(0, 73, 145) : Color.DeepSkyBlue;
                else if (l.ForeColor == Color.Silver || l.ForeColor == ThemePalette.MutedDark || l.ForeColor == ThemePalette.MutedLight) l.ForeColor = muted;
                else if (l.ForeColor == Color.White || l.ForeColor == Color.FromArgb(24, 39, 52) || l.ForeColor == Color.FromArgb(62, 87, 104) || l.ForeColor == ThemePalette.TextOnLight || l.ForeColor == ThemePalette.MutedLight) l.ForeColor = (l.ForeColor == ThemePalette.MutedDark || l.ForeColor == ThemePalette.MutedLight) ? muted : fore;
            }
            // Children are themed after the parent, so a child's own branch can override anything
            // it inherited from the parent.
            foreach (Control child in c.Controls) ApplyThemeToControl(child, light);

            // Runs after the children, so the panel's fill color overwrites the background its
            // child controls were given during recursion.
            SettingsFieldPanel settingsPanel = c as SettingsFieldPanel;
            if (settingsPanel != null)
            {
                settingsPanel.BackColor = panel; settingsPanel.FillColor = light ? Color.FromArgb(246, 249, 251) : Color.FromArgb(10, 39, 53);
                settingsPanel.LineColor = light ? Color.FromArgb(210, 222, 229) : Color.FromArgb(32, 69, 85); settingsPanel.FocusColor = cyan;
                foreach (Control child in settingsPanel.Controls) child.BackColor = settingsPanel.FillColor;
                settingsPanel.Invalidate();
            }
            // Runs after ApplyButtonTheme, which also sets the border to 0 for these buttons, so
            // settings buttons end with no border either way.
            Button settingsButton = c as Button;
            if (settingsButton != null && Convert.ToString(c.Tag) == "settings-button")
                settingsButton.FlatAppearance.BorderSize = 0;
        }

        /// <summary>
        /// Sets a combo box to flat owner drawing with a row height of at least 24 pixels, or the
        /// sample text height plus 6 if that is larger. The DrawItem handler is attached only the
        /// first time a combo is seen.
        /// </summary>
        private void ConfigureThemeCombo(ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = Math.Max(24, TextRenderer.MeasureText("示例", combo.Font).Height + 6);
            // Add returns false for a combo already in ownerDrawnCombos, so repeated theme
            // switches only repaint it and never stack extra handlers.
            if (!ownerDrawnCombos.Add(combo)) { combo.Invalidate(); return; }
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // DrawItem can be raised with index -1 when there is no item to draw, and
                // Items[-1] would throw.
                if (e.Index < 0) return;
                ComboBox box = (ComboBox)sender;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                // Colors are read from MetricTabBack and MetricTabText on each draw rather than
                // captured here, so one handler follows later theme changes.
                Color back = MetricTabBack(selected);
                Color fore = MetricTabText;
                using (Brush b = new SolidBrush(back)) e.Graphics.FillRectangle(b, e.Bounds);
                // Text is inset 5 pixels on the left and the width shrinks by 8 but never below 1;
                // long items end in an ellipsis.
                TextRenderer.DrawText(e.Graphics, Convert.ToString(box.Items[e.Index]), box.Font,
                    new Rectangle(e.Bounds.X + 5, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height),
                    fore, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            combo.Invalidate();
        }
    }
}
