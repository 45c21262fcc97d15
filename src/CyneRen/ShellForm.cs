/*
 * Hosts the web interface in a WebView2 control that fills a borderless form, and turns page
 * requests for dragging, resizing, full screen and input-method control into Win32 calls. The
 * constructor sets geometry and creates the bridge. Load then runs InitializeAsync, which checks
 * for the runtime, picks a writable data folder, maps virtual host names to local folders and
 * navigates. While a stream runs, NotifyStreamConnected and OnSizeChanged hide or suspend the
 * WebView once the form is minimized. NotifyStreamSuspended and ResumeWebViewAfterStream bring the
 * window and page back. _webSuspendVersion is bumped on each hide, suspend and resume, so a
 * suspend still in flight can detect that it lost a race and undo itself.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyneRen;

/// <summary>
/// 开机到登录的唯一窗口：WebView2 全窗口承载整站（登录 → 选品类 → 换机 → 连接）。
/// 内部顶栏是自绘的（无系统标题栏和边框），在轨界面可拖边缩放。
/// </summary>
public sealed class ShellForm : Form
{
    readonly string _startQuery; // URL 查询串（带 #family= 等锚点），决定登录版启动还是回到上次
    /// <summary>
    /// Window style bits that CreateParams ORs back onto the window even though FormBorderStyle is
    /// None.
    /// </summary>
    private const int WsMinimizeBox = 0x20000, WsMaximizeBox = 0x10000, WsCaption = 0xC00000;
    /// <summary>
    /// WM_NCCALCSIZE is intercepted in WndProc so that no non-client frame is reserved.
    /// </summary>
    private const int WsSysMenu = 0x80000, WsThickFrame = 0x40000, WM_NCCALCSIZE = 0x83;
    public ShellForm(string startQuery = "")
    {
        _startQuery = startQuery;
        Text = "果真云电脑";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1600, 1000);
        MinimumSize = new Size(1180, 760);
        BackColor = ColorTranslator.FromHtml("#05060a");
        FormBorderStyle = FormBorderStyle.None;             // 无系统标题栏/边框：整窗就是页面顶栏 + WebView2
        // The resource name must match the embedded manifest name exactly; when it is absent, the
        // form keeps its default icon.
        using var iconStream = typeof(ShellForm).Assembly.GetManifestResourceStream("app.ico");
        if (iconStream != null) Icon = new Icon(iconStream);
        // The bridge must exist before InitializeAsync, which registers it with the page as the
        // host object "bridge".
        _bridge = new CloudBridge(this);
        Controls.Add(_web);
        // The handler is async, so Load returns at the first real await. WebView2 initialization
        // continues after the form is already shown.
        Load += async (_, _) => await InitializeAsync();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle exists at this point, so the DWM attributes apply to the real window and are
        // reapplied if the handle is ever recreated.
        ApplyDwmChrome(); // 圆角 + 极细暗边框
    }

    /// <summary>
    /// 无边框窗口的经典做法：去掉 WS_CAPTION/WS_THICKFRAME 后客户区会返回整个窗口
    /// 区域（小窗口贴屏顶时上边缘被吞掉一截）。这里保留 CAPTION/THICKFRAME 的样式位，
    /// 但拦掉 WM_NCCALCSIZE，让客户区 = 窗口区。可交互的几何以自绘顶栏为准。
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            // FormBorderStyle.None strips the caption and frame bits from base.CreateParams, so
            // they are added back here.
            var cp = base.CreateParams;
            cp.Style |= WsCaption | WsThickFrame | WsSysMenu | WsMinimizeBox | WsMaximizeBox; // 保留 Aero 吸附 + 外边缘缩放点位 + 任务栏入口
            return cp;
        }
    }

    /// <summary>拦 WM_NCCALCSIZE：客户区 = 窗口区（无系统框）；自绘的 8px 幽灵边作视觉边缘。</summary>
    protected override void WndProc(ref Message m)
    {
        // A nonzero WParam means the NCCALCSIZE_PARAMS form. Returning zero without calling base
        // keeps the proposed window rectangle as the client area. A zero WParam still goes to
        // base.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) { m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        UpdateMaximizedBounds();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        try { _bridge.StopBackground(); } catch { }
        base.OnFormClosed(e);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        UpdateMaximizedBounds();
    }

    private void UpdateMaximizedBounds()
    {
        if (!IsHandleCreated) return;
        // In full screen, MaximizedBounds holds the whole screen set by SetFullScreen; resetting
        // it to the working area here would shrink it back above the taskbar.
        if (_fullScreen) return;
        var screen = Screen.FromControl(this);
        // Compares first, so moving within one monitor does not reassign; moving to another
        // monitor picks up that monitor's working area.
        if (MaximizedBounds != screen.WorkingArea) MaximizedBounds = screen.WorkingArea;
    }

    /// <summary>Win11：无边框窗口给出圆角、暗色模式和极细暗边。</summary>
    private void ApplyDwmChrome()
    {
        try
        {
            // Return codes are ignored, so an attribute the system does not support leaves that
            // setting at its default; the catch covers the call itself throwing.
            int corner = 2; DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);
            int dark = 1; DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);   // 标题区配色走暗
            int border = 0x0A0605; DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref border, 4);   // COLORREF = 0x00BBGGRR（#05060A 的 BGR）
            int trans = 0; DwmSetWindowAttribute(Handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref trans, 4); // 不强制关闭 DWM 过渡
        }
        catch { }
    }
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with a hit-test code makes the system run its own move or size
    /// loop, as if that frame part had been pressed.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1, HT_CAPTION = 2;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>页面顶栏发起的窗口拖动：最大化拖下来 → 同一光标比例下还原。</summary>
    public void BeginDrag()
    {
        // Example: working area 1920x1040 at the origin, cursor at (960,10), restore size
        // 1600x1000. Then px = 0.5 and py ≈ 0.0096, so the restored window lands at (160,1) and
        // the cursor stays at the same relative spot.
        if (WindowState == FormWindowState.Maximized)
        {
            var cursor = Cursor.Position;
            var wa = Screen.FromControl(this).WorkingArea;
            // Clamping keeps the cursor between 8% and 92% across, and in the top half, of the
            // restored window.
            double px = Math.Clamp((double)(cursor.X - wa.Left) / Math.Max(1, wa.Width), 0.08, 0.92);
            double py = Math.Clamp((double)(cursor.Y - wa.Top) / Math.Max(1, wa.Height), 0.0, 0.5);
            WindowState = FormWindowState.Normal;
            // Falls back to the minimum size if RestoreBounds is smaller.
            int w = Math.Max(MinimumSize.Width, RestoreBounds.Width), h = Math.Max(MinimumSize.Height, RestoreBounds.Height);
            Bounds = new Rectangle(cursor.X - (int)(w * px), cursor.Y - (int)(h * py), w, h);
        }
        // The WebView holds mouse capture from the click; releasing it lets the synthetic
        // non-client press start the system loop.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
    }

    /// <summary>页面 8px 幽灵边发起的窗口缩放（edge 取 WM_NCHITTEST 的 HTLEFT..HTBOTTOMRIGHT 值）。</summary>
    public void BeginResize(int edge)
    {
        if (WindowState == FormWindowState.Maximized) return; // 最大化没有边可拖
        ReleaseCapture();
        // The edge value is forwarded unchanged as the hit-test code.
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)edge, IntPtr.Zero);
    }

    /// <summary>
    /// Created at field initialization and added to Controls in the constructor. CoreWebView2 stays
    /// null until EnsureCoreWebView2Async completes, so the stream methods check it for null.
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly CloudBridge _bridge;
    private bool _fullScreen;
    /// <summary>
    /// Captured when entering full screen and applied when leaving it; Empty means nothing was
    /// captured.
    /// </summary>
    private Rectangle _preFullscreenBounds = Rectangle.Empty;
    private FormWindowState _preFullscreenState = FormWindowState.Normal;
    /// <summary>
    /// The IME context detached from the window, kept so it can be reassociated.
    /// </summary>
    private IntPtr _imeContext = IntPtr.Zero;
    private bool _imeDisabled;

    /// <summary>全屏切换：只切这个 Form 的状态（不沾 VPlus）。返回切换后的真实状态。</summary>
    public bool IsFullScreen => _fullScreen;
    public bool SetFullScreen(bool on)
    {
        // Without a handle nothing changes, and the current state is returned.
        if (!IsHandleCreated) return _fullScreen;
        if (on == _fullScreen) return _fullScreen;
        if (on)
        {
            _preFullscreenState = WindowState;
            // When already minimized or maximized, RestoreBounds holds the normal-state rectangle
            // to come back to.
            _preFullscreenBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The flag is set before changing state because the resulting location change calls
            // UpdateMaximizedBounds, which would otherwise overwrite the full-screen bounds.
            _fullScreen = true;
            MaximizedBounds = Screen.FromControl(this).Bounds;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            // Cleared first so that UpdateMaximizedBounds runs and puts MaximizedBounds back to
            // the working area.
            _fullScreen = false;
            UpdateMaximizedBounds();
            WindowState = FormWindowState.Normal;
            // A zero width means no bounds were captured (Rectangle.Empty).
            if (_preFullscreenBounds.Width > 0) Bounds = _preFullscreenBounds;
            if (_preFullscreenState == FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
        }
        return _fullScreen;
    }

    /// <summary>中文输入法开关：关闭时断开窗口的 IME 上下文，开启时恢复。
    /// 调用失败时内部吞掉异常，返回当前的开关状态。</summary>
    public bool SetImeEnabled(bool enabled)
    {
        // Before the handle exists, the request is only recorded and echoed back.
        if (!IsHandleCreated) { _imeDisabled = !enabled; return enabled; }
        try
        {
            if (!enabled)
            {
                // A repeated disable keeps the first saved context instead of reading the now-null
                // association.
                if (!_imeDisabled)
                {
                    _imeContext = VPlusNative.ImmGetContext(Handle);
                    VPlusNative.ImmAssociateContext(Handle, IntPtr.Zero);
                    _imeDisabled = true;
                }
                return false;
            }
            if (_imeDisabled)
            {
                // If no context was saved, nothing is reassociated, but the flag is still cleared.
                if (_imeContext != IntPtr.Zero) VPlusNative.ImmAssociateContext(Handle, _imeContext);
                _imeContext = IntPtr.Zero;
                _imeDisabled = false;
            }
            return true;
        }
        catch { return !_imeDisabled; }
    }

    /// <summary>开播时为引擎窗口安装 ShowGuard。跨线程调用时封送到 UI 线程；封送失败或句柄
    /// 尚未创建时返回 null。</summary>
    internal EngineWindow.ShowGuard? InstallEngineShowGuard(Process process, IntPtr keep)
    {
        if (InvokeRequired)
        {
            // Invoke is synchronous, so the guard is returned to the calling thread. Any failure
            // during marshalling yields null.
            try { return (EngineWindow.ShowGuard?)Invoke(new Func<EngineWindow.ShowGuard?>(() => InstallEngineShowGuard(process, keep))); }
            catch { return null; }
        }
        return IsHandleCreated ? EngineWindow.InstallShowGuard(process, keep) : null;
    }

    /// <summary>开播：退出全屏状态并把窗口最小化到任务栏。</summary>
    public void MinimizeForStream()
    {
        // BeginInvoke returns at once; the minimize happens later on the UI thread.
        if (InvokeRequired) { BeginInvoke(MinimizeForStream); return; }
        // Clears full screen without restoring the saved bounds.
        _fullScreen = false;
        WindowState = FormWindowState.Minimized;
    }

    /// <summary>
    /// True from a stream connect until suspend or resume; while false, OnSizeChanged leaves the
    /// WebView alone.
    /// </summary>
    private bool _streamUiActive;
    /// <summary>
    /// True only after TrySuspendAsync succeeded; ResumeWebViewAfterStream and OnSizeChanged use it
    /// to decide whether to notify the page.
    /// </summary>
    private bool _streamWasSuspended;
    /// <summary>
    /// True while the control is hidden or suspended. _webSuspending blocks overlapping suspend
    /// attempts.
    /// </summary>
    private bool _webSuspended;
    private bool _webSuspending;
    private int _webSuspendVersion;
    /// <summary>
    /// Counts consecutive failed resumes and is reset on success.
    /// </summary>
    private int _webResumeAttempts;
    private static readonly string SelfTestLog = Path.Combine(AppContext.BaseDirectory, "self-test.log");
    private string _streamMode = "borderless";

    /// <summary>拉流已开始。Web 先请求动画切换流页面；普通模式收到确认后挂到任务栏，突出窗口模式保持可见。</summary>
    public void NotifyStreamConnected(string mode = "borderless")
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => NotifyStreamConnected(mode))); return; }
        // Any value other than "windowed" (ignoring case), including null, becomes "borderless".
        _streamMode = string.Equals(mode, "windowed", StringComparison.OrdinalIgnoreCase) ? "windowed" : "borderless";
        _streamUiActive = true;
        var core = _web.CoreWebView2;
        // With no WebView core there is no page to confirm, so a minimized form is hidden
        // directly.
        if (core == null)
        {
            if (WindowState == FormWindowState.Minimized) HideWebViewNow();
            return;
        }
        _ = NotifyStreamConnectedCoreAsync(core);
    }

    private async Task NotifyStreamConnectedCoreAsync(CoreWebView2 core)
    {
        bool delivered = false;
        try
        {
            var result = await core.ExecuteScriptAsync("window.__seldarelStreamConnected && window.__seldarelStreamConnected();");
            // The function must return true. If the function is missing, the && expression yields
            // undefined, which serializes as "null" and counts as not delivered.
            delivered = string.Equals(result, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch { }

        if (!delivered) { LogWebViewSuspend("stream-start: notify not delivered, WebView stays active"); return; }
        // The script was awaited, so the stream may have ended or the window been restored
        // meanwhile. If the form is not minimized yet, OnSizeChanged handles it when it is.
        if (!_streamUiActive || WindowState != FormWindowState.Minimized) return;
        if (_streamMode == "windowed") HideWebViewNow();
        else await SuspendWebViewAsync();
    }

    /// <summary>断线或用户断开时恢复窗口和页面。</summary>
    public void NotifyStreamSuspended()
    {
        if (InvokeRequired) { BeginInvoke(new Action(NotifyStreamSuspended)); return; }
        // Cleared before restoring so that the size change from un-minimizing does not suspend
        // again or start watching.
        _streamUiActive = false;
        RestoreAfterStream();
        // Resumes before notifying, so the page script can run.
        ResumeWebViewNow();
        var core = _web.CoreWebView2;
        if (core != null) _ = NotifyStreamSuspendedCoreAsync(core);
    }

    private async Task NotifyStreamSuspendedCoreAsync(CoreWebView2 core)
    {
        try { await core.ExecuteScriptAsync("window.__seldarelStreamSuspended && window.__seldarelStreamSuspended();"); }
        catch { }
    }

    public void ResumeWebViewAfterStream()
    {
        if (InvokeRequired) { BeginInvoke(new Action(ResumeWebViewAfterStream)); return; }
        // Read before ResumeWebViewNow clears it.
        var wasSuspended = _streamWasSuspended;
        _streamUiActive = false;
        ResumeWebViewNow();
        if (!wasSuspended) return;
        var core = _web.CoreWebView2;
        // Skipped if the resume failed and the WebView is still suspended.
        if (core != null && !core.IsSuspended) _ = NotifyStreamEndedCoreAsync(core);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (!_streamUiActive) return;
        if (WindowState == FormWindowState.Minimized)
        {
            // 突出窗口模式只隐藏控件，不挂起 WebView2。
            if (_streamMode == "windowed") HideWebViewNow();
            else _ = SuspendWebViewAsync();
            return;
        }
        // Restoring from minimized during a stream: resume, and if a real suspension was undone,
        // tell the page to watch again.
        var wasSuspended = _streamWasSuspended;
        ResumeWebViewNow();
        if (wasSuspended && !_webSuspended) _ = StartStreamWatchingAsync();
    }

    // 推流期间隐藏 WebView2 控件，减少页面渲染开销。
    private void HideWebViewNow()
    {
        // Idempotent: a second call while hidden or suspended does nothing.
        if (_webSuspended) return;
        try
        {
            _web.Visible = false;
            _webSuspended = true;
            // Bumping the version makes a suspend still awaiting TrySuspendAsync undo itself.
            _webSuspendVersion++;
            LogWebViewSuspend("stream-start: hidden");
        }
        catch (Exception ex)
        {
            _webSuspended = false;
            LogWebViewSuspend("stream-start: hide failed: " + ex.Message);
        }
    }

    private async Task SuspendWebViewAsync()
    {
        // Only borderless mode suspends; windowed mode only hides.
        if (_webSuspended || _webSuspending || _streamMode != "borderless") return;
        var core = _web.CoreWebView2;
        if (core == null) return;
        _webSuspending = true;
        var version = ++_webSuspendVersion;
        try
        {
            var result = await core.ExecuteScriptAsync("window.__seldarelStreamSuspending && window.__seldarelStreamSuspending();");
            // A hide or resume ran while the page was confirming, so this suspend is dropped and
            // the page is told to watch again.
            if (version != _webSuspendVersion) { _ = StartStreamWatchingAsync(); return; }
            // If the page does not confirm, the control is only hidden and the page keeps running.
            if (!string.Equals(result, "true", StringComparison.OrdinalIgnoreCase)) { LogWebViewSuspend("stream-start: page refused suspend"); HideWebViewNow(); return; }
            // Hidden and flagged before the await, so a resume during TrySuspendAsync sees state
            // to undo.
            _web.Visible = false;
            _webSuspended = true;
            var suspended = await core.TrySuspendAsync();
            // Another hide or resume ran during the await, so the suspension is undone and the
            // page is shown again.
            if (version != _webSuspendVersion)
            {
                if (core.IsSuspended) core.Resume();
                _web.Visible = true;
                _ = StartStreamWatchingAsync();
                return;
            }
            // The control stays hidden but the page keeps running, so it is told to watch;
            // _streamWasSuspended stays false.
            if (!suspended) { LogWebViewSuspend("stream-start: TrySuspendAsync returned false"); _ = StartStreamWatchingAsync(); return; }
            _streamWasSuspended = true;
            LogWebViewSuspend("stream-start: WebView2 suspended");
        }
        catch (Exception ex) { LogWebViewSuspend("stream-start: suspend failed: " + ex.Message); _web.Visible = false; _webSuspended = true; _ = StartStreamWatchingAsync(); }
        finally { _webSuspending = false; }
    }

    private async Task StartStreamWatchingAsync()
    {
        var core = _web.CoreWebView2;
        // Scripts cannot run in a suspended WebView, so nothing is sent then.
        if (core == null || core.IsSuspended) return;
        try { await core.ExecuteScriptAsync("window.__seldarelStreamWatching && window.__seldarelStreamWatching();"); }
        catch { }
    }

    private async Task NotifyStreamEndedCoreAsync(CoreWebView2 core)
    {
        try { await core.ExecuteScriptAsync("window.__seldarelStreamEnded && window.__seldarelStreamEnded();"); }
        catch { }
    }

    private void ResumeWebViewNow()
    {
        var core = _web.CoreWebView2;
        // Nothing to do when the control is neither hidden nor suspended, nor a suspend in flight.
        if (!_webSuspended && !_webSuspending && (core == null || !core.IsSuspended)) return;
        // Invalidates any suspend still in flight.
        _webSuspendVersion++;
        try
        {
            // Shown even without a core, as HideWebViewNow may have hidden it before initialization.
            if (core != null && core.IsSuspended) core.Resume();
            _web.Visible = true;
            _webSuspended = false;
            _streamWasSuspended = false;
            _webResumeAttempts = 0;
            LogWebViewSuspend("stream-end: WebView2 resumed");
        }
        catch (Exception ex)
        {
            _webSuspended = true;
            _webResumeAttempts++;
            LogWebViewSuspend("stream-end: resume failed(" + _webResumeAttempts + "): " + ex.Message);
            // Failures 1 to 5 each schedule a retry 300 ms later on the UI thread; the sixth
            // consecutive failure reloads the page instead.
            if (_webResumeAttempts <= 5) BeginInvoke(new Action(async () => { await Task.Delay(300); ResumeWebViewNow(); }));
            else
            {
                LogWebViewSuspend("stream-end: reloading WebView after repeated resume failures");
                try { _web.Reload(); } catch { }
            }
        }
    }

    private static void LogWebViewSuspend(string message)
    {
        try
        {
            // Writes to data/webview-suspend.log under the program directory with a local
            // timestamp; any I/O failure is ignored.
            var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(dataDir);
            File.AppendAllText(Path.Combine(dataDir, "webview-suspend.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    public void RestoreAfterStream()
    {
        if (InvokeRequired) { BeginInvoke(RestoreAfterStream); return; }
        if (!IsHandleCreated) return;
        // Un-minimizes first, then shows, activates and brings the window to the foreground; a
        // SetForegroundWindow failure is ignored.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        try { SetForegroundWindow(Handle); } catch { }
    }

    /// <summary>
    /// The WebView2 folder, resolved once, so that the bridge's media folder stays beside the folder
    /// the page's host names were mapped with.
    /// </summary>
    internal static readonly Lazy<string> DataDir = new(ResolveDataDir);

    /// <summary>用户数据目录优先放在程序目录。某些用户（例如复制到 Downloads 的第二份副本）
    /// 对程序目录没有写权限时，WebView2 会因共享进程错误停在空白页；这时回退到当前用户的本地应用数据目录。</summary>
    private static string ResolveDataDir()
    {
        // Tries the program directory first, then the per-user local application data folder.
        foreach (var dir in new[] { Path.Combine(AppContext.BaseDirectory, "data", "WebView2"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyneRen", "WebView2") })
        {
            // Writes and deletes a probe file to confirm write access; any failure moves on to the
            // next candidate.
            try { Directory.CreateDirectory(dir); var probe = Path.Combine(dir, ".write-probe"); File.WriteAllText(probe, "1"); File.Delete(probe); return dir; }
            catch { continue; }
        }
        // If both fail, the program directory is still returned, and the failure surfaces in
        // CreateAsync, caught in InitializeAsync.
        return Path.Combine(AppContext.BaseDirectory, "data", "WebView2");
    }

    private static bool HasWebView2Runtime()
    {
        // An empty version string or an exception both count as no runtime.
        try { return !string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    private Task<bool> EnsureWebView2ReadyAsync()
    {
        // Returns completed tasks; nothing here waits for an install.
        if (HasWebView2Runtime()) return Task.FromResult(true);
        var result = MessageBox.Show(this,
            "缺少 Microsoft Edge WebView2 运行时，客户端无法显示界面。\n是否现在打开微软官方下载页面？\n安装完成后请重新启动果真云电脑。",
            "果真云电脑", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result == DialogResult.Yes)
        {
            try { Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
            catch { }
        }
        // Returns false whether or not the user chose to open the page, so the caller closes the
        // form.
        return Task.FromResult(false);
    }

    private async Task InitializeAsync()
    {
        var webRoot = Path.Combine(AppContext.BaseDirectory, "web");
        if (!await EnsureWebView2ReadyAsync()) { Close(); return; }
        try
        {
            var dataDir = DataDir.Value;
            // A null browser folder means the installed runtime is used.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "WebView2 初始化失败：\n" + ex.Message, "果真云电脑", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        // Initialization succeeded at this point, so CoreWebView2 is not null.
        var core = _web.CoreWebView2;
        // 整站借稳定域名加载，localStorage 等和浏览器版共享
        core.SetVirtualHostNameToFolderMapping("seldarel.app", webRoot, CoreWebView2HostResourceAccessKind.Allow);
        // The media folder is created before mapping so the host name has an existing target. It
        // is the bridge's wallpaper folder, which follows the WebView2 folder's fallback when the
        // program directory is not writable.
        core.SetVirtualHostNameToFolderMapping("seldarel.user", CloudBridge.MediaDir(), CoreWebView2HostResourceAccessKind.Allow); // 2.0.38：让页面直接把本地壁纸文件 URL 交给 Chromium 渲染
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false; // 参考客户端风格：不要浏览器右键菜单
        core.Settings.IsZoomControlEnabled = false;          // 禁掉页面自身 Ctrl+滚轮 / Ctrl+ 缩放
        core.Settings.AreBrowserAcceleratorKeysEnabled = true; // 保留 Ctrl+R 等浏览器加速键（页面无右键菜单，故不会误触刷新）
        core.Settings.IsGeneralAutofillEnabled = false;      // 表单"已保存表单信息"关
        core.Settings.IsPasswordAutosaveEnabled = false;     // 密码自动保存关
        // The page reaches this object as chrome.webview.hostObjects.bridge, as the self-test
        // script below does.
        core.AddHostObjectToScript("bridge", _bridge);
        // 外链（<a target="_blank"> / window.open）在系统默认浏览器打开，不再套一层客户端窗口
        core.NewWindowRequested += (_, e) => { e.Handled = true; _bridge.OpenExternal(e.Uri); };
        // Self-test runs only when the variable equals exactly "1".
        var selfTest = Environment.GetEnvironmentVariable("SELDAREL_SELFTEST") == "1";
        if (selfTest)
        {
            // Each string the page posts is appended as one line to self-test.log in the program
            // directory.
            core.WebMessageReceived += (_, e) =>
            {
                try { File.AppendAllText(SelfTestLog, e.TryGetWebMessageAsString() + Environment.NewLine); } catch { }
            };
        }
        core.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess)
            {
                // Shown for every failed navigation, including later ones.
                MessageBox.Show(this, $"页面加载失败：{e.WebErrorStatus}", "果真云电脑");
                return;
            }

            // 启动自检：加载成功后跑一次版本请求，把结果写入自检日志。
            if (!selfTest) return;
            // Calls the bridge once and posts the first 400 characters of the raw result, or the
            // error message, back to the host.
            await core.ExecuteScriptAsync("(async () => { try { const raw = await chrome.webview.hostObjects.bridge.Request('GET','/app/getLastestVersion','{}',false); chrome.webview.postMessage('SELFTEST_OK ' + String(raw).slice(0, 400)); } catch (e) { chrome.webview.postMessage('SELFTEST_ERR ' + e.message); } })()");
        };
        // The start query is appended verbatim, so it must be empty or begin with "?" or "#".
        _web.Source = new Uri("https://seldarel.app/index.html" + _startQuery);
    }
}
