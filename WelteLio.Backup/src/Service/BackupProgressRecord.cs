/*
 * Tracks one backup job's progress in a table row. Create inserts the row, Get loads it, and
 * Started, Succeeded and Failed stamp times and an outcome and then save. Each instance holds its
 * own context and the entity it loaded or added. The status methods log and return false instead
 * of throwing when saving fails or no entity was found. NewBackupId and NewJobId build the row's
 * two keys.
 */
using System;
using System.Globalization;
using WelteLio.Storage;
using WelteLio.Utils;
using JalneBex.Utils;
using NLog;

namespace WelteLio.Backup.Service
{
    public class BackupProgressRecord
    {
        protected static readonly Logger            Log = LogHelper.GetCurrentAssemblyLogger();

        public IBackupProgressContext ProgressContext { get; private set; }
        public BackupProgressRecordEntity Entity { get; private set; }

        protected BackupProgressRecord()
        {
        }

        public static BackupProgressRecord Create(string backupId, int jobIndex, DateTime initiated, string containerName, string name)
        {
            var instance = new BackupProgressRecord
                               {
                                   ProgressContext = CreateContext(),
                                   Entity = new BackupProgressRecordEntity(backupId, NewJobId(initiated, jobIndex))
                                                {
                                                    Initiated = initiated,
                                                    ContainerName = containerName,
                                                    Name = name
                                                }
                               };

            instance.ProgressContext.BackupProgressRecords.Add(instance.Entity);

            instance.ProgressContext.SaveChanges();

            return instance;
        }

        public static void CreateTablesIfNotExist()
        {
            CreateContext().CreateTablesIfNotExist();
        }

        public static BackupProgressRecord Get(string backupId, string jobId)
        {
            var instance = new BackupProgressRecord
                               {
                                   ProgressContext = CreateContext()
                               };

            // A missing row is only logged and Entity stays null, so every status method on this
            // instance returns false.
            instance.Entity = instance.ProgressContext.BackupProgressRecords.Find(backupId, jobId);

            if(instance.Entity == null)
            {
                Log.Warn(Resources.Text.backup_progress_record_not_found, backupId, jobId);
            }

            return instance;
        }

        public static string NewBackupId(DateTime initiated, BackupObjectType whatObjectType, BackupType backupType)
        {
            // Daily and RollingWeekDay ids carry only the date, "<object type> yyyy-MM-dd <backup
            // type>", so runs on the same day share one id. Every other type adds HH:mm:ss. The
            // invariant culture keeps the text the same on every machine.
            switch(backupType)
            {
                case BackupType.RollingWeekDay:
                case BackupType.Daily:
                    return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", Enum.GetName(typeof(BackupObjectType), whatObjectType), initiated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Enum.GetName(typeof(BackupType), backupType));
                default:
                    return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", Enum.GetName(typeof(BackupObjectType), whatObjectType), initiated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Enum.GetName(typeof(BackupType), backupType));
            }
        }

        public static string NewJobId(DateTime initiated, int jobIndex)
        {
            // Padding the ticks to 20 digits and the index to 6 makes ids sort as text by start
            // time, then by index; index 7 ends in ":000007". Indices above 999999 print more
            // digits.
            return initiated.Ticks.ToString("00000000000000000000") + ":" + jobIndex.ToString("000000");
        }

        public static IBackupProgressContext CreateContext()
        {
            return SimpleContextBase.CreateInstance<IBackupProgressContext>();
        }

        public bool Started()
        {
            if(Entity == null)
            {
                return false;
            }

            try
            {
                // Clearing Completed and Successful makes a restarted job show as running rather
                // than with its earlier outcome.
                Entity.Started = DateTime.UtcNow;
                Entity.Completed = null;
                Entity.Successful = null;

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

        public bool Succeeded()
        {
            return Completed(true);
        }

        public bool Failed(string reason)
        {
            if(Entity != null)
            {
                // The reason is set before Completed runs, so it is saved by the same SaveChanges
                // call.
                Entity.FailureReason = reason.SafeSubstring(0, 2048);
            }

            return Completed(false);
        }

        public bool Failed(Exception e)
        {
            // Stored as the exception type name and message, such as "IOException: " followed by
            // the message.
            return Failed(e.GetType().Name + ": " + e.Message);
        }

        protected bool Completed(bool successful)
        {
            if(Entity == null)
            {
                return false;
            }

            try
            {
                // All stamps are UTC, matching Started.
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
