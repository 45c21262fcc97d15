/*
 * Stand-in for the streaming host server, on 127.0.0.1:
 *   GET /serverinfo[?uniqueid=C]   XML with uniqueid, hostname, HttpsPort, PairStatus (of client C, or of
 *                                  any client without one), currentgame and state
 *   GET /pair?uniqueid=C&pin=P     pairs client C when P is the PIN entered on the host (--pin), and
 *                                  answers with the host's certificate
 *   GET /unpair?uniqueid=C         forgets client C
 *   GET /launch?uniqueid=C&appid=N&appname=A&mode=WxHxF   starts a session for a paired client
 *   GET /cancel                    ends the running session
 * The HTTPS port completes a TLS handshake with the same certificate, which a new openssl-made key
 * pair gives on each start, together with a new uniqueid.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Stubs;

internal static class HostServer
{
    private static readonly ConcurrentDictionary<string, bool> Clients = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string UniqueId = Guid.NewGuid().ToString().ToUpperInvariant();
    private static string _name = "PC", _pin = "", _certPem = "";
    private static int _httpsPort;
    private static volatile string _currentGame = "0";

    public static void Run(string[] args)
    {
        var port = int.Parse(Program.Option(args, "--port", "47989"));
        _httpsPort = int.Parse(Program.Option(args, "--https-port", (port - 5).ToString()));
        _pin = Program.Option(args, "--pin", "1234");
        _name = Program.Option(args, "--name", "PC");
        var cert = MakeCertificate();
        var tls = new TcpListener(IPAddress.Loopback, _httpsPort);
        tls.Start();
        new Thread(() => Handshakes(tls, cert)) { IsBackground = true }.Start();
        Program.Serve(port, Handle);
    }

    private static void Handle(HttpListenerContext c)
    {
        var q = c.Request.QueryString;
        var client = q["uniqueid"] ?? "";
        Console.WriteLine($"{c.Request.HttpMethod} {c.Request.Url!.PathAndQuery}");
        switch (c.Request.Url.AbsolutePath)
        {
            case "/serverinfo":
                var paired = client.Length > 0 ? Clients.ContainsKey(client) : !Clients.IsEmpty;
                Xml(c, 200, new XElement("hostname", _name), new XElement("uniqueid", UniqueId), new XElement("HttpsPort", _httpsPort),
                    new XElement("ExternalPort", c.Request.Url.Port), new XElement("PairStatus", paired ? 1 : 0),
                    new XElement("currentgame", _currentGame), new XElement("state", _currentGame == "0" ? "SERVER_FREE" : "SERVER_BUSY"));
                break;
            // Pairing finishes in one request that compares the PIN from the query string. A
            // GameStream host pairs in several phases, and the PIN never travels between the two
            // sides.
            case "/pair":
                if (client.Length == 0) { Xml(c, 400, new XElement("paired", 0)); break; }
                if (q["pin"] != _pin) { Xml(c, 200, new XElement("paired", 0)); break; }
                Clients[client] = true;
                Xml(c, 200, new XElement("paired", 1), new XElement("plaincert", _certPem));
                break;
            case "/unpair":
                Clients.TryRemove(client, out _);
                Xml(c, 200, new XElement("unpaired", 1));
                break;
            // Launch is served on plain HTTP and checks only the uniqueid. A GameStream host
            // serves it on its HTTPS port and recognises paired clients by their certificate.
            case "/launch":
                if (!Clients.ContainsKey(client)) { Xml(c, 401, new XElement("gamesession", 0)); break; }
                _currentGame = string.IsNullOrEmpty(q["appid"]) ? (q["appname"] ?? "").GetHashCode().ToString("X8") : q["appid"]!;
                Xml(c, 200, new XElement("gamesession", 1), new XElement("sessionUrl0", $"rtsp://127.0.0.1:{c.Request.Url.Port + 21}"),
                    new XElement("mode", q["mode"] ?? ""), new XElement("currentgame", _currentGame));
                break;
            case "/cancel":
                var cancelled = _currentGame != "0";
                _currentGame = "0";
                Xml(c, 200, new XElement("cancel", cancelled ? 1 : 0));
                break;
            default:
                c.Response.StatusCode = 404;
                break;
        }
    }

    private static void Xml(HttpListenerContext c, int status, params XElement[] items) =>
        Program.Write(c.Response, "application/xml", new XElement("root", new XAttribute("status_code", status), items).ToString());

    private static void Handshakes(TcpListener tls, X509Certificate2 cert)
    {
        while (true)
        {
            var tcp = tls.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (tcp)
                    using (var ssl = new SslStream(tcp.GetStream(), false))
                        ssl.AuthenticateAsServer(cert, false, System.Security.Authentication.SslProtocols.Tls12, false);
                }
                catch (Exception ex) { Console.Error.WriteLine("tls: " + ex.Message); }
            });
        }
    }

    /// <summary>A self-signed certificate with its key, made by the openssl command line in a temporary folder.</summary>
    private static X509Certificate2 MakeCertificate()
    {
        var dir = Path.Combine(Path.GetTempPath(), "host-stub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 365 -subj /CN=" + _name);
            OpenSsl(dir, "pkcs12 -export -inkey key.pem -in cert.pem -out host.pfx -passout pass:host -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            _certPem = File.ReadAllText(Path.Combine(dir, "cert.pem")).Replace("\r", "");
            return new X509Certificate2(Path.Combine(dir, "host.pfx"), "host", X509KeyStorageFlags.Exportable);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    private static void OpenSsl(string dir, string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true })!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + ": " + error);
    }
}
