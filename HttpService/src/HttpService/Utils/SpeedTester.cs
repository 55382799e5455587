using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace HttpService.Utils
{
    /// <summary>
    /// Measures the speed of one response: the bytes counted by SetSize over the time since Start.
    /// </summary>
    public class SpeedTester
    {
        private Stopwatch _watch = new Stopwatch();
        private long _bytes = 0;

        /// <summary>
        /// Bytes per second of the last finished measurement.
        /// </summary>
        public int Speed { get; private set; }

        public string SpeedPostfix
        {
            get
            {
                return "B/s";
            }
        }

        /// <summary>
        /// Milliseconds of the last finished measurement.
        /// </summary>
        public long Interval { get; private set; }

        public void Start()
        {
            _bytes = 0;
            _watch.Reset();
            _watch.Start();
        }

        public void SetSize(int count)
        {
            _bytes += count;
        }

        /// <summary>
        /// Finishes the measurement once it has run for at least the given seconds.
        /// </summary>
        public bool StopAt(int seconds)
        {
            if (_watch.ElapsedMilliseconds < seconds * 1000)
            {
                return false;
            }
            Stop();
            return true;
        }

        public void Stop()
        {
            _watch.Stop();
            Interval = _watch.ElapsedMilliseconds;
            Speed = (int)(_bytes * 1000 / Math.Max(Interval, 1));
        }
    }

    /// <summary>
    /// The measured speeds of one request.
    /// </summary>
    public class ClientStatistics
    {
        private List<int> _speeds = new List<int>();

        /// <summary>
        /// The query of the request; nothing is read from it.
        /// </summary>
        public ClientStatistics(string query)
        {
        }

        public void Add(int speed)
        {
            _speeds.Add(speed);
        }

        /// <summary>
        /// The median of the measured speeds, 0 before the first measurement.
        /// </summary>
        public int Median
        {
            get
            {
                if (_speeds.Count == 0)
                {
                    return 0;
                }
                List<int> sorted = new List<int>(_speeds);
                sorted.Sort();
                return sorted[sorted.Count / 2];
            }
        }

        /// <summary>
        /// The bytes the client takes in a second at the median speed; 0 before the first
        /// measurement.
        /// </summary>
        public int GetEstimatedBufferSize
        {
            get
            {
                return Median;
            }
        }

        /// <summary>
        /// The last measured speed over the median: above 1 the last chunk went out faster than
        /// the client's usual pace.
        /// </summary>
        public double Ratio
        {
            get
            {
                int median = Median;
                return median == 0 ? 1 : (double)_speeds[_speeds.Count - 1] / median;
            }
        }

        public bool CanBeSlower
        {
            get
            {
                return Ratio > 1;
            }
        }

        /// <summary>
        /// Milliseconds that stretch a chunk sent at the last speed to the time it takes at the
        /// median speed.
        /// </summary>
        public int Delay
        {
            get
            {
                return CanBeSlower ? (int)((1 - 1 / Ratio) * 1000) : 0;
            }
        }
    }

    /// <summary>
    /// The statistics of the requests under way, keyed per request.
    /// </summary>
    public class OverallStatistics : IDisposable
    {
        private Dictionary<Guid, ClientStatistics> _clients = new Dictionary<Guid, ClientStatistics>();

        public void Add(Guid key, ClientStatistics stats)
        {
            lock (_clients)
            {
                _clients[key] = stats;
            }
        }

        public void Remove(Guid key)
        {
            lock (_clients)
            {
                _clients.Remove(key);
            }
        }

        public ClientStatistics this[Guid key]
        {
            get
            {
                lock (_clients)
                {
                    return _clients[key];
                }
            }
        }

        public void Dispose()
        {
            lock (_clients)
            {
                _clients.Clear();
            }
        }
    }
}
