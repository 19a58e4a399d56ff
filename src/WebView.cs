using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EdgeOS.App;

/// <summary>
/// The one browser environment every EdgeOS view shares, so the windows and web tiles run in one
/// browser process with one profile under the data folder.
/// </summary>
internal static class WebView
{
    private static Task<CoreWebView2Environment>? _env;

    public static Task<CoreWebView2Environment> Environment() =>
        _env ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Log.DataDir, "WebView2"));

    /// <summary>Brings up the view's browser in the shared environment and opens the page.</summary>
    public static async Task Open(WebView2 view, string url, string what)
    {
        try
        {
            await view.EnsureCoreWebView2Async(await Environment());
            view.CoreWebView2.Navigate(url);
        }
        catch (Exception e) { Log.Write(what + ": " + e.Message); }
    }

    /// <summary>The browser processes behind the views that are open now (UI thread).</summary>
    public static int[] ProcessIds()
    {
        var ids = new HashSet<int>();
        void Walk(Control c)
        {
            if (c is WebView2 { CoreWebView2: { } core }) ids.Add((int)core.BrowserProcessId);
            foreach (Control child in c.Controls) Walk(child);
        }
        foreach (Form f in Application.OpenForms) Walk(f);
        return ids.ToArray();
    }
}
