using System;
using System.Runtime.InteropServices;

namespace WebClientEngine {
    /// <summary>
    /// Principal object exported to the script namespace
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ExternalObject : Utils.Marshaler, ICloudService, IDisposable {
        /// <summary>
        /// This delegate is for WebClientForm/OnShow event exit 
        /// </summary>
        private WebClientEngine.UI.ClosingEventHandler _shutdown;

        /// <summary>
        /// This delegate is for WebClientForm windows size event
        /// </summary>
        private EventHandler<SizeEventArgs> _windowSizeChange;

        /// <summary>
        /// This delegate is for WebClientForm visibility event
        /// </summary>
        private EventHandler<VisibleChangeEventArgs> _visibleChange;

        /// <summary>
        /// This delegate is for WebClientForm open special folder event
        /// </summary>
        private EventHandler<OpenSpecialFolderEventArgs> _openSpecialFolder;

        /// <summary>
        /// Script events delegate
        /// </summary>
        private Utils.ScriptEventDelegate _scriptEvents = null;

        /// <summary>
        /// The webclient parent window
        /// </summary>
        private System.Windows.Forms.Control _host = null;

        /// <summary>
        /// Owner WebClientForm window pin state
        /// </summary>
        private bool _isPinned = false;

        /// <summary>
        /// Script context information collector
        /// </summary>
        private string _rscontext = string.Empty;

        /// <summary>
        /// The message of the last error that a call met
        /// </summary>
        private string _lastError = string.Empty;

        /// <summary>
        /// The instance of myself
        /// </summary>
        private static ExternalObject instance = null;

        /// <summary>
        /// Open context wnd flag
        /// </summary>
        internal bool IsContextWndAllowed = false;

        /// <summary>
        /// The default constructor
        /// </summary>
        /// <param name="scriptHost"></param>
        public ExternalObject(System.Windows.Forms.Control scriptHost) {
            _scriptEvents = new Utils.ScriptEventDelegate();
            _host = scriptHost;
        }
        
        /// <summary>
        /// The constructor with host domain name parameter
        /// </summary>
        /// <param name="scriptHost"></param>
        /// <param name="host"></param>
        public ExternalObject(System.Windows.Forms.Control scriptHost, string host) : this(scriptHost) {
            // Host domain
            Session.Instance.Host = host;
        }
        
        /// <summary>
        /// The constructor with host domain and context parameters
        /// </summary>
        /// <param name="scriptHost"></param>
        /// <param name="host"></param>
        public ExternalObject(System.Windows.Forms.Control scriptHost, string host, string context) : this(scriptHost, host) {
            // Current context state
            _rscontext = context;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ExternalObject() {
            Dispose();
        }

        /// <summary>
        /// Returns Script object initialized
        /// </summary>
        public static ExternalObject Instance(System.Windows.Forms.Control scriptHost, string host, string context) {
            // Create an object if needed
            if (null == instance) {
                instance = new ExternalObject(scriptHost, host, context);
            }
            return instance;
        }

        /// <summary>
        /// Internalized cleanup
        /// </summary>
        public void Dispose() {
            _host = null;
        }

        public ExternalObject constructor() {
            GC.Collect(100, GCCollectionMode.Forced);
            return instance;
        }

        /// <summary>
        /// Exits application
        /// </summary>
        public void Exit() {
            // Exit request
            if (null != _shutdown) {
                _shutdown(this, new EventArgs());
            }
        }

        /// <summary>
        /// Set the folder browser root folder and default search path
        /// </summary>
        /// <param name="root">Root search folder</param>
        /// <param name="path">Default search path</param>
        /// <returns>Selected by user path or empty if user canceled</returns>
        public string OpenFolderBrowser(string root, string path) {
            IsContextWndAllowed = true;
            try {
                // Create event args
                OpenSpecialFolderEventArgs e = new OpenSpecialFolderEventArgs(root, path);
                // Handle event if any
                if (null != _openSpecialFolder) {
                    _openSpecialFolder(this, e);
                }
                // Return selected folder
                return e.SelectedFolder;
            } finally {
                IsContextWndAllowed = false;
            }
        }

        /// <summary>
        /// Will open the System's Default Internet Browser window
        /// with a path parameter which represents an Internet URI
        /// </summary>
        /// <param name="path">The path represents an Internet URI</param>
        public void OpenInternetBrowser(string path) {
            // Open system Default Internet Browser window
            try {
                string message = string.Empty;
                // Open system Default Internet Browser window
                Utils.Helpers.StartIExplorer(path, out message);
                _lastError = message;
            } catch (Exception exception) {
                _lastError = exception.Message;
                Utils.Helpers.ToConsole("CloudService.OpenInternetBrowser, Exception: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Fires an asynchronous Network folder browse task
        /// </summary>
        /// <param name="accname">The account name entry</param>
        /// <param name="accpswd">The password</param>
        /// <param name="path">This is UNC share path</param>
        public void OpenFolder(string accname, string accpswd, string path) {
            Utils.Helpers.ToConsole("CloudService.OpenFolder({0}, {1}, {2}), In", accname, "****", path);
            try {
                //
                // Start an asynchronous share open task
                //
                System.Collections.Generic.List<string> parameters = new System.Collections.Generic.List<string>();
                parameters.Add(accname);
                parameters.Add(accpswd);
                parameters.Add(path);
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(StartExplorerAsync), parameters);
            } catch (Exception e) {
                _lastError = e.Message;
                Utils.Helpers.ToConsole("CloudService.OpenFolder, Exception: {0}", e.Message);
            }
            Utils.Helpers.ToConsole("CloudService.OpenFolder({0}), Out", path);
        }

        /// <summary>
        /// Fires an asynchronous OpenLocalFolder command
        /// </summary>
        /// <param name="pathes">The array of path strings</param>
        public void OpenLocalFolder(object pathes) {
            Utils.Helpers.ToConsole("CloudService.OpenLocalFolder({0}), In", pathes.ToString());
            try {
                // Create local copy of folder array
                string[] paths = base.GetParameters(pathes);
                // Iterate through the both collections
                foreach (string path in paths) {
                    // Start an asynchronous task
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(StartLocalExplorerAsync), path);
                }
            } catch (Exception e) {
                _lastError = e.Message;
                Utils.Helpers.ToConsole("CloudService.OpenLocalFolder, Exception: {0}", e.Message);
            } finally {
                // Release incoming argument
                base.ReleaseComObject(pathes);
                Utils.Helpers.ToConsole("CloudService.OpenLocalFolder({0}), Out", pathes.ToString());
            }
        }

        /// <summary>
        /// Makes the engine's UI visible
        /// </summary>
        public void Show() {
            // Show hide notification
            if (null != _visibleChange) {
                _visibleChange(this, new VisibleChangeEventArgs(true));
            }
        }

        /// <summary>
        /// Hides the engine's UI form
        /// </summary>
        public void Hide() {
            // Show hide notification
            if (null != _visibleChange) {
                _visibleChange(this, new VisibleChangeEventArgs(false));
            }         
        }

        /// <summary>
        /// Returns the host caller's name
        /// </summary>
        public string GetDomain() {
            return Session.Instance.Host;
        }

        /// <summary>
        /// Returns the message of the last error that a call met, empty when none
        /// </summary>
        public string GetLastError() {
            return _lastError;
        }

        /// <summary>
        /// Will turn the console visibility
        /// </summary>
        /// <param name="enable">Visibility flag, True if it should be displayed</param>
        public void EnableConsole(bool enable) {
            Utils.Helpers.EnableConsole(enable);
        }

        /// <summary>
        /// Entry point of the script for sizing the UI
        /// </summary>
        /// <param name="width">Value of new client area width in pixels</param>
        /// <param name="height">Value of new client area height in pixels</param>
        public void UpdateWindowSize(int width, int height) {
            // Fires Engine's window size change event
            if (null != _windowSizeChange) {
                _windowSizeChange(this, new SizeEventArgs(width, height));
            }
        }

        /// <summary>
        /// This is the method that will be called by the UI script module to register
        /// an event handler. 
        /// </summary>
        /// <param name="eventId">The event identifier</param>
        /// <param name="callback">The script handler object</param>
        public void addEventListener(string eventId, object callback) {
            _scriptEvents.Add(eventId, callback);
        }

        /// <summary>
        /// This is the method that will be called by the UI script module to deregister
        /// an event handler. 
        /// </summary>
        /// <param name="eventId">The event identifier</param>
        /// <param name="callback">The script handler object</param>
        public void removeEventListener(string eventId, object callback) {
            _scriptEvents.Remove(eventId, callback);
        }

        #region Window notification properties

        /// <summary>
        /// Gets a string constant values whigh represents a window coordinates
        /// </summary>
        public string WndPosition {
            get {
                // Calculate float window position on screen
                using (WebClientEngine.UI.NotifyWndPosition position = new WebClientEngine.UI.NotifyWndPosition()) {
                    WebClientEngine.UI.NotifyWndPosition.Position wndPosition = position.GetStartUpCoordinate();
                    switch (wndPosition.AnimationDirection) {
                        case WebClientEngine.UI.FormAnimator.AnimationDirection.Up:
                            return "down";
                        case WebClientEngine.UI.FormAnimator.AnimationDirection.Left:
                            return "right";
                        case WebClientEngine.UI.FormAnimator.AnimationDirection.Right:
                            return "left";
                        case WebClientEngine.UI.FormAnimator.AnimationDirection.Down:
                        default:
                            return "up";
                    }
                }
            }
        }

        #endregion

        #region ICloudEngine Members

        /// <summary>
        /// Gets the Host Machine Name
        /// </summary>
        public string HostName {
            get {
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Gets the Web Console object
        /// </summary>
        public IWebConsole console {
            get {
                return WebConsole.Instance();
            }
        }

        /// <summary>
        /// Gets the Local Storage object
        /// </summary>
        public ILocalStorage localStorage {
            get {
                return LocalStorage.Instance();
            }
        }

        /// <summary>
        /// Gets the XMLHttpRequest object
        /// </summary>
        public XMLHttpRequest XMLHttpRequest {
            get {
                return WebClientEngine.XMLHttpRequest.Instance(_host);
            }
        }

        #endregion
        
        #region ICloudService Members

        /// <summary>
        /// This is the method that will be called by the UI script module to get/set
        /// WebClientForm Pinned state
        /// </summary>
        public bool IsPinned {
            get {
                return _isPinned;
            }
            set {
                _isPinned = value;
            }
        }
        #endregion

        #region Script events firing points

        /// <summary>
        /// Fires OnShow event
        /// </summary>
        [ComVisible(false)]
        public void ShowWindow() {
            Utils.Helpers.Invoke(_host, () => {
                _scriptEvents.TriggerEvent("OnShow", this);
                return null;
            });
        }

        /// <summary>
        /// Fires OnHide event
        /// </summary>
        [ComVisible(false)]
        public void HideWindow() {
            Utils.Helpers.Invoke(_host, () => {
                _scriptEvents.TriggerEvent("OnHide", this);
                return null;
            });
        }

        /// <summary>
        /// Fires OnBalloonClicked event
        /// </summary>
        [ComVisible(false)]
        public void BalloonClicked(string context) {
            Utils.Helpers.Invoke(_host, () => {
                _scriptEvents.TriggerEvent("OnBalloonClicked", context);
                return null;
            });
        }

        #endregion

        #region Script events delegates

        /// <summary>
        /// WebClientForm/OnShow event exit
        /// </summary>
        internal event WebClientEngine.UI.ClosingEventHandler Shutdown {
            add {
                this._shutdown += value;
            }
            remove {
                this._shutdown -= value;
            }
        }

        /// <summary>
        /// WebClientForm windows size event
        /// </summary>
        internal event EventHandler<SizeEventArgs> WindowSizeChange {
            add {
                this._windowSizeChange += value;
            }
            remove {
                this._windowSizeChange -= value;
            }
        }

        /// <summary>
        /// WebClientForm visibility event
        /// </summary>
        internal event EventHandler<VisibleChangeEventArgs> VisibleChange {
            add {
                this._visibleChange += value;
            }
            remove {
                this._visibleChange -= value;
            }
        }

        /// <summary>
        /// WebClientForm open special folder event
        /// </summary>
        internal event EventHandler<OpenSpecialFolderEventArgs> OpenSpecialFolder {
            add {
                this._openSpecialFolder += value;
            }
            remove {
                this._openSpecialFolder -= value;
            }
        }

        /// <summary>
        /// Script interface onShow event
        /// </summary>
        public object OnShow {
            get {
                if (null != _scriptEvents) {
                    return _scriptEvents.Get("OnShow");
                }
                return null;
            }
            set {
                if (null == _scriptEvents) {
                    _scriptEvents = new Utils.ScriptEventDelegate();
                }
                if (null != value) {
                    _scriptEvents.Add("OnShow", value);
                } else {
                    _scriptEvents.Remove("OnShow");
                }
            }
        }

        /// <summary>
        /// Script interface onHide event
        /// </summary>
        public object OnHide {
            get {
                if (null != _scriptEvents) {
                    return _scriptEvents.Get("OnHide");
                }
                return null;
            }
            set {
                if (null == _scriptEvents) {
                    _scriptEvents = new Utils.ScriptEventDelegate();
                }
                if (null != value) {
                    _scriptEvents.Add("OnHide", value);
                } else {
                    _scriptEvents.Remove("OnHide");
                }
            }
        }

        /// <summary>
        /// Script interface onBalloonClicked event
        /// </summary>
        public object OnBalloonClicked {
            get {
                if (null != _scriptEvents) {
                    return _scriptEvents.Get("OnBalloonClicked");
                }
                return null;
            }
            set {
                if (null == _scriptEvents) {
                    _scriptEvents = new Utils.ScriptEventDelegate();
                }
                if (null != value) {
                    _scriptEvents.Add("OnBalloonClicked", value);
                } else {
                    _scriptEvents.Remove("OnBalloonClicked");
                }
            }
        }

        /// <summary>
        /// Script interface OnRemoteFolderOpen event
        /// </summary>
        public object OnRemoteFolderOpen {
            get {
                if (null != _scriptEvents) {
                    return _scriptEvents.Get("OnRemoteFolderOpen");
                }
                return null;
            }
            set {
                if (null == _scriptEvents) {
                    _scriptEvents = new Utils.ScriptEventDelegate();
                }
                if (null != value) {
                    _scriptEvents.Add("OnRemoteFolderOpen", value);
                } else {
                    _scriptEvents.Remove("OnRemoteFolderOpen");
                }
            }
        }

        #endregion

        #region Private helpers

        private void StartExplorerAsync(object arg) {
            // Local copy of first
            System.Collections.Generic.List<string> param = (System.Collections.Generic.List<string>)arg;
            // Local error message
            string message = string.Empty;
            // Network drive object value
            using (Utils.NetworkDrive drive = new Utils.NetworkDrive()) {
                // Create a temporary drive to open the share address path
                drive.Force = true;
                drive.Persistent = true;
                drive.PromptForCredentials = false;
                drive.SaveCredentials = true;
                drive.LocalDrive = null;
                drive.ShareName = param[2];
                // Mount the remote share 
                string username = param[0];
                string password = param[1];
                try {
                    Utils.Helpers.ToConsole("CloudService.NetAddConnection to share: {0}; In", drive.ShareName);
                    drive.MapDrive(username, password);
                    Utils.Helpers.ToConsole("CloudService.NetAddConnection to share: {0}; Out", drive.ShareName);
                } catch (Exception e) {
                    _lastError = e.Message;
                    Utils.Helpers.ToConsole("CloudService.NetAddConnection, Exception: {0}", e.Message);
                }
            }
            // Open the URL address and browse for the content on the remote machine
            StartLocalExplorerAsync(param[2]);
        }

        private void StartLocalExplorerAsync(object address) {
            // Impersonating current credentials
            using (Utils.ProcessImpersonation impersonation = new Utils.ProcessImpersonation()) {
                // Add result code
                string message = string.Empty;
                bool opened = false;
                // Open the URL address and browse for the content on the remote machine
                impersonation.Impersonate(() => {
                    opened = Utils.Helpers.StartExplorer(address.ToString(), true, 0, out message);
                    return null;
                });
                if (!opened) {
                    _lastError = message;
                    return;
                }
            }
            // Fire OpenRemoteFolder event
            Utils.Helpers.Invoke(_host, new Utils.Invoker(() => {
                _scriptEvents.TriggerEvent("OnRemoteFolderOpen", address.ToString());
                return null;
            }));
        }

        #endregion
    }
}
