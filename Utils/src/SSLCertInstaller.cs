/*
 * Manages a Windows X.509 certificate store and binds a certificate from it to an IP address and
 * port in the HTTP Server API (http.sys) SSL configuration. A constructor opens the chosen store
 * read-write, and every public method works on that one open store until Dispose closes it.
 * Certificates are looked up by subject name, and the first match is always the one used.
 * GrantAccess adds a read rule for the current Windows user on the RSA private key file and sets a
 * flag. AssociateCertificate with add set to true refuses to run unless that flag is set, so
 * GrantAccess must be called first on the same instance. Binding copies the certificate hash and a
 * serialized socket address into native memory, inserts or deletes the record, then frees that
 * memory and ends the API session.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ComponentModel;
using System.Net;


namespace Utils
{
    /// <summary>
    /// Owns one open X509Store for its whole lifetime; the access flag lives only in this instance
    /// and is never stored anywhere else.
    /// </summary>
    public class SSLCertInstaller
        : IDisposable
    {
        #region Constants
        /// <summary>
        /// Indicates that the http.sys driver is to prepare to accept application requests: create 
        /// a request queue, start listening for a specific URL, and so on. An application must 
        /// specify this flag in its first call to the HttpInitialize function. HTTP Server API version 
        /// 1.0 is not supported.
        /// </summary>
        public const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        /// <summary>
        /// Configures usage of directory service enabled mapper. Valid only in windows Longhorn
        /// </summary>
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;

        /// <summary>
        /// Specify to negotiate for a client certificate
        /// </summary>
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        
        /// <summary>
        /// Specifies that the HTTP response filter driver (Httpfltr.dll) is not to be used for this 
        /// connection.
        /// </summary>
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;
        #endregion

        #region Structures
        /// <summary>
        /// The HTTPAPI_VERSION structure uniquely identifies a version of HTTP Server API.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct HTTPAPI_VERSION
        {
            /// <summary>
            /// Two ushorts with Pack = 2 form the 4-byte value passed by value to HttpInitialize;
            /// AssociateCertificate builds version 1.0 from them.
            /// </summary>
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            /// <summary>
            /// The HTTPAPI_VERSION constructor
            /// </summary>
            /// <param name="majorVersion">The major version.</param>
            /// <param name="minorVersion">The minor version.</param>
            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// Native record handed to HttpSetServiceConfiguration and HttpDeleteServiceConfiguration;
        /// C# structs default to sequential layout, so the key must stay declared before the
        /// parameter block to match the native order.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        /// <summary>
        /// Contains IP address information for the HTTP Server API listen list operation.
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_IP_LISTEN_PARAM
        {
            /// <summary>
            /// Length, in bytes, of the buffer pointed to by the pAddress parameter.
            /// </summary>
            public ushort AddrLength;

            /// <summary>
            /// Pointer to a SOCKADDR structure that specifies an IP address—for example, 
            /// SOCKADDR_IN or SOCKADDR_IN6. Both IPv4 and IPv6 addresses are supported. 
            /// However, the combination of port number and IP address must be unique.
            /// 
            /// Use the INADDR_ANY constant to specify an IPv4 listen list — for example, 
            /// pIPListenList.pAddress.sin_addr.s_addr = INADDR_ANY. You cannot specify 
            /// different port numbers for the INADDR_ANY listen list.
            /// 
            /// To specify an IPv6 listen list, use IN6ADDR_ANY_INIT (for example, 
            /// pIPListenList.pAddress.sin6_addr = IN6ADDR_ANY_INIT). You cannot specify 
            /// different port numbers for the IN6ADDR_ANY listen list.
            /// </summary>
            public IntPtr pAddress;
        }

        #region HTTP_SERVICE_CONFIG_SSL_PARAM STRUCTURE
        /// <summary>
        /// HTTP_SERVICE_CONFIG_SSL_PARAM binary structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            /// <summary>
            /// Length, in bytes, of the certificate hash, usually a SHA1 hash.
            /// </summary>
            public int SslHashLength;

            /// <summary>
            /// Pointer to the buffer that contains the cert hash, usually a hash. 
            /// Because this is the hash to an X.509 certificate, the binary value 
            /// that points to this pointer should never exceed 20 bytes.
            /// </summary>
            public IntPtr pSslHash;

            /// <summary>
            /// GUID identifier of the application enabling this certificate. In IIS 
            /// applications, use the application pool GUID.
            /// </summary>
            public Guid AppId;

            /// <summary>
            /// Name of certificate store containing the certificate. Should always 
            /// be a NULL terminated wide character (Unicode) string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;

            /// <summary>
            /// Mode for checking the default certificate. Can be one or more of the 
            /// following values, which are numeric in the binary structure:
            ///   0 = Certificate chain checking disabled
            ///   1 = Verify certificate chain to root CA
            ///   2 = Verify certificate chain to root CA and check certificate 
            /// revocation list
            /// </summary>
            public uint DefaultCertCheckMode;

            /// <summary>
            /// Default freshness time for verifying the revocation list, measured in 
            /// seconds.
            /// </summary>
            public int DefaultRevocationFreshnessTime;

            /// <summary>
            /// Default URL retrieval time for checking the revocation list. Used 
            /// when parsing over this structure to build the default SSL request params 
            /// structure, but not included on the request level SSL structure, which maps 
            /// over 1 to 1 with this structure at runtime.
            /// Measured in milliseconds.
            /// </summary>
            public int DefaultRevocationUrlRetrievalTimeout;

            /// <summary>
            /// ID string (binary pointer) of the SSL default control to use, usually 
            /// "ServerAuthenticate".
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;

            /// <summary>
            /// Name of the store to retrieve the default certificate from. Will almost 
            /// always be "MY", the constant certificate store for local computer 
            /// certificates.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;

            /// <summary>
            /// Holds bits from the HTTP_SERVICE_CONFIG_SSL_FLAG_* constants above;
            /// AssociateCertificate never sets it, so it stays 0 and none of those options,
            /// including client certificate negotiation, is requested.
            /// </summary>
            public uint DefaultFlags;
        }
        #endregion

        /// <summary>
        /// Global SSL structure for SSL cert association (root structure)
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            /// <summary>
            /// Pointer to the address and the HTTP port for the certificate. 
            /// Can contain either an IPv4 or IPv6 address.
            /// </summary>
            public IntPtr pIpPort;
        }
        #endregion

        #region Enumerations
        /// <summary>
        /// Values that specify an HTTP service configuration ID
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_ID
        {
            /// <summary>
            /// Query, set, or delete the IP listen-only list.
            /// </summary>
            HttpServiceConfigIPListenList,
            
            /// <summary>
            /// Query, set, or delete the SSL certificate information.
            /// </summary>
            HttpServiceConfigSSLCertInfo,

            /// <summary>
            /// Query, set, or delete the URL ACL information.
            /// </summary>
            HttpServiceConfigUrlAclInfo,

            /// <summary>
            /// Query, set, or delete the Max configuration.
            /// </summary>
            HttpServiceConfigMax
        }
        #endregion

        #region Internal Constants
        /// <summary>
        /// Success code shared by all native calls here; AssociateCertificate throws a
        /// Win32Exception for any final result other than this.
        /// </summary>
        private static int NOERROR = 0;
        /// <summary>
        /// Result of HttpSetServiceConfiguration when a binding already exists for the same address
        /// and port; AssociateCertificate answers it by deleting and then re-adding.
        /// </summary>
        private static int ERROR_ALREADY_EXISTS = 183;
        #endregion

        #region Externals
        /// <summary>
        /// The HttpInitialize function reserves the specified HTTP Server API version. 
        /// It must be called before any other HTTP function, and each successful call 
        /// to HttpInitialize must eventually be matched by a call to HttpTerminate.
        /// </summary>
        /// <param name="Version">HTTPAPI_VERSION structure indicating the version of HTTP Server API to initialize.</param>
        /// <param name="Flags">Indicates services to be initialized. (WORD)</param>
        /// <param name="pReserved">Reserved; must be NULL.</param>
        /// <returns>Returns NO_ERROR if successful; otherwise, an error code.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpInitialize(
            HTTPAPI_VERSION Version,
            uint Flags,
            IntPtr pReserved);

        /// <summary>
        /// The HttpSetServiceConfiguration function inserts a record into a configuration 
        /// information store.
        /// </summary>
        /// <param name="ServiceIntPtr">Must be NULL.</param>
        /// <param name="ConfigId">Unique identifier of configuration information record to insert into
        /// the configuration information store. This parameter must be one of the values in
        /// Values that specify an HTTP service configuration ID</param>
        /// <param name="pConfigInformation">Pointer to a structure that contains configuration 
        /// information.</param>
        /// <param name="ConfigInformationLength">Length, in bytes, of the buffer pointed to by the 
        /// pConfigInformation parameter.</param>
        /// <param name="pOverlapped">Do not use.</param>
        /// <returns>Returns NO_ERROR if successful; otherwise, an error code.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        static extern uint HttpSetServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        /// <summary>
        /// The HttpDeleteServiceConfiguration function deletes a record from a configuration 
        /// information store.
        /// </summary>
        /// <param name="ServiceIntPtr">Must be NULL.</param>
        /// <param name="ConfigId">Unique identifier of the configuration information record to delete from
        /// the configuration information store. See HTTP_SERVICE_CONFIG_ID for a list of values.</param>
        /// <param name="pConfigInformation">Pointer to a structure that contains configuration information.</param>
        /// <param name="ConfigInformationLength">Length, in bytes, of the buffer pointed to by the
        /// pConfigInformation parameter.</param>
        /// <param name="pOverlapped">Do not use. Set this parameter to NULL.</param>
        /// <returns>Returns NO_ERROR if successful; otherwise, an error code.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        static extern uint HttpDeleteServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        /// <summary>
        /// The HttpTerminate function releases HTTP Server API version reservation made by 
        /// a call to the HttpInitialize function.
        /// </summary>
        /// <param name="Flags">Can be a combination of the following values:
        ///     HTTP_INITIALIZE_SERVER: Terminates an HTTP Server API application configuration session.
        /// </param>
        /// <param name="pReserved">Reserved; must be NULL.</param>
        /// <returns>Returns NO_ERROR if successful; otherwise, an error code.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(uint Flags, IntPtr pReserved);
        #endregion

        #region Private Members
        /// <summary>
        /// Opened read-write by both constructors and used by every public method; Dispose closes
        /// it.
        /// </summary>
        private X509Store _store = null;
        /// <summary>
        /// Set only by GrantAccess and cleared only by Dispose; AssociateCertificate with add
        /// requires it to be true.
        /// </summary>
        private bool _isAccessed = false;
        #endregion

        #region Ctor
        /// <summary>
        /// Ctor for SSLCertInstaller
        /// </summary>
        /// <param name="stLocation">Certificate store on the current user or local machine.</param>
        public SSLCertInstaller(StoreLocation stLocation)
        {
            // No store name is given, so X509Store uses its default personal store for this
            // location.
            this._store = new X509Store(stLocation);
            // ReadWrite access is required because InstallCertificate and UninstallCertificate
            // change the store; if Open throws, the constructor throws with it.
            this._store.Open(OpenFlags.ReadWrite);
        }

        /// <summary>
        /// Ctor for SSLCertInstaller
        /// </summary>
        /// <param name="stName">Certificate store name.</param>
        /// <param name="stLocation">Certificate store on the current user or local machine.</param>
        public SSLCertInstaller(StoreName stName, StoreLocation stLocation)
        {
            this._store = new X509Store(stName, stLocation);
            this._store.Open(OpenFlags.ReadWrite);
        }

        /// <summary>
        /// Destructor to make sure to close.
        /// </summary>
        ~SSLCertInstaller()
        {
            // Dispose does not suppress finalization, so this runs even after an explicit Dispose
            // and closes the store a second time.
            this.Dispose();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Adds the certificate only when Contains reports it absent, so calling this again with
        /// the same certificate leaves a single copy.
        /// </summary>
        public void InstallCertificate(X509Certificate2 certificate)
        {
            if (!this._store.Certificates.Contains(certificate))
            {
                this._store.Add(certificate);
            }
        }

        /// <summary>
        /// Removes only the first certificate whose subject name matches CN, expired or invalid
        /// ones included because validOnly is false; any further matches remain, and no match at
        /// all is silently ignored.
        /// </summary>
        public void UninstallCertificate(string CN)
        {
            X509Certificate2Collection c = this._store.Certificates.Find(X509FindType.FindBySubjectName, CN, false);
            if (c.Count > 0)
            {
                this._store.Remove(c[0]);
            }
        }

        /// <summary>
        /// Grant the current account read access to the certificate private key.
        /// </summary>
        /// <param name="CN">Subject of the certificate.</param>
        public void GrantAccess(string CN)
        {
            // Same lookup as AssociateCertificate, so both methods act on the same first match for
            // CN.
            X509Certificate2Collection cResult = this._store.Certificates.Find(X509FindType.FindBySubjectName, CN, false);
            if (cResult.Count == 0)
            {
                // A missing certificate stops here, before any permission changes and before the
                // flag is set.
                throw new NotFoundException(string.Format("Certificate {0} is not found at certificate store.", CN));
            }

            // get the assosiate key file
            RSACryptoServiceProvider rsa = cResult[0].PrivateKey as RSACryptoServiceProvider;
            // When the private key is not an RSACryptoServiceProvider, the cast yields null and
            // the file permission step is skipped; the flag below is still set.
            if (rsa != null)
            {
                // UniqueKeyContainerName is also the key's file name on disk; FindKeyLocation
                // returns the folder that holds that file, and the two are joined with a
                // backslash.
                string keyFilePath = FindKeyLocation(rsa.CspKeyContainerInfo.UniqueKeyContainerName);
                FileInfo fi = new FileInfo(keyFilePath + @"\" + rsa.CspKeyContainerInfo.UniqueKeyContainerName);

                // Now set the permissions
                FileSecurity fs = fi.GetAccessControl();

                // Adds an Allow rule with Read rights for the SID of the process's current Windows
                // identity; existing rules stay in the ACL that SetAccessControl writes back.
                fs.AddAccessRule(new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    FileSystemRights.Read,
                    AccessControlType.Allow));

                // Writing the ACL back needs permission to change the file's security, and fails
                // without it, leaving the flag unset.
                fi.SetAccessControl(fs);
            }

            // Allows this instance to add bindings; the flag is not persisted, and Dispose clears
            // it.
            this._isAccessed = true;
        }

        /// <summary>
        /// Assosiates certificate to the SSL endpoint.
        /// </summary>
        /// <param name="CN">Subject of the certificate.</param>
        /// <param name="ipAddress">IP address to assosiate at.</param>
        /// <param name="port">Port number to assosiate at.</param>
        public void AssociateCertificate(string CN, string ipAddress, int port, bool add)
        {
            // find cert hash for the managed certificate
            X509Certificate2Collection cAuthResult = this._store.Certificates.Find(X509FindType.FindBySubjectName, CN, false);
            if (cAuthResult.Count == 0)
            {
                throw new NotFoundException(string.Format("Certificate {0} is not found at certificate store.", CN));
            }

            // Removal (add is false) works without GrantAccess; only adding a binding needs the
            // flag.
            if (add && !this._isAccessed)
            {
                throw new AccessException(string.Format("Access to Certificate {0} was not granted.", CN));
            }

            // GetCertHash returns the certificate's SHA-1 thumbprint, 20 bytes, which http.sys
            // stores as the identity of the bound certificate.
            byte[] certHash = cAuthResult[0].GetCertHash();
            #region Configure SSL Certificate

            // Overwritten by every native call below, so the last native result decides whether
            // the method throws.
            uint retVal = (uint)NOERROR;

            // Http.sys to prepare to accept application requests: create a request queue, start listening for a specific URL, and so on.
            HTTPAPI_VERSION httpApiVersion = new HTTPAPI_VERSION(1, 0);
            // HTTP_INITIALIZE_CONFIG asks for a configuration session only; a nonzero result skips
            // all native configuration steps and is thrown at the end.
            retVal = HttpInitialize(httpApiVersion, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (NOERROR == retVal)
            {

                // New structs start with zero pointers, zero numbers and null strings, so every
                // field not assigned below, such as pSslCertStoreName, is passed as zero or null.
                HTTP_SERVICE_CONFIG_SSL_SET sslSet = new HTTP_SERVICE_CONFIG_SSL_SET();
                HTTP_SERVICE_CONFIG_SSL_KEY sslKey = new HTTP_SERVICE_CONFIG_SSL_KEY();
                HTTP_SERVICE_CONFIG_SSL_PARAM sslParam = new HTTP_SERVICE_CONFIG_SSL_PARAM();

                // empty listen list. IP and Port.
                IPAddress ip = IPAddress.Parse(ipAddress);
                // IPAddress.Parse throws FormatException for a malformed address, and IPEndPoint
                // throws ArgumentOutOfRangeException for a port outside 0 to 65535.
                IPEndPoint ipLocal = new IPEndPoint(ip, port);
                // Serialize produces the native sockaddr bytes that pIpPort must point to: 16
                // bytes for IPv4 and 28 for IPv6.
                SocketAddress sktAddr = ipLocal.Serialize();
                byte[] ipPort = new byte[sktAddr.Size];
                // Pinning keeps the array at a fixed address while native code reads it; filling
                // the array after pinning is fine because the handle refers to this same array.
                GCHandle ipPortGcHandle = GCHandle.Alloc(ipPort, GCHandleType.Pinned);
                // Copies the sockaddr bytes one at a time through the SocketAddress indexer.
                for (int iter = 0; iter < sktAddr.Size; iter++)
                {
                    ipPort[iter] = sktAddr[iter];
                }

                // The key carries only this address pointer, so the buffer must stay pinned until
                // the native calls are done.
                sslKey.pIpPort = ipPortGcHandle.AddrOfPinnedObject();

                // Pinned for the same reason; pSslHash below points into this array.
                GCHandle hash = GCHandle.Alloc(certHash, GCHandleType.Pinned);

                // Each call writes a new random AppId, so repeated bindings never share an
                // application GUID.
                sslParam.AppId = System.Guid.NewGuid();
                
                #region --- CertCheckMode property
                /// To enable mutual SSL pass HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT in the DefaultFlags. 
                /// It should not be set in the "CertCheckMode" because this property controls the validation of the 
                /// server cert on the client side. When the DefaultFlags is passed without any "CertCheckMode", 
                /// it defaults to "No Check" for the server. And when the request comes in, it throws an exception on 
                /// the client.
                #endregion
                sslParam.DefaultCertCheckMode = 0;

                // No revocation settings are supplied; both values stay zero alongside the zero
                // check mode set above.
                sslParam.DefaultRevocationFreshnessTime = 0;
                sslParam.DefaultRevocationUrlRetrievalTimeout = 0;
                // Pointer and length must describe the same pinned array, which holds 20 bytes for
                // a SHA-1 thumbprint.
                sslParam.pSslHash = hash.AddrOfPinnedObject();
                sslParam.SslHashLength = certHash.Length;

                // Struct assignment copies by value, so sslParam and sslKey must be fully filled
                // in before these two copies are made.
                sslSet.ParamDesc = sslParam;
                sslSet.KeyDesc = sslKey;

                // Allocates an unmanaged buffer sized to the marshaled layout of the whole record,
                // including its pointer and LPWStr string fields.
                IntPtr pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_SET)));
                // StructureToPtr copies the record into native memory; all string fields are null,
                // so they marshal as null pointers, and fDeleteOld is false because the buffer is
                // new.
                Marshal.StructureToPtr(sslSet, pInputConfigInfo, false);



                // Adding inserts the record, or replaces an existing one; removing deletes the
                // binding for this address and port.
                if (add)
                {
                    // Only ERROR_ALREADY_EXISTS triggers the replace path; any other error code
                    // falls through to the throw at the end.
                    retVal = HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pInputConfigInfo, Marshal.SizeOf(sslSet), IntPtr.Zero);
                    if (ERROR_ALREADY_EXISTS == retVal)
                    {
                        // Delete the previous entry and try to add the entry again
                        retVal = HttpDeleteServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pInputConfigInfo, Marshal.SizeOf(sslSet), IntPtr.Zero);

                        // The insert is retried only after the old binding is deleted; a failed
                        // delete leaves its own error code as the result.
                        if (NOERROR == retVal)
                        {
                            // Now add the entry
                            retVal = HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pInputConfigInfo, Marshal.SizeOf(sslSet), IntPtr.Zero);

                        }

                    }
                }
                else
                {
                    // Deletion uses the same record buffer and length as insertion; the address in
                    // the key selects the binding to remove.
                    retVal = HttpDeleteServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, pInputConfigInfo, Marshal.SizeOf(sslSet), IntPtr.Zero);
                }
                
                // Native memory and both pinned handles are released only after the last native
                // call that reads them, since freeing them earlier would leave dangling pointers.
                Marshal.FreeCoTaskMem(pInputConfigInfo);
                hash.Free();
                ipPortGcHandle.Free();
                // Ends the session with the same flag passed to HttpInitialize; its return value
                // is ignored, so retVal keeps the configuration result.
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }

            #endregion

            // Any failure code from HttpInitialize, HttpSetServiceConfiguration or
            // HttpDeleteServiceConfiguration is turned into a Win32Exception that carries that
            // code.
            if(retVal != NOERROR)
            {
                throw new Win32Exception(Convert.ToInt32(retVal));
            }
        }

        /// <summary>
        /// Looks in the machine key folder under CommonApplicationData first, then in each
        /// subfolder of the current user's RSA folder under ApplicationData, and returns the first
        /// folder holding a file with this name.
        /// </summary>
        private static string FindKeyLocation(string keyFileName)
        {
            string machineKeyPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Crypto\RSA\MachineKeys";
            // Directory.GetFiles throws DirectoryNotFoundException when the folder is missing
            // rather than returning an empty array.
            string[] keyFiles = Directory.GetFiles(machineKeyPath, keyFileName);

            if (keyFiles.Length > 0)
            {
                return machineKeyPath;
            }
            else
            {
                string userKeyPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Crypto\RSA\";
                // Throws the same way when the user's RSA folder does not exist.
                string[] dirs = Directory.GetDirectories(userKeyPath);

                if (dirs.Length > 0)
                {
                    // User keys are kept one level below the RSA folder, so each subfolder is
                    // searched in the order GetDirectories returns them.
                    foreach (string userDir in dirs)
                    {
                        keyFiles = Directory.GetFiles(userDir, keyFileName);

                        if (keyFiles.Length > 0)
                        {
                            return userDir;
                        }
                    }
                }
            }

            // Reached when neither location holds the file, so GrantAccess fails before changing
            // any permission or setting the flag.
            throw new NotFoundException(string.Format("File {0} is not found.", keyFileName));
        }

        #endregion

        /// <summary>
        /// Clears the access flag, so a later AssociateCertificate with add throws, and closes the
        /// store that every method shares.
        /// </summary>
        public void Dispose()
        {
            this._isAccessed = false;
            this._store.Close();
        }
    }
}
