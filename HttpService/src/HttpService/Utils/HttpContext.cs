/*
 * Wraps one HttpListenerContext for request handlers, reading request data straight from the
 * listener and keeping its own response headers, cookies, output stream and byte range. The output
 * stream and the range work together: setting OutStream resets the range to the whole stream, and
 * the helper properties compare the stream's position with that range to tell how much is left to
 * send. Closed, Processed and Log are raised only through OnClosed, OnProcessed and OnLogging, and
 * OnClosed lets Closed subscribers decide whether the caller still has to close the output stream.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using Utils;

namespace HttpService.Utils
{
    class HttpContext : IHttpContext, IDisposable
    {
        event EventHandler<HandlerEventArgs> closed;
        event EventHandler<HttpEventArgs> processed;
        event EventHandler<LogEventArgs> log;

        HttpListenerContext _ctx = null;
        WebHeaderCollection _headers = new WebHeaderCollection();
        CookieCollection _cookies = new CookieCollection();
        Stream _outStream = null;
        /// <summary>
        /// Boundaries and Range both return this single instance, so a change made through one
        /// shows in the other.
        /// </summary>
        Boundaries _boundaries = new Boundaries();
        object _handlerContext = null;
        Session _session = null;
        /// <summary>
        /// Created once per instance, so the key stays the same for every read during a request.
        /// </summary>
        Guid _key = Guid.NewGuid();
        SpeedTester _speedTester = new SpeedTester();
        /// <summary>
        /// Default 32 KB working buffer; InitBuffer replaces it with an array of any size.
        /// </summary>
        byte[] _buffer = new byte[32768];

        public HttpContext(HttpListenerContext ctx)
        {
            _ctx = ctx;
            _session = new Session(ctx.Request.Cookies);
        }

        ~HttpContext()
        {
            Dispose();
        }

        public event EventHandler<HandlerEventArgs> Closed
        {
            add { closed += value; }
            remove { closed -= value; }
        }

        public event EventHandler<HttpEventArgs> Processed
        {
            add { processed += value; }
            remove { processed -= value; }
        }

        public event EventHandler<LogEventArgs> Log
        {
            add { log += value; }
            remove { log -= value; }
        }

        public Uri URL
        {
            get
            {
                return _ctx.Request.Url;
            }
        }

        public Stream InStream
        {
            get
            {
                return _ctx.Request.InputStream;
            }
        }

        public Stream OutStream
        {
            get
            {
                return _outStream;
            }
            set
            {
                // Left is set before Length is read, so for a null or non-seekable stream Left
                // becomes 0 while Right keeps its previous value; for a 100-byte stream the range
                // is 0 to 99.
                _outStream = value;
                // The whole stream is sent unless a handler sets Range afterwards.
                try { _boundaries.Left = 0; _boundaries.Right = value.Length - 1; }
                catch { }
            }
        }

        public NameValueCollection RequestHeaders
        {
            get
            {
                return _ctx.Request.Headers;
            }
        }
        public CookieCollection RequestCookies
        {
            get
            {
                return _ctx.Request.Cookies;
            }
        }

        public WebHeaderCollection ResponseHeaders
        {
            get
            {
                return _headers;
            }
        }        

        public CookieCollection ResponseCookies
        {
            get
            {
                return _cookies;
            }
        }

        public Boundaries Boundaries
        {
            get
            {
                return _boundaries;
            }
        }

        /// <summary>
        /// The same object as Boundaries.
        /// </summary>
        public Boundaries Range
        {
            get
            {
                return _boundaries;
            }
        }

        public Session Session
        {
            get
            {
                return _session;
            }
        }

        public Guid GetUniqueKeyPerRequest
        {
            get
            {
                return _key;
            }
        }

        public SpeedTester SpeedTester
        {
            get
            {
                return _speedTester;
            }
        }

        public byte[] Buffer
        {
            get
            {
                return _buffer;
            }
        }

        public void InitBuffer(int size)
        {
            _buffer = new byte[size];
        }

        public int StatusCode
        {
            get
            {
                return _ctx.Response.StatusCode;
            }
            set
            {
                // Written straight to the listener response, with no copy kept here.
                _ctx.Response.StatusCode = value;
            }
        }

        public void SetHandlerContext(object context)
        {
            _handlerContext = context;
        }

        public global::Utils.UAParser.ClientInfo BrowserCapabilities
        {
            get
            {
                // Parses the User-Agent header again on every read; nothing is cached.
                return global::Utils.UAParser.Parser.GetDefault().Parse(_ctx.Request.UserAgent);
            }
        }

        // Events that abstract classes can use to handle execution
        public void OnProcessed()
        {
            if (processed != null)
            {
                processed(this, new HttpEventArgs());
            }
        }

        public void OnLogging(string message)
        {
            if (log != null)
            {
                log(this, new LogEventArgs(message));
            }
        }

        /// <summary>
        /// Returns true when nobody subscribes, and otherwise when no Closed handler changed
        /// Responsibility away from MustClose; handlers also get the object stored by
        /// SetHandlerContext.
        /// </summary>
        public bool OnClosed()
        {
            OutPutStreamResponsible responsibility = OutPutStreamResponsible.MustClose;

            if (closed != null)
            {
                HandlerEventArgs ha = new HandlerEventArgs(responsibility, _handlerContext);
                closed(this, ha);
                responsibility = ha.Responsibility;
            }

            return responsibility == OutPutStreamResponsible.MustClose;
        }

        public HttpListenerContext Context
        {
            get
            {
                return _ctx;
            }
        }

        #region Helper methods

        public bool CanReadOutStream
        {
            get
            {
                // A stream whose Length throws, such as a non-seekable one, still counts as
                // readable because the catch leaves the earlier result.
                bool can = (OutStream != null) && OutStream.CanRead;
                try { can = can && OutStream.Length > 0; }
                catch { }
                return can;
            }
        }

        public bool InBoundaries
        {
            get
            {
                try
                {
                    // With Right at 99, Position 99 gives true and Position 100 gives false; if
                    // Position throws, the catch returns true.
                    return OutStream.Position < Boundaries.Right + 1;
                }
                catch
                {
                    return true;
                }
            }
        }

        public long GetRemainBufferSize
        {
            get
            {
                // With Right at 99 and Position at 40 this gives 60; if the stream throws, the
                // value of Right itself is returned.
                try { return Boundaries.Right + 1 - OutStream.Position; }
                catch { return Boundaries.Right; }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Called from the finalizer as well, so the null checks keep a second call from
            // touching cleared fields; the output stream is not closed here.
            if (_headers != null)
            {
                _headers.Clear();
                _headers = null;
            }
            _cookies = null;
            if (_ctx != null)
            {
                _ctx = null;
            }
        }

        #endregion
    }

    /// <summary>
    /// The session of a request: its cookie is the one the request sent, else a new id.
    /// </summary>
    class Session
    {
        public const string CookieName = "SessionId";

        public Session(CookieCollection requestCookies)
        {
            // The CookieCollection name indexer gives null when the request sent no such cookie,
            // and a new id is then 32 hex digits with no dashes.
            Cookie sent = requestCookies[CookieName];
            Cookie = new Cookie(CookieName, sent != null ? sent.Value : Guid.NewGuid().ToString("N"), "/");
        }

        public Cookie Cookie { get; private set; }
    }
}
