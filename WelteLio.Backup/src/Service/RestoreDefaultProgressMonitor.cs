/*
 * Polls the progress records of one restore until every record reports success, any record reports
 * failure, or a time limit passes, and then hands the outcome to an overridable hook. Run repeats
 * a quick Check, which stops at the first unfinished record, and sleeps for PollingTimeout between
 * rounds. Once RestoreTimeout has passed, Run makes a full Check so that the timeout result lists
 * every failed and unfinished task. Both timeouts are static and shared by all instances, so
 * changing one affects every monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Resources;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Backup.Service
{
    public class RestoreDefaultProgressMonitor : IRestoreProgressMonitor
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        /// <summary>
        /// The defaults are six hours in total with one poll per minute; the public setters can
        /// replace them before Run starts.
        /// </summary>
        static RestoreDefaultProgressMonitor()
        {
            RestoreTimeout = TimeSpan.FromHours(6);
            PollingTimeout = TimeSpan.FromMinutes(1);
        }

        public static TimeSpan RestoreTimeout { get; set; }

        public static TimeSpan PollingTimeout { get; set; }

        public MonitoringResults Run(string restoreId)
        {
            // The deadline is fixed once at the start, and it is only tested after a check, so a
            // run can last up to one polling interval plus check time beyond it.
            var restoreTimeout = DateTime.UtcNow + RestoreTimeout;

            while(true)
            {
                var results = Check(restoreId, true);

                // An Incomplete result matches neither case and falls through to the deadline
                // test.
                switch(results.RunResult)
                {
                    case MonitoringResults.Result.Success:
                        return OnSuccess(restoreId, results);
                    case MonitoringResults.Result.Failed:
                        return OnFailure(restoreId, results);
                }

                if(DateTime.UtcNow >= restoreTimeout)
                {
                    // A full check (quickTest false) collects every unfinished and failed task
                    // instead of returning empty lists. It can still return Success or Failed if
                    // the last jobs finished after the previous poll.
                    results = Check(restoreId, false);

                    switch(results.RunResult)
                    {
                        case MonitoringResults.Result.Success:
                            return OnSuccess(restoreId, results);
                        case MonitoringResults.Result.Failed:
                            return OnFailure(restoreId, results);
                        default:
                            return OnTimeout(restoreId, results);
                    }
                }

                System.Threading.Thread.Sleep(PollingTimeout);
            }
        }

        /// <summary>
        /// Reads every record whose PartitionKey is restoreId. A record with Successful true is
        /// skipped, null means unfinished, and false means failed with its reason. The result is
        /// Incomplete if any record is unfinished, otherwise Success if nothing failed, otherwise
        /// Failed. For example, with the records true, false and null and quickTest false,
        /// failedTasks holds two names and the result is Incomplete. If there are no records at
        /// all, the result is Success.
        /// </summary>
        protected MonitoringResults Check(string restoreId, bool quickTest)
        {
            try
            {
                var failedTasks = new List<string>();
                var failures = new List<string>();
                var incomplete = false;

                var result = CreateContextInstance().RestoreProgressRecords
                                                    .Where(x => x.PartitionKey == restoreId);
                foreach(var entity in result)
                {
                    // Unfinished tasks fall through as well, so failedTasks names both unfinished
                    // and failed tasks.
                    if(entity.Successful ?? false) continue;

                    failedTasks.Add(entity.Name);

                    if(!entity.Successful.HasValue)
                    {
                        // The quick test returns Incomplete at the first unfinished record, with
                        // null lists and without reading the remaining records.
                        if(quickTest) return new MonitoringResults(MonitoringResults.Result.Incomplete, null, null);
                        incomplete = true;
                        failures.Add(Text.restore_task_incomplete);
                    }
                    else
                    {
                        failures.Add(entity.FailureReason);
                    }
                }

                return new MonitoringResults(incomplete
                                                 ? MonitoringResults.Result.Incomplete
                                                 : (failedTasks.Count == 0
                                                        ? MonitoringResults.Result.Success
                                                        : MonitoringResults.Result.Failed), 
                                             failedTasks, 
                                             failures);
            }
            catch(Exception e)
            {
                // A storage error counts as Incomplete, so Run keeps polling through transient
                // errors until its deadline.
                Log.ErrorException(Text.failed_check_restore_progress, e);
                return new MonitoringResults(MonitoringResults.Result.Incomplete, null, null);
            }
        }

        /// <summary>
        /// Overridable so that a subclass can supply a different progress context.
        /// </summary>
        protected virtual IRestoreProgressContext CreateContextInstance()
        {
            return RestoreProgressRecord.CreateContext();
        }

        /// <summary>
        /// Each hook returns the result unchanged; subclasses can override it to act on success,
        /// failure or timeout.
        /// </summary>
        protected virtual MonitoringResults OnSuccess(string restoreId, MonitoringResults result)
        {
            return result;
        }

        protected virtual MonitoringResults OnFailure(string restoreId, MonitoringResults result)
        {
            return result;
        }

        protected virtual MonitoringResults OnTimeout(string restoreId, MonitoringResults result)
        {
            return result;
        }
    }
}
