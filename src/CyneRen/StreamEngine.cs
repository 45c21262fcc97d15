/*
 * Launches and supervises an external streaming engine executable for two jobs: a one-off PIN
 * pairing run and per-host streaming sessions, and each public method answers with a JSON string.
 * Sessions live in a host-keyed dictionary guarded by one lock. Each session's process output is
 * captured into bounded buffers, and a background watcher thread keeps the engine's windows hidden
 * until the log shows video, then reveals the stream window and tracks hiding, suspending and
 * resuming. StartStream either reuses a hidden session with the same configuration, replaces a
 * hidden one whose configuration differs, or launches a new process. Every path that ends a
 * session goes through MarkEnded or its equivalent, which restores the shell form once no session
 * is active.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyneRen;

/// <summary>
/// One engine per shell form; it calls back into the form to minimize it, to report connect and
/// suspend, and to restore it when streaming stops.
/// </summary>
public sealed class StreamEngine
{
    private readonly ShellForm _form;

    public StreamEngine(ShellForm form) => _form = form;

    /// <summary>
    /// Mutable record for one host's engine process, shared by StartStream, the process output and
    /// exit handlers, and the watcher thread. Id is the host string that is also the dictionary
    /// key, so at most one session per host is registered.
    /// </summary>
    private sealed class StreamSession
    {
        public StreamSession(string id, Process proc)
        {
            Id = id;
            Proc = proc;
        }

        public string Id { get; }
        public Process Proc { get; }
        /// <summary>
        /// Out and Err are filled through Append, so they stay within the 64000-character cap. Err
        /// also receives the shell's own [diag] lines and is scanned by VideoReady for video
        /// markers.
        /// </summary>
        public StringBuilder Out { get; } = new();
        public StringBuilder Err { get; } = new();
        public DateTime Started { get; } = DateTime.UtcNow;
        public string ConfigKey { get; set; } = "";
        public string Mode { get; set; } = "";
        /// <summary>
        /// Stays default until VideoReady first finds a video marker in Err; the window is revealed
        /// no sooner than 300 ms after that moment.
        /// </summary>
        public DateTime VideoAt { get; set; }
        public EngineWindow.ShowGuard? WindowGuard { get; set; }
        /// <summary>
        /// Zero until the watcher finds the stream window. StartStream uses it, together with
        /// Suspended, to decide whether a running session counts as hidden.
        /// </summary>
        public nint WindowHandle { get; set; }
        /// <summary>桌面画面铺满当前屏（关隐藏/唤醒复用时据此还原，避免只剩左上角小窗）</summary>
        public bool FillScreen { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Fps { get; set; }
        public int Bitrate { get; set; }
        /// <summary>
        /// Set by the watcher once the window has stayed invisible for 1200 ms; a session suspended
        /// longer than 300 s is killed.
        /// </summary>
        public bool Suspended { get; set; }
        public DateTime SuspendedAt { get; set; }
        /// <summary>恢复显示中，监视线程勿识别为用户隐藏</summary>
        public bool Resuming { get; set; }
        /// <summary>
        /// A prewarm session is launched and brought to video-ready but never shown. Prewarmed
        /// flips to true at that point, and an unshown prewarm is killed after 180 s.
        /// </summary>
        public bool Prewarm { get; set; }
        public bool Prewarmed { get; set; }
        public DateTime PrewarmStartedAt { get; set; }
        /// <summary>
        /// Set once, by MarkEnded or by the start-failure cleanup. Ended sessions stay queryable
        /// until PruneEndedLocked drops them 10 minutes after EndedAt.
        /// </summary>
        public bool Ended { get; set; }
        public DateTime EndedAt { get; set; }
    }

    /// <summary>
    /// Static, so appends to both diagnostic files are serialized across every engine instance.
    /// </summary>
    private static readonly object _diagGate = new();

    /// <summary>
    /// Appends a time-stamped line tagged with the session id to data/stream-diag.log next to the
    /// executable. Any IO error is swallowed, so logging can never fail the caller.
    /// </summary>
    private static void DiagFile(string id, string line)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(dir);
            lock (_diagGate)
                File.AppendAllText(Path.Combine(dir, "stream-diag.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {id} {line}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Same pattern as DiagFile for the pairing log, but with a full date in the stamp and no
    /// session id.
    /// </summary>
    private static void PairLog(string line)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(dir);
            lock (_diagGate)
                File.AppendAllText(Path.Combine(dir, "pair-diag.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Ordinal substring filter for engine output lines worth copying to the diagnostic file. The
    /// two video markers here are the same ones VideoReady looks for.
    /// </summary>
    private static bool IsDiagLine(string? line) =>
        line != null &&
        (line.Contains("Executing request", StringComparison.Ordinal)
         || line.Contains("Launch response", StringComparison.Ordinal)
         || line.Contains("Received first video packet", StringComparison.Ordinal)
         || line.Contains("Video stream is ", StringComparison.Ordinal)
         || line.Contains("Relative-local cursor aligned at ", StringComparison.Ordinal)
         || line.Contains("Raw relative-local cursor active at ", StringComparison.Ordinal)
         || line.Contains("Input focus lost:", StringComparison.Ordinal)
         || line.Contains("Relative mouse report interval: ", StringComparison.Ordinal)
         || line.Contains("[MouseDiag]", StringComparison.Ordinal));

    /// <summary>
    /// Shell-side events go into the session's Err buffer, where Log and GetStreamState expose
    /// them, and also to the diagnostic file.
    /// </summary>
    private void Diag(StreamSession session, string line)
    {
        Append(session.Err, "[diag] " + line);
        DiagFile(session.Id, "[diag] " + line);
    }

    /// <summary>
    /// Guards the session dictionary, the pairing fields, and every StringBuilder read or write
    /// made through Append and Snapshot.
    /// </summary>
    private readonly object _gate = new();
    private readonly StringBuilder _pairOut = new();
    private readonly StringBuilder _pairErr = new();
    /// <summary>
    /// Case-insensitive on the host, so "PC:47989" and "pc:47989" address the same session.
    /// </summary>
    private readonly Dictionary<string, StreamSession> _streams = new(StringComparer.OrdinalIgnoreCase);
    private Process? _pair;
    private DateTime _pairStarted;
    private string _pairHost = "";
    /// <summary>
    /// Starts true so GetPairState writes no end record before any pairing has run. StartPair
    /// clears it, and the first poll after that process exits sets it again.
    /// </summary>
    private bool _pairLogged = true;
    /// <summary>
    /// Enforced only when GetPairState is polled; nothing else times out a pairing run.
    /// </summary>
    private const int PairMaxMs = 90000;
    /// <summary>
    /// Sent with --appid only when the app name is exactly 桌面 or 大屏; any other app name is passed
    /// without an id.
    /// </summary>
    private const int DesktopAppId = 25818427;
    private const int BigScreenAppId = 213234127;
    internal static readonly Regex HostRe = new(@"^[A-Za-z0-9.-]+:\d{1,5}$", RegexOptions.Compiled);
    private static readonly Regex PinRe = new(@"^\d{4}$", RegexOptions.Compiled);

    /// <summary>
    /// Looks for an engine folder beside the executable first, trying two file names. It then walks
    /// from the base directory up through at most eight parents looking for a vendor copy, and
    /// returns null if none exists.
    /// </summary>
    internal static string? ResolveExe()
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "engine", "SeldarelCore.exe");
        if (File.Exists(packaged))
            return packaged;
        var packagedLegacy = Path.Combine(AppContext.BaseDirectory, "engine", "Moonlight.exe");
        if (File.Exists(packagedLegacy))
            return packagedLegacy;

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 9 && dir != null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "vendor", "moonlight-vplus", "app", "Moonlight.exe");
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Engine presence, file version and process state for the UI. A version read error leaves the
    /// version empty instead of failing the call.
    /// </summary>
    public string Info()
    {
        var exe = ResolveExe();
        var version = "";
        if (exe != null)
        {
            try
            {
                version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
            }
            catch { }
        }
        StreamSession? stream;
        int activeCount;
        lock (_gate)
        {
            stream = NewestSessionLocked();
            activeCount = ActiveCountLocked();
        }
        // streamExit comes from NewestSessionLocked, so with no live session it reflects the most
        // recently started ended one.
        return JsonSerializer.Serialize(new
        {
            ok = exe != null,
            path = exe ?? "",
            version,
            dir = exe == null ? "" : Path.GetDirectoryName(exe)!,
            pairRunning = IsRunning(_pair),
            streamRunning = activeCount > 0,
            streamCount = activeCount,
            pairExit = ExitCode(_pair),
            streamExit = ExitCode(stream?.Proc),
        });
    }

    /// <summary>
    /// Validation runs in order: host format, then PIN format, then "no pairing already running".
    /// Only one pairing process exists at a time.
    /// </summary>
    public string StartPair(string host, string pin)
    {
        host = (host ?? "").Trim();
        pin = (pin ?? "").Trim();
        if (!HostRe.IsMatch(host))
            return Error("主机地址格式不正确，应为 ip:端口");
        if (!PinRe.IsMatch(pin))
            return Error("配对 PIN 必须是 4 位数字");
        if (IsRunning(_pair))
            return Error("已有一个配对请求正在进行");

        var exe = ResolveExe();
        if (exe == null)
            return Error("未找到串流引擎（engine 目录）");

        // The sync message is only echoed back. The probe decides forcePair: it is true only when
        // the probe succeeded, the host is up, and it reports not being paired, so a failed probe
        // leaves it false.
        var sync = HostIdentity.Sync(exe, host);
        var pairProbe = HostIdentity.Probe(host);
        var forcePair = pairProbe.Ok && pairProbe.Up && !pairProbe.Paired;

        try
        {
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
            psi.Environment["FENVITIA_FORCE_PAIR"] = forcePair ? "1" : "0";
            psi.ArgumentList.Add("pair");
            psi.ArgumentList.Add(host);
            psi.ArgumentList.Add("--pin");
            psi.ArgumentList.Add(pin);
            psi.ArgumentList.Add("--start-hidden");

            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Buffers and the timestamp are reset under the lock before Start, so a concurrent
            // GetPairState never mixes the previous run's output with the new process.
            lock (_gate)
            {
                _pairOut.Clear();
                _pairErr.Clear();
                // The previous run has exited (checked above), so its process object is released.
                _pair?.Dispose();
                _pair = p;
                _pairStarted = DateTime.UtcNow;
                _pairHost = host;
                _pairLogged = false;
            }
            // Handlers are attached before Begin*ReadLine, which in turn can only be called after
            // Start; this order loses no output line.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Append(_pairOut, e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Append(_pairErr, e.Data); };
            p.Start();
            PairLog($"start host={host} pid={p.Id} forcePair={forcePair} pairStatus={pairProbe.PairStatus} localPaired={pairProbe.LocalPaired}");
            // Windows are hidden immediately after Start, then guarded, and WatchPairWindow keeps
            // hiding them every 5 ms until the process exits and then disposes the guard.
            EngineWindow.HideAllWindows(p);
            var pairGuard = _form.InstallEngineShowGuard(p, IntPtr.Zero);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _ = Task.Run(() => WatchPairWindow(p, pairGuard));
            return JsonSerializer.Serialize(new
            {
                ok = true,
                pid = p.Id,
                host,
                pin,
                engine = exe,
                forcePair,
                pairStatus = pairProbe.PairStatus,
                hostIdentity = sync.Message
            });
        }
        catch (Exception ex)
        {
            // If Start threw, _pair still refers to the unstarted process. IsRunning treats the
            // resulting exception as not running, so a later StartPair is not blocked.
            return Error("启动配对进程失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Polled by the UI. It also enforces the timeout and writes the one-time end record to the
    /// pairing log.
    /// </summary>
    public string GetPairState()
    {
        Process? p;
        DateTime started;
        lock (_gate)
        {
            p = _pair;
            started = _pairStarted;
        }
        var running = IsRunning(p);
        var code = ExitCode(p);
        // Elapsed is 0 before the first pairing. The timestamp is UTC, so local clock changes do
        // not skew it.
        var elapsed = started == default ? 0 : (long)(DateTime.UtcNow - started).TotalMilliseconds;
        // For example, a poll at 91000 ms with the process still alive kills its tree, then
        // re-reads running and the exit code, so this same response already reports the end.
        if (running && elapsed > PairMaxMs)
        {
            Append(_pairErr, "[shell] 配对进程超过 " + (PairMaxMs / 1000) + " 秒未完成，已终止（主机无响应或配对握手卡住）");
            PairLog($"timeout host={_pairHost} elapsed={elapsed} pid={p?.Id ?? 0}");
            Kill(p);
            running = IsRunning(p);
            code = ExitCode(p);
        }
        var output = Snapshot(_pairOut);
        var err = Snapshot(_pairErr);
        var blob = output + "\n" + err;
        // Both stdout and stderr are searched, in English case-insensitively and in Chinese
        // ordinally.
        var alreadyPaired = blob.Contains("already paired", StringComparison.OrdinalIgnoreCase)
                            || blob.Contains("已被配对", StringComparison.Ordinal);
        var localPaired = false;
        // After the process exits, every poll probes the host again; the result feeds only the end
        // log record.
        if (!running && p != null && !string.IsNullOrWhiteSpace(_pairHost))
        {
            try
            {
                localPaired = HostIdentity.Probe(_pairHost).LocalPaired;
            }
            catch
            {
                localPaired = false;
            }
        }
        // Reported as paired when the process exited with 0, or when it exited with any code but
        // said the host was already paired.
        var showConnect = !running && (code == 0 || alreadyPaired);
        if (!running && p != null)
        {
            bool doLog;
            // Check-and-set under the lock, so concurrent polls write the end record for a run
            // exactly once.
            lock (_gate)
            {
                doLog = !_pairLogged;
                _pairLogged = true;
            }
            if (doLog)
            {
                PairLog($"end host={_pairHost} exit={code} elapsed={elapsed} localPaired={localPaired} alreadyPaired={alreadyPaired}{Environment.NewLine}OUT:{Environment.NewLine}{output}{Environment.NewLine}ERR:{Environment.NewLine}{err}");
            }
        }
        return JsonSerializer.Serialize(new
        {
            running,
            exitCode = code,
            output,
            error = err,
            elapsedMs = elapsed,
            paired = showConnect
        });
    }

    /// <summary>
    /// Kills the pairing process tree if one is alive; it reports ok even when nothing was running.
    /// </summary>
    public string StopPair()
    {
        Kill(_pair);
        return JsonSerializer.Serialize(new { ok = true });
    }

    /// <summary>
    /// Resolves what to do with an existing session for this host before touching the engine.
    /// Returns on reuse without launching anything, and otherwise launches a hidden engine process
    /// with the normalized settings.
    /// </summary>
    public string StartStream(string host, string app, int width, int height, int fps, int bitrate, string mode, string? optionsJson, bool prewarm = false)
    {
        host = (host ?? "").Trim();
        // An empty app name means 桌面, which then maps to DesktopAppId.
        app = string.IsNullOrWhiteSpace(app) ? "桌面" : app.Trim();
        if (!HostRe.IsMatch(host))
            return Error("主机地址格式不正确，应为 ip:端口");

        var appId = string.Equals(app, "桌面", StringComparison.Ordinal)
            ? DesktopAppId
            : string.Equals(app, "大屏", StringComparison.Ordinal)
                ? BigScreenAppId
                : 0;
        // "Fullscreen" in any case becomes "borderless", and any other unknown or empty mode also
        // falls back to "borderless".
        mode = (mode ?? "").Trim().ToLowerInvariant();
        if (mode == "fullscreen") mode = "borderless";
        if (mode != "windowed" && mode != "borderless") mode = "borderless";
        // Out-of-range values are clamped rather than rejected. For example, 5120x2880 at 20 fps
        // becomes 3840x2160 at 30 fps.
        width = Math.Clamp(width, 640, 3840);
        height = Math.Clamp(height, 360, 2160);
        fps = Math.Clamp(fps, 30, 240);
        bitrate = Math.Clamp(bitrate, 1000, 200000);
        var options = StreamOptions.Parse(optionsJson);
        // Every launch setting, including the options signature, goes into this key. Any
        // difference from a hidden session's key leads to a replacement instead of reuse.
        var configKey = $"{appId}|{app}|{mode}|{width}x{height}|{fps}|{bitrate}|{options.Signature()}";

        StreamSession? reuse = null;
        StreamSession? replace = null;
        lock (_gate)
        {
            // A live session blocks or redirects the request. An ended or dead one is simply
            // dropped from the dictionary so the host can be launched again.
            if (_streams.TryGetValue(host, out var existing))
            {
                if (!existing.Ended && IsRunning(existing.Proc))
                {
                    // Hidden means either suspended by the watcher, or a known window that is
                    // currently not visible.
                    var hidden = existing.Suspended
                        || (existing.WindowHandle != IntPtr.Zero && !EngineWindow.IsVisible(existing.WindowHandle));
                    var sameConfig = string.Equals(existing.ConfigKey, configKey, StringComparison.Ordinal);
                    // For a prewarm request: an existing prewarm reports its own state, and a
                    // hidden same-config session is reported as already prewarmed. Anything else
                    // is refused.
                    if (prewarm)
                    {
                        if (existing.Prewarm)
                        {
                            return JsonSerializer.Serialize(new
                            {
                                ok = true,
                                reused = true,
                                prewarm = true,
                                prewarmed = existing.Prewarmed,
                                sessionId = existing.Id,
                                pid = existing.Proc.Id,
                                host,
                                app,
                                activeSessions = ActiveCount(),
                            });
                        }
                        if (hidden && EngineWindow.Exists(existing.WindowHandle) && sameConfig)
                        {
                            return JsonSerializer.Serialize(new
                            {
                                ok = true,
                                reused = true,
                                prewarm = false,
                                prewarmed = true,
                                sessionId = existing.Id,
                                pid = existing.Proc.Id,
                                host,
                                app,
                                activeSessions = ActiveCount(),
                            });
                        }
                        return Error("该主机已有串流");
                    }

                    // A real connect is refused while a prewarm has not yet reached video-ready.
                    if (existing.Prewarm && !existing.Prewarmed)
                        return Error("画面正在准备，请稍候再点「立即连接」");

                    // A hidden window with the same key is reused. A hidden window with a
                    // different key is removed now and replaced below. A visible stream is
                    // refused.
                    if (hidden && EngineWindow.Exists(existing.WindowHandle) && sameConfig)
                        reuse = existing;
                    else if (hidden && EngineWindow.Exists(existing.WindowHandle))
                    {
                        replace = existing;
                        _streams.Remove(host);
                    }
                    else
                        return Error("该主机已在串流");
                }
                else
                    _streams.Remove(host);
            }
            // Pruning runs on every launch attempt, so ended records older than 10 minutes never
            // accumulate.
            PruneEndedLocked();
        }

        // Done outside the lock because Kill can wait up to 2.5 s for the process tree to exit.
        if (replace != null)
        {
            Diag(replace, "restart-config-changed");
            Kill(replace.Proc);
            MarkEnded(replace);
        }

        // Clears the prewarm and suspend state. Resuming is set, before Suspended is cleared, so
        // the watcher does not mistake the still-invisible window for a user hide while Reveal runs.
        if (reuse != null)
        {
            reuse.Prewarm = false;
            reuse.Prewarmed = false;
            reuse.PrewarmStartedAt = default;
            reuse.Resuming = true;
            reuse.Suspended = false;
            reuse.SuspendedAt = default;
            try
            {
                Diag(reuse, "resume-reuse " + EngineWindow.Describe(reuse.WindowHandle));
                _form.MinimizeForStream();
                EngineWindow.Reveal(reuse.WindowHandle, reuse.FillScreen);
                // Waits at most 20 × 10 ms, about 200 ms, for the window to become visible before
                // clearing Resuming.
                for (var i = 0; i < 20 && !EngineWindow.IsVisible(reuse.WindowHandle); i++)
                    Thread.Sleep(10);
            }
            finally
            {
                reuse.Resuming = false;
            }
            // The connect notification is delayed 80 ms on a pool thread so this call returns
            // without waiting for it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(80);
                _form.NotifyStreamConnected(mode);
            });
            return JsonSerializer.Serialize(new
            {
                ok = true, reused = true, sessionId = reuse.Id, pid = reuse.Proc.Id, host, app,
                width, height, fps, bitrate, mode, activeSessions = ActiveCount(),
            });
        }

        var exe = ResolveExe();
        if (exe == null)
            return Error("未找到串流引擎（engine 目录）");

        var sync = HostIdentity.Sync(exe, host);
        var portableWarn = "";
        // A failure to write portable settings is reported as settingsWarning instead of stopping
        // the launch.
        try
        {
            options.ApplyPortableSettings(exe);
        }
        catch (Exception ex)
        {
            portableWarn = ex.Message;
        }

        StreamSession? session = null;
        try
        {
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
            psi.Environment["FENVITIA_KEEP_SESSION"] = "1";
            psi.Environment["FENVITIA_SUSPEND_ON_CLOSE"] = "1";
            psi.Environment["FENVITIA_NO_WOL"] = "1";
            psi.Environment["FENVITIA_PREFER_MANUAL"] = "1";
            psi.Environment["FENVITIA_MOUSE_REPORT_RATE"] = options.MouseReportRate.ToString();
            var isolateName = "stream-" + Regex.Replace(host, @"[^A-Za-z0-9._-]", "_");
            EngineWindow.IsolatePlacement(psi, exe, isolateName);
            psi.ArgumentList.Add("stream");
            psi.ArgumentList.Add(host);
            psi.ArgumentList.Add(app);
            if (appId > 0)
            {
                psi.ArgumentList.Add("--appid");
                psi.ArgumentList.Add(appId.ToString());
            }
            psi.ArgumentList.Add("--display-mode");
            psi.ArgumentList.Add(mode);
            psi.ArgumentList.Add("--resolution");
            psi.ArgumentList.Add(width + "x" + height);
            psi.ArgumentList.Add("--fps");
            psi.ArgumentList.Add(fps.ToString());
            psi.ArgumentList.Add("--bitrate");
            psi.ArgumentList.Add(bitrate.ToString());
            // Option arguments follow the fixed ones, and --start-hidden and --quit-after are
            // always appended last.
            options.AppendArguments(psi.ArgumentList);
            psi.ArgumentList.Add("--start-hidden");
            psi.ArgumentList.Add("--quit-after");

            DiagFile(host, "options mouseMode=" + options.MouseMode + " mouseRate=" + options.MouseReportRate);
            DiagFile(host, "start " + exe + " " + string.Join(" ", psi.ArgumentList));
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // The session is built before Start so the output handlers and the Exited handler
            // already have a target.
            session = new StreamSession(host, p)
            {
                ConfigKey = configKey,
                Width = width,
                Height = height,
                Fps = fps,
                Bitrate = bitrate,
                Mode = mode,
                Prewarm = prewarm,
                PrewarmStartedAt = prewarm ? DateTime.UtcNow : default,
            };
            // A separate local is captured by the handlers and the watcher, because session is
            // reassigned only in this method.
            var current = session;
            p.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                Append(current.Out, e.Data);
                if (IsDiagLine(e.Data))
                    DiagFile(current.Id, e.Data);
            };
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                Append(current.Err, e.Data);
                if (IsDiagLine(e.Data))
                    DiagFile(current.Id, e.Data);
            };
            // Raised because EnableRaisingEvents is true; MarkEnded is idempotent, so this can
            // race with the watcher's finally block without harm.
            p.Exited += (_, _) => MarkEnded(current);

            // Registered before Start, so a concurrent StartStream for the same host already sees
            // this session.
            lock (_gate)
                _streams[host] = session;

            p.Start();
            EngineWindow.HideAllWindows(p);
            session.WindowGuard = _form.InstallEngineShowGuard(p, IntPtr.Zero);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // fillScreen is true for borderless mode, since mode is only ever windowed or
            // borderless here.
            _ = Task.Run(() => WatchStreamWindow(current, mode != "windowed"));

            return JsonSerializer.Serialize(new
            {
                ok = true,
                sessionId = host,
                pid = p.Id,
                host,
                app,
                width,
                height,
                fps,
                bitrate,
                mode,
                prewarm,
                prewarmed = false,
                codec = options.Codec,
                decoder = options.Decoder,
                hdr = options.Hdr,
                vsync = options.Vsync,
                framePacing = options.FramePacing,
                mouseMode = options.MouseMode,
                mouseReportRate = options.MouseReportRate,
                audioConfig = options.AudioConfig,
                settingsWarning = portableWarn,
                hostIdentity = sync.Message,
                hostIdentityChanged = sync.Changed,
                engine = exe,
                activeSessions = ActiveCount(),
            });
        }
        catch (Exception ex)
        {
            // The dictionary entry is removed only if it is still this session object. That way a
            // newer session registered for the host in the meantime is not dropped.
            if (session != null)
            {
                Kill(session.Proc);
                lock (_gate)
                {
                    if (_streams.TryGetValue(host, out var cur) && ReferenceEquals(cur, session))
                        _streams.Remove(host);
                }
                session.Ended = true;
                session.EndedAt = DateTime.UtcNow;
            }
            RestoreShellIfIdle();
            return Error("启动串流进程失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Keeps every pairing window hidden by polling every 5 ms until the process exits; the guard
    /// is disposed on every exit path.
    /// </summary>
    private static void WatchPairWindow(Process p, EngineWindow.ShowGuard? guard)
    {
        try
        {
            while (IsRunning(p))
            {
                EngineWindow.HideAllWindows(p);
                Thread.Sleep(5);
            }
        }
        finally
        {
            guard?.Dispose();
        }
    }

    /// <summary>
    /// Runs on a pool thread for the session's lifetime and moves through three stages: search for
    /// the window, wait for video, then monitor for hide, suspend and resume. The finally block
    /// always marks the session ended, including after timeouts.
    /// </summary>
    private void WatchStreamWindow(StreamSession session, bool fillScreen)
    {
        var p = session.Proc;
        try
        {
            while (IsRunning(p))
            {
                // A prewarm whose window or video never comes times out here.
                if (PrewarmTimedOut(session))
                    return;
                // Search stage: until a stream window appears, all engine windows are re-hidden
                // every 5 ms.
                var (h, _) = EngineWindow.FindStreamWindow(p);
                if (h != IntPtr.Zero)
                {
                    Diag(session, "found " + EngineWindow.Describe(h));
                    session.WindowHandle = h;
                    session.FillScreen = fillScreen;
                    // The guard is told to keep this handle, and the other engine windows stay
                    // hidden while waiting for video.
                    session.WindowGuard?.Keep(h);
                    EngineWindow.HideAllWindows(p);
                    // Until VideoReady is true, the loop keeps looping, so the window is searched
                    // for again each round.
                    if (!VideoReady(session))
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    // After another 80 ms, a prewarm only records that it is ready and stays
                    // hidden.
                    Thread.Sleep(80);
                    if (session.Prewarm)
                    {
                        session.Prewarmed = true;
                        Diag(session, "prewarm-ready " + EngineWindow.Describe(h));
                    }
                    else
                    {
                        // The shell is minimized and notified first, then rechecked after 30 ms in
                        // case the engine has exited.
                        _form.MinimizeForStream();
                        _form.NotifyStreamConnected(session.Mode);
                        Thread.Sleep(30);
                        if (!IsRunning(p))
                            return;
                        Diag(session, "before-reveal " + EngineWindow.Describe(h));
                        EngineWindow.Reveal(h, fillScreen);
                        // Up to 8 attempts 25 ms apart, about 200 ms, to bring the window to the
                        // foreground.
                        for (var fg = 0; fg < 8 && IsRunning(p) && !EngineWindow.IsForeground(h); fg++)
                        {
                            EngineWindow.ForceForeground(h);
                            Thread.Sleep(25);
                        }
                        Diag(session, "after-reveal " + EngineWindow.Describe(h));
                    }
                    // MinValue marks "not started", so the first mouse sample and the first hide
                    // are detected immediately.
                    var trayHideStarted = DateTime.MinValue;
                    var lastMouseSample = DateTime.MinValue;
                    var lastMouseReport = DateTime.MinValue;
                    var lastMouseState = "";
                    while (IsRunning(p))
                    {
                        if (PrewarmTimedOut(session))
                            return;
                        // Mouse state is sampled every 500 ms and logged when it changes, or
                        // otherwise at the first sample taken 2 s after the last report.
                        if ((DateTime.UtcNow - lastMouseSample).TotalMilliseconds >= 500)
                        {
                            lastMouseSample = DateTime.UtcNow;
                            var mouseState = EngineWindow.MouseSnapshot(h);
                            if (!string.Equals(mouseState, lastMouseState, StringComparison.Ordinal)
                                || (DateTime.UtcNow - lastMouseReport).TotalSeconds >= 2)
                            {
                                Diag(session, "mouse " + mouseState);
                                lastMouseState = mouseState;
                                lastMouseReport = DateTime.UtcNow;
                            }
                        }
                        // An invisible window counts as a hide only outside prewarm and resume.
                        if (!session.Prewarm && !session.Resuming && !EngineWindow.IsVisible(h))
                        {
                            // When the engine has swapped to a new window, that window is adopted,
                            // guarded and revealed, and the hide timer is reset.
                            var (nextHandle, _) = EngineWindow.FindStreamWindow(p);
                            if (nextHandle != IntPtr.Zero && nextHandle != h)
                            {
                                Diag(session, "stream-handle-changed old=" + EngineWindow.Describe(h)
                                                                       + " new=" + EngineWindow.Describe(nextHandle));
                                h = nextHandle;
                                session.WindowHandle = nextHandle;
                                session.WindowGuard?.Keep(nextHandle);
                                EngineWindow.Reveal(nextHandle, fillScreen);
                                trayHideStarted = DateTime.MinValue;
                                continue;
                            }
                            if (trayHideStarted == DateTime.MinValue)
                            {
                                trayHideStarted = DateTime.UtcNow;
                                Diag(session, "stream-hidden " + EngineWindow.Describe(h));
                            }
                            // For the first 1200 ms of a hide, the other windows keep being hidden
                            // and taskbar visibility is synced, without suspending.
                            if ((DateTime.UtcNow - trayHideStarted).TotalMilliseconds < 1200)
                            {
                                EngineWindow.HideAllExcept(p, h);
                                EngineWindow.SyncTaskbarVisibility(h);
                                Thread.Sleep(25);
                                continue;
                            }
                            // Suspension happens once and notifies the form. A window still hidden
                            // 300 s after suspension gets the process killed. Suspended is read
                            // before Resuming, so a reuse that began since the checks above is
                            // not suspended again.
                            if (!session.Suspended && !session.Resuming)
                            {
                                session.Suspended = true;
                                session.SuspendedAt = DateTime.UtcNow;
                                Diag(session, "suspended-close");
                                _form.NotifyStreamSuspended();
                            }
                            else if (session.Suspended && (DateTime.UtcNow - session.SuspendedAt).TotalSeconds > 300)
                            {
                                Diag(session, "suspended-timeout");
                                Kill(p);
                                return;
                            }
                        }
                        else
                        {
                            // A suspended window that became visible again is treated as a resume:
                            // the shell is minimized and the window revealed with the recorded
                            // fill setting.
                            if (!session.Prewarm && !session.Resuming && session.Suspended)
                            {
                                trayHideStarted = DateTime.MinValue;
                                session.Suspended = false;
                                session.SuspendedAt = default;
                                Diag(session, "suspended-resumed");
                                session.Resuming = true;
                                try
                                {
                                    _form.MinimizeForStream();
                                    EngineWindow.Reveal(h, fillScreen);
                                }
                                finally
                                {
                                    session.Resuming = false;
                                }
                            }
                            else
                                trayHideStarted = DateTime.MinValue;
                        }
                        // Each 25 ms monitoring tick keeps every other engine window hidden and
                        // the stream window's taskbar state in sync.
                        EngineWindow.HideAllExcept(p, h);
                        EngineWindow.SyncTaskbarVisibility(h);
                        Thread.Sleep(25);
                    }
                    return;
                }
                EngineWindow.HideAllWindows(p);
                Thread.Sleep(5);
            }
        }
        finally
        {
            // Runs whatever ended the loop: process exit, a timeout kill, or an exception.
            session.WindowGuard?.Dispose();
            session.WindowGuard = null;
            MarkEnded(session);
        }
    }

    /// <summary>
    /// A prewarm that is never shown is killed 180 s after it was started, in the search stage as in
    /// the monitoring stage; true when it was.
    /// </summary>
    private bool PrewarmTimedOut(StreamSession session)
    {
        if (!session.Prewarm || (DateTime.UtcNow - session.PrewarmStartedAt).TotalSeconds <= 180)
            return false;
        Diag(session, "prewarm-timeout");
        Kill(session.Proc);
        return true;
    }

    /// <summary>
    /// With no id, it returns the newest session, preferring live ones. Each buffer is cut to its
    /// last 5000 characters.
    /// </summary>
    public string Log(string? sessionId = null)
    {
        StreamSession? session;
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                session = NewestSessionLocked();
            else
                _streams.TryGetValue(sessionId.Trim(), out session);
        }
        if (session == null)
            return JsonSerializer.Serialize(new { ok = false, log = "", stdout = "" });
        return JsonSerializer.Serialize(new
        {
            ok = true,
            log = Snapshot(session.Err),
            stdout = Snapshot(session.Out),
        });
    }

    /// <summary>
    /// Pruning happens first, so a session ended more than 10 minutes ago reports missing instead
    /// of ended.
    /// </summary>
    public string GetStreamState(string? sessionId = null)
    {
        StreamSession? session;
        int activeCount;
        lock (_gate)
        {
            PruneEndedLocked();
            if (string.IsNullOrWhiteSpace(sessionId))
                session = NewestSessionLocked();
            else
                _streams.TryGetValue(sessionId.Trim(), out session);
            activeCount = ActiveCountLocked();
        }
        if (session == null)
            return JsonSerializer.Serialize(new
            {
                running = false,
                connected = false,
                title = "",
                exitCode = (int?)null,
                output = "",
                error = "",
                elapsedMs = 0,
                sessionId = sessionId ?? "",
                sessions = activeCount,
                missing = true,
            });

        // Ended wins over a still-alive process, so a session marked ended reports not running.
        var running = !session.Ended && IsRunning(session.Proc);
        var code = ExitCode(session.Proc);
        var output = Snapshot(session.Out);
        var err = Snapshot(session.Err);
        var title = "";
        var visible = false;
        if (running)
        {
            try
            {
                var (mainWin, probeTitle) = EngineWindow.FindStreamWindow(session.Proc);
                // connected is true only when the stream window exists and video has been ready
                // for 300 ms. Otherwise the title falls back to the process's main window title.
                if (mainWin != IntPtr.Zero && VideoReady(session))
                {
                    title = probeTitle;
                    visible = true;
                }
                else
                {
                    session.Proc.Refresh();
                    title = session.Proc.MainWindowTitle ?? "";
                }
            }
            catch
            {
            }
        }
        return JsonSerializer.Serialize(new
        {
            running,
            connected = visible,
            title,
            exitCode = code,
            output,
            error = err,
            elapsedMs = (long)(DateTime.UtcNow - session.Started).TotalMilliseconds,
            sessionId = session.Id,
            sessions = activeCount,
            suspended = session.Suspended,
            prewarm = session.Prewarm,
            prewarmed = session.Prewarmed,
            ended = session.Ended,
        });
    }

    /// <summary>
    /// With no id, every registered session is targeted, including already-ended ones; for those,
    /// Kill and MarkEnded do nothing.
    /// </summary>
    public string StopStream(string? sessionId = null)
    {
        List<StreamSession> targets = new();
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                targets.AddRange(_streams.Values);
            else if (_streams.TryGetValue(sessionId.Trim(), out var one))
                targets.Add(one);
        }
        foreach (var session in targets)
        {
            Kill(session.Proc);
            MarkEnded(session);
        }
        // The shell is restored only when something was targeted and no active session remains.
        if (targets.Count > 0)
            RestoreShellIfIdle();
        return JsonSerializer.Serialize(new { ok = true, stopped = targets.Count, sessions = ActiveCount() });
    }

    /// <summary>
    /// Check-and-set under the lock, so only the first of the Exited handler, the watcher and
    /// StopStream records EndedAt and triggers the shell restore.
    /// </summary>
    private void MarkEnded(StreamSession session)
    {
        lock (_gate)
        {
            if (session.Ended)
                return;
            session.Ended = true;
            session.EndedAt = DateTime.UtcNow;
        }
        RestoreShellIfIdle();
    }

    /// <summary>
    /// Called outside the lock. The form is restored only when no session is both un-ended and
    /// alive.
    /// </summary>
    private void RestoreShellIfIdle()
    {
        bool busy;
        lock (_gate)
            busy = ActiveCountLocked() > 0;
        if (busy)
            return;
        _form.ResumeWebViewAfterStream();
        _form.RestoreAfterStream();
    }

    private int ActiveCount()
    {
        lock (_gate)
            return ActiveCountLocked();
    }

    /// <summary>
    /// Active means not marked ended and the process not yet exited; both checks are needed because
    /// an exit is marked asynchronously.
    /// </summary>
    private int ActiveCountLocked() =>
        _streams.Values.Count(s => !s.Ended && IsRunning(s.Proc));

    /// <summary>
    /// Prefers the most recently started live session, then falls back to the most recent of all,
    /// which may have ended.
    /// </summary>
    private StreamSession? NewestSessionLocked()
    {
        var active = _streams.Values
            .Where(s => !s.Ended && IsRunning(s.Proc))
            .OrderByDescending(s => s.Started)
            .FirstOrDefault();
        if (active != null)
            return active;
        return _streams.Values.OrderByDescending(s => s.Started).FirstOrDefault();
    }

    /// <summary>
    /// Keys are copied into a list before removal, since the dictionary cannot be modified while it
    /// is enumerated.
    /// </summary>
    private void PruneEndedLocked()
    {
        var cutoff = DateTime.UtcNow.AddMinutes(-10);
        foreach (var key in _streams
                     .Where(kv => kv.Value.Ended && kv.Value.EndedAt < cutoff)
                     .Select(kv => kv.Key)
                     .ToList())
        {
            // The process ended over 10 minutes ago, so its object is released with the record.
            _streams[key].Proc.Dispose();
            _streams.Remove(key);
        }
    }

    /// <summary>
    /// The detection time is when a scan first sees a marker, not when the line arrived. For
    /// example, detection at t gives false for calls before t+300 ms and true afterwards.
    /// </summary>
    private bool VideoReady(StreamSession session)
    {
        lock (_gate)
        {
            if (session.VideoAt == default)
            {
                var err = session.Err.ToString();
                if (err.Contains("Video stream is ", StringComparison.Ordinal)
                    || err.Contains("Received first video packet", StringComparison.Ordinal))
                    session.VideoAt = DateTime.UtcNow;
            }
            if (session.VideoAt != default && (DateTime.UtcNow - session.VideoAt).TotalMilliseconds >= 300)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception, such as a process that was never started, counts as not running.
    /// </summary>
    private static bool IsRunning(Process? p)
    {
        if (p == null)
            return false;
        try { return !p.HasExited; } catch { return false; }
    }

    /// <summary>
    /// Null while running, never started, or when reading the exit state fails.
    /// </summary>
    private static int? ExitCode(Process? p)
    {
        if (p == null)
            return null;
        try { return p.HasExited ? p.ExitCode : null; } catch { return null; }
    }

    /// <summary>
    /// Kills the whole process tree and waits up to 2500 ms; failures are ignored.
    /// </summary>
    private static void Kill(Process? p)
    {
        if (p == null)
            return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill(true);
                p.WaitForExit(2500);
            }
        }
        catch { }
    }

    /// <summary>
    /// Past 64000 characters the oldest text is dropped, keeping the last 48000. For example, at
    /// 64010 characters the first 16010 are removed.
    /// </summary>
    private void Append(StringBuilder sb, string line)
    {
        lock (_gate)
        {
            sb.AppendLine(line);
            if (sb.Length > 64000)
                sb.Remove(0, sb.Length - 48000);
        }
    }

    /// <summary>
    /// Only the last 5000 characters are returned, which keeps the JSON responses small.
    /// </summary>
    private string Snapshot(StringBuilder sb)
    {
        lock (_gate)
        {
            var s = sb.ToString();
            return s.Length > 5000 ? s[^5000..] : s;
        }
    }

    /// <summary>
    /// Every failure response has this shape: ok set to false plus a message.
    /// </summary>
    private static string Error(string message) =>
        JsonSerializer.Serialize(new { ok = false, message });
}
