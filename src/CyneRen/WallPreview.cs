/*
 * Keeps one low-rate preview of a host for the page's wall of hosts. The preview is the engine exe
 * that StreamEngine resolves, running its stream verb hidden in windowed mode at the preview's size
 * and frame rate; its output is kept for State and Log. A new frame rate restarts the preview with
 * the same host and size. Every method answers with JSON, like the StreamEngine methods.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CyneRen;

internal sealed class WallPreview
{
    private readonly object _gate = new();
    private readonly StringBuilder _log = new();
    private Process? _proc;
    private string _id = "", _host = "", _app = "";
    private int _fps, _width, _height, _refresh;
    private DateTime _started;

    /// <summary>
    /// The frame rate is kept between 1 and 30 and, when the display's refresh rate is known, no
    /// higher than it; the size is kept between 320x180 and 1920x1080.
    /// </summary>
    public string Start(string id, string host, string app, int fps, int width, int height, int refresh)
    {
        Stop();
        host = (host ?? "").Trim();
        app = string.IsNullOrWhiteSpace(app) ? "桌面" : app.Trim();
        if (!StreamEngine.HostRe.IsMatch(host))
            return Error("主机地址格式不正确，应为 ip:端口");
        var exe = StreamEngine.ResolveExe();
        if (exe == null)
            return Error("未找到串流引擎（engine 目录）");
        fps = Math.Clamp(fps, 1, 30);
        if (refresh > 0) fps = Math.Min(fps, refresh);
        width = Math.Clamp(width, 320, 1920);
        height = Math.Clamp(height, 180, 1080);
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        psi.Environment["FENVITIA_MANAGED"] = "1";
        foreach (var a in new[] { "stream", host, app, "--display-mode", "windowed", "--resolution", width + "x" + height, "--fps", fps.ToString(), "--start-hidden", "--quit-after" })
            psi.ArgumentList.Add(a);
        var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => Append(p, e.Data);
        p.ErrorDataReceived += (_, e) => Append(p, e.Data);
        try
        {
            lock (_gate)
            {
                _log.Clear();
                _proc = p;
                (_id, _host, _app, _fps, _width, _height, _refresh) = (id ?? "", host, app, fps, width, height, refresh);
                _started = DateTime.UtcNow;
            }
            p.Start();
            EngineWindow.HideAllWindows(p);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            lock (_gate) _proc = null;
            return Error("启动预览失败：" + ex.Message);
        }
        return JsonSerializer.Serialize(new { ok = true, id = _id, pid = p.Id, host, app, fps, width, height });
    }

    /// <summary>An id other than the current preview's reports missing; ready means the engine has video.</summary>
    public string State(string id)
    {
        lock (_gate)
        {
            if (_proc == null || !string.Equals(id ?? "", _id, StringComparison.Ordinal))
                return JsonSerializer.Serialize(new { ok = false, id = id ?? "", running = false, missing = true });
            var log = _log.ToString();
            return JsonSerializer.Serialize(new
            {
                ok = true,
                id = _id,
                host = _host,
                app = _app,
                running = Running(_proc),
                ready = log.Contains("Received first video packet", StringComparison.Ordinal) || log.Contains("Video stream is ", StringComparison.Ordinal),
                fps = _fps,
                width = _width,
                height = _height,
                elapsedMs = (long)(DateTime.UtcNow - _started).TotalMilliseconds,
            });
        }
    }

    public string Log()
    {
        lock (_gate)
        {
            var s = _log.ToString();
            return JsonSerializer.Serialize(new { ok = _proc != null, log = s.Length > 5000 ? s[^5000..] : s });
        }
    }

    public string SetFps(int fps)
    {
        string id, host, app;
        int width, height, refresh;
        lock (_gate)
        {
            if (!Running(_proc)) return Error("没有正在运行的预览");
            (id, host, app, width, height, refresh) = (_id, _host, _app, _width, _height, _refresh);
        }
        return Start(id, host, app, fps, width, height, refresh);
    }

    public string Stop()
    {
        Process? p;
        lock (_gate)
        {
            p = _proc;
            _proc = null;
        }
        var stopped = Running(p);
        try
        {
            if (stopped)
            {
                p!.Kill(true);
                p.WaitForExit(2500);
            }
        }
        catch { }
        return JsonSerializer.Serialize(new { ok = true, stopped });
    }

    /// <summary>Output of a preview that has been replaced is dropped.</summary>
    private void Append(Process p, string? line)
    {
        if (line == null) return;
        lock (_gate)
        {
            if (!ReferenceEquals(p, _proc)) return;
            _log.AppendLine(line);
            if (_log.Length > 64000) _log.Remove(0, _log.Length - 48000);
        }
    }

    private static bool Running(Process? p)
    {
        if (p == null) return false;
        try { return !p.HasExited; } catch { return false; }
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { ok = false, message });
}
