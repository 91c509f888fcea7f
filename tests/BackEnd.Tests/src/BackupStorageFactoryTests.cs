/*
 * Checks that each backup storage a factory returns, the default service's one and one rooted in a
 * temporary folder, writes a table backup as blocks, lists its table and blob, and reads the
 * blocks back in the order they were written. The temporary folder is created first and is always
 * removed in the finally block, even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using WelteLio.Backup;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using Xunit;

namespace BackEnd.Tests
{
    public class BackupStorageFactoryTests
    {
        /// <summary>
        /// Both storages a backup service factory hands out keep blocks in order and list the
        /// tables of a backup.
        /// </summary>
        [Fact]
        public void BlobAndFileStoragesWriteListAndReadBackBlocks()
        {
            var folder = Path.Combine(Path.GetTempPath(), "storagefactory" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Both factories go through the same steps, so every assertion must hold for
                // either storage.
                foreach (var factory in new[] { DefaultBackupServiceFactory.Default.GetBackupStorageFactory(), new LocalFileSystemBackupStorageFactory(folder) })
                {
                    // A fresh eight-character suffix for each factory keeps the two runs from
                    // seeing each other's tables.
                    var container = "factory" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    new WelteLio.Storage.BlobStorageProvider().CreateContainer(container);
                    using (var writer = factory.GetTableBackupWriter(container + "/customers/range.1"))
                    {
                        // Each block id is the base64 text of a new Guid, so ids never repeat; the
                        // read-back expects the payloads in the order of these AddBlock calls.
                        writer.AddBlock(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), StreamUtils.StringToStream("first block"));
                        writer.AddBlock(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), StreamUtils.StringToStream("second"));
                        // The blob is finalized inside the using block, before the writer is
                        // disposed, and only then listed and read.
                        writer.FinalizeBlob();
                    }

                    // The path "container/customers/range.1" must yield exactly one table, named
                    // "customers".
                    Assert.Equal(new[] { "customers" }, factory.GetTables(container).ToArray());
                    var blob = factory.GetTableBlobs(container, "customers").Single();
                    using (var reader = factory.GetTableRestoreReader(blob))
                        Assert.Equal(new[] { "first block", "second" }, reader.GetBlocks().Select(b => { using (b) return b.StreamToString(); }).ToArray());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
