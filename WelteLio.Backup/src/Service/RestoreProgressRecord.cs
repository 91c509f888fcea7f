/*
 * Stores the progress of one restore job as a table entity, keyed by restore id and job id, and
 * updates its start and completion state. Create inserts a new entity and saves it at once. Get
 * loads an existing entity and leaves Entity null when none is found. Started clears Completed and
 * Successful, while Succeeded and Failed set them. The monitor reads these fields, and treats a
 * null Successful as unfinished. Each instance keeps the context it was created with and uses it
 * for every later save.
 */
using System;
using System.Globalization;
using WelteLio.Storage;
using JalneBex.Utils;
using NLog;

namespace WelteLio.Backup.Service
{
    public class RestoreProgressRecord
    {
        protected static readonly Logger Log = Utils.LogHelper.GetCurrentAssemblyLogger();

        public IRestoreProgressContext ProgressContext { get; private set; }
        public RestoreProgressRecordEntity Entity { get; private set; }

        protected RestoreProgressRecord()
        {
        }

        /// <summary>
        /// The entity's keys are restoreId and a job id built from the initiated time and jobIndex.
        /// </summary>
        public static RestoreProgressRecord Create(string restoreId, int jobIndex, DateTime initiated,
                                                   string containerName, string name)
        {
            var record = new RestoreProgressRecord
            {
                ProgressContext = CreateContext(),
                Entity = new RestoreProgressRecordEntity(restoreId, NewJobId(initiated, jobIndex))
                                {
                                    Initiated = initiated,
                                    ContainerName = containerName,
                                    Name = name
                                }
            };

            record.ProgressContext.RestoreProgressRecords.Add(record.Entity);
            record.ProgressContext.SaveChanges();

            return record;
        }

        public static void CreateTablesIfNotExist()
        {
            CreateContext().CreateTablesIfNotExist();
        }

        public static RestoreProgressRecord Get(string restoreId, string jobId)
        {
            var record = new RestoreProgressRecord
            {
                ProgressContext = CreateContext()
            };

            // The lookup uses the restore id and job id. A miss only logs a warning, and the later
            // Started, Succeeded and Failed calls then return false.
            record.Entity = record.ProgressContext.RestoreProgressRecords.Find(restoreId, jobId);

            if(record.Entity == null)
            {
                Log.Warn(Resources.Text.restore_progress_record_not_found, restoreId, jobId);
            }

            return record;
        }

        /// <summary>
        /// Produces the enum member name, a space, and the time with milliseconds. The "K"
        /// specifier appends "Z" for UTC times, an offset for local times, and nothing for
        /// unspecified ones.
        /// </summary>
        public static string NewRestoreId(BackupObjectType whatRestore, DateTime initiated)
        {
            return Enum.GetName(typeof(BackupObjectType), whatRestore) + initiated.ToString(" yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fixed-width zero padding makes string order follow time and then index. For example,
        /// ticks 5 with index 3 give "00000000000000000005:000003".
        /// </summary>
        public static string NewJobId(DateTime initiated, int jobIndex)
        {
            return initiated.Ticks.ToString("00000000000000000000") + ":" + jobIndex.ToString("000000");
        }

        public static IRestoreProgressContext CreateContext()
        {
            return SimpleContextBase.CreateInstance<IRestoreProgressContext>();
        }

        public bool Started()
        {
            // With no entity loaded, it returns false without touching storage.
            if(Entity == null) return false;

            try
            {
                Entity.Started = DateTime.UtcNow;
                // Clearing the outcome makes a restarted job read as unfinished again.
                Entity.Completed = null;
                Entity.Successful = null;

                ProgressContext.MarkAsModified(Entity);
                ProgressContext.SaveChanges();

                return true;
            }
            catch(Exception e)
            {
                // Errors are logged and reported to the caller as false rather than thrown.
                Log.ErrorException(string.Empty, e);
                return false;
            }
        }

        public bool Succeeded()
        {
            return Completed(true);
        }

        public bool Failed(string reason)
        {
            if(Entity != null)
            {
                // The reason is stored only when an entity was loaded; Completed then returns
                // false for a null Entity anyway.
                Entity.FailureReason = reason.SafeSubstring(0, 2048);
            }

            return Completed(false);
        }

        public bool Failed(Exception e)
        {
            // Builds the reason from the exception type name, a colon and the message, e.g.
            // "IOException: " followed by the message.
            return Failed(e.GetType().Name + ": " + e.Message);
        }

        /// <summary>
        /// Stamps the completion time and the outcome and saves them, returning false instead of
        /// throwing on a save error.
        /// </summary>
        protected bool Completed(bool successful)
        {
            if(Entity == null) return false;

            try
            {
                Entity.Completed = DateTime.UtcNow;
                Entity.Successful = successful;

                ProgressContext.MarkAsModified(Entity);
                ProgressContext.SaveChanges();

                return true;
            }
            catch(Exception e)
            {
                Log.ErrorException(string.Empty, e);
                return false;
            }
        }
    }
}
