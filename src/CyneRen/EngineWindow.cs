/*
 * Finds, hides and reveals the streaming engine's top-level windows through user32. The engine is
 * started hidden; until its log shows video, every window of its process is kept hidden, and a
 * ShowGuard (a WinEvent hook installed on the UI thread) hides each window of the process the
 * moment it is shown, except the one handle it is told to keep. The stream window is the engine's
 * SDL window. Where user32 or one of its entry points is absent, every member gives the neutral
 * answer: no window, false, empty text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CyneRen;

internal static class EngineWindow
{
    private const string StreamWindowClass = "SDL_app";
    private const int SW_HIDE = 0, SW_SHOW = 5, GWL_EXSTYLE = -20, GA_ROOT = 2, OBJID_WINDOW = 0;
    private const int WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;
    private const uint EVENT_OBJECT_SHOW = 0x8002, WINEVENT_OUTOFCONTEXT = 0;
    private const uint SWP_SHOWWINDOW = 0x40, SWP_FRAMECHANGED = 0x20, SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4;
    private const uint CURSOR_SHOWING = 1;

    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct CursorInfo { public int Size; public uint Flags; public IntPtr Cursor; public Point Position; }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hWnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hWnd, int flags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern bool GetClipCursor(out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc callback, uint processId, uint threadId, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);

    /// <summary>
    /// Hides every top-level window of one process as soon as it is shown, except the kept handle.
    /// The hook lives on the thread that installed it, which must pump messages, and is removed there.
    /// </summary>
    internal sealed class ShowGuard : IDisposable
    {
        private readonly WinEventProc _callback;
        private readonly SynchronizationContext? _owner = SynchronizationContext.Current;
        private IntPtr _hook;
        private IntPtr _keep;

        internal ShowGuard(uint processId, IntPtr keep)
        {
            _keep = keep;
            // The delegate is held in a field so the collector can't free it while the hook is set.
            _callback = OnShow;
            _hook = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, IntPtr.Zero, _callback, processId, 0, WINEVENT_OUTOFCONTEXT);
        }

        public void Keep(IntPtr h) => _keep = h;

        private void OnShow(IntPtr hook, uint eventType, IntPtr hWnd, int idObject, int idChild, uint thread, uint time)
        {
            if (idObject != OBJID_WINDOW || idChild != 0 || hWnd == IntPtr.Zero || hWnd == _keep) return;
            if (GetAncestor(hWnd, GA_ROOT) == hWnd) ShowWindow(hWnd, SW_HIDE);
        }

        public void Dispose()
        {
            if (_owner != null && SynchronizationContext.Current != _owner) _owner.Post(_ => Unhook(), null);
            else Unhook();
        }

        private void Unhook()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWinEvent(_hook);
            _hook = IntPtr.Zero;
        }
    }

    public static ShowGuard? InstallShowGuard(Process process, IntPtr keep) => Call(() => new ShowGuard((uint)process.Id, keep), null);

    public static void HideAllWindows(Process p) => HideAllExcept(p, IntPtr.Zero);

    public static void HideAllExcept(Process p, IntPtr h) => Call(() =>
    {
        foreach (var w in Windows(p))
            if (w != h && IsWindowVisible(w)) ShowWindow(w, SW_HIDE);
        return true;
    }, false);

    /// <summary>The engine's SDL window with its title, shown or not; a zero handle when there is none yet.</summary>
    public static (IntPtr, string) FindStreamWindow(Process p) => Call(() =>
    {
        foreach (var w in Windows(p))
            if (ClassName(w) == StreamWindowClass) return (w, Title(w));
        return (IntPtr.Zero, "");
    }, (IntPtr.Zero, ""));

    public static bool IsVisible(IntPtr h) => h != IntPtr.Zero && Call(() => IsWindowVisible(h), false);

    public static bool Exists(IntPtr h) => h != IntPtr.Zero && Call(() => IsWindow(h), false);

    /// <summary>Shows the window, over the whole screen it is on when fillScreen is set, and brings it forward.</summary>
    public static void Reveal(IntPtr h, bool fillScreen) => Call(() =>
    {
        if (fillScreen)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(h).Bounds;
            SetWindowPos(h, IntPtr.Zero, screen.Left, screen.Top, screen.Width, screen.Height, SWP_SHOWWINDOW | SWP_FRAMECHANGED);
        }
        else ShowWindow(h, SW_SHOW);
        SyncTaskbarVisibility(h);
        SetForegroundWindow(h);
        return true;
    }, false);

    public static bool IsForeground(IntPtr h) => h != IntPtr.Zero && Call(() => GetForegroundWindow() == h, false);

    /// <summary>
    /// Windows lets only the foreground thread hand the foreground on, so this thread joins the
    /// current foreground window's input queue for the switch.
    /// </summary>
    public static void ForceForeground(IntPtr h) => Call(() =>
    {
        var current = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var self = GetCurrentThreadId();
        var attached = current != 0 && current != self && AttachThreadInput(self, current, true);
        try
        {
            BringWindowToTop(h);
            SetForegroundWindow(h);
        }
        finally
        {
            if (attached) AttachThreadInput(self, current, false);
        }
        return true;
    }, false);

    /// <summary>A shown stream window gets a taskbar button; a hidden one is kept off the taskbar.</summary>
    public static void SyncTaskbarVisibility(IntPtr h) => Call(() =>
    {
        var style = GetWindowLong(h, GWL_EXSTYLE);
        var wanted = IsWindowVisible(h) ? (style | WS_EX_APPWINDOW) & ~WS_EX_TOOLWINDOW : (style | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW;
        if (wanted != style)
        {
            SetWindowLong(h, GWL_EXSTYLE, wanted);
            SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
        return true;
    }, false);

    /// <summary>Cursor position, clip rectangle and visibility against the window's rectangle, for the diagnostic log.</summary>
    public static string MouseSnapshot(IntPtr h) => Call(() =>
    {
        GetCursorPos(out var pos);
        GetClipCursor(out var clip);
        GetWindowRect(h, out var win);
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        var shown = GetCursorInfo(ref info) && (info.Flags & CURSOR_SHOWING) != 0;
        return $"pos={pos.X},{pos.Y} clip={Text(clip)} window={Text(win)} cursor={(shown ? "shown" : "hidden")} foreground={GetForegroundWindow() == h}";
    }, "");

    public static string Describe(IntPtr h) => Call(() =>
    {
        GetWindowRect(h, out var r);
        return $"hwnd=0x{h.ToInt64():X} class={ClassName(h)} title=\"{Title(h)}\" visible={IsWindowVisible(h)} rect={Text(r)}";
    }, "");

    /// <summary>
    /// Gives each stream its own window-placement file beside the engine, named after the stream,
    /// so that sessions for different hosts don't restore each other's window positions.
    /// </summary>
    public static void IsolatePlacement(ProcessStartInfo psi, string exe, string name)
    {
        var dir = Path.Combine(Path.GetDirectoryName(exe)!, "placement");
        try { Directory.CreateDirectory(dir); } catch { }
        psi.Environment["FENVITIA_PLACEMENT_FILE"] = Path.Combine(dir, name + ".ini");
    }

    private static List<IntPtr> Windows(Process p)
    {
        var found = new List<IntPtr>();
        var pid = (uint)p.Id;
        EnumWindows((w, _) =>
        {
            if (GetWindowThreadProcessId(w, out var owner) != 0 && owner == pid) found.Add(w);
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static string Title(IntPtr h)
    {
        var sb = new StringBuilder(256);
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string ClassName(IntPtr h)
    {
        var sb = new StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string Text(Rect r) => $"{r.Left},{r.Top},{r.Right},{r.Bottom}";

    private static T Call<T>(Func<T> call, T neutral)
    {
        try { return call(); }
        catch (DllNotFoundException) { return neutral; }
        catch (EntryPointNotFoundException) { return neutral; }
    }
}
