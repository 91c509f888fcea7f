using System;
using System.Linq;
using System.Threading;
using WelteLio.Backup;
using WelteLio.Backup.Service;
using WelteLio.Backup.Service.Blobs;
using WelteLio.Messaging;
using WelteLio.Storage;
using WelteLio.Utils;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Blob container backups and restores through the queues, as the worker runs them.
    /// </summary>
    [Collection("bus")]
    public class BlobBackupTests
    {
        private static readonly BlobStorageProvider Blobs = new BlobStorageProvider();

        private static void PutBlob(string name, string text)
        {
            var blob = AzureStorageAccountFactory.GetBlockBlobReference(name);
            blob.Properties.ContentType = "text/plain";
            blob.Metadata.Add("origin", "test");
            blob.Container.CreateIfNotExist();
            blob.UploadFromStream(StreamUtils.StringToStream(text));
        }

        private static string Read(string name)
        {
            using (var stream = AzureStorageAccountFactory.GetBlobReference(name).OpenRead())
                return stream.StreamToString();
        }

        private static BackupTriggerRecordEntity LastTrigger(string configuration)
        {
            return BackupTriggerRecord.CreateContext().BackupTriggerRecords.Where(r => r.PartitionKey == configuration).ToList().OrderBy(r => r.RowKey).LastOrDefault();
        }

        private static BackupProgressRecordEntity[] WaitForJobs(string configuration, int count, DateTime after)
        {
            BackupProgressRecordEntity[] jobs = null;
            Wait.For(() =>
            {
                var trigger = LastTrigger(configuration);
                if (trigger == null || trigger.Timestamp < after)
                    return false;
                jobs = BackupProgressRecord.CreateContext().BackupProgressRecords.Where(r => r.PartitionKey == trigger.BackupId).ToList().ToArray();
                return jobs.Length == count && jobs.All(j => j.Successful != null);
            });
            return jobs;
        }

        [Fact]
        public void TriggeredBackupCopiesEachMatchingContainerAndRestoreBringsBlobsBack()
        {
            var started = DateTime.UtcNow.AddSeconds(-1);
            PutBlob("srcdataone/a/x.txt", "one-x");
            PutBlob("srcdataone/b.txt", "one-b");
            PutBlob("srcdatatwo/c.txt", "two-c");
            PutBlob("othersrc/d.txt", "other");

            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testBlobBackup" });

            var jobs = WaitForJobs("testBlobBackup", 2, started);
            Assert.True(jobs.All(j => j.Successful == true));
            var backup = LastTrigger("testBlobBackup").BackupContainer;
            Assert.StartsWith("backup-blob-adhoc-", backup);
            Assert.Equal(new[] { backup + "/srcdataone/a/x.txt", backup + "/srcdataone/b.txt", backup + "/srcdatatwo/c.txt" }, Blobs.FlatBlobList(backup).ToArray());
            var copy = AzureStorageAccountFactory.GetBlobReference(backup + "/srcdataone/b.txt");
            copy.FetchAttributes();
            Assert.Equal("text/plain", copy.Properties.ContentType);
            Assert.Equal("test", copy.Metadata["origin"]);

            // only what changed since the cutoff goes into the next backup
            Thread.Sleep(1100);
            var cutoff = DateTime.UtcNow;
            PutBlob("srcdatatwo/new.txt", "two-new");
            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testBlobBackup", OnlyIfModifiedSince = cutoff });
            WaitForJobs("testBlobBackup", 2, cutoff);
            var second = LastTrigger("testBlobBackup").BackupContainer;
            Assert.NotEqual(backup, second);
            Assert.Equal(new[] { second + "/srcdatatwo/new.txt" }, Blobs.FlatBlobList(second).ToArray());

            // restore a lost blob from the first backup
            Blobs.DeleteBlob(BlobName.Parse<OneLevelName>("srcdataone/b.txt"));
            BlobContainerRestoreTrigger.Trigger(backup, DateTime.UtcNow, 1, new BusClient(), "srcdataone");
            Wait.For(() => Blobs.FlatBlobList("srcdataone").Contains("srcdataone/b.txt"));
            Assert.Equal("one-b", Read("srcdataone/b.txt"));
            Assert.Equal("one-x", Read("srcdataone/a/x.txt"));
        }

        [Fact]
        public void RollingWeekDayBackupClearsLastWeeksContainerInTheBackupAccount()
        {
            var started = DateTime.UtcNow.AddSeconds(-1);
            var container = "backup-blob-rolling-weekday-" + DateTime.UtcNow.DayOfWeek.ToString().ToLower();
            PutBlob(container + "/rollsrcold/stale.txt", "last week");
            PutBlob("rollsrcnew/fresh.txt", "this week");

            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testRollingBlobBackup" });

            WaitForJobs("testRollingBlobBackup", 1, started);
            Assert.Equal(new[] { container + "/rollsrcnew/fresh.txt" }, Blobs.FlatBlobList(container).ToArray());
        }
    }

    public class OneLevelName : BlobName
    {
        [BlobNamePart(0)]
        public string Name0 { get; set; }
    }
}
