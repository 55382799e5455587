/*
 * Gives scripts in a hosted Windows Forms control an XMLHttpRequest object over COM, backed by
 * HttpWebRequest. A script calls open, which resolves the URL against Session.Instance.Host,
 * builds the request and copies the session cookies into it; it may then call setRequestHeader,
 * and then send. send either runs one blocking request or starts a chain of Begin/End callbacks
 * that write the payload and read the response into _responseText. Both paths end with _readyState
 * at COMPLETED, cookies merged back into the shared session, and the script handlers fired through
 * Helpers.Invoke on the host control. Handlers live in one ScriptEventDelegate that is dropped
 * after each request, so a script must register them again for the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Utils;

namespace WebClientEngine
{
    /// <summary>
    /// Implements javascript XMLHttpRequest object
    /// 
    /// XMLHttpRequest - popular triger/handler model with events, thus this object sends client events to 
    /// script host and recieves commands with callback events
    /// 
    /// </summary>
    /// 
    [System.Runtime.InteropServices.ComVisible(true), 
     System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class XMLHttpRequest : Marshaler, IXMLHttpRequest, IDisposable
    {
        /// <summary>
        /// The numeric values 0 to 4 are what readyState returns to script. open moves to LOADING,
        /// send moves to LOADED, and every success or failure path moves to COMPLETED. INTERACTIVE
        /// is only ever tested, by the header getters, and is never assigned in this class.
        /// </summary>
        internal enum ReadyState
        { 
            UNINITIALIZED, 
            LOADING, 
            LOADED, 
            INTERACTIVE, 
            COMPLETED 
        };

        /// <summary>
        /// Shared object that Instance builds on its first call. Once it exists, the host control
        /// passed to later Instance calls is ignored.
        /// </summary>
        static XMLHttpRequest _instance = null;

        /// <summary>
        /// Request built by open and used by setRequestHeader, send and the async callbacks. It is
        /// set back to null when the request finishes or fails, so abort after that point does
        /// nothing.
        /// </summary>
        private HttpWebRequest _request = null;
        /// <summary>
        /// Handler store keyed by event name and created on first registration. At the end of each
        /// request it is handed off and disposed, so handlers last for one request only.
        /// </summary>
        private ScriptEventDelegate _scriptEvents = null;
        /// <summary>
        /// Set in open from its async argument; it decides whether send blocks until the response
        /// has been read.
        /// </summary>
        private bool _isAsync = true;
        /// <summary>
        /// Headers of the last response read, including an error response. It stays null from open
        /// until a response arrives.
        /// </summary>
        private WebHeaderCollection _allresponseheaders = null;
        /// <summary>
        /// Stays 0 until a response, including an error response, has been read.
        /// </summary>
        private int _statuscode = 0;
        private string _statustext = null;
        /// <summary>
        /// Collects the decoded body. open empties it, response and readAsync append to it, and
        /// Dispose sets it to null.
        /// </summary>
        private StringBuilder _responseText = new StringBuilder();
        /// <summary>
        /// Held as an int so readyState can return it as is; every state check compares it with a
        /// ReadyState value.
        /// </summary>
        private int _readyState = (int)ReadyState.UNINITIALIZED;
        private bool _withCredentials = false;
        /// <summary>
        /// Control passed to Helpers.Invoke whenever script handlers are fired.
        /// </summary>
        private Control _host = null;


        /// <summary>
        /// Only records the host; no request exists until open is called.
        /// </summary>
        public XMLHttpRequest(Control scriptHost)
        { 
            _host = scriptHost;
        }
        /// <summary>
        /// Runs Dispose when the object is collected, which aborts any request still held.
        /// </summary>
        ~XMLHttpRequest()
        {
            Dispose();
        }

        public static XMLHttpRequest Instance(Control scriptHost)
        {
	        if (_instance == null)
            {
		        // NB: may not work due to threads
		        _instance = new XMLHttpRequest(scriptHost);
	        }
	        return _instance;
        }


        #region IXMLHttpRequest members

        /// <summary>
        /// Factory for script. It returns a new, separate object that shares only this one's host
        /// control, with no handlers, no request and no response state.
        /// </summary>
        public XMLHttpRequest constructor()
        {

            // Trim the working set of the current process before creating a new instance.
            
            Utils.Interop.Win32API.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            // Forces a full collection after the working-set trim. This happens on every call, so
            // each new object costs a collection.
            System.GC.Collect(100, System.GCCollectionMode.Forced);
            return new XMLHttpRequest(_host);
        }

        // Event handler attribute, triggered by single event defined in XMLHttpRequestEventTarget
        public object onreadystatechange
        {
            // Returns null when no handler has ever been stored, without creating the store.
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("onreadystatechange");
                }
                return null;
            }
            set
            {
                // The store is created lazily, so assigning any value, even null, builds it.
                if (_scriptEvents == null)
                {
                    _scriptEvents= new ScriptEventDelegate();
                }
                // A non-null value is stored under the event name. Assigning null removes that
                // name's handler, which is how script clears it.
                if (value != null)
                {
                    _scriptEvents.Add("onreadystatechange", value);// assuming this is jscript function
                    return;
                }
                _scriptEvents.Remove("onreadystatechange");
            }
        }
        /// <summary>
        /// Fired from the WebException catch blocks when the status is Timeout, with the exception
        /// message as the single argument.
        /// </summary>
        public object ontimeout
        {
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("ontimeout");
                }
                return null;
            }

            set
            {
                if (_scriptEvents == null)
                {
                    _scriptEvents = new ScriptEventDelegate();
                }
                if (value != null)
                {
                    _scriptEvents.Add("ontimeout", value);// assuming this is jscript function
                    return;
                }
                _scriptEvents.Remove("ontimeout");
            }
        }
        public object onprogress
        {
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("onprogress");
                }
                return null;
            }
            set
            {
                if (_scriptEvents == null)
                {
                    _scriptEvents = new ScriptEventDelegate();
                }
                if (value != null)
                {
                    _scriptEvents.Add("onprogress", value);// assuming this is jscript function
                    return;
                }
                _scriptEvents.Remove("onprogress");
            }
        }
        /// <summary>
        /// Fired after onreadystatechange when a request completes, and also at the end of both
        /// failure handlers. Script therefore gets it whether or not the request succeeded.
        /// </summary>
        public object onload 
        {
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("onload");
                }
                return null;
            }
            
            set
            {
                if (_scriptEvents == null)
                {
                    _scriptEvents = new ScriptEventDelegate();
                }
                if (value != null)
                {
                    _scriptEvents.Add("onload", value);// assuming this is jscript function
                    return;
                }
                _scriptEvents.Remove("onload");
            }
        }
        /// <summary>
        /// Fired with the exception message for failures other than a timeout or a cancel. It also
        /// fires when a header getter fails.
        /// </summary>
        public object onerror 
        {
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("onerror");
                }
                return null;
            }
            set
            {
                if (_scriptEvents == null)
                {
                    _scriptEvents = new ScriptEventDelegate();
                }
                if (value != null)
                {
                    _scriptEvents.Add("onerror", value);// assuming this is jscript function
                    return;
                }
                _scriptEvents.Remove("onerror");
            }
        }
        /// <summary>
        /// Fired when a WebException carries status RequestCanceled, which is what
        /// HttpWebRequest.Abort produces for a pending request.
        /// </summary>
        public object onabort
        {
            get
            {
                if (_scriptEvents != null)
                {
                    return _scriptEvents.Get("onabort");
                }
                return null;
            }
            set
            {
                if (_scriptEvents == null)
                {
                    _scriptEvents = new ScriptEventDelegate();
                }
                if (value != null)
                {
                    _scriptEvents.Add("onabort", value);// assuming this is jscript function
                    return;
                }

                _scriptEvents.Remove("onabort");
            }
        }

        /// <summary>
        /// Readable only at COMPLETED. After a failure that brought no response it still reads 0,
        /// the value open reset it to.
        /// </summary>
        public int status  
        {
            get 
            { 
                if (_readyState == (int)ReadyState.COMPLETED)
                { 
                    return _statuscode;
                }
                else
                    throw new InvalidOperationException("Getting response status is forbidden at current ReadyState");
            }
        }
        /// <summary>
        /// Follows the same rule as status; it is null after a failure that brought no response.
        /// </summary>
        public string statusText
        {
            get
            {
                if (_readyState == (int)ReadyState.COMPLETED)
                { 
                    return _statustext;
                }
                else
                    throw new InvalidOperationException("Getting response status is forbidden at current ReadyState");
            }
        }
        /// <summary>
        /// Returns the body as a string, not as a parsed document. The state check throws inside
        /// the try, so script gets the general wrapper with the InvalidOperationException as its
        /// inner exception.
        /// </summary>
        public object responseXML 
        { 
            get 
            {
                try
                {
                    if (_readyState == (int)ReadyState.COMPLETED)
                    {
                        return _responseText.ToString();
                    }
                    else
                        throw new InvalidOperationException("Getting response XML is forbidden at current ReadyState");
                }
                catch(Exception e)
                {
                    throw new Exception("Error occurred while retrieving XML response", e);
                }
            }
        }
        public string responseText 
        { 
            get 
            { 
                try 
                {
                    if (_readyState == (int)ReadyState.COMPLETED)
                    {
                        // An empty body is reported as null rather than as an empty string.
                        if (_responseText.Length > 0)
                            return _responseText.ToString();
                        else
                            return null;
                    }
                    else
                        throw new InvalidOperationException("Getting response text is forbidden at current ReadyState");
                }
                catch(Exception e) 
                {
                    throw new Exception("Error occurred while retrieving XML response", e);
                }
            }
        }
        public byte[] responseBody 
        { 
            get 
            {
                try
                {
                    if (_readyState == (int)ReadyState.COMPLETED)
                    {
                        // The bytes are the UTF-8 encoding of the decoded text, not the bytes
                        // received. A body sent in another charset comes back re-encoded, and a
                        // dropped byte order mark does not return.
                        return Encoding.UTF8.GetBytes(_responseText.ToString());
                    }
                    else
                        throw new InvalidOperationException("Getting response body is forbidden at current ReadyState");
                }
                catch (Exception e)
                { 
                    throw new Exception("Error occurred while retrieving XML response", e);
                }
            }
        }
        /// <summary>
        /// Readable in every state, unlike status and the response getters.
        /// </summary>
        public int readyState { get { return _readyState; } }
        public bool withCredentials { get { return _withCredentials; } set { _withCredentials = value; } }

        // Event hander methods

        public void addEventListener(string eventId, object callback)
        {
            if (_scriptEvents == null)
            {
                _scriptEvents = new ScriptEventDelegate();
            }
            // Uses the same store as the on* properties. The request steps fire names such as
            // onload and onreadystatechange, so a listener must be registered under those prefixed
            // names to be called.
            _scriptEvents.Add(eventId, callback);
        }
        public void removeEventListener(string eventId, object callback)
        {
            if (_scriptEvents != null)
            {
                // The callback is passed as well, so only that registration is targeted. Nothing
                // happens when no handler was ever stored.
                _scriptEvents.Remove(eventId, callback);
            }
        }
        /// <summary>
        /// Builds the request that setRequestHeader and send then work on. readyState changes only
        /// after the request is fully built, so a failure here leaves it as it was. The exception
        /// is logged and rethrown.
        /// </summary>
        public void open(string method, string url, [System.Runtime.InteropServices.Optional] object async, [System.Runtime.InteropServices.Optional] object username,[System.Runtime.InteropServices.Optional] object password)
        {
            try
            {
                // GetBoolean turns the optional script argument into the flag. A false value makes
                // send block until the whole response has been read.
                _isAsync = GetBoolean(async);
                // When the ALT_USERNAME setting is non-empty, both the user and the password come
                // from settings and the script's credentials are ignored. Both choices test
                // ALT_USERNAME.
                string user = string.IsNullOrEmpty(Properties.Settings.Default.ALT_USERNAME) ? GetString(username) : Properties.Settings.Default.ALT_USERNAME;
                string pswd = string.IsNullOrEmpty(Properties.Settings.Default.ALT_USERNAME) ? GetString(password) : Properties.Settings.Default.ALT_PASSWORD;

                // Logs the user name but shows any non-empty password as three asterisks.
                System.Console.WriteLine(string.Format("XMLHttpRequest.open,  Credentials: user - {0}, pswd - {1}", user, string.IsNullOrEmpty(pswd) ? string.Empty : "***"));
                Helpers.ToConsole("XMLHttpRequest.open,  Credentials: user - {0}, pswd - {1}", user, string.IsNullOrEmpty(pswd) ? string.Empty : "***");

                Uri u = null;

                // Absolute paths only, relative requests get determined in the environment
                if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(Session.Instance.Host))
                    throw new ArgumentNullException("URL must be specified");

                // A relative url such as /data.xml fails the absolute parse and is prefixed with
                // Session.Instance.Host. With a host value H, the request goes to H/data.xml,
                // which is parsed again as absolute.
                if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                {
                    url = Session.Instance.Host + url;
                    Uri.TryCreate(url, UriKind.Absolute, out u);
                }
                // Check scheme and adjust if necessary
                if ((u == null) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                {
                    Uri.TryCreate(Uri.UriSchemeHttp + ":" + url, UriKind.Absolute, out u);
                }

                // The method check ignores case, but _request.Method keeps the spelling the script
                // used.
                if (method == null || (method.ToUpper() != "POST" && method.ToUpper() != "GET" && method.ToUpper() != "PUT" && method.ToUpper() != "DELETE"))
                {
                    // If method is not POST or GET or PUT or DELETE than throw exception
                    throw new ArgumentOutOfRangeException("Method argument type not defined");
                }

                _request = (HttpWebRequest)WebRequest.Create(u);
                // Clearing the proxy sends the request directly. ContentType starts as text/xml
                // and can be replaced through setRequestHeader.
                _request.Proxy = null;
                _request.Method = method;
                _request.ContentType = "text/xml";
                // With no user name the process's default credentials are used; otherwise a
                // NetworkCredential is built from the chosen pair.
                _request.Credentials = string.IsNullOrEmpty(user)?CredentialCache.DefaultCredentials:new NetworkCredential(user, pswd);
                _request.UserAgent = "";
                _request.AllowAutoRedirect = true;
                // Each request gets its own container, filled with the session cookies for the
                // target host. response and asyncResponse take the same lock on the session
                // cookies' SyncRoot when writing cookies back, so these reads and writes never
                // overlap.
                _request.CookieContainer = new CookieContainer();
                lock (Session.Instance.Cookies.SyncRoot)
                {
                    _request.CookieContainer.Add(Session.Instance.GetCookies(u.Host));
                    System.Console.WriteLine(string.Format("XMLHttpRequest.open,  Cookies - {0}", Session.Instance.ToString()));// test only
                    Helpers.ToConsole("XMLHttpRequest.open,  Cookies - {0}", Session.Instance.ToString());// test only
                }
                // Set proper state; the status, headers and text of an earlier request are dropped
                _readyState = (int)ReadyState.LOADING;
                _responseText.Length = 0;
                _statuscode = 0; _statustext = null; _allresponseheaders = null;

                System.Console.WriteLine(string.Format("XMLHttpRequest.Open - {0}", u.OriginalString)); 
                Helpers.ToConsole("XMLHttpRequest.Open - {0}", u.OriginalString);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.Open, Exception: {0}, Stack: {1}", e.Message, e.StackTrace));
                Helpers.ToConsole("XMLHttpRequest.Open, Exception: {0}, Stack: {1}", e.Message, e.StackTrace);
                // Rethrown so the script sees the failure; open fires no handler.
                throw e;
            }
            finally
            {
                // Cleanup
                ReleaseComObject(async);
                // The optional arguments are released in finally, whether open succeeded or threw.
                ReleaseComObject(username);
                ReleaseComObject(password);
            }
        }

        /// <summary>
        /// Requires LOADING, meaning a successful open with no send since. The state moves to
        /// LOADED before the request is dispatched, so a second send throws.
        /// </summary>
        public void send([System.Runtime.InteropServices.Optional] object payload)
        {
            try
            {
                if (_readyState != (int)ReadyState.LOADING)
                    throw new InvalidOperationException("Sending a message is not allowed at this ReadyState");

                // An empty payload counts as none, so no body is written and the request goes
                // straight to the response.
                string stringPayload = GetString(payload);

                if (string.IsNullOrEmpty(stringPayload))
                    stringPayload = null;

                // Adjust readystate 
                _readyState = (int)ReadyState.LOADED;

                System.Console.WriteLine(string.Format("XMLHttpRequest.sendRequest - {0}, In", _request.RequestUri.OriginalString));
                Helpers.ToConsole("XMLHttpRequest.sendRequest - {0}, In", _request.RequestUri.OriginalString);

                // The sync path returns only after the response has been read and the handlers
                // passed to Helpers.Invoke. The async path returns as soon as the first Begin call
                // is queued.
                if (_isAsync == false)
                {
                    sendRequest(stringPayload);
                }
                else
                {
                    sendAsyncRequest(stringPayload);
                }
            }
            finally
            {
                // The payload is released in every case, including when the state check throws.
                // That exception reaches the caller because send has no catch.
                ReleaseComObject(payload);
            }
        }

        /// <summary>
        /// Cancels the pending request; the waiting callback then gets a WebException with status
        /// RequestCanceled, which fires onabort. Once the request has completed, _request is null
        /// and nothing happens. Exceptions from Abort are swallowed.
        /// </summary>
        public void abort()
        {
            try
            {
                if (_request != null)
                    _request.Abort();
            }
            catch 
            { }
        }

        /// <summary>
        /// Valid only between open and send.
        /// </summary>
        public void setRequestHeader(string header, string value)
        {
            try
            {
                // Must follow open and precede send methods
                if (_readyState != (int)ReadyState.LOADING)
                    throw new InvalidOperationException("Setting request headers is not allowed at this ReadyState");

                // Names are lowered and then title-cased, so content-type and CONTENT-TYPE both
                // become Content-Type and match a case. The listed names are restricted in
                // HttpWebRequest and must be set through its properties, because Headers.Add
                // rejects them.
                switch (System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(header.ToLowerInvariant()))
                {
                    case "Accept":
                        _request.Accept = value;
                        break;
                    case "Connection":
                        _request.Connection = value;
                        break;
                    case "Content-Length":
                        // A non-numeric value throws FormatException, which reaches the script
                        // wrapped like every other failure here.
                        _request.ContentLength = Convert.ToInt32(value);
                        break;
                    case "Content-Type":
                        _request.ContentType = value;
                        break;
                    case "Expect":
                        _request.Expect = value;
                        break;
                    // Date, Host and Range are refused with an exception rather than set.
                    case "Date":
                        throw new Exception("These headers are set by the system");
                    case "Host":
                        throw new Exception("These headers are set by the system");
                    case "If-Modified-Since":
                        // Parsed with the invariant culture, so the result does not depend on the
                        // machine's regional settings.
                        _request.IfModifiedSince = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "Range":
                        throw new Exception("This header is set with AddRange");
                    case "Referer":
                        _request.Referer = value;
                        break;
                    case "Transfer-Encoding":
                        _request.TransferEncoding = value;
                        break;
                    case "User-Agent":
                        _request.UserAgent = value;
                        break;
                    default:
                        // Any other header is added under the name as given, not the title-cased
                        // form.
                        _request.Headers.Add(header, value);
                        break;
                }
            }
            catch (Exception e)
            {
                // Every failure is rethrown wrapped in a general Exception, including the state
                // check and the NullReferenceException from a null header name.
                throw new Exception("Error occurred while setting request headers", e);
            }
        }

        /// <summary>
        /// Available from LOADED onward. Before a response has arrived it returns an empty string.
        /// </summary>
        public string getAllResponseHeaders()
        {
            try
            {
                if (_readyState == (int)ReadyState.LOADED || _readyState == (int)ReadyState.INTERACTIVE || _readyState == (int)ReadyState.COMPLETED)
                {
                    // ToByteArray gives the raw Name: value lines separated by CRLF and ending
                    // with a blank line. They are decoded here as UTF-8.
                    if (_allresponseheaders != null)
                        return Encoding.UTF8.GetString(_allresponseheaders.ToByteArray());
                    else
                        return string.Empty;
                }
                else
                    throw new InvalidOperationException("Getting Response Headers forbidden at current ReadyState");
            }
            catch (WebException e)
            {
                // Timeout, cancel and other statuses map to ontimeout, onabort and onerror, as in
                // webExceptionHandler, but this path uses the live handler store.
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("ontimeout", new object[] { e.Message }); return null; }));
                }
                else if (e.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onabort", new object[] { e.Message }); return null; }));
                }
                else
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onerror", new object[] { e.Message }); return null; }));
                }
            }
            catch (Exception e)
            {
                // Any other failure fires onerror instead of throwing, including the state check
                // above, and the method returns an empty string.
                if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onerror", new object[] { e.Message }); return null; }));
            }
            return "";
        }

        /// <summary>
        /// Follows the same state rule and error handling as getAllResponseHeaders.
        /// WebHeaderCollection.Get returns null for a header the response did not carry, while no
        /// response at all gives an empty string.
        /// </summary>
        public string getResponseHeader(string header)
        {
            try
            {
                if (_readyState == (int)ReadyState.LOADED || _readyState == (int)ReadyState.INTERACTIVE || _readyState == (int)ReadyState.COMPLETED)
                {
                    if (_allresponseheaders != null)
                        return _allresponseheaders.Get(header);
                    else
                        return string.Empty;
                }
                else
                    throw new InvalidOperationException("Getting Response Headers forbidden at current ReadyState");
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("ontimeout", new object[] { e.Message }); return null; }));
                }
                else if (e.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onabort", new object[] { e.Message }); return null; }));
                }
                else
                {
                    if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onerror", new object[] { e.Message }); return null; }));
                }
            }
            catch (Exception e)
            {
                if (_scriptEvents != null) Helpers.Invoke(_host, new Invoker(() => { _scriptEvents.TriggerEvent("onerror", new object[] { e.Message }); return null; }));
            }
            // Reached only after a handled failure; script gets an empty string.
            return "";
        }

        /// <summary>
        /// The response is always read as text, so there is no type to override.
        /// </summary>
        public void overrideMimeType(string mime)
        {
        }

        /// <summary>
        /// Calls the callbacks registered for the event type.
        /// </summary>
        public bool dispatchEvent(string type)
        {
            // Fires the callbacks stored under exactly this name, with no arguments. It returns
            // true whether or not any were stored.
            if (_scriptEvents != null)
            {
                _scriptEvents.TriggerEvent(type, null);
            }
            return true;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Drops the handlers, aborts any held request and lets go of the host; the finalizer also
        /// runs it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                cleanupEvents();
                _isAsync = true;
                _responseText =null;
                _readyState = (int)ReadyState.UNINITIALIZED;
            }
            catch { }
            // Kept in its own try so the abort still runs if releasing the handlers threw.
            try
            {
                if (_request != null)
                {
                    _request.Abort();
                    _request = null;
                }
            }
            catch { }
            _host = null;
        }

        #endregion

        // Sends the request synchronously and reads the response
        private void sendRequest(string payload)
        {
           
            try
            {
                // The body is written only for non-GET methods with a non-empty payload. The
                // writer is disposed before GetResponse, because the request stream must be closed
                // before the response is asked for.
                if (_request.Method != "GET" && !string.IsNullOrEmpty(payload))
                {
                     // Write request data to the server
                    using (StreamWriter streamWriter = new StreamWriter(_request.GetRequestStream()))
                    {
                        streamWriter.Write(payload);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                // GetResponse throws WebException for HTTP error statuses as well as for network
                // failures. Those go to webExceptionHandler, which still reads any response that
                // came with the error.
                using (HttpWebResponse rs = (HttpWebResponse)_request.GetResponse())
                {
                    response(rs);
                }
                // Set before the handlers fire, so status and responseText answer inside them.
                _readyState = (int)ReadyState.COMPLETED;

                if (_scriptEvents != null)
                {
                    // Fires onreadystatechange and then onload, both without arguments, through
                    // Helpers.Invoke on the host control.
                    Helpers.Invoke(_host, new Invoker(
                        () => { _scriptEvents.TriggerEvent("onreadystatechange", null); _scriptEvents.TriggerEvent("onload", null); return null; }));
                }
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.sendRequest, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.sendRequest, WebException {0}", e.Message);
                webExceptionHandler(e);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.sendRequest, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.sendRequest, Exception {0}", e.Message);
                exceptionHandler(e);
            }
            finally
            {
                // Runs on success and failure alike. The request is dropped and the handler store
                // disposed, so nothing registered for this request carries over to the next.
                _request = null;
                cleanupEvents();
            }
        }

        /// <summary>
        /// Used by both the sync path and webExceptionHandler. It copies cookies back into the
        /// session, records the status and headers, and appends the whole body. The StreamReader
        /// reads UTF-8 unless the body starts with a byte order mark, which it detects and drops.
        /// </summary>
        private void response(HttpWebResponse rs)
        {
            // Response Cookies
            lock (Session.Instance.Cookies.SyncRoot)
            {
                // Adds both the cookies the response carried and those the request's container now
                // holds for the request URI.
                Session.Instance.Cookies.Add(rs.Cookies);
                // Request filled Cookies
                Session.Instance.Cookies.Add(_request.CookieContainer.GetCookies(_request.RequestUri));
                System.Console.WriteLine(string.Format("XMLHttpRequest.sendRequest,  Cookies - {0}", Session.Instance.ToString()));
                Helpers.ToConsole("XMLHttpRequest.sendRequest,  Cookies - {0}", Session.Instance.ToString());
            }

            //Retrieve combined status from the XMLHttpRequest instance
            _statuscode = (int)rs.StatusCode;
            _statustext = rs.StatusDescription;
            _allresponseheaders = rs.Headers;
            
            using (StreamReader ss = new StreamReader(rs.GetResponseStream()))
            {
                // Appends rather than replaces; open is what empties the builder between requests.
                _responseText.Append(ss.ReadToEnd());
            }

            System.Console.WriteLine(string.Format("XMLHttpRequest.sendRequest - {0}, result Length - {1}, Out", rs.ResponseUri.OriginalString, _responseText.ToString().Length));
            Helpers.ToConsole("XMLHttpRequest.sendRequest - {0}, result Length - {1}, Out", rs.ResponseUri.OriginalString, _responseText.ToString().Length);
        }

        /// <summary>
        /// Starts one of two callback chains. With a body the chain runs request stream, copy, then
        /// response; without one it goes straight to the response. Failures in the Begin calls
        /// themselves are handled here, on the caller's thread.
        /// </summary>
        private void sendAsyncRequest(string payload)
        {
            RequestContext rq;
            ResponseContext rs;
            try
            {
                if (_request.Method != "GET" && payload != null)
                {
                    rq = new RequestContext();
                    // The payload is encoded as UTF-8 into a MemoryStream, which the copy chain
                    // reads in pieces the size of the buffer.
                    rq.InStream = new MemoryStream(Encoding.UTF8.GetBytes(payload));
                    _request.BeginGetRequestStream(new AsyncCallback(asyncRequest), rq);
                }
                else // Asynchronious GET
                {
                    rs = new ResponseContext();
                    _request.BeginGetResponse(new AsyncCallback(asyncResponse), rs);

                }
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.sendAsyncRequest, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.sendAsyncRequest, WebException {0}", e.Message); 
                webExceptionHandler(e);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.sendAsyncRequest, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.sendAsyncRequest, Exception {0}", e.Message); 
                exceptionHandler(e);
            }
        }

        /// <summary>
        /// First step of the body chain. It takes the request stream and starts the first read of
        /// the payload into rq.Buffer; the chain continues in copyToAsync.
        /// </summary>
        private void asyncRequest(IAsyncResult rs)
        {
            RequestContext rq = null;
            try
            {
                rq = (RequestContext)rs.AsyncState;
                rq.OutStream=_request.EndGetRequestStream(rs);
                // Otherwize copy from client
                rq.InStream.BeginRead(rq.Buffer, 0, rq.Buffer.Length, new AsyncCallback(copyToAsync), rq);
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.asyncRequest, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.asyncRequest, WebException {0}", e.Message); 
                webExceptionHandler(e);
                // Both streams are closed on failure. The null checks cover a failure that came
                // before OutStream was obtained.
                if(rq != null && rq.OutStream!=null)
                    rq.OutStream.Close();
                if (rq != null && rq.InStream != null )
                    rq.InStream.Close();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.asyncRequest, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.asyncRequest, Exception {0}", e.Message); 
                exceptionHandler(e);
                if (rq != null && rq.OutStream != null)
                    rq.OutStream.Close();
                if (rq != null && rq.InStream != null)
                    rq.InStream.Close();
            }
        }

        /// <summary>
        /// Called after each write. It loops back through copyToAsync while payload bytes remain,
        /// then closes both streams and asks for the response. With a 4096-byte buffer, a
        /// 10000-byte payload takes reads of 4096, 4096 and 1808 before Position reaches Length.
        /// </summary>
        private void writerAsync(IAsyncResult rs)
        {
            RequestContext rq = null;
            try
            {
                rq = (RequestContext)rs.AsyncState;
                rq.OutStream.EndWrite(rs);
                if (rq.InStream.Position < rq.InStream.Length)
                {
                    rq.CleanupBuffer();
                    rq.InStream.BeginRead(rq.Buffer, 0, rq.Buffer.Length, new AsyncCallback(copyToAsync), rq);
                    return;
                }
                // Closing the request stream before BeginGetResponse is what lets HttpWebRequest
                // finish sending the body.
                rq.InStream.Close(); rq.OutStream.Flush(); rq.OutStream.Close();

                // A fresh ResponseContext starts the same response chain that the GET path uses.
                ResponseContext rs_ = new ResponseContext();
                _request.BeginGetResponse(new AsyncCallback(asyncResponse), rs_);
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.writerAsync, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.writerAsync, WebException {0}", e.Message);                
                webExceptionHandler(e);
                if (rq != null)
                {
                    rq.OutStream.Close();
                    rq.InStream.Close();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.writerAsync, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.writerAsync, Exception {0}", e.Message);                
                exceptionHandler(e);
                if (rq != null)
                {
                    rq.OutStream.Close();
                    rq.InStream.Close();
                }
            }
        }

        /// <summary>
        /// Writes exactly the len bytes just read, so a short final read sends no leftover buffer
        /// bytes. writerAsync normally detects the end of the payload through the stream position,
        /// so this zero-byte branch only logs and returns without asking for a response.
        /// </summary>
        private void copyToAsync(IAsyncResult rs)
        {
            RequestContext rq = null;
            int len =0;
            try
            {
                rq = (RequestContext)rs.AsyncState;
                // EndRead returns how many payload bytes were placed in rq.Buffer.
                len = rq.InStream.EndRead(rs);
                if (len > 0)
                {
                    rq.OutStream.BeginWrite(rq.Buffer, 0, len, new AsyncCallback(writerAsync), rq);
                    return;
                }
                System.Console.WriteLine(string.Format("XMLHttpRequest.copyToAsync, Out", len));
                Helpers.ToConsole("XMLHttpRequest.copyToAsync, Out", len);            
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.copyToAsync, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.copyToAsync, WebException {0}", e.Message);                
                webExceptionHandler(e);
                if (rq != null) 
                { 
                    rq.OutStream.Close(); 
                    rq.InStream.Close(); 
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.copyToAsync, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.copyToAsync, Exception {0}", e.Message);                
                exceptionHandler(e);
                if (rq != null) 
                { 
                    rq.OutStream.Close(); 
                    rq.InStream.Close(); 
                }
            }
        }

        /// <summary>
        /// EndGetResponse throws WebException for HTTP error statuses, which sends them through
        /// webExceptionHandler with the response attached. On success, cookies go back to the
        /// session under the same lock open uses, and the body is then read piece by piece in
        /// readAsync.
        /// </summary>
        private void asyncResponse(IAsyncResult rs)
        {
            ResponseContext rc = null;
            try
            {
                rc = (ResponseContext)rs.AsyncState;
                rc.Response=(HttpWebResponse)_request.EndGetResponse(rs);
                
                // Response Cookies
                lock (Session.Instance.Cookies.SyncRoot)
                {
                    Session.Instance.Cookies.Add(rc.Response.Cookies);
                    // Request filled Cookies
                    Session.Instance.Cookies.Add(_request.CookieContainer.GetCookies(_request.RequestUri));
                    System.Console.WriteLine(string.Format("XMLHttpRequest.asyncResponse,  Cookies - {0}", Session.Instance.ToString()));
                    Helpers.ToConsole("XMLHttpRequest.asyncResponse,  Cookies - {0}", Session.Instance.ToString());
                }

                rc.InStream = rc.Response.GetResponseStream();
                rc.InStream.BeginRead(rc.Buffer, 0, rc.Buffer.Length, new AsyncCallback(readAsync), rc);
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.asyncResponse, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.asyncResponse, WebException {0}", e.Message);                
                webExceptionHandler(e);
                // rc.InStream and rc.Response are closed only if they were obtained before the
                // failure.
                if (rc != null)
                {
                    if (rc.InStream != null)
                        rc.InStream.Close();
                    if (rc.Response != null)
                        rc.Response.Close();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.asyncResponse, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.asyncResponse, Exception {0}", e.Message);                
                exceptionHandler(e);
                if (rc != null)
                {
                    if (rc.InStream != null)
                        rc.InStream.Close();
                    if (rc.Response != null)
                        rc.Response.Close();
                }
            }
        }

        /// <summary>
        /// Loops until a zero-byte read marks the end of the body, appending decoded text each
        /// time. Only then are the status and headers recorded and the state set to COMPLETED.
        /// </summary>
        private void readAsync(IAsyncResult rs)
        {
            ResponseContext rc=null;
            int len=0;
            
            try
            {
                rc = (ResponseContext)rs.AsyncState;
                len = rc.InStream.EndRead(rs);
                if (len > 0)
                {
                    // The array is sized by UTF8.GetMaxCharCount, the most characters len bytes
                    // can decode to; for len 4096 that is 4097. Only the count that GetChars
                    // reports is appended.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(len)];
                    _responseText.Append(chars, 0, rc.Decoder.GetChars(rc.Buffer, 0, len, chars, 0));
                    rc.CleanupBuffer();
                    rc.InStream.BeginRead(rc.Buffer, 0, rc.Buffer.Length, new AsyncCallback(readAsync), rc); 
                    return;
                }
                // A byte order mark is dropped, as the synchronous reader drops it
                if (_responseText.Length > 0 && _responseText[0] == '\uFEFF')
                    _responseText.Remove(0, 1);
                _statuscode = (int)rc.Response.StatusCode;
                _statustext = rc.Response.StatusDescription;
                _allresponseheaders = rc.Response.Headers;
                System.Console.WriteLine(string.Format("XMLHttpRequest.readAsync - {0}, result Length - {1}, Out", rc.Response.ResponseUri.OriginalString, _responseText.ToString().Length));
                Helpers.ToConsole("XMLHttpRequest.readAsync - {0}, result Length - {1}, Out", rc.Response.ResponseUri.OriginalString, _responseText.ToString().Length);
                // COMPLETED is set after the status, headers and text, so handlers see a finished
                // response.
                _readyState = (int)ReadyState.COMPLETED;

                // Handlers are detached before they run. A handler that calls open and registers
                // new handlers therefore keeps them; the Dispose that follows disposes only the
                // detached store.
                ScriptEventDelegate events = detachEvents();
                if (events != null)
                {
                    Helpers.Invoke(_host, new Invoker(
                        () => { events.TriggerEvent("onreadystatechange", null); events.TriggerEvent("onload", null); return null; }));
                    events.Dispose();
                }
                // The response is closed only after the handlers have been handed over.
                rc.InStream.Close(); rc.Response.Close();
            }
            catch (WebException e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.readAsync, WebException {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.readAsync, WebException {0}", e.Message);
                webExceptionHandler(e);
                if (rc != null) 
                {
                    rc.InStream.Close(); 
                    rc.Response.Close(); 
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("XMLHttpRequest.readAsync, Exception {0}", e.Message));
                Helpers.ToConsole("XMLHttpRequest.readAsync, Exception {0}", e.Message);                
                exceptionHandler(e);
                if (rc != null) 
                {
                    rc.InStream.Close(); 
                    rc.Response.Close();
                }
            }
        }

        /// <summary>
        /// Common end for failed requests on both paths. The status-specific event fires first with
        /// the message, then onreadystatechange and onload fire with false as their argument.
        /// </summary>
        private void webExceptionHandler(WebException e)
        {
            // An error status still carries a response: its status, headers and text reach the script
            using (HttpWebResponse rs = e.Response as HttpWebResponse)
            {
                // A 404 from GetResponse, for example, arrives here with a response, so status
                // reads 404 and responseText holds the error page.
                if (rs != null)
                {
                    response(rs);
                }
            }
            _readyState = (int)ReadyState.COMPLETED;

            ScriptEventDelegate events = detachEvents();
            if (e.Status == WebExceptionStatus.Timeout)
            {
                if (events != null) Helpers.Invoke(_host, new Invoker(() => { events.TriggerEvent("ontimeout", new object[] { e.Message }); return null; }));
            }
            else if (e.Status == WebExceptionStatus.RequestCanceled)
            {
                if (events != null) Helpers.Invoke(_host, new Invoker(() => { events.TriggerEvent("onabort", new object[] { e.Message }); return null; }));
            }
            else
            {
                if (events != null) Helpers.Invoke(_host, new Invoker(() => { events.TriggerEvent("onerror", new object[] { e.Message }); return null; }));
            }
            if (events != null)
            {
                Helpers.Invoke(_host, new Invoker(() => { events.TriggerEvent("onreadystatechange", false); events.TriggerEvent("onload", false); return null; }));
                // The detached store is disposed after both invocations were handed over and is
                // not reused.
                events.Dispose();
            }
        }

        /// <summary>
        /// Handles failures that are not WebExceptions. status stays at the value open reset it to,
        /// and onerror, onreadystatechange and onload fire in that order.
        /// </summary>
        private void exceptionHandler(Exception e)
        {
            _readyState = (int)ReadyState.COMPLETED;
            ScriptEventDelegate events = detachEvents();
            if (events != null) Helpers.Invoke(_host, new Invoker(() =>
                {
                    events.TriggerEvent("onerror", new object[] { e.Message });
                    events.TriggerEvent("onreadystatechange", null);
                    events.TriggerEvent("onload", null);
                    return null;
                }));
            if (events != null) events.Dispose();
        }

        /// <summary>
        /// Disposes and forgets the live store. The sync path and Dispose use it, whereas
        /// detachEvents hands the store to its caller instead.
        /// </summary>
        private void cleanupEvents()
        {
            // Cleanup
            if (_scriptEvents != null)
            {
                _scriptEvents.Dispose();
                _scriptEvents = null;
            }
        }

        /// <summary>
        /// A finished or failed request lets go of its handlers before they run, so that they may open and send the next one
        /// </summary>
        private ScriptEventDelegate detachEvents()
        {
            ScriptEventDelegate events = _scriptEvents;
            _scriptEvents = null;
            // The finished request is dropped as well, so abort afterwards does nothing and open
            // builds a new request.
            _request = null;
            return events;
        }
    }
}
