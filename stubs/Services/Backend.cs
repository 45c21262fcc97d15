/*
 * Stand-in for the backend service. It serves the paths the shell calls:
 *   GET  /app/getLastestVersion  the newest CyneRen-Setup-<version>.exe under files/release, with its URL
 *   POST /user/login             issues a token for a non-empty username and password (JSON or form body)
 *   GET  /user/info              the user of the Authorization token; 401 without a token it issued
 *   POST /echo                   the method, headers and posted body back as JSON
 *   GET  /release/<file>         a file under files/release
 * Anything else is 404 with an empty body. With --rate BYTES_PER_SECOND the files are sent no
 * faster than that, as over a slow network, so that a download can be stopped midway. On start it
 * puts a usbipd installer of the size the shell expects under files/release when it is missing, and
 * a copy of this program as the installer of the --latest version, which it acts as when started.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs;

internal static class Backend
{
    private const long UsbipInstallerBytes = 4_501_504;
    private static readonly ConcurrentDictionary<string, string> Tokens = new();
    private static string _release = "";
    private static long _rate;

    public static void Run(string[] args)
    {
        var port = int.Parse(Program.Option(args, "--port", "18080"));
        var files = Program.Option(args, "--files", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-files"));
        _release = Path.Combine(files, "release");
        _rate = long.Parse(Program.Option(args, "--rate", "0"));
        Directory.CreateDirectory(_release);
        Provide(Path.Combine(_release, "usbipd-win_5.3.0_x64.msi"), UsbipInstallerBytes);
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(_release, "CyneRen-Setup-" + Program.Option(args, "--latest", "2.3.0") + ".exe"), true);
        Program.Serve(port, Handle);
    }

    private static void Provide(string path, long size)
    {
        if (File.Exists(path)) return;
        using var f = File.Create(path);
        var block = new byte[65536];
        for (var i = 0; i < block.Length; i++) block[i] = (byte)(i * 31);
        for (long left = size; left > 0; left -= block.Length) f.Write(block, 0, (int)Math.Min(block.Length, left));
    }

    private static void Handle(HttpListenerContext c)
    {
        var path = c.Request.Url!.AbsolutePath;
        Console.WriteLine($"{c.Request.HttpMethod} {path}");
        if (path == "/app/getLastestVersion") LatestVersion(c);
        else if (path == "/user/login" && c.Request.HttpMethod == "POST") Login(c);
        else if (path == "/user/info") UserInfo(c);
        else if (path == "/echo") Echo(c);
        else if (path.StartsWith("/release/", StringComparison.Ordinal)) Download(c, path.Substring("/release/".Length));
        else c.Response.StatusCode = 404;
    }

    private static void LatestVersion(HttpListenerContext c)
    {
        var newest = Directory.GetFiles(_release, "CyneRen-Setup-*.exe")
            .Select(f => (file: f, version: Version.TryParse(Regex.Match(Path.GetFileName(f), @"^CyneRen-Setup-(.+)\.exe$").Groups[1].Value, out var v) ? v : null))
            .Where(x => x.version != null)
            .OrderByDescending(x => x.version)
            .FirstOrDefault();
        if (newest.file == null)
        {
            Json(c, new { code = 404, message = "no release" });
            return;
        }
        var name = Path.GetFileName(newest.file);
        Json(c, new
        {
            code = 0,
            message = "ok",
            data = new
            {
                version = newest.version!.ToString(),
                url = $"http://{c.Request.Url!.Authority}/release/{Uri.EscapeDataString(name)}",
                size = new FileInfo(newest.file).Length,
                notes = "CyneRen " + newest.version,
            }
        });
    }

    private static void Login(HttpListenerContext c)
    {
        var body = Body(c.Request);
        var user = Field(body, "username");
        var password = Field(body, "password");
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            Json(c, new { code = 400, message = "username and password are required" });
            return;
        }
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = user!;
        Json(c, new { code = 0, message = "ok", data = new { token, username = user } });
    }

    private static void UserInfo(HttpListenerContext c)
    {
        var token = c.Request.Headers["Authorization"] ?? "";
        if (!Tokens.TryGetValue(token, out var user))
        {
            Program.Write(c.Response, "application/json", "{\"code\":401,\"message\":\"token invalid\"}", 401);
            return;
        }
        Json(c, new { code = 0, message = "ok", data = new { username = user } });
    }

    private static void Echo(HttpListenerContext c) => Json(c, new
    {
        code = 0,
        message = "ok",
        data = new
        {
            method = c.Request.HttpMethod,
            contentType = c.Request.ContentType ?? "",
            authorization = c.Request.Headers["Authorization"] ?? "",
            userAgent = c.Request.UserAgent ?? "",
            body = Body(c.Request),
        }
    });

    private static void Download(HttpListenerContext c, string name)
    {
        var file = Path.Combine(_release, Path.GetFileName(Uri.UnescapeDataString(name)));
        if (!File.Exists(file))
        {
            c.Response.StatusCode = 404;
            return;
        }
        using var input = File.OpenRead(file);
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = input.Length;
        if (_rate <= 0)
        {
            input.CopyTo(c.Response.OutputStream);
            return;
        }
        // Sends a tenth of a second's worth at a time, each once the rate allows it.
        var buffer = new byte[Math.Max(1, Math.Min(65536, _rate / 10))];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            var due = TimeSpan.FromSeconds((double)sent / _rate) - clock.Elapsed;
            if (due > TimeSpan.Zero) Thread.Sleep(due);
            c.Response.OutputStream.Write(buffer, 0, n);
            sent += n;
        }
    }

    /// <summary>A JSON body as parsed JSON, a form body as an object of its fields, anything else as text.</summary>
    private static object? Body(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, System.Text.Encoding.UTF8);
        var text = reader.ReadToEnd();
        var type = request.ContentType ?? "";
        if (type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            try { return JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException) { return text; }
        }
        if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            return text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        return text;
    }

    private static string? Field(object? body, string name) => body switch
    {
        JsonElement e when e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) => v.ToString(),
        Dictionary<string, string> form when form.TryGetValue(name, out var v) => v,
        _ => null,
    };

    private static void Json(HttpListenerContext c, object value) => Program.Write(c.Response, "application/json; charset=utf-8", JsonSerializer.Serialize(value));
}
