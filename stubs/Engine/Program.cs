/*
 * Stand-in for the streaming engine exe, started by the shell as
 *   pair HOST:PORT --pin PIN [--start-hidden]
 *   stream HOST:PORT APP [--appid N] [--resolution WxH] [--fps N] [other options] [--start-hidden] [--quit-after]
 * It talks to the streaming host (the host server stand-in) over HTTP and keeps its pairing records
 * where the shell's HostIdentity and StreamOptions read them: in the portable configuration beside
 * it, "Moonlight Game Streaming Project/Moonlight.ini", under [hosts] and [Pairnames]. There is no
 * video: a stream asks the host to launch, logs the lines the shell watches for, opens its stream
 * window (see StreamWindow), and then runs until the host ends the session (with --quit-after), the
 * window is closed or it is killed. Everything is logged to stderr.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace SeldarelCore;

internal static class Program
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string Ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Moonlight Game Streaming Project", "Moonlight.ini");

    private static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 2 && args[0] == "pair") return Pair(args[1], Option(args, "--pin", ""));
            if (args.Length >= 3 && args[0] == "stream") return Stream(args);
            Log("usage: SeldarelCore pair HOST:PORT --pin PIN | stream HOST:PORT APP [options]");
            return 2;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or AggregateException)
        {
            Log("Failed to reach host: " + ex.GetBaseException().Message);
            return 2;
        }
    }

    private static int Pair(string host, string pin)
    {
        var lines = ReadIni();
        var client = ClientId(lines);
        var info = Request(host, "/serverinfo?uniqueid=" + client);
        var uuid = (string?)info.Element("uniqueid") ?? "";
        var name = (string?)info.Element("hostname") ?? "PC";
        var id = HostId(lines, host);
        if (Environment.GetEnvironmentVariable("FENVITIA_FORCE_PAIR") != "1" && id != null
            && Get(lines, "hosts", id + "\\srvcert") != null && (string?)info.Element("PairStatus") == "1")
        {
            Log("Host " + name + " is already paired");
            return 0;
        }
        // Pairing here is a single plain HTTP request that carries the PIN. Moonlight instead runs
        // the multi-phase GameStream exchange, in which the PIN only derives a key and is never
        // sent.
        var reply = Request(host, "/pair?uniqueid=" + client + "&pin=" + Uri.EscapeDataString(pin));
        if ((string?)reply.Element("paired") != "1")
        {
            Log("Pairing failed: the host did not accept PIN " + pin);
            return 1;
        }
        var (address, port) = Split(host);
        id ??= (Keys(lines, "hosts").Select(k => int.TryParse(k.Split('\\')[0], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
        Set(lines, "hosts", id + "\\uuid", uuid);
        Set(lines, "hosts", id + "\\hostname", name);
        Set(lines, "hosts", id + "\\manualaddress", address);
        Set(lines, "hosts", id + "\\manualport", port);
        Set(lines, "hosts", id + "\\srvcert", "@ByteArray(" + ((string?)reply.Element("plaincert") ?? "").Replace("\n", "\\n") + ")");
        Set(lines, "hosts", "size", Keys(lines, "hosts").Count(k => k.EndsWith("\\uuid", StringComparison.Ordinal)).ToString());
        Set(lines, "Pairnames", uuid, name);
        WriteIni(lines);
        Log("Pairing succeeded with " + name);
        return 0;
    }

    private static int Stream(string[] args)
    {
        var host = args[1];
        var app = args[2];
        var lines = ReadIni();
        var client = ClientId(lines);
        var id = HostId(lines, host);
        if (id == null || Get(lines, "hosts", id + "\\srvcert") == null)
        {
            Log("Host " + host + " is not paired");
            return 3;
        }
        var info = Request(host, "/serverinfo?uniqueid=" + client);
        var stored = Get(lines, "hosts", id + "\\uuid");
        // Moonlight checks a pairing over HTTPS with its client certificate. This stub only
        // compares the stored uuid and the PairStatus that the host reports over plain HTTP.
        if (!string.Equals((string?)info.Element("uniqueid"), stored, StringComparison.OrdinalIgnoreCase) || (string?)info.Element("PairStatus") != "1")
        {
            Log("Host " + host + " no longer matches its pairing record; pair again");
            return 3;
        }
        var resolution = Option(args, "--resolution", "1920x1080");
        var fps = Option(args, "--fps", "60");
        var placement = Environment.GetEnvironmentVariable("FENVITIA_PLACEMENT_FILE");
        if (!string.IsNullOrEmpty(placement))
            File.WriteAllText(placement, "[window]\nsize=" + resolution + "\nmode=" + Option(args, "--display-mode", "borderless") + "\n");
        // The launch goes over plain HTTP here, while Moonlight sends it to the host's HTTPS port.
        var launch = Request(host, "/launch?uniqueid=" + client + "&appid=" + Option(args, "--appid", "") + "&appname=" + Uri.EscapeDataString(app) + "&mode=" + resolution + "x" + fps);
        Log("Launch response: " + launch.ToString(SaveOptions.DisableFormatting));
        if ((string?)launch.Attribute("status_code") != "200")
        {
            Log("Launch of " + app + " failed");
            return 4;
        }
        Log("Received first video packet");
        StreamWindow.Open(app + " - " + host, resolution, args.Contains("--start-hidden"), Option(args, "--display-mode", "borderless") == "borderless", Log);
        Log("Video stream is " + resolution + " at " + fps + " FPS");
        while ((string?)Request(host, "/serverinfo?uniqueid=" + client, false).Element("currentgame") != "0")
            Thread.Sleep(1000);
        Log("Host ended the session");
        if (args.Contains("--quit-after")) return 0;
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static XElement Request(string host, string pathAndQuery, bool log = true)
    {
        var url = "http://" + host + pathAndQuery;
        if (log) Log("Executing request: " + url);
        return XDocument.Parse(Http.GetStringAsync(url).GetAwaiter().GetResult()).Root!;
    }

    private static string ClientId(List<string> lines)
    {
        var id = Get(lines, "General", "clientuniqueid");
        if (id != null) return id;
        id = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        Set(lines, "General", "clientuniqueid", id);
        WriteIni(lines);
        return id;
    }

    private static (string, string) Split(string host)
    {
        var colon = host.LastIndexOf(':');
        return (host.Substring(0, colon), host.Substring(colon + 1));
    }

    /// <summary>The [hosts] entry number whose manual address and port are those of the host.</summary>
    private static string? HostId(List<string> lines, string host)
    {
        var (address, port) = Split(host);
        return Keys(lines, "hosts")
            .Where(k => k.EndsWith("\\manualaddress", StringComparison.Ordinal))
            .Select(k => k.Split('\\')[0])
            .FirstOrDefault(n => Get(lines, "hosts", n + "\\manualaddress") == address && Get(lines, "hosts", n + "\\manualport") == port);
    }

    private static List<string> ReadIni() => File.Exists(Ini) ? File.ReadAllLines(Ini).ToList() : new List<string>();

    private static void WriteIni(List<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ini)!);
        File.WriteAllLines(Ini, lines);
    }

    /// <summary>The section's lines run from after its header to the next header.</summary>
    private static (int Start, int End) Section(List<string> lines, string name)
    {
        var start = lines.FindIndex(l => l.Trim() == "[" + name + "]");
        if (start < 0) return (-1, -1);
        var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("[", StringComparison.Ordinal));
        return (start, end < 0 ? lines.Count : end);
    }

    private static IEnumerable<string> Keys(List<string> lines, string section)
    {
        var (start, end) = Section(lines, section);
        for (var i = start + 1; start >= 0 && i < end; i++)
            if (lines[i].IndexOf('=') > 0) yield return lines[i].Substring(0, lines[i].IndexOf('=')).Trim();
    }

    private static int Find(List<string> lines, (int Start, int End) s, string key)
    {
        for (var i = s.Start + 1; s.Start >= 0 && i < s.End; i++)
            if (lines[i].IndexOf('=') > 0 && lines[i].Substring(0, lines[i].IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static string? Get(List<string> lines, string section, string key)
    {
        var i = Find(lines, Section(lines, section), key);
        return i < 0 ? null : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
    }

    private static void Set(List<string> lines, string section, string key, string value)
    {
        var s = Section(lines, section);
        if (s.Start < 0)
        {
            lines.Add("[" + section + "]");
            s = (lines.Count - 1, lines.Count);
        }
        var i = Find(lines, s, key);
        if (i >= 0) lines[i] = key + "=" + value;
        else lines.Insert(s.End, key + "=" + value);
    }

    private static string Option(string[] args, string name, string fallback)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    private static void Log(string line) => Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
}
