/*
 * Rewrites LINQ expression trees so that reads of properties marked MapsToPartitionKeyAttribute or
 * MapsToRowKeyAttribute become reads of the declaring type's PartitionKey or RowKey. Lookups are
 * cached per member in a static cache, and null results for unmarked properties are cached as
 * well.
 */
using System.Linq.Expressions;
using System.Reflection;
using JalneBex.Utils;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Substitutes properties marked with MapsToPartitionKeyAttribute and MapsToRowKeyAttribute
    /// with PartitionKey and RowKey values.
    /// </summary>
    public class PartitionRowKeyExpressionRewriter : ExpressionVisitor
    {
        private static readonly SynchronizedCache<MemberInfo, PropertyInfo> QuerySubstitutions =
            new SynchronizedCache<MemberInfo, PropertyInfo>();

        /// <summary>
        /// Extension nodes are returned as they are rather than reduced and visited.
        /// </summary>
        protected override Expression VisitExtension(Expression node)
        {
            return node;
        }

        /// <summary>
        /// Example: x =&gt; x.CustomerId, where CustomerId carries MapsToPartitionKeyAttribute,
        /// becomes x =&gt; x.PartitionKey; the inner expression is visited first, so nested member
        /// accesses are rewritten as well.
        /// </summary>
        protected override Expression VisitMember(MemberExpression node)
        {
            if (node.Member.MemberType == MemberTypes.Property)
            {
                var substitutionInfo = QuerySubstitutions.FetchOrCreateItem(
                    node.Member,
                    () =>
                    {
                        return GetSubstitutionProperty(node.Member);
                    });

                if (substitutionInfo != null)
                {
                    return Expression.Property(Visit(node.Expression), substitutionInfo);
                }
            }

            return node.Update(Visit(node.Expression));
        }

        /// <summary>
        /// Find marked field if exist
        /// </summary>
        private static PropertyInfo GetSubstitutionProperty(MemberInfo info)
        {
            // The partition attribute is checked first, so a property carrying both attributes
            // maps to PartitionKey; if the declaring type has no public PartitionKey or RowKey,
            // GetProperty yields null and the member is left unchanged.
            var partitionMapping = info.GetCustomAttributes(typeof(MapsToPartitionKeyAttribute), true);
            if (partitionMapping.Length > 0)
            {
                return info.DeclaringType.GetProperty(
                    "PartitionKey",
                    BindingFlags.FlattenHierarchy |
                    BindingFlags.Default |
                    BindingFlags.Instance |
                    BindingFlags.Public);
            }

            var rowMapping = info.GetCustomAttributes(typeof(MapsToRowKeyAttribute), true);
            if (rowMapping.Length > 0)
            {
                return info.DeclaringType.GetProperty(
                    "RowKey",
                    BindingFlags.FlattenHierarchy |
                    BindingFlags.Default |
                    BindingFlags.Instance |
                    BindingFlags.Public);
            }

            return null;
        }
    }
}
