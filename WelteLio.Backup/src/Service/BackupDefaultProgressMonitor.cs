/*
 * Polls the progress records of one backup until every task succeeds, a task fails, or a time
 * limit passes. On success or failure it marks the trigger record completed. Run repeats a quick
 * Check and sleeps PollingTimeout between rounds. Once BackupTimeout has passed, it runs one full
 * Check and passes a result that is still incomplete to OnTimeout, without marking the trigger.
 * The timeouts are static, so every instance shares them.
 */
using System;
using System.Linq;
using System.Threading;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Resources;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Backup.Service
{
    public class BackupDefaultProgressMonitor : IBackupProgressMonitor
    {
        protected static readonly Logger Log;
        public static TimeSpan BackupTimeout { get; set; }
        public static TimeSpan PollingTimeout { get; set; }

        static BackupDefaultProgressMonitor()
        {
            Log = LogHelper.GetCurrentAssemblyLogger();
            // With these defaults Run makes about 360 quick checks, one a minute, before its final
            // full check.
            BackupTimeout = TimeSpan.FromHours(6.0);
            PollingTimeout = TimeSpan.FromMinutes(1.0);
        }

        public MonitoringResults Run(BackupTriggerRecord triggerRecord)
        {
            var finishTime = DateTime.UtcNow + BackupTimeout;
            while (true)
            {
                var status = Check(triggerRecord.Entity.BackupId, true);
                switch (status.RunResult)
                {
                    case MonitoringResults.Result.Success:
                        triggerRecord.SetCompleted(true, DateTime.UtcNow);
                        return OnSuccess(triggerRecord, status);

                    case MonitoringResults.Result.Failed:
                        triggerRecord.SetCompleted(false, DateTime.UtcNow);
                        return OnFailure(triggerRecord, status);
                }
                // A full check is used here because a quick check stops at the first unfinished
                // task and returns no names or reasons for the timeout result.
                if (DateTime.UtcNow >= finishTime)
                {
                    status = Check(triggerRecord.Entity.BackupId, false);
                    switch (status.RunResult)
                    {
                        case MonitoringResults.Result.Success:
                            triggerRecord.SetCompleted(true, DateTime.UtcNow);
                            return OnSuccess(triggerRecord, status);

                        case MonitoringResults.Result.Failed:
                            triggerRecord.SetCompleted(false, DateTime.UtcNow);
                            return OnFailure(triggerRecord, status);

                        default:
                            return OnTimeout(triggerRecord, status);
                    }
                }
                Thread.Sleep(PollingTimeout);
            }
        }

        /// <summary>
        /// Any task with an unknown result makes the outcome Incomplete. In quick mode the first
        /// such task returns at once with null lists. For tasks marked true, false and null, both
        /// modes give Incomplete, but only the full check returns the second and third names with
        /// their reasons.
        /// </summary>
        protected MonitoringResults Check(string backupId, bool quickTest)
        {
            try
            {
                // check if there's any entities that are still in progress
                var failedTasks = new System.Collections.Generic.List<string>();
                var failureReasons = new System.Collections.Generic.List<string>();
                var checkAll = false;

                foreach (var task in CreateContextInstance().BackupProgressRecords.Where(x => x.PartitionKey == backupId))
                {
                    if (task.Successful == true) continue;
                    failedTasks.Add(task.Name);

                    // result unknown
                    if (task.Successful == null)
                    {
                        if (quickTest) return new MonitoringResults(MonitoringResults.Result.Incomplete, null, null);
                        checkAll = true;
                        failureReasons.Add(Text.backup_task_incomplete);
                    }
                    else
                    {
                        failureReasons.Add(task.FailureReason);
                    }
                }

                // any tasks can still be incomplete
                var result = checkAll ? MonitoringResults.Result.Incomplete
                    : failedTasks.Count == 0 ? MonitoringResults.Result.Success
                    : MonitoringResults.Result.Failed;

                // A backup with no matching progress records counts as Success, because no task is
                // listed as failed.
                return new MonitoringResults(result, failedTasks, failureReasons);
            }
            catch(Exception ex)
            {
                // Errors while reading the records are logged and reported as Incomplete, so Run
                // keeps polling instead of treating the backup as failed.
                Log.ErrorException(Text.failed_check_backup_progress, ex);
                return new MonitoringResults(MonitoringResults.Result.Incomplete, null, null);
            }
        }

        /// <summary>
        /// Virtual so that subclasses can supply another context. The On* hooks below let them act
        /// on each outcome; by default each hook returns the result unchanged.
        /// </summary>
        protected virtual IBackupProgressContext CreateContextInstance()
        {
            return BackupProgressRecord.CreateContext();
        }

        protected virtual MonitoringResults OnSuccess(BackupTriggerRecord triggerRecord, MonitoringResults result)
        {
            return result;
        }

        protected virtual MonitoringResults OnFailure(BackupTriggerRecord triggerRecord, MonitoringResults result)
        {
            return result;
        }

        protected virtual MonitoringResults OnTimeout(BackupTriggerRecord triggerRecord, MonitoringResults result)
        {
            return result;
        }
    }
}
