/*
 * Managed declarations of the Windows structures, enums and COM interfaces that Win32API and its
 * callers pass to native code. Sequential layout keeps fields in their declared order so each
 * struct lines up with its native counterpart. The Unicode character set marshals strings as
 * UTF-16 to match the W entry points. Most enums hold only the values the code needs, and Flags
 * enums combine with |. Each ComImport interface must list its methods in vtable order, because
 * calls bind by slot and not by name. Methods marked PreserveSig return the raw HRESULT, while
 * unmarked ones throw a COMException on a failing HRESULT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Utils.Interop
{
    /// <summary>
    /// Filled by GetWindowRect. Width is right minus left; for example, left 10 and right 110 give
    /// a width of 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// cb must hold Marshal.SizeOf of the struct before it is passed to CreateProcessAsUser, which
    /// the wrapper in Win32API does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        /// <summary>
        /// Fields declared together keep their left-to-right order in the layout, so reordering
        /// them would shift every later field.
        /// </summary>
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// The process and thread handles returned here belong to the caller. The
    /// Win32API.CreateProcessAsUser wrapper closes both.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Win32ErrorHelper.VerifyResult accepts only S_OK, so S_FALSE counts as a failure there.
    /// </summary>
    public enum HRESULT
    {
        S_OK = 0,
        S_FALSE = 1
    }

    /// <summary>
    /// Passed as the int nFolder argument of SHGetSpecialFolderPath or SHGetFolderLocation after a
    /// cast.
    /// </summary>
    public enum CSIDL
    {
        CSIDL_DESKTOPDIRECTORY = 0x0010,
        CSIDL_WINDOWS = 0x0024
    }

    /// <summary>
    /// Passed as the int flags argument of the SHOpenFolderAndSelectItems wrappers.
    /// </summary>
    public enum SHOpenFolderAndSelectItemsFlags
    {
        None = 0
    }

    #region Services

    /// <summary>
    /// Flags enums let rights combine. For example, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG
    /// gives 0x0003.
    /// </summary>
    [Flags]
    public enum ServiceControlAccessRights : uint
    {
        SC_MANAGER_ALL_ACCESS = 0xF003F
    }

    [Flags]
    public enum ServiceAccessRights : uint
    {
        SERVICE_QUERY_CONFIG = 0x0001,
        SERVICE_CHANGE_CONFIG = 0x0002,
        SERVICE_START = 0x0010,
        SERVICE_ALL_ACCESS = 0xF01FF
    }

    /// <summary>
    /// CreateService takes this enum directly, while ChangeServiceConfig takes a uint and needs a
    /// cast.
    /// </summary>
    public enum ServiceStart : uint
    {
        SERVICE_BOOT_START = 0,
        SERVICE_SYSTEM_START = 1,
        SERVICE_AUTO_START = 2,
        SERVICE_DEMAND_START = 3,
        SERVICE_DISABLED = 4
    }

    public enum ServiceError : uint
    {
        SERVICE_ERROR_IGNORE = 0,
        SERVICE_ERROR_NORMAL = 1,
        SERVICE_ERROR_SEVERE = 2,
        SERVICE_ERROR_CRITICAL = 3
    }

    /// <summary>
    /// The level tells ChangeServiceConfig2 and QueryServiceConfig2 which struct the buffer holds:
    /// 1 for SERVICE_DESCRIPTION, 2 for SERVICE_FAILURE_ACTIONS and 3 for
    /// SERVICE_DELAYED_AUTO_START_INFO.
    /// </summary>
    public enum ServiceConfig2InfoLevel : int
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2,
        SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3
    }

    public enum SC_ACTION_TYPE : int
    {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1
    }

    /// <summary>
    /// One failure action. An array of these is referenced from
    /// SERVICE_FAILURE_ACTIONS.lpsaActions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SC_ACTION
    {
        public SC_ACTION_TYPE Type;
        public int Delay;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_FAILURE_ACTIONS
    {
        public int dwResetPeriod;
        public string lpRebootMsg;
        public string lpCommand;
        public int cActions;
        /// <summary>
        /// Because this is an IntPtr, the caller must copy the SC_ACTION array into unmanaged
        /// memory, keep it alive for the call and free it afterwards. cActions must equal the
        /// number of elements copied.
        /// </summary>
        public IntPtr lpsaActions;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_DESCRIPTION
    {
        public string lpDescription;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_DELAYED_AUTO_START_INFO
    {
        /// <summary>
        /// A bool field marshals by default as a 4-byte Windows BOOL, which matches the native
        /// field.
        /// </summary>
        public bool fDelayedAutostart;
    }

    #endregion

    #region Network resources (mpr)

    public enum ResourceScope : int
    {
        CONNECTED = 1
    }

    public enum ResourceType : int
    {
        DISKTREE = 1
    }

    [Flags]
    public enum ResourceUsage : uint
    {
        CONNECTABLE = 0x00000001,
        CONTAINER = 0x00000002,
        RESERVED = 0x80000000
    }

    public enum ResourceDisplayType : int
    {
        SHARE = 3
    }

    /// <summary>
    /// A class rather than a struct, so passing it to a native call passes a pointer to the
    /// marshaled copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class NETRESOURCE
    {
        public ResourceScope dwScope;
        public ResourceType dwType;
        public ResourceDisplayType dwDisplayType;
        public ResourceUsage dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    #endregion

    #region Shell

    /// <summary>
    /// A delegate stored in BROWSEINFO.lpfn must stay referenced until SHBrowseForFolder returns.
    /// Otherwise the garbage collector can collect the function pointer that native code still
    /// calls.
    /// </summary>
    public delegate int BrowseCallbackProc(IntPtr hwnd, int msg, IntPtr lParam, IntPtr lpData);

    /// <summary>
    /// Combined into BROWSEINFO.ulFlags as an int. For example, NewDialogStyle | NoNewFolderButton
    /// gives 0x0240.
    /// </summary>
    [Flags]
    public enum BrowseFlags
    {
        NewDialogStyle = 0x0040,
        NoNewFolderButton = 0x0200
    }

    /// <summary>
    /// Passed to SHBrowseForFolder as an [In] class, so changes made by native code are not copied
    /// back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class BROWSEINFO
    {
        public IntPtr hwndOwner;
        public IntPtr pidlRoot;
        public IntPtr pszDisplayName;
        public string lpszTitle;
        public int ulFlags;
        public BrowseCallbackProc lpfn;
        public IntPtr lParam;
        public int iImage;
    }

    /// <summary>
    /// Filled by IShellFolder.GetDisplayNameOf. StrRetToBSTR turns it into a string, choosing the
    /// field according to uType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STRRET
    {
        public uint uType;
        public IntPtr pOleStr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] cStr;
    }

    /// <summary>
    /// Holds the same GUID as the IFolderFilterSite attribute, for calls that take an interface ID
    /// as a Guid value.
    /// </summary>
    public static class ShellGUIDs
    {
        public static Guid IID_IFolderFilterSite = new Guid("C0A651F5-B48B-11d2-B5ED-006097C686F6");
    }

    /// <summary>
    /// Every method is PreserveSig and returns raw values. Free releases memory that the shell
    /// allocated, such as ID lists.
    /// </summary>
    [ComImport, Guid("00000002-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMalloc
    {
        [PreserveSig] IntPtr Alloc(int cb);
        [PreserveSig] IntPtr Realloc(IntPtr pv, int cb);
        [PreserveSig] void Free(IntPtr pv);
        [PreserveSig] int GetSize(IntPtr pv);
        [PreserveSig] int DidAlloc(IntPtr pv);
        [PreserveSig] void HeapMinimize();
    }

    [ComImport, Guid("9CC22886-DC8E-11d2-B1D0-00C04F8EEB3E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFolderFilter
    {
        /// <summary>
        /// The HRESULT decides visibility: S_OK shows the item and S_FALSE hides it.
        /// </summary>
        [PreserveSig] int ShouldShow([MarshalAs(UnmanagedType.IUnknown)] object psf, IntPtr pidlFolder, IntPtr pidlItem);
        [PreserveSig] int GetEnumFlags([MarshalAs(UnmanagedType.IUnknown)] object psf, IntPtr pidlFolder, IntPtr phwnd, out uint pgrfFlags);
    }

    [ComImport, Guid("C0A651F5-B48B-11d2-B5ED-006097C686F6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFolderFilterSite
    {
        void SetFilter([MarshalAs(UnmanagedType.IUnknown)] object punk);
    }

    /// <summary>
    /// None of these methods is PreserveSig except CompareIDs, so a failing HRESULT throws.
    /// CompareIDs encodes its comparison result in the returned HRESULT.
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellFolder
    {
        void ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, IntPtr pchEaten, out IntPtr ppidl, IntPtr pdwAttributes);
        void EnumObjects(IntPtr hwnd, int grfFlags, out IntPtr ppenumIDList);
        void BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        void BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        void CreateViewObject(IntPtr hwndOwner, ref Guid riid, out IntPtr ppv);
        void GetAttributesOf(uint cidl, IntPtr apidl, ref uint rgfInOut);
        void GetUIObjectOf(IntPtr hwndOwner, uint cidl, IntPtr apidl, ref Guid riid, IntPtr rgfReserved, out IntPtr ppv);
        void GetDisplayNameOf(IntPtr pidl, uint uFlags, out STRRET pName);
    }

    public enum ASSOC_FILTER
    {
        ASSOC_FILTER_NONE = 0
    }

    [Flags]
    public enum AssocF : uint
    {
        Verify = 0x40
    }

    public enum AssocStr
    {
        Executable = 2
    }

    [ComImport, Guid("973810ae-9599-4b88-9e4d-6ee98c9552da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumAssocHandlers
    {
        /// <summary>
        /// rgelt is a single out parameter, so callers pass celt 1 and loop until the result is
        /// non-zero or pceltFetched is 0.
        /// </summary>
        [PreserveSig] int Next(uint celt, out IAssocHandler rgelt, out int pceltFetched);
    }

    [ComImport, Guid("F04061AC-1659-4a3f-A954-775AA57FC083"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssocHandler
    {
        /// <summary>
        /// The returned string is marshaled from a native wide string into a managed string.
        /// </summary>
        void GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
    }

    public static class KnownFolder
    {
        /// <summary>
        /// Passed to IKnownFolderManager.GetFolder to obtain the matching IKnownFolder.
        /// </summary>
        public static readonly Guid ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeFolderDefinition
    {
        public int category;
        public string name;
        public string description;
        public Guid parentId;
        public string relativePath;
        public string parsingName;
        public string tooltip;
        public string localizedName;
        public string icon;
        public string security;
        public uint attributes;
        public int definitionOptions;
        public Guid folderTypeId;
    }

    /// <summary>
    /// No method here is PreserveSig, so failures surface as COMException, and results come back as
    /// return values.
    /// </summary>
    [ComImport, Guid("3AA7AF7E-9B36-420c-A8E3-F77D4674A488"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IKnownFolder
    {
        Guid GetId();
        int GetCategory();
        [return: MarshalAs(UnmanagedType.Interface)] object GetShellItem(uint dwFlags, ref Guid riid);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetPath(uint dwFlags);
        void SetPath(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszPath);
        IntPtr GetIDList(uint dwFlags);
        Guid GetFolderType();
        uint GetRedirectionCapabilities();
        void GetFolderDefinition(out NativeFolderDefinition pKFD);
    }

    [ComImport, Guid("8BE2D872-86AA-4d47-B776-32CCA40C7018"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IKnownFolderManager
    {
        Guid FolderIdFromCsidl(int nCsidl);
        int FolderIdToCsidl([In] ref Guid rfid);
        void GetFolderIds(out IntPtr ppKFId, out uint pCount);
        /// <summary>
        /// LPStruct marshals the Guid by reference, as the native call expects.
        /// </summary>
        void GetFolder([In, MarshalAs(UnmanagedType.LPStruct)] Guid rfid, out IKnownFolder ppkf);
    }

    /// <summary>
    /// Creating this class creates the COM object through its class GUID. The extern members are
    /// runtime-implemented and forward each call to that object.
    /// </summary>
    [ComImport, Guid("4df0c730-df9d-4ae3-9153-aa6b82e9795a"), ClassInterface(ClassInterfaceType.None)]
    public class KnownFolderManagerClass : IKnownFolderManager
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern Guid FolderIdFromCsidl(int nCsidl);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern int FolderIdToCsidl([In] ref Guid rfid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetFolderIds(out IntPtr ppKFId, out uint pCount);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetFolder([In, MarshalAs(UnmanagedType.LPStruct)] Guid rfid, out IKnownFolder ppkf);
    }

    #endregion

    /// <summary>
    /// Both methods are PreserveSig, so the caller gets the HRESULT and the option masks through
    /// the ref parameters.
    /// </summary>
    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        [PreserveSig] int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions);
        [PreserveSig] int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
