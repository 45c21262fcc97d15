/*
 * Stand-in for the WebView2 WinForms control of the Microsoft.Web.WebView2 package, built in place
 * of the package on machines that aren't Windows (see README). It draws nothing; the page it holds
 * runs in the CoreWebView2 stand-in.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri? _source;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }

    /// <summary>Setting it navigates once the core exists, as the real control does after initialization.</summary>
    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value != null) CoreWebView2?.Navigate(value);
        }
    }

    public void Reload() => CoreWebView2?.Reload();
}
