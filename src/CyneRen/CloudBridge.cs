/*
 * Bridges a script page to the native shell, exposing public methods that mostly return JSON
 * strings or booleans. Backend calls go through one shared HttpClient that sends the stored token
 * and folds 401s, empty bodies and exceptions into small JSON error objects. Other methods pass
 * through to the window, clipboard, gamepad, USB, settings, background-image and updater helpers.
 * Streaming and wall preview are kept apart: starting a pair, a stream or a prewarm stops the wall
 * preview first, and starting a wall preview stops the current stream first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CyneRen;

/// <summary>
/// Marked COM-visible with a dual class interface so an instance can be handed to a script host as
/// a COM object and its public members called by name.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
public sealed class CloudBridge
{
    /// <summary>
    /// Every Request path is appended directly to this base, so paths must begin with a slash.
    /// SELDAREL_API_BASE, when set, points it at another service.
    /// </summary>
    internal static string Base => Environment.GetEnvironmentVariable("SELDAREL_API_BASE") ?? "https://service.example:18080";
    private readonly HttpClient _http;
    private readonly ShellForm _form;
    private readonly StreamEngine _stream;
    private static string UsbipInstallerUrl => Environment.GetEnvironmentVariable("SELDAREL_USBIP_URL") ?? "https://www.service.example/release/usbipd-win_5.3.0_x64.msi";
    /// <summary>
    /// Expected installer size; DownloadUsbip treats an existing file within 1024 bytes of it as
    /// already downloaded.
    /// </summary>
    private const long UsbipInstallerBytes = 4_501_504;
    private readonly WallPreview _wall = new();

    /// <summary>
    /// Sent as the raw Authorization header value with no scheme prefix; it is cleared by Logout
    /// and by any 401 response.
    /// </summary>
    public string Token { get; private set; } = string.Empty;

    public CloudBridge(ShellForm form)
    {
        _form = form;
        _stream = new StreamEngine(form);
        // Pooled connections are recycled every five minutes so a long-running shell picks up DNS
        // changes; all compression schemes are decoded automatically.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        // The 120-second timeout applies to every call on this client, including the installer
        // download.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FENVITIA-Cloud-PC/2.2.4");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// A null token is stored as empty, which stops the Authorization header from being sent.
    /// </summary>
    public void SetToken(string token) => Token = token ?? string.Empty;

    public string GetToken() => Token;

    public void Logout() => Token = string.Empty;

    /// <summary>
    /// Never throws: every outcome becomes a JSON string, either the server body or an object with
    /// a numeric code and message.
    /// </summary>
    public async Task<string> Request(string method, string path, string bodyJson, bool formEncoded)
    {
        try
        {
            // A blank method defaults to POST; anything else is upper-cased so "get" also skips
            // the body.
            var upper = string.IsNullOrWhiteSpace(method) ? "POST" : method.ToUpperInvariant();
            using var req = new HttpRequestMessage(new HttpMethod(upper), Base + path);
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", Token);
            if (upper != "GET")
            {
                if (formEncoded)
                {
                    // Form mode requires a JSON object; each top-level property becomes one field
                    // via JsonElement.ToString, so {"a":1,"b":"x"} posts a=1&b=x and nested
                    // objects are sent as their raw JSON text. A non-object root throws and ends
                    // up in the catch as code -1.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(bodyJson) ? "{}" : bodyJson);
                    var pairs = doc.RootElement.EnumerateObject().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.ToString()));
                    req.Content = new FormUrlEncodedContent(pairs);
                }
                else
                {
                    req.Content = new StringContent(string.IsNullOrWhiteSpace(bodyJson) ? "{}" : bodyJson, Encoding.UTF8, "application/json");
                }
            }
            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A 401 clears the token, so later calls go out unauthenticated, and returns code
            // -4000 whatever the body said. Other non-success statuses pass their body through
            // unchanged.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                Token = string.Empty;
                return "{\"code\":-4000,\"message\":\"未登陆\"}";
            }
            return string.IsNullOrWhiteSpace(text) ? "{\"code\":-1,\"message\":\"empty response\"}" : text;
        }
        catch (Exception ex)
        {
            // Serialized with JsonSerializer so the exception message is escaped correctly.
            return JsonSerializer.Serialize(new { code = -1, message = ex.Message });
        }
    }

    public void BeginDrag() => _form.BeginDrag();
    public void BeginResize(int edge) => _form.BeginResize(edge);
    public void Minimize() => _form.WindowState = System.Windows.Forms.FormWindowState.Minimized;
    public void ToggleMaximize()
    {
        _form.WindowState = _form.WindowState == System.Windows.Forms.FormWindowState.Maximized
            ? System.Windows.Forms.FormWindowState.Normal
            : System.Windows.Forms.FormWindowState.Maximized;
    }
    public bool IsMaximized() => _form.WindowState == System.Windows.Forms.FormWindowState.Maximized;
    public void CloseWindow() => _form.Close();

    /// <summary>
    /// Accepts only absolute http or https URIs; other schemes and relative strings return false
    /// without starting anything.
    /// </summary>
    public bool OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;
        try
        {
            // Opens the URL with the default handler through rundll32. ArgumentList passes the URI
            // as one argument, so spaces or quotes in it are not split into extra arguments.
            var psi = new ProcessStartInfo("rundll32.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("url.dll,FileProtocolHandler");
            psi.ArgumentList.Add(uri.AbsoluteUri);
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    public string GetSettings() => SettingsStore.Read();
    public bool SaveSettings(string json) => SettingsStore.Write(json);
    public string GetSettingsPath() => SettingsStore.FilePath;

    /// <summary>
    /// Clipboard access can throw, for example when another process holds the clipboard; failures
    /// read as empty text or return false.
    /// </summary>
    public string GetClipboardText()
    {
        try { return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : string.Empty; }
        catch { return string.Empty; }
    }

    public bool SetClipboardText(string text)
    {
        try { System.Windows.Forms.Clipboard.SetText(text ?? string.Empty); return true; }
        catch { return false; }
    }

    /// <summary>
    /// A negative index means no pad is connected, and the reply then has a fixed disconnected
    /// shape with null battery.
    /// </summary>
    public string GetGamepadState()
    {
        var pad = VPlusNative.FirstConnectedPad();
        if (pad < 0)
            return "{\"connected\":false,\"index\":-1,\"buttons\":0,\"battery\":null}";
        var bat = VPlusNative.Battery(pad);
        return JsonSerializer.Serialize(new { connected = true, index = pad, buttons = VPlusNative.Buttons(pad), battery = new { type = bat.Item1, level = bat.Item2 } });
    }

    /// <summary>
    /// The reported ok is always true; ime and fullscreen carry whether each step succeeded.
    /// </summary>
    public string SetStreamMode(bool on, bool fullscreen)
    {
        // IME is disabled while streaming and re-enabled when streaming ends.
        var imeOk = _form.SetImeEnabled(!on);
        // Full screen is entered only when streaming is on and it was requested; turning streaming
        // off always leaves full screen.
        bool fsOk = on ? _form.SetFullScreen(fullscreen) : _form.SetFullScreen(false);
        var pad = VPlusNative.FirstConnectedPad();
        return JsonSerializer.Serialize(new
        {
            ok = true, streaming = on, ime = imeOk, fullscreen = fsOk,
            gamepad = new { connected = pad >= 0, index = pad, buttons = pad >= 0 ? VPlusNative.Buttons(pad) : 0 }
        });
    }

    public bool SetFullScreen(bool on) => _form.SetFullScreen(on);

    public bool IsFullScreen() => _form.IsFullScreen;

    public int Ping() => 1;

    public string UsbEnvironment() => UsbTools.Probe();
    public string UsbDevices() => UsbTools.Devices();
    /// <summary>
    /// Any bind result without ok:true is returned unchanged, and the stream configuration is left
    /// alone.
    /// </summary>
    public string UsbBind(string busId)
    {
        var r = UsbTools.Bind(busId);
        if (!IsOk(r)) return r;
        // Records the bus id in the stream options of the resolved engine executable; the returned
        // flag picks which message the page shows.
        bool forwarded = StreamOptions.SetUsbForwardingBound(StreamEngine.ResolveExe(), busId, true);
        return JsonSerializer.Serialize(new
        {
            ok = true,
            forwarded,
            message = forwarded
                ? "已共享并写入串流配置；进入串流后打开菜单 → USB 设备，选择该设备即可连接"
                : "已共享给主机；当前引擎不是 portable 配置，请在串流菜单的 USB 设备里选择它"
        });
    }
    public string UsbUnbind(string busId)
    {
        var r = UsbTools.Unbind(busId);
        if (!IsOk(r)) return r;
        // The result of removing the entry is ignored, so a successful unbind always reports ok.
        StreamOptions.SetUsbForwardingBound(StreamEngine.ResolveExe(), busId, false);
        return JsonSerializer.Serialize(new { ok = true, message = "已停止共享并从串流配置移除" });
    }

    /// <summary>
    /// True only when the root has an "ok" property that is JSON true; unparsable text, a missing
    /// property or "ok": "true" as a string all give false.
    /// </summary>
    private static bool IsOk(string json)
    {
        try { using var d = JsonDocument.Parse(json); return d.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True; }
        catch { return false; }
    }

    /// <summary>
    /// The installer is saved to the first writable download folder and then selected in Explorer.
    /// </summary>
    public async Task<string> DownloadUsbip()
    {
        string file;
        try { file = PickUsbipTarget(); }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, message = ex.Message }); }
        try
        {
            // A file of at least 4,500,480 bytes (4,501,504 minus 1024) is reused without
            // downloading again and reported with cached:true.
            if (File.Exists(file) && new FileInfo(file).Length >= UsbipInstallerBytes - 1024)
            {
                RevealFile(file);
                return JsonSerializer.Serialize(new { ok = true, path = file, cached = true });
            }
            // The body goes to a .part file that is moved over the final name only after the copy
            // completes, so an interrupted download never leaves a truncated installer under the
            // real name.
            var part = file + ".part";
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
            using var res = await _http.GetAsync(UsbipInstallerUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            using var input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                await input.CopyToAsync(output).ConfigureAwait(false);
            File.Move(part, file, true);
            RevealFile(file);
            return JsonSerializer.Serialize(new { ok = true, path = file, cached = false });
        }
        catch (Exception ex)
        {
            // Leftover partial data is removed on any failure; a failed delete is ignored so the
            // original error is still reported.
            try { if (File.Exists(file + ".part")) File.Delete(file + ".part"); } catch { }
            return JsonSerializer.Serialize(new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Tries the user's Downloads folder, then a per-user local app data folder, then a folder
    /// beside the executable, skipping duplicate paths case-insensitively.
    /// </summary>
    private static string PickUsbipTarget()
    {
        foreach (var dir in new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyneRen", "downloads"),
            Path.Combine(AppContext.BaseDirectory, "downloads")
        }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Writability is checked by creating and deleting a uniquely named file, since
                // creating a directory alone does not prove files can be written there.
                var probe = Path.Combine(dir, ".seldarel-write-" + Guid.NewGuid().ToString("N"));
                using (File.Create(probe)) { }
                File.Delete(probe);
                return Path.Combine(dir, "usbipd-win_5.3.0_x64.msi");
            }
            catch { }
        }
        // Reached only when every candidate folder failed; DownloadUsbip turns this into an
        // ok:false reply.
        throw new IOException("没有可写的下载目录，请检查磁盘权限");
    }

    private static bool RevealFile(string file)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Selects the settings file in Explorer if it exists, otherwise opens its folder (or the
    /// current directory when the path has none); failures are ignored.
    /// </summary>
    public void RevealSettings()
    {
        try
        {
            var path = SettingsStore.FilePath;
            if (File.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path) ?? ".") { UseShellExecute = true });
        }
        catch { }
    }

    internal static string MediaDir()
    {
        // Beside the WebView2 folder; the shell maps it to seldarel.user.
        var dir = Path.Combine(Path.GetDirectoryName(ShellForm.DataDir.Value)!, "media");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Search order for the background file: when several exist, the first extension listed here
    /// wins.
    /// </summary>
    private static readonly string[] BgExts = { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };

    private static string FindBackground()
    {
        var dir = MediaDir();
        foreach (var ext in BgExts)
        {
            var p = Path.Combine(dir, "background" + ext);
            if (File.Exists(p)) return p;
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds the JSON by hand, escaping only backslashes and double quotes. The name is the last
    /// path segment before any query, so ".../background.png?v=123" gives "background.png".
    /// </summary>
    private static string BgJson(bool ok, string url, string message = "")
    {
        var name = string.IsNullOrEmpty(url) ? "" : Path.GetFileName(url.Split('?')[0]);
        return $"{{\"ok\":{(ok ? "true" : "false")},\"url\":\"{url.Replace("\\", "\\\\").Replace("\"", "\\\"")}\",\"name\":\"{name.Replace("\\", "\\\\").Replace("\"", "\\\"")}\",\"message\":\"{message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";
    }

    /// <summary>
    /// The last-write time in ticks is added as a query so the page loads a new image whenever the
    /// file changes; with no file it returns ok with an empty url.
    /// </summary>
    public string GetBackground()
    {
        var path = FindBackground();
        if (string.IsNullOrEmpty(path)) return BgJson(true, "", "");
        var url = "https://seldarel.user/" + Path.GetFileName(path) + "?v=" + File.GetLastWriteTimeUtc(path).Ticks;
        return BgJson(true, url, "");
    }

    /// <summary>
    /// Cancelling the dialog returns ok:false with message "canceled"; any copy or delete error
    /// returns ok:false with that error's message.
    /// </summary>
    public string PickBackground()
    {
        try
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "选择背景图片",
                Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return BgJson(false, "", "canceled");
            var dir = MediaDir();
            // Every existing background file is deleted first so only one remains, because
            // FindBackground would otherwise keep returning an older file whose extension comes
            // earlier in BgExts.
            foreach (var ext in BgExts)
            {
                var old = Path.Combine(dir, "background" + ext);
                if (File.Exists(old)) File.Delete(old);
            }
            // The extension is lower-cased so that "Photo.PNG" is stored as background.png and
            // matches BgExts.
            var target = Path.Combine(dir, "background" + Path.GetExtension(dialog.FileName).ToLowerInvariant());
            File.Copy(dialog.FileName, target, true);
            var url = "https://seldarel.user/" + Path.GetFileName(target) + "?v=" + DateTime.UtcNow.Ticks;
            return BgJson(true, url, "");
        }
        catch (Exception ex) { return BgJson(false, "", ex.Message); }
    }

    /// <summary>
    /// Removes every background variant; success returns an empty url, which the page reads as no
    /// custom background.
    /// </summary>
    public string ResetBackground()
    {
        try
        {
            var dir = MediaDir();
            foreach (var ext in BgExts)
            {
                var path = Path.Combine(dir, "background" + ext);
                if (File.Exists(path)) File.Delete(path);
            }
            return BgJson(true, "", "");
        }
        catch (Exception ex) { return BgJson(false, "", ex.Message); }
    }

    /// <summary>
    /// Update checks and downloads are handled entirely by Updater; these members only forward to
    /// it.
    /// </summary>
    public Task<string> CheckUpdate() => Updater.CheckAsync();
    public string StartUpdateDownload(string url) => Updater.Start(url);
    public string GetUpdateState() => Updater.State();
    public void CancelUpdateDownload() => Updater.Cancel();
    public bool OpenDownloadedUpdate() => Updater.OpenDownloaded();

    public string StreamEngineInfo() => _stream.Info();
    /// <summary>
    /// Stops the wall preview before pairing so the two never run together.
    /// </summary>
    public string StartPairHost(string host, string pin) { _wall.Stop(); return _stream.StartPair(host, pin); }
    public string GetPairState() => _stream.GetPairState();
    public string ProbeHost(string host)
    {
        var r = HostIdentity.Probe(host);
        return JsonSerializer.Serialize(new { ok = r.Ok, up = r.Up, paired = r.Paired, pairStatus = r.PairStatus, localPaired = r.LocalPaired, message = r.Message });
    }
    public string StopPairHost() => _stream.StopPair();
    /// <summary>
    /// Normal start and prewarm differ only in the final flag passed to StartStream.
    /// </summary>
    public string StartStreamHost(string host, string app, int width, int height, int fps, int bitrate, string mode, string optionsJson) { _wall.Stop(); return _stream.StartStream(host, app, width, height, fps, bitrate, mode, optionsJson, false); }
    public string PrewarmStreamHost(string host, string app, int width, int height, int fps, int bitrate, string mode, string optionsJson) { _wall.Stop(); return _stream.StartStream(host, app, width, height, fps, bitrate, mode, optionsJson, true); }
    /// <summary>
    /// These overloads pass null instead of a session id; the ById variants pass the caller's id
    /// through.
    /// </summary>
    public string GetStreamState() => _stream.GetStreamState(null);
    public string GetStreamLog() => _stream.Log(null);
    public string GetStreamStateById(string sessionId) => _stream.GetStreamState(sessionId);
    public string GetStreamLogById(string sessionId) => _stream.Log(sessionId);
    public string StopStreamHost() => _stream.StopStream(null);
    public string StopStreamHostById(string sessionId) => _stream.StopStream(sessionId);
    public string StartWallPreview(string id, string host, string app, int fps, int width, int height, int refresh)
    {
        // Any running stream is stopped before preview starts, mirroring the wall stop in the
        // stream starters.
        _stream.StopStream(null);
        return _wall.Start(id, host, app, fps, width, height, refresh);
    }
    public string GetWallPreview(string id) => _wall.State(id);
    public string GetWallPreviewLog() => _wall.Log();
    public string SetWallPreviewFps(int fps) => _wall.SetFps(fps);
    public string StopWallPreview() => _wall.Stop();
    /// <summary>
    /// Stops the wall preview and then the current stream.
    /// </summary>
    public void StopBackground()
    {
        _wall.Stop();
        _stream.StopStream(null);
    }

    /// <summary>
    /// Screen and work-area sizes are filled only after the window handle exists and are null
    /// before that.
    /// </summary>
    public string GetHostInfo()
    {
        object? screen = null;
        object? workArea = null;
        if (_form.IsHandleCreated)
        {
            var s = System.Windows.Forms.Screen.FromControl(_form);
            screen = new { w = s.Bounds.Width, h = s.Bounds.Height };
            workArea = new { w = s.WorkingArea.Width, h = s.WorkingArea.Height };
        }
        var mode = VPlusNative.DisplayMode();
        // Display mode is reported only when a positive width came back; otherwise display is
        // null.
        object? display = mode.Item1 > 0 ? new { w = mode.Item1, h = mode.Item2, refresh = mode.Item3 } : null;
        return JsonSerializer.Serialize(new
        {
            app = "CyneRen",
            version = "2.2.4",
            os = Environment.OSVersion.VersionString,
            runtime = Environment.Version.ToString(),
            arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            settingsPath = SettingsStore.FilePath,
            screen,
            workArea,
            display
        });
    }
}
