/*
 * Stand-in for the core types of the Microsoft.Web.WebView2 package, built in place of the package
 * on machines that aren't Windows (see README). There is no browser: a page is an HTML file under a
 * folder mapped to a virtual host name, and its inline scripts run in Jint with a small window:
 * chrome.webview.hostObjects (each host object's public methods, invoked later on the UI thread and
 * answered with a promise, as the real asynchronous proxies are), chrome.webview.postMessage,
 * window.open, setTimeout, console.log and document.getElementById (plain objects holding value and
 * textContent). After a page has loaded, the script file named by SELDAREL_PAGE_SCRIPT runs in it,
 * standing in for what a user does on the page.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Allow }

public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved }

public sealed class CoreWebView2Environment
{
    /// <summary>The stand-in's runtime is the script engine, so its version is the browser version.</summary>
    public static string GetAvailableBrowserVersionString() => typeof(Engine).Assembly.GetName().Version.ToString();

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string? text) : EventArgs
{
    /// <summary>Throws, as the real one does, when the page posted something other than a string.</summary>
    public string TryGetWebMessageAsString() => text ?? throw new ArgumentException("The message posted is not a string.");
}

public sealed class CoreWebView2
{
    private static readonly Regex ScriptRe = new(@"<script[^>]*>([\s\S]*?)</script>", RegexOptions.IgnoreCase);
    private const string Prelude = @"var window = globalThis;
var console = { log: function () { __log(Array.prototype.join.call(arguments, ' ')); } };
console.error = console.log;
var document = { elements: {}, getElementById: function (id) { return this.elements[id] || (this.elements[id] = { id: id, value: '', textContent: '' }); } };";
    private readonly SynchronizationContext _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _hostObjects = new();
    private Engine? _page;
    private Uri? _source;

    internal CoreWebView2() { }

    public CoreWebView2Settings Settings { get; } = new();
    public bool IsSuspended { get; private set; }
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _folders[hostName] = folderPath;

    public void AddHostObjectToScript(string name, object rawObject) => _hostObjects[name] = rawObject;

    /// <summary>
    /// Answers later on the UI thread, as the real one does, with the JSON of the script's value; a
    /// script that throws gives "null".
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (IsSuspended) throw new InvalidOperationException("The page is suspended.");
        var answer = new TaskCompletionSource<string>();
        Post(() => answer.SetResult(_page == null ? "null" : Run(_page, javaScript)));
        return answer.Task;
    }

    public Task<bool> TrySuspendAsync()
    {
        IsSuspended = true;
        return Task.FromResult(true);
    }

    public void Resume() => IsSuspended = false;

    internal void Navigate(Uri uri)
    {
        _source = uri;
        _page = null;
        Post(() => Load(uri));
    }

    internal void Reload()
    {
        if (_source != null) Navigate(_source);
    }

    private void Load(Uri uri)
    {
        if (!_folders.TryGetValue(uri.Host, out var folder))
        {
            NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.HostNameNotResolved));
            return;
        }
        var file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
        if (!File.Exists(file))
        {
            NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.Unknown));
            return;
        }
        var page = _page = NewPage();
        foreach (Match m in ScriptRe.Matches(File.ReadAllText(file))) Run(page, m.Groups[1].Value);
        NavigationCompleted?.Invoke(this, new(true, CoreWebView2WebErrorStatus.Unknown));
        var userScript = Environment.GetEnvironmentVariable("SELDAREL_PAGE_SCRIPT");
        if (!string.IsNullOrEmpty(userScript)) Post(() => Run(page, File.ReadAllText(userScript)));
    }

    private Engine NewPage()
    {
        var engine = new Engine();
        engine.SetValue("__log", new Action<string>(line => Console.Error.WriteLine("[page] " + line)));
        engine.Execute(Prelude);
        var hostObjects = new JsObject(engine);
        foreach (var pair in _hostObjects) hostObjects.Set(pair.Key, Proxy(engine, pair.Value));
        var webview = new JsObject(engine);
        webview.Set("hostObjects", hostObjects);
        webview.Set("postMessage", new ClrFunction(engine, "postMessage", (_, args) =>
        {
            var message = args.At(0);
            var text = message.IsString() ? message.AsString() : null;
            Post(() => WebMessageReceived?.Invoke(this, new(text)));
            return JsValue.Undefined;
        }));
        var chrome = new JsObject(engine);
        chrome.Set("webview", webview);
        engine.SetValue("chrome", chrome);
        engine.SetValue("open", new ClrFunction(engine, "open", (_, args) =>
        {
            var url = args.At(0).ToString();
            Post(() => NewWindowRequested?.Invoke(this, new(url)));
            return JsValue.Null;
        }));
        engine.SetValue("setTimeout", new ClrFunction(engine, "setTimeout", (_, args) =>
        {
            var callback = args.At(0);
            var delay = args.Length > 1 ? (int)args[1].AsNumber() : 0;
            Task.Delay(Math.Max(0, delay)).ContinueWith(_ => Post(() => Settle(engine, () => engine.Invoke(callback))));
            return JsValue.Undefined;
        }));
        return engine;
    }

    /// <summary>
    /// One function for each public method of the host object. A call returns a promise at once;
    /// the method runs afterwards on the UI thread, and a Task it returns settles the promise when
    /// it completes.
    /// </summary>
    private JsObject Proxy(Engine engine, object target)
    {
        var proxy = new JsObject(engine);
        foreach (var method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.IsSpecialName || method.DeclaringType == typeof(object)) continue;
            proxy.Set(method.Name, new ClrFunction(engine, method.Name, (_, args) => CallLater(engine, target, method, args)));
        }
        return proxy;
    }

    private JsValue CallLater(Engine engine, object target, MethodInfo method, JsValue[] args)
    {
        var (promise, resolve, reject) = engine.Advanced.RegisterPromise();
        var parameters = method.GetParameters();
        var values = parameters.Select((p, i) => Argument(i < args.Length ? args[i].ToObject() : p.DefaultValue, p.ParameterType)).ToArray();
        Post(() =>
        {
            object? result;
            try { result = method.Invoke(target, values); }
            catch (TargetInvocationException ex) { Settle(engine, () => reject(Error(engine, ex.InnerException!))); return; }
            if (result is not Task task)
            {
                Settle(engine, () => resolve(JsValue.FromObject(engine, result)));
                return;
            }
            task.ContinueWith(t => Post(() => Settle(engine, () =>
            {
                if (t.IsFaulted || t.IsCanceled) reject(Error(engine, t.Exception?.GetBaseException() ?? new TaskCanceledException()));
                else resolve(JsValue.FromObject(engine, method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(t) : null));
            })));
        });
        return promise;
    }

    private static object? Argument(object? value, Type type)
    {
        if (value == null || value == DBNull.Value) return type.IsValueType ? Activator.CreateInstance(type) : null;
        return type == typeof(object) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    private static JsValue Error(Engine engine, Exception ex) => engine.Intrinsics.Error.Construct(new JsValue[] { ex.Message }, engine.Intrinsics.Error);

    /// <summary>Runs a host callback in the page, then the promise jobs it queued, unless the page has gone.</summary>
    private void Settle(Engine engine, Action action)
    {
        if (!ReferenceEquals(engine, _page)) return;
        try
        {
            action();
            engine.Advanced.ProcessTasks();
        }
        catch (Exception ex) { Console.Error.WriteLine("[page] " + ex.Message); }
    }

    private static string Run(Engine engine, string script)
    {
        try
        {
            var value = engine.Evaluate(script);
            engine.Advanced.ProcessTasks();
            var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(value);
            return json.IsUndefined() ? "null" : json.AsString();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[page] " + ex.Message);
            return "null";
        }
    }

    private void Post(Action action) => _ui.Post(_ => action(), null);
}
