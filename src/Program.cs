/// <summary>
/// Sets process-wide Windows Forms defaults: visual styles, GDI+ text rendering off by default, and
/// per-monitor V2 DPI awareness.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}

internal static class Program
{
    /// <summary>
    /// Relaunches elevated unless a marker says this start is already the elevated one or must not
    /// elevate. The start query is the query or anchor (such as #family=) that an argument carries,
    /// from its first '?' or '#' on, so both a bare "#family=x" and a link ending in it work.
    /// </summary>
    [System.STAThread]
    private static void Main(string[] args)
    {
        if (!CyneRen.Elevation.HasArgument(args, CyneRen.Elevation.ElevateMarker)
            && !CyneRen.Elevation.HasArgument(args, CyneRen.Elevation.NoElevateMarker)
            && !CyneRen.Elevation.IsProcessElevated()
            && CyneRen.Elevation.TryRelaunchElevated(args))
            return;
        args = CyneRen.Elevation.StripInternalArgs(args);
        var carrier = args.FirstOrDefault(a => a.IndexOfAny(new[] { '?', '#' }) >= 0) ?? "";
        var startQuery = carrier.Length == 0 ? "" : carrier.Substring(carrier.IndexOfAny(new[] { '?', '#' }));
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new CyneRen.ShellForm(startQuery));
    }
}
