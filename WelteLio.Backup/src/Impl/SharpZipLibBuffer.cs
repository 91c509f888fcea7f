/*
 * Compresses one block at a time into a reused in-memory buffer, using deflate at best
 * compression. StartNewBlock closes the previous zip stream, empties or allocates the buffer and
 * wraps it in a new counting deflater stream. It returns a handle whose disposal closes that
 * stream. Callers write through DataStream and watch ApproxLength. GetFinalData then closes the
 * zip stream and returns the rewound buffer. InflateStream decompresses a stream for restore.
 */
using System;
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace WelteLio.Backup.Impl
{
  public class SharpZipLibBuffer : IBuffer
  {
    private const long CompressionBufferSize = 65536;
    private MemoryStream _buffer;
    private CountingZipStreamWrapper _zipStream;

    public int MaxBlockSize { get; set; }
    public long ApproxLength
    {
      // Counts the bytes already in the buffer plus what the wrapper reports as written since its
      // last flush.
      get { return _buffer.Length + _zipStream.ApproxLengthSinceLastFlush; }
    }
    public Stream DataStream { get { return _zipStream; } }

    public IDisposable StartNewBlock()
    {
      ClearZipStream();
      if (_buffer == null)
        _buffer = new MemoryStream((int) (1.1*MaxBlockSize));
      else
      {
        _buffer.ResetToBegining();
        _buffer.SetLength(0);
      }
      // IsStreamOwner is false, so closing the deflater finishes its output but leaves _buffer
      // open for GetFinalData.
      _zipStream = new CountingZipStreamWrapper(new DeflaterOutputStream(_buffer, new Deflater(Deflater.BEST_COMPRESSION), (int)CompressionBufferSize) {IsStreamOwner = false},
                                                (int) Math.Min(CompressionBufferSize, MaxBlockSize / 2),
                                                x => _buffer.Length);
      return new ZipStreamCleaner(this);
    }

    public Stream GetFinalData()
    {
      // Closing the zip stream flushes the remaining compressed bytes into the buffer. The
      // returned stream still belongs to this object and is emptied by the next StartNewBlock.
      ClearZipStream();
      // Null when StartNewBlock was never called or after Dispose.
      if (_buffer == null)
        return null;
      _buffer.ResetToBegining();
      return _buffer;
    }

    public Stream InflateStream(Stream compressedStream)
    {
      var resultStream = new MemoryStream(1 << 20);
      // The caller keeps ownership of compressedStream, and the result starts with 1 MB capacity
      // and grows as needed.
      using (var zipStoringStream = new InflaterInputStream(compressedStream) {IsStreamOwner = false})
      {
        zipStoringStream.CopyTo(resultStream);
      }
      return resultStream.ResetToBegining();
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
      private SharpZipLibBuffer _zlibBuffer;

      public ZipStreamCleaner(SharpZipLibBuffer zlibBuffer)
      {
        _zlibBuffer = zlibBuffer;
      }

      public void Dispose()
      {
        // A second Dispose does nothing, because the handle forgets its buffer after the first.
        if (_zlibBuffer == null)
          return;
        _zlibBuffer.ClearZipStream();
        _zlibBuffer = null;
      }
    }
  }
}
