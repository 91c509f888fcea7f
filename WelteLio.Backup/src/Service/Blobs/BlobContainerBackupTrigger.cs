/*
 * Starts a blob backup run from a named configuration section. It picks the destination container,
 * creates a trigger record, and creates one progress record per source container found under each
 * configured prefix. It then sends one BlobContainerBackupMessage per container in a single Send
 * call and stores the job count on the trigger record. Job ids are the progress records' row keys,
 * which lets each handler find its record. Failures before sending mark the created records
 * failed; every failure is rethrown as DontBotherAgainException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelteLio.Backup.Resources;
using WelteLio.Backup.Service.Blobs.Config;
using WelteLio.Messaging;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Utils;
using NLog;

namespace WelteLio.Backup.Service.Blobs
{
    public static class BlobContainerBackupTrigger
    {
        private static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public static void Trigger(string backupConfiguration, DateTime initiated, DateTime? onlyIfModifiedSince, IBus bus)
        {
            var messages = new List<IMessage>();
            var records = new List<BackupProgressRecord>();
            BackupTriggerRecord triggerRecord;

            // Distinguishes failures before Send, where no handler will ever run for the records,
            // from later failures, where jobs may already be running and must not be marked
            // failed.
            var backupSent = false;
            try
            {
                var configuration = DefaultConfigurationManager.Default.GetSection<BackupBlobConfiguration>(backupConfiguration);
                // A missing section is logged and the method returns without throwing or sending
                // anything.
                if (configuration == null)
                {
                    Log.Error(Text.backup_configuration_not_found, backupConfiguration);
                    return;
                }

                var backupContainer = GetContainerName(initiated, configuration.BackupType, configuration.FixedDestinationContainerName);
                var id = BackupProgressRecord.NewBackupId(initiated, BackupObjectType.Blob, configuration.BackupType);

                // Numbers start at 1 and keep increasing across all prefixes, so a run's jobs are
                // 1 through N.
                var jobNumber = 0;
                // A weekday container is reused every week, so its old content is deleted first.
                // This applies to whatever name GetContainerName returned, including a fixed name.
                if(configuration.BackupType == BackupType.RollingWeekDay)
                    new BlobStorageProvider(DefaultBackupAccountProvider.Default.GetStorageAccount()).DeleteContainer(backupContainer);

                BackupTriggerRecord.CreateTablesIfNotExist();
                BackupProgressRecord.CreateTablesIfNotExist();

                // Containers are listed through the parameterless provider, not through the
                // backup-account provider used for deletion.
                var provider = new BlobStorageProvider();

                triggerRecord = BackupTriggerRecord.Create(backupConfiguration, id, initiated, backupContainer);
                foreach (var configurationEntry in configuration.Blobs.AllKeys)
                {
                    foreach (var container in provider.ListContainers(configurationEntry))
                    {
                        var progress = BackupProgressRecord.Create(id, ++jobNumber, initiated, backupContainer, container);
                        records.Add(progress);

                        messages.Add(new BlobContainerBackupMessage
                                         {
                                             BackupId = id,
                                             JobId = progress.Entity.RowKey,
                                             SourceContainerName = container,
                                             DestinationContainerName = backupContainer,
                                             MaxDegreeOfParallelism = configuration.Blobs[configurationEntry].MaxDegreeOfParallelism,
                                             OnlyIfModifiedSince = onlyIfModifiedSince
                                         });
                    }
                }

                // Messages are sent only after every record exists, all in one call.
                bus.Send(messages.ToArray());
                backupSent = true;

                // A failure here happens after sending, so the jobs are left as they are.
                triggerRecord.SetProgressRecordsNumber(records.Count);
            }
            catch (Exception e)
            {
                try
                {
                    if(!backupSent)
                        foreach (var progressRecord in records)
                            progressRecord.Failed(Text.failed_initialize_backup);
                }
                finally
                {
                    // Thrown from finally, so it is raised even if marking the records failed
                    // throws.
                    throw new DontBotherAgainException(Text.failed_initialize_backup, e);
                }
            }
        }

        /// <summary>
        /// A non-blank fixed name always wins. Otherwise, RollingWeekDay on a Wednesday gives
        /// "backup-blob-rolling-weekday-wednesday", Daily gives "backup-blob-daily-yyyy-MM-dd", and
        /// other types add "-HH-mm-ss". Names are lowercase because storage container names must
        /// be. The invariant culture keeps the digits and calendar stable.
        /// </summary>
        private static string GetContainerName(DateTime initiated, BackupType backupType, string fixedContainerName)
        {
            if (!string.IsNullOrWhiteSpace(fixedContainerName))
                return fixedContainerName;

            switch (backupType)
            {
                case BackupType.RollingWeekDay:
                    return "backup-blob-rolling-weekday-" + Enum.GetName(typeof(DayOfWeek), initiated.DayOfWeek).ToLower();
                
                case BackupType.Daily:
                    return "backup-blob-" + Enum.GetName(typeof(BackupType), backupType).ToLower() + initiated.ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture);

                default:
                    return "backup-blob-" + Enum.GetName(typeof(BackupType), backupType).ToLower() + initiated.ToString("-yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            }
        }
    }
}
