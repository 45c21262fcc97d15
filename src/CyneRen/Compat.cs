/*
 * The newer framework APIs that the shell's files call and that net48 and the Polyfill package
 * lack: per-monitor DPI awareness for Windows Forms, SocketsHttpHandler's pooled-connection
 * lifetime, DecompressionMethods.All, nint.Zero, X509Certificate2.CreateFromPem and an ordinal
 * string.Replace.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { PerMonitorV2 }
}

namespace System.Net.Http
{
    /// <summary>
    /// HttpClientHandler that recycles pooled connections: every request sets the connection lease
    /// of its endpoint to PooledConnectionLifetime.
    /// </summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri != null)
                ServicePointManager.FindServicePoint(request.RequestUri).ConnectionLeaseTimeout =
                    PooledConnectionLifetime == Threading.Timeout.InfiniteTimeSpan ? -1 : (int)PooledConnectionLifetime.TotalMilliseconds;
            return base.SendAsync(request, cancellationToken);
        }
    }
}

internal static class Compat
{
    private const int DpiAwarenessContextPerMonitorAwareV2 = -4;

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    extension(Application)
    {
        /// <summary>False when the system has no per-monitor V2 awareness or a window already exists.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext((IntPtr)DpiAwarenessContextPerMonitorAwareV2); }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(DecompressionMethods)
    {
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(X509Certificate2)
    {
        /// <summary>The first PEM certificate block of the text.</summary>
        public static X509Certificate2 CreateFromPem(string certPem)
        {
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            var start = certPem.IndexOf(begin, StringComparison.Ordinal);
            var stop = start < 0 ? -1 : certPem.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0) throw new System.Security.Cryptography.CryptographicException("No PEM certificate found.");
            start += begin.Length;
            return new X509Certificate2(Convert.FromBase64String(certPem.Substring(start, stop - start)));
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            var sb = new System.Text.StringBuilder();
            int from = 0, at;
            while ((at = text.IndexOf(oldValue, from, comparisonType)) >= 0)
            {
                sb.Append(text, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return sb.Append(text, from, text.Length - from).ToString();
        }
    }
}
