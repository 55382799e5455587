using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Utils;
using WebClientEngine.Remoting;
using WebClientEngine.UI;

namespace WebClientEngine
{
    /// <summary>
    /// The main window: a WebRender that fills it shows the page, whose window.external is
    /// ExternalObject. It starts at the taskbar's corner and slides away from the taskbar.
    /// </summary>
    public class mainform : Form
    {
        private WebRender _webRender = null;
        private ExternalObject _external = null;
        private FormAnimator _animator = null;

        public mainform()
        {
            _webRender = new WebRender();
            _webRender.Dock = DockStyle.Fill;
            Controls.Add(_webRender);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;

            // The local service's address, read over IPC, is the host of relative requests
            // (its port is read even when the event subscription of Start fails)
            string host = string.Empty;
            RemoteClient.Instance.Start();
            string port = RemoteClient.Instance.HttpPort;
            if (!string.IsNullOrEmpty(port))
            {
                host = string.Format("http://localhost:{0}/", port);
            }
            _external = ExternalObject.Instance(_webRender, host, string.Empty);
            _external.Shutdown += (sender, e) => Close();
            _external.WindowSizeChange += (sender, e) =>
            {
                // The new size keeps the window at the taskbar's corner
                Point corner = new Point(Right, Bottom);
                ClientSize = new Size(e.Width, e.Height);
                Location = new Point(_animator.Direction == FormAnimator.AnimationDirection.Right ? Left : corner.X - Width,
                    _animator.Direction == FormAnimator.AnimationDirection.Down ? Top : corner.Y - Height);
            };
            _external.VisibleChange += (sender, e) => { if (e.IsVisible) Show(); else Hide(); };
            _external.OpenSpecialFolder += OnOpenSpecialFolder;
            _webRender.ObjectForScripting = _external;
            _webRender.Closing += (sender, e) => Close();

            // Start at the corner the taskbar gives: the point holds the vertical edge in X and
            // the horizontal edge in Y
            using (NotifyWndPosition position = new NotifyWndPosition())
            {
                NotifyWndPosition.Position start = position.GetStartUpCoordinate();
                StartPosition = FormStartPosition.Manual;
                Location = new Point(start.AnimationDirection == FormAnimator.AnimationDirection.Right ? start.Location.Y : start.Location.Y - Width,
                    start.AnimationDirection == FormAnimator.AnimationDirection.Down ? start.Location.X : start.Location.X - Height);
                _animator = new FormAnimator(this, FormAnimator.AnimationMethod.Slide, start.AnimationDirection, 250);
            }
            _webRender.Navigate(Path.Combine(Path.Combine(Application.StartupPath, Properties.Settings.Default.RESOURCES), Properties.Settings.Default.INDEX_HTML));
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                _external.ShowWindow();
            }
            else
            {
                _external.HideWindow();
            }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Hides when it loses focus, unless pinned or a dialog of its own has the focus
            if (!_external.IsPinned && !_external.IsContextWndAllowed)
            {
                Hide();
            }
        }

        private void OnOpenSpecialFolder(object sender, OpenSpecialFolderEventArgs e)
        {
            using (FolderBrowserDialogExt dialog = new FolderBrowserDialogExt())
            {
                if (!string.IsNullOrEmpty(e.RootFolder))
                {
                    dialog.RootFolder = Utils.Interop.Win32API.ILCreateFromPath(e.RootFolder);
                }
                dialog.SelectedPath = e.SelectedFolder;
                e.SelectedFolder = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : string.Empty;
            }
        }
    }
}
