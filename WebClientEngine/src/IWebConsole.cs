/*
 * Declares a console contract whose members mirror the browser console: logging at several levels,
 * assertions, grouping, counting, timers and profiling. Trailing parameters carry the interop
 * Optional attribute, so late-bound callers may leave them out.
 */
using System.Runtime.InteropServices;

namespace WebClientEngine
{
    public interface IWebConsole
    {
        void assert(bool test, string message, [Optional] object optionalParams);
        void debug(string message, [Optional] object optionalParams);
        void error(string message, [Optional] object optionalParams);
        void info(string message, [Optional] object optionalParams);
        void warn(string message, [Optional] object optionalParams);
        void log(string message, [Optional] object optionalParams);
        void trace();
        bool clear();
        void count(string countTitle);
        bool dir(object value, [Optional] object optionalParams);
        void dirxml(object value);
        void group(string groupTitle);
        void groupCollapsed(string groupTitle);
        /// <summary>
        /// Unlike group and groupCollapsed, the title here is an optional object, not a required
        /// string.
        /// </summary>
        void groupEnd([Optional] object groupTitle);
        bool msIsIndependentlyComposed(object oElementNode);
        bool profile(string reportName);
        bool profileEnd();
        void time(string timerName);
        void timeEnd(string timerName);
    }
}
