/*
 * Declares what a host object offers: showing, hiding and exiting the window, opening folder and
 * internet browsers, reporting domain, host name, window position and last error, resizing and
 * pinning. It also registers callbacks by event id, with each callback typed as object.
 */
namespace WebClientEngine
{
    public interface ICloudService
    {
        void Show();
        void Hide();
        void Exit();
        string GetDomain();
        string OpenFolderBrowser(string root, string path);
        void OpenInternetBrowser(string path);
        void OpenFolder(string accname, string accpswd, string path);
        /// <summary>
        /// Takes its paths as a single object rather than a string.
        /// </summary>
        void OpenLocalFolder(object pathes);
        void EnableConsole(bool enable);
        string GetLastError();
        string WndPosition { get; }
        string HostName { get; }
        IWebConsole console { get; }
        XMLHttpRequest XMLHttpRequest { get; }
        bool IsPinned { get; set; }
        void UpdateWindowSize(int width, int height);
        ExternalObject constructor();
        void addEventListener(string eventId, object callback);
        void removeEventListener(string eventId, object callback);
    }
}
