/*
 * Checks a streaming host's identity and pairing, and updates the local engine INI file to match.
 * Probe and Sync each read the host's /serverinfo XML through one shared HttpClient. Probe reports
 * whether the host answers and whether it is paired, and uses HasLocalPair to confirm that the
 * [hosts] section holds a matching uuid and certificate. Sync rewrites the stored uuid and the
 * matching [Pairnames] entry, and drops the stored certificate. Both rely on the same line-based
 * INI helpers, where a section is a (header index, next header index) range.
 */
using System.Text;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace CyneRen;

/// <summary>
/// 通过主机的 /serverinfo 读取唯一标识，并与 portable 引擎配置中的配对信息对照或同步。
/// </summary>
internal static class HostIdentity
{
    /// <summary>
    /// One client is shared by Probe and Sync; each call blocks on it, so an unreachable host
    /// delays the caller for up to 3 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(3),
    };

    /// <summary>
    /// Ok is true only when the XML was parsed. Up is true whenever HTTP answered, including when
    /// the parse failed. LocalPaired comes from the INI check, not from the host.
    /// </summary>
    internal sealed record ProbeResult(
        bool Ok,
        bool Up,
        bool Paired,
        int? PairStatus,
        string Message,
        bool LocalPaired
    );

    /// <summary>
    /// 只读一次 /serverinfo，判断主机是否真的存在（不改配置，可周期调用）。
    /// 返回的 Up 表示「主机有响应」，而不是「ping 得通」。
    /// </summary>
    public static ProbeResult Probe(string hostPort)
    {
        // This first check runs before the host is contacted, with no uuid or port, so it only
        // needs a PEM certificate stored for the entry; the HTTP-failure results report it.
        var localPaired = HasLocalPair(hostPort);

        if (!TrySplit(hostPort, out var host, out var port))
        {
            return new ProbeResult(false, false, false, null, "主机地址格式不正确", false);
        }

        string raw;
        try
        {
            var url = new UriBuilder("http", host, port, "serverinfo").Uri;
            raw = Http.GetStringAsync(url).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return new ProbeResult(false, false, false, null, "主机未响应：" + Short(ex.Message), localPaired);
        }

        try
        {
            var root = XDocument.Parse(raw).Root;
            if (root == null)
            {
                return new ProbeResult(false, false, false, null, "主机返回内容为空", localPaired);
            }

            var hostUuid = root.Element("uniqueid")?.Value?.Trim();
            // HttpsPort, when present, turns on the live TLS certificate comparison in
            // HasLocalPair.
            var httpsPort = int.TryParse(root.Element("HttpsPort")?.Value?.Trim(), out var hp) ? hp : (int?)null;
            // Rechecked with the host's uuid and HTTPS port, so a uuid mismatch or a changed
            // certificate now yields false.
            localPaired = HasLocalPair(hostPort, hostUuid, httpsPort);

            var status = int.TryParse(root.Element("PairStatus")?.Value?.Trim(), out var ps) ? ps : (int?)null;
            // Only PairStatus 1 counts as paired; a missing or non-numeric value gives null and
            // unpaired.
            var paired = status == 1;
            var name = root.Element("hostname")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = host;
            }

            return new ProbeResult(
                true,
                true,
                paired,
                status,
                name + (paired ? " 已配对" : " 待配对"),
                localPaired
            );
        }
        catch (Exception ex)
        {
            return new ProbeResult(false, true, false, null, "解析主机信息失败：" + Short(ex.Message), localPaired);
        }
    }

    /// <summary>
    /// Every condition must hold to return true: the config exists, the host entry is found, the
    /// uuid matches when one is given, a PEM certificate is stored, and the live certificate
    /// matches when a positive HTTPS port is given. Any exception counts as false.
    /// </summary>
    private static bool HasLocalPair(string hostPort, string? hostUuid = null, int? httpsPort = null)
    {
        try
        {
            var ini = StreamOptions.PortableIni(StreamEngine.ResolveExe());
            if (ini == null || !File.Exists(ini))
            {
                return false;
            }

            if (!TrySplit(hostPort, out var host, out var port))
            {
                return false;
            }

            var lines = File.ReadAllLines(ini).ToList();
            var section = Section(lines, "[hosts]");
            if (section.Start < 0)
            {
                return false;
            }

            var hostId = FindHostId(lines, section, host, port);
            if (hostId == null)
            {
                return false;
            }

            var localUuid = ValueAt(lines, section, hostId + "\\uuid")?.Trim();
            if (!string.IsNullOrWhiteSpace(hostUuid) && !string.Equals(localUuid, hostUuid, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var certKey = hostId + "\\srvcert";
            var cert = ValueAt(lines, section, certKey);
            if (string.IsNullOrWhiteSpace(cert) || !cert.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
            {
                return false;
            }

            if (httpsPort is > 0 && !CertMatches(host, httpsPort.Value, cert))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool CertMatches(string host, int port, string raw)
    {
        try
        {
            var text = raw.Trim();
            if (text.StartsWith("@ByteArray(", StringComparison.Ordinal))
            {
                text = text["@ByteArray(".Length..];
            }
            if (text.EndsWith(")", StringComparison.Ordinal))
            {
                text = text[..^1];
            }
            text = text.Replace("\\n", "\n", StringComparison.Ordinal);
            using var wanted = X509Certificate2.CreateFromPem(text);

            using var tcp = new System.Net.Sockets.TcpClient();
            // The connect is abandoned after 2 seconds and reported as no match.
            if (!tcp.ConnectAsync(host, port).Wait(2000))
            {
                return false;
            }
            // The validation callback accepts any certificate so that the handshake finishes; the
            // thumbprint comparison below is the only thing that decides the result.
            using var ssl = new System.Net.Security.SslStream(
                tcp.GetStream(),
                false,
                (_, _, _, _) => true
            );
            // The handshake is abandoned after 2 seconds too, so a host that never answers it
            // gives no match instead of blocking the caller.
            if (!ssl.AuthenticateAsClientAsync(host).Wait(2000))
            {
                return false;
            }
            using var actual = ssl.RemoteCertificate == null ? null : new X509Certificate2(ssl.RemoteCertificate);
            // Both certificates are compared by their hash strings, case-insensitively.
            return actual != null && string.Equals(
                wanted.GetCertHashString(),
                actual.GetCertHashString(),
                StringComparison.OrdinalIgnoreCase
            );
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checked means the uuids were actually compared; Changed means the INI file was rewritten.
    /// </summary>
    internal sealed record Result(
        bool Checked,
        bool Changed,
        string Message,
        string? OldUuid = null,
        string? NewUuid = null
    );

    public static Result Sync(string exe, string hostPort)
    {
        var ini = StreamOptions.PortableIni(exe);
        if (ini == null || !File.Exists(ini))
        {
            return new Result(false, false, "未找到 portable 引擎配置，跳过主机标识同步");
        }

        if (!TrySplit(hostPort, out var host, out var port))
        {
            return new Result(false, false, "主机地址格式不正确，跳过主机标识同步");
        }

        string raw;
        try
        {
            var url = new UriBuilder("http", host, port, "serverinfo").Uri;
            raw = Http.GetStringAsync(url).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return new Result(false, false, "读取主机标识失败：" + Short(ex.Message));
        }

        string? hostUuid;
        try
        {
            hostUuid = XDocument.Parse(raw).Root?.Element("uniqueid")?.Value.Trim();
        }
        catch (Exception ex)
        {
            return new Result(false, false, "解析主机标识失败：" + Short(ex.Message));
        }

        // A null, empty or non-GUID uniqueid stops the sync before the config is read.
        if (!Guid.TryParse(hostUuid, out _))
        {
            return new Result(false, false, "主机没有返回有效标识，跳过同步");
        }

        var lines = File.ReadAllLines(ini).ToList();
        var section = Section(lines, "[hosts]");
        if (section.Start < 0)
        {
            return new Result(false, false, "配置缺少 [hosts]，跳过同步");
        }

        var hostId = FindHostId(lines, section, host, port);
        if (hostId == null)
        {
            return new Result(false, false, "配置里没有这台主机，跳过同步");
        }

        var uuidKey = hostId + "\\uuid";
        var idx = FindKey(lines, section, uuidKey);
        // A missing uuid key gives null here, which never equals a valid GUID, so the key is then
        // added.
        var oldUuid = idx >= 0 ? Value(lines[idx]) : null;
        if (string.Equals(oldUuid, hostUuid, StringComparison.OrdinalIgnoreCase))
        {
            return new Result(true, false, "主机标识一致", oldUuid, hostUuid);
        }

        try
        {
            // The backup is overwritten on each change, so only the state before the latest sync
            // is kept.
            File.Copy(ini, ini + ".bak-hostid", true);
            if (idx >= 0)
            {
                lines[idx] = uuidKey + "=" + hostUuid;
            }
            else
            {
                // section.End is the index of the next header, or the line count, so the new key
                // becomes the last line of [hosts].
                lines.Insert(section.End, uuidKey + "=" + hostUuid);
            }

            // [Pairnames] is located again after the edit above, because an insert shifts every
            // later index.
            var pn = Section(lines, "[Pairnames]");
            if (pn.Start >= 0)
            {
                var oldIdx = oldUuid == null ? -1 : FindPairKey(lines, pn, oldUuid);
                var newIdx = FindPairKey(lines, pn, hostUuid);
                var displayName = ValueAt(lines, section, hostId + "\\hostname");

                // The old entry keeps its display name under the new uuid, and any separate entry
                // already keyed by the new uuid is removed so only one remains.
                if (oldIdx >= 0)
                {
                    var oldDisplayName = Value(lines[oldIdx]);
                    lines[oldIdx] = hostUuid + "=" + oldDisplayName;
                    if (newIdx >= 0 && newIdx != oldIdx)
                    {
                        lines.RemoveAt(newIdx);
                    }
                }
                else if (newIdx < 0)
                {
                    // With no entry under either uuid, a new one is added, using the host's stored
                    // hostname or "PC" when that is blank.
                    lines.Insert(pn.End, hostUuid + "=" + (string.IsNullOrWhiteSpace(displayName) ? "PC" : displayName));
                }
            }

            var certKey = hostId + "\\srvcert";
            var certIdx = FindKey(lines, section, certKey);
            if (certIdx >= 0)
            {
                // Removing srvcert makes HasLocalPair report this host as unpaired until a
                // certificate is stored again.
                lines.RemoveAt(certIdx);
            }

            // The file is written to a temporary path and then moved over the original, so a
            // failed write leaves the INI file intact; the encoding is UTF-8 without a BOM.
            var tmp = ini + ".tmp";
            File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
            File.Move(tmp, ini, true);
            return new Result(true, true, "主机标识已同步：" + ShortUuid(oldUuid) + " → " + ShortUuid(hostUuid), oldUuid, hostUuid);
        }
        catch (Exception ex)
        {
            // The uuids were compared (Checked is true), but nothing was saved; the backup may
            // already have been replaced.
            return new Result(true, false, "写入主机标识失败：" + Short(ex.Message), oldUuid, hostUuid);
        }
    }

    /// <summary>
    /// The last colon is used, so "[::1]:47989" gives host "::1" and port 47989. Input with no
    /// colon, or a leading colon, fails, and the port must be 1–65535.
    /// </summary>
    private static bool TrySplit(string hostPort, out string host, out int port)
    {
        host = "";
        port = 0;
        var trimmed = (hostPort ?? "").Trim();
        var colon = trimmed.LastIndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        host = trimmed[..colon].Trim().Trim('[', ']');
        return host.Length > 0 && int.TryParse(trimmed[(colon + 1)..], out port) && port > 0 && port < 65536;
    }

    private static (int Start, int End) Section(List<string> lines, string name)
    {
        var start = lines.FindIndex(l => l.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            return (-1, -1);
        }

        var end = lines.FindIndex(start + 1, l =>
        {
            var t = l.Trim();
            return t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal);
        });
        return (start, end < 0 ? lines.Count : end);
    }

    private static string? FindHostId(List<string> lines, (int Start, int End) section, string host, int port)
    {
        for (var i = section.Start + 1; i < section.End; i++)
        {
            var k = Key(lines[i]);
            var v = Value(lines[i]);
            var slash = k.IndexOf('\\');
            if (slash <= 0)
            {
                continue;
            }

            var id = k[..slash];
            var sub = k[(slash + 1)..];
            if (sub.Equals("manualaddress", StringComparison.OrdinalIgnoreCase)
                && v.Equals(host, StringComparison.OrdinalIgnoreCase)
                && ValueAt(lines, section, id + "\\manualport") == port.ToString())
            {
                return id;
            }

            if (sub.Equals("localaddress", StringComparison.OrdinalIgnoreCase)
                && v.Equals(host, StringComparison.OrdinalIgnoreCase)
                && ValueAt(lines, section, id + "\\localport") == port.ToString())
            {
                return id;
            }
        }
        return null;
    }

    private static string? ValueAt(List<string> lines, (int Start, int End) section, string key)
    {
        var idx = FindKey(lines, section, key);
        return idx < 0 ? null : Value(lines[idx]);
    }

    private static int FindKey(List<string> lines, (int Start, int End) section, string key)
    {
        for (var i = section.Start + 1; i < section.End; i++)
        {
            if (Key(lines[i]).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Matches the key of each line exactly, case-insensitively; values are ignored.
    /// </summary>
    private static int FindPairKey(List<string> lines, (int Start, int End) section, string uuid)
    {
        for (var i = section.Start + 1; i < section.End; i++)
        {
            if (Key(lines[i]).Equals(uuid, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// A line without '=' is treated as a key in full.
    /// </summary>
    private static string Key(string line)
    {
        var eq = line.IndexOf('=');
        return eq >= 0 ? line[..eq].Trim() : line.Trim();
    }

    /// <summary>
    /// Only the first '=' splits the line, so "a=b=c" gives "b=c"; a line without '=' gives "".
    /// </summary>
    private static string Value(string line)
    {
        var eq = line.IndexOf('=');
        return eq >= 0 ? line[(eq + 1)..].Trim() : "";
    }

    /// <summary>
    /// Line breaks are flattened and the text is cut to 120 characters so that it fits in a
    /// one-line status message.
    /// </summary>
    private static string Short(string text)
    {
        text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length > 120 ? text[..120] : text;
    }

    /// <summary>
    /// Shows the first 8 characters plus an ellipsis, or a placeholder for a blank uuid.
    /// </summary>
    private static string ShortUuid(string? uuid) =>
        string.IsNullOrWhiteSpace(uuid) ? "空" : uuid.Length > 8 ? uuid[..8] + "…" : uuid;
}
