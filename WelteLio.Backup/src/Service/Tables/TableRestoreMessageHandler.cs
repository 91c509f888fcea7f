/*
 * Runs one table restore job from a message, recording progress as started and then as succeeded
 * or failed. Backups are read from the message's container through a "tables-xml" blob name
 * provider.
 */
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables
{
    public class TableRestoreMessageHandler : IMessageHandler<TableRestoreMessage>
    {
        public void Handle(TableRestoreMessage message)
        {
            RestoreProgress progress = null;

            try
            {
                progress = RestoreProgress.Get(message.RestoreId, message.JobId);

                progress.Started();

                CreateRestoreObject(message).Restore(message.JobDescription.MaxDegreeOfParallelism);

                progress.Succeeded();
            }
            catch(System.Exception e)
            {
                // The failure is recorded only if the progress row was loaded. The finally block
                // makes DontBotherAgainException, wrapping the original error, escape even if
                // recording the failure throws.
                try
                {
                    if(progress != null)
                    {
                        progress.Failed(e);
                    }
                }
                finally
                {
                    throw new DontBotherAgainException(string.Format(Resources.Text.restore_failed, message.JobDescription.TableName, message.BackupContainerName), e);
                }
            }
        }

        private static TableRestore CreateRestoreObject(TableRestoreMessage message)
        {
            return new TableRestore(new TableBackupBlobNameProvider(message.BackupContainerName, "tables-xml"), message.JobDescription.TableName, null);
        }
    }
}
