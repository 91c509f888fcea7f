/*
 * Fluent builder for a tree of table transformations, where each builder wraps one
 * TableTransformation node and links back to the builder it came from. Child methods register a
 * task on the current node and return a builder for the new child. Sibling methods do the same on
 * the parent node. BackupRoot follows the links up to the first node.
 */
using System;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;

namespace WelteLio.Backup
{
    public class TransformationTableGraphBuilder
    {
        public TransformationTableGraphBuilder BuilderParent { get; private set; }
        public TableTransformation BackupNode { get; private set; }

        public TableTransformation BackupRoot 
        {
            get 
            {
                // Follows the parent links to the root, taking one step per level of depth.
                var node = this;

                while(node.BuilderParent != null)
                {
                    node = node.BuilderParent;
                }

                return node.BackupNode;
            }
        }

        private TransformationTableGraphBuilder(TableTransformation node)
        {
            this.BackupNode = node;
        }

        public static TransformationTableGraphBuilder CreateRoot(string tableName, Action<BackupEntity> updateAction)
        {
            return new TransformationTableGraphBuilder(new TableTransformation(tableName, updateAction));
        }

        public TransformationTableGraphBuilder ChildByPartitionKey(string tableName, Action<BackupEntity> updateAction, int maxDegreeOfParallelism = 1)
        {
            var table = new TableTransformation(tableName, updateAction);

            // Child rows are reached per parent entity through the attached range function.
            // ChildByRowKey differs only in attaching FromRowKeyOfParent.
            BackupNode.AddChildTask(new TableTransformationTask { TableTransformation = table, GetRanges = PartitionKeyExactMatchRange.FromPartitionKeyOfParent });

            // The new builder keeps a link back to this one, so Sibling calls on it add children
            // to this node.
            return new TransformationTableGraphBuilder(table) { BuilderParent = this };
        }

        public TransformationTableGraphBuilder SiblingByPartitionKey(string tableName, Action<BackupEntity> updateAction, int maxDegreeOfParallelism = 1)
        {
            // A root builder has no parent, so null is returned.
            return BuilderParent == null ? null : BuilderParent.ChildByPartitionKey(tableName, updateAction, maxDegreeOfParallelism);
        }

        public TransformationTableGraphBuilder ChildByRowKey(string tableName, Action<BackupEntity> updateAction, int maxDegreeOfParallelism = 1)
        {
            var table = new TableTransformation(tableName, updateAction);

            BackupNode.AddChildTask(new TableTransformationTask { TableTransformation = table, GetRanges = PartitionKeyExactMatchRange.FromRowKeyOfParent });

            return new TransformationTableGraphBuilder(table) { BuilderParent = this };
        }

        public TransformationTableGraphBuilder SiblingByRowKey(string tableName, Action<BackupEntity> updateAction, int maxDegreeOfParallelism = 1)
        {
            return BuilderParent == null ? null : BuilderParent.ChildByRowKey(tableName, updateAction, maxDegreeOfParallelism);
        }
    }
}
