/*
 * Carries the outcome of a backup progress check: an overall result plus parallel lists of failed
 * task names and their reasons. Both lists are null when a check ends early as incomplete.
 */
using System.Collections.Generic;

namespace WelteLio.Backup.Interfaces
{
    public class MonitoringResults
    {
        public enum Result { Success, Failed, Incomplete }
        public Result RunResult { get; private set; }
        public List<string> FailedTaskNames { get; private set; }
        public List<string> FailureReasons { get; private set; }

        public MonitoringResults(Result result, List<string> failedTaskNames, List<string> failureReasons)
        {
            RunResult = result;
            FailedTaskNames = failedTaskNames;
            FailureReasons = failureReasons;
        }
    }
}
