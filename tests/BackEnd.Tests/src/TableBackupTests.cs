using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using WelteLio.Backup.Service;
using WelteLio.Backup.Service.Tables;
using WelteLio.Messaging;
using WelteLio.Storage;
using Xunit;

namespace BackEnd.Tests
{
    [Table("backupsource")]
    public class SourceRow : JalneBex.Storage.DataServicesUtils.SimpleEntity
    {
        [Obsolete("for the table service context")]
        public SourceRow() { }

        public SourceRow(string partitionKey, string rowKey) : base(partitionKey, rowKey) { }

        public string Text { get; set; }
        public int Number { get; set; }
        public long Big { get; set; }
        public double Ratio { get; set; }
        public bool Flag { get; set; }
        public DateTime When { get; set; }
        public Guid Id { get; set; }
        public byte[] Data { get; set; }
    }

    public interface ISourceContext : ISimpleContextBase
    {
        IDbSet<SourceRow> SourceRows { get; set; }
    }

    /// <summary>
    /// Table backups and restores through the queues, as the worker runs them.
    /// </summary>
    [Collection("bus")]
    public class TableBackupTests
    {
        private static string Describe(SourceRow r)
        {
            return string.Join("|", r.PartitionKey, r.RowKey, r.Text, r.Number, r.Big, r.Ratio, r.Flag, r.When.ToUniversalTime().ToString("o"), r.Id, Convert.ToBase64String(r.Data ?? new byte[0]));
        }

        private static string[] All()
        {
            return SimpleContextBase.CreateInstance<ISourceContext>().SourceRows.ToList().Select(Describe).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void TriggeredBackupPacksEveryRowAndRestoreBringsThemBack()
        {
            var context = SimpleContextBase.CreateInstance<ISourceContext>();
            context.CreateTablesIfNotExist();
            var random = new Random(3);
            for (var i = 0; i < 250; i++)
                context.SourceRows.Add(new SourceRow(Guid.NewGuid().ToString(), "r" + i)
                {
                    Text = "text <" + i + "> & more", Number = i, Big = (long)i << 33, Ratio = i / 7.0, Flag = i % 2 == 0,
                    When = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(i), Id = Guid.NewGuid(), Data = new[] { (byte)i, (byte)random.Next(256) }
                });
            context.SaveChanges();
            var original = All();
            var started = DateTime.UtcNow.AddSeconds(-1);

            new BusClient().Send(new TableBackupTriggerMessage { BackupConfiguration = "testTableBackup" });

            BackupTriggerRecordEntity trigger = null;
            BackupProgressRecordEntity[] jobs = null;
            Wait.For(() =>
            {
                trigger = BackupTriggerRecord.CreateContext().BackupTriggerRecords.Where(r => r.PartitionKey == "testTableBackup").ToList().LastOrDefault();
                if (trigger == null || trigger.Timestamp < started)
                    return false;
                jobs = BackupProgressRecord.CreateContext().BackupProgressRecords.Where(r => r.PartitionKey == trigger.BackupId).ToList().ToArray();
                return jobs.Length == 4 && jobs.All(j => j.Successful != null);
            });
            Assert.True(jobs.All(j => j.Successful == true), string.Join(";", jobs.Select(j => j.FailureReason)));
            Assert.NotEmpty(new BlobStorageProvider().FlatBlobList(trigger.BackupContainer, "tables-xml/backupsource/"));

            // into an emptied table
            context.DeleteTables();
            TableRestoreTrigger.Trigger(trigger.BackupContainer, DateTime.UtcNow, new BusClient(), new TableRestoreJob { TableName = "backupsource", MaxDegreeOfParallelism = 2 });
            Wait.For(() => { try { return All().Length == 250; } catch (Exception) { return false; } });
            Assert.Equal(original, All());

            // over existing rows: a changed row gets its backed-up values back
            var changing = SimpleContextBase.CreateInstance<ISourceContext>();
            var row = changing.SourceRows.Where(r => r.RowKey == "r7").ToList().Single();
            row.Text = "changed";
            changing.MarkAsModified(row);
            changing.SaveChanges();
            TableRestoreTrigger.Trigger(trigger.BackupContainer, DateTime.UtcNow, new BusClient(), new TableRestoreJob { TableName = "backupsource", MaxDegreeOfParallelism = 1 });
            Wait.For(() => All().SequenceEqual(original));
            Wait.For(() => RestoreProgress.CreateContext().RestoreProgressRecords.ToList().All(r => r.Successful == true));
        }
    }
}
