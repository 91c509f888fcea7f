/*
 * IBuffer that stores block data uncompressed in one MemoryStream. The stream is reused for each
 * new block and released on Dispose.
 */
using System;
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;

namespace WelteLio.Backup.Impl
{
    public class UncompressedBuffer : IBuffer
    {
        private class DisposableDummy : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public int MaxBlockSize { get; set; }

        public long ApproxLength
        {
            // Returns the write position of the current block, or 0 before the first block.
            get
            {
                if(_buffer == null)
                {
                    return 0;
                }

                _buffer.Flush();

                return _buffer.Position;
            }
        }

        public Stream DataStream
        {
            get { return _buffer; }
        }

        public IDisposable StartNewBlock()
        {
            if(this._buffer == null)
            {
                // MaxBlockSize must be set first. A 4,194,304 byte block gets an initial capacity
                // of 4,613,734 bytes, so a slightly larger block fits without regrowing.
                this._buffer = new MemoryStream((int) (1.1*MaxBlockSize));
            }
            else
            {
                this._buffer.ResetToBegining();
                this._buffer.SetLength(0);
            }

            // Nothing needs closing at the end of a block, so a do-nothing disposable is returned.
            return new DisposableDummy();
        }

        public Stream GetFinalData()
        {
            if(_buffer == null)
            {
                return null;
            }

            // Cuts the stream at the write position before handing it back for reading. Returns
            // null if no block was started.
            _buffer.SetLength(_buffer.Position);

            return _buffer.ResetToBegining();
        }

        public Stream InflateStream(Stream stream)
        {
            // The data is stored exactly as written, so there is nothing to expand.
            return stream;
        }

        public void Dispose()
        {
            ClearBufferStream();
        }

        private void ClearBufferStream()
        {
            if(this._buffer == null)
            {
                return;
            }

            _buffer.Dispose();
            this._buffer = null;
        }

        private MemoryStream _buffer;
    }
}
