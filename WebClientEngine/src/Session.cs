using System;
using System.Net;
using System.Text;

namespace WebClientEngine
{
    /// <summary>
    /// The page's session with the service: the host that relative requests go to and the cookies
    /// the service has set, shared by every XMLHttpRequest.
    /// </summary>
    public class Session
    {
        private static Session instance = null;

        private string _host = string.Empty;
        private CookieCollection _cookies = new CookieCollection();

        public static Session Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Session();
                }
                return instance;
            }
        }

        /// <summary>
        /// Base address for relative request URLs, e.g. http://localhost:8080/
        /// </summary>
        public string Host
        {
            get { return _host; }
            set { _host = value ?? string.Empty; }
        }

        /// <summary>
        /// Callers lock Cookies.SyncRoot around their use.
        /// </summary>
        public CookieCollection Cookies
        {
            get { return _cookies; }
        }

        /// <summary>
        /// The cookies whose domain is the given host or one of its parents.
        /// </summary>
        public CookieCollection GetCookies(string host)
        {
            CookieCollection cookies = new CookieCollection();
            foreach (Cookie cookie in _cookies)
            {
                string domain = cookie.Domain.TrimStart('.');
                if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
                {
                    cookies.Add(cookie);
                }
            }
            return cookies;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (Cookie cookie in _cookies)
            {
                builder.AppendFormat("{0}={1}; domain={2}; path={3}; ", cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
            }
            return builder.ToString();
        }
    }
}
