/*
 * Backs up a table through the running bus and restores it three ways: into an emptied table, over
 * a table holding one changed row, and directly with XmlTableRestore. Rows are compared as sorted
 * strings of every property, so the order in which they are read back does not matter. The test
 * waits on the trigger and progress records in storage, because the bus handlers do the work on
 * their own threads.
 */
using System;
using System.Linq;
using WelteLio.Backup.Service;
using WelteLio.Backup.Service.Tables;
using WelteLio.Messaging;
using WelteLio.Storage;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Table backups and restores through the queues, as the worker runs them.
    /// </summary>
    [Collection("bus")]
    public class TableBackupTests
    {
        private static string Describe(TestItem r)
        {
            // When is written in round-trip format in UTC, and Data as base64, with null read as
            // empty.
            return string.Join("|", r.PartitionKey, r.RowKey, r.Name, r.Count, r.Big, r.Ratio, r.Flag, r.When.ToUniversalTime().ToString("o"), r.Id, Convert.ToBase64String(r.Data ?? new byte[0]));
        }

        private static string[] All()
        {
            // Reads through a new context each time and sorts the rows, so only the rows' contents
            // count.
            return SimpleContextBase.CreateInstance<ITestItemContext>().TestItems.ToList().Select(Describe).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void TriggeredBackupPacksEveryRowAndRestoreBringsThemBack()
        {
            var context = SimpleContextBase.CreateInstance<ITestItemContext>();
            context.CreateTablesIfNotExist();
            var random = new Random(3);
            // 250 rows, each in its own partition. Names hold XML-special characters, and Big is
            // shifted past the int range.
            for (var i = 0; i < 250; i++)
                context.TestItems.Add(new TestItem(Guid.NewGuid().ToString(), "r" + i)
                {
                    Name = "text <" + i + "> & more", Count = i, Big = (long)i << 33, Ratio = i / 7.0, Flag = i % 2 == 0,
                    When = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(i), Id = Guid.NewGuid(), Data = new[] { (byte)i, (byte)random.Next(256) }
                });
            context.SaveChanges();
            var original = All();
            // Set one second early so a trigger record stamped right at send time is not taken for
            // an older one.
            var started = DateTime.UtcNow.AddSeconds(-1);

            new BusClient().Send(new TableBackupTriggerMessage { BackupConfiguration = "testTableBackup" });

            BackupTriggerRecordEntity trigger = null;
            BackupProgressRecordEntity[] jobs = null;
            Wait.For(() =>
            {
                // Takes the last trigger of this configuration, and ignores it if it is older than
                // this run.
                trigger = BackupTriggerRecord.CreateContext().BackupTriggerRecords.Where(r => r.PartitionKey == "testTableBackup").ToList().LastOrDefault();
                if (trigger == null || trigger.Timestamp < started)
                    return false;
                jobs = BackupProgressRecord.CreateContext().BackupProgressRecords.Where(r => r.PartitionKey == trigger.BackupId).ToList().ToArray();
                // Done once four jobs exist and every one has finished, whether it succeeded or
                // failed.
                return jobs.Length == 4 && jobs.All(j => j.Successful != null);
            });
            // Any failure reasons are joined into the assertion message.
            Assert.True(jobs.All(j => j.Successful == true), string.Join(";", jobs.Select(j => j.FailureReason)));
            Assert.NotEmpty(new BlobStorageProvider().FlatBlobList(trigger.BackupContainer, "tables-xml/testitems/"));

            // into an emptied table
            context.DeleteTables();
            TableRestoreTrigger.Trigger(trigger.BackupContainer, DateTime.UtcNow, new BusClient(), new TableRestoreJob { TableName = "testitems", MaxDegreeOfParallelism = 2 });
            // Reading can throw while the restore is still recreating the table, so that counts as
            // not yet done.
            Wait.For(() => { try { return All().Length == original.Length; } catch (Exception) { return false; } });
            Assert.Equal(original, All());

            // over existing rows: a changed row gets its backed-up values back
            var changing = SimpleContextBase.CreateInstance<ITestItemContext>();
            var row = changing.TestItems.Where(r => r.RowKey == "r7" && r.Count == 7).ToList().Single();
            row.Name = "changed";
            changing.MarkAsModified(row);
            changing.SaveChanges();
            // This second restore runs with a single degree of parallelism.
            TableRestoreTrigger.Trigger(trigger.BackupContainer, DateTime.UtcNow, new BusClient(), new TableRestoreJob { TableName = "testitems", MaxDegreeOfParallelism = 1 });
            Wait.For(() => All().SequenceEqual(original));
            // Waits for this container's restore records to finish successfully as well, so the
            // next step starts clean.
            Wait.For(() => RestoreProgress.CreateContext().RestoreProgressRecords.ToList().Where(r => r.ContainerName == trigger.BackupContainer).All(r => r.Successful == true));

            // the same backup read block by block by XmlTableRestore
            context.DeleteTables();
            // Restores the same backup straight from its blobs, without the bus.
            new WelteLio.Backup.XmlTableRestore(new WelteLio.Backup.TableBackupBlobNameProvider(trigger.BackupContainer, "tables-xml"), "testitems").Restore(2);
            Assert.Equal(original, All());
        }
    }
}
