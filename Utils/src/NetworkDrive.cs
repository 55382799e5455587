/*
 * Connects a network share and lists network resources through the Windows networking functions in
 * mpr.dll. MapDrive builds a disk resource from LocalDrive and ShareName, turns the switches into
 * CONNECT_ flags and adds the connection, throwing a Win32Exception on any non-zero result.
 * GetNetworkDrives reads an enumeration in batches into one unmanaged buffer until
 * ERROR_NO_MORE_ITEMS. It keeps the entries of the wanted display type and frees the buffer and
 * the handle even when a call fails. Only the properties carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Utils.Interop;

namespace Utils
{
    /// <summary>
    /// Connects network shares and lists the connected ones, through the Windows networking API.
    /// </summary>
    public class NetworkDrive : IDisposable
    {
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        private const int CONNECT_INTERACTIVE = 0x00000008;
        private const int CONNECT_PROMPT = 0x00000010;
        private const int CONNECT_CMD_SAVECRED = 0x00001000;
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetOpenEnum(ResourceScope dwScope, ResourceType dwType, ResourceUsage dwUsage, IntPtr lpNetResource, out IntPtr lphEnum);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        [DllImport("mpr.dll")]
        private static extern int WNetCloseEnum(IntPtr hEnum);

        /// <summary>
        /// Drops a conflicting connection to the share and connects again.
        /// </summary>
        public bool Force { get; set; }
        /// <summary>
        /// Adds CONNECT_UPDATE_PROFILE, so the connection is remembered in the user profile and
        /// restored at later logons.
        /// </summary>
        public bool Persistent { get; set; }
        /// <summary>
        /// Adds CONNECT_INTERACTIVE and CONNECT_PROMPT, letting the system ask the user for
        /// credentials.
        /// </summary>
        public bool PromptForCredentials { get; set; }
        public bool SaveCredentials { get; set; }
        /// <summary>
        /// The local name, such as "M:", or null to connect without one.
        /// </summary>
        public string LocalDrive { get; set; }
        /// <summary>
        /// The remote name handed to WNetAddConnection2, a UNC path such as \\fileserver\public;
        /// with no LocalDrive it also names the connection that Force cancels.
        /// </summary>
        public string ShareName { get; set; }

        public void MapDrive(string username, string password)
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = ResourceType.DISKTREE;
            resource.lpLocalName = LocalDrive;
            resource.lpRemoteName = ShareName;

            int flags = 0;
            if (Persistent) flags |= CONNECT_UPDATE_PROFILE;
            if (PromptForCredentials) flags |= CONNECT_INTERACTIVE | CONNECT_PROMPT;
            if (SaveCredentials) flags |= CONNECT_CMD_SAVECRED;

            int result = WNetAddConnection2(resource, password, username, flags);
            if (Force && (result == ERROR_ALREADY_ASSIGNED || result == ERROR_SESSION_CREDENTIAL_CONFLICT))
            {
                // The existing connection is named by the local drive when there is one, else by
                // the share, and force true drops it even with open files. The cancel result is
                // ignored and only the second add decides success, so the retry happens at most
                // once.
                WNetCancelConnection2(LocalDrive ?? ShareName, 0, true);
                result = WNetAddConnection2(resource, password, username, flags);
            }
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        /// <summary>
        /// The resources of the given scope, type and usage whose display type is displayType.
        /// </summary>
        public List<NETRESOURCE> GetNetworkDrives(ResourceScope scope, ResourceType type, ResourceUsage usage, ResourceDisplayType displayType)
        {
            List<NETRESOURCE> drives = new List<NETRESOURCE>();
            IntPtr handle;
            // IntPtr.Zero starts at the root of the network; a failure here throws before the
            // buffer is allocated, so there is nothing to free.
            int result = WNetOpenEnum(scope, type, usage, IntPtr.Zero, out handle);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            int bufferSize = 16384;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                while (true)
                {
                    // count -1 asks for as many entries as fit, and size is reset each pass
                    // because the call writes back through both refs. Any result but success or
                    // ERROR_NO_MORE_ITEMS throws, including a buffer too small for one entry.
                    int count = -1;
                    int size = bufferSize;
                    result = WNetEnumResource(handle, ref count, buffer, ref size);
                    if (result == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Entries lie back to back: with SizeOf(NETRESOURCE) = s, entry 2 starts
                        // at buffer + 2s. PtrToStructure copies the strings into managed ones, so
                        // the kept entries outlive the next batch and the freed buffer.
                        IntPtr item = (IntPtr)((long)buffer + i * Marshal.SizeOf(typeof(NETRESOURCE)));
                        NETRESOURCE resource = (NETRESOURCE)Marshal.PtrToStructure(item, typeof(NETRESOURCE));
                        if (resource.dwDisplayType == displayType)
                        {
                            drives.Add(resource);
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                WNetCloseEnum(handle);
            }
            return drives;
        }

        /// <summary>
        /// Nothing to release: GetNetworkDrives frees its own buffer and handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
