/*
 * Exercises blob container backups end to end: a trigger message on the bus starts a backup that
 * yields one progress record per matching source container, and the tests poll the table records
 * until every job has an outcome before they check the copies. Also covers incremental backups by
 * modification time, restore from a backup container, rolling weekday containers, copies into a
 * second storage account with block and page blobs, and backup to and restore from local files.
 * Helpers that upload blobs and build a large page blob are shared across the classes, so each
 * test can seed its own source containers.
 */
using System;
using System.Linq;
using System.Threading;
using WelteLio.Backup;
using WelteLio.Backup.Service;
using WelteLio.Backup.Service.Blobs;
using WelteLio.Messaging;
using WelteLio.Storage;
using WelteLio.Utils;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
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

        /// <summary>
        /// Sets a content type and an "origin" metadata entry before uploading, so the backup tests
        /// can check that attributes survive the copy; the container is created on demand.
        /// </summary>
        public static void PutBlob(string name, string text)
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

        /// <summary>
        /// Trigger records are partitioned by configuration name; the latest is picked by RowKey
        /// after ToList, so the ordering runs in memory and not in the table query. Returns null
        /// when the configuration was never triggered.
        /// </summary>
        private static BackupTriggerRecordEntity LastTrigger(string configuration)
        {
            return BackupTriggerRecord.CreateContext().BackupTriggerRecords.Where(r => r.PartitionKey == configuration).ToList().OrderBy(r => r.RowKey).LastOrDefault();
        }

        /// <summary>
        /// Polls until the latest trigger for the configuration is not older than after, its backup
        /// id partition holds exactly count progress records, and each record has Successful set to
        /// true or false. Returns the jobs seen on the last poll; Wait.For decides how long polling
        /// goes on.
        /// </summary>
        private static BackupProgressRecordEntity[] WaitForJobs(string configuration, int count, DateTime after)
        {
            BackupProgressRecordEntity[] jobs = null;
            Wait.For(() =>
            {
                var trigger = LastTrigger(configuration);
                // A trigger older than after belongs to an earlier run, so its jobs are ignored
                // until this run's trigger appears.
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
            // Set one second back, so a trigger whose Timestamp falls slightly before this clock
            // reading still counts as this run's.
            var started = DateTime.UtcNow.AddSeconds(-1);
            PutBlob("srcdataone/a/x.txt", "one-x");
            PutBlob("srcdataone/b.txt", "one-b");
            PutBlob("srcdatatwo/c.txt", "two-c");
            // othersrc must be left out by the configuration's container selection; srcdataone and
            // srcdatatwo give the two jobs awaited below.
            PutBlob("othersrc/d.txt", "other");

            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testBlobBackup" });

            var jobs = WaitForJobs("testBlobBackup", 2, started);
            Assert.True(jobs.All(j => j.Successful == true));
            var backup = LastTrigger("testBlobBackup").BackupContainer;
            Assert.StartsWith("backup-blob-adhoc-", backup);
            // Each backed-up blob keeps its source container name as the first path segment under
            // the backup container.
            Assert.Equal(new[] { backup + "/srcdataone/a/x.txt", backup + "/srcdataone/b.txt", backup + "/srcdatatwo/c.txt" }, Blobs.FlatBlobList(backup).ToArray());
            var copy = AzureStorageAccountFactory.GetBlobReference(backup + "/srcdataone/b.txt");
            copy.FetchAttributes();
            Assert.Equal("text/plain", copy.Properties.ContentType);
            // The copy keeps the content type and metadata that PutBlob set.
            Assert.Equal("test", copy.Metadata["origin"]);

            // only what changed since the cutoff goes into the next backup
            Thread.Sleep(1100);
            // The sleep puts this cutoff more than a second after the first run's uploads, so only
            // new.txt is modified after it; both containers still count as jobs even though
            // srcdataone has nothing to copy.
            var cutoff = DateTime.UtcNow;
            PutBlob("srcdatatwo/new.txt", "two-new");
            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testBlobBackup", OnlyIfModifiedSince = cutoff });
            WaitForJobs("testBlobBackup", 2, cutoff);
            var second = LastTrigger("testBlobBackup").BackupContainer;
            // Each trigger writes into a new backup container.
            Assert.NotEqual(backup, second);
            Assert.Equal(new[] { second + "/srcdatatwo/new.txt" }, Blobs.FlatBlobList(second).ToArray());

            // restore a lost blob from the first backup
            Blobs.DeleteBlob(BlobName.Parse<OneLevelName>("srcdataone/b.txt"));
            // Restores srcdataone from the first backup, which still holds b.txt although it was
            // deleted from the source.
            BlobContainerRestoreTrigger.Trigger(backup, DateTime.UtcNow, 1, new BusClient(), "srcdataone");
            // The restore runs through the queues, so the test polls until b.txt reappears; x.txt,
            // never deleted, must still hold its first content.
            Wait.For(() => Blobs.FlatBlobList("srcdataone").Contains("srcdataone/b.txt"));
            Assert.Equal("one-b", Read("srcdataone/b.txt"));
            Assert.Equal("one-x", Read("srcdataone/a/x.txt"));
        }

        [Fact]
        public void RollingWeekDayBackupClearsLastWeeksContainerInTheBackupAccount()
        {
            var started = DateTime.UtcNow.AddSeconds(-1);
            // The rolling configuration writes to a container named after today's weekday in lower
            // case, for example backup-blob-rolling-weekday-monday; a blob seeded there plays the
            // copy left from the same weekday last week.
            var container = "backup-blob-rolling-weekday-" + DateTime.UtcNow.DayOfWeek.ToString().ToLower();
            PutBlob(container + "/rollsrcold/stale.txt", "last week");
            PutBlob("rollsrcnew/fresh.txt", "this week");

            new BusClient().Send(new BlobContainerBackupTriggerMessage { BackupConfiguration = "testRollingBlobBackup" });

            WaitForJobs("testRollingBlobBackup", 1, started);
            // Only this run's blob remains, so the run must empty the weekday container before
            // copying into it.
            Assert.Equal(new[] { container + "/rollsrcnew/fresh.txt" }, Blobs.FlatBlobList(container).ToArray());
        }
    }

    /// <summary>
    /// A backup account other than the default one: the blobs are streamed through this process.
    /// </summary>
    public class OtherAccountBackup : BlobContainerBackup
    {
        /// <summary>
        /// Destination account parsed from a connection string; the tests read the copies back
        /// through this same account.
        /// </summary>
        public static readonly CloudStorageAccount Account = CloudStorageAccount.Parse("DefaultEndpointsProtocol=http;AccountName=offsite;AccountKey=a2V5;BlobEndpoint=http://127.0.0.1:10000/offsite");

        /// <summary>
        /// Overriding the destination account is the only change this subclass makes, so backups
        /// land in Account and not in the default one.
        /// </summary>
        protected override CloudStorageAccount GetDestinationAccount()
        {
            return Account;
        }
    }

    public class OtherAccountBackupTests
    {
        [Fact]
        public void CopiesEmptyAndLargePageBlobsAndEveryBlobsAttributes()
        {
            BlobBackupTests.PutBlob("crosssrc/notes.txt", "notes");
            // A 1024-byte page blob with no pages written, to check that an empty page blob is
            // still copied with its type and length.
            AzureStorageAccountFactory.GetPageBlobReference("crosssrc/empty.vhd").Create(1024);
            LocalFileSystemBackupTests.PutLargePageBlob("crosssrc/disk.vhd");

            // The same container is backed up twice: into "copy" with default settings and into
            // "blockcopy" with ExpectPageBlobs off; only the notes blob is checked in the second
            // copy.
            new OtherAccountBackup().Backup("crosssrc", "copy", null);
            new OtherAccountBackup { ExpectPageBlobs = false }.Backup("crosssrc", "blockcopy", null);

            var offsite = OtherAccountBackup.Account.CreateCloudBlobClient();
            var empty = offsite.GetBlobReference("copy/crosssrc/empty.vhd");
            empty.FetchAttributes();
            Assert.Equal(BlobType.PageBlob, empty.Properties.BlobType);
            Assert.Equal(1024, empty.Properties.Length);
            LocalFileSystemBackupTests.AssertLargePageBlob(offsite.GetPageBlobReference("copy/crosssrc/disk.vhd"));
            // Both copies must carry over the block blob's content type and metadata.
            foreach (var notes in new[] { offsite.GetBlobReference("copy/crosssrc/notes.txt"), offsite.GetBlobReference("blockcopy/crosssrc/notes.txt") })
            {
                notes.FetchAttributes();
                Assert.Equal("text/plain", notes.Properties.ContentType);
                Assert.Equal("test", notes.Metadata["origin"]);
            }
        }
    }

    public class LocalFileSystemBackupTests
    {
        /// <summary>
        /// A page blob with one written range longer than the 4 MB that one page write takes.
        /// </summary>
        public static CloudPageBlob PutLargePageBlob(string name)
        {
            // The blob is 6 MB; five 1 MB writes start at offset 512, each filled with its own
            // byte value from 1 to 5, so the written data runs from 512 to 512 + 5 MB − 1 with
            // unwritten zero bytes before and after it.
            var blob = AzureStorageAccountFactory.GetPageBlobReference(name);
            blob.Container.CreateIfNotExist();
            blob.Create(6 * 1024 * 1024);
            for (var i = 0; i < 5; i++)
                blob.WritePages(new System.IO.MemoryStream(Enumerable.Repeat((byte)(i + 1), 1024 * 1024).ToArray()), 512 + i * 1024 * 1024);
            return blob;
        }

        public static void AssertLargePageBlob(CloudPageBlob blob)
        {
            // Expects one merged range from 512 to 5,243,391 (512 + 5 × 1,048,576 − 1), then the
            // full 6 MB content: 512 zero bytes, five 1 MB runs of bytes 1 to 5, and 1 MB − 512
            // zero bytes at the end.
            Assert.Equal(new[] { 512L, 512L + 5 * 1024 * 1024 - 1 }, blob.GetPageRanges().SelectMany(r => new[] { r.StartOffset, r.EndOffset }).ToArray());
            var bytes = new System.IO.MemoryStream();
            blob.DownloadToStream(bytes);
            Assert.Equal(new byte[512].Concat(Enumerable.Range(1, 5).SelectMany(i => Enumerable.Repeat((byte)i, 1024 * 1024))).Concat(new byte[1024 * 1024 - 512]).ToArray(), bytes.ToArray());
        }

        [Fact]
        public void ContainerBacksUpToFilesAndRestoresBlockAndPageBlobs()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "filebackup" + Guid.NewGuid().ToString("N"));
            var block = AzureStorageAccountFactory.GetBlockBlobReference("filesrc/notes/a.txt");
            block.Container.CreateIfNotExist();
            block.Properties.ContentType = "text/plain";
            block.Metadata.Add("kind", "notes");
            block.UploadFromStream(StreamUtils.StringToStream("block content"));
            var page = AzureStorageAccountFactory.GetPageBlobReference("filesrc/disk.vhd");
            page.Create(2048);
            // One 512-byte page of 7s at offset 1024 in a 2048-byte blob, so the restore must
            // reproduce both the single range 1024 to 1535 and the zero bytes around it.
            page.WritePages(new System.IO.MemoryStream(Enumerable.Repeat((byte)7, 512).ToArray()), 1024);
            var large = PutLargePageBlob("filesrc/large.vhd");
            try
            {
                // After the backup to files all three source blobs are deleted, so the assertions
                // can pass only from what the restore writes back.
                new BlobContainerBackupToLocalFileSystem().Backup("filesrc", folder, null);
                block.Delete();
                page.Delete();
                large.Delete();

                BlobContainerRestoreFromLocalFileSystem.Restore("filesrc", folder);

                Assert.Equal("block content", AzureStorageAccountFactory.GetBlobReference("filesrc/notes/a.txt").OpenRead().StreamToString());
                block.FetchAttributes();
                Assert.Equal("text/plain", block.Properties.ContentType);
                Assert.Equal("notes", block.Metadata["kind"]);
                var restored = AzureStorageAccountFactory.GetPageBlobReference("filesrc/disk.vhd");
                Assert.Equal(new[] { 1024L, 1535L }, restored.GetPageRanges().SelectMany(r => new[] { r.StartOffset, r.EndOffset }).ToArray());
                var bytes = new System.IO.MemoryStream();
                restored.DownloadToStream(bytes);
                Assert.Equal(2048, bytes.Length);
                // Offset 1500 lies inside the written page and offset 10 before it, so both the
                // restored data and the unwritten zero region are checked.
                Assert.Equal(7, bytes.ToArray()[1500]);
                Assert.Equal(0, bytes.ToArray()[10]);
                AssertLargePageBlob(AzureStorageAccountFactory.GetPageBlobReference("filesrc/large.vhd"));
            }
            finally
            {
                System.IO.Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Blob name type with a single part at index 0, used with BlobName.Parse to name the blob the
    /// restore test deletes.
    /// </summary>
    public class OneLevelName : BlobName
    {
        [BlobNamePart(0)]
        public string Name0 { get; set; }
    }
}
