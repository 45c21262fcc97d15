/*
 * Handles administrator elevation for the shell process. It checks whether the current user is in
 * the Administrators role, and relaunches the executable through the "runas" verb with the current
 * arguments plus an internal marker. HasArgument and StripInternalArgs let startup spot that
 * marker and hide it from normal argument handling. A separate P/Invoke path reads the elevation
 * flag from another window's process token.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CyneRen;

internal static class Elevation
{
    /// <summary>
    /// Added to the relaunched process's arguments; together with NoElevateMarker it is stripped
    /// from forwarded arguments.
    /// </summary>
    public const string ElevateMarker = "--elevated";
    public const string NoElevateMarker = "--no-elevate";
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevationClass = 20;

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenElevation
    {
        public int TokenIsElevated;
    }

    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, ref TokenElevation tokenInformation, int tokenInformationLength, out int returnLength);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Checks membership in the built-in Administrators role for the current identity, not the
    /// token elevation flag used by TryGetWindowProcessElevation.
    /// </summary>
    public static bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns true as soon as the new process has been started, without waiting for it; the caller
    /// decides whether to exit the current instance.
    /// </summary>
    public static bool TryRelaunchElevated(string[] args)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            // The runas verb only takes effect with UseShellExecute set to true.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = BuildElevatedArguments(args),
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas"
            });
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The return value means the state could be read; isElevated is meaningful only when it
    /// returns true and is false otherwise.
    /// </summary>
    public static bool TryGetWindowProcessElevation(nint hwnd, out bool isElevated)
    {
        isElevated = false;
        if (hwnd == nint.Zero) return false;
        // A zero thread id or process id means the window handle did not resolve to a process.
        var tid = GetWindowThreadProcessId(hwnd, out var pid);
        if (tid == 0 || pid == 0) return false;
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == nint.Zero) return false;
        nint token = nint.Zero;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out token)) return false;
            var elevation = new TokenElevation();
            // Fills the one-int TokenElevation structure; a nonzero flag means the target process
            // runs elevated.
            if (!GetTokenInformation(token, TokenElevationClass, ref elevation, Marshal.SizeOf<TokenElevation>(), out _)) return false;
            isElevated = elevation.TokenIsElevated != 0;
            return true;
        }
        finally
        {
            if (token != nint.Zero) CloseHandle(token);
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Removes both internal markers, ignoring case, so the rest of startup sees only user
    /// arguments.
    /// </summary>
    public static string[] StripInternalArgs(string[] args) =>
        args.Where(a => !IsMarker(a, ElevateMarker) && !IsMarker(a, NoElevateMarker)).ToArray();

    public static bool HasArgument(string[] args, string marker) =>
        args.Any(a => IsMarker(a, marker));

    /// <summary>
    /// Existing markers are dropped before ElevateMarker is appended once, so repeated relaunches
    /// never stack markers and NoElevateMarker is not carried over.
    /// </summary>
    private static string BuildElevatedArguments(string[] args)
    {
        var values = args.Where(a => !IsMarker(a, ElevateMarker) && !IsMarker(a, NoElevateMarker))
            .Append(ElevateMarker)
            .Select(QuoteArgument);
        return string.Join(" ", values);
    }

    /// <summary>
    /// Quotes one argument so the standard Windows command-line parser reads it back unchanged.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // Non-empty values without whitespace or quotes pass through as-is; an empty value becomes
        // "" so it still counts as an argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return value;
        var sb = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value)
        {
            // Backslashes are counted rather than written, since how many are emitted depends on
            // what follows them.
            if (ch == '\\') { backslashes++; continue; }
            if (ch == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote, so a\"b
                // becomes "a\\\"b".
                sb.Append('\\', backslashes * 2 + 1).Append('"');
                backslashes = 0;
                continue;
            }
            sb.Append('\\', backslashes).Append(ch);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: my dir\
        // becomes "my dir\\".
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    private static bool IsMarker(string value, string marker) =>
        string.Equals(value, marker, StringComparison.OrdinalIgnoreCase);
}
