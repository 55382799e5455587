/*
 * Wraps the shell folder browser, SHBrowseForFolder, as a WinForms CommonDialog. RunDialog fills a
 * BROWSEINFO with the root ID list, title and flags and hooks a browse callback. When the dialog
 * starts, the callback preselects SelectedPath. It disables OK when a selection has no file-system
 * path or is listed in NonSelectableDirectories, and it installs a FolderBrowserDialogFilter when
 * the dialog hands over its IUnknown. This object owns the root ID list: Reset, the RootFolder
 * setter and Dispose free it through the shell allocator.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Utils;
using Utils.Interop;
using WebClientEngine;
using System.Collections.Generic;

namespace WebClientEngine.UI
{
    /// <summary>
    /// Hands itself to each FolderBrowserDialogFilter it creates in the callback.
    /// </summary>
    public sealed class FolderBrowserDialogExt:CommonDialog, IBrowserDialogFilter
    {
        // Fields
        public const int BFFM_ENABLEOK = 1125;
        /// <summary>
        /// INITIALIZED, SELCHANGED and IUNKNOWN arrive as the callback's msg argument, while
        /// SETSELECTION and ENABLEOK are sent back to the dialog window.
        /// </summary>
        public const int BFFM_INITIALIZED = 1;
        public const int BFFM_SELCHANGED = 2;
        public const int BFFM_SETSELECTION = 1127;
        public const int BFFM_IUNKNOWN = 5;

        /// <summary>
        /// Keeps the delegate passed as lpfn reachable while native code may call it, so the
        /// garbage collector cannot reclaim it mid-dialog.
        /// </summary>
        private BrowseCallbackProc _callback;
        private string _descriptionText;
        /// <summary>
        /// Shell ID list of the tree's root, obtained from SHGetFolderLocation and released through
        /// IMalloc.
        /// </summary>
        private IntPtr _rootFolder;
        private string _selectedPath;
        /// <summary>
        /// Set only after a path comes back from the dialog; assigning SelectedPath clears it.
        /// </summary>
        private bool _selectedPathNeedsCheck;
        private bool _showNewFolderButton;
        /// <summary>
        /// Exposed through InvalidDirectories; within this class it is only cleared, in Dispose.
        /// </summary>
        private List<string> _invalidDirectories = new List<string>();
        /// <summary>
        /// Compared with the selected path by exact, case-sensitive string equality in the
        /// SELCHANGED case.
        /// </summary>
        private List<string> _nonSelectableDirectories = new List<string>();
        /// <summary>
        /// Starts true and, unlike the other settings, is left alone by Reset.
        /// </summary>
        private bool _showRootFolder = true;
        public FolderBrowserDialogExt()
        {
            // Reset acquires the root ID list, so construction throws InvalidOperationException
            // when neither folder location can be obtained.
            this.Reset();
        }
        /// <summary>
        /// Hidden from the designer and IntelliSense; subscriptions pass straight through to the
        /// base event.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public new event EventHandler HelpRequest
        {
            add
            {
                base.HelpRequest += value;
            }
            remove
            {
                base.HelpRequest -= value;
            }
        }
        /// <summary>
        /// Runs on the dialog's thread for each shell notification and returns 0 in every case.
        /// </summary>
        private int FolderBrowserDialog_BrowseCallbackProc(IntPtr hwnd, int msg, IntPtr lParam, IntPtr lpData)
        {
            switch (msg)
            {
                case BFFM_INITIALIZED:
                    // Preselects only when a path was set beforehand; wParam 1 tells the dialog
                    // that lParam is a path string, not an ID list.
                    if (_selectedPath.Length != 0)
                    {
                        Win32API.SendMessage(new HandleRef(null, hwnd), BFFM_SETSELECTION, 1, _selectedPath);
                    }
                    break;
                case BFFM_SELCHANGED:
                    {
                        IntPtr pidl = lParam;
                        if (pidl != IntPtr.Zero)
                        {
                            // MAX_PATH characters sized by the platform character width, freed
                            // right after the string is read.
                            IntPtr pszPath = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                            // Returns false for items with no file-system path, which disables OK.
                            bool pathRetVal = Win32API.SHGetPathFromIDList(pidl, pszPath);
                            string path = Marshal.PtrToStringAuto(pszPath);
                            Marshal.FreeHGlobal(pszPath);
                            // Example: with C:\Temp in the list, selecting C:\Temp greys out OK,
                            // but a path spelled c:\temp would not match.
                            if (_nonSelectableDirectories.Contains(path))
                            {
                                pathRetVal = false;
                            }
                            // lParam 1 enables OK and 0 disables it.
                            Win32API.SendMessage(new HandleRef(null, hwnd), BFFM_ENABLEOK, 0, pathRetVal ? 1 : 0);
                        }
                        break;
                    }
                case BFFM_IUNKNOWN:
                    {
                        // With no IUnknown there is no site to register a filter with, so the
                        // message is ignored.
                        if (lParam == IntPtr.Zero)
                            return 0;
                        IntPtr iUnk;
                        Marshal.QueryInterface(lParam, ref ShellGUIDs.IID_IFolderFilterSite, out iUnk);
                        IFolderFilterSite folderFilterSite = (IFolderFilterSite)Marshal.GetTypedObjectForIUnknown(iUnk, typeof (IFolderFilterSite));
                        // Registers a new filter built around this dialog with the dialog's filter
                        // site.
                        folderFilterSite.SetFilter(new FolderBrowserDialogFilter(this));
                        // Releases both the runtime wrapper and the raw reference added by
                        // QueryInterface.
                        Marshal.ReleaseComObject(folderFilterSite);
                        Marshal.Release(iUnk);
                        break;
                    }
                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Frees any current root, then asks for folder location 0 and falls back to -1, throwing
        /// if both fail. Description and SelectedPath become empty and the new-folder button is
        /// enabled again, while both directory lists and ShowRootFolder keep their values.
        /// </summary>
        public override void Reset()
        {
            if (_rootFolder != IntPtr.Zero)
            {
                IMalloc malloc = Win32API.GetMalloc();
                malloc.Free(_rootFolder);
                _rootFolder = IntPtr.Zero;
                if (malloc != null)
                {
                    Marshal.ReleaseComObject(malloc);
                }
            }
            Win32API.SHGetFolderLocation(IntPtr.Zero, 0, IntPtr.Zero, 0, out _rootFolder);
            if (_rootFolder == IntPtr.Zero)
            {
                Win32API.SHGetFolderLocation(IntPtr.Zero, -1, IntPtr.Zero, 0, out _rootFolder);
                if (_rootFolder == IntPtr.Zero)
                {
                    throw new InvalidOperationException("FolderBrowserDialogNoRootFolder");
                }
            }
            _descriptionText = string.Empty;
            _selectedPath = string.Empty;
            _selectedPathNeedsCheck = false;
            _showNewFolderButton = true;
        }

        /// <summary>
        /// Clears both lists and frees the root; exceptions here are swallowed so base.Dispose
        /// still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                _invalidDirectories.Clear();
                _nonSelectableDirectories.Clear();
                if (_callback != null)
                {
                    _callback = null;
                }
                if (_rootFolder != IntPtr.Zero)
                {
                    IMalloc malloc = Win32API.GetMalloc();
                    malloc.Free(_rootFolder);
                    _rootFolder = IntPtr.Zero;
                    if (malloc != null)
                    {
                        Marshal.ReleaseComObject(malloc);
                    }
                }
            }
            catch
            {
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Invoked by CommonDialog.ShowDialog; returns true only when the user chose an item.
        /// </summary>
        protected override bool RunDialog(IntPtr hWndOwner)
        {
            bool returnValue = false;
            // NewDialogStyle is always set; NoNewFolderButton is added when ShowNewFolderButton is
            // false.
            BrowseFlags flags = BrowseFlags.NewDialogStyle;
            if (!_showNewFolderButton)
            {
                flags |= BrowseFlags.NoNewFolderButton;
            }
            // The shell dialog needs a single-threaded apartment; the check only applies while
            // cross-thread call checking is enabled.
            if (Control.CheckForIllegalCrossThreadCalls && (Application.OleRequired() != ApartmentState.STA))
            {
                throw new ThreadStateException("ThreadMustBeSTA");
            }
            IntPtr pidlNative = IntPtr.Zero;
            var lpBuffer = IntPtr.Zero;
            var pszPath = IntPtr.Zero;
            try
            {
                BROWSEINFO browseInfo = new BROWSEINFO();
                // lpBuffer is the display-name buffer; pszPath receives the chosen item's full
                // path.
                lpBuffer = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                pszPath = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                _callback = new BrowseCallbackProc(FolderBrowserDialog_BrowseCallbackProc);
                browseInfo.pidlRoot = _rootFolder;
                browseInfo.hwndOwner = hWndOwner;
                browseInfo.pszDisplayName = lpBuffer;
                browseInfo.lpszTitle = _descriptionText;
                browseInfo.ulFlags = (int)flags;
                browseInfo.lpfn = _callback;
                browseInfo.lParam = IntPtr.Zero;
                browseInfo.iImage = 0;
                // Blocks until the dialog closes; IntPtr.Zero means the user cancelled.
                pidlNative = Win32API.SHBrowseForFolder(browseInfo);
                if (pidlNative != IntPtr.Zero)
                {
                    Win32API.SHGetPathFromIDList(pidlNative, pszPath);
                    // Marks the path as dialog-supplied, so the SelectedPath getter demands
                    // PathDiscovery permission before returning it.
                    _selectedPathNeedsCheck = true;
                    _selectedPath = Marshal.PtrToStringAuto(pszPath);
                    returnValue = true;
                }
            }
            finally
            {
                // Frees the returned ID list with the shell allocator and both HGlobal buffers
                // even when the dialog throws.
                IMalloc malloc = Win32API.GetMalloc();
                if (pidlNative != IntPtr.Zero)
                {
                    malloc.Free(pidlNative);
                }
                if (pszPath != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pszPath);
                }
                if (lpBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpBuffer);
                }
                if (malloc != null)
                {
                    Marshal.ReleaseComObject(malloc);
                }
                // The delegate is dropped only after SHBrowseForFolder has returned and no further
                // callbacks can arrive.
                _callback = null;
            }
            return returnValue;
        }

        // Properties
        [Localizable(true), Browsable(true), DefaultValue("")]
        public string Description
        {
            get
            {
                return _descriptionText;
            }
            set
            {
                // null is stored as empty, so the title passed to BROWSEINFO is never null.
                _descriptionText = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Setting this frees the stored ID list and keeps the new one; Reset and Dispose will
        /// later free whatever value was assigned.
        /// </summary>
        public IntPtr RootFolder
        {
            get
            {
                return _rootFolder;
            }
            set
            {
                // Assigning the pointer already held leaves it in place rather than freeing it.
                if (_rootFolder != IntPtr.Zero && _rootFolder != value)
                {
                    IMalloc malloc = Win32API.GetMalloc();
                    malloc.Free(_rootFolder);
                    Marshal.ReleaseComObject(malloc);
                }
                _rootFolder = value;
            }
        }

        public string SelectedPath
        {
            get
            {
                // Permission is demanded only for a non-empty path that came from the dialog; a
                // path set by code returns without a demand.
                if ((_selectedPath != null) && (_selectedPath.Length != 0) && _selectedPathNeedsCheck)
                {
                    new FileIOPermission(FileIOPermissionAccess.PathDiscovery, _selectedPath).Demand();
                }
                return _selectedPath;
            }
            set
            {
                // null becomes empty, and a path set by code skips the permission demand.
                _selectedPath = value ?? string.Empty;
                _selectedPathNeedsCheck = false;
            }
        }

        [Browsable(true), Localizable(false), DefaultValue(true)]
        public bool ShowNewFolderButton
        {
            get
            {
                return _showNewFolderButton;
            }
            set
            {
                _showNewFolderButton = value;
            }
        }

        /// <summary>
        /// Both return the live lists, so callers edit them directly, and their contents survive
        /// Reset.
        /// </summary>
        public List<string> InvalidDirectories { get { return _invalidDirectories; } }
        public List<string> NonSelectableDirectories { get { return _nonSelectableDirectories; } }
        public bool ShowRootFolder
        {
            get { return _showRootFolder; }
            set { _showRootFolder = value; }
        }
        public string Root
        {
            get
            {
                // Converts the root ID list into a path through a MAX_PATH buffer; any exception
                // is swallowed and the empty string returned.
                string path = string.Empty;
                IntPtr pszPath = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                try
                {
                    Win32API.SHGetPathFromIDList(_rootFolder, pszPath);
                    path = Marshal.PtrToStringAuto(pszPath);
                }
                catch { }
                finally
                {
                    if (pszPath != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pszPath);
                    }
                }
                return path;
            }

        }
    }
}
