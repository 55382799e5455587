/*
 * Publishes this object over a named IPC channel so that other local processes can read the HTTP
 * and HTTPS ports it was built with. Start builds the channel from settings, registers it and then
 * marshals the instance under the same name. Stop undoes these steps in reverse order. Dispose and
 * the finalizer both go through Stop. Each read of HttpPort also raises ServiceEvent in the server
 * process.
 */
using System;
using Utils.Remoting;
using Utils.Properties;
using Utils.Interop;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Collections;

namespace HttpService.Remoting {

    public class RemoteServer : RemoteService, IObjectSafety {

        #region Public Class Methods

        public RemoteServer() {}

        /// <summary>
        /// Both ports are returned unchanged by HttpPort and HttpsPort; the parameterless
        /// constructor leaves both at 0.
        /// </summary>
        public RemoteServer(int httpPort, int httpsPort) {
            _httpPort = httpPort;
            _httpsPort = httpsPort;
        }

        /// <summary>
        /// Any exception from Stop is swallowed here so that finalization continues.
        /// </summary>
        ~RemoteServer() {
            try {
                Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Calling Start again tears down the earlier channel and publication first, so only one
        /// registration exists at a time.
        /// </summary>
        public void Start() {
            try {
                //Cleanup if needed
                if (_serverChannel != null) { //Odd, we're already rolling!
                    Stop();
                }

                //Determine everyone
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Translating the world SID gives the localized account name, and its Value is
                // used as authorizedGroup, letting any local user connect.
                NTAccount account = sid.Translate(typeof(NTAccount)) as NTAccount;

                //Create Channel
                //ipc://{PORT_NAME}/{URI}
                Hashtable col = new Hashtable();
                col["name"] = Settings.Default.SERVICE_REMOTE_NAME; //Network/Display name
                col["portName"] = Settings.Default.SERVICE_REMOTE_NAME; //Port name
                col["typeFilterLevel"] = "Low"; //Available (sent and received) types
                col["authorizedGroup"] = account.Value; //Who is authorized
                col["exclusiveAddressUse"] = false; //We need to share our port
                col["clientConnectionLimit"] = 100; //Support up to 100 clients
                col["connectionTimeout"] = -1; //Support unlimited connections for now (DOS)
                col["retryCount"] = 10;
                // The server formatter sink gets the same typeFilterLevel as the channel settings,
                // so the channel and the deserializer agree on Low.
                _serverChannel = new IpcChannel(col, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider(new Hashtable { { "typeFilterLevel", col["typeFilterLevel"] } }, null));                    
                ChannelServices.RegisterChannel(_serverChannel, false);

                //Start object
                _internalRef = RemotingServices.Marshal(this, col["name"].ToString());
            }
            catch (Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// The object is disconnected before its channel is unregistered. Because both fields are
        /// reset to null, a repeated call does nothing.
        /// </summary>
        public void Stop() {
            try {
                //Unpublish
                if (_internalRef != null) {
                    RemotingServices.Disconnect(this);
                    _internalRef = null;
                }

                //Any channel? Cleanup
                if (_serverChannel != null) {                    
                    ChannelServices.UnregisterChannel(_serverChannel);
                    _serverChannel = null;
                }
            }
            catch (Exception ex) {
                throw ex;
            }  
        }

        public void Dispose() {
            Stop();
        }

        #endregion

        #region Public Properties

        public override bool IsReady {
            get {
                return true;
            }
        }

        /// <summary>
        /// Every read raises ServiceEvent with an empty RemoteEventArgs before returning. A remote
        /// client reading the port therefore fires the event on the server side.
        /// </summary>
        public override int HttpPort {
            get {
                //Even though this is just a server property, we'll
                //use it as a hack to raise the service event
                ServiceEvent(this, new RemoteEventArgs());
                return _httpPort;
            }
        }

        public override int HttpsPort {
            get {
                return _httpsPort;
            }
        }

        #endregion

        #region Overrides

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService() {
            return null;
        }

        #endregion

        #region IObjectSafety Members

        /// <summary>
        /// Reports the same value as both supported and enabled for any riid, and returns 0.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions) {
            pdwSupportedOptions = 3;
            pdwEnabledOptions = pdwSupportedOptions;
            return 0;
        }

        /// <summary>
        /// Ignores the requested options and returns 0.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions) {
            return 0;
        }

        #endregion

        #region Private Data Members

        private ObjRef _internalRef = null;
        private IpcChannel _serverChannel = null;
        private int _httpPort = 0; //Available ports based on passed config
        private int _httpsPort = 0;
        
        #endregion
    }
}
