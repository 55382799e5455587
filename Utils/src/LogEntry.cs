/*
 * Log record with a random 32-hex-digit Id, fixed at construction, and a settable message.
 */
using System;
using Utils;
using System.Threading;

namespace Utils
{
    public class LogEntry
    {
        private string _id;
        private string _msg;


        public string Id
        {
            get { return _id; }
            private set { _id = value; }
        }

        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }


        public LogEntry()
        {
            Id = System.Guid.NewGuid().ToString("N");

        }

        public override string ToString()
        {

            // The thread id is read when ToString runs, not at creation.
            return string.Format("{0} ThreadId: {2} | {1}", Id, Msg, Thread.CurrentThread.ManagedThreadId);
        }

    }
}
