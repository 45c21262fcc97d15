// Starts the backend and streaming-host stand-ins as the README does, and points the shell's
// settings at them.
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace CyneRen.Tests;

/// <summary>
/// Shared fixture for the "stands" collection. It is built once before that collection's tests and
/// disposed after them, and it exposes the form and bridge through static properties.
/// </summary>
public sealed class Stands : IDisposable
{
    public const string Host = "127.0.0.1:47999";
    public const string Api = "http://127.0.0.1:18181";
    /// <summary>
    /// Climbs four directories from the test output folder; the stub executables and the stub
    /// command directory are resolved under this root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// A unique folder for each run, so runs do not share ini, log or state files.
    /// </summary>
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "cyneren-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ShellLog = Path.Combine(Temp, "shell-stub.log");
    public static readonly string Pads = Path.Combine(Temp, "pads.txt");
    private readonly List<Process> _services = new();
    public static ShellForm Form { get; private set; } = null!;
    public static CloudBridge Bridge { get; private set; } = null!;

    public Stands()
    {
        Directory.CreateDirectory(Temp);
        // These variables are set before any process is started here, and processes started
        // without the shell inherit the current environment.
        Environment.SetEnvironmentVariable("SELDAREL_API_BASE", Api);
        Environment.SetEnvironmentVariable("SELDAREL_USBIP_URL", Api + "/release/usbipd-win_5.3.0_x64.msi");
        Environment.SetEnvironmentVariable("USBIPD_STUB_STATE", Path.Combine(Temp, "usbipd.json"));
        Environment.SetEnvironmentVariable("SHELL_STUB_LOG", ShellLog);
        Environment.SetEnvironmentVariable("XINPUT_STUB_PADS", Pads);
        // Prepends the stub command directory so commands found on PATH resolve there before any
        // real ones.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "cmd") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Deletes the resolved engine's portable ini, so each run starts without settings left
        // over from an earlier run.
        var ini = StreamOptions.PortableIni(StreamEngine.ResolveExe()!)!;
        if (File.Exists(ini)) File.Delete(ini);
        Start("backend", "--port", "18181", "--files", Path.Combine(Temp, "files"));
        Start("host", "--port", "47999", "--pin", "1234");
        // Blocks until both the backend and the host answer HTTP requests, or throws after 30
        // seconds.
        Until(() => Ping(Api + "/app/getLastestVersion") && Ping("http://" + Host + "/serverinfo"));
        // The form lives on its own UI thread with a message loop, as under Application.Run.
        using var ready = new ManualResetEventSlim();
        // Reading Handle forces the window handle to exist before ready is signalled, so later
        // Invoke calls have a target. As a background thread it does not keep the test process
        // alive.
        var ui = new Thread(() => { Form = new(""); _ = Form.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment on the UI thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        Bridge = new(Form);
    }

    private void Start(params string[] args) => _services.Add(Serve(args));

    /// <summary>Starts one stand-in of stubs/Services with the given verb and options.</summary>
    public static Process Serve(params string[] args)
    {
        var exe = Path.Combine(Root, "stubs", "Services", "bin", "Debug", "net48", "Services.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var p = Process.Start(psi)!;
        // Both streams are read asynchronously into empty handlers so the child never blocks on a
        // full pipe buffer.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static bool Ping(string url)
    {
        // Blocks on the request, and any failure, including a refused connection, returns false,
        // so Until keeps polling.
        try { using var http = new System.Net.Http.HttpClient(); return http.GetAsync(url).Result.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Polls until the condition holds, failing after the given seconds.</summary>
    public static void Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so a condition that already holds returns
        // at once; otherwise it is polled every 100 ms.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument so the element can be used after parsing.
    /// </summary>
    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Gives an empty string until the shell stub has written its log.
    /// </summary>
    public static string Logged() => File.Exists(ShellLog) ? File.ReadAllText(ShellLog) : "";

    /// <summary>
    /// Starts CyneRen.exe beside the tests with the page script standing in for the user, as the
    /// README does; the lines it prints are collected until it closes.
    /// </summary>
    public static Process Shell(string pageScript, List<string> lines)
    {
        var script = Path.Combine(Temp, Guid.NewGuid().ToString("N") + ".js");
        File.WriteAllText(script, pageScript);
        // Each script goes to a unique file whose path is passed in SELDAREL_PAGE_SCRIPT. Only
        // stderr is redirected, and that is where the lines are gathered.
        var psi = new ProcessStartInfo("mono", "CyneRen.exe --no-elevate") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory, RedirectStandardError = true };
        psi.Environment["SELDAREL_PAGE_SCRIPT"] = script;
        var p = Process.Start(psi)!;
        // The handler runs off the test thread, so it locks the list; readers need to take the
        // same lock.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    public void Dispose()
    {
        // Ends the UI thread's message loop by running ExitThread on that thread.
        Form.Invoke(Application.ExitThread);
        // Kill failures, such as a process that has already exited, are ignored, and so is a
        // failed delete of the temp folder.
        foreach (var p in _services) { try { p.Kill(); } catch { } }
        try { Directory.Delete(Temp, true); } catch { }
    }
}

/// <summary>
/// Binds the Stands fixture to the "stands" collection name that RuleTests joins.
/// </summary>
[CollectionDefinition("stands")]
public sealed class StandsCollection : ICollectionFixture<Stands> { }
