/*
 * Test helpers that drive live WinForms windows on the test thread. Pump and Until keep processing
 * queued messages in 10 ms steps, so UI events run while the test waits. All walks the control
 * tree, Find and ChooseFile search it, and StartStation opens the main form.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation.Tests
{
    // Drives the real windows: pumps the message loop and walks the control tree.
    static class Ui
    {
        public static void Pump(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        public static bool Until(System.Func<bool> condition, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            // The condition is checked once more, so a wait that times out still returns true if
            // the condition held at the last moment.
            return condition();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                // Each child comes before its own descendants, so the walk is depth-first
                // pre-order.
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // The match is on a substring of the text; First throws if no control matches.
            return All(root).OfType<T>().First(c => c.Text.Contains(text));
        }

        // Types the name(s) into a file dialog and presses Open or Save.
        public static void ChooseFile(Form dialog, string names)
        {
            // Only the editable combo box whose direct parent is the dialog is taken.
            All(dialog).OfType<ComboBox>().First(c => c.Parent == dialog && c.DropDownStyle == ComboBoxStyle.DropDown).Text = names;
            All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        }

        public static MainFormV2 StartStation()
        {
            var form = new MainFormV2("飞控状态", true, null);
            form.Show();
            // The result of the wait is ignored, so the form is returned after 3 seconds even if
            // its opacity never reached 1.
            Until(() => form.Opacity == 1, 3000);
            return form;
        }
    }
}
