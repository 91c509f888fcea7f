/*
 * A buffer for building one block at a time. TableBackup opens a StartNewBlock scope, writes XML
 * into DataStream, then passes GetFinalData to the blob writer.
 */
using System;
using System.IO;

namespace WelteLio.Backup.Interfaces
{
    public interface IBuffer : IDisposable
    {
        int MaxBlockSize { get; set; }

        long ApproxLength { get; }

        Stream DataStream { get; }

        IDisposable StartNewBlock();

        Stream GetFinalData();

        Stream InflateStream(Stream stream);
    }
}
