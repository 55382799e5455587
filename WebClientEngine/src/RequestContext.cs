using System;
using System.IO;
using System.Net;

namespace WebClientEngine
{
    /// <summary>
    /// State of an asynchronous request body copy: the payload stream is read into Buffer and
    /// written to the request stream.
    /// </summary>
    internal class RequestContext
    {
        private const int BufferSize = 4096;

        public Stream InStream = null;
        public Stream OutStream = null;
        public byte[] Buffer = new byte[BufferSize];

        public void CleanupBuffer()
        {
            Array.Clear(Buffer, 0, Buffer.Length);
        }
    }

    /// <summary>
    /// State of an asynchronous response read: the response stream is read into Buffer, and
    /// Decoder keeps a character split between two reads.
    /// </summary>
    internal class ResponseContext : RequestContext
    {
        public HttpWebResponse Response = null;
        public System.Text.Decoder Decoder = System.Text.Encoding.UTF8.GetDecoder();
    }
}
