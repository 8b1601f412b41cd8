/*
 * This entry point either runs one helper mode chosen by a command-line argument and returns that
 * mode's exit code, or starts the window application. Arguments are checked in order, and the
 * first one that matches a known prefix or flag decides the mode. Any other argument is ignored.
 * In window mode, the startup animation session is started before the main form is built. The
 * session is disposed only after the message loop ends.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("--quick-com-probe=", StringComparison.Ordinal))
                {
                    // The text after the prefix splits on commas into four fields. These are a
                    // port name, an integer passed to Worker, a flag and Base64 UTF-8 text. For
                    // example, COM3,9600,0,<text> clears ProtocolProfile.IncludePwmMag before the
                    // worker starts, and only the exact field 1 sets it.
                    string[] parts = arg.Substring("--quick-com-probe=".Length).Split(',');
                    ProtocolProfile.IncludePwmMag = parts[2] == "1";
                    return QuickComProbe.Worker(parts[0], int.Parse(parts[1]), Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])));
                }
                if (arg.StartsWith("--quick-com-probe-test=", StringComparison.Ordinal))
                {
                    // Saves a fixed sample result whose detail holds non-ASCII text, a tab and a
                    // CR LF. The second argument is the text after the prefix, Base64-decoded as
                    // UTF-8.
                    QuickComProbe.SaveResult(new ComScanResult { Port = "COM999999", Bytes = 12345, Frames = 2, Detail = "中文测试\t完整结果\r\n第二行" },
                        Encoding.UTF8.GetString(Convert.FromBase64String(arg.Substring("--quick-com-probe-test=".Length))));
                    return 0;
                }
                if (arg.StartsWith("--query-com-owner=", StringComparison.Ordinal))
                    return ComPortOwnerQuery.Run(arg.Substring("--query-com-owner=".Length));
                if (arg == "--com-owner-test-holder")
                {
                    ComPortOwnerQuery.HoldTestHandle();
                    return 0;
                }
            }
            // Both calls must come before any control is created, because
            // SetCompatibleTextRenderingDefault fails once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Mono posts every await continuation through a control of the first thread that sets this context; make it this one, not the intro's.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The session may be null, as the check before Dispose allows. The same object is
            // handed to the form and stays alive for the whole message loop.
            var animation = StartupAnimationSession.StartSaved();
            using (var form = new MainFormV2("飞控状态", true, animation)) Application.Run(form);
            if (animation != null) animation.Dispose();
            return 0;
        }
    }
}
