using System;
using System.IO;
using Utils;

namespace HttpService.Handlers
{
    /// <summary>
    /// Serves the media files of the web folder that the client seeks in (Helpers.GetSeekingType
    /// "client"), whole or by the byte range of a "Range: bytes=a-b" header.
    /// </summary>
    public class Media : IHandler
    {
        private IHandlerEnvironment _env = null;

        public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }

        private string GetPath(IHttpContext context)
        {
            return _env.Directory + context.URL.LocalPath.Replace("/", "\\");
        }

        public bool IsSupported(IHttpContext context)
        {
            string path = GetPath(context);
            return Helpers.GetSeekingType(Path.GetExtension(path)) == "client" && File.Exists(path);
        }

        public void Process(IHttpContext context)
        {
            string path = GetPath(context);
            string mime = Helpers.GetMimeType(Path.GetExtension(path));
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32768, true);
            long length = stream.Length;

            // Covers the whole file unless a range is asked for.
            context.OutStream = stream;
            context.ResponseHeaders.Add("Accept-Ranges", "bytes");

            string range = context.RequestHeaders["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                // "bytes=a-b", or "bytes=a-" up to the end of the file.
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                context.Range.Left = long.Parse(bounds[0]);
                if (bounds[1].Length > 0)
                {
                    context.Range.Right = Math.Min(long.Parse(bounds[1]), length - 1);
                }
                // The response pump reads on from the stream's position.
                stream.Position = context.Range.Left;

                Helpers.Header(context, StatusCodes.Status206PartialContent, mime);
                context.ResponseHeaders.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", context.Range.Left, context.Range.Right, length));
            }
            else
            {
                Helpers.Header(context, StatusCodes.Status200OK, mime);
            }

            context.OnProcessed();
        }

        public void SetEnvironment(IHandlerEnvironment env)
        {
            _env = env;
        }
    }
}
