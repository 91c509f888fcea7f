/*
 * Checks end to end that a table transformation over partition key ranges rewrites only the rows
 * its filter accepts. The test seeds rows through one context, runs the transformation, then reads
 * the table back through a second context and compares each row's Name with its Count.
 */
using System;
using System.Linq;
using WelteLio.Backup;
using WelteLio.Backup.Impl;
using WelteLio.Storage;
using Xunit;

namespace BackEnd.Tests
{
    public class TableTransformationTests
    {
        [Fact]
        public void TransformationRewritesTheFilteredRowsOfEachRange()
        {
            var context = SimpleContextBase.CreateInstance<ITestItemContext>();
            context.CreateTablesIfNotExist();
            // Random suffixes keep this run's rows apart from any rows already in the table, which
            // the read-back filters on.
            var partitions = new[] { "1" + Guid.NewGuid(), "b" + Guid.NewGuid() };
            foreach (var partition in partitions)
                for (var i = 0; i < 3; i++)
                    context.TestItems.Add(new TestItem(partition, "r" + i) { Name = "before", Count = i });
            context.SaveChanges();

            // The filter passes only Count > 0, so in each partition r1 and r2 become "after"
            // while r0 stays "before".
            new TableTransformation("testitems", e => e.GetAtomAccessor().Update("Name", "after"), e => e.GetAtomAccessor().GetValue<int>("Count") > 0)
                .Transform(PartitionKeyRange.FromKeyRange(PartitionKeyRange.GuidRanges16), 2);

            // A fresh context reads the stored rows rather than the objects added above.
            var rows = SimpleContextBase.CreateInstance<ITestItemContext>().TestItems.ToList().Where(r => partitions.Contains(r.PartitionKey)).ToList();
            // There are 3 rows in each of 2 partitions, and the transformation changes values
            // without adding or dropping rows.
            Assert.Equal(6, rows.Count);
            Assert.All(rows, r => Assert.Equal(r.Count > 0 ? "after" : "before", r.Name));
        }
    }
}
