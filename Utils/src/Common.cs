/*
 * Small shared building blocks. There is a parameterless Invoker delegate that returns an object,
 * and two message-only exception types. Locker is a gate built on a ManualResetEvent, where
 * signalled means open. ScriptEventDelegate registers script callbacks under event names behind a
 * lock on its dictionary. When triggered, it calls a snapshot of the callbacks outside the lock
 * and reports each callback's error to the console without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Utils
{
    public delegate object Invoker();

    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }

    public class AccessException : Exception
    {
        public AccessException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A gate: Check blocks while IsLocked is true.
    /// </summary>
    public class Locker
    {
        /// <summary>
        /// Created signalled (open); the constructor then applies the requested initial state.
        /// </summary>
        private readonly ManualResetEvent _open = new ManualResetEvent(true);

        public Locker() : this(false)
        {
        }

        public Locker(bool locked)
        {
            IsLocked = locked;
        }

        public bool IsLocked
        {
            // WaitOne(0) tests the event without blocking and returns true when it is signalled,
            // so locked is its negation.
            get { return !_open.WaitOne(0); }
            set
            {
                if (value)
                    _open.Reset();
                else
                    _open.Set();
            }
        }

        public void Check()
        {
            // Returns immediately when open. Otherwise it blocks, with no timeout, until another
            // thread sets IsLocked to false.
            _open.WaitOne();
        }
    }

    /// <summary>
    /// Script callbacks by event name. A callback is a script function object, called through its
    /// default member.
    /// </summary>
    public class ScriptEventDelegate : IDisposable
    {
        /// <summary>
        /// The dictionary also serves as the lock object for every member.
        /// </summary>
        private readonly Dictionary<string, List<object>> _events = new Dictionary<string, List<object>>();

        public void Add(string eventId, object callback)
        {
            lock (_events)
            {
                List<object> callbacks;
                if (!_events.TryGetValue(eventId, out callbacks))
                {
                    _events[eventId] = callbacks = new List<object>();
                }
                // Registering the same callback twice for one event is ignored, so it fires once
                // per trigger. Contains compares with Equals.
                if (!callbacks.Contains(callback))
                {
                    callbacks.Add(callback);
                }
            }
        }

        public void Remove(string eventId, object callback)
        {
            lock (_events)
            {
                List<object> callbacks;
                if (_events.TryGetValue(eventId, out callbacks))
                {
                    // Removing an unknown callback or event does nothing. An emptied list stays
                    // registered, and Get then returns null for it.
                    callbacks.Remove(callback);
                }
            }
        }

        public void Remove(string eventId)
        {
            lock (_events)
            {
                _events.Remove(eventId);
            }
        }

        /// <summary>
        /// The first callback of the event, or null.
        /// </summary>
        public object Get(string eventId)
        {
            lock (_events)
            {
                List<object> callbacks;
                return _events.TryGetValue(eventId, out callbacks) && callbacks.Count > 0 ? callbacks[0] : null;
            }
        }

        public void TriggerEvent(string eventId, params object[] args)
        {
            object[] callbacks;
            lock (_events)
            {
                List<object> list;
                if (!_events.TryGetValue(eventId, out list))
                {
                    return;
                }
                // The copy lets callbacks run outside the lock. A callback can then Add or Remove
                // without deadlocking or changing the list while it is being enumerated.
                callbacks = list.ToArray();
            }
            // An error in one script function is reported, as the browser reports it, and the caller goes on
            foreach (object callback in callbacks)
            {
                try
                {
                    // An empty member name with InvokeMethod calls the object's default member,
                    // passing args as the call's parameters. Any return value is discarded.
                    callback.GetType().InvokeMember(string.Empty, BindingFlags.InvokeMethod, null, callback, args);
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps the reflection wrapper, so the reported text is the
                    // script's own error.
                    Helpers.ToConsole(EventLogEntryType.Error, "ScriptEventDelegate.TriggerEvent, {0}: {1}", eventId, e.GetBaseException().Message);
                }
            }
        }

        public void Dispose()
        {
            lock (_events)
            {
                _events.Clear();
            }
        }
    }
}
