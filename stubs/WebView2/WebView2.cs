// Stand-in for Microsoft's WebView2 (the browser control and its runtime), which exists
// only on Windows. It holds only what CyviRo uses, renders no HTML and runs no script:
// it fetches pages with a real HTTP GET and shows their words as the control's text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The browser control: draws the current document's words.</summary>
    public class WebView2 : Control
    {
        public WebView2()
        {
            ResizeRedraw = true;
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>What shows where no page paints; the words take the contrasting colour.</summary>
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set
            {
                BackColor = value;
                ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
            }
        }

        /// <summary>Creates the CoreWebView2 in the given environment.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored and the browser exists before this returns; the
            // real control builds its browser from the environment and finishes later.
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Thrown by CreateAsync when no WebView2 runtime can be found.</summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("No WebView2 runtime was found.") { }
    }

    /// <summary>The runtime's environment: checks the loader and the runtime, makes the user data folder.</summary>
    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        /// <summary>Where WebView2Loader.dll is looked for.</summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
            loaderFolder = folderPath;
        }

        /// <summary>WEBVIEW2_BROWSER_EXECUTABLE_FOLDER overrides the runtime's folder, as it does for the real one.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            var runtime = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder;
            // A null folder with no override counts as found here; the real CreateAsync searches
            // for an installed runtime and throws this exception when there is none.
            if (runtime != null && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException();
            if (!File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll");
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>The flags CyviRo sets; a stand-in with no menus, zoom or dev tools has nothing to switch.</summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    /// <summary>Why a navigation failed.</summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        OperationCanceled
    }

    /// <summary>A navigation about to start; a handler may cancel it.</summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>How a navigation ended.</summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    /// <summary>A page asked for a new window; a handler that sets Handled keeps it from opening.</summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    /// <summary>A message that a page posted with chrome.webview.postMessage.</summary>
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    /// <summary>
    /// The browser behind the control. Events are raised in order, on the calling thread.
    /// What a page would do by script comes in through the Page* calls.
    /// </summary>
    public class CoreWebView2
    {
        private readonly Control view;
        private readonly List<string> scripts = new List<string>();

        internal CoreWebView2(Control view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Keeps the script for every document; the stand-in runs none.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>Fetches the page with an HTTP GET and shows it.</summary>
        public void Navigate(string uri)
        {
            // Here every navigation event has been raised before Navigate returns; the real
            // Navigate returns at once and raises them later.
            Load(uri, () => new WebClient { Encoding = Encoding.UTF8 }.DownloadString(uri));
        }

        /// <summary>Shows a document given as text, at a data: address.</summary>
        public void NavigateToString(string htmlContent)
        {
            Load("data:text/html," + Uri.EscapeDataString(htmlContent), () => htmlContent);
        }

        /// <summary>The page posts a message to the host.</summary>
        public void PagePostsMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        /// <summary>The page asks for a new window; the stand-in opens none.</summary>
        public void PageRequestsNewWindow(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        /// <summary>An element of the page enters or leaves full screen.</summary>
        public void PageSetsFullScreenElement(bool present)
        {
            ContainsFullScreenElement = present;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        // A cancelled or failed navigation leaves the current document where it is.
        private void Load(string uri, Func<string> fetch)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            string html;
            try { html = fetch(); }
            catch (WebException)
            {
                Complete(false, CoreWebView2WebErrorStatus.Unknown);
                return;
            }
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : uri;
            // The words a reader sees: no tags, and nothing from style, script or the title.
            var words = Regex.Replace(html, @"<(style|script|title)\b.*?</\1>|<[^>]*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            view.Text = WebUtility.HtmlDecode(Regex.Replace(words, @"\s+", " ").Trim());
            view.Invalidate();
            DocumentTitleChanged?.Invoke(this, null);
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Complete(bool success, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }
    }
}
