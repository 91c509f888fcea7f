/*
 * Keeps each schedule's next run time in an Azure table, one row per schedule name. Each call
 * opens a fresh table context and looks up the row by schedule name, then updates that row or adds
 * a new one. Read and save errors are logged, not thrown: a failed read returns null. A save that
 * fails its precondition because of a concurrent change is ignored and not logged.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using WelteLio.Scheduler.Resources;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Scheduler.Providers
{
    public class AzureScheduleContext : AzureTableContextBase<NextTimeScheduleEntity>, ILorrafenScheduleContext
    {
        public const string DefaultTableName = "ScheduleNextTimes";

        public AzureScheduleContext() : base(DefaultTableName)
        {
        }

        public AzureScheduleContext(string tableName) : base(tableName)
        {
        }

        public void UpdateNextScheduledTime(string scheduleName, DateTime nextScheduledTime)
        {
            UpdateNextScheduledTimeImpl(scheduleName, nextScheduledTime);
        }

        public DateTime? ReadNextScheduledTime(string scheduleName)
        {
            var context = CreateTableServiceContext();

            // A failed lookup also returns null, so the caller treats it like a missing row and
            // computes a new time.
            var entity = ReadEntity(context.CreateQuery<NextTimeScheduleEntity>(EntityTableName), scheduleName);

            if (entity == null)
            {
                return null;
            }

            return entity.NextTime;
        }

        protected void UpdateNextScheduledTimeImpl(string scheduleName, DateTime nextScheduledTime)
        {
            var context = CreateTableServiceContext();

            var entity = ReadEntity(context.CreateQuery<NextTimeScheduleEntity>(EntityTableName), scheduleName);

            if (entity != null)
            {
                entity.NextTime = nextScheduledTime;
                context.UpdateObject(entity);
            }
            else
            {
                context.AddObject(EntityTableName, new NextTimeScheduleEntity(scheduleName) { NextTime = nextScheduledTime });
            }

            try
            {
                SaveChanges(context);
            }
            catch (Exception ex)
            {
                // A precondition failure means the row changed after it was read; the other write
                // is kept and nothing is logged.
                if (!DataServiceDbContext.IsHttPreconditionFailedException(ex))
                {
                    Log.ErrorException(string.Format(Text.failed_update_schedule, scheduleName), ex);
                }
            }
        }

        protected NextTimeScheduleEntity ReadEntity(DataServiceQuery<NextTimeScheduleEntity> query, string scheduleName)
        {
            try
            {
                return
                    query
                        .Where(x => x.PartitionKey == scheduleName && x.RowKey == string.Empty)
                        .FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!DataServiceDbContext.IsResourceNotFoundException(ex))
                {
                    Log.ErrorException(string.Format(Text.failed_read_entity, string.Empty, scheduleName), ex);
                }

                return null;
            }
        }

        /// <summary>
        /// This method is virtual so that a subclass can change how the save is sent.
        /// </summary>
        protected virtual void SaveChanges(TableServiceContext context)
        {
            context.SaveChangesWithRetries();
        }
    }
}
