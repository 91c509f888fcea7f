/*
 * Drives the backup and restore progress monitors over table records written straight to storage.
 * It covers three outcomes: every task succeeded, a task failed with a reason, and a task still
 * running. The polling and overall timeouts are static and shortened, so Run gives up on
 * unfinished work after about 300 ms.
 */
using System;
using System.Linq;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Service;
using Xunit;

namespace BackEnd.Tests
{
    public class ProgressMonitorTests
    {
        [Fact]
        public void MonitorsReportCompleteFailedAndIncompleteWork()
        {
            // Static settings: every monitor created afterwards polls every 50 ms and stops
            // waiting after 300 ms.
            BackupDefaultProgressMonitor.PollingTimeout = TimeSpan.FromMilliseconds(50);
            BackupDefaultProgressMonitor.BackupTimeout = TimeSpan.FromMilliseconds(300);
            BackupTriggerRecord.CreateTablesIfNotExist();
            BackupProgressRecord.CreateTablesIfNotExist();
            var now = DateTime.UtcNow;

            // Each case gets a fresh backup id through a new GUID, so progress records from
            // earlier runs never mix in.
            var done = BackupTriggerRecord.Create("monitored", "backup-done-" + Guid.NewGuid(), now, "c");
            var job = BackupProgressRecord.Create(done.Entity.BackupId, 1, now, "c", "t1");
            job.Started();
            job.Succeeded();
            Assert.Equal(MonitoringResults.Result.Success, new BackupDefaultProgressMonitor().Run(done).RunResult);
            // Read back through a new context, to show that Run stored Successful and Completed on
            // the trigger record itself.
            var saved = BackupTriggerRecord.CreateContext().BackupTriggerRecords.Find(done.Entity.PartitionKey, done.Entity.RowKey);
            Assert.True(saved.Successful);
            Assert.NotNull(saved.Completed);

            var failed = BackupTriggerRecord.Create("monitored", "backup-failed-" + Guid.NewGuid(), now.AddSeconds(1), "c");
            // A task that failed carries its reason through to FailureReasons.
            BackupProgressRecord.Create(failed.Entity.BackupId, 1, now, "c", "t2").Failed("disk full");
            var result = new BackupDefaultProgressMonitor().Run(failed);
            Assert.Equal(MonitoringResults.Result.Failed, result.RunResult);
            Assert.Equal(new[] { "disk full" }, result.FailureReasons.ToArray());

            var running = BackupTriggerRecord.Create("monitored", "backup-running-" + Guid.NewGuid(), now.AddSeconds(2), "c");
            BackupProgressRecord.Create(running.Entity.BackupId, 1, now, "c", "t3").Started();
            // One task started but never finished, and one failed. The result is Incomplete, with
            // both task names listed as failed and the incomplete reason added.
            BackupProgressRecord.Create(running.Entity.BackupId, 2, now, "c", "t4").Failed("lost");
            result = new BackupDefaultProgressMonitor().Run(running);
            Assert.Equal(MonitoringResults.Result.Incomplete, result.RunResult);
            Assert.Equal(2, result.FailedTaskNames.Count);
            Assert.Contains("The backup task is incomplete.", result.FailureReasons);
        }

        [Fact]
        public void RestoreMonitorReportsCompleteAndIncompleteRestores()
        {
            // The same shortened timeouts for the restore monitor.
            RestoreDefaultProgressMonitor.PollingTimeout = TimeSpan.FromMilliseconds(50);
            RestoreDefaultProgressMonitor.RestoreTimeout = TimeSpan.FromMilliseconds(300);
            RestoreProgress.CreateTablesIfNotExist();
            var now = DateTime.UtcNow;

            var done = "restore-done-" + Guid.NewGuid();
            var job = RestoreProgress.Create(done, 1, now, "c", "t1");
            job.Started();
            job.Succeeded();
            Assert.Equal(MonitoringResults.Result.Success, new RestoreDefaultProgressMonitor().Run(done).RunResult);

            var running = "restore-running-" + Guid.NewGuid();
            // Started but never finished, so Run times out after about 300 ms and reports
            // Incomplete.
            RestoreProgress.Create(running, 1, now, "c", "t2").Started();
            var result = new RestoreDefaultProgressMonitor().Run(running);
            Assert.Equal(MonitoringResults.Result.Incomplete, result.RunResult);
            Assert.Contains("The restore task is incomplete.", result.FailureReasons);
        }
    }
}
