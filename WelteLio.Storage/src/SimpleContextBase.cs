/*
 * Data-service context over Azure table storage, bound to the account from
 * AzureStorageAccountFactory. It also saves changes with retries and creates or deletes one table
 * for each set it discovers, using GetTableName for the table names.
 */
using System.Data.Services.Client;
using JalneBex.Storage.DataServicesUtils;
using JalneBex.Storage.Repository;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Storage
{
    public class SimpleContextBase : DataServiceDbContext
    {
        /// <summary>
        /// Wires a table context from the default account, the default partition/row mapping mode,
        /// and SimpleDbSetBase&lt;&gt; as the set type.
        /// </summary>
        public SimpleContextBase()
            : base(
                CreateTableContextFromDefaultAccount(),
                PartitionAndRowMappingMode.Default,
                typeof(SimpleDbSetBase<>)
            )
        {}

        public static TContextInterface CreateInstance<TContextInterface>()
        {
            return RepositoryGenerator.CreateInstance<TContextInterface>(typeof(SimpleContextBase));
        }

        public static TableServiceContext CreateTableContextFromDefaultAccount()
        {
            var account = AzureStorageAccountFactory.Create();
            // With IgnoreResourceNotFoundException set, a query for a missing entity returns no
            // result instead of throwing.
            return new TableServiceContext(account.TableEndpoint.ToString(), account.Credentials) {IgnoreResourceNotFoundException = true};
        }

        public override int SaveChanges()
        {
            ((TableServiceContext)Context).SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
            // No count of affected entities is reported; callers always get -1.
            return -1;
        }

        public void SaveBatchWithRetries()
        {
            // Sends every pending change as one batch under the exponential retry policy from
            // TableStorageUtils.
            TableStorageUtils.BatchWithRetries((TableServiceContext)Context, TableStorageUtils.RetryExponential());
        }

        public void CreateTablesIfNotExist()
        {
            var tableClient = AzureStorageAccountFactory.Create().CreateCloudTableClient();

            foreach (var info in DiscoveredSets)
            {
                var tableName = GetTableName(info);

                // Sample-row schema setup runs only when this call actually created the table and
                // the account looks like the emulator.
                if(tableClient.CreateTableIfNotExist(tableName) && TableStorageUtils.TryGuessIsItDevFabric())
                    TableStorageUtils.InitializeTableSchemaForDevFabric(tableClient, info.GenericArgument, tableName);
            }
        }

        public void DeleteTables()
        {
            var tableClient = AzureStorageAccountFactory.Create().CreateCloudTableClient();

            foreach (var info in DiscoveredSets)
                tableClient.DeleteTableIfExist(GetTableName(info));
        }
    }
}
