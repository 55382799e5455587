/*
 * Runs an HTTP and HTTPS listener on its own worker thread and passes each accepted request to the
 * abstract Process method that a subclass supplies. Start creates that thread. The thread loads
 * settings, registers handlers, creates the RemoteServer and binds both ports, then loops, waiting
 * on either the next request or the shared stop event. Stop, Suspend and Resume run on the
 * caller's thread and reach the worker only through the static stop event and the Locker flag.
 * Dispose releases the handler manager and the remote server, and the finalizer calls it too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using HttpService.Handlers;
using HttpService.Remoting;
using HttpService.Utils;
using Utils;
using Utils.Properties;

namespace HttpService
{
    public abstract class HTTPServer : IDisposable
    {
        private RemoteServer _rmService = null;
        /// <summary>
        /// Static, so one event is shared by every HTTPServer in the process: Start resets it and
        /// Stop sets it.
        /// </summary>
        private static readonly ManualResetEvent _stopServer = new ManualResetEvent(false);
        /// <summary>
        /// Assigned on the worker thread, so Folder and DefaultPage only work once Start's thread
        /// has created the settings.
        /// </summary>
        private ServiceSettings _config = null;
        private Thread _worker = null;
        /// <summary>
        /// Suspend sets IsLocked, Resume and Stop clear it, and the worker loop calls Check once
        /// per accepted request.
        /// </summary>
        private Locker _locker = new Locker();

        /// <summary>
        /// Protected so that subclasses can walk the registered handlers when they pick one for a
        /// request.
        /// </summary>
        protected HandlersManager _handlersManager = new HandlersManager();

        protected HTTPServer()
        {
        }

        /// <summary>
        /// Called from the accept callback, not from the worker loop, so an implementation should
        /// not assume it runs on the worker thread.
        /// </summary>
        public abstract void Process(HttpListenerContext ctx);

        public String Folder
        {
            get
            {
                return _config.HTTPDir;
            }
        }

       public String DefaultPage
       {
           get
           {
               return _config.DefaultPage;
           }
       }

       public bool IsAlive
       {
           get
           {
               // _worker is null until Start has been called.
               return _worker.IsAlive;
           }
       }

       /// <summary>
       /// Finalizer, calls Dispose.
       /// </summary>
       ~HTTPServer()
       {
           Dispose();
       }
        /// <summary>
        /// Each of the log helpers forwards to ServiceSettings, with the configured service name as
        /// the first argument, followed by the message and its format arguments.
        /// </summary>
        public void WriteInfoToLog(string EventMessage, params string[] args)
        {
            ServiceSettings.WriteInfoToLog(Settings.Default.SERVICE_NAME, EventMessage, args);
        }

        public void WriteMessageToLog(string EventMessage, params string[] args)
        {
            ServiceSettings.WriteMessageToLog(Settings.Default.SERVICE_NAME, EventMessage, args);
        }

        public void WriteLog(EventLogEntryType logType, string EventMessage, params string[] args)
        {
            ServiceSettings.WriteLog(Settings.Default.SERVICE_NAME, logType, EventMessage, args);
        }
        public void WriteErrorToLog(string EventMessage, params string[] args)
        {
            ServiceSettings.WriteErrorToLog(Settings.Default.SERVICE_NAME, EventMessage, args);
        }

        /// <summary>
        /// Returns the new thread at once; settings, handlers and listening are all set up later,
        /// on that thread.
        /// </summary>
        public virtual Thread Start()
        {
            // set stop flag before the worker runs, so a Stop right after Start is not undone
            _stopServer.Reset();

            _worker = new Thread(() =>
            {
                ServiceSettings.InitializeLog(Settings.Default.SERVICE_NAME);

                WriteInfoToLog("Initializing...");

                // Every later use of _config, including the Folder and DefaultPage properties,
                // depends on this assignment having run.
                _config = new ServiceSettings();
                
                //------------------- load base handlers -------------------
                HandlerEnvironment env = new HandlerEnvironment();
                env.Directory = _config.HTTPDir;
                // Handlers from the "handlers" subfolder are loaded first, and the two built-in
                // handlers are added after them.
                _handlersManager.Load(Path.Combine(_config.HTTPDir, "handlers"), env);
                _handlersManager.Add(new GeneralHandler<Browse>(), env);
                _handlersManager.Add(new GeneralHandler<Media>(), env);

                //------------------- work with handlers -------------------
                _rmService = new RemoteServer(_config.HTTPPort, _config.HTTPSPort);

                WriteInfoToLog("Starting a work");

                // set worker as running
                _locker.IsLocked = false;

                // try listen on configured port 
                using (HttpListener l = new HttpListener())
                {
                    try
                    {
                        // The ports logged and bound below are the ones held by _rmService, which
                        // were taken from the settings.
                        WriteMessageToLog("Listening On secure port: {0}", _rmService.HttpsPort.ToString());
                        WriteMessageToLog("Listening On port: {0}", _rmService.HttpPort.ToString());

                        // The "+" host binds every host name on that port. The HTTPS prefix also
                        // needs a certificate bound to the port at the OS level.
                        l.Prefixes.Add("https://+:" + _rmService.HttpsPort.ToString() + "/");
                        l.Prefixes.Add("http://+:" + _rmService.HttpPort.ToString() + "/");

                        // With this flag, failures while writing a response to a client that has
                        // gone do not throw out of the response calls.
                        l.IgnoreWriteExceptions = true;
                        l.Start();

                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged. If Start failed, IsListening stays false, so
                        // the accept loop below is skipped and the thread goes straight to
                        // "Stopped a work".
                        WriteErrorToLog("Exception at HTTPServer.Listen: {0}\r\n{1}", ex.Message, ex.StackTrace);
                    }

                    try
                    {
                        _config.CreateIEShortCut();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorToLog("Exception at HTTPServer.Listen, CreateIEShortCut: {0}\r\n{1}", ex.Message, ex.StackTrace);
                    }

                    // accept connected clients as long as we're not stopping
                    WriteInfoToLog("Waiting for connection...");

                    // The stop event stays in the list. Each round adds the pending accept's
                    // handle and removes it again, so WaitAny wakes on whichever comes first.
                    List<WaitHandle> handles = new List<WaitHandle>();
                    handles.Add(_stopServer);

                    try
                    {
                        _rmService.Start();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorToLog("Exception at HTTPServer.Listen when Remote Http Server starting: {0} \r\n{1}", ex.Message, ex.StackTrace);
                    }

                    WriteInfoToLog("Started a work");

                    while (l.IsListening)
                    {
                        try
                        {
                            // The listener is passed as the async state so that the callback can
                            // call EndGetContext on it.
                            IAsyncResult state = l.BeginGetContext(DoAcceptTcpClientCallback, l);
                            handles.Add(state.AsyncWaitHandle);
                            WaitHandle.WaitAny(handles.ToArray());
                            handles.Remove(state.AsyncWaitHandle);

                            // A zero timeout only polls the event. It tells a wake-up caused by
                            // Stop apart from one caused by a new request.
                            if (_stopServer.WaitOne(0, true))
                            {
                                l.Stop();
                                return;
                            }

                            // Closing the handle each round stops one wait handle per request from
                            // piling up. On a stop it stays open: the aborted accept still sets it.
                            state.AsyncWaitHandle.Close();

                            _locker.Check();
                        }
                        catch (Exception ex)
                        {
                            // Stopping the listener makes IsListening false, so any exception in a
                            // round ends the loop.
                            if (l != null)
                            {
                                l.Stop();
                            }
                            WriteErrorToLog(ex.StackTrace);
                        }
                    }

                    WriteInfoToLog("Stopped a work");
                }
            });
            _worker.Start();
            return _worker;
        }
        /// <summary>
        /// Failures of the remote server are logged and do not stop the method, so the stop event
        /// below is still set.
        /// </summary>
        public virtual void Stop()
        {
            try
            {
                _rmService.Stop();
            }
            catch (Exception ex)
            {
                WriteErrorToLog("Exception at HTTPServer.Listen when Remote Http Server stopping: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            
            // release the worker so it can stop
            _locker.IsLocked = false;

            _stopServer.Set();
        }
        /// <summary>
        /// Only the remote server is stopped and the flag is set; the HttpListener stays bound and
        /// keeps accepting.
        /// </summary>
        public virtual void Suspend()
        {
            try
            {
                _rmService.Stop();
            }
            catch (Exception ex)
            {
                WriteErrorToLog("Exception at HTTPServer.Listen when Remote Http Server stopping: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            // set worker as stopped
            _locker.IsLocked = true;
        }
        /// <summary>
        /// The flag is cleared before the remote server is restarted, so the worker is released
        /// even if that restart throws.
        /// </summary>
        public virtual void Resume()
        {
            // set worker as running
            _locker.IsLocked = false;

            try
            {
                _rmService.Start();
            }
            catch (Exception ex)
            {
                WriteErrorToLog("Exception at HTTPServer.Listen when Remote Http Server starting: " + ex.Message + "\r\n" + ex.StackTrace);
            }       
        }
        /// <summary>
        /// Any exception, including EndGetContext failing after the listener has been stopped and
        /// anything thrown by Process, is logged with its message only.
        /// </summary>
        private void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            try
            {
                HttpListener l = (HttpListener)ar.AsyncState;
                HttpListenerContext ctx = l.EndGetContext(ar);

                if (ctx.Request.IsSecureConnection)
                {
                    WriteInfoToLog("Accepted secure connection");
                }

                Process(ctx);
            }
            catch (Exception ex)
            {
                WriteErrorToLog("Exception at HTTPServer.DoAcceptTcpClientCallback: {0}", ex.Message);
            }
        }

       /// <summary>
       /// Does not stop the listener or the worker thread. _rmService is still null if the worker
       /// has not yet created it.
       /// </summary>
       public virtual void Dispose()
       {
           _handlersManager.Dispose();

           if (_rmService != null)
           {
               _rmService.Dispose();
           }
       }
    }
}
