/*
 * Exercises the engine's script-facing objects with no window: ExternalObject's window commands,
 * events and folder and browser calls, window placement, the console, localStorage and
 * XMLHttpRequest. ScriptCallback plays a script function and records each call. Serve runs an
 * HttpListener on a free port whose replies echo what was sent, so request bodies and cookies can
 * be checked. Tests change process environment variables and restore them in finally blocks.
 * Several tests wait with timeouts for callbacks fired from other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WebClientEngine;
using WebClientEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A script function as the code calls it: through its default member.
    /// </summary>
    [DefaultMember("Call")]
    public class ScriptCallback
    {
        /// <summary>
        /// Locked because asynchronous requests call back from pool threads while the test reads.
        /// </summary>
        public readonly List<object[]> Calls = new List<object[]>();
        /// <summary>
        /// Manual reset: stays set after the first call until a test resets it.
        /// </summary>
        public readonly ManualResetEvent Called = new ManualResetEvent(false);
        public Exception Throws;
        public Action Runs;

        /// <summary>
        /// Order matters: the call is recorded and Runs executes before Called is set, and Throws
        /// comes last. A waiter therefore sees the call and its side effects even when the callback
        /// then throws.
        /// </summary>
        public void Call(params object[] args)
        {
            lock (Calls)
            {
                Calls.Add(args ?? new object[0]);
            }
            if (Runs != null) Runs();
            Called.Set();
            if (Throws != null) throw Throws;
        }
    }

    /// <summary>
    /// WebClientEngine: window.external and the page's script objects, without a display.
    /// Environment variables of the Windows stand-in are set per test, so the tests run in turn.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter, restores it even if action throws, and returns all
        /// that was written.
        /// </summary>
        static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }

        [Fact]
        public void WindowExternalDrivesTheWindowAndCallsScriptEvents()
        {
            // The second argument is what GetDomain returns.
            ExternalObject ext = new ExternalObject(null, "http://localhost:8080/");
            bool? visible = null;
            string size = null;
            bool closed = false;
            ext.VisibleChange += (s, e) => visible = e.IsVisible;
            ext.WindowSizeChange += (s, e) => size = e.Width + "x" + e.Height;
            ext.Shutdown += (s, e) => closed = true;

            // Hide, Show, UpdateWindowSize and Exit raise their events before returning, so each
            // assertion can follow right after.
            ext.Hide();
            Assert.False(visible);
            ext.Show();
            Assert.True(visible);
            ext.UpdateWindowSize(320, 240);
            Assert.Equal("320x240", size);
            ext.Exit();
            Assert.True(closed);
            Assert.Equal("http://localhost:8080/", ext.GetDomain());
            Assert.Equal(Environment.MachineName, ext.HostName);
            ext.IsPinned = true;
            Assert.True(ext.IsPinned);

            // Listeners by addEventListener and by the On* properties; removeEventListener stops one
            ScriptCallback onShow = new ScriptCallback(), onHide = new ScriptCallback();
            ext.addEventListener("OnShow", onShow);
            ext.OnHide = onHide;
            ext.ShowWindow();
            ext.HideWindow();
            // OnShow got exactly one call, and its first argument is the ExternalObject itself.
            Assert.Same(ext, Assert.Single(onShow.Calls)[0]);
            Assert.Single(onHide.Calls);
            Assert.Same(onHide, ext.OnHide);
            ext.removeEventListener("OnShow", onShow);
            ext.OnHide = null;
            ext.ShowWindow();
            ext.HideWindow();
            // Still one call each: neither removed listener heard the second show and hide.
            Assert.Single(onShow.Calls);
            Assert.Single(onHide.Calls);
        }

        [Theory]
        [InlineData("bottom", FormAnimator.AnimationDirection.Up, 728, 1024, "down")]
        [InlineData("top", FormAnimator.AnimationDirection.Down, 40, 1024, "up")]
        [InlineData("left", FormAnimator.AnimationDirection.Right, 768, 40, "left")]
        [InlineData("right", FormAnimator.AnimationDirection.Left, 768, 984, "right")]
        [InlineData("hidden top", FormAnimator.AnimationDirection.Down, 2, 1024, "up")]
        [InlineData("hidden left", FormAnimator.AnimationDirection.Right, 768, 2, "left")]
        public void StartPositionMovesAwayFromTheTaskbar(string edge, FormAnimator.AnimationDirection direction, int x, int y, string wndPosition)
        {
            // A 1024x768 screen with the taskbar on the given edge. Each row gives the expected
            // animation direction, start point and WndPosition; for example, 'bottom' expects Up
            // from (728, 1024) and 'down'. The 'hidden' rows keep their edge's direction and
            // WndPosition but expect 2 where the visible edge has 40.
            Environment.SetEnvironmentVariable("WIN32_SCREEN", "1024x768");
            Environment.SetEnvironmentVariable("WIN32_TASKBAR", edge);
            try
            {
                using (NotifyWndPosition position = new NotifyWndPosition())
                {
                    NotifyWndPosition.Position start = position.GetStartUpCoordinate();
                    Assert.Equal(direction, start.AnimationDirection);
                    Assert.Equal(new System.Drawing.Point(x, y), start.Location);
                }
                using (MonitorsInfo monitors = new MonitorsInfo())
                {
                    // The united desktop is expected to be the single screen's rectangle, from 0,0
                    // to 1024,768.
                    Utils.Interop.RECT desktop = monitors.CalculateUnitedDesktop();
                    Assert.Equal(new[] { 0, 0, 1024, 768 }, new[] { desktop.left, desktop.top, desktop.right, desktop.bottom });
                }
                // WndPosition follows the taskbar edge: bottom gives 'down', top gives 'up', and
                // left and right give themselves.
                Assert.Equal(wndPosition, new ExternalObject(null).WndPosition);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIN32_TASKBAR", null);
            }
        }

        [Fact]
        public void ConsoleWritesWithPrefixesCountersGroupsAndTimers()
        {
            WebConsole console = new WebConsole();
            // Expectations on the captured text: count writes its label without ending the line,
            // so the next message follows it. count('') is expected to carry counter n on to n2,
            // and a second timeEnd of 't' warns that the timer no longer exists.
            string output = Capture(() =>
            {
                console.log("plain {0}", "text");
                console.count("n");
                console.warn("first");
                console.warn("second");
                console.count("");
                console.group("g");
                console.info("inside");
                console.groupEnd();
                console.time("t");
                Thread.Sleep(50);
                console.timeEnd("t");
                console.timeEnd("t");
            });
            Assert.Contains("[LOG]: plain text", output);
            Assert.Contains("[WARNING]: n1) [WARNING]: first", output);
            Assert.Contains("[WARNING]: n2) [WARNING]: second", output);
            Assert.Contains("<g>", output);
            Assert.Contains("</g>", output);
            Assert.Contains("[INFO]: inside", output);
            Assert.Matches(@"\[INFO\]: t: \d+ms", output);
            Assert.Contains("[WARNING]: Timer 't' does not exist", output);
        }

        [Fact]
        public void LocalStorageKeepsItemsAcrossInstances()
        {
            // A fresh folder per run is set as XDG_CONFIG_HOME. The StartsWith check proves that
            // ApplicationData, and so the storage file, now lies under it, so the user's own file
            // is never touched.
            string dir = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                Assert.StartsWith(dir, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                LocalStorage storage = new LocalStorage();
                Assert.Null(storage.getItem("never"));
                // Keys and values with '=' and newlines, and a 70000-character value, must survive
                // escaping and reloading.
                storage.setItem("a=b", "x\ny=z");
                storage.setItem("kept", "1");
                storage.setItem("gone", "2");
                storage.removeItem("gone");
                storage.setItem("large", new string('+', 70000));

                // A new instance reads only the file, so these checks see what was saved.
                LocalStorage next = new LocalStorage();
                Assert.Equal("x\ny=z", next.getItem("a=b"));
                Assert.Equal(new string('+', 70000), next.getItem("large"));
                Assert.Equal("1", next.getItem("kept"));
                Assert.Null(next.getItem("gone"));
                next.clear();
                // clear is saved too: a third instance finds nothing.
                Assert.Null(new LocalStorage().getItem("kept"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A local server standing for the service: it sets a session cookie unless the request
        /// sends one (and one for /api at /api/set), answers 400 for /missing, puts a byte order mark
        /// before /bom's reply and echoes the method, body and cookie otherwise.
        /// </summary>
        static HttpListener Serve(out string host)
        {
            int port = UtilsTests.FreePort();
            host = string.Format("http://localhost:{0}/", port);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(host);
            listener.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is closed, which ends the loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    // A request without SessionId gets 's1', so a test's first request reads
                    // cookie=none and later ones read cookie=s1 when the cookie is sent back.
                    Cookie sent = ctx.Request.Cookies["SessionId"];
                    if (sent == null)
                    {
                        ctx.Response.AppendCookie(new Cookie("SessionId", "s1", "/"));
                    }
                    if (ctx.Request.Url.AbsolutePath == "/api/set")
                    {
                        ctx.Response.AppendCookie(new Cookie("tok", "abc", "/api"));
                    }
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 400 : 200;
                    ctx.Response.ContentType = "text/plain";
                    // Reply text is 'METHOD body cookie=value': a GET with no body and no cookie
                    // gets 'GET  cookie=none', with two spaces.
                    byte[] reply = Encoding.UTF8.GetBytes((ctx.Request.Url.AbsolutePath == "/bom" ? "\uFEFF" : "") + ctx.Request.HttpMethod + " " + body + " cookie=" + (sent == null ? "none" : sent.Value));
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void XMLHttpRequestReachesTheHostAndSendsItsCookieBack()
        {
            string host;
            HttpListener listener = Serve(out host);
            try
            {
                // Only the host given here lets the relative URL 'page' reach the listener; the
                // object itself is not kept.
                new ExternalObject(null, host);
                XMLHttpRequest xhr = new XMLHttpRequest(null);
                ScriptCallback onload = new ScriptCallback();
                xhr.open("GET", "page", false);
                xhr.onload = onload;
                xhr.send();
                Assert.Equal(200, xhr.status);
                Assert.Equal("GET  cookie=none", xhr.responseText);
                // A collection between send and the reads below must not lose the response.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Equal("text/plain", xhr.getResponseHeader("Content-Type"));
                Assert.Single(onload.Calls);

                // Asynchronous POST: the body goes out, the session cookie goes back; the reads of the
                // reply end inside its two-byte characters. Its handler sends the next request, whose
                // reply starts with a byte order mark.
                string body = "a=" + new string('\u00e9', 3000), posted = null;
                // The body is 'a=' followed by 3000 é, which is 6002 bytes in UTF-8. posted
                // captures the POST reply inside onreadystatechange, before Runs replaces the
                // request with the GET to /bom.
                ScriptCallback next = new ScriptCallback();
                ScriptCallback onreadystatechange = new ScriptCallback
                {
                    Runs = () => { posted = xhr.responseText; xhr.open("GET", "bom", true); xhr.onload = next; xhr.send(); }
                };
                xhr.open("POST", "page", true);
                xhr.setRequestHeader("Content-type", "application/x-www-form-urlencoded");
                xhr.addEventListener("onreadystatechange", onreadystatechange);
                xhr.send(body);
                // Waiting on next covers both requests, since the GET is sent from inside the
                // POST's handler.
                Assert.True(next.Called.WaitOne(10000));
                // cookie=s1: the session cookie set by the first GET went back with the POST.
                Assert.Equal("POST " + body + " cookie=s1", posted);
                // The /bom reply compares equal to text without the mark, so the mark is expected
                // to be dropped.
                Assert.Equal("GET  cookie=s1", xhr.responseText);

                // Handlers end with their request; a script may send undefined. A cookie of another
                // path stays behind, and If-Modified-Since is a header a script may set.
                xhr.open("GET", "api/set", false);
                xhr.send();
                xhr.open("GET", "page", false);
                xhr.setRequestHeader("If-Modified-Since", "Thu, 01 Jan 1970 00:00:00 GMT");
                xhr.send(null);
                Assert.Equal(200, xhr.status);
                // onreadystatechange, added to the POST, heard none of the three later requests.
                Assert.Single(onreadystatechange.Calls);

                // A request made by constructor() is the script's to keep
                object made = xhr.constructor();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                XMLHttpRequest other = Assert.IsType<XMLHttpRequest>(made);
                other.open("GET", "page", false);
                other.send();
                Assert.Equal(200, other.status);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void XMLHttpRequestStateAndErrorRules()
        {
            string host;
            HttpListener listener = Serve(out host);
            try
            {
                new ExternalObject(null, host);
                XMLHttpRequest xhr = new XMLHttpRequest(null);
                // send before any open, and a method outside the known ones, both throw.
                Assert.Throws<InvalidOperationException>(() => xhr.send());
                Assert.Throws<ArgumentOutOfRangeException>(() => xhr.open("FETCH", "page"));

                xhr.open("GET", "page", false);
                // status cannot be read between open and send.
                Assert.Throws<InvalidOperationException>(() => xhr.status);

                // A 400 from the server calls onerror with the reason, then onload with false, and
                // its status and text reach the script
                ScriptCallback onerror = new ScriptCallback(), onload = new ScriptCallback();
                xhr.open("GET", "missing", false);
                xhr.onerror = onerror;
                xhr.onload = onload;
                xhr.send();
                // onerror's first argument is a message containing the status code; onload's is
                // false.
                Assert.Contains("400", (string)Assert.Single(onerror.Calls)[0]);
                Assert.Equal(false, Assert.Single(onload.Calls)[0]);
                // readyState 4 marks the request done despite the error.
                Assert.Equal(4, xhr.readyState);
                Assert.Equal(400, xhr.status);
                Assert.StartsWith("GET  cookie=", xhr.responseText);

                // An asynchronous 400 whose onerror sends the next request: that request goes out,
                // and only its own handler hears of it
                ScriptCallback retried = new ScriptCallback();
                xhr.open("GET", "missing", true);
                xhr.onerror = new ScriptCallback { Runs = () => { xhr.open("GET", "page", true); xhr.onload = retried; xhr.send(); } };
                xhr.send();
                // The retry is sent from inside onerror, so waiting on retried covers both
                // requests; retried gets one call with no arguments.
                Assert.True(retried.Called.WaitOne(10000));
                Assert.Equal(200, xhr.status);
                Assert.Empty(Assert.Single(retried.Calls));

                // An error in a handler is reported; the request still completes and calls it once
                ScriptCallback failing = new ScriptCallback { Throws = new Exception("script error") };
                xhr.open("GET", "page", false);
                xhr.onload = failing;
                // The exception thrown by failing must not escape send.
                xhr.send();
                Assert.Equal(200, xhr.status);
                Assert.Single(failing.Calls);

                // A request that reaches no server keeps no status of the one before
                xhr.open("GET", "http://localhost:" + UtilsTests.FreePort() + "/page", false);
                xhr.send();
                Assert.Equal(0, xhr.status);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void OpenFolderBrowserRunsTheDialogWhileContextWindowsAreAllowed()
        {
            ExternalObject ext = new ExternalObject(null);
            bool allowed = false;
            // The handler runs inside OpenFolderBrowser, while IsContextWndAllowed is true.
            // e.SelectedFolder is what the call returns, and it is empty when the dialog is not
            // confirmed.
            ext.OpenSpecialFolder += (s, e) =>
            {
                allowed = ext.IsContextWndAllowed;
                using (FolderBrowserDialogExt dialog = new FolderBrowserDialogExt())
                {
                    dialog.RootFolder = Utils.Interop.Win32API.ILCreateFromPath(e.RootFolder);
                    dialog.SelectedPath = e.SelectedFolder;
                    Assert.Equal(e.RootFolder, dialog.Root);
                    e.SelectedFolder = dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : string.Empty;
                }
            };
            string folder = Path.GetTempPath().TrimEnd('/');
            // Expects the dialog, rooted at '/', to confirm the preselected folder unchanged.
            Assert.Equal(folder, ext.OpenFolderBrowser("/", folder));
            Assert.True(allowed);
            // The flag is cleared again once the call returns.
            Assert.False(ext.IsContextWndAllowed);
        }

        [Fact]
        public void OpenFolderMapsTheShareAndOpenLocalFolderOpens()
        {
            // A temporary file named in WIN32_CONNECTIONS, which the check below reads for the
            // mapped share.
            string connections = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("WIN32_CONNECTIONS", connections);
            try
            {
                ExternalObject ext = new ExternalObject(null);
                ScriptCallback opened = new ScriptCallback();
                ext.OnRemoteFolderOpen = opened;
                ext.OpenFolder("user", "secret", @"\\fileserver\public");
                // The event comes from another thread, so the test waits; its first argument is
                // the share path.
                Assert.True(opened.Called.WaitOne(10000));
                Assert.Equal(@"\\fileserver\public", opened.Calls[0][0]);
                Assert.Contains(@"\\fileserver\public", File.ReadAllText(connections));

                // Called stays set after the first call; without the reset the next wait would
                // pass at once.
                opened.Called.Reset();
                ext.OpenLocalFolder(Path.GetTempPath());
                Assert.True(opened.Called.WaitOne(10000));
                Assert.Equal(Path.GetTempPath(), opened.Calls[1][0]);

                // A folder that does not open fires no event and tells why
                ext.OpenLocalFolder(Path.Combine(Path.GetTempPath(), "no such folder"));
                // The failure is reported only through GetLastError, which is set asynchronously,
                // so the test spins until it is non-empty.
                Assert.True(SpinWait.SpinUntil(() => ext.GetLastError() != string.Empty, 10000));
                Assert.Equal(2, opened.Calls.Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIN32_CONNECTIONS", null);
                File.Delete(connections);
            }
        }

        [Fact]
        public void OpenInternetBrowserTellsWhyItFailed()
        {
            // With BROWSER unset, both calls fail and leave an error. With BROWSER naming a
            // program that succeeds, the error goes back to empty, so GetLastError reflects only
            // the last call.
            string browser = Environment.GetEnvironmentVariable("BROWSER");
            Environment.SetEnvironmentVariable("BROWSER", null);
            try
            {
                ExternalObject ext = new ExternalObject(null);
                Assert.Equal(string.Empty, ext.GetLastError());
                ext.OpenInternetBrowser("http://localhost/page");
                Assert.NotEqual(string.Empty, ext.GetLastError());
                ext.OpenInternetBrowser("no url at all");
                Assert.NotEqual(string.Empty, ext.GetLastError());

                Environment.SetEnvironmentVariable("BROWSER", "/bin/true");
                ext.OpenInternetBrowser("http://localhost/page");
                Assert.Equal(string.Empty, ext.GetLastError());
            }
            finally
            {
                Environment.SetEnvironmentVariable("BROWSER", browser);
            }
        }
    }
}
