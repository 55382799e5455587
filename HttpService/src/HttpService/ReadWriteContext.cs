/*
 * Tracks one request's transfer by pairing its HttpContext with a queue of byte arrays, a
 * written-byte counter and a wait handle. BufferToRead queues a new array, BufferToWrite takes the
 * oldest one and resets the handle, and WritingDone sets the handle again so that threads blocked
 * in WaitUntilWriting can go on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HttpService.Utils;

namespace HttpService
{
    class ReadWriteContext : IDisposable
    {
        private HttpContext _ctx = null;
        private object _syncObj = new object();
        private Queue<byte[]> _buffer = new Queue<byte[]>();
        private long _writeBytes = 0;
        /// <summary>
        /// Starts signaled, so WaitUntilWriting returns at once until the first BufferToWrite read
        /// resets it.
        /// </summary>
        private ManualResetEvent _waitWriting = new ManualResetEvent(true);

        public ReadWriteContext(HttpContext ctx)
        {
            _ctx = ctx; 
        }

        ~ReadWriteContext()
        {
            // Dispose checks for null before clearing, so running again here after an explicit
            // Dispose does nothing more.
            Dispose();
        }

        public void WaitUntilWriting()
        {
            _waitWriting.WaitOne();
        }

        public void WritingDone()
        {
            _waitWriting.Set();
        }

        public HttpContext HttpContext
        {
            get
            {
                lock (_syncObj)
                {
                    return _ctx;
                }
            }
        }

        public long WriteBytes
        {
            get
            {
                // Interlocked keeps the 64-bit read and write whole on 32-bit processes, where a
                // plain long access can tear.
                return Interlocked.Read(ref _writeBytes);                
            }            
            set
            {
                Interlocked.Exchange(ref _writeBytes, value);
            }
        }

        public byte[] BufferToWrite
        {
            get 
            {
                try
                {
                    return _buffer.Dequeue();
                }
                finally
                {
                    // Runs even when Dequeue throws InvalidOperationException on an empty queue,
                    // so a failed read still makes WaitUntilWriting block until WritingDone.
                    _waitWriting.Reset();
                }
            }
        }
        public byte[] BufferToRead(int size)
        {
            _buffer.Enqueue(new byte[size]);  
            // Peek returns the oldest queued array, so this is the new array only when the queue
            // was empty before the call.
            return _buffer.Peek(); 
        }

        public void Dispose()
        {
            if (_buffer != null)
            {
                _buffer.Clear();
                _buffer = null;
            }

            lock (_syncObj)
            {
                _ctx = null;
            }

            if (_waitWriting != null)
            {
                _waitWriting.Close();
                _waitWriting = null;
            }            
        }
    }
}
