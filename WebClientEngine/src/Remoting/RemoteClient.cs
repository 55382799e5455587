/*
 * Connects this process to a remoting service over an IPC channel and reports the service's HTTP
 * and HTTPS ports as strings. The constructor, reached through the lazily created Instance
 * singleton, registers a client channel and maps RemoteService to the server URI. Start then gets
 * a proxy, routes its ServerEvent through an EventProxy and sets the _semaphore flag that IsReady
 * needs before it will poll. The port getters wait on IsReady before reading from the proxy, Stop
 * clears the flag and detaches the handlers, and Dispose unregisters the channel.
 */
using System;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Utils;
using Utils.Remoting;
using Utils.Properties;

namespace WebClientEngine.Remoting {
    public class RemoteClient : IDisposable {
        /// <summary>
        /// Upper bound on IsReady retries; with the 1000 ms wait the port getters use, a dead
        /// service is polled for about sixty seconds.
        /// </summary>
        private const int _maxattempt = 60;
        private EventProxy _eventProxy = null;
        private Locker _semaphore = new Locker(true);
        private RemoteService _rt = null;
        private IpcChannel _client = null;
        private static RemoteClient instance = null;
        /// <summary>
        /// The same setting serves as both the IPC port name and the object name in the URI.
        /// </summary>
        private string _serverURI = string.Format("ipc://{0}/{1}", Settings.Default.SERVICE_REMOTE_NAME, Settings.Default.SERVICE_REMOTE_NAME);

        protected RemoteClient() {
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The Everyone group is turned into an account name for authorizedGroup, so any local
            // user may connect to this channel.
            NTAccount everyone = everyoneSid.Translate(typeof(NTAccount)) as NTAccount;
            System.Collections.IDictionary props = new System.Collections.Hashtable();
            // Fresh dashless GUIDs give each channel a unique name and port name, so several
            // processes can register channels side by side.
            props["name"] = Guid.NewGuid().ToString().Replace("-", "");
            props["portName"] = Guid.NewGuid().ToString().Replace("-", "");
            props["typeFilterLevel"] = "Low";
            props["authorizedGroup"] = everyone.Value;
            props["exclusiveAddressUse"] = false;
            props["clientConnectionLimit"] = 100;
            props["connectionTimeout"] = -1;
            props["retryCount"] = 10;
            //
            // Create a new IPC client channel; the formatter sink providers get only the key they
            // take (Mono's throw on the channel's other keys)
            _client = new IpcChannel(props,
                new BinaryClientFormatterSinkProvider(),
                new BinaryServerFormatterSinkProvider(new System.Collections.Hashtable { { "typeFilterLevel", props["typeFilterLevel"] } }, null));

            // Register the newly created IPC clien channel
            ChannelServices.RegisterChannel(_client, false);

            // Map the access to the remote instance
            RemotingConfiguration.RegisterWellKnownClientType(new WellKnownClientTypeEntry(typeof(Utils.Remoting.RemoteService), _serverURI));
        }

        /// <summary>
        /// Dispose nulls the fields it releases, so an earlier explicit call leaves nothing for
        /// this to redo.
        /// </summary>
        ~RemoteClient() {
            Dispose();
        }

        public static RemoteClient Instance { get {
                //
                // In case object is not already instantiated do it now
                //
                if (null == instance) {
                    instance = new RemoteClient();
                }
                return instance;
            }
        }

        public bool Start() {
            try {
                //
                // Create an event proxy
                //
                _eventProxy = new EventProxy();
                _eventProxy.ServerEvent += new EventHandler<RemoteEventArgs>(_eventProxy_ServerEvent);
                //
                // Create a remoting service instance
                //
                _rt = (RemoteService)Activator.GetObject(typeof(RemoteService), _serverURI);
                if (null != _rt) { // Subscribe for service event
                    // The handler is a method of the local EventProxy, so the service raises its
                    // events through that object.
                    _rt.ServerEvent += new EventHandler<RemoteEventArgs>(_eventProxy.ServiceEvent);
                    // While IsLocked is false, IsReady returns false at once without polling;
                    // Start and Stop toggle it.
                    _semaphore.IsLocked = true;
                    return true;
                }
                return false;
            } catch (Exception e) {
                Helpers.ToConsole("IRmLeafHttpService.InitializeRmHttpService instance, Exception: {0}", e.Message);
                return false;
            }
        }

        public void Stop() {
            if (null != _eventProxy) { // Unsubscribe service event notification
                // Removing a new delegate works because delegates match on target and method.
                _eventProxy.ServerEvent -= new EventHandler<RemoteEventArgs>(_eventProxy_ServerEvent);
            }
            if (null != _rt) { // Unsubscribe for service event
                _rt.ServerEvent -= new EventHandler<RemoteEventArgs>(_eventProxy.ServiceEvent);
            }
            _semaphore.IsLocked = false;
        }

        public string HttpPort {
            get {
                try {
                    if (null != _rt) {
                        // The result is ignored; the call only waits, and a failing read below is
                        // caught and gives an empty string.
                        IsReady(1000);
                        return _rt.HttpPort.ToString();
                    }
                } catch (Exception e) {
                    Helpers.ToConsole("RemoteService.HttpPort, Exception: {0}", e.Message);
                }
                return "";
            }
        }

        public string HttpsPort {
            get {
                try {
                    if (null != _rt) {
                        IsReady(1000);
                        return _rt.HttpsPort.ToString();
                    }
                } catch (Exception e) {
                    Helpers.ToConsole("RemoteService.HttpsPort, Exception: {0}", e.Message);
                }
                return "";
            }
        }

        internal bool IsReady(int timeout) {
            int attempts = 0;
            // The first call that does not throw ends the loop, even if it returns false; e.g.
            // three failures then success waits about three timeouts.
            while ((attempts < _maxattempt) && (_semaphore.IsLocked)) {
                try {
                    return _rt.IsReady;
                } catch {
                    // Pumping Windows messages keeps a UI thread responsive between retries.
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(timeout);
                    attempts++;
                }
            }
            return false;
        }

        private void _eventProxy_ServerEvent(object sender, RemoteEventArgs e) {
        }
        
        public void Dispose() {
            try {
                if (null != _rt) {
                    _rt = null;
                }
                if (null != _client) {
                    // Unregistering frees the channel, so a new instance can register its own
                    // channel in its place.
                    ChannelServices.UnregisterChannel(_client);
                    _client = null;
                }
            } catch {
            }
        }
    }
}
