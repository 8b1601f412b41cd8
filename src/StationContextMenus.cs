/*
 * Gives WinForms context menus a dark or light palette and adds an edit menu to text boxes that
 * have none. Apply hooks each control once, so menus assigned later and child controls added later
 * are themed too. Theme installs one cached StationMenuRenderer per drop-down, copies its colors
 * onto every item and recurses into submenus. Event-driven re-theming reads
 * StationMessageBox.Light when the event fires, while direct calls pass the mode in. SelfTest runs
 * this path on a live form in both modes and writes screenshots and a pass flag to a directory.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    // Replace WinForms' square grey popup menus with a theme-aware renderer.
    internal sealed class StationMenuRenderer : ToolStripRenderer
    {
        /// <summary>
        /// Selects the palette; every color property and override branches on it, so flipping it
        /// changes the next paint without replacing the renderer.
        /// </summary>
        internal bool Light;
        /// <summary>
        /// Internal because Theme copies it to the menu's BackColor.
        /// </summary>
        internal Color Surface { get { return Light ? Color.FromArgb(238, 246, 249) : Color.FromArgb(8, 29, 43); } }
        private Color Ink { get { return Light ? Color.FromArgb(23, 55, 70) : Color.FromArgb(227, 242, 249); } }
        private Color Accent { get { return Light ? Color.FromArgb(27, 121, 153) : Color.FromArgb(59, 185, 213); } }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Clears to the surface color, then paints a 3-pixel accent strip down the left edge.
            e.Graphics.Clear(Surface);
            using (Brush b = new SolidBrush(Accent)) e.Graphics.FillRectangle(b, 0, 0, 3, e.ToolStrip.Height);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width - 1 and Height - 1 keep the outline inside the strip, and Math.Max stops a
            // zero-size strip from giving negative sizes.
            using (Pen p = new Pen(Light ? Color.FromArgb(144, 184, 201) : Color.FromArgb(36, 104, 129)))
                e.Graphics.DrawRectangle(p, 0, 0, Math.Max(0, e.ToolStrip.Width - 1), Math.Max(0, e.ToolStrip.Height - 1));
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (Brush b = new SolidBrush(Light ? Color.FromArgb(223, 237, 243) : Color.FromArgb(11, 39, 55))) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only highlighted, enabled items get a fill; the rest show the background already
            // cleared.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            // Insets 2 px on the left and 1 px top and bottom, so a 120x22 item gets a 116x20 box
            // at (2,1); Math.Max keeps the gradient rectangle from being empty.
            var r = new Rectangle(2, 1, Math.Max(1, e.Item.Width - 4), Math.Max(1, e.Item.Height - 2));
            using (var b = new LinearGradientBrush(r, Light ? Color.FromArgb(201, 230, 239) : Color.FromArgb(19, 80, 104),
                Light ? Color.FromArgb(218, 240, 247) : Color.FromArgb(13, 55, 77), 0f)) e.Graphics.FillRectangle(b, r);
            using (Brush accent = new SolidBrush(Accent)) e.Graphics.FillRectangle(accent, r.Left, r.Top, 3, r.Height);
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items get a muted color, and base then draws the text with whichever color
            // was set.
            e.TextColor = e.Item.Enabled ? Ink : (Light ? Color.FromArgb(134, 155, 164) : Color.FromArgb(98, 130, 145));
            base.OnRenderItemText(e);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Starts at x = 28 to clear the image margin and ends 8 px short of the right edge;
            // Math.Max keeps the end from falling before the start on narrow items.
            using (Pen p = new Pen(Light ? Color.FromArgb(186, 210, 220) : Color.FromArgb(27, 67, 87)))
                e.Graphics.DrawLine(p, 28, e.Item.Height / 2, Math.Max(28, e.Item.Width - 8), e.Item.Height / 2);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item.Enabled ? Accent : Color.Gray;
            base.OnRenderArrow(e);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Draws a three-point tick centred in the image rectangle instead of the default
            // check; a 16x16 box at (4,3) has centre (12,11) and points (7,11), (11,15), (18,6).
            Rectangle r = e.ImageRectangle;
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
            using (Pen p = new Pen(Accent, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawLines(p, new[] { new Point(cx - 5, cy), new Point(cx - 1, cy + 4), new Point(cx + 6, cy - 5) });
        }
    }

    internal static class StationContextMenus
    {
        /// <summary>
        /// Marks controls already hooked so repeated Apply calls don't stack handlers; weak keys
        /// let disposed controls be collected, and the value is only a marker.
        /// </summary>
        static readonly ConditionalWeakTable<Control, object> attached = new ConditionalWeakTable<Control, object>();
        /// <summary>
        /// One renderer per drop-down, created lazily by Theme and reused on every later call.
        /// </summary>
        static readonly ConditionalWeakTable<ToolStripDropDown, StationMenuRenderer> renderers =
            new ConditionalWeakTable<ToolStripDropDown, StationMenuRenderer>();

        internal static void Apply(Control c, bool light)
        {
            if (c.IsDisposed) return;
            object first;
            // First visit only: event hooks and the generated text menu are set up once per
            // control.
            if (!attached.TryGetValue(c, out first))
            {
                attached.Add(c, new object());
                // Reads StationMessageBox.Light rather than light because the handler fires long
                // after this call.
                c.ContextMenuStripChanged += delegate { if (c.ContextMenuStrip != null) Theme(c.ContextMenuStrip, StationMessageBox.Light); };
                c.ControlAdded += delegate(object sender, ControlEventArgs e) { ApplyTree(e.Control); };
                var text = c as TextBoxBase;
                // Text boxes that already carry a menu keep it; the generated menu belongs to the
                // text box and is disposed with it.
                if (text != null && text.ContextMenuStrip == null)
                {
                    ContextMenuStrip menu = CreateTextMenu(text);
                    text.ContextMenuStrip = menu;
                    text.Disposed += delegate { menu.Dispose(); };
                }
            }
            // Runs on every call so a mode switch re-themes an already hooked control.
            if (c.ContextMenuStrip != null) Theme(c.ContextMenuStrip, light);
        }
        /// <summary>
        /// Walks the subtree depth-first, applying the current global mode to each control.
        /// </summary>
        static void ApplyTree(Control c)
        {
            Apply(c, StationMessageBox.Light);
            foreach (Control child in c.Controls) ApplyTree(child);
        }
        static ContextMenuStrip CreateTextMenu(TextBoxBase text)
        {
            var menu = new ContextMenuStrip();
            var undo = new ToolStripMenuItem("撤销", null, delegate { text.Undo(); }) { ShortcutKeys = Keys.Control | Keys.Z };
            var cut = new ToolStripMenuItem("剪切", null, delegate { text.Cut(); }) { ShortcutKeys = Keys.Control | Keys.X };
            var copy = new ToolStripMenuItem("复制", null, delegate { text.Copy(); }) { ShortcutKeys = Keys.Control | Keys.C };
            var paste = new ToolStripMenuItem("粘贴", null, delegate { text.Paste(); }) { ShortcutKeys = Keys.Control | Keys.V };
            // Deletes by assigning an empty SelectedText; it has no shortcut.
            var remove = new ToolStripMenuItem("删除", null, delegate { text.SelectedText = ""; });
            var all = new ToolStripMenuItem("全选", null, delegate { text.SelectAll(); }) { ShortcutKeys = Keys.Control | Keys.A };
            menu.Items.AddRange(new ToolStripItem[] { undo, new ToolStripSeparator(), cut, copy, paste, remove, new ToolStripSeparator(), all });
            // Enable states are recomputed on each opening, so they follow the current selection,
            // ReadOnly state and undo history.
            menu.Opening += delegate
            {
                var tb = text as TextBox;
                // Only TextBox can mask input; masked text can be neither cut nor copied.
                bool password = tb != null && (tb.UseSystemPasswordChar || tb.PasswordChar != '\0');
                undo.Enabled = !text.ReadOnly && text.CanUndo;
                cut.Enabled = !text.ReadOnly && !password && text.SelectionLength > 0;
                copy.Enabled = !password && text.SelectionLength > 0;
                paste.Enabled = !text.ReadOnly;
                remove.Enabled = !text.ReadOnly && text.SelectionLength > 0;
                all.Enabled = text.TextLength > 0;
            };
            return menu;
        }
        static void Theme(ToolStripDropDown menu, bool light)
        {
            // The factory runs once per drop-down, so its Opening and ItemAdded hooks are attached
            // exactly once; they re-theme for items added later and mode changes made since.
            var renderer = renderers.GetValue(menu, drop => {
                var r = new StationMenuRenderer();
                drop.Opening += delegate { Theme(drop, StationMessageBox.Light); };
                drop.ItemAdded += delegate { Theme(drop, StationMessageBox.Light); };
                return r;
            });
            renderer.Light = light;
            // Assigns only when another renderer is installed.
            if (!ReferenceEquals(menu.Renderer, renderer)) menu.Renderer = renderer;
            menu.BackColor = renderer.Surface;
            // Same values as the renderer's Ink colors.
            menu.ForeColor = light ? Color.FromArgb(23, 55, 70) : Color.FromArgb(227, 242, 249);
            menu.Padding = new Padding(3, 5, 3, 5);
            foreach (ToolStripItem item in menu.Items)
            {
                item.BackColor = menu.BackColor;
                item.ForeColor = menu.ForeColor;
                var sub = item as ToolStripMenuItem;
                // Recursing gives each submenu drop-down its own cached renderer.
                if (sub != null && sub.HasDropDownItems) Theme(sub.DropDown, light);
            }
        }

        /// <summary>
        /// Returns true only if every check passed in every mode.
        /// </summary>
        internal static bool SelfTest(string directory)
        {
            bool ok = true;
            using (var form = new StationForm())
            using (var text = new TextBox { Text = "中文参数说明", Bounds = new Rectangle(20, 20, 260, 40) })
            {
                form.Controls.Add(text);
                form.ClientSize = new Size(400, 230); form.ShowInTaskbar = false; form.Show();
                // The text box was added before the form was hooked, so ControlAdded never saw it
                // and it needs its own Apply; selecting two characters enables copy.
                Apply(form, false); Apply(text, false); text.Select(0, 2);
                ContextMenuStrip menu = text.ContextMenuStrip;
                var submenu = new ToolStripMenuItem("子菜单"); submenu.DropDownItems.Add("示例操作");
                // Added after theming, so the ItemAdded hook must theme the submenu.
                menu.Items.Add(submenu);
                // Dark, light, then dark again checks switching in both directions.
                bool[] modes = { false, true, false };
                foreach (bool light in modes)
                {
                    // ReadOnly follows light mode, so paste should be enabled only in the dark
                    // passes.
                    StationMessageBox.Light = light; Apply(form, light); text.ReadOnly = light;
                    menu.Show(text, new Point(0, text.Height)); Application.DoEvents();
                    ok &= menu.Renderer is StationMenuRenderer && ((StationMenuRenderer)menu.Renderer).Light == light;
                    ok &= submenu.DropDown.Renderer is StationMenuRenderer;
                    // Index 4 is paste (undo, separator, cut, copy, paste) and index 3 is copy,
                    // which the selection keeps enabled.
                    ok &= menu.Items[4].Enabled == !light && menu.Items[3].Enabled;
                    using (var shot = new Bitmap(menu.Width, menu.Height))
                    {
                        menu.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                        shot.Save(System.IO.Path.Combine(directory, "context-menu-" + (light ? "light" : "dark") + ".png"));
                        var corner = shot.GetPixel(shot.Width - 6, shot.Height - 4);
                        // Expects a pixel near the bottom-right corner to be painted in something
                        // other than pure white.
                        ok &= corner.ToArgb() != Color.White.ToArgb();
                    }
                    menu.Close();
                }
                StationMessageBox.Light = false; form.Close();
            }
            // Records the combined result next to the screenshots.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "context-menu-validation.txt"),
                "deepLightSubmenusTextReadOnlyAndBackground=" + ok);
            return ok;
        }
    }
}
