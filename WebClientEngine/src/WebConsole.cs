/*
 * Implements a COM-visible browser-style console that formats messages and writes them through
 * Helpers.ToConsole. Each log-level method builds its text with BuildString, which adds a level
 * prefix and, while a count title is active, a running counter. It then passes the converted
 * optional parameters and releases the COM argument in a finally block. count, groupCollapsed and
 * groupEnd keep per-object state for counter labels and group titles, and Instance returns a
 * lazily created shared object.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Utils;

namespace WebClientEngine
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class WebConsole : Marshaler, IWebConsole, IDisposable
    {
        #region Prefixes
        private const string _warnPrefix = "[WARNING]: ";
        private const string _infoPrefix = "[INFO]: ";
        private const string _debugPrefix = "[DEBUG]: ";
        private const string _errorPrefix = "[ERROR]: ";
        private const string _logPrefix = "[LOG]: ";
        private const string _assertPrefix = "[ASSERT]: ";
        private const string _stackPrefix = "[STACK TRACE]: ";
        /// <summary>
        /// This is the text placed after the counter number, as in "Req3) ".
        /// </summary>
        private const string _counterPrefix = ") ";
        private const string _groupStartPrefix = "<{0}>";
        private const string _groupEndPrefix = "</{0}>";

        /// <summary>
        /// Holds the last title given to groupCollapsed, which groupEnd falls back on. Only one
        /// level is kept, so after opening A and then B, both groupEnd calls print B.
        /// </summary>
        private string _currentGroupTitle = string.Empty;
        private string _currentCountTitle = string.Empty;
        /// <summary>
        /// Advanced by BuildString before it is appended, so the first counted message after a
        /// title switch shows 1.
        /// </summary>
        private Int64 _countIdx = 0;

        #endregion Prefixes
        private static WebConsole instance = null;

        public WebConsole()
        {

        }

        ~WebConsole()
        {
            Dispose();
        }

        public static WebConsole Instance()
        {
            if (instance == null)
            {
                instance = new WebConsole();
            }
            return instance;
        }
        #region IDispose

        public void Dispose()
        {

        }
        #endregion IDispose

        #region IWebConsole

        /// <summary>
        /// Forces a garbage collection and returns the shared instance, which is null if Instance
        /// has not been called yet.
        /// </summary>
        public WebConsole constructor()
        {
            GC.Collect(100, GCCollectionMode.Forced);
            return instance;
        }

        public void assert(bool test, string message, [Optional]object optionalParams)
        {
            // The finally block releases the COM argument even if formatting or writing throws.
            // The message is written only when the test is false.
            try
            {
                if (test == false)
                {
                    Helpers.ToConsole(BuildString(_assertPrefix, message), GetParameters(optionalParams));
                }
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void debug(string message, [Optional]object optionalParams)
        {
            try
            {
                Helpers.ToConsole(BuildString(_debugPrefix, message), GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void error(string message, [Optional]object optionalParams)
        {
            try
            {
                Helpers.ToConsole(BuildString(_errorPrefix, message), GetParameters(optionalParams));
            }
            finally
            {            
                ReleaseComObject(optionalParams);
            }
        }

        public void info(string message, [Optional]object optionalParams)
        {
            try
            {
                Helpers.ToConsole(BuildString(_infoPrefix, message), GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void warn(string message, [Optional]object optionalParams)
        {
            try
            {
                Helpers.ToConsole(BuildString(_warnPrefix, message), GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);              
            }
        }

        public void log(string message, [Optional]object optionalParams)
        {
            try
            {
                 Helpers.ToConsole(BuildString(_logPrefix, message), GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);           
            }
        }

        public void trace()
        {
            // The format text goes in as the prefix with an empty message, so ToConsole receives
            // "'{0}'" with the stack trace in the argument array. This also advances an active
            // counter.
            Helpers.ToConsole(BuildString("[STACK TRACE]: '{0}'", string.Empty), new object[] { Environment.StackTrace });
        }

        public bool clear()
        {
            // Does nothing and reports false.
            return false;
        }

        /// <summary>
        /// Only switches the active title: a new title restarts numbering, while repeating the
        /// current one keeps it running. Nothing is written here. Example: count("A"), two log
        /// calls, count("A") again and one more log produce A1, A2 and A3. A null or empty title
        /// turns counting off.
        /// </summary>
        public void count(string countTitle)
        {
            if (_currentCountTitle != countTitle)
            {
                _currentCountTitle = countTitle;
                _countIdx = 0;
            }
        }

        public void groupCollapsed(string groupTitle)
        {
            _currentGroupTitle = groupTitle; 
            Helpers.ToConsole(_groupStartPrefix, new object[] { groupTitle });
        }

        public void groupEnd([Optional]object groupTitle)
        {
            // When the converted argument is null or empty, the last title from groupCollapsed is
            // used.
            string title = GetString(groupTitle);
            title = string.IsNullOrEmpty(title) ? _currentGroupTitle : title;
            Helpers.ToConsole(_groupEndPrefix, new object[] { title });
        }
        #endregion IWebConsole

        #region Private
        /// <summary>
        /// With count title "Req" active and the counter at 2, BuildString("[LOG]: ", "hi") returns
        /// "[LOG]: Req3) [LOG]: hi", repeating the prefix after the counter. With no title it
        /// returns "[LOG]: hi". Because every call increments _countIdx, every counted message,
        /// trace included, advances the number.
        /// </summary>
        private string BuildString(string prefix, string message)
        {
            StringBuilder builder = new StringBuilder(prefix);
            if(!string.IsNullOrEmpty(_currentCountTitle))
            {
                _countIdx++;
                builder.Append(_currentCountTitle);
                builder.Append(_countIdx.ToString());
                builder.Append(_counterPrefix);
                builder.Append(prefix);
            }
            builder.Append(message);

            return builder.ToString();
        }

        #endregion Private
    }
}
