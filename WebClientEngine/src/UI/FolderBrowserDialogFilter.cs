/*
 * Decides, per item, whether a shell folder-browse dialog shows it, using rules from an injected
 * IBrowserDialogFilter. ShouldShow turns each item identifier into a path, checks it against the
 * filter's root, attributes and directory lists, and returns S_OK to show or S_FALSE to hide.
 */
namespace WebClientEngine.UI
{
    using Utils;
    using Utils.Interop;

    using WebClientEngine;


    using System;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    [ComVisible(true)]
    [Guid("3766C955-DA6F-4fbc-AD36-311E342EF180")]
    public class FolderBrowserDialogFilter: IFolderFilter, IDisposable
    {
        private IBrowserDialogFilter _filter = null; 

        public FolderBrowserDialogFilter()
        {

        }

        public FolderBrowserDialogFilter(IBrowserDialogFilter filter)
        {
            _filter = filter;
        }

        ~FolderBrowserDialogFilter()
        {
            Dispose();
        }

        public int ShouldShow(object psf, IntPtr pidlFolder, IntPtr pidlItem)
        {
            IShellFolder folder = (IShellFolder)psf;
            STRRET pName;
            // Two display names are fetched with different flags; the second is the fallback when
            // the first cannot build a DirectoryInfo.
            folder.GetDisplayNameOf(pidlItem, 32768u, out pName);
            STRRET pNormalName;
            folder.GetDisplayNameOf(pidlItem, 4096u, out pNormalName);
            String name = String.Empty;
            String normalName = String.Empty;
            Win32API.StrRetToBSTR(ref pName, IntPtr.Zero, out name);
            Win32API.StrRetToBSTR(ref pNormalName, IntPtr.Zero, out normalName);
            DirectoryInfo info = null;
            try
            {
                info = new DirectoryInfo(name);
            }
            catch
            {
                // The first GUID found in the unusable name replaces it, so the invalid-directory
                // check can still match that GUID.
                if (!String.IsNullOrEmpty(name))
                {
                    MatchCollection matches = Helpers.GuidPattern.Matches(name);
                    if (matches.Count > 0)
                        name = matches[0].Value;
                }
                info = new DirectoryInfo(normalName);
            }

            try
            {
                // Hidden unless all hold: not the filter root (or no root set); nonexistent
                // (attributes -1) or a directory that is visible or listed non-selectable; and
                // neither full path nor name listed invalid.
                if (!((info.FullName != _filter.Root || String.IsNullOrEmpty(_filter.Root)) &&
                    ((info.Attributes == (FileAttributes)(-1)) || ((((info.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) &&
                     (((info.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden) ||
                     (_filter.NonSelectableDirectories.Contains(info.FullName)))) && 
                    !_filter.InvalidDirectories.Contains(info.FullName) &&
                    !_filter.InvalidDirectories.Contains(name))))
                {
                    return (int)HRESULT.S_FALSE;
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a null filter, is only logged and the item falls through
                // to S_OK, so it is shown.
                Helpers.ToConsole("FolderBrowserDialogFilter.ShouldShow, Exception={0}", ex.Message); 
            }

            return (int)HRESULT.S_OK;
        }

        public int GetEnumFlags(object psf, IntPtr pidlFolder, IntPtr phwnd, out uint pgrfFlags)
        {
            pgrfFlags = 32u;

            return (int)HRESULT.S_OK;
        }

        public void Dispose()
        {
            _filter = null; 
        }
    }
}
