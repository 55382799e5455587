/*
 * Declares an HTTP request object shaped like the browser XMLHttpRequest. Handlers go in through
 * the on* properties or addEventListener, and open takes the method and URL. The response is read
 * back through status, statusText, readyState, headers, and a body exposed as text, an XML object
 * or bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace WebClientEngine
{
    public interface IXMLHttpRequest
    {
        object onreadystatechange { get; set; }
        object ontimeout { get; set; }
        object onprogress { get; set; }
        object onload { get; set; }
        object onerror { get; set; }
        object onabort { get; set; }
        void addEventListener(string eventId, object callback);
        void removeEventListener(string eventId, object callback);
        /// <summary>
        /// The async flag, user and password are optional objects rather than typed parameters, so
        /// callers may omit any of them.
        /// </summary>
        void open(string method, string url, [Optional] object @async, [Optional] object user, [Optional] object password);
        void send([Optional] object payload);
        void abort();
        int status { get; }
        string statusText { get; }
        object responseXML { get; }
        string responseText { get; }
        byte[] responseBody { get; }
        int readyState { get; }
        void setRequestHeader(string header, string value);
        string getAllResponseHeaders();
        string getResponseHeader(string header);
        void overrideMimeType(string mime);
        bool dispatchEvent(string type);
        bool withCredentials { get; set; }
        XMLHttpRequest constructor();
    }
}
