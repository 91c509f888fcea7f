/*
 * Base for the Azure table stores. On construction it records the table name, gets a storage
 * account from the factory and makes sure the table exists. After that it hands out a new table
 * service context for each operation, so no tracked entities carry over from one call to the next.
 */
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using NLog;

namespace WelteLio.Scheduler.Providers
{
    public abstract class AzureTableContextBase<T>
    {
        protected static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

        private readonly object _locker = new object();

        protected AzureTableContextBase(string entityName)
        {
            EntityTableName = entityName;

            StorageAccount = AzureStorageAccountFactory.Create();

            CreateTableIfNotExist();
        }

        public string EntityTableName { get; private set; }

        public CloudStorageAccount StorageAccount { get; private set; }

        public void CreateTableIfNotExist()
        {
            var tableClient = new CloudTableClient(StorageAccount.TableEndpoint.ToString(), StorageAccount.Credentials);

            // Schema setup runs only when the table was just created and the endpoint looks like
            // the development fabric.
            if (tableClient.CreateTableIfNotExist(EntityTableName) && TableStorageUtils.TryGuessIsItDevFabric())
            {
                TableStorageUtils.InitializeTableSchemaForDevFabric(tableClient, typeof(T), EntityTableName);
            }
        }

        protected TableServiceContext CreateTableServiceContext()
        {
            lock (_locker)
            {
                return new TableServiceContext(StorageAccount.TableEndpoint.ToString(), StorageAccount.Credentials);
            }
        }
    }
}
