/*
 * The page's settings, kept as one JSON text in data/settings.json beside the executable. Write
 * refuses text that does not parse as JSON and replaces the file through a temporary one, so a
 * failed write leaves the old settings intact.
 */
using System.Text;
using System.Text.Json;

namespace CyneRen;

internal static class SettingsStore
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "data", "settings.json");

    /// <summary>The stored JSON text, or an empty object when there is none or it can't be read.</summary>
    public static string Read()
    {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : "{}"; }
        catch { return "{}"; }
    }

    public static bool Write(string json)
    {
        try
        {
            using (JsonDocument.Parse(json)) { }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, FilePath, true);
            return true;
        }
        catch { return false; }
    }
}
