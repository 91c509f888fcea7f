/*
 * Abstracts where backup blobs go. A writer takes blocks by id and finalizes each blob, a reader
 * yields the stored block streams, and GetTableBlobs lists blob names by container and table
 * prefix. TableBackup calls AddBlock only for non-empty blocks and calls FinalizeBlob once per
 * blob.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelteLio.Backup.Interfaces
{
    public interface ITableBackupStorageFactory
    {
        ITableBackupWriter GetBackupWriter(string blobName);

        ITableRestoreReader GetRestoreReader(string blobName);

        IEnumerable<string> GetTableBlobs(string container, string tablePrefix);
    }

    public interface ITableRestoreReader : IDisposable
    {
        IEnumerable<Stream> GetBlocks();
    }

    public interface ITableBackupWriter : IDisposable
    {
        void AddBlock(string blockId, Stream dataStream);

        void FinalizeBlob();
    }
}
