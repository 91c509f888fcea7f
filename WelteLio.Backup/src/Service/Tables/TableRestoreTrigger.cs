/*
 * Starts a table restore run. It creates one RestoreProgress record per job under a single restore
 * id, builds a TableRestoreMessage for each job with the record's row key as job id, and sends
 * them all in one call.
 */
using System;
using System.Collections.Generic;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables {
    public static class TableRestoreTrigger {
        public static void Trigger(string backupContainer, DateTime initiated, IBus bus, params TableRestoreJob[] jobs) {
            var messages = new List<IMessage>();
            var records = new List<RestoreProgress>();

            try
            {
                var id = RestoreProgress.NewRestoreId(BackupObjectType.Table, initiated);

                // Job numbers start at 1 in the order the jobs were passed.
                var jobNumber = 0;
                RestoreProgress.CreateTablesIfNotExist();
                foreach (var tableJob in jobs)
                {
                    var progress = RestoreProgress.Create(id, ++jobNumber, initiated, backupContainer, tableJob.TableName);
                    records.Add(progress);

                    messages.Add(new TableRestoreMessage
                    {
                        RestoreId = id,
                        JobId = progress.Entity.RowKey,
                        BackupContainerName = backupContainer,
                        JobDescription = tableJob,
                    });
                }

                bus.Send(messages.ToArray());
            }
            catch (Exception e)
            {
                // Every record created so far is marked failed, including when Send itself throws.
                // The rethrow sits in finally, so it is raised even if marking fails.
                try
                {
                    foreach (var progress in records)
                        progress.Failed(Resources.Text.failed_initialize_restore);
                }
                finally
                {
                    throw new InvalidOperationException(Resources.Text.failed_initialize_restore, e);
                }
            }
        }
    }
}
