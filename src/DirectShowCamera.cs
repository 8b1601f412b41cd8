// DirectShow camera for the camera page: lists video input devices and runs one capture graph
// (preview inside a host window, optionally also writing the capture stream to an AVI file).
// Uses the COM interfaces declared in src/_______-v1.36.3.cs. Windows only; elsewhere COM activation fails.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace WaterRocketGroundStation
{
    // AM_MEDIA_TYPE; a class so that it marshals as a pointer to the structure.
    [StructLayout(LayoutKind.Sequential)]
    internal class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        /// <summary>
        /// unkPtr and formatPtr come back owned by the receiver of the structure; ReadCodec
        /// releases unkPtr with Marshal.Release and frees formatPtr with FreeCoTaskMem after
        /// reading it.
        /// </summary>
        public IntPtr unkPtr;
        public int formatSize;
        /// <summary>
        /// formatSize is the byte length of the block at formatPtr; ReadCodec checks it before
        /// reading the frame time, width and height at fixed offsets inside that block.
        /// </summary>
        public IntPtr formatPtr;
    }

    // IID_IBaseFilter: filters are only passed between graph interfaces, never called directly.
    [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBaseFilterMarker { }

    // IVideoWindow derives from IDispatch; the slots up to SetWindowPosition keep the vtable order.
    [ComImport, Guid("56A868B4-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IVideoWindow
    {
        /// <summary>
        /// Every slot returns the raw HRESULT instead of throwing; the session passes put_Owner
        /// through Check and ignores the results of the style and visibility calls.
        /// </summary>
        [PreserveSig] int put_Caption([MarshalAs(UnmanagedType.BStr)] string caption);
        [PreserveSig] int get_Caption([MarshalAs(UnmanagedType.BStr)] out string caption);
        [PreserveSig] int put_WindowStyle(int style);
        [PreserveSig] int get_WindowStyle(out int style);
        [PreserveSig] int put_WindowStyleEx(int style);
        [PreserveSig] int get_WindowStyleEx(out int style);
        [PreserveSig] int put_AutoShow(int autoShow);
        [PreserveSig] int get_AutoShow(out int autoShow);
        [PreserveSig] int put_WindowState(int state);
        [PreserveSig] int get_WindowState(out int state);
        [PreserveSig] int put_BackgroundPalette(int palette);
        [PreserveSig] int get_BackgroundPalette(out int palette);
        [PreserveSig] int put_Visible(int visible);
        [PreserveSig] int get_Visible(out int visible);
        [PreserveSig] int put_Left(int left);
        [PreserveSig] int get_Left(out int left);
        [PreserveSig] int put_Width(int width);
        [PreserveSig] int get_Width(out int width);
        [PreserveSig] int put_Top(int top);
        [PreserveSig] int get_Top(out int top);
        [PreserveSig] int put_Height(int height);
        [PreserveSig] int get_Height(out int height);
        [PreserveSig] int put_Owner(IntPtr owner);
        [PreserveSig] int get_Owner(out IntPtr owner);
        [PreserveSig] int put_MessageDrain(IntPtr drain);
        [PreserveSig] int get_MessageDrain(out IntPtr drain);
        [PreserveSig] int get_BorderColor(out int color);
        [PreserveSig] int put_BorderColor(int color);
        [PreserveSig] int get_FullScreenMode(out int mode);
        [PreserveSig] int put_FullScreenMode(int mode);
        [PreserveSig] int SetWindowForeground(int focus);
        [PreserveSig] int NotifyOwnerMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [PreserveSig] int SetWindowPosition(int left, int top, int width, int height);
    }

    internal static class DirectShowCamera
    {
        /// <summary>
        /// Read from the Guid attribute on IBaseFilterMarker, so the session's BindToObject asks
        /// for the same interface id the graph calls use.
        /// </summary>
        internal static readonly Guid BaseFilterId = typeof(IBaseFilterMarker).GUID;
        private static readonly Guid SystemDeviceEnum = new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
        private static readonly Guid VideoInputCategory = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");

        // FriendlyName of every video input device, in the order DirectShowCameraSession indexes them.
        public static List<string> DeviceNames()
        {
            // Enumeration failure, including the NotSupportedException Create throws on Unix,
            // yields an empty list rather than an exception.
            var names = new List<string>();
            List<IMoniker> devices;
            try { devices = Devices(); }
            catch (Exception) { return names; }
            foreach (IMoniker device in devices)
            {
                string name = FriendlyName(device);
                // A device without a readable name gets a numbered label equal to its 1-based
                // position, e.g. the third device gets 3.
                names.Add(string.IsNullOrWhiteSpace(name) ? "摄像头 " + (names.Count + 1) : name);
                // Devices hands ownership of each moniker to the caller, so each one is released
                // as soon as its name is read.
                Marshal.ReleaseComObject(device);
            }
            return names;
        }

        // Windows reports COM failures as COMException; a runtime without COM (Mono on Linux) fails underneath the activator,
        // where Mono 6.8 aborts the whole process instead of throwing, so it is not asked there.
        internal static object Create(Guid classId)
        {
            // Checked before any type lookup, so on Unix no activation is attempted at all.
            if (Environment.OSVersion.Platform == PlatformID.Unix) throw new NotSupportedException("此系统无法使用 DirectShow 摄像头组件（COM 不可用）");
            // COMException and UnauthorizedAccessException pass through unchanged so callers can
            // tell device and access errors apart; anything else becomes NotSupportedException,
            // unwrapping one level because CreateInstance reports constructor failures as
            // TargetInvocationException.
            try { return Activator.CreateInstance(Type.GetTypeFromCLSID(classId, true)); }
            catch (Exception ex) when (!(ex is COMException) && !(ex is UnauthorizedAccessException))
            {
                throw new NotSupportedException("此系统无法使用 DirectShow 摄像头组件（COM 不可用）", ex.InnerException ?? ex);
            }
        }

        /// <summary>
        /// Returns the video input monikers in enumeration order; the caller owns each one and must
        /// release it. A nonzero CreateClassEnumerator result, which includes S_FALSE for an empty
        /// category, or a null enumerator gives an empty list.
        /// </summary>
        internal static List<IMoniker> Devices()
        {
            var list = new List<IMoniker>();
            object enumerator = null;
            IEnumMoniker items = null;
            try
            {
                enumerator = Create(SystemDeviceEnum);
                Guid category = VideoInputCategory;
                if (((ICreateDevEnum)enumerator).CreateClassEnumerator(ref category, out items, 0) != 0 || items == null) return list;
                var one = new IMoniker[1];
                // Next returns 0 only when it fetched a moniker; clearing the slot after each add
                // keeps the array from holding a second reference to a moniker already in the
                // list.
                while (items.Next(1, one, IntPtr.Zero) == 0 && one[0] != null) { list.Add(one[0]); one[0] = null; }
                return list;
            }
            finally
            {
                if (items != null) Marshal.ReleaseComObject(items);
                if (enumerator != null) Marshal.ReleaseComObject(enumerator);
            }
        }

        /// <summary>
        /// Binds the moniker to its property bag and reads FriendlyName; any exception, a nonzero
        /// Read result or a non-string value gives null. The bag is released on every path, the
        /// moniker stays with the caller.
        /// </summary>
        private static string FriendlyName(IMoniker device)
        {
            object bag = null;
            try
            {
                Guid id = typeof(IPropertyBag).GUID;
                device.BindToStorage(null, null, ref id, out bag);
                object value = null;
                return ((IPropertyBag)bag).Read("FriendlyName", ref value, IntPtr.Zero) == 0 ? value as string : null;
            }
            catch (Exception) { return null; }
            finally { if (bag != null) Marshal.ReleaseComObject(bag); }
        }
    }

    /// <summary>
    /// Owns one running capture graph from a successful constructor until Dispose; a failing
    /// constructor disposes what it built and rethrows.
    /// </summary>
    internal sealed class DirectShowCameraSession : IDisposable
    {
        /// <summary>
        /// Check turns AccessDenied into UnauthorizedAccessException and adds a busy hint to the
        /// message for DeviceBusy.
        /// </summary>
        private const int AccessDenied = unchecked((int)0x80070005), DeviceBusy = unchecked((int)0x800700AA);
        /// <summary>
        /// Styles for the embedded preview: a child of the owner handle that clips sibling and
        /// child windows so it does not paint over neighbouring controls.
        /// </summary>
        private const int WS_CHILD = 0x40000000, WS_CLIPSIBLINGS = 0x04000000, WS_CLIPCHILDREN = 0x02000000;
        private static readonly Guid FilterGraph = new Guid("E436EBB3-524F-11CE-9F53-0020AF0BA770");
        private static readonly Guid CaptureGraphBuilder = new Guid("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
        private static readonly Guid CaptureCategory = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA");
        private static readonly Guid PreviewCategory = new Guid("FB6C4282-0353-11D1-905F-0000C0CC16BA");
        private static readonly Guid VideoMedia = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid AviSubtype = new Guid("E436EB88-524F-11CE-9F53-0020AF0BA770");
        private static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
        private static readonly Guid VideoInfo2 = new Guid("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
        private static readonly Guid Rgb24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
        private static readonly Guid Rgb32 = new Guid("E436EB7E-524F-11CE-9F53-0020AF0BA770");

        private IGraphBuilder graph;
        private ICaptureGraphBuilder2 builder;
        private IBaseFilterMarker device, mux;
        private object sink;
        private IVideoWindow window;
        /// <summary>
        /// running tells Dispose whether Stop is needed; disposed limits the release sequence to
        /// one run, including when the constructor's catch has already called Dispose.
        /// </summary>
        private bool running, disposed;

        /// <summary>
        /// Set during construction whether or not a recording path was given; "未知" when the format
        /// cannot be read.
        /// </summary>
        public string RecordingCodec { get; private set; }

        public DirectShowCameraSession(int deviceIndex, IntPtr ownerWindow, int width, int height, string recordingPath)
        {
            try
            {
                // A fresh enumeration in DeviceNames order; only the filter bound from the chosen
                // index is kept, and the finally block releases every moniker.
                List<IMoniker> devices = DirectShowCamera.Devices();
                try
                {
                    if (deviceIndex < 0 || deviceIndex >= devices.Count) throw new InvalidOperationException("未找到所选摄像头，请刷新摄像头列表");
                    Guid filterId = DirectShowCamera.BaseFilterId;
                    object filter;
                    devices[deviceIndex].BindToObject(null, null, ref filterId, out filter);
                    device = (IBaseFilterMarker)filter;
                }
                finally { foreach (IMoniker moniker in devices) Marshal.ReleaseComObject(moniker); }
                graph = (IGraphBuilder)DirectShowCamera.Create(FilterGraph);
                builder = (ICaptureGraphBuilder2)DirectShowCamera.Create(CaptureGraphBuilder);
                // The builder must know the graph before filters are added and streams rendered;
                // each step goes through Check, so a failing HRESULT throws into the catch below.
                Check(builder.SetFiltergraph(graph), "无法建立摄像头采集图");
                Check(graph.AddFilter(device, "Camera"), "无法加入摄像头设备");
                Guid capture = CaptureCategory, preview = PreviewCategory, video = VideoMedia;
                // With a path, the capture pin is rendered into an AVI mux writing that file
                // before the preview branch is rendered; without one only the preview branch
                // exists.
                if (recordingPath != null)
                {
                    Guid avi = AviSubtype;
                    Check(builder.SetOutputFileName(ref avi, recordingPath, out mux, out sink), "无法创建录像文件");
                    Check(builder.RenderStream(ref capture, ref video, device, null, mux), "摄像头无法输出录像数据流");
                }
                Check(builder.RenderStream(ref preview, ref video, device, null, null), "摄像头无法输出预览画面");
                // Queries the capture category's stream config even without recording; ReadCodec
                // never throws.
                RecordingCodec = ReadCodec(capture, video);
                // The cast queries the graph object itself for IVideoWindow, which controls the
                // rendered preview.
                window = (IVideoWindow)graph;
                Check(window.put_Owner(ownerWindow), "无法嵌入摄像头预览窗口");
                window.put_WindowStyle(WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN);
                Resize(width, height);
                // -1 is the COM true value expected by put_Visible.
                window.put_Visible(-1);
                var control = (IMediaControl)graph;
                // Set before Run so Dispose also issues Stop when Run or the state wait fails.
                running = true;
                int hr = control.Run(), state;
                // A return of 1 (S_FALSE) means the state change is still in progress; GetState
                // waits up to 3000 ms and its HRESULT is what Check then sees.
                if (hr == 1) hr = control.GetState(3000, out state);
                Check(hr, "摄像头无法开始采集");
            }
            catch (Exception ex)
            {
                // Releases whatever was created so far; a raw COMException carrying AccessDenied
                // is rethrown as UnauthorizedAccessException, matching what Check throws for the
                // same code.
                Dispose();
                var com = ex as COMException;
                if (com != null && com.ErrorCode == AccessDenied) throw new UnauthorizedAccessException(com.Message, com);
                throw;
            }
        }

        /// <summary>
        /// Fills the owner from its top-left corner with each dimension clamped to at least 1, e.g.
        /// 0×0 becomes 1×1. Does nothing before the window is attached or after Dispose, and COM
        /// errors are swallowed.
        /// </summary>
        public void Resize(int width, int height)
        {
            IVideoWindow target = window;
            if (target == null) return;
            try { target.SetWindowPosition(0, 0, Math.Max(1, width), Math.Max(1, height)); }
            catch (Exception) { }
        }

        // Stopping the graph makes the AVI mux write its index; releasing the graph closes the file and frees the device.
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Errors from Stop, hiding and detaching are swallowed so the release sequence below
            // always runs.
            if (graph != null && running) try { ((IMediaControl)graph).Stop(); } catch (Exception) { }
            if (window != null) try { window.put_Visible(0); window.put_Owner(IntPtr.Zero); } catch (Exception) { }
            window = null;
            // The graph is released last, and every field is nulled so Resize and any later call
            // see nothing to act on.
            Release(sink); Release(mux); Release(builder); Release(device); Release(graph);
            sink = null; mux = null; builder = null; device = null; graph = null;
        }

        /// <summary>
        /// Skips null and non-COM objects and swallows release errors, so Dispose can pass every
        /// field however far construction got.
        /// </summary>
        private static void Release(object item) { if (item != null && Marshal.IsComObject(item)) try { Marshal.ReleaseComObject(item); } catch (Exception) { } }

        /// <summary>
        /// Any non-negative HRESULT, S_FALSE included, counts as success. Failures carry the hex
        /// code, e.g. 0x800700AA gives the message plus "：摄像头正被其他程序占用（0x800700AA）".
        /// </summary>
        private static void Check(int hr, string message)
        {
            if (hr >= 0) return;
            string code = "（0x" + hr.ToString("X8") + "）";
            if (hr == AccessDenied) throw new UnauthorizedAccessException(message + "：Windows 拒绝访问摄像头" + code);
            throw new COMException(message + (hr == DeviceBusy ? "：摄像头正被其他程序占用" : "") + code, hr);
        }

        // The capture pin's current format, e.g. "MJPG · 1280×720 · 30 fps"; it is written to the AVI uncompressed.
        private string ReadCodec(Guid category, Guid video)
        {
            object found = null;
            AMMediaType type = null;
            try
            {
                Guid id = typeof(IAMStreamConfig).GUID;
                // Looks for IAMStreamConfig on the device's video pin of the given category; any
                // result other than 0, or no interface, returns "未知".
                if (builder.FindInterface(ref category, ref video, device, ref id, out found) != 0 || found == null) return "未知";
                if (((IAMStreamConfig)found).GetFormat(out type) != 0 || type == null) return "未知";
                // The two RGB subtypes get names; a subtype ending in the shared suffix carries a
                // four-character code in its first four bytes, shown as ASCII such as MJPG; any
                // other is shown as the braced upper-case GUID.
                string text = type.subType == Rgb24 ? "RGB24" : type.subType == Rgb32 ? "RGB32"
                    : type.subType.ToString().EndsWith("-0000-0010-8000-00aa00389b71", StringComparison.OrdinalIgnoreCase) ? Encoding.ASCII.GetString(type.subType.ToByteArray(), 0, 4).Trim()
                    : type.subType.ToString("B").ToUpperInvariant();
                // header is the offset of the bitmap header inside the format block for the two
                // known format types; width is 4 bytes into it and height 8, taken as absolute
                // because top-down bitmaps store a negative height. formatSize must cover header
                // plus 40 bytes before anything is read.
                int header = type.formatType == VideoInfo ? 48 : type.formatType == VideoInfo2 ? 72 : -1;
                if (header > 0 && type.formatPtr != IntPtr.Zero && type.formatSize >= header + 40)
                {
                    // The frame time at offset 40 is in 100-nanosecond units, so fps = 1e7 /
                    // frameTime, e.g. 333333 gives 30.0; zero or negative leaves out the fps part.
                    long frameTime = Marshal.ReadInt64(type.formatPtr, 40);
                    text += " · " + Marshal.ReadInt32(type.formatPtr, header + 4) + "×" + Math.Abs(Marshal.ReadInt32(type.formatPtr, header + 8));
                    if (frameTime > 0) text += " · " + Math.Round(1e7 / frameTime, 1) + " fps";
                }
                return text;
            }
            catch (Exception) { return "未知"; }
            finally
            {
                // The format block and the optional IUnknown from GetFormat are freed on every
                // path, including early returns and the catch.
                if (type != null && type.formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(type.formatPtr);
                if (type != null && type.unkPtr != IntPtr.Zero) Marshal.Release(type.unkPtr);
                Release(found);
            }
        }
    }
}
