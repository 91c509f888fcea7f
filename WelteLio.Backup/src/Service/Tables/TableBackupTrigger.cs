/*
 * Turns one named backup configuration into queued table backup jobs. It reads the configuration
 * section, picks the destination container and backup id, and saves a trigger row. It then creates
 * one progress record and one TableBackupMessage per job and sends all the messages in a single
 * bus call. The trigger row's job count is written only after that send returns. A missing
 * configuration is logged and ends the call quietly; any other failure marks the created records
 * failed when nothing was sent, and always rethrows it wrapped in DontBotherAgainException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Resources;
using WelteLio.Backup.Service.Tables.Config;
using WelteLio.Messaging;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Utils;

namespace WelteLio.Backup.Service.Tables
{
    public static class TableBackupTrigger
    {
        private static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        /// <summary>
        /// The modified-since date is applied in one of two places. When
        /// useFilterForIfModifiedSince is true it rides on each message as a per-entity filter.
        /// Otherwise it is handed to CreateJobs and the messages carry no date.
        /// </summary>
        public static void Trigger(string backupConfiguration, DateTime initiated, DateTime? onlyIfModifiedSince, bool useFilterForIfModifiedSince, IBus bus)
        {
            var messages = new List<IMessage>();
            var progressRecords = new List<BackupProgressRecord>();
            BackupTriggerRecord triggerRecord = null;
            // Stays false until bus.Send returns. The failure path uses it to decide whether
            // progress records still need to be marked failed.
            var messagesSentSuccessfully = false;

            try
            {
                var configuration = DefaultConfigurationManager.Default.GetSection<BackupTableConfiguration>(backupConfiguration);

                if (configuration == null)
                {
                    Log.Error(Text.backup_configuration_not_found, backupConfiguration);
                    // Nothing has been written yet, so no trigger or progress rows exist for this
                    // attempt.
                    return;
                }

                var backupContainerName = GetContainerName(initiated, configuration.BackupType, configuration.FixedDestinationContainerName);
                var backupId = BackupProgressRecord.NewBackupId(initiated, BackupObjectType.Table, configuration.BackupType);
                var backupJobIndex = 0;

                // A rolling weekday name is the same for a given weekday every week. This delete
                // clears the set last written under that name before new blobs go into it.
                if (configuration.BackupType == BackupType.RollingWeekDay)
                {
                    // Note: this is NOT a cleanup of old backup sets for a backup job that 'may' be still running and actually still taking backup (which would result in an unusable/uncompleted backup)
                    // This call assumes the max backup set completion time has elapsed (and is thus unused), thus we can 'safely' clean it up now and use a new set for this backup

                    var provider = new BlobStorageProvider(DefaultBackupAccountProvider.Default.GetStorageAccount());
                    provider.DeleteContainer(backupContainerName);
                }

                // Both tables must exist before the trigger row and the progress rows below are
                // inserted.
                BackupTriggerRecord.CreateTablesIfNotExist();
                BackupProgressRecord.CreateTablesIfNotExist();

                triggerRecord = BackupTriggerRecord.Create(backupConfiguration, backupId, initiated, backupContainerName);

                foreach (string tableConfigurationKey in configuration.Tables.AllKeys)
                {
                    BackupTableConfigurationElement tableConfiguration = configuration.Tables[tableConfigurationKey];

                    // Exactly one of CreateJobs and the messages receives the date, never both.
                    DateTime? modifiedFilter = useFilterForIfModifiedSince ? null : onlyIfModifiedSince;

                    foreach (TableBackupJob tableJob in tableConfiguration.CreateJobs(modifiedFilter))
                    {
                        // The index is incremented before use, so the first job gets index 1. The
                        // record name is the table key, a colon, and the joined ranges, for
                        // example "Key: A;B;".
                        BackupProgressRecord progressRecord = BackupProgressRecord.Create(backupId, ++backupJobIndex, initiated, backupContainerName, string.Format(CultureInfo.InvariantCulture, "{0}: {1}", tableConfigurationKey, RangesToString(tableJob.Ranges)));

                        progressRecords.Add(progressRecord);

                        // JobId is the new record's row key. The handler passes it back with the
                        // backup id to find this record.
                        messages.Add(new TableBackupMessage
                        {
                            BackupId = backupId,
                            JobId = progressRecord.Entity.RowKey,
                            BackupContainerName = backupContainerName,
                            JobDescription = tableJob,
                            OnlyIfModifiedSince = useFilterForIfModifiedSince ? onlyIfModifiedSince : null
                        });
                    }
                }

                // All messages go out in one call. Everything up to this point only wrote status
                // rows.
                bus.Send(messages.ToArray());
                messagesSentSuccessfully = true;
                // This call logs and swallows its own storage errors, so the catch below runs only
                // for failures before or during the send.
                triggerRecord.SetProgressRecordsNumber(progressRecords.Count);
            }
            catch (Exception e)
            {
                try
                {
                    // Records are marked failed only when the send did not complete.
                    if(!messagesSentSuccessfully)
                    {
                        foreach (BackupProgressRecord record in progressRecords)
                            record.Failed(Text.failed_initialize_backup);
                    }
                }
                finally
                {
                    // Thrown from finally, so it replaces any error raised while marking records
                    // failed. A missing configuration never reaches this point.
                    throw new DontBotherAgainException(Text.failed_initialize_backup, e);
                }
            }
        }

        /// <summary>
        /// A non-blank fixed name is used for every backup type. Otherwise RollingWeekDay gives
        /// "backup-table-rolling-weekday-" plus the lower-case weekday, such as "monday". Daily
        /// gives "backup-table-daily-" plus yyyy-MM-dd, and AdHoc appends the time down to seconds
        /// in yyyy-MM-dd-HH-mm-ss form.
        /// </summary>
        private static string GetContainerName(DateTime initiated, BackupType backupType, string fixedContainerName)
        {
            if (!string.IsNullOrWhiteSpace(fixedContainerName))
                return fixedContainerName;

            switch(backupType)
            {
                case BackupType.RollingWeekDay:
                    return "backup-table-rolling-weekday-" + Enum.GetName(typeof(DayOfWeek), initiated.DayOfWeek).ToLower();

                case BackupType.Daily:
                    return "backup-table-" + Enum.GetName(typeof(BackupType), backupType).ToLower() + initiated.ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture);

                default:
                    return "backup-table-" + Enum.GetName(typeof(BackupType), backupType).ToLower() + initiated.ToString("-yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Each range's ToString text is followed by a semicolon. Two ranges give "A;B;", and no
        /// ranges give an empty string.
        /// </summary>
        private static string RangesToString(IEnumerable<ITableRange> ranges)
        {
            var sb = new StringBuilder(512);

            foreach (ITableRange range in ranges)
                sb.Append(range).Append(";");

            return sb.ToString();
        }
    }
}
