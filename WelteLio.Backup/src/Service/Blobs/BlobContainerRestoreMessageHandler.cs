/*
 * Runs one queued blob container restore job and records its progress row. The progress record is
 * looked up by restore id and job id and marked started, the restore runs, and the record is
 * marked succeeded. On any failure the record is marked failed when it was found, and a
 * DontBotherAgainException wrapping the cause is always thrown.
 */
using System;
using WelteLio.Backup.Resources;
using WelteLio.Messaging;
using WelteLio.Utils;

namespace WelteLio.Backup.Service.Blobs
{
    public class BlobContainerRestoreMessageHandler : IMessageHandler<BlobContainerRestoreMessage>
    {
        public void Handle(BlobContainerRestoreMessage message)
        {
            RestoreProgress progressRecord = null;

            try
            {
                // If the row is missing, Get still returns an object whose updates do nothing, so
                // the restore proceeds without recorded status.
                progressRecord = RestoreProgress.Get(message.RestoreId, message.JobId);

                progressRecord.Started();

                new BlobContainerRestore().Restore(message.OriginalContainerName, message.BaseContainerName, message.MaxDegreeOfParallelism);

                progressRecord.Succeeded();
            }
            catch (Exception e)
            {
                try
                {
                    // This stays null only when Get itself threw, and then there is no record to
                    // mark.
                    if (progressRecord != null)
                        progressRecord.Failed(e);
                }
                finally
                {
                    // Thrown from finally, so this exception replaces any error raised while
                    // marking the record failed. The message names the original and base
                    // containers.
                    throw new DontBotherAgainException(String.Format(Text.restore_failed, message.OriginalContainerName, message.BaseContainerName), e);
                }
            }
        }
    }
}
