/*
 * Stand-ins for the outside services the shell talks to, one per verb (see README):
 *   backend [--port 18080] [--files DIR] [--latest 2.3.0] [--rate BYTES_PER_SECOND]   the backend service
 *   host [--port 47989] [--https-port 47984] [--pin 1234] [--name PC]   the streaming host server
 *   usbipd list | state | bind --busid ID | unbind --busid ID   the usbipd command line
 * Started under a CyneRen-Setup- name, as the backend serves it, it stands in for the next shell
 * version's installer: it records `installer PATH-OF-ITSELF` as one line on stdout and in the file
 * that SHELL_STUB_LOG names, and exits.
 * The servers listen on 127.0.0.1 only and run until they are stopped.
 */
namespace Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        var self = typeof(Program).Assembly.Location;
        if (Path.GetFileName(self).StartsWith("CyneRen-Setup-", StringComparison.Ordinal)) return Installer(self);
        var verb = args.Length > 0 ? args[0] : "";
        var rest = args.Skip(1).ToArray();
        switch (verb)
        {
            case "backend": Backend.Run(rest); return 0;
            case "host": HostServer.Run(rest); return 0;
            case "usbipd": return Usbipd.Run(rest);
            default:
                Console.Error.WriteLine("usage: Services.exe backend|host|usbipd [options]");
                return 2;
        }
    }

    private static int Installer(string self)
    {
        var line = "installer " + self;
        Console.WriteLine(line);
        var log = Environment.GetEnvironmentVariable("SHELL_STUB_LOG");
        if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, line + "\n");
        return 0;
    }

    /// <summary>The value after the named option, or the fallback when the option is absent.</summary>
    internal static string Option(string[] args, string name, string fallback)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    /// <summary>Serves each request on a pool thread; a handler that throws answers 500.</summary>
    internal static void Serve(int port, Action<System.Net.HttpListenerContext> handle)
    {
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { handle(context); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { context.Response.StatusCode = 500; } catch { }
                }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    internal static void Write(System.Net.HttpListenerResponse response, string contentType, string text, int status = 200)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
