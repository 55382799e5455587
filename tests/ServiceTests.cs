/*
 * Tests the HTTP service end to end, plus several of its parts on their own. ServerFixture creates
 * a temp web folder, points the shared settings at it and at free ports, starts one Server and
 * polls "/" until it answers. xUnit creates that fixture once for ServiceTests, so all of those
 * tests share the same files and the same running server. Get turns every outcome into a Reply,
 * error statuses included, and gives status 0 when no response arrives at all. The remaining
 * classes build their own objects to test server lifetime, installer commit, the speed statistics
 * and plugin loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpService;
using HttpService.Handlers;
using HttpService.Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One Server on free ports with a temp web folder, started the way WinService starts it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps folders apart. Dir without a trailing separator also serves as
        /// a prefix for sibling paths such as Dir + "2.txt", which lie beside the folder, not
        /// inside it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "svc" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The server listens here once HTTP_PORT is set below; Get and the raw TCP requests
        /// connect to it.
        /// </summary>
        public readonly int Port = UtilsTests.FreePort();
        public readonly string Remote = "HttpServiceTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Byte i is (i * 7) mod 256, so content depends on position: byte 100 is 700 mod 256 =
        /// 188. A range served from the wrong offset would fail the comparison.
        /// </summary>
        public readonly byte[] Video = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
        public readonly Server Server = new Server();

        public ServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            Directory.CreateDirectory(Path.Combine(Dir, "handlers"));
            Directory.CreateDirectory(Path.Combine(Dir, "page"));
            File.WriteAllText(Path.Combine(Dir, "page", "index.html"), "page");
            File.WriteAllText(Path.Combine(Dir, "index.html"), "home");
            File.WriteAllText(Path.Combine(Dir, "a.svg"), "<svg/>");
            // This lands at "<temp>/svc<guid>2.txt", next to the web folder. The climbing-out test
            // targets it and checks that "outside" never appears in a reply.
            File.WriteAllText(Dir + "2.txt", "outside");
            File.WriteAllBytes(Path.Combine(Dir, "v.mp4"), Video);
            // MediaServesByteRanges requests both names. On a case-insensitive file system, this
            // write replaces the previous one with identical bytes.
            File.WriteAllBytes(Path.Combine(Dir, "V.MP4"), Video);
            // The plugin test expects getmappeddrives.js to be answered once this DLL is in the
            // handlers folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HandlerExample1.dll"), Path.Combine(Dir, "handlers", "HandlerExample1.dll"));
            // These are written before Start so the server starts with them. Default is one static
            // instance, so the values persist for the rest of the process.
            HttpService.Properties.Settings.Default["HTTP_DIR"] = Dir;
            HttpService.Properties.Settings.Default["HTTP_PORT"] = Port;
            HttpService.Properties.Settings.Default["HTTPS_PORT"] = UtilsTests.FreePort();
            Utils.Properties.Settings.Default["SERVICE_REMOTE_NAME"] = Remote;
            Server.Start();
            // This allows up to 100 tries, 100 ms apart, about ten seconds. A request that gets no
            // response yields status 0, so the loop retries; if time runs out it stops quietly and
            // the tests fail on their own assertions.
            for (int i = 0; i < 100 && Get("/").Status != 200; i++)
            {
                Thread.Sleep(100);
            }
        }

        public Reply Get(string url, Action<HttpWebRequest> setup = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + Port + url);
            // With no proxy, localhost requests go straight to the server under test.
            req.Proxy = null;
            req.Timeout = 20000;
            setup?.Invoke(req);
            HttpWebResponse res;
            // GetResponse throws WebException for error statuses; the first catch takes the
            // attached response so 400, 404 and 500 still reach a Reply. Refusals and timeouts
            // have no response and become an empty Reply.
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            catch (WebException) { return new Reply(); }
            using (res)
            using (var ms = new MemoryStream())
            {
                // The whole body is buffered, so Body and Text are complete before the response is
                // disposed.
                res.GetResponseStream().CopyTo(ms);
                return new Reply { Status = (int)res.StatusCode, Type = res.ContentType, Headers = res.Headers, Body = ms.ToArray() };
            }
        }

        /// <summary>
        /// The remote service object, read over IPC as WebClientEngine reads it.
        /// </summary>
        public Utils.Remoting.RemoteService Remoting()
        {
            // GetObject only builds a proxy; the IPC call happens at the first member read. That
            // is why the suspend test expects the property read itself to throw.
            return (Utils.Remoting.RemoteService)Activator.GetObject(typeof(Utils.Remoting.RemoteService), "ipc://" + Remote + "/" + Remote);
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Dir, true);
            // The sibling file sits outside Dir, so the recursive delete above does not remove it.
            File.Delete(Dir + "2.txt");
        }
    }

    public class Reply
    {
        public int Status;
        public string Type;
        public WebHeaderCollection Headers;
        /// <summary>
        /// With an empty default, Text on a Reply with no response is "" rather than an exception.
        /// </summary>
        public byte[] Body = new byte[0];
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    public class ServiceTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture _f;

        public ServiceTests(ServerFixture f)
        {
            _f = f;
        }

        [Fact]
        public void ServesWebFolderWithSessionCookie()
        {
            var home = _f.Get("/");
            Assert.Equal(200, home.Status);
            Assert.Equal("home", home.Text);
            Assert.StartsWith("text/html", home.Type);
            string cookie = home.Headers["Set-Cookie"];
            // The first request carries no cookie, so a fresh SessionId is expected.
            Assert.StartsWith("SessionId=", cookie);

            var svg = _f.Get("/a.svg", r => r.Headers["Cookie"] = "SessionId=abc123");
            Assert.Equal("image/svg+xml", svg.Type);
            Assert.Equal("<svg/>", svg.Text);
            // A cookie the client sends is expected back unchanged.
            Assert.StartsWith("SessionId=abc123", svg.Headers["Set-Cookie"]);
            // A second cookieless request must get a different id than the first.
            Assert.NotEqual(cookie, _f.Get("/").Headers["Set-Cookie"]);
            Assert.Equal("page", _f.Get("/page").Text);
            // With redirects off, the Location header is visible: the folder URL gains a slash and
            // keeps its query string.
            Assert.Equal("/page/?a=1", _f.Get("/page?a=1", r => r.AllowAutoRedirect = false).Headers["Location"]);

            // At start the service put a shortcut to its page on the desktop.
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Utils.Properties.Settings.Default.SERVICE_NAME + ".url");
            Assert.Contains("URL=http://localhost:" + _f.Port + "/", File.ReadAllText(shortcut));
        }

        [Fact]
        public void ErrorPagesForFolderWithoutDefaultMissingFileAndClimbingOut()
        {
            var folder = _f.Get("/sub/");
            Assert.Equal(404, folder.Status);
            Assert.Contains("Not Found", folder.Text);
            // A missing file is expected to be 400; 404 is reserved for a folder lacking its
            // default page.
            Assert.Equal(400, _f.Get("/nothere.txt").Status);

            // A raw request, so no client folds the "..".
            using (var tcp = new TcpClient("localhost", _f.Port))
            {
                var s = tcp.GetStream();
                string name = Path.GetFileName(_f.Dir) + "2.txt";
                // "/../svc<guid>2.txt" would resolve to the sibling file. HTTP/1.0 lets the
                // connection close after the reply, which is what lets ReadToEnd return.
                byte[] req = Encoding.ASCII.GetBytes("GET /../" + name + " HTTP/1.0\r\nHost: localhost\r\n\r\n");
                s.Write(req, 0, req.Length);
                string reply = new StreamReader(s).ReadToEnd();
                Assert.StartsWith("HTTP/1.1 400", reply);
                Assert.DoesNotContain("outside", reply);
            }
        }

        [Fact]
        public void TellsPortsOverIpcUntilSuspended()
        {
            Assert.Equal(_f.Port, _f.Remoting().HttpPort);
            Assert.Equal(HttpService.Properties.Settings.Default.HTTPS_PORT, _f.Remoting().HttpsPort);
            _f.Server.Suspend();
            try
            {
                // While suspended, the remote object is expected to be unreachable.
                Assert.ThrowsAny<Exception>(() => _f.Remoting().HttpPort);
            }
            finally
            {
                // Resuming in finally keeps a failed assertion from leaving the shared server
                // suspended for the other tests.
                _f.Server.Resume();
            }
            Assert.Equal(_f.Port, _f.Remoting().HttpPort);
        }

        [Fact]
        public void MediaServesByteRanges()
        {
            // This sends "bytes=100-199". Media sets Left 100 and Right min(199, 99999) = 199,
            // giving "bytes 100-199/100000" and 100 bytes from offset 100.
            var part = _f.Get("/V.MP4", r => r.AddRange(100, 199));
            Assert.Equal(206, part.Status);
            Assert.Equal("bytes 100-199/100000", part.Headers["Content-Range"]);
            Assert.Equal("bytes", part.Headers["Accept-Ranges"]);
            Assert.Equal(_f.Video.Skip(100).Take(100), part.Body);

            // This sends "bytes=99990-". The empty right bound leaves Right to cover the end of
            // the file, so 99990..99999 is the last 10 bytes.
            var tail = _f.Get("/v.mp4", r => r.AddRange(99990));
            Assert.Equal("bytes 99990-99999/100000", tail.Headers["Content-Range"]);
            Assert.Equal(_f.Video.Skip(99990), tail.Body);

            var whole = _f.Get("/v.mp4");
            Assert.Equal(200, whole.Status);
            Assert.Equal(_f.Video, whole.Body);
        }

        [Fact]
        public void FilesOverTwoGigabytesAreNotCutShort()
        {
            foreach (string name in new[] { "big.bin", "big.mp4" })
            {
                using (var file = File.Create(Path.Combine(_f.Dir, name)))
                {
                    // 2200 << 20 = 2,306,867,200 bytes, above int.MaxValue (2,147,483,647).
                    // SetLength sizes the file without writing content.
                    file.SetLength(2200L << 20);
                }
                // The read timeout makes a stalled server fail Read instead of hanging the test.
                using (var tcp = new TcpClient("localhost", _f.Port) { ReceiveTimeout = 20000 })
                {
                    var s = tcp.GetStream();
                    byte[] req = Encoding.ASCII.GetBytes("GET /" + name + " HTTP/1.0\r\nHost: localhost\r\n\r\n");
                    s.Write(req, 0, req.Length);
                    byte[] reply = new byte[100000];
                    int total = 0, n;
                    while (total < reply.Length && (n = s.Read(reply, total, reply.Length - total)) > 0) total += n;
                    // Only the first 100000 bytes, headers included, are read; the check is that
                    // the stream does not end early.
                    Assert.Equal(reply.Length, total);
                }
            }
        }

        [Fact]
        public void BrowseAnswersJsonpAndChecksTheCallback()
        {
            // The parameter is spelled "jasonCallback". An existing folder is expected to give
            // result true.
            Assert.Equal("app.cb({meta: {code:200}, result: true })", _f.Get("/browse.js?path=" + Uri.EscapeDataString(_f.Dir) + "&jasonCallback=app.cb").Text);
            var missing = _f.Get("/browse.js?jasonCallback=app.cb");
            Assert.Equal(400, missing.Status);
            Assert.Equal("app.cb({meta: {code:400,error_message:\"Bad Request\"}, result: \"The path is missing\" })", missing.Text);
            // A callback name beginning with a digit is expected to be replaced by
            // "jasonCallback".
            Assert.StartsWith("jasonCallback(", _f.Get("/browse.js?jasonCallback=1cb").Text);
            var notOpened = _f.Get("/browse.js?path=" + Uri.EscapeDataString(_f.Dir + "-none") + "&jasonCallback=cb");
            Assert.Equal(500, notOpened.Status);
            Assert.StartsWith("cb({meta: {code:500,error_message:\"Unrecoverable Error\"}, result: \"", notOpened.Text);
        }

        [Fact]
        public void PluginFromHandlersFolderListsMappedDrives()
        {
            // The Windows stand-in reads the connections from this file.
            string connections = _f.Dir + "-connections";
            File.WriteAllLines(connections, new[] { @"\\127.0.0.1\music M:", @"\\fileserver\docs N:" });
            // The variable is set for this process, which is the one the server runs in.
            Environment.SetEnvironmentVariable("WIN32_CONNECTIONS", connections);
            try
            {
                var drives = _f.Get("/getmappeddrives.js?jasonCallback=1cb");
                Assert.Equal(Utils.Helpers.GetMimeType(".js"), drives.Type);
                // devIp is filled only where the remote host is an IP address; a named host gives
                // "".
                Assert.Equal(@"jasonCallback({meta: {code:200}, result: [{devIp:""127.0.0.1"",remotePath:""\\\\127.0.0.1\\music"",localPath:""M:""},"
                    + @"{devIp:"""",remotePath:""\\\\fileserver\\docs"",localPath:""N:""}] })", drives.Text);

                File.WriteAllText(connections, "");
                Assert.Equal("cb({meta: {code:200}, result: [] })", _f.Get("/getmappeddrives.js?jasonCallback=cb").Text);

                // A network that is down: the enumeration fails.
                File.Delete(connections);
                // A directory at the file's path makes reading the connections fail, producing the
                // 500 reply.
                Directory.CreateDirectory(connections);
                var failed = _f.Get("/getmappeddrives.js?jasonCallback=cb");
                Assert.Equal(500, failed.Status);
                Assert.StartsWith("cb({meta: {code:500,error_message:\"Unrecoverable Error\"}, result: \"", failed.Text);
            }
            finally
            {
                // After the test the path may be a directory or a file, so both are removed.
                if (Directory.Exists(connections)) Directory.Delete(connections);
                File.Delete(connections);
            }
        }
    }

    public class ServerLifetimeTests
    {
        [Fact]
        public void StopRightAfterStartEndsTheWorker()
        {
            HttpService.Properties.Settings.Default["HTTP_PORT"] = UtilsTests.FreePort();
            HttpService.Properties.Settings.Default["HTTPS_PORT"] = UtilsTests.FreePort();
            Utils.Properties.Settings.Default["SERVICE_REMOTE_NAME"] = "HttpServiceTest" + Guid.NewGuid().ToString("N");
            var server = new Server();
            // Start hands back the worker thread. Stopping immediately checks that a stop arriving
            // during startup still lets the worker end within 20 seconds.
            Thread worker = server.Start();
            server.Stop();
            try
            {
                Assert.True(worker.Join(20000));
            }
            finally
            {
                server.Stop();
            }
        }
    }

    public class InstallerTests
    {
        [Fact]
        public void CommittedServiceGetsRestartOnFailureThroughTheServiceControlManager()
        {
            // Mono's installers never raise Committed; it is raised here as Windows' installer
            // raises it once the service is installed.
            var service = new ProjectInstaller().Installers[1];
            // OnCommitted is protected, so reflection calls it with an empty state table on the
            // second installer.
            typeof(System.Configuration.Install.Installer).GetMethod("OnCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(service, new object[] { new System.Collections.Hashtable() });
            using (var scm = new Utils.ServiceControlManager(Utils.Properties.Settings.Default.SERVICE_NAME))
            {
                Assert.True(scm.HasRestartOnFailure());
            }
        }
    }

    public class StatisticsTests
    {
        [Fact]
        public void EstimateMedianAndSlowDownFollowMeasuredSpeeds()
        {
            var stats = new ClientStatistics("?a=1");
            // With no speeds the median is 0, Ratio is 1 and CanBeSlower is false.
            Assert.Equal(0, stats.GetEstimatedBufferSize);
            Assert.False(stats.CanBeSlower);

            stats.Add(1000);
            stats.Add(3000);
            stats.Add(2000);
            // Sorted [1000, 2000, 3000], index 3/2 = 1 gives 2000. The last speed, 2000, gives
            // Ratio 1, which is not above 1.
            Assert.Equal(2000, stats.Median);
            Assert.Equal(2000, stats.GetEstimatedBufferSize);
            Assert.False(stats.CanBeSlower);

            // The last chunk went out at twice the usual pace: wait half a second.
            stats.Add(4000);
            // With an even count the upper middle is taken: [1000, 2000, 3000, 4000], index 2
            // gives 3000.
            Assert.Equal(3000, stats.Median);
            stats.Add(6000);
            Assert.Equal(2, stats.Ratio);
            Assert.True(stats.CanBeSlower);
            // [1000, 2000, 3000, 4000, 6000] has median 3000, so Ratio is 6000 / 3000 = 2 and
            // Delay is (1 - 1/2) * 1000 = 500.
            Assert.Equal(500, stats.Delay);
        }

        [Fact]
        public void SpeedTesterFinishesOnlyAfterTheInterval()
        {
            var tester = new SpeedTester();
            tester.Start();
            tester.SetSize(500);
            // Under 1000 ms StopAt returns false and does not stop the watch, so counting
            // continues.
            Assert.False(tester.StopAt(1));
            Thread.Sleep(1100);
            tester.SetSize(600);
            Assert.True(tester.StopAt(1));
            // 1100 bytes over an Interval of at least 1100 ms gives at most 1000 B/s. The lower
            // bound of 500 holds while the interval stays within 2200 ms.
            Assert.InRange(tester.Speed, 500, 1000);
        }
    }

    public class HandlersManagerTests
    {
        [Fact]
        public void LoadsPluginsOfAFolderAndSkipsAMissingOne()
        {
            var env = new HandlerEnvironment { Directory = "/web" };
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var manager = new HandlersManager())
            {
                // The folder does not exist yet; Load is expected to leave Handlers empty rather
                // than throw.
                manager.Load(dir, env);
                Assert.Empty(manager.Handlers);
                Directory.CreateDirectory(dir);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HandlerExample1.dll"), Path.Combine(dir, "HandlerExample1.dll"));
                manager.Load(dir, env);
                // Handlers is keyed by handler name, and the example DLL is expected to supply
                // exactly one.
                Assert.Equal(new[] { "MappedDriveHandler" }, manager.Handlers.Keys);
            }
            Directory.Delete(dir, true);
        }
    }
}
