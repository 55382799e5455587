/*
 * Static helpers for a local HTTP service and its Windows host. They build JSON and JSONP reply
 * text with status metadata, pick MIME types from the registry or a fallback table, write
 * timestamped colored console logs under a shared lock, resolve shell folder paths, and launch
 * Explorer or a browser through several fallbacks. JsonpReply combines Header, GetMimeType and
 * GetMeta, and GetMeta relies on GetErrorDesc. The launchers log through ToConsole and fall back
 * to StartExplorer3. The static constructor changes process-wide ServicePointManager settings the
 * first time any member is touched, so every later HTTP connection in the process uses them.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Forms;
using Utils.Interop;

namespace Utils
{
    public static class Helpers
    {
        /// <summary>
        /// Query key that GetArgs leaves out of its output.
        /// </summary>
        public const string JsonCallback = "jasonCallback";

        /// <summary>
        /// Matches a brace-wrapped run of hex digits and hyphens, such as a braced GUID.
        /// GetKnownFolderPath takes the first match from a parsing name.
        /// </summary>
        static Regex _guidPattern = new Regex(@"(\{[0-9a-fA-F\-]+\})", RegexOptions.Compiled);
        /// <summary>
        /// Lock object that serializes ToConsole, so entries and their color changes from different
        /// threads do not interleave.
        /// </summary>
        static object _syncConsole = new object();

        static Helpers()
        {

            // Idle pooled connections are dropped after 10000 ms. Expect100Continue makes requests
            // with a body wait for a 100-Continue reply before sending it.
            ServicePointManager.MaxServicePointIdleTime = 10000;
            ServicePointManager.Expect100Continue = true;
            // The handler accepts a certificate only when the SSL policy reports no errors. It is
            // added with += to any existing handler, and with multicast delegates only the last
            // handler's return value counts.
            ServicePointManager.ServerCertificateValidationCallback += (s, c, ch, ssl) => { return ssl == SslPolicyErrors.None; };

        }

        /// <summary>
        /// Renders the collection as comma-separated key : 'value' pairs and skips JsonCallback.
        /// For example, a=1, jasonCallback=cb, b=2 gives "a : '1',b : '2'". A key with several
        /// values shows them comma-joined, as the indexer returns them. Null or empty input, or
        /// input holding only the callback key, yields an empty string.
        /// </summary>
        public static string GetArgs(NameValueCollection args)
        {
            StringBuilder sb = new StringBuilder();

            if (args != null)
            {
                foreach (string item in args)
                {
                    if (item.ToString() != Helpers.JsonCallback)
                    {
                        sb.Append(item.ToString());
                        sb.Append(" : ");
                        sb.Append("'" + args[item] + "'");
                        sb.Append(",");
                    }


                }
            }

            // Drops the trailing comma appended after the last pair.
            return sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
        }



        public static string GerVersion(string version)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("'version'");
            sb.Append(":");
            sb.Append("'" + version + "'");
            sb.Append(",");

            // System.Version throws on null or malformed input. A two-part string such as "1.2"
            // reports both build and revision as -1.
            System.Version v = new System.Version(version);
            sb.Append("'details'");
            sb.Append(":");
            sb.Append("{");
            sb.Append("'major'");
            sb.Append(":");
            sb.Append(v.Major);
            sb.Append(",");
            sb.Append("'minor'");
            sb.Append(":");
            sb.Append(v.Minor);
            sb.Append(",");
            sb.Append("'revision'");
            sb.Append(":");
            sb.Append(v.Revision);
            sb.Append(",");
            sb.Append("'build'");
            sb.Append(":");
            sb.Append(v.Build);
            sb.Append("}");

            sb.Append("}");

            return sb.ToString();
        }


        /// <summary>
        /// Produces the inner text of the meta object without braces. Code 200 gives "code:200",
        /// and 404 gives code:404,error_message:"Not Found". Every non-200 code gets an
        /// error_message, which is empty for codes GetErrorDesc does not list.
        /// </summary>
        public static string GetMeta(int code)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("code");
            sb.Append(":");
            sb.Append(code.ToString());
            if (code != StatusCodes.Status200OK)
            {
                sb.Append(",");
                sb.Append("error_message");
                sb.Append(":");
                sb.Append("\"" + GetErrorDesc(code) + "\"");
            }


            return sb.ToString();


        }

        /// <summary>
        /// Accepts a non-empty name that does not start with a digit and uses only ASCII letters,
        /// digits, '_', '$' or '.'. For example, "app.cb_1" passes, while "1cb" and "cb()" fail.
        /// </summary>
        public static bool IsCallbackName(string name)
        {
            // The empty check runs first, so name[0] is read only when a character exists.
            if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]))
                return false;
            foreach (char c in name)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '$' || c == '.'))
                    return false;
            }
            return true;
        }

        public static void Header(IHttpContext context, int code, string contenttype)
        {
            // A null context gets no status or headers.
            if (context != null)
            {
                context.StatusCode = code;
                context.ResponseHeaders.Add("Content-Type", contenttype);
            }
        }

        /// <summary>
        /// Puts the JSONP reply cb({meta: {...}, result: ... }) with its status into the context.
        /// </summary>
        public static void JsonpReply(IHttpContext context, string jasonCallback, int code, string result)
        {
            // The content type comes from GetMimeType(".js"): the registry value for .js if
            // present, otherwise text/javascript.
            Header(context, code, GetMimeType(".js"));
            // With callback cb, code 200 and result [1], the text is cb({meta: {code:200}, result:
            // [1] }). The result is inserted as-is, so it must already be valid script.
            string resultJson = jasonCallback + "({meta: {" + GetMeta(code) + "}, result: " + result + " })";
            // The whole reply is UTF-8 encoded into a new MemoryStream positioned at 0, which
            // replaces any earlier OutStream.
            context.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(resultJson));
        }

        /// <summary>
        /// Maps StatusCodes values to short phrases. Unlisted codes return an empty string, which
        /// GetMeta still emits as error_message.
        /// </summary>
        public static string GetErrorDesc(int code)
        {
            switch (code)
            {
                case StatusCodes.Status200OK:
                    return "OK";

                case StatusCodes.Status206PartialContent:
                    return "Partial Content";

                case StatusCodes.Status400BadRequest:
                    return "Bad Request";

                case StatusCodes.Status401NotAuthorized:
                    return "Not Authorized";

                case StatusCodes.Status404NotFound:
                    return "Not Found";

                case StatusCodes.Status408RequestTimeout:
                    return "Request Timeout";

                case StatusCodes.Status456UnrecoverableError:
                    return "Unrecoverable Error";

                case StatusCodes.Status500InternalServerError:
                    return "Unrecoverable Error";

                case StatusCodes.Status501NotImplemented:
                    return "Not Implemented";

                case StatusCodes.Status503ServiceUnavailable:
                    return "Service Unavailable";


                default:
                    return "";
            }

        }

        /// <summary>
        /// Looks up the "Content Type" value under HKEY_CLASSES_ROOT\&lt;ext&gt; first, then a
        /// built-in table. A missing key makes regKey null, and the resulting exception is
        /// swallowed so the table is used.
        /// </summary>
        public static string GetMimeType(string ext)
        {
            try
            {
                using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(ext))
                {
                    string contentType = (string)regKey.GetValue("Content Type");
                    // An empty or absent registry value also falls through to the table.
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        return contentType;
                    }
                }
            }
            catch { }

            // The table is matched case-insensitively, so ".SVG" gives image/svg+xml. Any unlisted
            // extension gets text/html.
            switch (ext.ToLower())
            {
                case ".webm":
                    return "video/x-matroska";
                case ".svg":
                    return "image/svg+xml";
                case ".ttf":
                    return "application/x-font-ttf";
                case ".otf":
                    return "application/x-font-opentype";
                case ".woff":
                    return "application/font-woff";
                case ".eot":
                    return "application/vnd.ms-fontobject";
                case ".js":
                    return "text/javascript";
                default:
                    return "text/html";
            }
        }

        /// <summary>
        /// Only .mp4, in any letter case, returns "client"; every other extension returns "server".
        /// A null fileExt throws from ToLower.
        /// </summary>
        public static string GetSeekingType(string fileExt)
        {
            switch (fileExt.ToLower())
            {
                case ".mp4":
                    return "client";

                default:
                    return "server";
            }

        }
        /// <summary>
        /// Returns the indexer result, so a missing name gives null rather than empty. An
        /// exception, such as one from a null collection, is swallowed and leaves string.Empty.
        /// </summary>
        public static string GetQueryParameter(NameValueCollection query, string name)
        {
            string value = string.Empty;
            try
            {
                value = query[name];
            }
            catch
            {

            }

            return value;

        }

        /// <summary>
        /// Splits seconds into h:m:s with truncated parts and no zero padding. For 3725.9, hours is
        /// 1, minutes is floor(125.9/60)=2 and seconds is floor(5.9)=5, giving "1:2:5".
        /// </summary>
        public static string GetFormatedOffset(double offset)
        {
            int hours = (int)Math.Floor(offset / 3600);
            int minutes = (int)Math.Floor((offset - (hours * 3600)) / 60);
            int seconds = (int)Math.Floor((offset - (hours * 3600) - (minutes * 60)));

            return hours + ":" + minutes + ":" + seconds;
        }


        /// <summary>
        /// Exposes the single compiled instance so callers reuse it instead of building their own.
        /// </summary>
        public static Regex GuidPattern
        {
            get { return _guidPattern; }
        }


        /// <summary>
        /// Chooses between the Win32API console allocate and free helpers.
        /// </summary>
        public static void EnableConsole(bool enable)
        {
            if (enable)
                Win32API.AllocConsoleHelper();
            else
                Win32API.FreeConsoleHelper();
        }


        /// <summary>
        /// Logs at Information level through the overload below.
        /// </summary>
        public static void ToConsole(string format, params object[] arg)
        {
            ToConsole(EventLogEntryType.Information, format, arg);
        }

        /// <summary>
        /// Writes one entry as &lt;filetime&gt; [local time]: text &lt;/filetime&gt;, preceded by a
        /// newline so each entry starts on its own line. The lock covers the whole try, so
        /// concurrent callers write and recolor one at a time. Any exception, including one from a
        /// bad format string, is swallowed.
        /// </summary>
        public static void ToConsole(EventLogEntryType logType, string format, params object[] arg)
        {
            lock (_syncConsole)
            try
            {

                Console.Write(Environment.NewLine);


                // With no arguments the text is written verbatim, so braces in it need no
                // escaping.
                if (arg.Length > 0)
                {
                    format = string.Format(format, arg);
                }


                DateTime dt = DateTime.Now;
                // One DateTime supplies both the ToFileTime tag, so the opening and closing tags
                // match, and the readable timestamp.
                string strLogEntry = string.Format("<{0}> [{1}]: {2} </{0}>", dt.ToFileTime(), dt.ToString(), format);

                switch (logType)
                {
                    case EventLogEntryType.Information:
                        Console.ForegroundColor = ConsoleColor.White;
                        break;

                    case EventLogEntryType.Warning:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;

                    case EventLogEntryType.Error:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;

                    case EventLogEntryType.SuccessAudit:
                        Console.ForegroundColor = ConsoleColor.Blue;
                        break;

                    // Other entry types, such as FailureAudit, keep whatever color the console
                    // already has.
                    default:
                        break;
                }

                Console.Write(strLogEntry);

                // Color goes back to White after each entry, not to the console's earlier color.
                Console.ForegroundColor = ConsoleColor.White;

            }
            catch (Exception)
            {


            }

        }

        /// <summary>
        /// Fills a StringBuilder through SHGetSpecialFolderPath and returns its text. A false
        /// result or an empty path yields string.Empty. The create flag is false, so a missing
        /// folder is not created.
        /// </summary>
        public static string GetSpecialFolderPath(CSIDL idplace)
        {
            StringBuilder szPath = new StringBuilder(2096);

            if (!Win32API.SHGetSpecialFolderPath(IntPtr.Zero, szPath, (int)idplace, false) || StringUtils.IsEmpty(szPath.ToString()))
            {
                int hr = Marshal.GetLastWin32Error();

            }
            else
                return szPath.ToString();

            return string.Empty;
        }


        /// <summary>
        /// Resolves a known folder through the COM known-folder manager. The result is the path
        /// from GetPath, else the definition's relativePath, else the first braced GUID in its
        /// parsingName, else its name. Failures in GetFolder or GetFolderDefinition are not caught
        /// and reach the caller.
        /// </summary>
        public static string GetKnownFolderPath(Guid rfid)
        {
            IKnownFolder kf = null;
            IKnownFolderManager kfm = new KnownFolderManagerClass();
            kfm.GetFolder(rfid, out kf);
            NativeFolderDefinition nf;
            kf.GetFolderDefinition(out nf);

            string path = string.Empty;
            string pn = string.Empty;
           
            try
            {
                // A failing GetPath leaves path empty, so the definition fields decide the result.
                path = kf.GetPath(0);
            }
            catch
            {
               
            }
            
            if (!string.IsNullOrEmpty(nf.parsingName))
            {
                MatchCollection matches = GuidPattern.Matches(nf.parsingName);
                if (matches.Count > 0)
                {
                    pn = matches[0].Value;
                }
            }

            return !string.IsNullOrEmpty(path) ? path : (!string.IsNullOrEmpty(nf.relativePath) ? nf.relativePath : (!string.IsNullOrEmpty(pn) ? pn : nf.name));

 
        }


        /// <summary>
        /// When called from another thread, runs del on the control's UI thread through
        /// Control.Invoke and blocks until it returns. With a null control, or on the UI thread, it
        /// runs directly. Either way the delegate's return value is passed back.
        /// </summary>
        public static object Invoke(Control control, Invoker del)
        {
            if (control != null && control.InvokeRequired)
            {
                return control.Invoke(del);
            }
            else
            {
                return del();
            }

        }


        /// <summary>
        /// The example argument is never read. It only lets the compiler infer T, which allows an
        /// object to be cast to an anonymous type by passing a sample instance. A mismatched type
        /// throws InvalidCastException.
        /// </summary>
        public static T CastByExample<T>(object obj, T example)
        {
            return (T)obj;
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so its escaped path (for example %20 for a space) is
                // unescaped before the directory is taken.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }


        /// <summary>
        /// FileMode.Create creates or truncates the file, and the port is written as one decimal
        /// line for ReadPortFromFile. The name comes from settings, so a relative name resolves
        /// against the current working directory.
        /// </summary>
        public static void WritePortToFile(int port)
        {
            using (StreamWriter sw = new StreamWriter(new FileStream(Utils.Properties.Settings.Default.PORT_FILE_NAME, FileMode.Create, FileAccess.Write)))
            {
                sw.WriteLine(port);
            }
        }


        /// <summary>
        /// Reads only the first line. An empty file gives 0, because Convert.ToInt32 maps a null
        /// string to 0. Non-numeric text throws FormatException, and a missing file throws
        /// FileNotFoundException.
        /// </summary>
        public static int ReadPortFromFile()
        {
            using (StreamReader sr = new StreamReader(new FileStream(Utils.Properties.Settings.Default.PORT_FILE_NAME, FileMode.Open, FileAccess.Read)))
            {
                return Convert.ToInt32(sr.ReadLine());
            }

        }

        /// <summary>
        /// Returns true once Process.Start does not throw. The Process object is disposed at once
        /// without waiting, and the started process keeps running. Exceptions are logged as errors
        /// and give false.
        /// </summary>
        public static bool StartProcess(ProcessStartInfo info)
        {
            try
            {
                using (Process p = Process.Start(info))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Helpers.ToConsole(EventLogEntryType.Error, @"Configuration.StartAndHashProcess, Exceprion: {0}", e.Message);
                return false;
            }
        }


        /// <summary>
        /// Tries up to three launch routes for uri. First is SHOpenFolderAndSelectItems, then
        /// CreateProcessAsUser running explorer from the Windows folder with uri as argument, then
        /// StartExplorer3. The first two are skipped when useOpenProc is false. The finally block
        /// logs the exit on every path.
        /// </summary>
        public static bool StartExplorer(string uri, bool useOpenProc, int WaitForInputIdleMSec, out string message)
        {
            Helpers.ToConsole(EventLogEntryType.Information, @"Configuration.StartExplorer, In");
            try
            {
                message = string.Empty;

                if (useOpenProc)
                {
                    Helpers.ToConsole(EventLogEntryType.Information, "SHOpenFolderAndSelectItems, In...");
                    if (!Win32API.SHOpenFolderAndSelectItems(uri, (int)SHOpenFolderAndSelectItemsFlags.None))
                    {
                        Helpers.ToConsole(EventLogEntryType.Information, "SHOpenFolderAndSelectItems, Out, Failed.");
                        Helpers.ToConsole(EventLogEntryType.Information, "CreateProcessAsUser, In");
                        if (Win32API.CreateProcessAsUser("explorer", Helpers.GetSpecialFolderPath(CSIDL.CSIDL_WINDOWS), uri, out message, WaitForInputIdleMSec))
                        {
                            Helpers.ToConsole(EventLogEntryType.Information, "CreateProcessAsUser, Out");

                            return true;

                        }
                    }
                    else
                    {
                        return true;
                    }
                }

                // Reached when useOpenProc is false or when both native routes failed. Here
                // message takes StartExplorer3's text.
                return Helpers.StartExplorer3(uri, out message);


            }
            catch (Exception e)
            {
                message = e.Message;
                Helpers.ToConsole(EventLogEntryType.Error, "Configuration.StartExplorer, Exception: {0}", e.Message);
                return false;
            }
            finally
            {
                Helpers.ToConsole(EventLogEntryType.Information, "Configuration.StartExplorer, Out");
            }
        }



        /// <summary>
        /// Follows the same fallback chain as StartExplorer but uses SHOpenFolderAndSelectItems2.
        /// It logs less and writes no exit entry except on CreateProcessAsUser success.
        /// </summary>
        public static bool StartExplorer2(string uri, bool useOpenProc, int WaitForInputIdleMSec, out string message)
        {
            Helpers.ToConsole(EventLogEntryType.Information, "StartExplorer In...");
            try
            {
                message = string.Empty;

                if (useOpenProc)
                {
                    Helpers.ToConsole(EventLogEntryType.Information, "StartExplorer using win32API In...");
                    // shell open Explorer and select a file command
                    bool bStartExplorer = Win32API.SHOpenFolderAndSelectItems2(uri, (int)SHOpenFolderAndSelectItemsFlags.None);

                    if (!bStartExplorer)
                    {
                        if (Win32API.CreateProcessAsUser("explorer", Helpers.GetSpecialFolderPath(CSIDL.CSIDL_WINDOWS), uri, out message, WaitForInputIdleMSec))
                        {
                            Helpers.ToConsole(EventLogEntryType.Information, "StartExplorer using win32API Out...");
                            return true;
                        }

                    }
                    else
                    {
                        return true;
                    }

                }



                //run Explorer managed
                return Helpers.StartExplorer3(uri, out message);

            }
            catch (Exception e)
            {
                message = e.Message;
                Helpers.ToConsole(EventLogEntryType.Error, e.Message);
                return false;
            }
        }


        /// <summary>
        /// Starts explorer with uri as its argument through shell execution, which the runas verb
        /// needs. On OS major version 6 or later, runas requests elevation. It does not wait for
        /// the process: it returns true once Start returns, or false with the exception message.
        /// </summary>
        public static bool StartExplorer3(string uri, out string message)
        {
            message = "";
            Helpers.ToConsole(EventLogEntryType.Information, "StartExplorer In...");
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("explorer");
                startInfo.Arguments = uri;
                Console.WriteLine(startInfo.Arguments);

                if (Environment.OSVersion.Version.Major >= 6) // Windows Vista or higher
                {
                    startInfo.Verb = "runas";
                }

                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.UseShellExecute = true;

                Process objProcess = new Process();
                objProcess.StartInfo = startInfo;
                objProcess.Start();

                Helpers.ToConsole(EventLogEntryType.Information, "StartExplorer Out...");

                return true;

            }
            catch (Exception e)
            {
                message = e.Message;
                Helpers.ToConsole(EventLogEntryType.Error, e.Message);
                return false;
            }
        }

        /// <summary>
        /// When fa.GetUrlScheme(uri) returns true, fa.Get() names the executable to run with uri as
        /// its argument. If that file is LaunchWinApp.exe, compared case-insensitively, it is
        /// replaced by fa.FindAssoc("iexplore.exe") or else by iexplore.exe under the ProgramFiles
        /// known folder. Otherwise uri goes to Process.Start for the shell to open. Any exception
        /// gives false with its message.
        /// </summary>
        public static bool StartIExplorer(string uri, out string message)
        {

            try
            {
                message = string.Empty;
                FileAssociation fa = new FileAssociation();
                if (fa.GetUrlScheme(uri))
                {
                    string file = fa.Get();
                    FileInfo fi = new FileInfo(file);
                    if (fi.Name.ToLower() == "LaunchWinApp.exe".ToLower())
                    {
                        string iexplore = fa.FindAssoc("iexplore.exe");
                        if (!string.IsNullOrEmpty(iexplore))
                        {
                            file = iexplore;
                        }
                        else
                        {

                            file = Path.Combine(Path.Combine(GetKnownFolderPath(Interop.KnownFolder.ProgramFiles), "Internet Explorer"), "iexplore.exe");

                        }

                    }


                    ProcessStartInfo startInfo = new ProcessStartInfo(file, uri);
                    Console.WriteLine(startInfo.Arguments);

                    OperatingSystem osInfo = System.Environment.OSVersion;
                    if (osInfo.Version.Major >= 6) // Windows Vista or higher
                    {
                        startInfo.Verb = "runas";
                    }

                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // Shell execution is off, so the file is started directly as an executable.
                    startInfo.UseShellExecute = false;

                    Process objProcess = new Process();
                    objProcess.StartInfo = startInfo;
                    objProcess.Start();


                }
                else
                {
                    Process.Start(uri);
                }

                return true;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }



    }






}
