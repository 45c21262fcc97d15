// One test a job of JOBS.md, through CloudBridge created by a real ShellForm.
using System.Diagnostics;
using Xunit;
using static CyneRen.Tests.Stands;

namespace CyneRen.Tests;

[Collection("stands")]
public sealed class JobTests
{
    private static void Ui(Action job) => Form.Invoke(job);

    [Fact]
    public void Start_SelfTestWritesVersionReply()
    {
        var dir = Path.Combine(Root, "src", "bin", "Debug", "net48");
        var log = Path.Combine(dir, "self-test.log");
        if (File.Exists(log)) File.Delete(log);
        var psi = new ProcessStartInfo("mono", "CyneRen.exe --no-elevate") { UseShellExecute = false, WorkingDirectory = dir };
        psi.Environment["SELDAREL_SELFTEST"] = "1";
        using var p = Process.Start(psi)!;
        try { Until(() => File.Exists(log) && File.ReadAllText(log).Contains("SELFTEST_OK"), 60); }
        finally { p.Kill(); }
        Assert.Contains("2.3.0", File.ReadAllText(log));
    }

    [Fact]
    public async Task Backend_LoginTokenAnd401()
    {
        var login = Json(await Bridge.Request("POST", "/user/login", "{\"username\":\"ann\",\"password\":\"pw\"}", true));
        Bridge.SetToken(login.GetProperty("data").GetProperty("token").GetString()!);
        Assert.Contains("\"ann\"", await Bridge.Request("GET", "/user/info", "", false));
        Bridge.SetToken("stale");
        Assert.Equal(-4000, Json(await Bridge.Request("GET", "/user/info", "", false)).GetProperty("code").GetInt32());
        Assert.Equal("", Bridge.GetToken());
    }

    [Fact]
    public void Window_FullScreenAndMaximize()
    {
        Ui(() =>
        {
            Bridge.BeginDrag();
            Bridge.BeginResize(17);
            Assert.True(Bridge.SetFullScreen(true));
            Assert.True(Bridge.IsFullScreen());
            Assert.False(Bridge.SetFullScreen(false));
            Bridge.ToggleMaximize();
            Assert.True(Bridge.IsMaximized());
            Bridge.ToggleMaximize();
            Bridge.Minimize();
            Assert.False(Bridge.IsMaximized());
        });
    }

    [Fact]
    public void ExternalLinks_OnlyHttp()
    {
        Assert.False(Bridge.OpenExternal("file:///etc/passwd"));
        Assert.False(Bridge.OpenExternal("/relative"));
    }

    [Fact]
    public void Settings_SavedBesideExe()
    {
        Assert.True(Bridge.SaveSettings("{\"theme\":\"dark\"}"));
        Assert.False(Bridge.SaveSettings("{broken"));
        Assert.Contains("dark", Bridge.GetSettings());
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "data", "settings.json"), Bridge.GetSettingsPath());
        Bridge.RevealSettings();
    }

    [Fact]
    public void Clipboard_RoundTrip()
    {
        string? text = null;
        var t = new Thread(() => { Bridge.SetClipboardText("copied 文本"); text = Bridge.GetClipboardText(); });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        Assert.Equal("copied 文本", text);
    }

    [Fact]
    public void Gamepad_NoPadAndStreamMode()
    {
        Assert.Equal("{\"connected\":false,\"index\":-1,\"buttons\":0,\"battery\":null}", Bridge.GetGamepadState());
        string on = "", off = "";
        Ui(() => { on = Bridge.SetStreamMode(true, true); off = Bridge.SetStreamMode(false, true); });
        Assert.False(Json(on).GetProperty("ime").GetBoolean());
        Assert.True(Json(on).GetProperty("fullscreen").GetBoolean());
        Assert.True(Json(off).GetProperty("ime").GetBoolean());
        Assert.False(Json(off).GetProperty("fullscreen").GetBoolean());
    }

    [Fact]
    public async Task Usb_BindWritesStreamOptions()
    {
        Assert.True(Json(Bridge.UsbEnvironment()).GetProperty("installed").GetBoolean());
        Assert.Contains("\"busId\":\"2-1\"", Bridge.UsbDevices());
        var ini = StreamOptions.PortableIni(StreamEngine.ResolveExe()!)!;
        Assert.True(Json(Bridge.UsbBind("2-1")).GetProperty("forwarded").GetBoolean());
        Assert.Contains("usbforwardingbound=2-1", File.ReadAllText(ini));
        Assert.True(Json(Bridge.UsbDevices()).GetProperty("devices")[1].GetProperty("shared").GetBoolean());
        Assert.True(Json(Bridge.UsbUnbind("2-1")).GetProperty("ok").GetBoolean());
        Assert.DoesNotContain("2-1", File.ReadAllText(ini));
        Assert.False(Json(Bridge.UsbBind("9-9")).GetProperty("ok").GetBoolean());
        Assert.False(Json(Bridge.UsbBind("")).GetProperty("ok").GetBoolean());

        var first = Json(await Bridge.DownloadUsbip());
        var file = first.GetProperty("path").GetString()!;
        Assert.Equal(4_501_504, new FileInfo(file).Length);
        Assert.True(Json(await Bridge.DownloadUsbip()).GetProperty("cached").GetBoolean());
        File.WriteAllText(file, "short");
        Assert.False(Json(await Bridge.DownloadUsbip()).GetProperty("cached").GetBoolean());
        File.Delete(file);
    }

    [Fact]
    public void Background_OrderAndReset()
    {
        var media = Path.Combine(AppContext.BaseDirectory, "data", "media");
        Directory.CreateDirectory(media);
        File.WriteAllText(Path.Combine(media, "background.png"), "png");
        Assert.Contains("\"name\":\"background.png\"", Bridge.GetBackground());
        File.WriteAllText(Path.Combine(media, "background.jpg"), "jpg");
        Assert.StartsWith("https://seldarel.user/background.jpg?v=", Json(Bridge.GetBackground()).GetProperty("url").GetString());
        Assert.Equal("", Json(Bridge.ResetBackground()).GetProperty("url").GetString());
        Assert.Empty(Directory.GetFiles(media));
    }

    [Fact]
    public async Task Updates_CheckAndDownload()
    {
        var check = Json(await Bridge.CheckUpdate());
        Assert.True(check.GetProperty("hasUpdate").GetBoolean());
        Assert.Equal("2.3.0", check.GetProperty("latest").GetString());
        Assert.False(Json(Bridge.StartUpdateDownload("ftp://x/a.exe")).GetProperty("ok").GetBoolean());
        Assert.True(Json(Bridge.StartUpdateDownload(check.GetProperty("url").GetString()!)).GetProperty("ok").GetBoolean());
        Until(() => Json(Bridge.GetUpdateState()).GetProperty("status").GetString() != "downloading");
        var state = Json(Bridge.GetUpdateState());
        Assert.Equal("done", state.GetProperty("status").GetString());
        Assert.Equal(100, state.GetProperty("percent").GetInt32());
        Assert.Equal(300_000, new FileInfo(state.GetProperty("path").GetString()!).Length);
        Bridge.CancelUpdateDownload();
        Bridge.OpenDownloadedUpdate();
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
        Assert.False(Json(Bridge.ProbeHost("127.0.0.1:1")).GetProperty("up").GetBoolean());
    }

    private static void Pair()
    {
        Assert.True(Json(Bridge.StartPairHost(Host, "1234")).GetProperty("ok").GetBoolean());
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

        var start = Json(Bridge.StartStreamHost(Host, "", 5120, 2880, 20, 20000, "Fullscreen", "{\"codec\":\"h265\"}"));
        Assert.Equal(3840, start.GetProperty("width").GetInt32());
        Assert.Equal(30, start.GetProperty("fps").GetInt32());
        Assert.Equal("borderless", start.GetProperty("mode").GetString());
        Assert.Equal("HEVC", start.GetProperty("codec").GetString());
        Until(() => Bridge.GetStreamLogById(Host).Contains("Received first video packet"));
        Assert.Contains("Launch response", Bridge.GetStreamLog());
        Assert.True(Json(Bridge.GetStreamStateById(Host)).GetProperty("running").GetBoolean());
        Assert.False(Json(Bridge.StartStreamHost(Host, "", 1920, 1080, 60, 20000, "", "")).GetProperty("ok").GetBoolean());
        Assert.Equal(1, Json(Bridge.StopStreamHostById(Host)).GetProperty("stopped").GetInt32());
        var ended = Json(Bridge.GetStreamState());
        Assert.False(ended.GetProperty("running").GetBoolean());
        Assert.True(ended.GetProperty("ended").GetBoolean());

        Assert.True(Json(Bridge.PrewarmStreamHost(Host, "大屏", 1920, 1080, 60, 20000, "windowed", "")).GetProperty("prewarm").GetBoolean());
        Assert.True(Json(Bridge.PrewarmStreamHost(Host, "大屏", 1920, 1080, 60, 20000, "windowed", "")).GetProperty("reused").GetBoolean());
        Bridge.StopBackground();
        Assert.Equal(0, Json(Bridge.StopStreamHost()).GetProperty("sessions").GetInt32());
    }

    [Fact]
    public void WallPreview_StartsClampedAndStops()
    {
        Pair();
        var start = Json(Bridge.StartWallPreview("w1", Host, "", 60, 100, 5000, 24));
        Assert.Equal(24, start.GetProperty("fps").GetInt32());
        Assert.Equal(320, start.GetProperty("width").GetInt32());
        Assert.Equal(1080, start.GetProperty("height").GetInt32());
        Until(() => Json(Bridge.GetWallPreview("w1")).GetProperty("ready").GetBoolean());
        Assert.True(Json(Bridge.GetWallPreview("other")).GetProperty("missing").GetBoolean());
        Assert.Equal(10, Json(Bridge.SetWallPreviewFps(10)).GetProperty("fps").GetInt32());
        Assert.True(Json(Bridge.GetWallPreviewLog()).GetProperty("ok").GetBoolean());
        Bridge.StopWallPreview();
        Assert.False(Json(Bridge.SetWallPreviewFps(10)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void HostInfoAndPing()
    {
        var info = Json(Bridge.GetHostInfo());
        Assert.Equal("CyneRen", info.GetProperty("app").GetString());
        Assert.Equal(Bridge.GetSettingsPath(), info.GetProperty("settingsPath").GetString());
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, info.GetProperty("screen").ValueKind);
        Assert.Equal(1, Bridge.Ping());
    }
}
