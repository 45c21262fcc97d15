/*
 * Checks the backend for a newer shell version and downloads the installer in the background. One
 * download runs at a time; its progress is polled through State, and the file goes to a .part name
 * that is moved over the final one only when the download completed, under data/updates beside the
 * executable.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace CyneRen;

internal static class Updater
{
    /// <summary>The version of this shell, as GetHostInfo reports it.</summary>
    private const string CurrentVersion = "2.2.4";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private static readonly object Gate = new();
    private static string _status = "idle";
    private static long _received;
    private static long? _total;
    private static string _path = "";
    private static string _message = "";
    private static CancellationTokenSource? _cts;

    /// <summary>
    /// Reads data.version and data.url from the backend's latest-version reply; hasUpdate is true
    /// only when that version parses and is newer than this shell.
    /// </summary>
    public static async Task<string> CheckAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var res = await Http.GetAsync(CloudBridge.Base + "/app/getLastestVersion", cts.Token).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            var data = doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : doc.RootElement;
            var latest = Text(data, "version");
            var hasUpdate = Version.TryParse(latest, out var v) && v > Version.Parse(CurrentVersion);
            return JsonSerializer.Serialize(new { ok = true, current = CurrentVersion, latest, hasUpdate, url = Text(data, "url"), notes = Text(data, "notes") });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, current = CurrentVersion, message = ex.Message });
        }
    }

    public static string Start(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return Fail("下载地址不正确");
        var name = Path.GetFileName(uri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(name)) return Fail("下载地址不正确");
        var dir = Path.Combine(AppContext.BaseDirectory, "data", "updates");
        CancellationTokenSource cts;
        lock (Gate)
        {
            if (_status == "downloading") return Fail("已有更新正在下载");
            cts = _cts = new CancellationTokenSource();
            _status = "downloading";
            _received = 0;
            _total = null;
            _path = Path.Combine(dir, name);
            _message = "";
        }
        var file = _path;
        _ = Task.Run(() => DownloadAsync(uri, dir, file, cts.Token));
        return JsonSerializer.Serialize(new { ok = true, path = file });
    }

    private static async Task DownloadAsync(Uri uri, string dir, string file, CancellationToken token)
    {
        var part = file + ".part";
        try
        {
            Directory.CreateDirectory(dir);
            using var res = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            lock (Gate) _total = res.Content.Headers.ContentLength;
            using (var input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                    lock (Gate) _received += n;
                }
            }
            File.Move(part, file, true);
            Finish("done", "");
        }
        catch (Exception ex)
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            if (token.IsCancellationRequested) Finish("canceled", "已取消下载");
            else Finish("error", ex.Message);
        }
    }

    private static void Finish(string status, string message)
    {
        lock (Gate)
        {
            _status = status;
            _message = message;
        }
    }

    /// <summary>Status is idle, downloading, done, canceled or error; percent is -1 while the size is unknown.</summary>
    public static string State()
    {
        lock (Gate)
        {
            var percent = _total is > 0 ? (int)(_received * 100 / _total.Value) : _status == "done" ? 100 : -1;
            return JsonSerializer.Serialize(new { status = _status, received = _received, total = _total, percent, path = _path, message = _message });
        }
    }

    public static void Cancel()
    {
        lock (Gate) _cts?.Cancel();
    }

    /// <summary>Starts the downloaded installer; false when no finished download exists or it can't be started.</summary>
    public static bool OpenDownloaded()
    {
        string path;
        lock (Gate)
        {
            if (_status != "done") return false;
            path = _path;
        }
        try
        {
            if (!File.Exists(path)) return false;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Fail(string message) => JsonSerializer.Serialize(new { ok = false, message });
}
