/*
 * Wraps a stream so that code which disposes the stream it writes to, such as a writer in a using
 * block, leaves the inner stream open. Every member passes straight to the inner stream. Only
 * Dispose behaves differently.
 */
using System.IO;

namespace SyleRo.Seldavex.Core
{
    /// <summary>
    /// Passes everything on to the inner stream, but closing it only flushes, so the caller can
    /// rewind and read the inner stream afterwards.
    /// </summary>
    public class NonClosingMemoryStream : Stream
    {
        private readonly Stream _inner;

        public NonClosingMemoryStream(Stream inner)
        {
            _inner = inner;
        }

        public override bool CanRead { get { return _inner.CanRead; } }
        public override bool CanSeek { get { return _inner.CanSeek; } }
        public override bool CanWrite { get { return _inner.CanWrite; } }
        public override long Length { get { return _inner.Length; } }
        public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }

        public override void Flush() { _inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
        public override void SetLength(long value) { _inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            // Neither the base Dispose nor the inner stream's Dispose runs; whoever created the
            // inner stream still owns it and must dispose it.
            _inner.Flush();
        }
    }
}
