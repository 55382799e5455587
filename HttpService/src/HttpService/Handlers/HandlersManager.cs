/*
 * Holds the service's handlers in a dictionary keyed by Name. Load scans a folder's DLLs and
 * instantiates every concrete IHandler class, and Add hands each one the environment before
 * storing it. A later handler with the same Name replaces an earlier one. Dispose disposes the
 * handlers that implement IDisposable and then empties the dictionary. GeneralHandler<T> wraps a
 * built-in handler type so it can be added like any other handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Utils;

namespace HttpService.Handlers
{
    /// <summary>
    /// The handlers of the service by Name, in the order they were added.
    /// </summary>
    public class HandlersManager : IDisposable
    {
        private Dictionary<string, IHandler> _handlers = new Dictionary<string, IHandler>();

        public Dictionary<string, IHandler> Handlers
        {
            get
            {
                return _handlers;
            }
        }

        /// <summary>
        /// Adds every IHandler type of the assemblies in folder. A missing folder adds none.
        /// </summary>
        public void Load(string folder, IHandlerEnvironment env)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                // A file that is not a loadable assembly, or whose types cannot all load, throws
                // out of Load. Handlers already added from earlier files stay in place.
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    // Interfaces and abstract classes are skipped. CreateInstance needs a public
                    // parameterless constructor and throws otherwise.
                    if (typeof(IHandler).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                    {
                        Add((IHandler)Activator.CreateInstance(type), env);
                    }
                }
            }
        }

        public void Add(IHandler handler, IHandlerEnvironment env)
        {
            handler.SetEnvironment(env);
            // The indexer overwrites an entry with the same Name rather than throwing, so
            // GeneralHandler<Browse> and Browse, both named "Browse", cannot coexist.
            _handlers[handler.Name] = handler;
        }

        public void Dispose()
        {
            foreach (IHandler handler in _handlers.Values)
            {
                if (handler is IDisposable)
                {
                    ((IDisposable)handler).Dispose();
                }
            }
            // After clearing, the manager can be filled again with Load or Add.
            _handlers.Clear();
        }
    }

    public class HandlerEnvironment : IHandlerEnvironment
    {
        /// <summary>
        /// Settable so the service can fill in its web folder before handing the environment to
        /// handlers.
        /// </summary>
        public string Directory { get; set; }
    }

    /// <summary>
    /// The IHandler of a built-in handler type T.
    /// </summary>
    public class GeneralHandler<T> : IHandler where T : IHandler, new()
    {
        /// <summary>
        /// Exactly one T is created per wrapper, when the wrapper is constructed, and every call is
        /// forwarded to it.
        /// </summary>
        private T _handler = new T();

        public string Name
        {
            get
            {
                // Uses T's name, not the wrapper's generic type name, so the key matches what T
                // itself would report.
                return typeof(T).Name;
            }
        }

        public bool IsSupported(IHttpContext context)
        {
            return _handler.IsSupported(context);
        }

        public void Process(IHttpContext context)
        {
            _handler.Process(context);
        }

        public void SetEnvironment(IHandlerEnvironment env)
        {
            _handler.SetEnvironment(env);
        }
    }
}
