/*
 * Deflate-compresses one block at a time into a single reused in-memory buffer. StartNewBlock
 * truncates the buffer and opens a counting compression stream that callers write through via
 * DataStream; ApproxLength reads that stream's BytesIn. GetFinalData closes the compression stream
 * so its last output lands in the buffer, then hands back the rewound buffer. InflateStream does
 * the reverse for restores.
 */
using System;
using System.IO;
using System.IO.Compression;
using WelteLio.Utils;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Impl
{
    public class StandardDeflateBuffer : IBuffer
    {
        public int MaxBlockSize { get; set; }

        public long ApproxLength
        {
            // Reports 0 when no block is open.
            get { return _zipStream == null ? 0 : _zipStream.BytesIn; }
        }

        public Stream DataStream { get { return _zipStream; } }

        private MemoryStream _buffer;
        private CountingZipStreamWrapper _zipStream;

        public IDisposable StartNewBlock()
        {
            ClearZipStream();

            // Capacity is fixed only on the first allocation, so MaxBlockSize must be set before
            // the first block. For example, 1,000,000 gives an initial capacity of 1,100,000.
            if (_buffer == null)
                _buffer = new MemoryStream((int)(1.1*MaxBlockSize));
            else
            {
                // The buffer is reused, so it is rewound and truncated to drop the previous
                // block's bytes.
                _buffer.ResetToBegining();
                _buffer.SetLength(0);
            }

            // leaveOpen is true so that closing the DeflateStream writes its final bytes without
            // closing the buffer.
            _zipStream = new CountingZipStreamWrapper(new DeflateStream(_buffer, CompressionMode.Compress, true)) { CanFlush = false };

            // Disposing the returned object closes the current compression stream. Disposing it
            // twice does nothing.
            return new ZipStreamCleaner(this);
        }

        public Stream GetFinalData()
        {
            // Closing the compressor first is what pushes its remaining compressed output into the
            // buffer.
            ClearZipStream();

            // Null if no block was ever started.
            if (_buffer == null)
                return null;

            _buffer.ResetToBegining();
            // Returns the buffer itself, which the next StartNewBlock overwrites and Dispose
            // disposes.
            return _buffer;
        }

        public Stream InflateStream(Stream compressedStream)
        {
            var inflatedStream = new MemoryStream(8192);
            // leaveOpen keeps the caller's compressed stream open after inflating.
            using (var zippedStream = new DeflateStream(compressedStream, CompressionMode.Decompress, true))
                zippedStream.CopyTo(inflatedStream);

            // Returns the decompressed data rewound to position 0.
            return inflatedStream.ResetToBegining();
        }

        public void Dispose()
        {
            ClearZipStream();
            ClearBufferStream();
        }

        private void ClearZipStream()
        {
            if (_zipStream == null)
                return;

            _zipStream.Dispose();
            _zipStream = null;
        }

        private void ClearBufferStream()
        {
            if (_buffer == null)
                return;

            _buffer.Dispose();
            _buffer = null;
        }

        private class ZipStreamCleaner : IDisposable
        {
            private StandardDeflateBuffer _zlibBuffer;
            public ZipStreamCleaner(StandardDeflateBuffer zlibBuffer)
            {
                _zlibBuffer = zlibBuffer;
            }

            public void Dispose()
            {
                // The reference is cleared after the first call, so repeated Dispose calls are
                // no-ops.
                if (_zlibBuffer == null)
                    return;

                _zlibBuffer.ClearZipStream();
                _zlibBuffer = null;
            }
        }
    }
}
