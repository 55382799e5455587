using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Collections.Specialized;

using Utils;
using Utils.Interop;

namespace HandlerExample1
{
    public class MappedDriveHandler : IHandler, IDisposable
    {
        private IHandlerEnvironment _env = null;
        public MappedDriveHandler() { }
        ~MappedDriveHandler()
        {
            Dispose();
        }

        public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public bool IsSupported(IHttpContext context)
        {
            try
            {
                string fileName = context.URL.LocalPath.Replace("/", "\\");

                // Removing every separator turns "/getmappeddrives.js" into "getmappeddrives.js".
                switch (fileName.Replace("\\", ""))
                {
                    case @"getmappeddrives.js":
                        return true;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as not supported.
                context.OnLogging(ex.Message);
            }
            return false;
        }

        public void Process(IHttpContext context)
        {
            ThreadPool.QueueUserWorkItem(
                     new WaitCallback((ctx) =>
                     {
                         IHttpContext context1 = (IHttpContext)ctx;
                         // Set before the try so the catch block can use it. If parsing fails
                         // before the callback is read, the error reply starts with a bare
                         // parenthesis.
                         string jasonCallback = string.Empty;
                         try
                         {
                             string fileName = context1.URL.LocalPath.Replace("/", "\\");

                             NameValueCollection queryNVC = HttpUtility.ParseQueryString(context1.URL.Query);
                             // The callback name is inserted into the script unescaped, so only
                             // names that pass IsCallbackName are used. Anything else falls back
                             // to the literal "jasonCallback".
                             jasonCallback = IsCallbackName(queryNVC["jasonCallback"]) ? queryNVC["jasonCallback"] : "jasonCallback";

                             string reslt = string.Empty;

                             switch (fileName.Replace("\\", ""))
                             {
                                 case @"getmappeddrives.js":
                                     reslt = GetMappedDrives();
                                     break;
                                 default:
                                     throw new NotSupportedException();
                             }

                             Header(context1, 200, Helpers.GetMimeType(".js"));

                             // The reply takes the form cb({meta: {...}, result: [...] }).
                             string resltJason = jasonCallback + "({meta: {" + Helpers.GetMeta(200) + "}, result: " + reslt + " })";

                             context1.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(resltJason));
                         }
                         catch (Exception ex)
                         {
                             Header(context1, 500, Helpers.GetMimeType(".js"));

                             // The message is escaped and quoted so the result stays a single
                             // string literal.
                             string reslt = @"""" + HttpUtility.JavaScriptStringEncode(ex.Message) + @"""";
                             string resltJason = jasonCallback + "({meta: {" + Helpers.GetMeta(500) + "}, result: " + reslt + " })";
                             context1.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(resltJason));
                             context1.OnLogging(ex.Message);
                         }
                         finally
                         {
                             // Runs on both the success and error paths, so completion is always
                             // signalled.
                             context1.OnProcessed();
                         }
                     }),
                     context);
        }

        public void SetEnvironment(IHandlerEnvironment env)
        {
            _env = env;
        }

        /// <summary>
        /// Accepts a non-empty name that does not start with a digit and uses only ASCII letters,
        /// digits, '_', '$' or '.'. For example, "app.cb_1" passes, while "1cb" and "cb()" fail.
        /// </summary>
        private static bool IsCallbackName(string name)
        {
            if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]))
                return false;
            foreach (char c in name)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '$' || c == '.'))
                    return false;
            }
            return true;
        }

        private void Header(IHttpContext context, int code, string contenttype)
        {
            // A null context gets no status or headers.
            if (context != null)
            {
                context.StatusCode = code;
                context.ResponseHeaders.Add("Content-Type", contenttype);
            }
        }

        private string GetMappedDrives() 
        {
            Thread.Sleep(5000);
            StringBuilder sbJson = new StringBuilder();
            using (NetworkDrive networkDrive = new NetworkDrive())
            {
                // Lists only connected disk shares.
                foreach (Interop.NETRESOURCE myResource in networkDrive.GetNetworkDrives(ResourceScope.CONNECTED, ResourceType.DISKTREE, (ResourceUsage.CONNECTABLE | ResourceUsage.CONTAINER | ResourceUsage.RESERVED), ResourceDisplayType.SHARE))
                {
                    string devIp = StringUtils.GetIP(myResource.lpRemoteName);
                    sbJson.Append("{");
                    sbJson.Append("devIp:");
                    sbJson.Append(@"""" + HttpUtility.JavaScriptStringEncode(devIp) + @"""");
                    sbJson.Append(",");
                    sbJson.Append("remotePath:");
                    sbJson.Append(@"""" + HttpUtility.JavaScriptStringEncode(myResource.lpRemoteName) + @"""");
                    sbJson.Append(",");
                    sbJson.Append("localPath:");
                    sbJson.Append(@"""" + HttpUtility.JavaScriptStringEncode(myResource.lpLocalName) + @"""");
                    sbJson.Append("}");
                    sbJson.Append(",");
                }
                // Drops the trailing comma after the last entry. With no drives the builder stays
                // empty and the result is "[]".
                sbJson.Length = (sbJson.Length > 0) ? (sbJson.Length - 1) : sbJson.Length;
            }
            return string.Format("[{0}]", sbJson.ToString());
        }

        public void Dispose() { }
    }
}
