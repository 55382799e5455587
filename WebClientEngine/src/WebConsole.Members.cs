using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Utils;

namespace WebClientEngine
{
    /// <summary>
    /// The IWebConsole members that WebConsole.cs leaves out.
    /// </summary>
    public partial class WebConsole
    {
        /// <summary>
        /// Start times of the running timers, by timer name.
        /// </summary>
        private Dictionary<string, DateTime> _timers = new Dictionary<string, DateTime>();

        /// <summary>
        /// Writes the values of the object's properties (or the value itself) as a log line.
        /// </summary>
        public bool dir(object value, [Optional]object optionalParams)
        {
            try
            {
                Helpers.ToConsole(BuildString(_logPrefix, string.Join(", ", GetParameters(value))), GetParameters(optionalParams));
                return true;
            }
            finally
            {
                ReleaseComObject(value);
                ReleaseComObject(optionalParams);
            }
        }

        public void dirxml(object value)
        {
            try
            {
                Helpers.ToConsole(BuildString(_logPrefix, GetString(value)), new object[0]);
            }
            finally
            {
                ReleaseComObject(value);
            }
        }

        /// <summary>
        /// Same as groupCollapsed: there is no expanded form on the console.
        /// </summary>
        public void group(string groupTitle)
        {
            _currentGroupTitle = groupTitle;
            Helpers.ToConsole(_groupStartPrefix, new object[] { groupTitle });
        }

        /// <summary>
        /// No element is composed independently here.
        /// </summary>
        public bool msIsIndependentlyComposed(object oElementNode)
        {
            ReleaseComObject(oElementNode);
            return false;
        }

        /// <summary>
        /// No profiler runs; like clear, nothing is recorded and the result is false.
        /// </summary>
        public bool profile(string reportName)
        {
            return false;
        }

        public bool profileEnd()
        {
            return false;
        }

        /// <summary>
        /// Starts (or restarts) the timer of that name.
        /// </summary>
        public void time(string timerName)
        {
            lock (_timers)
            {
                _timers[timerName ?? string.Empty] = DateTime.Now;
            }
        }

        /// <summary>
        /// Writes the milliseconds since time() of the same name and stops that timer.
        /// </summary>
        public void timeEnd(string timerName)
        {
            DateTime start;
            lock (_timers)
            {
                timerName = timerName ?? string.Empty;
                if (!_timers.TryGetValue(timerName, out start))
                {
                    Helpers.ToConsole(BuildString(_warnPrefix, "Timer '{0}' does not exist"), new object[] { timerName });
                    return;
                }
                _timers.Remove(timerName);
            }
            Helpers.ToConsole(BuildString(_infoPrefix, "{0}: {1}ms"), new object[] { timerName, (long)(DateTime.Now - start).TotalMilliseconds });
        }
    }
}
