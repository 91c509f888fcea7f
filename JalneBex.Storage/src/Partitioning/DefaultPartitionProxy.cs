/*
 * Maps Guid keys to numbered partitions, and partitions to connection strings, by calling stored
 * procedures on a partition map database. Each lookup goes through one of two SynchronizedCache
 * instances (key to partition, partition to connection string) via FetchOrCreateItem, with a
 * factory that queries the database. A connection string for a key is found in those two steps.
 * Failures are raised as PartitioningException, with any other exception wrapped as the inner one.
 * Admin methods register new partitions, and Default exposes a process-wide instance that is built
 * from storage configuration unless one has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using JalneBex.Storage.StorageConfiguration;
using JalneBex.Utils;
using Text = JalneBex.Storage.Resources.Text;

namespace JalneBex.Storage.Partitioning
{
    public class DefaultPartitionProxy : IPartitionProxy
    {
        /// <summary>
        /// Maps a key to its partition number. The factories used with it throw
        /// PartitioningException instead of returning a sentinel, so a negative stored-procedure
        /// result reaches the caller as an exception.
        /// </summary>
        private readonly SynchronizedCache<Guid, int> _partitionCache = new SynchronizedCache<Guid, int>();
        /// <summary>
        /// Maps a partition number to its connection string, filled through FetchConnectionString.
        /// </summary>
        private readonly SynchronizedCache<int, string> _connectionStringCache = new SynchronizedCache<int, string>();
        private readonly string _partitionMapConnectionString;

        /// <summary>
        /// Name of the parameter that receives the stored procedure's RETURN value in
        /// ExecuteGetPartition.
        /// </summary>
        private const string ReturnValueParameterName = "ret_val";
        /// <summary>
        /// Marked volatile so that a proxy assigned through Default on one thread is seen by
        /// readers on other threads.
        /// </summary>
        static volatile IPartitionProxy _partitionProxy;

        /// <summary>
        /// Returns the assigned proxy if there is one, otherwise the lazily built NestedDefault;
        /// assigning null switches back to NestedDefault. Configuration is read only when
        /// NestedDefault is first touched.
        /// </summary>
        public static IPartitionProxy Default
        {
            get { return _partitionProxy ?? NestedPartitionProxy.NestedDefault; }
            set { _partitionProxy = value; }
        }

        public DefaultPartitionProxy(string partitionMapConnectionString)
        {
            _partitionMapConnectionString = partitionMapConnectionString;
        }

        /// <summary>
        /// Inserts the key, then reads its connection string back through
        /// GetConnectionString(Guid), which resolves the partition via GetPartition and therefore
        /// goes through _partitionCache. A PartitioningException is rethrown as is; any other
        /// exception is wrapped with the key and partition in the message.
        /// </summary>
        public string AddKeyToManualPartition(Guid key, int partition)
        {
            try
            {
                AddKeyToManualPartitionImpl(key, partition);
            }
            catch(PartitioningException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PartitioningException(string.Format(Text.failed_add_key_to_manual_partition, key, partition), ex);
            }

            return GetConnectionString(key);
        }

        /// <summary>
        /// Same two-step lookup as GetConnectionString(Guid), except that the first step may ask
        /// the database to assign a partition to a key it does not yet know.
        /// </summary>
        public string GetOrAutoAssignConnectionString(Guid key)
        {
            return GetConnectionString(GetOrAutoAssignPartition(key));
        }

        public string GetConnectionString(Guid key)
        {
            return GetConnectionString(GetPartition(key));
        }

        /// <summary>
        /// This catch pair, like the ones in GetPartition and GetConnectionString(int), lets a
        /// PartitioningException thrown by a factory (such as key_is_not_found) pass through
        /// unwrapped. Other errors, such as SqlException, are wrapped with the key in the message.
        /// </summary>
        public int GetOrAutoAssignPartition(Guid key)
        {
            try
            {
                return _partitionCache.FetchOrCreateItem(key, () => FetchOrAutoAssignPartition(key));
            }
            catch(PartitioningException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PartitioningException(string.Format(Text.failed_get_partition, key), ex);
            }
        }

        public int GetPartition(Guid key)
        {
            try
            {
                return _partitionCache.FetchOrCreateItem(key, () => FetchPartition(key));
            }
            catch(PartitioningException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PartitioningException(string.Format(Text.failed_get_partition, key), ex);
            }
        }

        public string GetConnectionString(int partition)
        {
            try
            {
                return _connectionStringCache.FetchOrCreateItem(partition, () => FetchConnectionString(partition));
            }
            catch(PartitioningException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new PartitioningException(string.Format(Text.failed_get_connection_string, partition), ex);
            }
        }

        /// <summary>
        /// Reads the second column (ordinal 1) of every row returned by
        /// GetApplicationConnectionStrings; an empty result set gives an empty list. Here every
        /// exception, PartitioningException included, is wrapped with the generic inner-exception
        /// message.
        /// </summary>
        public ICollection<string> GetAllConnectionStrings()
        {
            try
            {
                using(var connection = new SqlConnection(_partitionMapConnectionString))
                using(var command = new SqlCommand("GetApplicationConnectionStrings", connection) {CommandType = CommandType.StoredProcedure})
                {
                    command.Connection.Open();

                    var result = new List<string>();

                    var reader = command.ExecuteReader();
                    while(reader.Read())
                        result.Add(reader.GetString(1));
                    return result;
                }
            }
            catch(Exception ex)
            {
                throw new PartitioningException(Text.internal_error_see_inner_exception, ex);
            }
        }

        /// <summary>
        /// Both admin methods write only to the map database and leave both caches as they are.
        /// </summary>
        public void AdminAddNewManualPartition(int partition, string connectionString)
        {
            try
            {
                using(var connection = new SqlConnection(_partitionMapConnectionString))
                using(var command = new SqlCommand("AddNewManualPartition", connection) {CommandType = CommandType.StoredProcedure})
                {
                    command.Parameters.Add(new SqlParameter("@newPartition", partition));
                    command.Parameters.Add(new SqlParameter("@connectionString", connectionString));

                    command.Connection.Open();

                    command.ExecuteNonQuery();
                }
            }
            catch(Exception ex)
            {
                throw new PartitioningException(Text.internal_error_see_inner_exception, ex);
            }
        }

        public void AdminAddNewAutoAssignPartition(int partition, string connectionString)
        {
            try
            {
                using(var connection = new SqlConnection(_partitionMapConnectionString))
                using(var command = new SqlCommand("AddNewAutoAssignPartition", connection) {CommandType = CommandType.StoredProcedure})
                {
                    command.Parameters.Add(new SqlParameter("@newPartition", partition));
                    command.Parameters.Add(new SqlParameter("@connectionString", connectionString));

                    command.Connection.Open();

                    command.ExecuteNonQuery();
                }
            }
            catch(Exception ex)
            {
                throw new PartitioningException(Text.internal_error_see_inner_exception, ex);
            }
        }

        /// <summary>
        /// Reads the second column of the first row. When there is no row it throws
        /// PartitioningException, which GetConnectionString(int) passes on unwrapped.
        /// </summary>
        string FetchConnectionString(int partition)
        {
            using(var connection = new SqlConnection(_partitionMapConnectionString))
            using(var command = new SqlCommand("GetConnectionString", connection) {CommandType = CommandType.StoredProcedure})
            {
                command.Parameters.Add(new SqlParameter("@partition", partition));

                command.Connection.Open();

                var result = command.ExecuteReader();
                if(result.Read())
                    return result.GetString(1);

                throw new PartitioningException(string.Format(Text.failed_get_connection_string, partition));
            }
        }

        /// <summary>
        /// A negative return value, for example -1, marks an unknown key and becomes
        /// key_is_not_found; values of 0 and up are returned as partition numbers.
        /// </summary>
        int FetchPartition(Guid key)
        {
            var partition = ExecuteGetPartition(key, "GetPartition");

            if(partition < 0)
                throw new PartitioningException(string.Format(Text.key_is_not_found, key));

            return partition;
        }

        /// <summary>
        /// Follows the same contract as FetchPartition but calls GetOrAutoAssignPartition; a
        /// negative value means no partition could be assigned.
        /// </summary>
        int FetchOrAutoAssignPartition(Guid key)
        {
            var partition = ExecuteGetPartition(key, "GetOrAutoAssignPartition");

            if(partition < 0)
                throw new PartitioningException(string.Format(Text.key_is_not_assigned_a_partition, key));

            return partition;
        }

        /// <summary>
        /// Runs either partition procedure with the key in its Guid.ToString form and reads the
        /// integer RETURN value. That value is available only after ExecuteNonQuery has completed.
        /// </summary>
        int ExecuteGetPartition(Guid key, string sprocName)
        {
            using(var connection = new SqlConnection(_partitionMapConnectionString))
            using(var command = new SqlCommand(sprocName, connection) {CommandType = CommandType.StoredProcedure})
            {
                command.Parameters.Add(new SqlParameter(ReturnValueParameterName, SqlDbType.Int) {Direction = ParameterDirection.ReturnValue});
                command.Parameters.Add(new SqlParameter("@key", key.ToString()));

                command.Connection.Open();

                command.ExecuteNonQuery();

                return (int)command.Parameters[ReturnValueParameterName].Value;
            }
        }

        void AddKeyToManualPartitionImpl(Guid key, int partition)
        {
            using(var connection = new SqlConnection(_partitionMapConnectionString))
            using(var command = new SqlCommand("AddKeyToManualPartition", connection) {CommandType = CommandType.StoredProcedure})
            {
                command.Parameters.Add(new SqlParameter("@key", key.ToString()));
                command.Parameters.Add(new SqlParameter("@partition", partition));

                command.Connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Holds the default instance built from configuration. Its explicit static constructor
        /// runs on first access to NestedDefault, so LorrafenStorageConfiguration is read only when
        /// Default is read with nothing assigned.
        /// </summary>
        static class NestedPartitionProxy
        {
            internal static IPartitionProxy NestedDefault { get; private set; }

            static NestedPartitionProxy()
            {
                NestedDefault = new DefaultPartitionProxy(LorrafenStorageConfiguration.GetDefaultSection().PartitionMapConnection);
            }
        }
    }
}
