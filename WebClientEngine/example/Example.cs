// Plays the part of resources/index.html, whose script no HTML engine runs under Mono: starts the
// main window as Program.Main does, takes its window.external and calls it as the page's script
// would, on the window's thread, printing what comes back.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebClientEngine;

namespace WebClientExample
{
    /// <summary>
    /// A script function: the code calls it through its default member, as it calls IE's.
    /// </summary>
    [DefaultMember("Call")]
    class ScriptFunction
    {
        /// <summary>
        /// Shared by every ScriptFunction: Page resets it before each call and Wait blocks on it,
        /// so a Wait sees a callback fired by or after the preceding Page.
        /// </summary>
        public static AutoResetEvent Fired = new AutoResetEvent(false);
        private string _name;
        public ScriptFunction(string name) { _name = name; }
        public void Call(params object[] args)
        {
            // Prints the name and arguments as a script would see them, showing the ExternalObject
            // as window.external; a null args array prints as no arguments.
            Console.Write("\n  => {0}({1})", _name, string.Join(", ", Array.ConvertAll(args ?? new object[0], a => a is ExternalObject ? "window.external" : Convert.ToString(a))));
            Fired.Set();
        }
    }

    static class Example
    {
        /// <summary>
        /// The main window, found by Main as the first open form; Page runs every script call on
        /// its thread through Invoke.
        /// </summary>
        static Form form;

        /// <summary>
        /// Runs a call on the window's thread, as script runs, and prints its result or error.
        /// </summary>
        static object Page(string call, Func<object> script)
        {
            object result = null;
            ScriptFunction.Fired.Reset();
            try
            {
                result = form.Invoke(script);
                // A call returning null prints as (done); a call that throws leaves result null.
                Console.Write("\n{0} -> {1}", call, result ?? "(done)");
            }
            catch (Exception e)
            {
                // The error may come wrapped in a TargetInvocationException, and the inner one is
                // what the script would have seen.
                e = e is TargetInvocationException ? e.InnerException : e;
                Console.Write("\n{0} -> throws {1}: {2}", call, e.GetType().Name, e.Message);
            }
            return result;
        }

        static void Wait(string what)
        {
            // AutoResetEvent: a callback that fired before this wait still counts, and the wait
            // consumes it; after 10 s the run goes on with a note.
            if (!ScriptFunction.Fired.WaitOne(10000))
            {
                Console.Write("\n  (no {0} within 10 s)", what);
            }
        }

        static void Main(string[] args)
        {
            // Optional arguments: the folder for the folder calls, then the share for OpenFolder;
            // 'clear' anywhere in args also clears localStorage.
            string folder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
            string share = args.Length > 1 ? args[1] : @"\\fileserver\public";

            // The window, started as Program.Main starts it
            Thread ui = new Thread(() => typeof(ExternalObject).Assembly.EntryPoint.Invoke(null, null));
            // The window thread needs a single-threaded apartment, as the WebBrowser control
            // requires.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Polls every 100 ms until the entry point has shown its first form; only then can its
            // controls be reached.
            while (form == null || !form.Visible)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            }
            // Fetched on the window's thread; the code takes the form's first control as the
            // WebBrowser whose ObjectForScripting is window.external.
            ExternalObject ext = (ExternalObject)form.Invoke((Func<object>)(() => ((WebBrowser)form.Controls[0]).ObjectForScripting));
            Console.Write("\nwindow at {0}, size {1}", form.Bounds.Location, form.Bounds.Size);

            // window.external
            Page("HostName", () => ext.HostName);
            Page("GetDomain()", () => ext.GetDomain());
            Page("WndPosition", () => ext.WndPosition);
            // These ScriptFunctions print only when the code calls them; OnRemoteFolderOpen is
            // what the two Waits at the end hold for.
            Page("addEventListener OnShow, OnHide, OnRemoteFolderOpen", () => { ext.addEventListener("OnShow", new ScriptFunction("OnShow")); ext.OnHide = new ScriptFunction("OnHide"); ext.OnRemoteFolderOpen = new ScriptFunction("OnRemoteFolderOpen"); return null; });
            Page("Hide()", () => { ext.Hide(); return form.Visible; });
            Page("Show()", () => { ext.Show(); return form.Visible; });
            Page("UpdateWindowSize(320, 240)", () => { ext.UpdateWindowSize(320, 240); return form.ClientSize; });
            Page("IsPinned = true", () => { ext.IsPinned = true; return ext.IsPinned; });
            Page("EnableConsole(true)", () => { ext.EnableConsole(true); return null; });

            // console
            IWebConsole console = ext.console;
            Page("console.log/info/warn/error", () => { console.log("hello {0}", "page"); console.info("info"); console.warn("warn"); console.error("error"); return null; });
            Page("console.count('n') + 2 logs", () => { console.count("n"); console.log("first"); console.log("second"); console.count(""); return null; });
            Page("console.group('g')/log/groupEnd()", () => { console.group("g"); console.log("inside"); console.groupEnd(); return null; });
            Page("console.time('t')", () => { console.time("t"); return null; });
            // Gives the timer something to measure before timeEnd prints its elapsed milliseconds.
            Thread.Sleep(120);
            Page("console.timeEnd('t')", () => { console.timeEnd("t"); return null; });
            Page("console.dir(42)", () => console.dir(42));

            // localStorage: 'visits' counts the runs; 'temp' is set, then removed
            ILocalStorage localStorage = ext.localStorage;
            Page("localStorage.getItem('visits')", () => localStorage.getItem("visits") ?? "null");
            // Counts runs: a missing key reads as null and is taken as 0, so the first run stores
            // 1 and the next one 2.
            Page("localStorage.setItem('visits', n + 1)", () => { localStorage.setItem("visits", (Convert.ToInt32(localStorage.getItem("visits") ?? "0") + 1).ToString()); return localStorage.getItem("visits"); });
            Page("localStorage.setItem('temp', 'x'); removeItem('temp'); getItem('temp')", () => { localStorage.setItem("temp", "x"); localStorage.removeItem("temp"); return localStorage.getItem("temp") ?? "null"; });
            if (Array.IndexOf(args, "clear") >= 0)
            {
                Page("localStorage.clear(); getItem('visits')", () => { localStorage.clear(); return localStorage.getItem("visits") ?? "null"; });
            }

            // XMLHttpRequest to the service, relative URLs
            XMLHttpRequest xhr = ext.XMLHttpRequest;
            // Reading status after open and before any send throws InvalidOperationException, as
            // the tests expect, and Page prints that.
            Page("xhr.open('GET', 'index.html', false); xhr.status", () => { xhr.open("GET", "index.html", false); return xhr.status; });
            // Handlers are set after open; the tests show that a request's handlers do not carry
            // over to the next request.
            Page("xhr.onreadystatechange, xhr.onload = ...; xhr.send()", () => { xhr.onreadystatechange = new ScriptFunction("onreadystatechange"); xhr.onload = new ScriptFunction("onload"); xhr.send(); return null; });
            Page("xhr.status, statusText, getResponseHeader('Content-Type')", () => xhr.status + " " + xhr.statusText + ", " + xhr.getResponseHeader("Content-Type"));
            // Prints at most the first 60 characters, with newlines flattened.
            Page("xhr.responseText", () => xhr.responseText.Substring(0, Math.Min(60, xhr.responseText.Length)).Replace("\n", " ") + "...");
            Page("Session cookies", () => Session.Instance.ToString());
            // Asynchronous: send returns at once and onload fires on another thread, hence the
            // Wait.
            Page("xhr.open('GET', 'index.html', true); addEventListener('onload'); send()", () => { xhr.open("GET", "index.html", true); xhr.addEventListener("onload", new ScriptFunction("onload")); xhr.send(); return null; });
            Wait("onload");
            Page("xhr.status, responseText.length", () => xhr.status + ", " + xhr.responseText.Length);
            Page("Session cookies (the same id went back)", () => Session.Instance.ToString());
            Page("xhr.open('POST', 'index.html', false); send('a=1&b=2'); status", () => { xhr.open("POST", "index.html", false); xhr.send("a=1&b=2"); return xhr.status; });
            Page("xhr.open('POST', 'index.html', true); onload; send('a=1')", () => { xhr.open("POST", "index.html", true); xhr.onload = new ScriptFunction("onload"); xhr.send("a=1"); return null; });
            Wait("onload");
            Page("xhr.open('GET', 'no-such-file.txt', false); onerror; send()", () => { xhr.open("GET", "no-such-file.txt", false); xhr.onerror = new ScriptFunction("onerror"); xhr.send(); return null; });
            // An unknown method makes open throw ArgumentOutOfRangeException, which Page prints.
            Page("xhr.open('FETCH', 'index.html')", () => { xhr.open("FETCH", "index.html"); return null; });

            // The shell and network calls
            Page("OpenFolderBrowser('', '" + folder + "')", () => ext.OpenFolderBrowser("", folder));
            // Quotes the error so that an empty one, meaning success, still shows as ''.
            Page("OpenInternetBrowser('http://localhost/page'); GetLastError()", () => { ext.OpenInternetBrowser("http://localhost/page"); return "'" + ext.GetLastError() + "'"; });
            Page("OpenInternetBrowser('no url at all'); GetLastError()", () => { ext.OpenInternetBrowser("no url at all"); return "'" + ext.GetLastError() + "'"; });
            // Maps the share and opens it; OnRemoteFolderOpen fires when the folder opens, which
            // the Wait below holds for.
            Page("OpenFolder('user', 'secret', '" + share + "')", () => { ext.OpenFolder("user", "secret", share); return null; });
            Wait("OnRemoteFolderOpen");
            Page("OpenLocalFolder('" + folder + "')", () => { ext.OpenLocalFolder(folder); return null; });
            Wait("OnRemoteFolderOpen");

            Page("Exit()", () => { ext.Exit(); return null; });
            // Waits up to 10 s for the window thread to end after Exit and reports whether it did.
            ui.Join(10000);
            Console.WriteLine("\nwindow closed: {0}", !ui.IsAlive);
        }
    }
}
