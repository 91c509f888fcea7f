/*
 * Builds a tree of TableBackup nodes, one builder per node. CreateRoot makes the top node. Each
 * ChildBy method creates a node that reuses the current node's blob name provider and registers it
 * on the current node as a child task. Each child task's range function turns every backed-up
 * parent entity into one exact partition-key range. The new builder keeps a link back to the
 * builder that created it, so the Sibling methods and BackupRoot can climb the chain.
 */
using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup
{
  public class BackupTableGraphBuilder
  {
    public BackupTableGraphBuilder BuilderParent { get; private set; }
    public TableBackup BackupNode { get; private set; }

    /// <summary>
    /// Follows BuilderParent links until one is null and returns that builder's node, so every
    /// builder in a chain reports the same root.
    /// </summary>
    public TableBackup BackupRoot
    {
      get
      {
        var builder = this;
        while (builder.BuilderParent != null)
          builder = builder.BuilderParent;
        return builder.BackupNode;
      }
    }

    private BackupTableGraphBuilder(TableBackup node)
    {
      BackupNode = node;
    }

    /// <summary>
    /// A null entityFilter becomes DefaultBackupAccountProvider.All(). A root builder has no
    /// parent, so calling a Sibling method on it returns null.
    /// </summary>
    public static BackupTableGraphBuilder CreateRoot(TableBackupBlobNameProvider blobNameProvider, string tableName, Func<BackupEntity, bool> entityFilter = null,
      ITableBackupStorageFactory writerFactory = null)
    {
      if (entityFilter == null)
        entityFilter = DefaultBackupAccountProvider.All();
      return new BackupTableGraphBuilder(new TableBackup(blobNameProvider, tableName, entityFilter, writerFactory));
    }

    public BackupTableGraphBuilder ChildByPartitionKey(string tableName, int maxDegreeOfParallelism = 1,
      ITableBackupStorageFactory writerFactory = null)
    {
      // Child nodes take no entity filter of their own; they always get
      // DefaultBackupAccountProvider.All().
      var newNode = new TableBackup(BackupNode.BlobNameProvider, tableName, DefaultBackupAccountProvider.All(), writerFactory);
      // For each parent entity, the child table is read where its PartitionKey equals the parent's
      // PartitionKey.
      BackupNode.AddChildTask(new TableBackupTask
                              {
                                TableBackup = newNode, 
                                GetRanges = PartitionKeyExactMatchRange.FromPartitionKeyOfParent
                              });
      return new BackupTableGraphBuilder(newNode){BuilderParent = this};
    }

    public BackupTableGraphBuilder SiblingByPartitionKey(string tableName, int maxDegreeOfParallelism = 1,
      ITableBackupStorageFactory writerFactory = null)
    {
      // Adds the node as another child of this builder's parent node. On a root builder it creates
      // nothing and returns null.
      return BuilderParent != null ? BuilderParent.ChildByPartitionKey(tableName, maxDegreeOfParallelism, writerFactory) : null;
    }

    public BackupTableGraphBuilder ChildByRowKey(string tableName, int maxDegreeOfParallelism = 1, ITableBackupStorageFactory writerFactory = null)
    {
      var newNode = new TableBackup(BackupNode.BlobNameProvider, tableName, DefaultBackupAccountProvider.All(), writerFactory);
      // Same as ChildByPartitionKey, except that the parent's RowKey becomes the partition key
      // searched for in the child table.
      BackupNode.AddChildTask(new TableBackupTask
                              {
                                TableBackup = newNode,
                                GetRanges = PartitionKeyExactMatchRange.FromRowKeyOfParent
                              });
      return new BackupTableGraphBuilder(newNode) { BuilderParent = this };
    }

    public BackupTableGraphBuilder SiblingByRowKey(string tableName, int maxDegreeOfParallelism = 1, ITableBackupStorageFactory writerFactory = null)
    {
      return BuilderParent != null ? BuilderParent.ChildByRowKey(tableName, maxDegreeOfParallelism, writerFactory) : null;
    }
  }
}
