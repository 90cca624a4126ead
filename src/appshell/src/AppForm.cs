/*
 * Shows one server's web pages inside a desktop window through an embedded WebView2. The
 * constructor reads the server origin that was stamped onto the EXE and defers all WebView2 setup
 * to InitAsync on Load. InitAsync extracts the loader DLL and creates the browser environment,
 * then sets up the settings, event handlers and an F11 script before it makes the first
 * navigation. Pages on the same origin stay in the window, while other http(s) links open in the
 * system browser. A failed load shows an offline page, and its retry button posts a message back
 * to reload the start URL.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// One window with one embedded WebView2 pointed at a single Pelsaren server.
/// </summary>
internal class AppForm : Form
{
    private readonly WebView2 web;
    private readonly string origin; // scheme://host:port of the stamped Pelsaren server
    private readonly string startUrl;
    private bool fullscreen;
    /// <summary>
    /// Set when NavigationStarting cancels an external link, so the failed NavigationCompleted that
    /// the cancel produces isn't shown as the offline page; cleared on the next failed completion.
    /// </summary>
    private bool skipNextError;
    /// <summary>
    /// Window state captured on entering fullscreen and restored on leaving it.
    /// </summary>
    private FormWindowState prevState;

    public AppForm()
    {
        Text = Config.AppName;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        BackColor = Color.FromArgb(15, 18, 24);
        Size = new Size(1280, 800);
        MinimumSize = new Size(820, 520);
        StartPosition = FormStartPosition.CenterScreen;

        origin = Config.ReadStampedUrl();
        startUrl = origin + Config.Page;

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);

        Load += async (s, e) => await InitAsync();
    }

    private async Task InitAsync()
    {
        string profileRoot = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Pelsaren");
        try
        {
            // Extract the bundled WebView2 loader (rewriting it if the size differs)
            // and tell WebView2 to load it from there.
            var loaderFolder = Path.Combine(profileRoot, "runtime");
            Directory.CreateDirectory(loaderFolder);
            var loaderFile = Path.Combine(loaderFolder, "WebView2Loader.dll");
            var loaderBytes = Config.Resource("WebView2Loader.dll");
            // Only a missing file or a length mismatch triggers a rewrite, so an existing file of
            // the same length is reused as is.
            if (!File.Exists(loaderFile) || new FileInfo(loaderFile).Length != loaderBytes.Length)
                File.WriteAllBytes(loaderFile, loaderBytes);
            // Must run before CreateAsync so the environment is created through the loader in this
            // folder.
            CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);

            string shared = Path.Combine(profileRoot, Config.Profile);
            // The user data folder sits under LocalApplicationData, so cookies and storage persist
            // across runs and are shared by every window using the same profile name.
            var env = await CoreWebView2Environment.CreateAsync(null, shared, null);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var r = MessageBox.Show(this,
                "CyviRo needs Microsoft WebView2, which is part of Windows 10/11 but is missing on this PC.\n\n" +
                "Open the download page now?",
                Config.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "CyviRo couldn't start:\n\n" + ex.Message,
                Config.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        var cw = web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;
        cw.Settings.IsZoomControlEnabled = false;
        cw.Settings.IsPasswordAutosaveEnabled = false;

        // Window title tracks the current page, like a browser tab.
        cw.DocumentTitleChanged += (s, e) =>
        {
            string t = cw.DocumentTitle;
            // Empty titles and titles beginning with "data:" fall back to the app name.
            Text = string.IsNullOrEmpty(t) || t.StartsWith("data:") ? Config.AppName : t;
        };

        // Keep every Pelsaren page inside the window; links to anything else go
        // to the real browser.
        cw.NavigationStarting += (s, e) =>
        {
            if (IsAppUrl(e.Uri)) return;
            e.Cancel = true;
            // Cancelling makes the navigation complete as a failure, which would otherwise trigger
            // the offline page.
            skipNextError = true;
            OpenExternal(e.Uri);
        };
        cw.NewWindowRequested += (s, e) =>
        {
            // Handled suppresses a separate popup window, and a same-origin target loads in this
            // view instead.
            e.Handled = true;
            if (IsAppUrl(e.Uri)) cw.Navigate(e.Uri);
            else OpenExternal(e.Uri);
        };

        cw.NavigationCompleted += (s, e) =>
        {
            if (e.IsSuccess) return;
            // OperationCanceled is also ignored, so a navigation cut short by another one doesn't
            // show the offline page.
            if (skipNextError || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                skipNextError = false;
                return;
            }
            ShowOffline();
        };

        cw.ContainsFullScreenElementChanged += (s, e) => SetFullscreen(cw.ContainsFullScreenElement);
        cw.WebMessageReceived += (s, e) =>
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            // "retry" comes from the offline page's button, and "toggle-fullscreen" comes from the
            // injected F11 handler.
            if (msg == "toggle-fullscreen") SetFullscreen(!fullscreen);
            else if (msg == "retry") cw.Navigate(startUrl);
        };
        // F11 -> let the page ask the shell to toggle fullscreen.
        await cw.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.pelsarenApp = 'Shared';" +
            "addEventListener('keydown', function (e) { if (e.key === 'F11') { e.preventDefault();" +
            " window.chrome.webview.postMessage('toggle-fullscreen'); } }, true);");

        cw.Navigate(startUrl);
    }

    /// <summary>Pelsaren itself (any path on the stamped host), or an in-page data/about/blob URL.</summary>
    private bool IsAppUrl(string url)
    {
        // These schemes count as internal, which keeps the generated offline page and in-page blob
        // or data content inside the window.
        if (url.StartsWith("data:") || url.StartsWith("about:") || url.StartsWith("blob:"))
            return true;
        Uri u, o;
        return Uri.TryCreate(url, UriKind.Absolute, out u) &&
               Uri.TryCreate(origin, UriKind.Absolute, out o) &&
               u.Scheme == o.Scheme && u.Host.Equals(o.Host, StringComparison.OrdinalIgnoreCase) &&
               u.Port == o.Port;
    }

    private static void OpenExternal(string url)
    {
        // Any other scheme, such as mailto:, is dropped without opening anything.
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private void SetFullscreen(bool on)
    {
        // Repeated requests for the current state do nothing, so the page's event and a message
        // can't flip the window twice.
        if (on == fullscreen) return;
        fullscreen = on;
        if (on)
        {
            // Cycle to Normal first so the maximized window's saved Restore bounds (centered) are
            // discarded; otherwise un-maximizing snaps back there instead of to the windowed size.
            prevState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            // If the window was maximized before fullscreen, it returns maximized, and otherwise
            // it returns to its normal size.
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = prevState;
        }
    }

    private void ShowOffline()
    {
        string host = origin.Replace("http://", "").Replace("https://", "");
        string html =
            "<!doctype html><html><head><meta charset='utf-8'><title>" + Config.AppName + "</title>" +
            "<style>body{margin:0;height:100vh;display:grid;place-items:center;background:#0f1218;color:#e8ebf0;" +
            "font:15px 'Segoe UI',sans-serif;text-align:center}h1{margin:0 0 8px;font-size:26px}" +
            "p{color:#8d97a8;max-width:440px}button{margin-top:14px;padding:10px 22px;border-radius:10px;" +
            "border:0;background:#ff7a1a;color:#1b1206;font-weight:800;font-size:15px;cursor:pointer}</style></head>" +
            "<body><div><h1>Can't reach Pelsaren</h1>" +
            "<p>The Pelsaren server at <b>" + WebUtility.HtmlEncode(host) + "</b> isn't answering. It may be " +
            "offline, or its address changed. If the address changed, download the app again from the new Pelsaren link.</p>" +
            "<button onclick=\"chrome.webview.postMessage('retry')\">Try again</button></div></body></html>";
        web.CoreWebView2.NavigateToString(html);
    }
}
