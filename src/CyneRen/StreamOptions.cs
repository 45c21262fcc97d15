/*
 * Reads a JSON preferences object into a StreamOptions instance, coercing each field's JSON type
 * and then mapping it to a known keyword or clamping it to a fixed range, with defaults for
 * missing or unreadable fields. The parsed instance feeds two outputs: AppendArguments adds
 * command-line switches for some settings, and ApplyPortableSettings writes others into the
 * [General] section of an INI file. That file is only used when a portable.dat marker sits beside
 * the executable. SetUsbForwardingBound rewrites one comma-separated list in the same section, and
 * both writers go through MergeGeneralSection.
 */
using System.Text.Json;

namespace CyneRen;

/// <summary>
/// Setters are private, so only Parse changes values; the initializers are the defaults returned
/// for blank JSON, a non-object root or any parse failure.
/// </summary>
internal sealed class StreamOptions
{
    public string Codec { get; private set; } = "auto";
    public string Decoder { get; private set; } = "auto";
    public bool Hdr { get; private set; }
    public int HdrMode { get; private set; } = 1;
    public bool Vsync { get; private set; } = true;
    public string WindowMode { get; private set; } = "borderless";
    public bool IgnoreAspectRatio { get; private set; }
    public bool FramePacing { get; private set; } = true;
    public string MouseMode { get; private set; } = "relative";
    public int MouseReportRate { get; private set; } = 125;
    public string AudioConfig { get; private set; } = "stereo";
    public bool Abr { get; private set; } = true;
    public bool NativeTouchpad { get; private set; } = false;
    public bool GamepadMouse { get; private set; } = false;
    public bool SwapMouseButtons { get; private set; } = false;
    public bool SwapWinAltKeys { get; private set; } = false;
    public bool ReverseScroll { get; private set; } = false;
    public int CaptureSysKeys { get; private set; } = 2;
    public bool AbsoluteTouch { get; private set; } = true;
    public int GamepadDeadzone { get; private set; } = 0;
    public bool MultiController { get; private set; } = true;
    public bool SwapFaceButtons { get; private set; } = false;
    public bool BackgroundGamepad { get; private set; } = false;
    public int GamepadQuitCombo { get; private set; } = 0;
    public int DualSenseHaptics { get; private set; } = 0;
    public bool Microphone { get; private set; } = true;
    public int OverlayMenuPosition { get; private set; } = 0;
    public bool StreamScale { get; private set; } = false;
    public int StreamScaleRatio { get; private set; } = 100;
    /// <summary>
    /// Lookups ignore case, and Parse also lowercases each name before storing it.
    /// </summary>
    public Dictionary<string, string> Shortcuts { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static StreamOptions Parse(string json)
    {
        var options = new StreamOptions();
        if (string.IsNullOrWhiteSpace(json)) return options;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON array or scalar root yields the defaults instead of failing.
            if (root.ValueKind != JsonValueKind.Object) return options;
            options.Codec = NormalizeCodec(GetString(root, "codec", "auto"));
            options.Decoder = NormalizeDecoder(GetString(root, "decoder", "auto"));
            options.Hdr = GetBool(root, "hdr", false);
            // hdrMode is read twice so both forms work: "hlg" gives 2 via the keyword; the number
            // 2 reaches GetString as the text "2", misses both keywords, and GetInt supplies 2; a
            // missing field falls back to "pq" and gives 1.
            options.HdrMode = NormalizeHdrMode(GetString(root, "hdrMode", "pq"), GetInt(root, "hdrMode", 1));
            options.Vsync = GetBool(root, "vsync", true);
            options.WindowMode = NormalizeWindowMode(GetString(root, "windowMode", "borderless"));
            options.IgnoreAspectRatio = GetBool(root, "ignoreAspectRatio", false);
            options.FramePacing = GetBool(root, "framePacing", true);
            options.MouseMode = NormalizeMouse(GetString(root, "mouseMode", "relative"));
            // Out-of-range values are pulled to the nearest bound rather than rejected, e.g. 1000
            // becomes 500 and 30 becomes 60.
            options.MouseReportRate = Math.Clamp(GetInt(root, "mouseReportRate", 125), 60, 500);
            options.AudioConfig = NormalizeAudio(GetString(root, "audioConfig", "stereo"));
            options.Abr = GetBool(root, "abr", true);
            options.NativeTouchpad = GetBool(root, "nativeTouchpad", false);
            options.GamepadMouse = GetBool(root, "gamepadMouse", false);
            options.SwapMouseButtons = GetBool(root, "swapMouseButtons", false);
            options.SwapWinAltKeys = GetBool(root, "swapWinAltKeys", false);
            options.ReverseScroll = GetBool(root, "reverseScroll", false);
            options.CaptureSysKeys = Math.Clamp(GetInt(root, "captureSysKeys", 2), 0, 2);
            options.AbsoluteTouch = GetBool(root, "absoluteTouch", true);
            options.GamepadDeadzone = Math.Clamp(GetInt(root, "gamepadDeadzone", 0), 0, 30);
            options.MultiController = GetBool(root, "multiController", true);
            options.SwapFaceButtons = GetBool(root, "swapFaceButtons", false);
            options.BackgroundGamepad = GetBool(root, "backgroundGamepad", false);
            options.GamepadQuitCombo = Math.Clamp(GetInt(root, "gamepadQuitCombo", 0), 0, 6);
            // After clamping, 1 is raised to 2, so the stored combo is always 0 or 2 through 6.
            if (options.GamepadQuitCombo == 1) options.GamepadQuitCombo = 2;
            options.DualSenseHaptics = Math.Clamp(GetInt(root, "dualSenseHaptics", 0), 0, 1);
            options.Microphone = GetBool(root, "microphone", true);
            options.OverlayMenuPosition = Math.Clamp(GetInt(root, "overlayMenuPosition", 0), 0, 4);
            options.StreamScale = GetBool(root, "streamScale", false);
            options.StreamScaleRatio = Math.Clamp(GetInt(root, "streamScaleRatio", 100), 50, 100);
            // Only non-blank string values of at most 64 characters are kept; names are
            // lowercased, so "Quit" and "quit" share one entry and the later one in the JSON wins.
            if (root.TryGetProperty("shortcuts", out var shortcuts) && shortcuts.ValueKind == JsonValueKind.Object)
                foreach (var item in shortcuts.EnumerateObject())
                    if (item.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = item.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(value) && value!.Length <= 64) options.Shortcuts[item.Name.ToLowerInvariant()] = value!;
                    }
        }
        catch { return new StreamOptions(); }
        return options;
    }

    /// <summary>
    /// Serializes every public property, including Shortcuts in its enumeration order, into one
    /// JSON string, so equal settings entered in the same order give equal strings.
    /// </summary>
    public string Signature() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Only codec, decoder, HDR, vsync, aspect ratio, frame pacing, mouse mode, audio and shortcuts
    /// go on the command line; each boolean becomes an explicit on or off flag rather than being
    /// omitted.
    /// </summary>
    public void AppendArguments(IList<string> args)
    {
        args.Add("--video-codec"); args.Add(Codec);
        args.Add("--video-decoder"); args.Add(Decoder);
        args.Add(Hdr ? "--hdr" : "--no-hdr");
        args.Add(Vsync ? "--vsync" : "--no-vsync");
        args.Add(IgnoreAspectRatio ? "--ignore-aspect-ratio" : "--no-ignore-aspect-ratio");
        args.Add(FramePacing ? "--frame-pacing" : "--no-frame-pacing");
        args.Add("--mouse-mode"); args.Add(MouseMode);
        args.Add("--audio-config"); args.Add(AudioConfig);
        // The whole shortcut map is passed as one argument holding a JSON object with the
        // lowercased names; nothing is added when it is empty.
        if (Shortcuts.Count > 0) { args.Add("--keyboard-shortcuts"); args.Add(JsonSerializer.Serialize(Shortcuts)); }
    }

    /// <summary>Writes the stream options into the portable data folder's Moonlight.ini [General] section.</summary>
    public void ApplyPortableSettings(string exe)
    {
        // Without the portable marker nothing is written and the call returns silently.
        var ini = PortableIni(exe);
        if (ini == null) return;
        // The INI stores mouse mode as a digit; "relative" and any other value map to "0".
        var mouse = MouseMode switch { "absolute-video" => "1", "absolute-local" => "2", "relative-local" => "3", _ => "0" };
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sunshineabr"] = Abr ? "true" : "false",
            ["windowmode"] = WindowMode == "windowed" ? "2" : "1",
            ["ignoreaspectratio"] = IgnoreAspectRatio ? "true" : "false",
            ["overlaymenuplacement"] = OverlayMenuPosition.ToString(),
            ["mouseMode"] = mouse,
            ["nativeTouchpad"] = NativeTouchpad ? "true" : "false",
            ["gamepadmouse"] = GamepadMouse ? "true" : "false",
            ["swapmousebuttons"] = SwapMouseButtons ? "true" : "false",
            ["swapwinaltkeys"] = SwapWinAltKeys ? "true" : "false",
            ["reversescroll"] = ReverseScroll ? "true" : "false",
            ["capturesyskeys"] = CaptureSysKeys.ToString(),
            ["abstouchmode"] = AbsoluteTouch ? "true" : "false",
            ["gamepaddeadzone"] = GamepadDeadzone.ToString(),
            ["multicontroller"] = MultiController ? "true" : "false",
            ["swapfacebuttons"] = SwapFaceButtons ? "true" : "false",
            ["backgroundgamepad"] = BackgroundGamepad ? "true" : "false",
            ["enablegamepaduinavigation"] = "false",
            ["gamepadquitcombo"] = GamepadQuitCombo.ToString(),
            ["dualSenseHapticsMode"] = DualSenseHaptics.ToString(),
            ["microphone"] = Microphone ? "true" : "false",
            ["streamresolutionscale"] = StreamScale ? "true" : "false",
            ["streamresolutionscaleratio"] = StreamScaleRatio.ToString(),
            ["hdrmode"] = HdrMode.ToString(),
        };
        // Keys already in the section are overwritten in place, and all other lines of the file
        // are kept.
        MergeGeneralSection(ini, values);
    }

    /// <summary>
    /// Returns null for a blank path, a path with no directory part, or a folder without
    /// portable.dat; otherwise the INI path inside a fixed subfolder next to the executable, which
    /// may not exist yet.
    /// </summary>
    internal static string? PortableIni(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        var dir = Path.GetDirectoryName(exe);
        if (dir == null || !File.Exists(Path.Combine(dir, "portable.dat"))) return null;
        return Path.Combine(dir, "Moonlight Game Streaming Project", "Moonlight.ini");
    }

    private static void MergeGeneralSection(string ini, IDictionary<string, string> values)
    {
        // A missing file is treated as empty, so the first write creates it.
        var lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : [];
        int general = lines.FindIndex(l => l.Trim().Equals("[General]", StringComparison.OrdinalIgnoreCase));
        // When no [General] header exists, one is inserted at the top, and any lines up to the
        // next header then count as part of that section.
        if (general < 0) { lines.Insert(0, "[General]"); general = 0; }
        // The section ends at the next trimmed line that begins with "[" and ends with "]", or at
        // the end of the file.
        int sectionEnd = lines.FindIndex(general + 1, l => l.Trim().StartsWith("[", StringComparison.Ordinal) && l.Trim().EndsWith("]", StringComparison.Ordinal));
        if (sectionEnd < 0) sectionEnd = lines.Count;
        foreach (var kv in values)
        {
            // Only lines with "=" after the first character are compared; the text before "=" is
            // trimmed and compared without regard to case, and the first match is used.
            int found = -1;
            for (int i = general + 1; i < sectionEnd; i++)
            {
                var eq = lines[i].IndexOf('=');
                if (eq > 0 && lines[i][..eq].Trim().Equals(kv.Key, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
            }
            var setting = kv.Key + "=" + kv.Value;
            // A matched line is replaced wholesale, losing its original spacing; a new key goes
            // just before the next header, and sectionEnd moves on so a later insert lands after
            // it, e.g. with the next header at index 4, key A goes to 4 and key B to 5.
            if (found >= 0) lines[found] = setting;
            else { lines.Insert(sectionEnd, setting); sectionEnd++; }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllLines(ini, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>Persists a USB device's "forward to host" toggle in Moonlight.ini.</summary>
    public static bool SetUsbForwardingBound(string exe, string busId, bool bound)
    {
        var ini = PortableIni(exe);
        // Returns false without touching the file when not portable or when busId is blank;
        // otherwise true after the write.
        if (ini == null || string.IsNullOrWhiteSpace(busId)) return false;
        var entries = ReadUsbForwardingBound(ini);
        var id = busId.Trim();
        // Binding adds the id once, ignoring case, while unbinding removes every case variant;
        // sorting keeps the output stable, e.g. ["2-1"] plus "1-4" is written as "1-4, 2-1".
        if (bound) { if (!entries.Contains(id, StringComparer.OrdinalIgnoreCase)) entries.Add(id); }
        else entries.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
        entries.Sort(StringComparer.OrdinalIgnoreCase);
        // usbforwarding is set to true on every call, including when a device is unbound.
        MergeGeneralSection(ini, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["usbforwarding"] = "true",
            ["usbforwardingbound"] = string.Join(", ", entries),
        });
        return true;
    }

    /// <summary>
    /// Scans the whole file rather than just [General], uses only the first line that starts with
    /// "usbforwardingbound=" with no space before "=", and drops blanks, surrounding quotes and
    /// case-insensitive duplicates.
    /// </summary>
    private static List<string> ReadUsbForwardingBound(string ini)
    {
        var result = new List<string>();
        if (!File.Exists(ini)) return result;
        foreach (var raw in File.ReadAllLines(ini))
        {
            var line = raw.Trim();
            if (!line.StartsWith("usbforwardingbound=", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var part in line["usbforwardingbound=".Length..].Split(','))
            {
                var id = part.Trim().Trim('"');
                if (id.Length > 0 && !result.Contains(id, StringComparer.OrdinalIgnoreCase)) result.Add(id);
            }
            break;
        }
        return result;
    }

    /// <summary>
    /// A JSON number is returned as its raw text; booleans, null, arrays and objects give the
    /// fallback.
    /// </summary>
    private static string GetString(JsonElement root, string name, string fallback) =>
        root.TryGetProperty(name, out var value) ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.ToString(),
            _ => fallback
        } : fallback;
    /// <summary>
    /// A number is true when it fits an int and is nonzero, so 1.5 is false; a string is true only
    /// for "true" in any case or "1", so "yes" gives false rather than the fallback.
    /// </summary>
    private static bool GetBool(JsonElement root, string name, bool fallback) =>
        root.TryGetProperty(name, out var value) ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) || value.GetString() == "1",
            _ => fallback
        } : fallback;
    /// <summary>
    /// Numbers that do not fit an int, such as 2.5, give the fallback, while numeric strings such
    /// as "40" are parsed.
    /// </summary>
    private static int GetInt(JsonElement root, string name, int fallback) =>
        root.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n :
            value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed) ? parsed : fallback : fallback;
    /// <summary>
    /// Unrecognized codec names, including blank ones, become "auto".
    /// </summary>
    private static string NormalizeCodec(string? value) => (value ?? "").Trim().ToLowerInvariant() switch { "h264" or "h.264" => "H.264", "hevc" or "h265" or "h.265" => "HEVC", "av1" => "AV1", _ => "auto" };
    private static string NormalizeDecoder(string? value) => (value ?? "").Trim().ToLowerInvariant() switch { "software" => "software", "hardware" => "hardware", _ => "auto" };
    /// <summary>
    /// Several spellings collapse to four canonical modes, and anything else becomes "relative".
    /// </summary>
    private static string NormalizeMouse(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "absvideo" or "absolute" or "absolute-video" => "absolute-video",
        "abslocal" or "absolute-local" or "local" => "absolute-local",
        "relative-local" or "relativelocal" or "relative-local-cursor" => "relative-local",
        _ => "relative"
    };
    /// <summary>
    /// "fullscreen" is folded into "borderless", so WindowMode is only ever "borderless" or
    /// "windowed", which the INI stores as 1 or 2.
    /// </summary>
    private static string NormalizeWindowMode(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "fullscreen" or "borderless" => "borderless",
        "windowed" => "windowed",
        _ => "borderless"
    };
    /// <summary>
    /// Bare channel counts such as "5.1" gain the "-surround" suffix, and unknown values become
    /// "stereo".
    /// </summary>
    private static string NormalizeAudio(string? value) => (value ?? "").Trim().ToLowerInvariant() switch { "5.1" or "5.1-surround" => "5.1-surround", "7.1" or "7.1-surround" => "7.1-surround", "7.1.4" or "7.1.4-surround" => "7.1.4-surround", _ => "stereo" };
    // Accepts either a keyword ("hlg" -> 2, "pq" -> 1) or a number (2 -> 2; anything else -> 1).
    private static int NormalizeHdrMode(string? value, int number)
    {
        var keyword = (value ?? "").Trim();
        if (keyword.Equals("hlg", StringComparison.OrdinalIgnoreCase)) return 2;
        if (keyword.Equals("pq", StringComparison.OrdinalIgnoreCase)) return 1;
        return number == 2 ? 2 : 1;
    }
}
