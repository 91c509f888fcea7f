/*
 * Builds a tree of table backups in a fluent style. CreateRoot wraps a JSON backup of T's table.
 * Each Child call makes a JSON backup for another entity type, registers it on the current node as
 * a child task whose ranges are derived from each written parent entity, and returns a builder for
 * the new node that links back through BuilderParent. Sibling calls go through the parent, so the
 * new node sits beside the current one. BackupRoot climbs the BuilderParent links to the top node,
 * whose backup is the one to run.
 */
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup
{
    public class BackupTableGraphBuilder<T> : IBackupTableGraphBuilder where T : class, ISimpleEntity
    {
        public IBackupTableGraphBuilder BuilderParent { get; private set; }

        public ITableBackup BackupNode { get; private set; }

        public ITableBackup BackupRoot
        {
            get
            {
                var node = this as IBackupTableGraphBuilder;

                // The loop stops at the builder made by CreateRoot, the only one whose
                // BuilderParent stays null.
                while (node.BuilderParent != null)
                {
                    node = node.BuilderParent;
                }

                return node.BackupNode;
            }
        }

        private BackupTableGraphBuilder(ITableBackup node)
        {
            BackupNode = node;
        }

        public static BackupTableGraphBuilder<T> CreateRoot(TableBackupBlobNameProvider blobNameProvider)
        {
            return new BackupTableGraphBuilder<T>(new JsonTableBackup<T>(blobNameProvider, EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(T))));
        }

        public IBackupTableGraphBuilder ChildByPartitionKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity
        {
            var backup = new JsonTableBackup<TChild>(BackupNode.BlobNameProvider, EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(TChild)));

            BackupNode.AddChildTask(new TableBackupTask { TableBackup = backup, GetRanges = PartitionKeyExactMatchRange.FromPartitionKeyOfParent });

            // BuilderParent is set here because the constructor is private and takes only the
            // node; without the link, sibling calls and BackupRoot could not climb.
            return new BackupTableGraphBuilder<TChild>(backup) { BuilderParent = this };
        }

        public IBackupTableGraphBuilder SiblingByPartitionKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity
        {
            // On the root builder there is no parent, so this returns null and any call chained
            // after it throws NullReferenceException.
            return BuilderParent != null ? BuilderParent.ChildByPartitionKey<TChild>(maxDegreeOfParallelism) : null;
        }

        public IBackupTableGraphBuilder ChildByRowKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity
        {
            var backup = new JsonTableBackup<TChild>(BackupNode.BlobNameProvider, EntityToSetNameMap.ResolveEntityTypeToSetName(typeof(TChild)));

            // Differs from ChildByPartitionKey only in the range factory used to turn each written
            // parent entity into child ranges.
            BackupNode.AddChildTask(new TableBackupTask { TableBackup = backup, GetRanges = PartitionKeyExactMatchRange.FromRowKeyOfParent });

            return new BackupTableGraphBuilder<TChild>(backup) { BuilderParent = this };
        }

        public IBackupTableGraphBuilder SiblingByRowKey<TChild>(int maxDegreeOfParallelism = 1) where TChild : class, ISimpleEntity
        {
            return BuilderParent != null ? BuilderParent.ChildByRowKey<TChild>(maxDegreeOfParallelism) : null;
        }
    }
}
