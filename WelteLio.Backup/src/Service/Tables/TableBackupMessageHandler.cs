/*
 * Runs one queued table backup job. It looks up and starts the job's progress record, then builds
 * a TableBackup that writes XML-category blobs into the message's container. It backs up the job's
 * ranges with the job's parallelism and marks the record succeeded. Any failure marks the record
 * failed when it was found, then surfaces as a DontBotherAgainException naming the backup and job
 * ids.
 */
using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Resources;
using WelteLio.Messaging;
using WelteLio.Utils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Service.Tables
{
    public class TableBackupMessageHandler : IMessageHandler<TableBackupMessage>
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public void Handle(TableBackupMessage message)
        {
            BackupProgressRecord progressRecord = null;

            try
            {
                TableBackupJob job = message.JobDescription;

                // The backup id and job id are the keys the trigger used when it created this
                // record.
                progressRecord = BackupProgressRecord.Get(message.BackupId, message.JobId);

                progressRecord.Started();

                CreateBackupObject(message).Backup(job.Ranges, job.MaxDegreeOfParallelism);

                progressRecord.Succeeded();
            }
            catch (Exception e)
            {
                try
                {
                    if (progressRecord != null)
                        progressRecord.Failed(e);
                }
                finally
                {
                    // Thrown from finally, so it wins over any exception raised while marking the
                    // record failed.
                    throw new DontBotherAgainException(string.Format(Text.backup_failed, message.BackupId, message.JobId), e);
                }
            }
        }

        /// <summary>
        /// Block limits come from the job description. The blob names combine the destination
        /// container with the XML table backup category.
        /// </summary>
        private static TableBackup CreateBackupObject(TableBackupMessage message)
        {
            TableBackupJob job = message.JobDescription;

            var blobNameBuilder = new TableBackupBlobNameProvider(message.BackupContainerName, DefaultNames.XmlTableBackupCategory);

            return new TableBackup(blobNameBuilder, job.TableName, GetFilter(message)) { MaxBlocksInBlobs = job.MaxBlocksInBlobs, MaxBlockSize = job.MaxBlockSize };
        }

        /// <summary>
        /// With a date, only entities passing IfModifiedSince for that date are backed up. Without
        /// one, every entity read is kept.
        /// </summary>
        private static Func<BackupEntity, bool> GetFilter(TableBackupMessage message)
        {
            return message.OnlyIfModifiedSince.HasValue ? DefaultBackupAccountProvider.IfModifiedSince(message.OnlyIfModifiedSince.GetValueOrDefault()) : DefaultBackupAccountProvider.All();
        }
    }
}
