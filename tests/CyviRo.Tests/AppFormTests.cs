/*
 * Each test runs AppForm against a small HttpListener server that titles every page with its path,
 * so the form's caption shows which address was loaded. The first test starts a copy of the
 * assembly under mono as its own process; the rest show AppForm in this process, where the
 * WebView2 types raise their events synchronously on the calling thread, so an assertion placed
 * right after a Navigate or Page* call already sees its result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// One test a job of CyviRo, through AppForm as Program starts it. One class, so the
/// windows open one at a time.
/// </summary>
public class AppFormTests
{
    /// <summary>
    /// The default address the tests expect AppForm to open; the offline page is expected to name
    /// it.
    /// </summary>
    private const string Pelsaren = "http://localhost:5173/";

    /// <summary>Serves every path as a page titled with that path, and keeps the paths asked for.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Concurrent because the serving thread enqueues while the test thread reads.
        /// </summary>
        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread, so a listener that is never closed cannot keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives, and throws once Dispose closes the listener,
                    // which ends the loop through the catch.
                    var context = listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    Paths.Enqueue(path);
                    // The title is the path, so the form's caption tells which path was served.
                    var page = Encoding.UTF8.GetBytes("<html><head><title>" + path + "</title></head><body>Pelsaren</body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    private static WebView2 View(Form form)
    {
        // Single throws unless exactly one WebView2 sits directly in the form's controls.
        return form.Controls.OfType<WebView2>().Single();
    }

    [Fact]
    public void StartOpensTheStampedServerAlone()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var exe = Path.Combine(dir, "CyviRo.exe");
        File.Copy(typeof(AppForm).Assembly.Location, exe);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        // Appended after the assembly's bytes; the test expects the started app to read this
        // trailing address and open it in place of the default one.
        File.AppendAllText(exe, "BFURL:" + url);

        using (var server = new Server(url))
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            // Points the app's data folders into the temporary folder, where the last two
            // assertions look for them.
            start.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            using (var app = Process.Start(start))
            {
                var watch = Stopwatch.StartNew();
                // Polls every 100 ms and gives up after 60 seconds.
                while (!server.Paths.Contains("/studio-home.html") && watch.Elapsed < TimeSpan.FromSeconds(60))
                    Thread.Sleep(100);
                // Ends the app whether or not the page was requested, before anything is asserted.
                app.Kill();
            }
            Assert.Contains("/studio-home.html", server.Paths);
        }
        Assert.True(File.Exists(Path.Combine(dir, "Pelsaren", "runtime", "WebView2Loader.dll")));
        Assert.True(Directory.Exists(Path.Combine(dir, "Pelsaren", "Shared")));
    }

    [Fact]
    public void TitleFollowsThePage()
    {
        // Started before the form, so the navigation made during Show succeeds.
        using (new Server(Pelsaren))
        using (var form = new AppForm())
        {
            form.Show();
            Assert.Equal("/studio-home.html", form.Text);
        }
    }

    [Fact]
    public void OfflineThenTryAgain()
    {
        // With no server listening the GET throws a WebException, the navigation fails, and the
        // offline text is expected instead.
        using (var form = new AppForm())
        {
            form.Show();
            var web = View(form);
            Assert.Contains("Can't reach Pelsaren", web.Text);
            Assert.Contains("localhost:5173", web.Text);
            using (new Server(Pelsaren))
            {
                // The retry message is expected to navigate again, now to the running server.
                web.CoreWebView2.PagePostsMessage("retry");
                Assert.Equal("/studio-home.html", form.Text);
            }
        }
    }

    [Fact]
    public void OtherSitesStayOutTheWindow()
    {
        using (var server = new Server(Pelsaren))
        using (var form = new AppForm())
        {
            form.Show();
            var web = View(form);
            var cw = web.CoreWebView2;
            var cancelled = false;
            cw.NavigationCompleted += (s, e) => cancelled = e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
            // The .invalid name never resolves; the navigation is expected to be cancelled when it
            // starts, so nothing is fetched and no offline text appears.
            cw.Navigate("http://elsewhere.invalid:5173/");
            Assert.True(cancelled);
            Assert.DoesNotContain("Can't reach", web.Text);

            // A new window for the same site is expected to load in this window.
            cw.PageRequestsNewWindow(Pelsaren + "other.html");
            Assert.Equal("/other.html", form.Text);

            // Another port on the same host is another site too.
            var handled = false;
            // Handlers run in the order they were added, so this one sees Handled as AppForm left
            // it.
            cw.NewWindowRequested += (s, e) => handled = e.Handled;
            cw.PageRequestsNewWindow("http://localhost:5174/page.html");
            Assert.True(handled);
            Assert.Equal("/other.html", form.Text);
            // Exactly two requests: neither other address reached this server.
            Assert.Equal(new[] { "/studio-home.html", "/other.html" }, server.Paths);
        }
    }

    [Fact]
    public void FullScreenTogglesAndRestores()
    {
        using (var form = new AppForm())
        {
            // Once shown, Mono reads a window's state back from a window manager, which Xvfb
            // lacks; until then it keeps the state the program set, so look from Load on.
            var seen = new List<string>();
            form.Load += (s, e) =>
            {
                var cw = View(form).CoreWebView2;
                Action see = () => seen.Add(form.FormBorderStyle + " " + form.WindowState);
                cw.PagePostsMessage("toggle-fullscreen");
                see();
                cw.PagePostsMessage("toggle-fullscreen");
                see();
                // Maximizing first checks that leaving page full screen restores Maximized rather
                // than Normal.
                form.WindowState = FormWindowState.Maximized;
                cw.PageSetsFullScreenElement(true);
                see();
                cw.PageSetsFullScreenElement(false);
                see();
            };
            // Show raises Load, so the handler's steps are recorded before the assertion.
            form.Show();
            Assert.Equal(new[] { "None Maximized", "Sizable Normal", "None Maximized", "Sizable Maximized" }, seen);
        }
    }
}
