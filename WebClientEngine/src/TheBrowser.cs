using System.Runtime.Remoting;
using System.Drawing.Printing;
using System.Windows.Forms;
using mshtml;
using System;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;


namespace WebClientEngine
{
    /// <summary>
    /// 定义事件参数
    /// </summary>
    public class SizeEventArgs : System.EventArgs
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public SizeEventArgs()
        { }

        /// <summary>
        /// 带参数的构造函数
        /// </summary>
        /// <param name="Width"></param>
        /// <param name="Height"></param>
        public SizeEventArgs(int Width, int Height)
        {
            // Both values are stored unchecked, so zero or negative sizes pass through as given.
            this.Width = Width;
            this.Height = Height;
        }
        /// <summary>
        /// WebBrowser的高度
        /// </summary>
        public int Height = 0;

        /// <summary>
        /// WebBrowser的宽度
        /// </summary>
        public int Width = 0;
    }

    /// <summary>
    /// 定义事件参数
    /// </summary>
    public class VisibleChangeEventArgs : System.EventArgs
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public VisibleChangeEventArgs()
        { }

        /// <summary>
        /// 带参数的构造函数
        /// </summary>
        /// <param name="isvisible"></param>
        public VisibleChangeEventArgs(bool isvisible)
        {
            // A default-constructed instance reports IsVisible as false.
            this.IsVisible = isvisible;
        }
        /// <summary>
        /// Panel的Show和Hide
        /// </summary>
        public bool IsVisible = false;
    }

    /// <summary>
    /// 定义事件参数
    /// </summary>
    public class OpenSpecialFolderEventArgs : System.EventArgs
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public OpenSpecialFolderEventArgs()
        { }

        /// <summary>
        /// 带rootfolder参数的构造函数
        /// </summary>
        /// <param name="rootFolder"></param>
        public OpenSpecialFolderEventArgs(string rootFolder)
        {
            // SelectedFolder stays an empty string here, and handlers should read that as no
            // initial selection.
            this.RootFolder = rootFolder;
        }

        /// <summary>
        /// 带rootfolder和selectedfolder的构造函数
        /// </summary>
        /// <param name="rootFolder"></param>
        /// <param name="selectedFolder"></param>
        public OpenSpecialFolderEventArgs(string rootFolder, string selectedFolder)
        {
            // Null arguments replace the empty-string defaults, so handlers cannot assume these
            // fields are non-null.
            this.RootFolder = rootFolder;
            this.SelectedFolder = selectedFolder;
        }

        /// <summary>
        /// 根文件夹
        /// </summary>
        public string RootFolder = string.Empty;

        /// <summary>
        /// 初始选中的文件夹
        /// </summary>
        public string SelectedFolder = string.Empty;
    }
}
