/*
 * Defines the contract between the server and its request handlers. A handler receives its
 * environment once through SetEnvironment and is chosen when IsSupported returns true. Process
 * then reads the request from IHttpContext, writes the reply, and signals completion with
 * OnProcessed. The context also carries headers, cookies, byte ranges and the status code, and it
 * raises Closed, Processed and Log events with the argument classes declared here. StatusCodes
 * lists the numeric codes that handlers set and send.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Utils
{
    /// <summary>
    /// A request handler of the service: the first one whose IsSupported is true takes the request
    /// and calls the context's OnProcessed once the reply is in OutStream.
    /// </summary>
    public interface IHandler
    {
        /// <summary>
        /// HandlersManager uses this as its dictionary key, and an equal Name replaces the earlier
        /// handler.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Browse decides from URL.LocalPath alone, without touching the streams.
        /// </summary>
        bool IsSupported(IHttpContext context);
        void Process(IHttpContext context);
        /// <summary>
        /// HandlersManager.Add calls this before storing the handler, so the environment is set
        /// before any request is processed.
        /// </summary>
        void SetEnvironment(IHandlerEnvironment env);
    }

    public interface IHandlerEnvironment
    {
        /// <summary>
        /// The web folder the service serves.
        /// </summary>
        string Directory { get; }
    }

    public interface IHttpContext
    {
        event EventHandler<HandlerEventArgs> Closed;
        event EventHandler<HttpEventArgs> Processed;
        event EventHandler<LogEventArgs> Log;
        /// <summary>
        /// Browse reads both LocalPath, to match the request, and Query, to read its parameters.
        /// </summary>
        Uri URL { get; }
        Stream InStream { get; }
        Stream OutStream { get; set; }
        NameValueCollection RequestHeaders { get; }
        CookieCollection RequestCookies { get; }
        WebHeaderCollection ResponseHeaders { get; }
        CookieCollection ResponseCookies { get; }
        Boundaries Boundaries { get; }
        /// <summary>
        /// The inclusive byte range of OutStream that is sent.
        /// </summary>
        Boundaries Range { get; }
        int StatusCode { get; set; }
        UAParser.ClientInfo BrowserCapabilities { get; }
        bool CanReadOutStream { get; }
        bool InBoundaries { get; }
        long GetRemainBufferSize { get; }
        void SetHandlerContext(object context);
        /// <summary>
        /// Browse calls this from a finally block, so it runs exactly once per request.
        /// </summary>
        void OnProcessed();
        void OnLogging(string message);
        bool OnClosed();
    }

    /// <summary>
    /// Plain mutable fields. As an inclusive range, Left 0 with Right 99 covers 100 bytes.
    /// </summary>
    public class Boundaries
    {
        public long Left;
        public long Right;
    }

    /// <summary>
    /// Carried in HandlerEventArgs.Responsibility. That property is settable, so a Closed
    /// subscriber can change it after construction.
    /// </summary>
    public enum OutPutStreamResponsible
    {
        MustClose,
        Handler
    }

    public class HandlerEventArgs : EventArgs
    {
        public HandlerEventArgs(OutPutStreamResponsible responsibility, object handlerContext)
        {
            Responsibility = responsibility;
            HandlerContext = handlerContext;
        }

        public OutPutStreamResponsible Responsibility { get; set; }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public object HandlerContext { get; private set; }
    }

    public class HttpEventArgs : EventArgs
    {
    }

    public class LogEventArgs : EventArgs
    {
        /// <summary>
        /// Entries created without a type default to Information.
        /// </summary>
        public LogEventArgs(string message) : this(message, EventLogEntryType.Information)
        {
        }

        public LogEventArgs(string message, EventLogEntryType logType)
        {
            Message = message;
            LogType = logType;
        }

        public string Message { get; private set; }

        public EventLogEntryType LogType { get; private set; }
    }

    /// <summary>
    /// Plain int constants, so they can be assigned to StatusCode or passed straight to reply
    /// helpers. Browse uses 200, 400 and 500.
    /// </summary>
    public static class StatusCodes
    {
        public const int Status200OK = 200;
        public const int Status206PartialContent = 206;
        public const int Status400BadRequest = 400;
        public const int Status401NotAuthorized = 401;
        public const int Status404NotFound = 404;
        public const int Status408RequestTimeout = 408;
        public const int Status456UnrecoverableError = 456;
        public const int Status500InternalServerError = 500;
        public const int Status501NotImplemented = 501;
        public const int Status503ServiceUnavailable = 503;
    }
}
