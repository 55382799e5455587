/*
 * Serves each request either through the first registered handler that accepts it or as a static
 * file from the configured folder, then streams the body back asynchronously in chunks. Process
 * builds an HttpContext and records a statistics entry for the request. It then hands off to a
 * handler, whose work continues in Handler_Processed, or sets up a file or error body through
 * LoadFile or SetBody, or redirects and closes at once. Bodies are pumped by copyToAsync, which
 * reads from OutStream, and writerAsync, which writes to the response, calling each other in turn.
 * Chunk sizes and optional sleeps come from the statistics entry. Close is the common teardown and
 * guards each of its steps separately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using HttpService.Handlers;
using HttpService.Properties;
using HttpService.Remoting;
using HttpService.Utils;
using Utils;

namespace HttpService
{
    public class Server : HTTPServer
    {
        /// <summary>
        /// Keyed by the request's unique key: Process adds the entry and Close removes it.
        /// Handler_Processed and writerAsync index it, so they expect the entry to still exist.
        /// </summary>
        OverallStatistics _overallStats = new OverallStatistics();

        public Server()
        {
        }

        /// <summary>
        /// The URL path is turned into a Windows-style relative path and appended straight to
        /// Folder; for example, Folder "C:\web" and "/img/a.png" give "C:\web\img\a.png".
        /// </summary>
        public override void Process(HttpListenerContext ctx)
        {
            // We got the url, 
            string url = ctx.Request.Url.LocalPath.Replace("/", "\\");

            // need convert to system path
            string path = Folder + url;
            var httpContext = new HttpContext(ctx);
            // Handler log events go to the service log until Close unsubscribes.
            httpContext.Log += Handler_Log;

            WriteMessageToLog("Server.Process, Original UserAgen: {0}", ctx.Request.UserAgent);
            WriteMessageToLog("Server.Process, BrowserCapabilities: {0}", httpContext.BrowserCapabilities.ToString());

            // The session cookie is attached before any handler or file path runs, so every kind
            // of response carries it.
            ctx.Response.Cookies.Add(httpContext.Session.Cookie);
            
            WriteInfoToLog("Server.Process, request: {0}", ctx.Request.RawUrl);
            _overallStats.Add(httpContext.GetUniqueKeyPerRequest, new ClientStatistics(ctx.Request.Url.Query));

            try
            {
               
                // The first handler whose IsSupported returns true takes the request, in whatever
                // order HandlersManager enumerates them.
                foreach (var handlerPair in _handlersManager.Handlers)
                {
                    if (handlerPair.Value.IsSupported(httpContext))
                    {
                        // Subscribed only on the handler path; Handler_Processed removes the
                        // subscription when it runs.
                        httpContext.Processed += Handler_Processed;
                        handlerPair.Value.Process(httpContext);
                        return;
                    }
                }

                // Before any file system access, the resolved path must stay inside Folder, so
                // ".." segments cannot reach files outside it.
                if (!IsUnderFolder(path))
                {
                    SetHeader(httpContext, 400, "text/html");
                    SetBody(httpContext, 400, string.Format(
                                                               Resources.BAD_REQUEST,
                                                               Settings.Default.SERVICE_DESCRIPTION,
                                                               Helpers.GetErrorDesc(400),
                                                               400));
                    return;
                }

                if (Directory.Exists(path))
                {
                    // A folder asked for without its slash is sent to it, so that its page's relative links stay inside it.
                    if (!url.EndsWith("\\"))
                    {
                        // The query string is kept, for example "/docs?x=1" becomes "/docs/?x=1".
                        ctx.Response.Redirect(ctx.Request.Url.AbsolutePath + "/" + ctx.Request.Url.Query);
                        Close(httpContext);
                        return;
                    }
                    // Since the request was a directory, default to the devault file.
                    if (File.Exists(path + DefaultPage))
                    {
                        // We got the path in system format if requested is a dir", use of default.htm
                        path += DefaultPage;
                    }
                    else
                    {
                        SetHeader(httpContext, 404, "text/html");
                        SetBody(httpContext, 404, string.Format(
                                                         Resources.BAD_REQUEST,
                                                         Settings.Default.SERVICE_DESCRIPTION,
                                                         Helpers.GetErrorDesc(404),
                                                         404));
                        WriteInfoToLog("Server.Process, Response no exist default.js");
                        return;
                    }
                }

                // LoadFile returns false when no file exists at the path, which falls through to
                // the 400 response below.
                if (LoadFile(httpContext, path))
                {
                    return;
                }

                SetHeader(httpContext, 400, "text/html");
                SetBody(httpContext, 400, string.Format(
                                                           Resources.BAD_REQUEST,
                                                           Settings.Default.SERVICE_DESCRIPTION,
                                                           Helpers.GetErrorDesc(400),
                                                           400));
            }
            catch (Exception ex)
            {
                // Any exception on the way to setting up a response produces a 500 body through
                // the same streaming path.
                WriteInfoToLog("Server.Process, request: \"{0}\", Exception: {1}", ctx.Request.RawUrl, ex.Message);
                SetHeader(httpContext, 500, "text/html");
                SetBody(httpContext, 500, string.Format(
                                                            Resources.BAD_REQUEST,
                                                            Settings.Default.SERVICE_DESCRIPTION,
                                                            Helpers.GetErrorDesc(500),
                                                            500));
            }
        }

        /// <summary>
        /// Both paths are made absolute with GetFullPath, and the root is given a trailing
        /// separator so that "C:\web2\x" does not count as being inside "C:\web". For example,
        /// "C:\web\..\secret" resolves to "C:\secret" and gives false. The second test accepts the
        /// folder itself. Comparison ignores case.
        /// </summary>
        private bool IsUnderFolder(string path)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string root = Path.GetFullPath(Folder + separator);
            if (!root.EndsWith(separator, StringComparison.Ordinal))
            {
                root += separator;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(full + separator, root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// HTML files get the compatibility header and a utf-8 charset. The file is opened for
        /// asynchronous, shared reading, its range is set to the whole file, and the first read
        /// starts the pump with the context's current buffer.
        /// </summary>
        private bool LoadFile(HttpContext httpContext, string path)
        {
            if (File.Exists(path))
            {
                // Check the extension and send the file
                string extension = Path.GetExtension(path);
                string mime = Helpers.GetMimeType(extension);

                if (mime == "text/html")
                {
                    SetHeaderCompatibility(httpContext);
                    mime = string.Format("{0}; charset=utf-8",mime);
                }
                SetHeader(httpContext, 200, mime);

                httpContext.SpeedTester.Start();

                httpContext.OutStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32768, true);
                SetRange(httpContext);
                httpContext.OutStream.BeginRead(httpContext.Buffer, 0, httpContext.Buffer.Length, copyToAsync, httpContext);
                WriteInfoToLog("Server.LoadFile, Response - {0}",path);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Status and content type must be set before the first body write, because the headers are
        /// sent with it.
        /// </summary>
        private void SetHeader(HttpContext ctx, int code, string contenttype)
        {
            ctx.Context.Response.StatusCode = code;
            ctx.Context.Response.ContentType = contenttype;
        }

        private void SetHeaderCompatibility(HttpContext ctx)
        {
            ctx.Context.Response.AddHeader("X-UA-Compatible", "IE=edge");
        }

        /// <summary>
        /// The error page is encoded as UTF-8 into memory and streamed through the same pump as
        /// files. errorcode is used only for the log line.
        /// </summary>
        private void SetBody(HttpContext httpContext, int errorcode, string bodyStr)
        {
            httpContext.SpeedTester.Start();

            httpContext.OutStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(bodyStr));
            SetRange(httpContext);
            httpContext.OutStream.BeginRead(httpContext.Buffer, 0, httpContext.Buffer.Length, copyToAsync, httpContext);
            WriteInfoToLog("Server.SetBody, Response - to url: {0}, result: {1}", httpContext.Context.Request.RawUrl, Helpers.GetErrorDesc(errorcode));
        }

        /// <summary>
        /// Each step sits in its own try, so one failure does not skip the rest. The order is:
        /// remove statistics, unsubscribe logging, flush and close the response, then close
        /// OutStream only when OnClosed returns true.
        /// </summary>
        private void Close(HttpContext ctx)
        {
            try
            {
                _overallStats.Remove(ctx.GetUniqueKeyPerRequest);
            }
            catch
            {
            }

            try
            {
                ctx.Log -= Handler_Log;
            }
            catch
            {
            }

            try
            {
                WriteInfoToLog("Server.Close, Flash response for - {0}", ctx.Context.Request.RawUrl);
            }
            catch
            {
            }

            try
            {
                ctx.Context.Response.OutputStream.Flush();
            }
            catch
            {
            }

            try
            {
                ctx.Context.Response.OutputStream.Close();
            }
            catch
            {
            }

            try
            {
                ctx.Context.Response.Close();
            }
            catch
            {
            }

            try
            {
                if (ctx.OnClosed())
                {
                    try
                    {
                        ctx.OutStream.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes along the entry type the handler chose, rather than always logging as info.
        /// </summary>
        private void Handler_Log(object sender, LogEventArgs e)
        {
            WriteLog(e.LogType, e.Message);
        }

        /// <summary>
        /// Runs once the handler has finished. It copies the handler's headers and cookies onto the
        /// response, then either streams the handler's OutStream or closes at once when there is
        /// nothing to read.
        /// </summary>
        private void Handler_Processed(object sender, HttpEventArgs e)
        {
            var httpContext = (HttpContext)sender;

            try
            {
                httpContext.SpeedTester.Start();

                httpContext.Processed -= Handler_Processed;

                httpContext.Context.Response.Headers.Add(httpContext.ResponseHeaders);
                httpContext.Context.Response.Cookies.Add(httpContext.ResponseCookies);

                if (httpContext.CanReadOutStream)
                {
                    // The range bounds are inclusive, so Left 0 and Right 999 give a length of
                    // 1000.
                    httpContext.Context.Response.ContentLength64 = httpContext.Range.Right + 1 - httpContext.Range.Left;
                    WriteInfoToLog("Server.Handler_Processed, request - {0}", httpContext.URL.OriginalString);

                    var speed = _overallStats[httpContext.GetUniqueKeyPerRequest].GetEstimatedBufferSize;
                    var len = httpContext.Context.Response.ContentLength64;

                    // Uses the estimate when the length is 0, or when the length exceeds a
                    // positive estimate; otherwise the whole body, at most 32768. For example, len
                    // 100000 with estimate 8192 gives 8192, and len 500 gives 500. A result of 0
                    // falls back to 32768.
                    var bufferSize = (len == 0 || (len > speed && speed > 0)) ? speed : (int)Math.Min(len, 32768);
                    httpContext.InitBuffer(bufferSize == 0 ? 32768 : bufferSize);

                    // This first read starts the copyToAsync and writerAsync cycle, which ends in
                    // Close.
                    httpContext.OutStream.BeginRead(httpContext.Buffer, 0, httpContext.Buffer.Length, copyToAsync, httpContext);

                }
                else
                {
                    Close(httpContext);
                }
            }
            catch (Exception ex)
            {
                Close(httpContext);
                WriteErrorToLog("Server.Handler_Processed, request: \"{0}\", Exception: {1}, Stack - {2}", httpContext.Context.Request.RawUrl, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Completes one read. A positive count is written to the response, and writerAsync
        /// continues the cycle. A count of 0, meaning end of stream, or an output stream that can
        /// no longer be written to, ends the response through Close.
        /// </summary>
        private void copyToAsync(IAsyncResult rs)
        {
            HttpContext ctx = null;

            try
            {
                ctx = (HttpContext)rs.AsyncState;

                var count = ctx.OutStream.EndRead(rs);

                ctx.SpeedTester.SetSize(count);

                if (count > 0 && ctx.Context.Response.OutputStream.CanWrite)
                {
                    ctx.Context.Response.OutputStream.BeginWrite(ctx.Buffer, 0, count, writerAsync, ctx);
                }
                else
                {
                    WriteInfoToLog(string.Format("Server.copyToAsync, The line of code never should happen, Request: {0}", ctx.Context.Request.RawUrl));
                    Close(ctx);
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                {
                    Close(ctx);
                }
                WriteInfoToLog(string.Format("Server.copyToAsync, request: \"{0}\", Exception: {1}, Stack - {2}", ctx != null ? ctx.Context.Request.RawUrl : "Context is undefined", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Completes one write. It may record a speed sample and, while data remains within the
        /// range, sizes and starts the next read; otherwise it stops the tester and closes the
        /// response.
        /// </summary>
        private void writerAsync(IAsyncResult rs)
        {
            HttpContext ctx = null;

            try
            {
                ctx = (HttpContext)rs.AsyncState;

                ctx.Context.Response.OutputStream.EndWrite(rs);

                // When StopAt(1) returns true, the measured speed is added to the request's
                // statistics and measuring restarts for the next period.
                if (ctx.SpeedTester.StopAt(1))
                {
                    _overallStats[ctx.GetUniqueKeyPerRequest].Add(ctx.SpeedTester.Speed);

                    WriteLog(EventLogEntryType.Warning, string.Format("Server SpeedTester, request: \"{0}\", speed: {1}{2}, statsSpeed:{3}{2}, ratio: {4}, interval: {5}",
                                                                ctx.Context.Request.RawUrl,
                                                                ctx.SpeedTester.Speed,
                                                                ctx.SpeedTester.SpeedPostfix,                                                                
                                                                _overallStats[ctx.GetUniqueKeyPerRequest].Median,
                                                                _overallStats[ctx.GetUniqueKeyPerRequest].Ratio,
                                                                ctx.SpeedTester.Interval));
                    ctx.SpeedTester.Start();
                }

                if (ctx.CanReadOutStream && ctx.InBoundaries)
                {
                    if (_overallStats[ctx.GetUniqueKeyPerRequest].CanBeSlower)
                    {
                        WriteLog(EventLogEntryType.Warning, string.Format("***************** Server is sleeping for {0} msec *****************", _overallStats[ctx.GetUniqueKeyPerRequest].Delay));
                        // The sleep blocks the thread that delivered this write callback for Delay
                        // milliseconds before the next read is started.
                        System.Threading.Thread.Sleep(_overallStats[ctx.GetUniqueKeyPerRequest].Delay);
                    }

                    var remlen = ctx.GetRemainBufferSize;
                    
                    var speed = _overallStats[ctx.GetUniqueKeyPerRequest].GetEstimatedBufferSize;
                    
                    // The next chunk is the estimate when it is nonzero and no larger than what
                    // remains, otherwise the remainder, at most 32768. For example, remaining 3000
                    // with estimate 8192 gives 3000, and remaining 50000 gives 8192. A result of 0
                    // falls back to 32768.
                    var bufferSize = (speed != 0 && speed <= remlen) ? speed : (int)Math.Min(remlen, 32768);
                    ctx.InitBuffer(bufferSize == 0 ? 32768 : bufferSize);

                    ctx.OutStream.BeginRead(ctx.Buffer, 0, ctx.Buffer.Length, copyToAsync, ctx);
                }
                else
                {
                    // No more data or past the range: the final speed is logged, and then the
                    // response is closed.
                    ctx.SpeedTester.Stop(); // stop measure performance if are not

                    WriteLog(EventLogEntryType.Warning, string.Format("Server SpeedTester, request: \"{0}\", speed: {1}{2}, interval: {3}",
                                                                ctx.Context.Request.RawUrl,
                                                                ctx.SpeedTester.Speed,
                                                                ctx.SpeedTester.SpeedPostfix,
                                                                ctx.SpeedTester.Interval));
                    Close(ctx);
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                {
                    Close(ctx);
                }
                WriteInfoToLog(string.Format("Server.writerAsync, request: \"{0}\", Exception: {1}, Stack - {2}", ctx != null ? ctx.Context.Request.RawUrl : "Context is undefined", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Covers the whole stream with inclusive bounds; a 1000-byte stream gives Left 0 and Right
        /// 999, and an empty stream gives Right -1.
        /// </summary>
        private void SetRange(IHttpContext context)
        {
            context.Range.Left = 0;
            context.Range.Right = context.OutStream.Length - 1;
        }

        /// <summary>
        /// The overrides only forward to the base class, keeping its behaviour unchanged.
        /// </summary>
        public override Thread Start()
        {
            return base.Start();
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override void Suspend()
        {
            base.Suspend();
        }

        public override void Resume()
        {
            base.Resume();
        }

        /// <summary>
        /// The base disposes the handlers and the remote server first, and the statistics are
        /// disposed last.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _overallStats.Dispose();
        }
    }
}
