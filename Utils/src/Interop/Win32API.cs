/*
 * P/Invoke declarations grouped by the DLL that exports them, plus small managed wrappers that
 * take care of error text and native ownership. Declarations with SetLastError let
 * Marshal.GetLastWin32Error read the failure code afterwards. Native calls whose managed wrapper
 * shares their name are kept private and either renamed through EntryPoint or overloaded. The
 * folder helpers turn a path into an ID list, open a shell window on it and always free that list.
 * CreateProcessAsUser takes the token of the console session's user, launches a program on that
 * user's desktop and closes every handle it obtained on each path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace Utils.Interop
{
    /// <summary>
    /// Windows API entry points used by the library and its callers.
    /// </summary>
    public static class Win32API
    {
        #region kernel32

        /// <summary>
        /// Returns false when the process already has a console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// When no session is attached to the console, this returns an invalid session ID.
        /// WTSQueryUserToken then fails, and the failure text is reported through message.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        /// <summary>
        /// Opens a console for this process and points Console.Out at it.
        /// </summary>
        public static bool AllocConsoleHelper()
        {
            bool result = AllocConsole();
            // Console.Out is replaced even when AllocConsole fails, for example when a console
            // already exists. AutoFlush makes each write appear immediately.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            return result;
        }

        public static bool FreeConsoleHelper()
        {
            return FreeConsole();
        }

        #endregion

        #region advapi32

        /// <summary>
        /// Returns an int where any non-zero value means success.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr existingTokenHandle, int securityImpersonationLevel, ref IntPtr duplicateTokenHandle);

        /// <summary>
        /// Private so callers go through the public overload below, which prepares the token,
        /// STARTUPINFO and error text.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateProcessAsUserW")]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenSCManagerW")]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenServiceW")]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateServiceW")]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, ServiceAccessRights dwDesiredAccess, ServiceType dwServiceType, ServiceStart dwStartType, ServiceError dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, string lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartServiceW")]
        public static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfigW")]
        public static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
        public static extern int ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryServiceConfig2W")]
        public static extern int QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr buffer, int cbBufSize, out int pcbBytesNeeded);

        #endregion

        #region wtsapi32

        /// <summary>
        /// Succeeds only for a caller that holds the SE_TCB_NAME privilege, which LocalSystem has.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        #endregion

        #region user32

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        /// <summary>
        /// The two overloads differ only in whether lParam is a string or an int.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(HandleRef hWnd, int msg, int wParam, string lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(HandleRef hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Whether the wait ended by idle or by timeout does not affect the wrapper's result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint WaitForInputIdle(IntPtr hProcess, uint dwMilliseconds);

        #endregion

        #region shell32 and shlwapi

        /// <summary>
        /// The StringBuilder needs a capacity of at least 260 characters.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// The caller owns the returned ID list and must free it.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetFolderLocation(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwReserved, out IntPtr ppidl);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, IntPtr pszPath);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHBrowseForFolder([In] BROWSEINFO lpbi);

        [DllImport("shell32.dll")]
        private static extern int SHGetMalloc(out IMalloc ppMalloc);

        /// <summary>
        /// Parses shell namespace names as well as file system paths. It returns an HRESULT, where
        /// 0 means success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

        /// <summary>
        /// Returns IntPtr.Zero for a path it cannot resolve, which OpenFolder reports as false.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ILCreateFromPath(string pszPath);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        /// <summary>
        /// Renamed through EntryPoint so the public wrappers can use the API's own name.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHOpenFolderAndSelectItems")]
        private static extern int SHOpenFolderAndSelectItemsNative(IntPtr pidlFolder, uint cidl, IntPtr apidl, int dwFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHAssocEnumHandlers(string pszExtra, ASSOC_FILTER afFilter, out IEnumAssocHandlers ppEnumHandler);

        /// <summary>
        /// Converts the STRRET to a managed string, using pidl to resolve offset-based results.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrRetToBSTR(ref STRRET pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);

        /// <summary>
        /// The shell's allocator; the caller releases it with Marshal.ReleaseComObject.
        /// </summary>
        public static IMalloc GetMalloc()
        {
            IMalloc malloc;
            // A failing HRESULT throws, so a returned allocator is always usable.
            Marshal.ThrowExceptionForHR(SHGetMalloc(out malloc));
            return malloc;
        }

        /// <summary>
        /// Opens a shell window on path, parsed by the shell namespace.
        /// </summary>
        public static bool SHOpenFolderAndSelectItems(string path, int flags)
        {
            IntPtr pidl;
            uint attributes;
            // Requests no attributes (sfgaoIn 0). A failed parse allocates nothing and opens
            // nothing.
            if (SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out attributes) != 0)
            {
                return false;
            }
            // OpenFolder takes ownership of the ID list and frees it.
            return OpenFolder(pidl, flags);
        }

        /// <summary>
        /// Opens a shell window on path, taken as a file system path.
        /// </summary>
        public static bool SHOpenFolderAndSelectItems2(string path, int flags)
        {
            // The ID list from ILCreateFromPath goes straight to OpenFolder, which also handles a
            // zero result.
            return OpenFolder(ILCreateFromPath(path), flags);
        }

        /// <summary>
        /// Opens a shell window on the ID list, which it then frees; false for none.
        /// </summary>
        private static bool OpenFolder(IntPtr pidl, int flags)
        {
            if (pidl == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                // Success means an HRESULT of exactly 0. No separate item array is passed.
                return SHOpenFolderAndSelectItemsNative(pidl, 0, IntPtr.Zero, flags) == 0;
            }
            finally
            {
                // Runs even when the call throws. Callers hand over ownership of pidl and must not
                // free it themselves.
                ILFree(pidl);
            }
        }

        #endregion

        /// <summary>
        /// Starts application (from directory) with arguments on the desktop of the user at the
        /// console, waiting up to waitForInputIdle ms for it to be ready.
        /// </summary>
        public static bool CreateProcessAsUser(string application, string directory, string arguments, out string message, int waitForInputIdle)
        {
            // The out parameter is assigned first, so it is empty on success.
            message = string.Empty;
            IntPtr token = IntPtr.Zero;
            try
            {
                // Uses the token of the user at the physical console, not of a remote session. The
                // process therefore starts on that user's desktop.
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                {
                    message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(si);
                // Selects the interactive window station and its default desktop, so the window is
                // visible to the user.
                si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                // For example, a directory of C:\Apps, an application of viewer and arguments of
                // -x give "C:\Apps\viewer.exe" -x. The quotes keep a path with spaces as one
                // token.
                string commandLine = string.Format("\"{0}\" {1}", Path.Combine(directory, application + ".exe"), arguments);
                // With a null application name, the executable is taken from the first quoted
                // token of the command line, and directory becomes the working folder.
                if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, directory, ref si, out pi))
                {
                    message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }
                // Zero or a negative value skips the wait entirely.
                if (waitForInputIdle > 0)
                {
                    WaitForInputIdle(pi.hProcess, (uint)waitForInputIdle);
                }
                // Closing these handles does not stop the process; it only means the wrapper keeps
                // no way to track the process.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                // The token is released on every path, including the early returns on failure.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }
    }

    public static class Win32ErrorHelper
    {
        public static bool VerifyResult(int hr)
        {
            // Only S_OK counts as success. S_FALSE (1) and negative failure codes both return
            // false.
            return hr == (int)HRESULT.S_OK;
        }
    }
}
