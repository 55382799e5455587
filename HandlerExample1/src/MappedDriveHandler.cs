/*
 * Answers a JSONP request for "getmappeddrives.js" with a JavaScript array describing the
 * machine's connected network disk shares. IsSupported only checks the request path. Process does
 * the work on a thread-pool thread and returns at once. The reply is status 200 with the array, or
 * 500 with the encoded error message, and OnProcessed is signalled after every reply.
 */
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
                // Uses the runtime type, so a subclass reports its own name.
                return this.GetType().Name;
            }
        }

        public bool IsSupported(IHttpContext context)
        {
            try
            {
                string fileName = context.URL.LocalPath.Replace("/", "\\");

                // Separators are normalised and then all removed, so "/getmappeddrives.js"
                // compares as "getmappeddrives.js".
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
                // Any exception while reading the path is logged, and the request is then reported
                // as unsupported.
                context.OnLogging(ex.Message);
            }
            return false;
        }

        public void Process(IHttpContext context)
        {
            // The caller is not blocked; completion is reported only through OnProcessed in the
            // finally block.
            ThreadPool.QueueUserWorkItem(
                     new WaitCallback((ctx) =>
                     {
                         IHttpContext httpContext = (IHttpContext)ctx;
                         // Initialised before the try so the catch block can still reply if
                         // parsing fails before a callback name is chosen.
                         string jasonCallback = string.Empty;
                         try
                         {
                             string fileName = httpContext.URL.LocalPath.Replace("/", "\\");

                             NameValueCollection queryNVC = HttpUtility.ParseQueryString(httpContext.URL.Query);
                             // The query's callback value is used only if Helpers.IsCallbackName
                             // accepts it; otherwise the Helpers.JsonCallback value itself becomes
                             // the function name.
                             jasonCallback = Helpers.IsCallbackName(queryNVC[Helpers.JsonCallback]) ? queryNVC[Helpers.JsonCallback] : Helpers.JsonCallback;

                             string result = string.Empty;

                             switch (fileName.Replace("\\", ""))
                             {
                                 case @"getmappeddrives.js":
                                     result = GetMappedDrives();
                                     break;
                                 default:
                                     // Any other path ends in the catch block, which sends a 500
                                     // reply.
                                     throw new NotSupportedException();
                             }

                             Helpers.JsonpReply(httpContext, jasonCallback, StatusCodes.Status200OK, result);
                         }
                         catch (Exception ex)
                         {
                             // Encoding and quoting turn the message into a JavaScript string
                             // literal for the callback argument.
                             string result = @"""" + HttpUtility.JavaScriptStringEncode(ex.Message) + @"""";
                             Helpers.JsonpReply(httpContext, jasonCallback, StatusCodes.Status500InternalServerError, result);
                             httpContext.OnLogging(ex.Message);
                         }
                         finally
                         {
                             httpContext.OnProcessed();
                         }
                     }),
                     context);
        }

        public void SetEnvironment(IHandlerEnvironment env)
        {
            _env = env;
        }

        private string GetMappedDrives() 
        {
            // Every call waits five seconds before enumerating, which holds the pool thread.
            Thread.Sleep(5000);
            StringBuilder sbJson = new StringBuilder();
            using (NetworkDrive networkDrive = new NetworkDrive())
            {
                // Each share becomes an object with unquoted keys devIp, remotePath and localPath,
                // so the output is a JavaScript literal rather than strict JSON.
                foreach (NETRESOURCE myResource in networkDrive.GetNetworkDrives(ResourceScope.CONNECTED, ResourceType.DISKTREE, (ResourceUsage.CONNECTABLE | ResourceUsage.CONTAINER | ResourceUsage.RESERVED), ResourceDisplayType.SHARE))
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
                // Drops the trailing comma: "{a},{b}," becomes "{a},{b}", giving "[{a},{b}]". With
                // no shares the builder stays empty and the result is "[]".
                sbJson.Length = (sbJson.Length > 0) ? (sbJson.Length - 1) : sbJson.Length;
            }
            return string.Format("[{0}]", sbJson.ToString());
        }

        public void Dispose() { }
    }
}
