/*
 * Finds which processes hold an open handle to the device behind a COM port and reports them in a
 * small dialog. Run shows the dialog and, once it is shown, runs Query on a worker thread with a
 * 12-second limit. Query maps the port to its device path. FindOwners then takes a system-wide
 * handle snapshot from Handles, keeps entries of the same type as a NUL handle it opens itself,
 * copies each into this process and compares its object name with that path. When a run without
 * administrator rights finds nothing but some processes could not be opened, the dialog relaunches
 * this executable elevated through StartInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WaterRocketGroundStation {
    internal static class ComPortOwnerQuery {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disable, ref TokenPrivilege state, uint length, IntPtr previous, IntPtr needed);
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(int kind, IntPtr buffer, int length, out int needed);
        [DllImport("ntdll.dll")]
        private static extern int NtQueryObject(IntPtr handle, int kind, IntPtr buffer, int length, out int needed);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint QueryDosDevice(string name, StringBuilder buffer, int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr source, IntPtr handle, IntPtr target, out IntPtr copy, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern uint GetFileType(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// Query uses this both to decide whether to request the extra privilege and whether an
        /// empty result should lead to elevation.
        /// </summary>
        private static bool IsAdministrator() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        /// <summary>
        /// Tries to turn on SeDebugPrivilege in this process's token. Every failure returns
        /// silently, so the query still runs with whatever access the token already has.
        /// </summary>
        private static void EnableQueryPrivilege() {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token)) return;
            try {
                Luid luid;
                if (!LookupPrivilegeValue(null, "SeDebugPrivilege", out luid)) return;
                TokenPrivilege privilege = new TokenPrivilege { Count = 1, Low = luid.Low, High = luid.High, Attributes = 0x00000002 };
                AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);
            } finally { CloseHandle(token); }
        }
        /// <summary>
        /// Builds the launch info that runs this same executable as the owner-query helper. The
        /// port must be COM followed by a number without a leading zero: COM5 or COM12 pass, but
        /// COM0 or com5 throw ArgumentException. With elevate true, the runas verb asks for
        /// administrator rights, which is why UseShellExecute is set.
        /// </summary>
        internal static ProcessStartInfo StartInfo(string port, bool elevate) {
            if (!Regex.IsMatch(port ?? "", "^COM[1-9][0-9]*$")) throw new ArgumentException("无效 COM 口。");
            return new ProcessStartInfo {
                FileName = Application.ExecutablePath,
                Arguments = "--query-com-owner=" + port,
                UseShellExecute = true,
                Verb = elevate ? "runas" : "",
                WindowStyle = ProcessWindowStyle.Normal
            };
        }
        /// <summary>
        /// Returns a snapshot of every handle in the system. The buffer starts at 1 MiB. When the
        /// call reports it too small, it grows to the larger of double its size or the reported
        /// need plus 64 KiB. For example, 1 MiB needing 3 MiB jumps straight to 3 MiB + 64 KiB.
        /// Once it passes 128 MiB the loop gives up and throws.
        /// </summary>
        private static List<HandleEntry> Handles() {
            int capacity = 0x00100000;
            while (capacity <= 0x08000000) {
                IntPtr buffer = Marshal.AllocHGlobal(capacity);
                try {
                    int needed, status = NtQuerySystemInformation(64, buffer, capacity, out needed);
                    if (status == unchecked((int)0xC0000004)) { capacity = Math.Max(capacity * 2, needed + 0x10000); continue; }
                    if (status < 0) throw new InvalidOperationException("无法读取系统句柄，状态 0x" + status.ToString("X8") + "；权限或系统策略可能限制查询。");
                    // The buffer begins with the entry count and one more pointer-sized field, so
                    // entries start two pointer sizes in.
                    long count = Marshal.ReadIntPtr(buffer).ToInt64();
                    int entrySize = Marshal.SizeOf(typeof(HandleEntry));
                    // Rejects any count that would read past the buffer, which also keeps the int
                    // cast and index * entrySize in range.
                    if (count < 0 || count > (capacity - IntPtr.Size * 2) / entrySize) throw new InvalidOperationException("系统句柄数据长度无效。");
                    List<HandleEntry> handles = new List<HandleEntry>((int)count);
                    for (int index = 0; index < count; index++)
                        handles.Add((HandleEntry)Marshal.PtrToStructure(IntPtr.Add(buffer, IntPtr.Size * 2 + index * entrySize), typeof(HandleEntry)));
                    // Entries are copied into managed structs before the finally frees the native
                    // buffer.
                    return handles;
                } finally { Marshal.FreeHGlobal(buffer); }
            }
            throw new InvalidOperationException("系统句柄数量过多，本次查询已停止。");
        }
        /// <summary>
        /// Reads a handle's object name, such as a device path. It makes up to three attempts,
        /// starting at 2 KB and retrying with the size the call asked for, but only if that size is
        /// larger and under 64 KB. Any other failure returns null.
        /// </summary>
        private static string ObjectName(IntPtr handle) {
            int capacity = 2048;
            for (int attempt = 0; attempt < 3; attempt++) {
                IntPtr buffer = Marshal.AllocHGlobal(capacity);
                try {
                    int needed;
                    int status = NtQueryObject(handle, 1, buffer, capacity, out needed);
                    if (status < 0) {
                        if (needed > capacity && needed < 65536) { capacity = needed; continue; }
                        return null;
                    }
                    UnicodeString text = (UnicodeString)Marshal.PtrToStructure(buffer, typeof(UnicodeString));
                    long offset = text.Buffer.ToInt64() - buffer.ToInt64();
                    // The returned string must point inside the buffer just read; an empty name or
                    // one running past the end gives null.
                    if (text.Length == 0 || offset < 0 || offset + text.Length > capacity) return null;
                    // Length is in bytes, so it is halved to get the character count.
                    return Marshal.PtrToStringUni(text.Buffer, text.Length / 2);
                } finally { Marshal.FreeHGlobal(buffer); }
            }
            return null;
        }
        /// <summary>
        /// Whole-string ordinal comparison that ignores case. Serial1 does not match Serial10, and
        /// a null candidate matches nothing.
        /// </summary>
        internal static bool MatchesDevice(string candidate, string target) {
            return string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Lists one entry per process, formatted as name.exe with its PID, for each process
        /// holding a handle whose object name equals target. The out parameter denied counts
        /// processes that could not be opened.
        /// </summary>
        private static List<string> FindOwners(string target, out int denied) {
            denied = 0;
            List<string> owners = new List<string>();
            // Opens NUL in this process so its own handle can be located in the snapshot; that
            // entry's type index tells which entries to examine, learned at run time rather than
            // hardcoded.
            IntPtr sentinel = CreateFile("NUL", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (sentinel == new IntPtr(-1)) throw new InvalidOperationException("无法初始化设备句柄查询。");
            try {
                int self = Process.GetCurrentProcess().Id;
                List<HandleEntry> all = Handles();
                HandleEntry fileEntry = all.FirstOrDefault(e => e.ProcessId.ToInt64() == self && e.Handle == sentinel);
                // A default entry has TypeIndex 0, meaning the sentinel handle was not found in
                // the snapshot.
                if (fileEntry.TypeIndex == 0) throw new InvalidOperationException("无法识别系统设备句柄类型。");
                // Grouping by process means each process is opened only once.
                foreach (var group in all.Where(e => e.TypeIndex == fileEntry.TypeIndex).GroupBy(e => e.ProcessId.ToInt64())) {
                    // Skips zero and any PID too large for the int that OpenProcess and
                    // GetProcessById take.
                    if (group.Key <= 0 || group.Key > int.MaxValue) continue;
                    IntPtr process = OpenProcess(0x0040, false, (int)group.Key);
                    // A process that cannot be opened is counted as denied rather than stopping
                    // the scan.
                    if (process == IntPtr.Zero) { denied++; continue; }
                    try {
                        foreach (HandleEntry entry in group) {
                            IntPtr copy;
                            // Copies the handle into this process so its type and name can be
                            // queried. Handles that cannot be copied are skipped and are not
                            // counted as denied.
                            if (!DuplicateHandle(process, entry.Handle, GetCurrentProcess(), out copy, 0, false, 0x0002)) continue;
                            try {
                                uint fileType = GetFileType(copy);
                                if (fileType == 3 || fileType == 1) continue;
                                if (!MatchesDevice(ObjectName(copy), target)) continue;
                                string name = "无法读取进程名";
                                // If the process has exited or its name cannot be read, the
                                // placeholder text is kept.
                                try { using (Process owner = Process.GetProcessById((int)group.Key)) name = owner.ProcessName + ".exe"; } catch { }
                                owners.Add(name + "（PID " + group.Key + "）");
                                // One match is enough for a process, so the rest of its handles
                                // are not examined.
                                break;
                            } finally { CloseHandle(copy); }
                        }
                    } finally { CloseHandle(process); }
                }
            } finally { CloseHandle(sentinel); }
            return owners;
        }
        /// <summary>
        /// Carries the dialog text and whether the caller should retry with elevation.
        /// </summary>
        private sealed class Result { public string Text; public bool NeedsElevation; }
        private static Result Query(string port) {
            bool admin = IsAdministrator();
            if (admin) EnableQueryPrivilege();
            StringBuilder mapping = new StringBuilder(32768);
            // A zero return means the port has no device mapping; the Win32 error code is appended
            // to the message.
            if (QueryDosDevice(port, mapping, mapping.Capacity) == 0) throw new InvalidOperationException("未找到 " + port + " 的系统设备映射，请刷新端口确认设备仍存在。（错误 " + Marshal.GetLastWin32Error() + "）");
            int denied;
            List<string> owners = FindOwners(mapping.ToString(), out denied);
            return new Result {
                NeedsElevation = !admin && owners.Count == 0 && denied > 0,
                Text = port + " 查询结果\r\n\r\n" + (owners.Count > 0 ? "当前持有该串口句柄的程序：\r\n" + string.Join("\r\n", owners) : "未查到占用程序。端口可能已释放，或驱动/权限限制了查询；这不代表端口一定可用。") + (denied > 0 ? "\r\n\r\n另有 " + denied + " 个进程无法检查，查询结果可能不完整。" : "") + "\r\n\r\n请在对应程序中关闭串口，再回地面站连接。"
            };
        }
        /// <summary>
        /// Returns 2 without showing any window for a malformed port name, otherwise 0 after the
        /// dialog closes. Here the name is matched ignoring case, so com3 is accepted.
        /// </summary>
        internal static int Run(string port) {
            if (!Regex.IsMatch(port ?? "", "^COM[1-9][0-9]*$", RegexOptions.IgnoreCase)) return 2;
            Application.EnableVisualStyles();
            using (Form dialog = new StationForm {
                Text = "查询占用程序 · " + port,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new System.Drawing.Size(700, 330),
                BackColor = System.Drawing.Color.FromArgb(8, 31, 45),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11.0f)
            }) {
                Label text = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = "正在查询 " + port + " 的设备句柄…", ForeColor = System.Drawing.Color.White };
                dialog.Controls.Add(text);
                // The query starts only after the window is shown, so the waiting text is visible
                // while it runs.
                dialog.Shown += async (sender, args) => {
                    Task<Result> owners = Task.Run(() => Query(port));
                    // Waits at most 12 seconds. On timeout the query task is not cancelled; its
                    // result is simply never shown.
                    Task completed = await Task.WhenAny(owners, Task.Delay(12000));
                    if (completed != owners) { text.Text = "查询超时。设备驱动可能没有及时响应，请关闭此窗口后重试。"; return; }
                    try {
                        Result result = await owners;
                        // The user may have closed the window during the await.
                        if (dialog.IsDisposed) return;
                        text.Text = result.Text;
                        if (!result.NeedsElevation) return;
                        text.Text = "普通权限未能确定占用者，正在申请管理员权限继续查询…";
                        try {
                            // Starts an elevated copy of this executable; on success this dialog
                            // closes and the new process shows its own result.
                            using (Process helper = Process.Start(StartInfo(port, true))) {
                                if (helper == null) throw new InvalidOperationException("未能启动管理员查询助手。");
                            }
                            dialog.Close();
                        } catch (Win32Exception ex) {
                            // Native error 1223 is shown with the text for cancelled
                            // authorization; other errors show the system message.
                            text.Text = ex.NativeErrorCode == 1223 ? "已取消管理员授权。\r\n\r\n普通权限无法确定占用程序，不能判断端口一定可用。" : "无法启动管理员查询：\r\n" + ex.Message;
                        }
                    } catch (Exception ex) { if (!dialog.IsDisposed) text.Text = "无法完成查询：\r\n" + ex.Message; }
                };
                Application.Run(dialog);
            }
            return 0;
        }
        /// <summary>
        /// Checks StartInfo and MatchesDevice cases first. It then expects FindOwners to list this
        /// process, because the sentinel NUL handle it opens is expected to be named \Device\Null.
        /// </summary>
        internal static bool SelfTest() {
            if (StartInfo("COM5", false).WindowStyle != ProcessWindowStyle.Normal
                || StartInfo("COM5", true).Verb != "runas"
                || StartInfo("COM5", true).WindowStyle != ProcessWindowStyle.Normal
                || !MatchesDevice("\\Device\\Serial1", "\\device\\serial1")
                || MatchesDevice("\\Device\\Serial10", "\\Device\\Serial1")
                || MatchesDevice(null, "\\Device\\Serial1")) return false;
            int denied;
            return FindOwners("\\Device\\Null", out denied).Any(x => x.Contains("PID " + Process.GetCurrentProcess().Id + "）"));
        }
        /// <summary>
        /// Keeps a NUL handle open for 20 seconds so that another process can find it.
        /// </summary>
        internal static void HoldTestHandle() {
            IntPtr file = CreateFile("NUL", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            try { Thread.Sleep(20000); }
            finally { if (file != new IntPtr(-1)) CloseHandle(file); }
        }
        /// <summary>
        /// Starts this executable with the test-holder argument, then polls FindOwners up to 15
        /// times, 100 ms apart, for the child's PID. The finally block kills the child if it is
        /// still running.
        /// </summary>
        internal static bool CrossProcessSelfTest() {
            using (Process child = Process.Start(new ProcessStartInfo {
                FileName = Application.ExecutablePath,
                Arguments = "--com-owner-test-holder",
                UseShellExecute = false,
                CreateNoWindow = true
            })) {
                try {
                    for (int attempt = 0; attempt < 15; attempt++) {
                        int denied;
                        List<string> owners = FindOwners("\\Device\\Null", out denied);
                        if (owners.Any(x => x.Contains("PID " + child.Id + "）"))) return true;
                        Thread.Sleep(100);
                    }
                    return false;
                } finally {
                    if (!child.HasExited) { child.Kill(); child.WaitForExit(); }
                }
            }
        }
        /// <summary>
        /// Entries are read by offset using Marshal.SizeOf, so field order and sizes must match the
        /// native record.
        /// </summary>
        private struct HandleEntry { public IntPtr Object; public IntPtr ProcessId; public IntPtr Handle; public uint Access; public ushort Backtrace; public ushort TypeIndex; public uint Attributes; public uint Reserved; }
        /// <summary>
        /// Length and MaximumLength count bytes, not characters.
        /// </summary>
        private struct UnicodeString { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }
        private struct Luid { public uint Low; public int High; }
        /// <summary>
        /// Single-entry privilege set laid out flat: the count, the two LUID halves, then the
        /// attributes.
        /// </summary>
        private struct TokenPrivilege { public uint Count; public uint Low; public int High; public uint Attributes; }
    }
}
