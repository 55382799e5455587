/*
 * Serves the browse request: it reads the query string, picks the JSONP callback name and the
 * folder path, and opens the folder inside a HighProcessImpersonation scope through
 * Helpers.StartExplorer. Every outcome is answered through Helpers.JsonpReply with a status code
 * and a JavaScript literal as the body: 400 when the path is missing, 200 when the folder opens,
 * and 500 on failure or on any exception. OnProcessed is signalled from the finally block, so it
 * runs once on every path, including the early return.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using Utils;

namespace HttpService.Handlers
{
    /// <summary>
    /// GET /browse.js?path=folder[&amp;jasonCallback=cb] opens the folder on the desktop of the
    /// logged-on user and answers cb({meta: {code: 200}, result: true}).
    /// </summary>
    public class Browse : IHandler
    {
        private IHandlerEnvironment _env = null;

        public string Name
        {
            get
            {
                // The runtime type name, "Browse", is the key HandlersManager.Add stores this
                // handler under.
                return this.GetType().Name;
            }
        }

        public bool IsSupported(IHttpContext context)
        {
            // An exact, case-sensitive match on LocalPath, which excludes the query, so
            // "/browse.js?path=x" matches and "/Browse.js" does not.
            return context.URL.LocalPath == "/browse.js";
        }

        public void Process(IHttpContext context)
        {
            // Declared outside the try so the catch block can still reply through a callback. It
            // stays empty if parsing throws before the name is chosen.
            string jasonCallback = string.Empty;
            try
            {
                NameValueCollection queryNVC = HttpUtility.ParseQueryString(context.URL.Query);
                // A value that fails Helpers.IsCallbackName is not echoed back. In that case the
                // Helpers.JsonCallback constant, which is also the query key, serves as the
                // function name.
                jasonCallback = Helpers.IsCallbackName(queryNVC[Helpers.JsonCallback]) ? queryNVC[Helpers.JsonCallback] : Helpers.JsonCallback;
                string path = queryNVC["path"];

                if (string.IsNullOrEmpty(path))
                {
                    Helpers.JsonpReply(context, jasonCallback, StatusCodes.Status400BadRequest, @"""The path is missing""");
                    return;
                }

                // The service runs as LocalSystem: the folder is opened with the token of the
                // user's explorer.
                string message = string.Empty;
                bool opened;
                using (HighProcessImpersonation impersonation = new HighProcessImpersonation())
                {
                    // The lambda sets message through a captured local, so it can be read after
                    // the using block. Impersonate returns an object, which the cast unboxes to
                    // bool.
                    opened = (bool)impersonation.Impersonate(() => Helpers.StartExplorer(path, true, 1000, out message));
                }

                if (opened)
                {
                    Helpers.JsonpReply(context, jasonCallback, StatusCodes.Status200OK, "true");
                }
                else
                {
                    // The failure text is escaped and wrapped in quotes so the body stays a valid
                    // JavaScript string literal. For example, a message containing a double quote
                    // is sent with it escaped as \".
                    Helpers.JsonpReply(context, jasonCallback, StatusCodes.Status500InternalServerError, @"""" + HttpUtility.JavaScriptStringEncode(message) + @"""");
                }
            }
            catch (Exception ex)
            {
                // The catch block replies first and then logs, so the client still gets an answer
                // when logging fails.
                Helpers.JsonpReply(context, jasonCallback, StatusCodes.Status500InternalServerError, @"""" + HttpUtility.JavaScriptStringEncode(ex.Message) + @"""");
                context.OnLogging(ex.Message);
            }
            finally
            {
                context.OnProcessed();
            }
        }

        /// <summary>
        /// HandlersManager.Add calls this before storing the handler.
        /// </summary>
        public void SetEnvironment(IHandlerEnvironment env)
        {
            _env = env;
        }
    }
}
