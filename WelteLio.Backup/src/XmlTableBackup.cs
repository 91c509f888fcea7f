/*
 * Backs up a table as raw XML. Each query context is hooked so that every entity read keeps its
 * feed entry element. WriteBlock writes one Block element holding a Batch element per batch, each
 * containing those entries copied verbatim, e.g. <Block><Batch>entry entry</Batch></Block>. Only
 * the keys and the raw entry are used, so no typed entity class is needed for the table.
 */
using System;
using System.Data.Services.Client;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;
using System.Xml;

namespace WelteLio.Backup
{
    public class XmlTableBackup : TableBackupBase<XmlBackupEntity, XmlBackupEntityWrapper>
    {
        public XmlTableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName)
            : this(blobNameProvider, tableName, DefaultBackupAccountProvider.All())
        {
        }

        public XmlTableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName, Func<ISimpleEntity, bool> entityFilter)
            : base(blobNameProvider, tableName, entityFilter)
        {
        }

        protected override int WriteBlock(IState state, Block block)
        {
            var count = 0;

            // Disposing the writer flushes everything into the buffer before BackupBlock reads the
            // final data, while the default settings leave the buffer stream open.
            using (var writer = XmlWriter.Create(state.Buffer.DataStream))
            {
                writer.WriteStartElement("Block");

                foreach (var batch in block.Batches)
                {
                    writer.WriteStartElement("Batch");

                    foreach (XmlBackupEntityWrapper entity in batch.Entities)
                    {
                        // The entity is counted before its children are backed up; the total
                        // decides whether the block gets uploaded.
                        count++;

                        OnWritingEntity(entity);

                        entity.WriteTo(writer);
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            return count;
        }

        protected override TableServiceContext CreateTableContext()
        {
            var context = base.CreateTableContext();
            // The handler is added to every context, since the base creates a new context for each
            // range.
            context.ReadingEntity += OnReadingEntity;
            return context;
        }

        protected static void OnReadingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            var entity = args.Entity as XmlBackupEntity;
            // args.Data is the entry element from the feed; entities of any other type are left
            // untouched.
            if (entity != null) entity.EntryElement = args.Data;
        }
    }
}
