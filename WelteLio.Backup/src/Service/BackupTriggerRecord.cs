/*
 * Wraps one persisted trigger row for a table backup run, together with the storage context that
 * wrote it. Create inserts and saves the row at once with a job count of zero. Later calls to
 * SetProgressRecordsNumber and SetCompleted reuse the same context to mark the row modified and
 * save it again. Both update methods log storage errors and swallow them, so a failed status write
 * never stops the backup.
 */
using System;
using WelteLio.Storage;
using WelteLio.Utils;

namespace WelteLio.Backup.Service
{
    public class BackupTriggerRecord
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public IBackupTriggerContext ProgressContext { get; private set; }
        public BackupTriggerRecordEntity Entity { get; private set; }

        protected BackupTriggerRecord()
        {
        }

        /// <summary>
        /// The configuration name and the trigger time become the entity keys through its
        /// constructor, and the caller's backup id and container are stored alongside. The row is
        /// saved before this returns, so it exists before any job message is sent.
        /// </summary>
        public static BackupTriggerRecord Create(string configuration, string backupId, DateTime initiated, string containerName)
        {
            var progress = new BackupTriggerRecord { ProgressContext = CreateContext(), Entity = new BackupTriggerRecordEntity(configuration, initiated) { BackupId = backupId, BackupContainer = containerName, ProgressRecordsNumber = 0 } };

            // ReSharper disable once PossibleNullReferenceException
            progress.ProgressContext.BackupTriggerRecords.Add(progress.Entity);
            progress.ProgressContext.SaveChanges();

            return progress;
        }

        public static void CreateTablesIfNotExist()
        {
            CreateContext().CreateTablesIfNotExist();
        }

        /// <summary>
        /// Every call returns a fresh context instance. A record keeps the instance it was created
        /// with.
        /// </summary>
        public static IBackupTriggerContext CreateContext()
        {
            return SimpleContextBase.CreateInstance<IBackupTriggerContext>();
        }

        /// <summary>
        /// TableBackupTrigger calls this after the job messages are sent, so a count of zero can
        /// mean the send did not complete.
        /// </summary>
        public void SetProgressRecordsNumber(int progressRecordsNumber)
        {
            // With no entity there is nothing to update, and the call returns without touching
            // storage.
            if (Entity == null)
                return;

            try
            {
                Entity.ProgressRecordsNumber = progressRecordsNumber;

                // ReSharper disable once PossibleNullReferenceException
                ProgressContext.MarkAsModified(Entity);

                ProgressContext.SaveChanges();
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
            }
        }

        /// <summary>
        /// Stores the outcome flag and the caller-supplied end time on the row, with the same
        /// silent error handling as SetProgressRecordsNumber.
        /// </summary>
        public void SetCompleted(bool successful, DateTime completed)
        {
            if (Entity == null)
                return;

            try
            {
                Entity.Successful = successful;
                Entity.Completed = completed;

                // ReSharper disable once PossibleNullReferenceException
                ProgressContext.MarkAsModified(Entity);

                ProgressContext.SaveChanges();
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
            }
        }
    }
}
