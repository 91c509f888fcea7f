/*
 * Wraps a compressing stream, counting the uncompressed bytes written and flushing the inner
 * stream every FlushAfterEachBytes so the compressed size can be measured. After each flush it
 * keeps the ratio of ApproxLength(inner) to the total bytes written. ApproxLengthSinceLastFlush
 * scales the unflushed byte count by that ratio to estimate how much compressed output is pending.
 * Reads, seeks and length calls pass straight through and are not counted.
 */
using System;
using System.IO;

namespace WelteLio.Backup.Impl
{
    public class CountingZipStreamWrapper : Stream
    {
        public Stream InnerStream { get; private set; }
        public long FlushAfterEachBytes { get; private set; }
        public bool CanFlush { get; set; }
        public long BytesIn { get; private set; }
        public long BytesInSinceLastFlush { get; private set; }
        public double CurrentCompressionRatio { get; private set; }
        public Func<Stream, long> ApproxLength { get; private set; }

        /// <summary>
        /// This is a 5% margin. For example, 100,000 unflushed bytes at a ratio of 0.3 are
        /// estimated as 100,000 × 0.3 × 1.05 = 31,500 bytes.
        /// </summary>
        public const double ApproxLengthSinceLastFlushSafetyFactor = 1.05;

        public long ApproxLengthSinceLastFlush
        {
            get
            {
                return (long)(BytesInSinceLastFlush * CurrentCompressionRatio * ApproxLengthSinceLastFlushSafetyFactor);
            }
        }

        /// <summary>
        /// Counts only; the caller turns flushing off.
        /// </summary>
        public CountingZipStreamWrapper(Stream innerStream) : this(innerStream, long.MaxValue, null)
        {
        }

        public CountingZipStreamWrapper(Stream innerStream, long flushAfterEach, Func<Stream, long> approxLength)
        {
            InnerStream = innerStream;
            FlushAfterEachBytes = flushAfterEach;
            ApproxLength = approxLength;
            // Until the first flush the ratio is 1.0, so the estimate equals the uncompressed
            // count plus the margin.
            CurrentCompressionRatio = 1.0;
            CanFlush = true;
        }

        public override void Flush()
        {
            if(!CanFlush)
            {
                return;
            }

            // Any failure, including a null ApproxLength when Flush is called directly, turns
            // CanFlush off. Later writes and flushes then stop flushing until CanFlush is set
            // again.
            try
            {
                InnerStream.Flush();
                BytesInSinceLastFlush = 0;
                // The ratio covers every byte since the start, not just the last interval.
                CurrentCompressionRatio = (double)ApproxLength(InnerStream) / BytesIn;
            }
            catch
            {
                CanFlush = false;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return InnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            InnerStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return InnerStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            BytesIn += count;
            BytesInSinceLastFlush += count;

            InnerStream.Write(buffer, offset, count);

            if(!CanFlush
               ||
               ApproxLength == null
               ||
               BytesIn <= 0)
            {
                return;
            }

            // With FlushAfterEachBytes at 65536, the flush happens on the write that brings the
            // unflushed count to 65536 or more, not at exactly 65536.
            if(BytesInSinceLastFlush < FlushAfterEachBytes)
            {
                return;
            }

            Flush();
        }

        public override bool CanRead { get { return InnerStream.CanRead; } }
        public override bool CanSeek { get { return InnerStream.CanSeek; } }
        public override bool CanWrite { get { return InnerStream.CanWrite; } }
        public override long Length { get { return InnerStream.Length; } }

        public override long Position
        {
            get { return InnerStream.Position; }
            set { InnerStream.Position = value; }
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && InnerStream != null)
            {
                // Disposing the wrapper also disposes the inner stream.
                InnerStream.Dispose();
                InnerStream = null;
            }

            base.Dispose(disposing);
        }
    }
}
