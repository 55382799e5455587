/*
 * Provides small helpers: SHA-1 hex hashing, password-based Rijndael encryption, reading optional
 * arguments that may arrive as COM objects, checking that a URL answers an HTTP request, and
 * getting a process token for impersonation. Crypt's encrypt and decrypt overloads derive the same
 * 16-byte key from the password and use a zero IV, so data round-trips only with the same
 * password; the string overloads add UTF-8 and Base64 steps. Marshaler's getters share one
 * pattern: a COM argument is read through its IReflect properties, and any other non-missing value
 * is used directly. Every HttpUtils overload ends in the proxy-taking overload, which logs errors
 * and returns false instead of throwing. HighProcessImpersonation tries to copy the token of the
 * explorer process in the active console session and falls back to base.Initialize if that fails.
 */
#region --- Using Directives ---
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
#endregion

namespace Utils
{
    public class Crypt
    {
        #region Public Methods
        /// <summary>
        /// Trims the input, hashes its UTF-8 bytes with SHA-1 and returns 40 lowercase hex
        /// characters; for example, byte 0xAB becomes "AB" and then "ab". A null password throws at
        /// Trim.
        /// </summary>
        public static string GetHash_SHA1(string password)
        {
            StringBuilder hash = new StringBuilder();
            SHA1 sha1 = SHA1.Create();
            byte[] data = sha1.ComputeHash(Encoding.UTF8.GetBytes(password.Trim()));
            foreach (byte b in data)
            {
                hash.Append(b.ToString("X2").ToLower());
            }

            return hash.ToString();
        }

        /// <summary>
        /// File encryption
        /// </summary>
        /// <param name="data">data to be encrypted</param>
        /// <param name="password">encription password</param>
        /// <returns>returns ecrypted data</returns>
        public static byte[] Encrypt_Symmetric(byte[] data, string password)
        {
            SymmetricAlgorithm alg;
            // Rijndael.Create defaults to a 128-bit block, CBC mode and PKCS7 padding, so output
            // is the input length rounded up to the next 16-byte block: 20 bytes become 32, and 16
            // bytes also become 32.
            alg = Rijndael.Create();

            // The key is the first 16 bytes from PasswordDeriveBytes with no salt, so the same
            // password always gives the same key; the IV is 16 zero bytes. InternalDecrypt must
            // use exactly this derivation.
            ICryptoTransform xfrm = alg.CreateEncryptor(
                (new PasswordDeriveBytes(password, null)).GetBytes(16), new byte[16]);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, xfrm, CryptoStreamMode.Write);
            cs.Write(data, 0, data.Length);
            // FlushFinalBlock writes the padded last block; without it the output would be missing
            // that block and could not be decrypted.
            cs.FlushFinalBlock();

            return ms.ToArray();
        }

        public static string Encrypt_Symmetric(string data, string password)
        {
            // Encodes the text as UTF-8, encrypts it, and returns Base64 so the result can be
            // stored as text; the string overload of Decrypt_Symmetric reverses these steps.
            return Convert.ToBase64String(Encrypt_Symmetric(Encoding.UTF8.GetBytes(data), password));
        }

        public static byte[] Decrypt_Symmetric(byte[] data, string password)
        {
            CryptoStream cs = InternalDecrypt(data, password);
            MemoryStream result = new MemoryStream();
            // Reading the whole decrypting stream is where a wrong password or damaged data
            // usually appears, as a CryptographicException from the padding check on the final
            // block.
            cs.CopyTo(result);
            return result.ToArray();
        }

        public static string Decrypt_Symmetric(string data, string password)
        {
            CryptoStream cs = InternalDecrypt(Convert.FromBase64String(data), password);
            // StreamReader decodes as UTF-8 by default, which matches the encoding used when
            // encrypting.
            StreamReader reader = new StreamReader(cs);
            return reader.ReadToEnd();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Shared by both Decrypt overloads; it uses the same key and IV derivation as
        /// Encrypt_Symmetric and returns a read-mode stream, so decryption happens as the caller
        /// reads.
        /// </summary>
        private static CryptoStream InternalDecrypt(byte[] data, string password)
        {
            SymmetricAlgorithm alg;
            alg = Rijndael.Create();

            ICryptoTransform xfrm = alg.CreateDecryptor((new PasswordDeriveBytes(password, null)).GetBytes(16), new byte[16]);

            MemoryStream ms = new MemoryStream(data);
            return new CryptoStream(ms, xfrm, CryptoStreamMode.Read);
        }
        #endregion
    }

    public abstract class Marshaler : ContextBoundObject
    {
        #region Protected Methods
        /// <summary>
        /// For a COM argument, returns the ToString of every non-null, non-COM property value in
        /// the order GetProperties reports them; a plain value gives a one-element array; null,
        /// Missing, or a COM object without IReflect gives an empty array.
        /// </summary>
        protected string[] GetParameters(Object optionalParams)
        {
            List<string> parameters = new List<string>();
            if (optionalParams != null && Marshal.IsComObject(optionalParams))
            {
                IReflect iForm = optionalParams as IReflect;
                PropertyInfo[] swProps = null;
                if (iForm != null)
                {
                    swProps = iForm.GetProperties(BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance);

                    foreach (PropertyInfo pi in swProps)
                    {
                        Object propValue = pi.GetValue(iForm, null);
                        // if argument is not a COM type, then convert it to a string and
                        // use it as a parameter.
                        if (propValue != null && !Marshal.IsComObject(propValue))
                        {
                            parameters.Add(propValue.ToString());
                        }
                    }
                }
            }
            else
            {
                if (optionalParams != null && !(optionalParams is System.Reflection.Missing))
                {
                    parameters.Add(optionalParams.ToString());
                }
            }

            return parameters.ToArray();
        }

        /// <summary>
        /// Reads only the first property of a COM argument, because the loop returns on its first
        /// pass; no properties, no IReflect, null or Missing all give false. Convert.ToBoolean
        /// throws for text such as "yes".
        /// </summary>
        protected bool GetBoolean(Object prms)
        {
            if (prms != null && Marshal.IsComObject(prms))
            {
                IReflect iForm = prms as IReflect;
                PropertyInfo[] swProps = null;
                if (iForm != null)
                {
                    swProps = iForm.GetProperties(BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance);

                    foreach (PropertyInfo pi in swProps)
                    {
                        return Convert.ToBoolean(pi.GetValue(iForm, null));
                    }
                }
            }
            else
            {
                if (prms != null && !(prms is System.Reflection.Missing))
                {
                    return Convert.ToBoolean(prms);
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same rules as GetBoolean but falls back to string.Empty; a null first
        /// property value also becomes an empty string through Convert.ToString.
        /// </summary>
        protected string GetString(Object prms)
        {
            if (prms != null && Marshal.IsComObject(prms))
            {
                IReflect iForm = prms as IReflect;
                PropertyInfo[] swProps = null;
                if (iForm != null)
                {
                    swProps = iForm.GetProperties(BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance);

                    foreach (PropertyInfo pi in swProps)
                    {
                        return Convert.ToString(pi.GetValue(iForm, null));
                    }
                }
            }
            else
            {
                if (prms != null && !(prms is System.Reflection.Missing))
                {
                    return prms.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null and non-COM objects are skipped, so callers may pass any argument here.
        /// </summary>
        protected void ReleaseComObject(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                Marshal.ReleaseComObject(obj);
            }
        }
        #endregion
    }

    public abstract class HttpUtils
    {
        /// <summary>
        /// Milliseconds assigned to HttpWebRequest.Timeout, which is 15 seconds.
        /// </summary>
        public const int kDefaultTimeout = 15000;
        
        public static bool VerifyConnection(string url, IWebProxy proxy)
        {
            return VerifyConnection(url, kDefaultTimeout, proxy);
        }
        /// <summary>
        /// Returns true as soon as any response arrives without an exception; GetResponse throws
        /// WebException for error statuses such as 404, and those count as failure.
        /// </summary>
        public static bool VerifyConnection(string url, int timeout, IWebProxy proxy)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Timeout = timeout;
                request.Proxy = proxy;
                request.MediaType = "text/html";
                WebResponse response = request.GetResponse();
                // Closing the response frees the connection; leaving responses open can use up the
                // connection limit for the host across repeated checks.
                response.Close();
                return true;
            }
            catch(System.Exception ex)
            {
                WebException wex = ex as WebException;
                if (wex != null && wex.Response != null)
                {
                    // Error responses carried by a WebException are closed for the same reason.
                    wex.Response.Close();
                }
                Helpers.ToConsole(EventLogEntryType.Error, "VerifyConnection throws exception: {0}", ex.Message);
                return false;
            }
        }

        public static bool VerifyConnection(string url, int timeout, bool stripActionOffUrl, WebProxy proxy)
        {
            if (stripActionOffUrl)
            {
                url = url.Substring(0, url.LastIndexOf("/") + 1);
            }
            return VerifyConnection(url, timeout, proxy);
        }
    }

    public class HighProcessImpersonation : ProcessImpersonation
    {
        protected override void Initialize()
        {
            bool retVal = false;
            IntPtr protHandle = IntPtr.Zero;
            Process[] explorers = new Process[0];

            try
            {
                // use the active session id
                uint sessionID = Interop.Win32API.WTSGetActiveConsoleSessionId();
                IntPtr explorerHnd = IntPtr.Zero;

                // Picks the first explorer process in the active console session; if none matches,
                // explorerHnd stays zero and the token request gets a zero handle.
                explorers = Process.GetProcessesByName("explorer");
                foreach (Process proc in explorers)
                {
                    if (proc.SessionId == sessionID)
                    {
                        // Process.Handle opens the process and can throw when access is denied;
                        // the empty catch absorbs that, leaving retVal false.
                        explorerHnd = proc.Handle;
                        break;
                    }
                }

                // get the primary token of the explorer.
                if (Interop.Win32API.OpenProcessToken(explorerHnd, 0x0002 | 0x0004 | 0x0008, ref protHandle) != 0)
                {
                    // Stores the duplicate in the inherited expProcToken through ref, and retVal
                    // records whether DuplicateToken succeeded.
                    retVal = Interop.Win32API.DuplicateToken(protHandle, 2, ref expProcToken);
                }
            }
            catch
            {
            }
            finally
            {
                // The token handle opened above is closed in every case; only the duplicate in
                // expProcToken is kept.
                if (protHandle != IntPtr.Zero)
                {
                    Interop.Win32API.CloseHandle(protHandle);
                    protHandle = IntPtr.Zero;
                }
                // Disposes every Process object that was fetched, including those never used.
                foreach (Process proc in explorers)
                {
                    proc.Dispose();
                }
            }

            // On any failure, a partly set token is closed and zeroed before falling back to the
            // base class Initialize.
            if (!retVal)
            {
                if (expProcToken != IntPtr.Zero)
                {
                    Interop.Win32API.CloseHandle(expProcToken);
                    expProcToken = IntPtr.Zero;
                }

                base.Initialize();
            }
        }
    }
}
