using System;
using System.Timers;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace HttpService.Utils
{
    public interface IKeepAlive
    {
        bool StartClient();
        void StopClient();
        void LogoutClient();
    }
    /// <summary>
    /// Maps session ids to expiry times in DateTime ticks. The owner must implement IKeepAlive, or
    /// the casts in ValidateSessions and timer_Elapsed throw InvalidCastException.
    /// </summary>
    public class KeepAliveMgr
    {
        const int sessionIdLen = 24;        
        private Timer timer = null;
        private object owner = null;
        private Dictionary<string, long> sessions = new Dictionary<string, long>();
        private object syncObject = new object();

        public KeepAliveMgr(object Owner)
        {
            owner = Owner;
            timer = new Timer();
            timer.Interval = 10 * 60 * 1000; // 10 minuten.
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);            
        }

        ~KeepAliveMgr()
        {
            timer.Close();
        }

        public void Start()
        {
            if (HttpService.Properties.Settings.Default.USE_KEEP_ALIVE)
            {
                // Stopping first restarts the ten-minute countdown. When USE_KEEP_ALIVE is false
                // the timer is never started.
                timer.Stop();   // enkel voor de zekerheid, zodat er een ts refresh komt ...
                timer.Start();
            }
        }

        public void Stop()
        {
            timer.Stop();
        }

        /// <summary>
        /// CreateSessionID creëert een unieke 24-byte session id voor de te bewaken session.
        /// </summary>
        public string CreateSessionID()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] btime = new byte[sessionIdLen];
                rng.GetBytes(btime);
                return global::Utils.StringUtils.FromByteArrayToX2(btime);
            }
        }

        /// <summary>
        /// InitSession zorgt dat een unieke session id voorzien wordt van de huidige session time (timestamp) en
        /// die naar de bewaakte session-lijst schrijft (hash-table).
        /// </summary>
        /// <param name="session">Unique session id</param>
        /// <param name="timestamp">Session time</param>
        public void InitSession(string session, long timestamp)
        {
            lock (syncObject)
            {
                sessions[session] = timestamp;
            }
        }

        /// <summary>
        /// RemoveSession haalt de aangegeven session uit de actieve lijst, indien aanwezig.
        /// </summary>
        /// <param name="session">Unique session id</param>
        public void RemoveSession(string session)
        {
            lock (syncObject)
            {
                if (sessions.ContainsKey(session))
                {
                    sessions.Remove(session);
                }
            }
        }

        /// <summary>
        /// UpdateSession kijkt na of de session bestaat in de bewaakte lijst en valideert ze.
        /// </summary>
        /// <param name="session">Unique session id</param>
        /// <param name="timestamp">Session time</param>
        /// <returns>true indien sessie bestaat</returns>
        public bool UpdateSession(string session, long timestamp)
        {
            lock (syncObject)
            {
                if (sessions.ContainsKey(session))
                {
                    return ValidateSession(session, timestamp);
                }
                else
                    return false;
            }
        }

        public bool ValidateSessions()
        {
            bool anyExpired = false;
            // Iterates over a copy because ValidateSession removes expired entries, and removing
            // from the dictionary being enumerated would throw InvalidOperationException. The lock
            // keeps request threads out until the pass is done.
            lock (syncObject)
            {
                Dictionary<string, long> tempSessions = new Dictionary<string, long>(sessions);

                foreach (KeyValuePair<string, long> kv in tempSessions)
                {
                    if (!ValidateSession(kv.Key, kv.Value))
                    {
                        anyExpired = true;
                    }
                }
            }

            // LogoutClient runs when no session expired in this pass, including when the list is
            // empty. StartClient runs only when at least one expired.
            if (!anyExpired)
            {
                ((IKeepAlive)owner).LogoutClient();
            }

            return anyExpired;
        }

        public void CleanupSessions()
        {
            lock (syncObject)
            {
                sessions.Clear();
            }
        }

        private bool ValidateSession(string session, long timestamp)
        {
            // Throws KeyNotFoundException for an unknown id, which is why callers check ContainsKey,
            // or take the ids from a copy, under the lock first.
            long prevTimestamp = sessions[session];
            DateTime prevStamp = new DateTime(prevTimestamp);            
            // An entry expires once its stored ticks fall before local DateTime.Now. Otherwise it
            // is replaced by the caller's timestamp, so callers pass the next expiry, not the
            // current time.
            if (prevStamp < DateTime.Now)
            {
                lock (syncObject)
                {
                    sessions.Remove(session);
                } 
                return false;
            }
            else
            {
                sessions[session] = timestamp;
                return true;
            }
        }

        /// <summary>
        /// Aangezien de elapsed event van de timer in een andere thread opgestart wordt, blijft de timer actief ook al
        /// is deze aanroeping nog bezig.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread every ten minutes; a slow pass can overlap the next
            // tick.
            if (ValidateSessions())
            {
                ((IKeepAlive)owner).StartClient();
            }
        }
    }
}
