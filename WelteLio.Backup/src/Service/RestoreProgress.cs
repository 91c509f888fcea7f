/*
 * Tracks one restore job row through its life: created, started, then completed as succeeded or
 * failed. Create inserts the row, and Get finds an existing one by restore id and job id. Both
 * keep their own context, which the status methods reuse to mark the row modified and save it.
 * Every status method returns false instead of throwing when there is no row or the save fails, so
 * restore handlers are never stopped by status bookkeeping.
 */
using System;
using System.Globalization;
using WelteLio.Backup.Resources;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Utils;

namespace WelteLio.Backup.Service
{
    public class RestoreProgress
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public IRestoreProgressContext ProgressContext { get; private set; }
        public RestoreProgressRecordEntity Entity { get; private set; }

        protected RestoreProgress()
        {
        }

        /// <summary>
        /// The job id is derived from the start time and the job index, so jobs created by one
        /// restore differ only by index. The row is saved before this returns.
        /// </summary>
        public static RestoreProgress Create(string restoreId, int jobIndex, DateTime initiated, string containerName, string name)
        {
            var progress = new RestoreProgress { ProgressContext = CreateContext(), Entity = new RestoreProgressRecordEntity(restoreId, NewJobId(initiated, jobIndex)) { Initiated = initiated, ContainerName = containerName, Name = name } };

            // ReSharper disable once PossibleNullReferenceException
            progress.ProgressContext.RestoreProgressRecords.Add(progress.Entity);
            progress.ProgressContext.SaveChanges();

            return progress;
        }

        public static void CreateTablesIfNotExist()
        {
            CreateContext().CreateTablesIfNotExist();
        }

        /// <summary>
        /// When no row matches, a warning is logged and the returned object has a null Entity. All
        /// later status calls on it then return false without writing anything.
        /// </summary>
        public static RestoreProgress Get(string restoreId, string jobId)
        {
            var progress = new RestoreProgress { ProgressContext = CreateContext() };

            progress.Entity = progress.ProgressContext.RestoreProgressRecords.Find(restoreId, jobId);

            if (progress.Entity == null)
                Log.Warn(Text.restore_progress_record_not_found, restoreId, jobId);

            return progress;
        }

        /// <summary>
        /// The result is the object type name, a space, then the time in invariant culture with
        /// milliseconds. The K specifier adds "Z" for UTC times, an offset for local times, and
        /// nothing for unspecified kinds.
        /// </summary>
        public static string NewRestoreId(BackupObjectType whatRestore, DateTime initiated)
        {
            return Enum.GetName(typeof(BackupObjectType), whatRestore) + initiated.ToString(" yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ticks are padded to 20 digits, which covers every DateTime value, and the index is
        /// padded to 6 digits. This keeps string order equal to numeric order. For example, ticks
        /// 638000000000000000 with index 3 give "00638000000000000000:000003".
        /// </summary>
        public static string NewJobId(DateTime initiated, int jobIndex)
        {
            return initiated.Ticks.ToString("00000000000000000000") + ":" + jobIndex.ToString("000000");
        }

        public static IRestoreProgressContext CreateContext()
        {
            return SimpleContextBase.CreateInstance<IRestoreProgressContext>();
        }

        /// <summary>
        /// Completed and Successful are cleared here, so a job that runs again drops any outcome
        /// left from an earlier attempt.
        /// </summary>
        public bool Started()
        {
            if (Entity == null)
                return false;

            try
            {
                Entity.Started = DateTime.UtcNow;
                Entity.Completed = null;
                Entity.Successful = null;

                // ReSharper disable once PossibleNullReferenceException
                ProgressContext.MarkAsModified(Entity);
                ProgressContext.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
                return false;
            }
        }

        public bool Succeeded()
        {
            return Completed(true);
        }

        /// <summary>
        /// The reason is stored only when a row exists. It passes through SafeSubstring(0, 2048)
        /// before it is saved.
        /// </summary>
        public bool Failed(string reason)
        {
            if (Entity != null)
                Entity.FailureReason = reason.SafeSubstring(0, 2048);

            return Completed(false);
        }

        /// <summary>
        /// The text is the exception type name and its message, for example "TimeoutException: "
        /// followed by the message.
        /// </summary>
        public bool Failed(Exception e)
        {
            return Failed(e.GetType().Name + ": " + e.Message);
        }

        /// <summary>
        /// Stamps the completion time in UTC and the outcome, then saves. A save error is logged
        /// and reported only as a false return, which the shown handlers ignore.
        /// </summary>
        protected bool Completed(bool successful)
        {
            if (Entity == null)
                return false;

            try
            {
                Entity.Completed = DateTime.UtcNow;
                Entity.Successful = successful;

                // ReSharper disable once PossibleNullReferenceException
                ProgressContext.MarkAsModified(Entity);
                ProgressContext.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Empty, e);
                return false;
            }
        }
    }
}
