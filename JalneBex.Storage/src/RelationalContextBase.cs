using System;
using System.Collections;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.Core.Objects;
using JalneBex.Storage.Partitioning;
using JalneBex.Storage.Repository;

namespace JalneBex.Storage
{
    /// <summary>
    /// Base class for DbContext used in data layers implementing interfaces
    /// with C.R.U.D classes generated for entities defined in DbContext
    /// </summary>
    /// <remarks>
    /// Most methods in this class are not virtual.
    /// 
    /// Instead of implementing methods in this class, the preferred 
    /// approach is to create extension methods and place them in
    /// the same namespace as the class to extend.
    /// </remarks>
    public class RelationalContextBase : DbContext
    {
        /// <summary>
        /// Used to ensure that partition information is set prior to
        /// calling CreatePatitionedInstance.
        /// </summary>
        public static IPartitionInfo PartitionInfoProvider { get; set; }

        public RelationalContextBase()
        {
        }

        public RelationalContextBase(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        /// <summary>
        /// .ctor is called behind the scenes
        /// </summary>
        public static TContextInterface CreateInstance<TContextInterface>(string nameOrConnectionString)
        {
            return RepositoryGenerator.CreateInstance<TContextInterface>(typeof(RelationalContextBase), nameOrConnectionString);
        }

        /// <summary>
        /// Guid.Empty means "no partition" and yields a context with a null connection string.
        /// </summary>
        public static TContextInterface CreatePatitionedInstance<TContextInterface>(Guid partitionKey)
        {
            // Only a non-empty key is looked up in the partition map; an empty key never reaches
            // DefaultPartitionProxy.
            return partitionKey != Guid.Empty
                       ?
                            RepositoryGenerator.CreateInstance<TContextInterface>(typeof(RelationalContextBase), GetConnectionString(partitionKey))
                       :
                            RepositoryGenerator.CreateInstance<TContextInterface>(typeof(RelationalContextBase), null as string);
        }

        public static string GetConnectionString(Guid partitionKey)
        {
            return DefaultPartitionProxy.Default.GetConnectionString(partitionKey);
        }

        public static TContextInterface SmartCreatePatitionedInstance<TContextInterface>()
        {
            // With no PartitionInfoProvider set, the key is Guid.Empty, so the unpartitioned
            // context is created.
            return CreatePatitionedInstance<TContextInterface>(DiscoverPartitionKey());
        }

        public void Refresh(RefreshMode refreshMode, IEnumerable collection)
        {
            ((IObjectContextAdapter) this).ObjectContext.Refresh(refreshMode, collection); 
        }

        public void Refresh(RefreshMode refreshMode, object entity)
        {
            ((IObjectContextAdapter) this).ObjectContext.Refresh(refreshMode, entity);
        }

        /// <summary>
        /// RefreshFromStore(collection) == Refresh(RefreshMode.StoreWins, collection)
        /// </summary>
        public void RefreshFromStore(IEnumerable collection)
        {
            ((IObjectContextAdapter) this).ObjectContext.Refresh(RefreshMode.StoreWins, collection); 
        }

        public void RefreshFromStore(object entity)
        {
            ((IObjectContextAdapter) this).ObjectContext.Refresh(RefreshMode.StoreWins, entity);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Stops Entity Framework from relying on its model metadata table, so existing
            // databases without that table still work.
            modelBuilder.Conventions.Remove<IncludeMetadataConvention>();
            base.OnModelCreating(modelBuilder);
        }

        private static Guid DiscoverPartitionKey()
        {
            // Set PartitionInfoProvider before calling SmartCreatePatitionedInstance; otherwise
            // partitioning is silently skipped.
            return PartitionInfoProvider == null
                       ? Guid.Empty
                       : PartitionInfoProvider.GetPartitionId();
        }
    }
}
