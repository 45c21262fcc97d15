/*
 * The engine stand-in's stream window: an X window of class SDL_app, as the engine's SDL window is,
 * owned by this process (_NET_WM_PID), titled with the app and the host, and without a window
 * manager's frame in borderless mode. It stays unmapped when the engine is started hidden, until the
 * shell shows it. When it is closed (WM_DELETE_WINDOW) it is withdrawn if the shell asked for
 * FENVITIA_SUSPEND_ON_CLOSE=1, and the engine quits otherwise. Without an X display the stream runs
 * on without a window.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SeldarelCore;

internal static class StreamWindow
{
    private const string X11 = "libX11.so.6";
    private const int ClientMessage = 33, PropModeReplace = 0;
    private const long XaCardinal = 6;

    [StructLayout(LayoutKind.Sequential)] private struct ClassHint { public string Name, Class; }

    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X11)] private static extern int XDefaultScreen(IntPtr display);
    [DllImport(X11)] private static extern IntPtr XRootWindow(IntPtr display, int screen);
    [DllImport(X11)] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, UIntPtr borderColor, UIntPtr background);
    [DllImport(X11)] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport(X11)] private static extern int XSetClassHint(IntPtr display, IntPtr window, ref ClassHint hint);
    [DllImport(X11)] private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, byte[] data, int count);
    [DllImport(X11)] private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, long[] data, int count);
    [DllImport(X11)] private static extern int XSetWMProtocols(IntPtr display, IntPtr window, IntPtr[] protocols, int count);
    [DllImport(X11)] private static extern int XMapWindow(IntPtr display, IntPtr window);
    [DllImport(X11)] private static extern int XWithdrawWindow(IntPtr display, IntPtr window, int screen);
    [DllImport(X11)] private static extern int XFlush(IntPtr display);
    [DllImport(X11)] private static extern int XPending(IntPtr display);
    [DllImport(X11)] private static extern int XNextEvent(IntPtr display, [Out] long[] xevent);

    public static void Open(string title, string resolution, bool hidden, bool borderless, Action<string> log)
    {
        IntPtr d;
        try { d = XOpenDisplay(IntPtr.Zero); }
        catch (DllNotFoundException) { d = IntPtr.Zero; }
        if (d == IntPtr.Zero)
        {
            log("No X display: the stream has no window");
            return;
        }
        var size = resolution.Split('x');
        var screen = XDefaultScreen(d);
        var w = XCreateSimpleWindow(d, XRootWindow(d, screen), 0, 0, uint.Parse(size[0]), uint.Parse(size[1]), 0, UIntPtr.Zero, UIntPtr.Zero);
        var hint = new ClassHint { Name = "SeldarelCore", Class = "SDL_app" };
        XSetClassHint(d, w, ref hint);
        var name = Encoding.UTF8.GetBytes(title);
        foreach (var property in new[] { "_NET_WM_NAME", "WM_NAME" })
            XChangeProperty(d, w, XInternAtom(d, property, false), XInternAtom(d, "UTF8_STRING", false), 8, PropModeReplace, name, name.Length);
        XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", false), (IntPtr)XaCardinal, 32, PropModeReplace, new long[] { System.Diagnostics.Process.GetCurrentProcess().Id }, 1);
        // The Motif hints' decorations field, flagged by 2, set to none.
        if (borderless) XChangeProperty(d, w, XInternAtom(d, "_MOTIF_WM_HINTS", false), XInternAtom(d, "_MOTIF_WM_HINTS", false), 32, PropModeReplace, new long[] { 2, 0, 0, 0, 0 }, 5);
        var protocols = XInternAtom(d, "WM_PROTOCOLS", false);
        var delete = XInternAtom(d, "WM_DELETE_WINDOW", false);
        XSetWMProtocols(d, w, new[] { delete }, 1);
        if (!hidden) XMapWindow(d, w);
        XFlush(d);
        log("Stream window opened: " + title);
        var suspendOnClose = Environment.GetEnvironmentVariable("FENVITIA_SUSPEND_ON_CLOSE") == "1";
        new Thread(() =>
        {
            // An XEvent is 24 longs; a client message holds its type at 0, its message type at 5
            // and its first data item at 7. The thread waits in managed code, where the runtime can
            // stop it when the engine quits, not in Xlib.
            var e = new long[24];
            while (true)
            {
                if (XPending(d) == 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                XNextEvent(d, e);
                if ((int)e[0] != ClientMessage || e[5] != (long)protocols || e[7] != (long)delete) continue;
                if (!suspendOnClose)
                {
                    log("Stream window closed: quitting");
                    Environment.Exit(0);
                }
                XWithdrawWindow(d, w, screen);
                XFlush(d);
                log("Stream window closed: session suspended");
            }
        }) { IsBackground = true }.Start();
    }
}
