// One test a job of the shell, through CloudBridge created by a real ShellForm.
using System.Diagnostics;
using Xunit;
using static CyneRen.Tests.Stands;

namespace CyneRen.Tests;

/// <summary>
/// Tests in the same named xUnit collection never run in parallel with one another, so the shared
/// bridge, form, logs and stub state are touched by one test at a time.
/// </summary>
[Collection("stands")]
public sealed class JobTests
{
    /// <summary>
    /// Control.Invoke runs the job on the form's UI thread and blocks until it returns, and an
    /// assertion that fails inside the job is rethrown here, so the test still fails.
    /// </summary>
    private static void Ui(Action job) => Form.Invoke(job);

    /// <summary>Runs xdotool in the tests' X session, as a user's hand on the windows.</summary>
    private static string Xdo(string args)
    {
        // Redirecting standard output requires UseShellExecute to be false.
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe; Trim
        // drops the trailing newline so window ids compare exactly.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    [Fact]
    public void Start_SelfTestWritesVersionReply()
    {
        var dir = Path.Combine(Root, "src", "bin", "Debug", "net48");
        var log = Path.Combine(dir, "self-test.log");
        // A log left by an earlier run would let the wait below pass at once, so it is removed
        // first.
        if (File.Exists(log)) File.Delete(log);
        var psi = new ProcessStartInfo("mono", "CyneRen.exe --no-elevate") { UseShellExecute = false, WorkingDirectory = dir };
        psi.Environment["SELDAREL_SELFTEST"] = "1";
        using var p = Process.Start(psi)!;
        // The finally kills the shell whether the wait succeeds or throws, so no process outlives
        // the test.
        try { Until(() => File.Exists(log) && File.ReadAllText(log).Contains("SELFTEST_OK"), 60); }
        finally { p.Kill(); }
        // This is the same 2.3.0 that Updates_CheckAndDownload expects as the latest version.
        Assert.Contains("2.3.0", File.ReadAllText(log));
    }

    [Fact]
    public async Task Backend_LoginTokenAnd401()
    {
        var login = Json(await Bridge.Request("POST", "/user/login", "{\"username\":\"ann\",\"password\":\"pw\"}", true));
        // The token is read from data.token of the login reply and handed to the bridge for the
        // requests that follow.
        Bridge.SetToken(login.GetProperty("data").GetProperty("token").GetString()!);
        Assert.Contains("\"ann\"", await Bridge.Request("GET", "/user/info", "", false));
        // With an unknown token the reply code is -4000, and the bridge must then have cleared its
        // token, so GetToken gives an empty string.
        Bridge.SetToken("stale");
        Assert.Equal(-4000, Json(await Bridge.Request("GET", "/user/info", "", false)).GetProperty("code").GetInt32());
        Assert.Equal("", Bridge.GetToken());
    }

    [Fact]
    public void Window_FullScreenAndMaximize()
    {
        // Window state belongs to the form, so every call runs on its UI thread.
        Ui(() =>
        {
            Bridge.BeginDrag();
            Bridge.BeginResize(17);
            Assert.True(Bridge.SetFullScreen(true));
            Assert.True(Bridge.IsFullScreen());
            // SetFullScreen returns the resulting state: true after asking for true, false after
            // asking for false.
            Assert.False(Bridge.SetFullScreen(false));
            Bridge.ToggleMaximize();
            Assert.True(Bridge.IsMaximized());
            Bridge.ToggleMaximize();
            // After maximize is toggled back off, minimizing must not report the window as
            // maximized.
            Bridge.Minimize();
            Assert.False(Bridge.IsMaximized());
        });
    }

    [Fact]
    public void ExternalLinks_OnlyHttpOpenInBrowser()
    {
        Assert.True(Bridge.OpenExternal("https://www.example.com/"));
        Assert.True(Bridge.OpenExternal(Api + "/app/getLastestVersion"));
        // Only http and https are opened; ftp and a relative path give false and log nothing.
        Assert.False(Bridge.OpenExternal("ftp://www.example.com/a"));
        Assert.False(Bridge.OpenExternal("/relative"));
        // The page asks for a new window, then closes the shell after 500 ms, so the shell exits
        // on its own within the 60000 ms wait.
        using var shell = Shell("window.open('https://www.example.com/new'); setTimeout(() => chrome.webview.hostObjects.bridge.CloseWindow(), 500);", new());
        Assert.True(shell.WaitForExit(60000));
        Until(() => Logged().Contains("browser https://www.example.com/new"));
        Assert.Contains("browser " + Api + "/app/getLastestVersion", Logged());
        // Three browser lines are expected: the two accepted OpenExternal calls and the
        // window.open from the page.
        Assert.Equal(3, File.ReadAllLines(ShellLog).Count(l => l.StartsWith("browser ")));
    }

    [Fact]
    public void Settings_SavedBesideExe()
    {
        Assert.True(Bridge.SaveSettings("{\"theme\":\"dark\"}"));
        // Text that is not valid JSON is refused, and the settings saved before it are kept, as
        // the next assert shows.
        Assert.False(Bridge.SaveSettings("{broken"));
        Assert.Contains("dark", Bridge.GetSettings());
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "data", "settings.json"), Bridge.GetSettingsPath());
        Bridge.RevealSettings();
        Until(() => Logged().Contains("explorer " + Bridge.GetSettingsPath()));
    }

    [Fact]
    public void Clipboard_RoundTrip()
    {
        string? text = null;
        // WinForms clipboard calls need a single-threaded apartment, so they run on their own STA
        // thread; Join makes the captured text visible before the assert.
        var t = new Thread(() => { Bridge.SetClipboardText("copied 文本"); text = Bridge.GetClipboardText(); });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        Assert.Equal("copied 文本", text);
    }

    [Fact]
    public void Gamepad_PadFileAndStreamMode()
    {
        // The pad line "1 4096 2 3" reads as index 1, buttons 4096, battery type 2 and level 3, as
        // the expected JSON spells out.
        File.WriteAllText(Pads, "1 4096 2 3\n");
        Assert.Equal("{\"connected\":true,\"index\":1,\"buttons\":4096,\"battery\":{\"type\":2,\"level\":3}}", Bridge.GetGamepadState());
        string on = "", off = "";
        Ui(() => on = Bridge.SetStreamMode(true, true));
        // An empty pad file means no pad: index -1, buttons 0 and a null battery.
        File.WriteAllText(Pads, "");
        Assert.Equal("{\"connected\":false,\"index\":-1,\"buttons\":0,\"battery\":null}", Bridge.GetGamepadState());
        Ui(() => off = Bridge.SetStreamMode(false, true));
        // The gamepad snapshot inside SetStreamMode's reply has no battery field, unlike
        // GetGamepadState.
        Assert.Equal("{\"connected\":true,\"index\":1,\"buttons\":4096}", Json(on).GetProperty("gamepad").GetRawText());
        // The pad file was emptied before stream mode was turned off, so that reply shows no pad.
        Assert.False(Json(off).GetProperty("gamepad").GetProperty("connected").GetBoolean());
        // Stream mode on turns the input method off and full screen on; turning it off reverses
        // both.
        Assert.False(Json(on).GetProperty("ime").GetBoolean());
        Assert.True(Json(on).GetProperty("fullscreen").GetBoolean());
        Assert.True(Json(off).GetProperty("ime").GetBoolean());
        Assert.False(Json(off).GetProperty("fullscreen").GetBoolean());
    }

    [Fact]
    public async Task Usb_BindWritesStreamOptions()
    {
        Assert.True(Json(Bridge.UsbEnvironment()).GetProperty("installed").GetBoolean());
        // Bus id 2-1 is the second device in the usbipd stub's starting list, which is why
        // devices[1] is checked after binding.
        Assert.Contains("\"busId\":\"2-1\"", Bridge.UsbDevices());
        var ini = StreamOptions.PortableIni(StreamEngine.ResolveExe()!)!;
        Assert.True(Json(Bridge.UsbBind("2-1")).GetProperty("forwarded").GetBoolean());
        // Binding also records the bus id in the portable ini beside the resolved engine exe.
        Assert.Contains("usbforwardingbound=2-1", File.ReadAllText(ini));
        Assert.True(Json(Bridge.UsbDevices()).GetProperty("devices")[1].GetProperty("shared").GetBoolean());
        Assert.True(Json(Bridge.UsbUnbind("2-1")).GetProperty("ok").GetBoolean());
        // Unbinding removes every mention of 2-1 from the ini.
        Assert.DoesNotContain("2-1", File.ReadAllText(ini));
        // Both an unknown bus id and an empty one are refused with ok false.
        Assert.False(Json(Bridge.UsbBind("9-9")).GetProperty("ok").GetBoolean());
        Assert.False(Json(Bridge.UsbBind("")).GetProperty("ok").GetBoolean());

        var first = Json(await Bridge.DownloadUsbip());
        var file = first.GetProperty("path").GetString()!;
        // The downloaded file must have the full length the backend serves.
        Assert.Equal(4_501_504, new FileInfo(file).Length);
        Until(() => Logged().Contains("explorer " + file));
        Assert.True(Json(await Bridge.DownloadUsbip()).GetProperty("cached").GetBoolean());
        // A truncated file must not count as cached, so the next call downloads it again.
        File.WriteAllText(file, "short");
        Assert.False(Json(await Bridge.DownloadUsbip()).GetProperty("cached").GetBoolean());
        // Deleting the file lets the next run begin uncached.
        File.Delete(file);
    }

    [Fact]
    public void Background_OrderAndReset()
    {
        var media = Path.Combine(AppContext.BaseDirectory, "data", "media");
        Directory.CreateDirectory(media);
        File.WriteAllText(Path.Combine(media, "background.png"), "png");
        // With only a png present, it is the background.
        Assert.Contains("\"name\":\"background.png\"", Bridge.GetBackground());
        File.WriteAllText(Path.Combine(media, "background.jpg"), "jpg");
        // Once a jpg sits beside the png, the jpg is chosen.
        Assert.StartsWith("https://seldarel.user/background.jpg?v=", Json(Bridge.GetBackground()).GetProperty("url").GetString());
        Assert.Equal("", Json(Bridge.ResetBackground()).GetProperty("url").GetString());
        // Reset clears the url and deletes every file in the media folder.
        Assert.Empty(Directory.GetFiles(media));
    }

    [Fact]
    public async Task Updates_CheckAndDownload()
    {
        var check = Json(await Bridge.CheckUpdate());
        Assert.True(check.GetProperty("hasUpdate").GetBoolean());
        Assert.Equal("2.3.0", check.GetProperty("latest").GetString());
        // Only http and https download urls are accepted.
        Assert.False(Json(Bridge.StartUpdateDownload("ftp://x/a.exe")).GetProperty("ok").GetBoolean());
        Assert.True(Json(Bridge.StartUpdateDownload(check.GetProperty("url").GetString()!)).GetProperty("ok").GetBoolean());
        // The download runs in the background; the test polls until it leaves the downloading
        // status.
        Until(() => Json(Bridge.GetUpdateState()).GetProperty("status").GetString() != "downloading");
        var state = Json(Bridge.GetUpdateState());
        Assert.Equal("done", state.GetProperty("status").GetString());
        Assert.Equal(100, state.GetProperty("percent").GetInt32());
        var setup = state.GetProperty("path").GetString()!;
        // A finished download's file length equals the total reported in the state.
        Assert.Equal(state.GetProperty("total").GetInt64(), new FileInfo(setup).Length);
        // Canceling after the download has finished does not remove the file, so opening it still
        // succeeds.
        Bridge.CancelUpdateDownload();
        Assert.True(Bridge.OpenDownloadedUpdate());
        Until(() => Logged().Contains("installer " + setup + "\n"));

        // A second backend that sends 5000 bytes a second keeps this download in progress long
        // enough to be canceled partway.
        var slow = Serve("backend", "--port", "18182", "--files", Path.Combine(Temp, "slow"), "--latest", "2.4.0", "--rate", "5000");
        try
        {
            Until(() => Ping("http://127.0.0.1:18182/app/getLastestVersion"));
            Assert.True(Json(Bridge.StartUpdateDownload("http://127.0.0.1:18182/release/CyneRen-Setup-2.4.0.exe")).GetProperty("ok").GetBoolean());
            // Waiting until some bytes have arrived makes the cancel land in the middle of the
            // transfer.
            Until(() => Json(Bridge.GetUpdateState()).GetProperty("received").GetInt64() > 0);
            Bridge.CancelUpdateDownload();
            Until(() => Json(Bridge.GetUpdateState()).GetProperty("status").GetString() != "downloading");
        }
        finally { slow.Kill(); }
        var canceled = Json(Bridge.GetUpdateState());
        Assert.Equal("canceled", canceled.GetProperty("status").GetString());
        Assert.False(Bridge.OpenDownloadedUpdate());
        // The pattern ends in * so that partial files with any suffix are also caught.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(canceled.GetProperty("path").GetString())!, "CyneRen-Setup-2.4.0.exe*"));
    }

    [Fact]
    public void EngineInfo_FindsEngine()
    {
        var info = Json(Bridge.StreamEngineInfo());
        Assert.True(info.GetProperty("ok").GetBoolean());
        Assert.EndsWith(Path.Combine("engine", "SeldarelCore.exe"), info.GetProperty("path").GetString());
    }

    [Fact]
    public void HostProbe_ReadsServerInfo()
    {
        var probe = Json(Bridge.ProbeHost(Host));
        Assert.True(probe.GetProperty("ok").GetBoolean());
        Assert.True(probe.GetProperty("up").GetBoolean());
        // Nothing listens on port 1, so that host is reported as down.
        Assert.False(Json(Bridge.ProbeHost("127.0.0.1:1")).GetProperty("up").GetBoolean());

        // A host paired before whose HTTPS port accepts but never answers the handshake.
        Pair();
        // Port 0 lets the system pick a free port. The listener is started but never accepts, so
        // connections are queued and no TLS handshake is ever answered.
        var stalled = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        stalled.Start();
        using var info = new System.Net.HttpListener();
        info.Prefixes.Add("http://127.0.0.1:48097/");
        info.Start();
        // BeginGetContext is called once, so this server answers a single request with XML naming
        // the stalled port as the HTTPS port.
        info.BeginGetContext(r =>
        {
            var c = info.EndGetContext(r);
            var xml = System.Text.Encoding.UTF8.GetBytes("<root><uniqueid>stall</uniqueid><HttpsPort>" + ((System.Net.IPEndPoint)stalled.LocalEndpoint).Port + "</HttpsPort></root>");
            c.Response.OutputStream.Write(xml, 0, xml.Length);
            c.Response.Close();
        }, null);
        var ini = StreamOptions.PortableIni(StreamEngine.ResolveExe()!)!;
        var paired = File.ReadAllLines(ini);
        var cert = paired.First(l => l.Contains("\\srvcert="));
        var hosts = Array.IndexOf(paired, "[hosts]") + 1;
        // A host entry with index 9 is inserted just after the [hosts] line. Its certificate line
        // is copied from the paired host with the index changed, for example "1\srvcert=X" becomes
        // "9\srvcert=X".
        File.WriteAllLines(ini, paired.Take(hosts).Concat(["9\\manualaddress=127.0.0.1", "9\\manualport=48097", "9\\uuid=stall", "9" + cert.Substring(cert.IndexOf('\\'))]).Concat(paired.Skip(hosts)));
        // Running the probe on a pool thread lets the test bound it: it must come back within
        // 10000 ms despite the stalled handshake.
        var stalledProbe = Task.Run(() => Bridge.ProbeHost("127.0.0.1:48097"));
        try
        {
            Assert.True(stalledProbe.Wait(10000));
            Assert.False(Json(stalledProbe.Result).GetProperty("localPaired").GetBoolean());
        }
        finally { File.WriteAllLines(ini, paired); stalled.Stop(); }
    }

    private static void Pair()
    {
        // 1234 is the PIN the host stub uses by default.
        Assert.True(Json(Bridge.StartPairHost(Host, "1234")).GetProperty("ok").GetBoolean());
        // Pairing runs in the background, so the state is polled until it stops running and only
        // then is checked.
        Until(() => !Json(Bridge.GetPairState()).GetProperty("running").GetBoolean());
        Assert.True(Json(Bridge.GetPairState()).GetProperty("paired").GetBoolean());
    }

    [Fact]
    public void PairingThenStreaming()
    {
        Pair();
        Assert.True(Json(Bridge.StopPairHost()).GetProperty("ok").GetBoolean());
        var probe = Json(Bridge.ProbeHost(Host));
        Assert.True(probe.GetProperty("paired").GetBoolean());
        Assert.True(probe.GetProperty("localPaired").GetBoolean());

        // The reply shows what the bridge settled on for 5120x2880 at 20 fps: width 3840, fps 30,
        // mode borderless and codec HEVC.
        var start = Json(Bridge.StartStreamHost(Host, "", 5120, 2880, 20, 20000, "Fullscreen", "{\"codec\":\"h265\"}"));
        Assert.Equal(3840, start.GetProperty("width").GetInt32());
        Assert.Equal(30, start.GetProperty("fps").GetInt32());
        Assert.Equal("borderless", start.GetProperty("mode").GetString());
        Assert.Equal("HEVC", start.GetProperty("codec").GetString());
        Until(() => Bridge.GetStreamLogById(Host).Contains("after-reveal"));
        Assert.Contains("Launch response", Bridge.GetStreamLog());
        Assert.True(Json(Bridge.GetStreamStateById(Host)).GetProperty("running").GetBoolean());
        // A second start while the session is still running is refused.
        Assert.False(Json(Bridge.StartStreamHost(Host, "", 1920, 1080, 60, 20000, "", "")).GetProperty("ok").GetBoolean());
        Assert.Equal(1, Json(Bridge.StopStreamHostById(Host)).GetProperty("stopped").GetInt32());
        var ended = Json(Bridge.GetStreamState());
        Assert.False(ended.GetProperty("running").GetBoolean());
        Assert.True(ended.GetProperty("ended").GetBoolean());

        Assert.True(Json(Bridge.PrewarmStreamHost(Host, "大屏", 1920, 1080, 60, 20000, "windowed", "")).GetProperty("prewarm").GetBoolean());
        // The second prewarm with the same settings reuses the session the first one made.
        Assert.True(Json(Bridge.PrewarmStreamHost(Host, "大屏", 1920, 1080, 60, 20000, "windowed", "")).GetProperty("reused").GetBoolean());
        Bridge.StopBackground();
        Assert.Equal(0, Json(Bridge.StopStreamHost()).GetProperty("sessions").GetInt32());
    }

    /// <summary>
    /// The page streams, the user closes the stream window, the page streams again with the same
    /// settings, and the host ends the session: the page's hooks follow each stage.
    /// </summary>
    [Fact]
    public void Streaming_StagesThroughThePage()
    {
        Pair();
        var lines = new List<string>();
        using var shell = Shell(@"(async () => {
  const b = chrome.webview.hostObjects.bridge, a = ['" + Host + @"', '桌面', 1280, 720, 60, 15000, 'borderless', '{}'];
  const sleep = ms => new Promise(r => setTimeout(r, ms));
  const until = async f => { let s; while (!f(s = JSON.parse(await b.GetStreamState()))) await sleep(100); return s; };
  console.log('start ' + await b.StartStreamHost(...a));
  console.log('connected ' + JSON.stringify(await until(s => s.connected)));
  await until(s => s.suspended);
  await sleep(1000);
  console.log('again ' + await b.StartStreamHost(...a));
  await until(s => s.ended);
  b.CloseWindow();
})();", lines);
        // The list is locked because shell output is gathered into it while the test reads it; the
        // 7 characters cut are the length of "[page] ".
        string[] Page() { lock (lines) return lines.Where(l => l.StartsWith("[page] ")).Select(l => l.Substring(7)).ToArray(); }
        string[] Hooks() => Page().Where(l => l.StartsWith("stream ")).ToArray();
        Until(() => Hooks().Length == 2 && Page().Any(l => l.StartsWith("connected ")), 60);
        Assert.Equal(new[] { "stream connected", "stream suspending" }, Hooks());
        Assert.Contains("\"title\":\"桌面 - " + Host + "\"", Page().Single(l => l.StartsWith("connected ")));
        var window = Xdo("search --onlyvisible --class SDL_app");
        Assert.NotEqual("", window);

        // Closing the stream window with alt+F4 must add the third hook, "stream suspended",
        // within the wait of 3.
        Xdo("windowactivate --sync " + window + " key alt+F4");
        Until(() => Hooks().Length == 3, 3);
        Until(() => Hooks().Length == 5);
        Assert.Contains("\"reused\":true", Page().Single(l => l.StartsWith("again ")));
        // The restarted stream is the reused session, so the same window id is found again.
        Assert.Equal(window, Xdo("search --onlyvisible --class SDL_app"));

        using var http = new System.Net.Http.HttpClient();
        // The host stub's /cancel ends the session; the page then sees ended and closes the shell.
        Assert.Contains("<cancel>1</cancel>", http.GetStringAsync("http://" + Host + "/cancel").Result);
        Assert.True(shell.WaitForExit(30000));
        Assert.Equal(new[] { "stream connected", "stream suspending", "stream suspended", "stream connected", "stream suspending", "stream ended" }, Hooks());

        // The stream ends while the page is still confirming the suspend that the minimize began.
        ShellForm shown = null!;
        var ends = 0;
        Ui(() =>
        {
            shown = new ShellForm();
            // The handler acts only on the first minimize. BeginInvoke queues the resume to run
            // after MinimizeForStream returns, while the suspend it began is still being
            // confirmed.
            shown.SizeChanged += (_, _) => { if (shown.WindowState == System.Windows.Forms.FormWindowState.Minimized && ends++ == 0) shown.BeginInvoke(shown.ResumeWebViewAfterStream); };
            shown.Show();
            shown.NotifyStreamConnected();
            shown.MinimizeForStream();
        });
        Until(() => ends > 0);
        Ui(() =>
        {
            var web = shown.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();
            Assert.True(web.Visible);
            // Even in this order the web view must end up visible and not suspended.
            Assert.False(web.CoreWebView2!.IsSuspended);
            shown.Close();
        });
    }

    [Fact]
    public void WallPreview_StartsClampedAndStops()
    {
        Pair();
        var start = Json(Bridge.StartWallPreview("w1", Host, "", 60, 100, 5000, 24));
        // The reply shows fps 24, width 320 and height 1080 for these arguments.
        Assert.Equal(24, start.GetProperty("fps").GetInt32());
        Assert.Equal(320, start.GetProperty("width").GetInt32());
        Assert.Equal(1080, start.GetProperty("height").GetInt32());
        Until(() => Json(Bridge.GetWallPreview("w1")).GetProperty("ready").GetBoolean());
        // An id with no preview is reported as missing.
        Assert.True(Json(Bridge.GetWallPreview("other")).GetProperty("missing").GetBoolean());
        Assert.Equal(10, Json(Bridge.SetWallPreviewFps(10)).GetProperty("fps").GetInt32());
        Assert.True(Json(Bridge.GetWallPreviewLog()).GetProperty("ok").GetBoolean());
        Bridge.StopWallPreview();
        // Once the preview has stopped, changing its fps is refused.
        Assert.False(Json(Bridge.SetWallPreviewFps(10)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void HostInfoAndPing()
    {
        var info = Json(Bridge.GetHostInfo());
        Assert.Equal("CyneRen", info.GetProperty("app").GetString());
        Assert.Equal(Bridge.GetSettingsPath(), info.GetProperty("settingsPath").GetString());
        // The screen and display sizes reported must agree in both width and height.
        Assert.Equal(info.GetProperty("screen").GetProperty("w").GetInt32(), info.GetProperty("display").GetProperty("w").GetInt32());
        Assert.Equal(info.GetProperty("screen").GetProperty("h").GetInt32(), info.GetProperty("display").GetProperty("h").GetInt32());
        Assert.Equal(1, Bridge.Ping());
    }
}
