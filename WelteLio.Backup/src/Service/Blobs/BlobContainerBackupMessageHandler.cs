/*
 * Processes one container backup job. It loads the job's progress record, marks it started, runs
 * the container backup with the message's parameters, and marks it succeeded. On any failure it
 * records the error on the progress record when one was loaded, then raises
 * DontBotherAgainException carrying the backup and job ids.
 */
using System;
using WelteLio.Backup.Resources;
using WelteLio.Messaging;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Backup.Service.Blobs
{
    public class BlobContainerBackupMessageHandler : IMessageHandler<BlobContainerBackupMessage>
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public void Handle(BlobContainerBackupMessage message)
        {
            // Stays null if loading the record fails, so the catch block does not touch a missing
            // record.
            BackupProgressRecord progress = null;
            try
            {
                progress = BackupProgressRecord.Get(message.BackupId, message.JobId);
                progress.Started();

                new BlobContainerBackup().Backup(message.SourceContainerName, message.DestinationContainerName, message.OnlyIfModifiedSince, message.MaxDegreeOfParallelism);

                progress.Succeeded();
            }
            catch (Exception e)
            {
                try
                {
                    if(progress != null)
                        progress.Failed(e);
                }
                finally
                {
                    throw new DontBotherAgainException(string.Format(Text.backup_failed, message.BackupId, message.JobId), e);
                }
            }
        }
    }
}
