/*
 * Every Stream member is forwarded unchanged to the wrapped stream, and only Dispose adds
 * behaviour: it disposes the wrapped stream, then aborts the owning HttpWebRequest. Both fields
 * are cleared after the first dispose, so a second Dispose or Close only reaches the base call.
 */
using System;
using System.IO;
using System.Net;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// A response body stream that, when closed, also ends the request it belongs to, so the
    /// connection is released even when the body was not read to its end.
    /// </summary>
    public class ClosableStream : Stream
    {
        private Stream inner;
        private HttpWebRequest request;

        public ClosableStream(Stream inner, HttpWebRequest request)
        {
            this.inner = inner;
            this.request = request;
        }

        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return inner.Position; } set { inner.Position = value; } }
        public override void Flush() { inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
        public override void SetLength(long value) { inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }

        /// <summary>
        /// Only an explicit dispose (disposing true) touches inner and request; a finalizer call
        /// goes straight to the base. The body stream is disposed before Abort, so the stream is
        /// closed before its request is ended.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && inner != null)
            {
                inner.Dispose();
                inner = null;
                if (request != null)
                {
                    request.Abort();
                    request = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
