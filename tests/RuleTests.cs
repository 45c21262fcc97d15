// The rules and branches the jobs rest on, grouped by class.
using System.Diagnostics;
using Xunit;
using static CyneRen.Tests.Stands;

namespace CyneRen.Tests;

[Collection("stands")]
public sealed class RuleTests
{
    /// <summary>
    /// Makes a fresh directory holding an empty portable.dat and returns an engine.exe path in it,
    /// without creating that file. The marker is what lets PortableIni produce a path here: the
    /// "none" directory used below has no marker, and PortableIni returns null for it.
    /// </summary>
    private static string PortableExe()
    {
        var dir = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "portable.dat"), "");
        return Path.Combine(dir, "engine.exe");
    }

    [Fact]
    public void StreamOptions_ParseCoercesAndClamps()
    {
        // Each raw value is expected to be coerced. " H265 " becomes HEVC despite the padding,
        // "absolute" becomes absolute-video, "5.1" becomes 5.1-surround, fullscreen becomes
        // borderless and "hlg" becomes 2. "yes" for vsync gives false, 1 for hdr gives true, 1000
        // clamps to 500, 1 raises to 2 and the string "40" raises to 50.
        var o = StreamOptions.Parse("{\"codec\":\" H265 \",\"mouseMode\":\"absolute\",\"audioConfig\":\"5.1\",\"windowMode\":\"fullscreen\",\"hdrMode\":\"hlg\","
            + "\"vsync\":\"yes\",\"hdr\":1,\"mouseReportRate\":1000,\"gamepadQuitCombo\":1,\"streamScaleRatio\":\"40\",\"shortcuts\":{\"Quit\":\"ctrl+q\",\"quit\":\"alt+q\",\"Long\":\"" + new string('x', 65) + "\"}}");
        Assert.Equal(("HEVC", "absolute-video", "5.1-surround", "borderless", 2), (o.Codec, o.MouseMode, o.AudioConfig, o.WindowMode, o.HdrMode));
        Assert.Equal((false, true, 500, 2, 50), (o.Vsync, o.Hdr, o.MouseReportRate, o.GamepadQuitCombo, o.StreamScaleRatio));
        // Quit and quit fold into one entry holding the later value alt+q, and the entry whose
        // value is 65 characters long is dropped.
        Assert.Equal("alt+q", Assert.Single(o.Shortcuts).Value);
        // A numeric hdrMode is taken as it stands.
        Assert.Equal(2, StreamOptions.Parse("{\"hdrMode\":2}").HdrMode);
        // A JSON array and malformed text both fall back to the defaults, compared through
        // Signature rather than field by field.
        Assert.Equal(new StreamOptions().Signature(), StreamOptions.Parse("[1]").Signature());
        Assert.Equal(new StreamOptions().Signature(), StreamOptions.Parse("{broken").Signature());
    }

    [Fact]
    public void StreamOptions_ArgumentsGiveExplicitFlags()
    {
        var args = new List<string>();
        StreamOptions.Parse("{\"hdr\":true,\"vsync\":false,\"shortcuts\":{\"Quit\":\"ctrl+q\"}}").AppendArguments(args);
        Assert.Contains("--hdr", args);
        // A false vsync still produces an explicit --no-vsync flag instead of being left out.
        Assert.Contains("--no-vsync", args);
        // The value after --keyboard-shortcuts is JSON whose key is lower-cased, so Quit is read
        // back as quit.
        Assert.Equal("ctrl+q", Json(args[args.IndexOf("--keyboard-shortcuts") + 1]).GetProperty("quit").GetString());
        args.Clear();
        new StreamOptions().AppendArguments(args);
        // Default options carry no shortcuts, so the flag and its value are left out entirely.
        Assert.DoesNotContain("--keyboard-shortcuts", args);
    }

    [Fact]
    public void StreamOptions_PortableSettingsMergeIntoGeneral()
    {
        var exe = PortableExe();
        var ini = StreamOptions.PortableIni(exe)!;
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // Sets up a [General] section whose WindowMode key is padded and mixed-case, between two
        // sections that must survive untouched.
        File.WriteAllLines(ini, ["[hosts]", "1\\uuid=x", "[General]", "keep=1", " WindowMode = 1", "[Other]", "a=b"]);
        StreamOptions.Parse("{\"windowMode\":\"windowed\",\"mouseMode\":\"local\"}").ApplyPortableSettings(exe);
        var lines = File.ReadAllLines(ini);
        // The padded key is rewritten in place as windowmode=2, with windowed mapped to 2, and the
        // [hosts] lines keep their order.
        Assert.Equal(["[hosts]", "1\\uuid=x", "[General]", "keep=1", "windowmode=2"], lines.Take(5));
        Assert.Contains("mouseMode=2", lines);
        // [Other] is second to last and the first five lines are fixed, so the new mouseMode=2
        // line lands at the end of [General] and not at the end of the file.
        Assert.Equal("[Other]", lines[^2]);
        Assert.Null(StreamOptions.PortableIni(Path.Combine(Temp, "none", "engine.exe")));
    }

    [Fact]
    public void StreamOptions_UsbForwardingListIsSortedAndDeduplicated()
    {
        var exe = PortableExe();
        // The ini does not exist yet, so this first call has to create it.
        Assert.True(StreamOptions.SetUsbForwardingBound(exe, "2-1", true));
        // The padded id is trimmed to 1-4.
        Assert.True(StreamOptions.SetUsbForwardingBound(exe, " 1-4 ", true));
        Assert.True(StreamOptions.SetUsbForwardingBound(exe, "2-1", true));
        var ini = StreamOptions.PortableIni(exe)!;
        // The repeated 2-1 is stored once, and the list is sorted and joined with ", ".
        Assert.Contains("usbforwardingbound=1-4, 2-1", File.ReadAllLines(ini));
        Assert.True(StreamOptions.SetUsbForwardingBound(exe, "1-4", false));
        Assert.Contains("usbforwardingbound=2-1", File.ReadAllLines(ini));
        // A blank id is refused, as is an exe path with no portable marker on the next line.
        Assert.False(StreamOptions.SetUsbForwardingBound(exe, " ", true));
        Assert.False(StreamOptions.SetUsbForwardingBound(Path.Combine(Temp, "none", "engine.exe"), "2-1", true));
    }

    [Fact]
    public void StreamEngine_RefusesBadInputAndUnknownSessions()
    {
        var engine = new StreamEngine(Form);
        // An address with a space in it and a PIN containing a letter are each refused up front.
        Assert.False(Json(engine.StartPair("bad host", "1234")).GetProperty("ok").GetBoolean());
        Assert.False(Json(engine.StartPair(Host, "12a4")).GetProperty("ok").GetBoolean());
        // An empty app name is refused.
        Assert.False(Json(engine.StartStream("127.0.0.1", "", 1920, 1080, 60, 20000, "", "")).GetProperty("ok").GetBoolean());
        // Unknown session ids give ok false from Log but missing true from GetStreamState.
        Assert.False(Json(engine.Log("nobody:1")).GetProperty("ok").GetBoolean());
        Assert.True(Json(engine.GetStreamState("nobody:1")).GetProperty("missing").GetBoolean());
    }

    [Fact]
    public void StreamEngine_WrongPinIsNotPaired()
    {
        using var host = Serve("host", "--port", "48099", "--pin", "5555");
        try
        {
            var engine = new StreamEngine(Form);
            Until(() => HostIdentity.Probe("127.0.0.1:48099").Up);
            // StartPair reports ok as soon as pairing is launched; the outcome is read from
            // GetPairState once running turns false.
            Assert.True(Json(engine.StartPair("127.0.0.1:48099", "1111")).GetProperty("ok").GetBoolean());
            Until(() => !Json(engine.GetPairState()).GetProperty("running").GetBoolean());
            var state = Json(engine.GetPairState());
            Assert.False(state.GetProperty("paired").GetBoolean());
            // Output and error are joined, so the failure text may appear in either one.
            Assert.Contains("Pairing failed", state.GetProperty("output").GetString() + state.GetProperty("error").GetString());
        }
        finally { host.Kill(); }
    }

    [Fact]
    public void HostIdentity_ProbeAndSync()
    {
        // An address without a port separator, or with an empty host, is refused; a bracketed IPv4
        // host is accepted.
        Assert.False(HostIdentity.Probe("nocolon").Ok);
        Assert.False(HostIdentity.Probe(":47999").Ok);
        Assert.True(HostIdentity.Probe("[127.0.0.1]:47999").Ok);

        var exe = PortableExe();
        var ini = StreamOptions.PortableIni(exe)!;
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllLines(ini, ["[hosts]", "1\\manualaddress=127.0.0.1", "1\\manualport=47999", "1\\uuid=old-guid", "1\\srvcert=@ByteArray(x)", "[Pairnames]", "old-guid=Desk"]);
        var sync = HostIdentity.Sync(exe, Host);
        Assert.True(sync.Changed);
        var text = File.ReadAllText(ini);
        // Sync must replace the uuid in [hosts] and re-key the [Pairnames] entry to the new uuid,
        // keeping the name Desk.
        Assert.Contains("1\\uuid=" + sync.NewUuid, text);
        Assert.Contains(sync.NewUuid + "=Desk", text);
        Assert.DoesNotContain("srvcert", text);
        // A second Sync against the same host finds nothing to change.
        Assert.False(HostIdentity.Sync(exe, Host).Changed);
        // Nothing listens on port 1, so the host cannot be checked at all.
        Assert.False(HostIdentity.Sync(exe, "127.0.0.1:1").Checked);
    }

    [Fact]
    public async Task CloudBridge_RequestFolding()
    {
        var bridge = new CloudBridge(Form);
        // A path with no response body folds into a fixed code -1 reply.
        Assert.Equal("{\"code\":-1,\"message\":\"empty response\"}", await bridge.Request("GET", "/missing", "", false));
        // In form mode a body that is not a JSON object fails with code -1.
        Assert.Equal(-1, Json(await bridge.Request("POST", "/echo", "[1]", true)).GetProperty("code").GetInt32());
        bridge.SetToken("t0ken");
        // An empty method is sent as POST, and the token is sent as the authorization value
        // exactly as given.
        var json = Json(await bridge.Request("", "/echo", "{\"a\":1}", false)).GetProperty("data");
        Assert.Equal(("POST", "t0ken", "{\"a\":1}"), (json.GetProperty("method").GetString(), json.GetProperty("authorization").GetString(), json.GetProperty("body").GetRawText()));
        // Lower-case methods are accepted. Form mode sends top-level fields as strings, so 1
        // arrives as "1" and the nested object as its JSON text.
        var form = Json(await bridge.Request("post", "/echo", "{\"a\":1,\"b\":{\"c\":\"x y\"}}", true)).GetProperty("data");
        Assert.Equal(("1", "{\"c\":\"x y\"}"), (form.GetProperty("body").GetProperty("a").GetString(), form.GetProperty("body").GetProperty("b").GetString()));
        // A GET sends no body even when one is given.
        Assert.Equal("", Json(await bridge.Request("get", "/echo", "{\"a\":1}", false)).GetProperty("data").GetProperty("body").GetString());
    }

    [Fact]
    public void Elevation_MarkersAreStripped()
    {
        string[] args = ["--ELEVATED", "#family=1", "--No-Elevate", "x"];
        // The markers match regardless of case and are removed, while the other arguments keep
        // their order.
        Assert.Equal(["#family=1", "x"], Elevation.StripInternalArgs(args));
        Assert.True(Elevation.HasArgument(args, Elevation.NoElevateMarker));
        // Matching is exact, so a marker followed by extra characters is not a hit.
        Assert.False(Elevation.HasArgument(["--elevatedx"], Elevation.ElevateMarker));
    }
}
