/*
 * Writes each block as a JSON array of arrays, one inner array per batch, filled with each
 * entity's pre-serialized JSON; JsonTableRestore reads this back as List<List<TEntity>>. Each
 * entity is counted and passed to OnWritingEntity before it is written, so child tables are backed
 * up while this block is still open.
 */
using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup
{
    public class JsonTableBackup<TEntity> : TableBackupBase<TEntity, JsonBackupEntityWrapper<TEntity>>
        where TEntity : ISimpleEntity
    {
        public JsonTableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName)
            : this(blobNameProvider, tableName, DefaultBackupAccountProvider.All())
        {
        }

        public JsonTableBackup(TableBackupBlobNameProvider blobNameProvider, string tableName, Func<ISimpleEntity, bool> entityFilter)
            : base(blobNameProvider, tableName, entityFilter)
        {
        }

        protected override int WriteBlock(IState state, Block block)
        {
            var count = 0;

            var stream = state.Buffer.DataStream;
            
            stream.Write(OpeningSquareBracket, 0, OpeningSquareBracket.Length);

            var firstBatch = true;

            foreach (var batch in block.Batches)
            {
                // The first batch opens with "[" and later ones with ",[". Two batches holding a,
                // b and c give [[a,b],[c]].
                if (firstBatch == true)
                {
                    stream.Write(OpeningSquareBracket, 0, OpeningSquareBracket.Length);
                    firstBatch = false;
                }
                else
                {
                    stream.Write(CommaWithOpeningSquareBracket, 0, CommaWithOpeningSquareBracket.Length);
                }

                var i = 0;

                // The cast assumes the batches hold JsonBackupEntityWrapper<TEntity>, which is
                // what State supplies for this class; any other wrapper throws
                // InvalidCastException.
                foreach (JsonBackupEntityWrapper<TEntity> entity in batch.Entities)
                {
                    OnWritingEntity(entity);
                    
                    count++;
                    ++i;

                    // Every entity in the batch except the first is preceded by a comma.
                    if (i > 1)
                    {
                        stream.Write(Comma, 0, Comma.Length);
                    }

                    entity.WriteTo(stream);
                }

                stream.Write(ClosingSquareBracket, 0, ClosingSquareBracket.Length);
            }

            stream.Write(ClosingSquareBracket, 0, ClosingSquareBracket.Length);

            // A block with no batches still writes "[]" to the buffer, but the count of 0 makes
            // BackupBlock skip the upload.
            return count;
        }

        private static readonly byte[] OpeningSquareBracket = StreamUtils.StringToByteArray("[");
        private static readonly byte[] CommaWithOpeningSquareBracket = StreamUtils.StringToByteArray(",[");
        private static readonly byte[] ClosingSquareBracket = StreamUtils.StringToByteArray("]");
        private static readonly byte[] Comma = StreamUtils.StringToByteArray(",");
    }
}
