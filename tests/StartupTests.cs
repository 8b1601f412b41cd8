/*
 * Two start-up checks: one starts the station through the test helper and moves from the start
 * page to 串口通讯 with its buttons; the other runs the program's own entry point. For that one,
 * XDG_DATA_HOME is pointed at an empty temp folder so the intro window appears, and the entry
 * point runs on its own STA thread inside a new application domain. The test clicks through the
 * intro, then checks that a port refresh started from the station finishes. Every touch of a form
 * from the test thread goes through On, which invokes on that form's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StationStartsWithoutIntroAndOpensAPageThroughItsNavigation()
        {
            using (MainFormV2 form = Ui.StartStation())
            {
                // An opacity of 1 means the station is fully shown as soon as it starts.
                Assert.Equal(1.0, form.Opacity);
                Assert.True(Ui.Find<Control>(form, "真实飞控姿态").Visible);
                Ui.Find<Button>(form, "串口通讯").PerformClick();
                Assert.True(Ui.Until(() => Ui.All(form).OfType<Button>().Any(b => b.Text == "刷新端口" && b.Visible), 3000));
                Assert.False(Ui.Find<Control>(form, "真实飞控姿态").Visible);
            }
        }

        // Mono hands every awaited continuation to the thread that made the process's first control; in a real start
        // that is the intro's. A new application domain has made none, so Main runs there as it does for a user.
        [Fact]
        public void AfterEnteringThroughTheIntroAnAwaitedJobFinishes()
        {
            // The old value is kept so the finally block can restore it.
            string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), fresh = Path.Combine(Path.GetTempPath(), "wrgs-intro-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", fresh);   // no naming.conf: the intro plays
            AppDomain domain = AppDomain.CreateDomain("intro", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The object is created inside the new domain and only a proxy comes back, so its
                // method runs there and returns just a string.
                var start = (StartAsMainDoes)domain.CreateInstanceAndUnwrap(typeof(StartAsMainDoes).Assembly.FullName, typeof(StartAsMainDoes).FullName);
                // Each failure string names the step that was not reached.
                Assert.Equal("刷新端口 finished", start.EnterThroughTheIntroAndRefreshThePorts());
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); try { Directory.Delete(fresh, true); } catch (IOException) { } }
        }

        public sealed class StartAsMainDoes : MarshalByRefObject
        {
            public string EnterThroughTheIntroAndRefreshThePorts()
            {
                // A background thread does not keep the test process alive if Main does not
                // return; Forms needs STA.
                var main = new Thread(() => typeof(MainFormV2).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                Form intro = null; MainFormV2 station = null;
                if (!Until(() => (intro = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainFormV2))) != null, 15000)) return "no intro";
                Button enter = null;
                if (!Until(() => On(intro, () => (enter = Ui.All(intro).OfType<Button>().FirstOrDefault(b => b.Text == "进入地面站" && b.Visible && b.Enabled)) != null), 30000)) return "intro never offered entry";
                On(intro, () => { enter.PerformClick(); return true; });
                // The station counts as revealed once it is fully opaque and the intro has left
                // OpenForms.
                if (!Until(() => (station = Application.OpenForms.OfType<MainFormV2>().FirstOrDefault()) != null && On(station, () => station.Opacity == 1) && !Application.OpenForms.Cast<Form>().Contains(intro), 15000)) return "station not revealed";
                Thread.Sleep(500);
                Button refresh = null;
                On(station, () => { Ui.Find<Button>(station, "串口通讯").PerformClick(); return true; });
                if (!Until(() => On(station, () => (refresh = Ui.All(station).OfType<Button>().FirstOrDefault(b => b.Text == "刷新端口" && b.Visible)) != null), 5000)) return "no 刷新端口";
                // The button is disabled while the refresh runs; its being enabled again shows the
                // awaited continuation has run.
                On(station, () => { refresh.PerformClick(); return !refresh.Enabled; });
                bool finished = Until(() => On(station, () => refresh.Enabled), 5000);
                On(station, () => { station.Close(); return true; });
                main.Join(10000);
                return finished ? "刷新端口 finished" : "刷新端口 never finished";
            }

            /// <summary>
            /// Runs the question on the thread that owns the control and returns its answer.
            /// </summary>
            static bool On(Control owner, Func<bool> question) => (bool)owner.Invoke(question);

            static bool Until(Func<bool> condition, int milliseconds)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // InvalidOperationException, which Invoke or enumerating OpenForms can throw while
                // forms come and go, is treated as not yet true.
                while (clock.ElapsedMilliseconds < milliseconds) { try { if (condition()) return true; } catch (InvalidOperationException) { } Thread.Sleep(50); }
                return false;
            }
        }
    }
}
