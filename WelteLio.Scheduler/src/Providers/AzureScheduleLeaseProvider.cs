/*
 * Grants a schedule lease through one Azure table row per schedule name, which records the holding
 * tenant and the lease's expiry. TryLeasing reads the row and refuses while its expiry is still
 * later than now; otherwise it writes the new tenant and expiry. The save decides any race: if
 * another instance added or changed the row in between, the save fails and the call returns false.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using WelteLio.Scheduler.Resources;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Scheduler.Providers
{
    public class AzureScheduleLeaseProvider : AzureTableContextBase<SchedulerLeaseEntity>, IScheduleLeaseProvider
    {
        public const string DefaultTableName = "SchedulerLeases";

        public AzureScheduleLeaseProvider() : base(DefaultTableName)
        {
        }

        public AzureScheduleLeaseProvider(string tableName) : base(tableName)
        {
        }

        public bool TryLeasing(string scheduleName, string tenant, DateTime now, DateTime expiringAt)
        {
            var context = CreateTableServiceContext();

            var entity = ReadEntity(context.CreateQuery<SchedulerLeaseEntity>(EntityTableName), scheduleName);

            if (entity != null)
            {
                // A null ExpiringAt doesn't compare as later than now, so a row with no expiry
                // counts as free.
                if (entity.ExpiringAt > now)
                {
                    return false;
                }

                entity.LastTenant = tenant;
                entity.ExpiringAt = expiringAt;

                context.UpdateObject(entity);
            }
            else
            {
                context.AddObject(EntityTableName, new SchedulerLeaseEntity(scheduleName) { LastTenant = tenant, ExpiringAt = expiringAt });
            }

            try
            {
                SaveChanges(context);

                return true;
            }
            catch (Exception ex)
            {
                // Both errors mean another instance wrote the row between this read and this save,
                // so losing the lease is logged only as information.
                if (DataServiceDbContext.IsEntityAlreadyExistException(ex) 
                    || DataServiceDbContext.IsHttPreconditionFailedException(ex))
                {
                    Log.Info(Text.lease_aquired_by_other, tenant, scheduleName);
                }
                else
                {
                    Log.ErrorException(string.Format(Text.failed_aquire_lease, tenant, scheduleName), ex);
                }

                return false;
            }
        }

        protected SchedulerLeaseEntity ReadEntity(DataServiceQuery<SchedulerLeaseEntity> query, string scheduleName)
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

        protected virtual void SaveChanges(TableServiceContext context)
        {
            // Replace mode writes the whole entity over the stored one instead of merging its
            // properties.
            context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
        }
    }
}
