using System;

namespace Utils
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Security;
    using System.Security.Permissions;

    using Utils.Interop;

    /// <summary>
    /// Library for managing services on the system using SCManager
    /// </summary>
    public class ServiceControlManager : IDisposable
    {
        /// <summary>
        /// Constant meant to be used in ChangeServiceConfig API function if you don't want to change certain parameter
        /// </summary>
        protected const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        /// <summary>
        /// Handle to the service control manager database
        /// </summary>
        protected IntPtr SCManager;
        protected bool disposed;

        /// <summary>
        /// Opens an existing service.
        /// </summary>
        /// <param name="serviceName">The name of the service to be opened.</param>
        /// <param name="desiredAccess">The ACCESS level</param>
        /// <returns>handle to sevice</returns>
        private IntPtr OpenService(string serviceName, ServiceAccessRights desiredAccess)
        {
            // On failure the message is printed and IntPtr.Zero is returned. Callers must check
            // for it and close any non-zero handle themselves.
            IntPtr SH = Win32API.OpenService(SCManager, serviceName, desiredAccess);
            
            if (SH == IntPtr.Zero)
            {
                this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            
            return SH;
        }

        private IntPtr OpenService(ServiceAccessRights desiredAccess)
        {
            // Uses the name given at construction; that name is empty unless a name-taking
            // constructor was used.
            return this.OpenService(this.sname, desiredAccess);
        }

        /// <summary>
        /// Creates service
        /// </summary>
        /// <returns>handle to service</returns>
        private IntPtr CreateService(ServiceAccessRights desiredAccess, string displayName, ServiceType dwServiceType, ServiceStart dwStartType, ServiceError dwErrorControl, string lpBinaryPathName)
        {
            // The trailing nulls pass no load order group, tag, dependencies, account or password.
            // With no account given, the service runs as LocalSystem.
            IntPtr SH = Win32API.CreateService(this.SCManager, this.sname, displayName, desiredAccess, dwServiceType, dwStartType, dwErrorControl, lpBinaryPathName, null, null, null, null, null);
            if (SH == IntPtr.Zero)
            {
                this.PrintErrorMessage(this.sname, new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            
            return SH;
        }

        /// <summary>
        /// Writes an error message for the given service to the console, unless errors are not to
        /// be shown.
        /// </summary>
        /// <param name="servername">Name of the service; the type name is used when empty.</param>
        /// <param name="errormessage">The error message.</param>
        private void PrintErrorMessage(string servername, string errormessage)
        {
            // When the service name is empty, the class name stands in, so the message still names
            // a source.
            if (this.showError)
                Helpers.ToConsole(EventLogEntryType.Error, "ServiceControlManager exception: Service - {0}, message - {1}", new object[] { !StringUtils.IsEmpty(servername) ? servername : this.GetType().Name, errormessage });
        }

        /// <summary>
        /// Contains service name
        /// </summary>
        protected string sname = String.Empty;
        
        protected bool showError = true;

        /// <summary>
        /// Opens the service control manager database.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public ServiceControlManager()
        {
            this.Initialize();
        }

        /// <summary>
        /// sname keeps its empty default here, so the overloads without a service name act on an
        /// empty name.
        /// </summary>
        public ServiceControlManager(bool showerror)
        {
            this.showError = showerror;
            this.Initialize();
        }

        /// <summary>
        /// Opens the service control manager database for the specified service.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public ServiceControlManager(string servicename)
        {
            this.sname = servicename;
            this.Initialize();
        }

        /// <summary>
        /// Returns a new instance.
        /// </summary>
        /// <param name="servicename">Name of the service.</param>
        /// <param name="showerror">Whether errors should be shown.</param>
        public ServiceControlManager(string servicename, bool showerror)
        {
            this.showError = showerror;
            this.sname = servicename;
            this.Initialize();
        }


        /// <summary>
        /// Opens a service control manager database.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // SC_MANAGER_ALL_ACCESS generally needs administrator rights. On failure the
                // message is only printed and SCManager stays IntPtr.Zero, so every later call
                // uses that zero handle.
                this.SCManager = Win32API.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_ALL_ACCESS);
                if (this.SCManager == IntPtr.Zero)
                {
                    this.PrintErrorMessage(this.sname, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            catch (Exception err)
            {
                this.PrintErrorMessage(this.sname, err.Message);
            }
        }

        /// <summary>
        /// Determines if the service has a restart on failure policy.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>True if the service has at least one restart on failure restart policy; false if it doesn't.</returns>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public bool HasRestartOnFailure(string serviceName)
        {
            IntPtr serviceHandle = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            bool hasRestartConfigured = false;
            // Stays false on every failure path, so a missing or unreadable configuration reads as
            // no restart.
            try
            {
                serviceHandle = OpenService(serviceName, ServiceAccessRights.SERVICE_QUERY_CONFIG);
                int bytesNeeded = 0;
                // The query result is read from a fixed 8 KB block; bytesNeeded is not consulted
                // afterwards.
                pInfo = Marshal.AllocHGlobal(8 * 1024); //assume max 8K

                int ret = Win32API.QueryServiceConfig2(
                    serviceHandle,
                    ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS,
                    pInfo,
                    8 * 1024,
                    out bytesNeeded);

                if (ret == 0)
                {
                    this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    return hasRestartConfigured;
                }

                SERVICE_FAILURE_ACTIONS info = (SERVICE_FAILURE_ACTIONS)
                    Marshal.PtrToStructure(pInfo, typeof(SERVICE_FAILURE_ACTIONS));

                // Only the first action in the array is inspected, so true means the first failure
                // triggers a restart. Later actions are not examined.
                if (info.cActions != 0)
                {
                    SC_ACTION action = (SC_ACTION)Marshal.PtrToStructure(info.lpsaActions, typeof(SC_ACTION));
                    hasRestartConfigured = (action.Type == SC_ACTION_TYPE.SC_ACTION_RESTART);
                }

                return hasRestartConfigured;
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
                // False is returned both when no restart is configured and when the configuration
                // could not be read. Callers cannot tell the two apart from the result.
                return hasRestartConfigured;
            }
            finally
            {
                // Memory and handle are released on every path, including the early return and the
                // catch.
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
                if (serviceHandle != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(serviceHandle);
                }
            }
        }

        /// <summary>
        /// Determines if the service has a restart on failure policy.
        /// </summary>
        /// <returns>True if the service has at least one restart on failure restart policy; false if it doesn't.</returns>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public bool HasRestartOnFailure()
        {
            return this.HasRestartOnFailure(this.sname);
        }

        /// <summary>
        /// Adds a "Restart Service" on failure policy for the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void SetRestartOnFailure(string serviceName)
        {
            IntPtr serviceHandle = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            IntPtr pActions = IntPtr.Zero;
            try
            {
                // SERVICE_START access is requested along with SERVICE_CHANGE_CONFIG because the
                // actions written below include SC_ACTION_RESTART.
                serviceHandle = this.OpenService(serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                // lpsaActions expects a contiguous array, so one block holds all three SC_ACTION
                // entries back to back.
                pActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)) * 3);

                // First and second failures restart the service after 60000 ms. The third entry
                // takes no action, and as the last entry it also applies to any further failures.
                SC_ACTION action0 = new SC_ACTION();
                action0.Type = SC_ACTION_TYPE.SC_ACTION_RESTART;
                action0.Delay = 1000 * 60; // Restart after 60 seconds

                SC_ACTION action1 = new SC_ACTION();
                action1.Type = SC_ACTION_TYPE.SC_ACTION_RESTART;
                action1.Delay = 1000 * 60; // Restart after 60 seconds

                SC_ACTION action2 = new SC_ACTION();
                action2.Type = SC_ACTION_TYPE.SC_ACTION_NONE;
                action2.Delay = 1000 * 60;

                // fDeleteOld is false because the block comes fresh from AllocHGlobal and holds
                // nothing to release.
                Marshal.StructureToPtr(action0, pActions, false);
                // Entry i is written at pActions + i * sizeof(SC_ACTION). With an 8-byte SC_ACTION
                // the offsets are 0, 8 and 16. The pointer is widened to long so the addition also
                // holds on 64-bit.
                Marshal.StructureToPtr(action1, (IntPtr)((long)pActions + Marshal.SizeOf(typeof(SC_ACTION))), false);
                Marshal.StructureToPtr(action2, (IntPtr)((long)pActions + Marshal.SizeOf(typeof(SC_ACTION)) * 2), false);

                SERVICE_FAILURE_ACTIONS info = new SERVICE_FAILURE_ACTIONS();
                info.dwResetPeriod = 0;
                info.cActions = 3;
                // pActions is referenced from inside info, so it must stay allocated until
                // ChangeServiceConfig2 returns. Both blocks are freed only in the finally.
                info.lpsaActions = pActions;

                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));

                Marshal.StructureToPtr(info, pInfo, false);

                int ret = Win32API.ChangeServiceConfig2(serviceHandle,
                    ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS,
                    pInfo);

                if (ret == 0)
                {
                    this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
            }
            finally
            {
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
                if (pActions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pActions);
                }
                if (serviceHandle != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(serviceHandle);
                }
            }
        }

        /// <summary>
        /// Adds a "Restart Service" on failure policy for the specified service.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void SetRestartOnFailure()
        {
            this.SetRestartOnFailure(this.sname);
        }

        /// <summary>
        /// Updates the description of the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="description">The new service description.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void SetDescription(string serviceName, string description)
        {
            IntPtr serviceHandle = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                serviceHandle = this.OpenService(serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                SERVICE_DESCRIPTION info = new SERVICE_DESCRIPTION();
                info.lpDescription = description;

                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DESCRIPTION)));
                // fDeleteOld is false because the target block was just allocated.
                Marshal.StructureToPtr(info, pInfo, false);

                int ret = Win32API.ChangeServiceConfig2(serviceHandle,
                    ServiceConfig2InfoLevel.SERVICE_CONFIG_DESCRIPTION,
                    pInfo);
                // Frees the native copy of the description that StructureToPtr made.
                Marshal.DestroyStructure(pInfo, typeof(SERVICE_DESCRIPTION));

                if (ret == 0)
                {
                    this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
            }
            finally
            {
                if (pInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pInfo);
                if (serviceHandle != IntPtr.Zero)
                    Win32API.CloseServiceHandle(serviceHandle);
            }
        }

        /// <summary>
        /// Updates the description of the specified service.
        /// </summary>
        /// <param name="description">The new service description.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void SetDescription(string description)
        {
            this.SetDescription(this.sname, description);
        }

        /// <summary>
        /// Sets the specified service to have permission to interact with the interactive desktop.
        /// </summary>
        /// <param name="serviceName">
        /// The name of the service that will have interactive desktop permissions.
        /// </param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void ServiceAllowInteractionWithDesktop(string serviceName)
        {
            IntPtr serviceHandle = IntPtr.Zero;

            try
            {
                serviceHandle = OpenService(
                    serviceName,
                    ServiceAccessRights.SERVICE_QUERY_CONFIG | ServiceAccessRights.SERVICE_CHANGE_CONFIG);

                // OpenService has already printed the reason when it returns IntPtr.Zero, so the
                // change is simply skipped.
                if (serviceHandle != IntPtr.Zero)
                {
                    // The service type is replaced, not combined with the current one: own process
                    // plus interactive. A shared-process service therefore becomes own-process.
                    // Start type and error control are left as they are via SERVICE_NO_CHANGE.
                    if (!Win32API.ChangeServiceConfig(
                             serviceHandle,
                             0x00000010 | 0x00000100, // own process, interactive
                             SERVICE_NO_CHANGE,
                             SERVICE_NO_CHANGE,
                             null,
                             null,
                             IntPtr.Zero,
                             null,
                             null,
                             null,
                             null))
                    {
                        this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    }
                }
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
            }
            finally
            {
                if (serviceHandle != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(serviceHandle);
                }
            }
        }

        /// <summary>
        /// Sets the specified service to have permission to interact with the interactive desktop.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void ServiceAllowInteractionWithDesktop()
        {
            this.ServiceAllowInteractionWithDesktop(this.sname);
        }

        /// <summary>
        /// Changes the start type of the specified service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <param name="mode">The new start mode.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void ChangeStartType(string serviceName, ServiceStartMode mode)
        {
            IntPtr serviceHandle = IntPtr.Zero;
            try
            {
                serviceHandle = OpenService(serviceName, ServiceAccessRights.SERVICE_QUERY_CONFIG | ServiceAccessRights.SERVICE_CHANGE_CONFIG);
                // Skipped when the open failed; the reason was already printed by OpenService.
                if (serviceHandle != IntPtr.Zero)
                {
                    // Only the start type changes. (uint)mode relies on ServiceStartMode values
                    // matching the Win32 start constants, e.g. Automatic = 2 and Disabled = 4.
                    if (!Win32API.ChangeServiceConfig(
                             serviceHandle,
                             SERVICE_NO_CHANGE,
                             (uint)mode,
                             SERVICE_NO_CHANGE,
                             null,
                             null,
                             IntPtr.Zero,
                             null,
                             null,
                             null,
                             null))
                    {
                        this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    }
                }
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
            }
            finally
            {
                if (serviceHandle != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(serviceHandle);
                }
            }
        }

        /// <summary>
        /// Changes the start type of the specified service.
        /// </summary>
        /// <param name="mode">The new start mode.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void ChangeStartType(ServiceStartMode mode)
        {
            this.ChangeStartType(this.sname, mode);
        }

        /// <summary>
        /// Changes the start type of the service and enables delayed start.
        /// </summary>
        /// <param name="mode">The new start mode.</param>
        /// <remarks>This method will modify the start type of the service to the given mode before enabling delayed start</remarks>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void ChangeStartTypeWithDelay(ServiceStartMode mode)
        {
            string serviceName = this.sname;
            this.ChangeStartType(this.sname, mode);

            IntPtr serviceHandle = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                serviceHandle = this.OpenService(serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                SERVICE_DELAYED_AUTO_START_INFO info = new SERVICE_DELAYED_AUTO_START_INFO();
                info.fDelayedAutostart = true;

                // The delayed flag only takes effect for a service whose start type is automatic,
                // which is why ChangeStartType runs first. A failure there is only printed, and
                // the delayed flag is still attempted.
                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DESCRIPTION)));
                Marshal.StructureToPtr(info, pInfo, false);

                int ret = Win32API.ChangeServiceConfig2(
                    serviceHandle,
                    ServiceConfig2InfoLevel.SERVICE_CONFIG_DELAYED_AUTO_START_INFO,
                    pInfo);

                if (ret == 0)
                {
                    this.PrintErrorMessage(serviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            catch (Exception e)
            {
                this.PrintErrorMessage(serviceName, e.Message);
            }
            finally
            {
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
                if (serviceHandle != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(serviceHandle);
                }
            }
        }

        ///<summary>
        /// Create and Start the service
        ///</summary>
        ///<param name="displayName"> The display name to be used by user interface programs to identify the service</param>
        ///<param name="dwServiceType">the service type</param>
        ///<param name="dwStartType">the service start option.</param>
        ///<param name="dwErrorControl">the severity of the error, and action taken, if this service fails to start.</param>
        ///<param name="lpBinaryPathName">The fully qualified path to the service binary file.</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void CreateAndStartService(string displayName, ServiceType dwServiceType, ServiceStart dwStartType, ServiceError dwErrorControl, string lpBinaryPathName)
        {
            IntPtr schService = IntPtr.Zero;
            try
            {
                // Any failure to open is taken to mean the service does not exist, and its message
                // is printed before creation is tried. For an existing service, the creation
                // arguments are ignored and it is started as already configured.
                if ((schService = this.OpenService(ServiceAccessRights.SERVICE_ALL_ACCESS)) == IntPtr.Zero)
                {
                    // if unable to open the service, i assume it doesn't exist.  go ahead and try to create it.
                    schService = this.CreateService(ServiceAccessRights.SERVICE_ALL_ACCESS, displayName, dwServiceType, dwStartType, dwErrorControl, lpBinaryPathName);
                }

                // Unlike the configuration methods, this one and StartService throw Win32Exception
                // instead of only printing. Callers must handle the exception.
                if (schService != IntPtr.Zero)
                {
                    // No start arguments are passed, so the service receives none.
                    if (!Win32API.StartService(schService, 0, null))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (schService != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(schService);
                }
            }
        }

        /// <summary>
        /// Start the service - the path to the service binary file for this service has already been configured.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void StartService()
        {
            IntPtr schService = IntPtr.Zero;
            try
            {
                if ((schService = this.OpenService(ServiceAccessRights.SERVICE_ALL_ACCESS)) != IntPtr.Zero)
                {
                    if (!Win32API.StartService(schService, 0, null))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (schService != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(schService);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) has already released the native handle, so the finalizer is no longer
            // needed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The finalizer path arrives with disposing false; only the native handle may be
                // touched then.
                if (disposing)
                {
                    // Dispose any managed objects. (None in this instance)
                }

                // Release native SCManager
                if (this.SCManager != IntPtr.Zero)
                {
                    Win32API.CloseServiceHandle(this.SCManager);
                    // The handle is zeroed so a second Dispose call, or the finalizer after a
                    // missed Dispose, never closes it twice.
                    this.SCManager = IntPtr.Zero;
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ServiceControlManager()
        {
            // Runs only when Dispose was never called, and releases the service control manager
            // handle.
            this.Dispose(false);
        }
    }
}
