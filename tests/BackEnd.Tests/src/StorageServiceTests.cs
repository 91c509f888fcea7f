/*
 * Exercises blob and table storage against the configured storage account. The blob tests use
 * BlobStorageProvider on containers with fresh names. The table tests build contexts from
 * ITestItemContext and read through new contexts, so results come from the service and not from
 * tracked objects. The last class checks how the account factory picks its connection string, and
 * restores the default afterwards.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using JalneBex.Storage.DataServicesUtils;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure.StorageClient.Protocol;
using WelteLio.Storage;
using WelteLio.Utils;
using Xunit;

namespace BackEnd.Tests
{
    public class ItemBlobName : BlobName
    {
        /// <summary>
        /// Parts are ordered by index after the container, so a full name reads
        /// container/kind/created.
        /// </summary>
        [BlobNamePart(0)]
        public string Kind { get; set; }

        [BlobNamePart(1)]
        public DateTime Created { get; set; }
    }

    [Table("testitems")]
    public class TestItem : SimpleEntity
    {
        [Obsolete("for the table service context")]
        public TestItem() { }

        public TestItem(string partitionKey, string rowKey) : base(partitionKey, rowKey) { }

        public string Name { get; set; }
        public int Count { get; set; }
        public long Big { get; set; }
        public double Ratio { get; set; }
        public bool Flag { get; set; }
        public DateTime When { get; set; }
        public Guid Id { get; set; }
        public byte[] Data { get; set; }
        public int? Maybe { get; set; }
    }

    public interface ITestItemContext : ISimpleContextBase
    {
        IDbSet<TestItem> TestItems { get; set; }
    }

    /// <summary>
    /// Runs against the storage service stand-in that test.sh starts.
    /// </summary>
    public class StorageServiceTests
    {
        private static string NewContainer()
        {
            // A letter followed by 12 lower-case hex digits, so every container name is valid and
            // unused.
            return "c" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static BlobName Blob(string container, string name)
        {
            // Names are built from text and parsed back, all with the same fixed timestamp part.
            return BlobName.Parse<ItemBlobName>(container + "/" + name + "/2012-01-02-03-04-05-0000");
        }

        [Fact]
        public void BlobProviderPutsGetsCopiesMovesListsAndDeletes()
        {
            var provider = new BlobStorageProvider();
            var container = NewContainer();
            var first = Blob(container, "first");

            // the container is created by the put
            provider.PutBlob(first, StreamUtils.StringToStream("hello"), "text/plain");
            // The put already created the container, so creating it again returns false.
            Assert.False(provider.CreateContainer(container));
            // Lists containers by the first five characters of the name.
            Assert.Contains(container, provider.ListContainers(container.Substring(0, 5)));
            Assert.Equal("hello", provider.ReadAllText(first));
            Assert.Equal("text/plain", provider.GetBlob(first).GetBlobProperties().ContentType);

            var cutoff = DateTime.UtcNow;
            // The pause places the copy's modified time after the cutoff, while the original's
            // stays before it. The two filtered listings below can then tell them apart.
            System.Threading.Thread.Sleep(20);
            var copy = Blob(container, "copy");
            Assert.True(provider.CopyBlob(first, copy));
            Assert.Equal(new[] { copy.FullName }, provider.FlatBlobList(container, null, BlobStorageProvider.IfModifiedSince(cutoff)).ToArray());
            Assert.Equal(new[] { first.FullName }, provider.FlatBlobList(container, null, BlobStorageProvider.IfNotModifiedSince(cutoff)).ToArray());

            // The target is in another container, so the move crosses containers.
            var moved = Blob(NewContainer(), "moved");
            Assert.Equal(BlobMoveResult.Success, provider.MoveBlob(copy, moved));
            // Reading a missing blob yields null.
            Assert.Null(provider.ReadAllText(copy));
            Assert.Equal("hello", provider.ReadAllText(moved));
            // Only first/... is left, and a listing that is not flat shows it as a single
            // directory entry.
            Assert.IsType<CloudBlobDirectory>(provider.ListBlobs(container).Single());

            Assert.True(provider.DeleteBlob(first));
            // Deleting a blob that is already gone returns false rather than throwing.
            Assert.False(provider.DeleteBlob(first));
            // The source no longer exists, so the move fails at its copy step.
            Assert.Equal(BlobMoveResult.CopyFailed, provider.MoveBlob(first, moved));
            Assert.True(provider.DeleteContainer(container));
            Assert.False(provider.DeleteContainer(container));
            // Listing a deleted container yields nothing rather than throwing.
            Assert.Empty(provider.FlatBlobList(container));
        }

        [Fact]
        public void BlobProviderStoresCompressedObjects()
        {
            var provider = new BlobStorageProvider();
            var name = Blob(NewContainer(), "object");

            // Stores an object and reads it back as the same type.
            provider.PutObject(name, new TestItem("p", "r") { Name = "compressed", Count = 3 });
            var item = provider.GetObject<TestItem>(name);
            Assert.Equal("compressed", item.Name);
            Assert.Equal(3, item.Count);

            provider.DeflateAndPutBlob(name, StreamUtils.StringToStream(new string('x', 1000)));
            Assert.Equal(new string('x', 1000), provider.GetBlobAndInflate(name).StreamToString());
            // Missing blobs and missing containers both give null from these readers.
            Assert.Null(provider.GetBlobAndInflate(Blob(name.ContainerName, "missing")));
            Assert.Null(provider.GetObject<TestItem>(Blob(NewContainer(), "missing")));
        }

        [Fact]
        public void BlobNamesAreLowerCaseAndParseBack()
        {
            // The mixed-case values come out lower case in the name, and the date is written as
            // yyyy-MM-dd-HH-mm-ss-ffff.
            var name = new ItemBlobName { ContainerName = "Box", Kind = "Mail", Created = new DateTime(2012, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

            Assert.Equal("box/mail/2012-01-02-03-04-05-0000", name.FullName);
            Assert.Equal("mail/2012-01-02-03-04-05-0000", name.Name);
            var parsed = BlobName.Parse<ItemBlobName>(name.FullName);
            Assert.Equal("mail", parsed.Kind);
            // The parsed date's kind may differ, so it is converted to UTC before comparing.
            Assert.Equal(name.Created, parsed.Created.ToUniversalTime());
            // A name without all of its parts cannot be parsed.
            Assert.Throws<ArgumentException>(() => BlobName.Parse<ItemBlobName>("box/mail"));
        }

        [Fact]
        public void RangedGetOfCommittedBlockBlobReadsTheService()
        {
            var account = AzureStorageAccountFactory.Create();
            var container = NewContainer();
            account.CreateCloudBlobClient().GetContainerReference(container).Create();
            // The blob name holds a space, angle brackets and an at sign, so the request URI must
            // carry escaped characters.
            var blob = AzureStorageAccountFactory.GetBlockBlobReference(container + "/a <b>@c");
            // Two base64 block ids built from GUIDs, so both have the same length. The input
            // strings only set how many ids there are.
            var ids = new[] { "one", "two" }.Select(s => Convert.ToBase64String(Guid.NewGuid().ToByteArray())).ToArray();
            blob.PutBlock(ids[0], StreamUtils.StringToStream("0123456789"), null, new BlobRequestOptions());
            blob.PutBlock(ids[1], StreamUtils.StringToStream("abcdef"), null, new BlobRequestOptions());
            // The block list is committed in reverse order, so the blob reads "abcdef0123456789".
            blob.PutBlockList(ids.Reverse(), new BlobRequestOptions());

            var blocks = blob.DownloadBlockList(BlockListingFilter.Committed, new BlobRequestOptions()).ToList();
            // Committed blocks are listed in blob order: 6 bytes, then 10.
            Assert.Equal(new long[] { 6, 10 }, blocks.Select(b => b.Size).ToArray());

            // Asks for 10 bytes starting at offset 6, which is exactly the block put first.
            var request = BlobRequest.Get(blob.Uri, 120, null, 6, 10, null);
            // The raw request has to be signed with the account credentials before it is sent.
            blob.ServiceClient.Credentials.SignRequest(request);
            using (var response = request.GetResponse())
                Assert.Equal("0123456789", response.GetResponseStream().StreamToString());
        }

        [Fact]
        public void GeneratedTableContextAddsFindsQueriesUpdatesAndDeletes()
        {
            var context = SimpleContextBase.CreateInstance<ITestItemContext>();
            // Dropping and recreating the table makes this test start from an empty table.
            context.DeleteTables();
            context.CreateTablesIfNotExist();
            var partition = Guid.NewGuid().ToString();
            var when = new DateTime(2012, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Three rows in one new partition, filled with every property type except Maybe, which
            // stays null.
            for (var i = 0; i < 3; i++)
                context.TestItems.Add(new TestItem(partition, "r" + i)
                {
                    Name = "n" + i, Count = i, Big = 1L << 40, Ratio = 0.5, Flag = true, When = when, Id = Guid.Empty, Data = new byte[] { 1, 2 }
                });
            context.SaveChanges();

            var reader = SimpleContextBase.CreateInstance<ITestItemContext>();
            var found = reader.TestItems.Find(partition, "r1");
            Assert.Equal("n1", found.Name);
            Assert.Equal(1L << 40, found.Big);
            Assert.Equal(when, found.When.ToUniversalTime());
            Assert.Equal(new byte[] { 1, 2 }, found.Data);
            Assert.Null(found.Maybe);
            Assert.Null(reader.TestItems.Find(partition, "missing"));
            // The filter runs on partition and Count. The rows come back in row key order: r1,
            // then r2.
            Assert.Equal(new[] { "r1", "r2" }, reader.TestItems.Where(e => e.PartitionKey == partition && e.Count >= 1).ToList().Select(e => e.RowKey).ToArray());

            found.Name = "changed";
            // Changing a property alone is not saved; the entity has to be marked modified first.
            reader.MarkAsModified(found);
            reader.SaveChanges();
            reader.TestItems.Remove(reader.TestItems.Find(partition, "r0"));
            reader.SaveChanges();

            var check = SimpleContextBase.CreateInstance<ITestItemContext>();
            // r0 is gone, r1 has its new name, and r2 is unchanged.
            Assert.Equal(new[] { "changed", "n2" }, check.TestItems.Where(e => e.PartitionKey == partition).ToList().Select(e => e.Name).ToArray());
        }

        [Fact]
        public void TableServiceErrorsMapToTheirExceptions()
        {
            var context = SimpleContextBase.CreateInstance<ITestItemContext>();
            context.CreateTablesIfNotExist();
            var partition = Guid.NewGuid().ToString();
            context.TestItems.Add(new TestItem(partition, "r"));
            context.SaveChanges();

            var again = SimpleContextBase.CreateInstance<ITestItemContext>();
            // A second context inserts the same keys, which the service rejects.
            again.TestItems.Add(new TestItem(partition, "r"));
            var conflict = Assert.ThrowsAny<Exception>(() => again.SaveChanges());
            Assert.True(DataServiceDbContext.IsEntityAlreadyExistException(conflict));

            // a stale ETag: the row changed after it was read
            var first = SimpleContextBase.CreateInstance<ITestItemContext>();
            var second = SimpleContextBase.CreateInstance<ITestItemContext>();
            // Both contexts read the same row and ETag. Once the first saves, the second holds an
            // out-of-date ETag.
            var one = first.TestItems.Find(partition, "r");
            var two = second.TestItems.Find(partition, "r");
            one.Name = "first";
            first.MarkAsModified(one);
            first.SaveChanges();
            two.Name = "second";
            second.MarkAsModified(two);
            var stale = Assert.ThrowsAny<Exception>(() => second.SaveChanges());
            Assert.True(DataServiceDbContext.IsConcurrencyException(stale));
        }

        [Fact]
        public void BatchSavesAllRowsOrNone()
        {
            var context = SimpleContextBase.CreateInstance<ITestItemContext>();
            context.CreateTablesIfNotExist();
            var partition = Guid.NewGuid().ToString();
            for (var i = 0; i < 5; i++)
                context.TestItems.Add(new TestItem(partition, "r" + i) { Count = i });
            // Five rows in one partition, saved as a single batch.
            context.SaveBatchWithRetries();

            var failing = SimpleContextBase.CreateInstance<ITestItemContext>();
            failing.TestItems.Add(new TestItem(partition, "r9"));
            // r9 is new but r0 already exists, so the whole batch fails.
            failing.TestItems.Add(new TestItem(partition, "r0"));
            Assert.ThrowsAny<InvalidOperationException>(() => failing.SaveBatchWithRetries());

            var check = SimpleContextBase.CreateInstance<ITestItemContext>();
            // Still five rows, so r9 was not written either.
            Assert.Equal(5, check.TestItems.Where(e => e.PartitionKey == partition).ToList().Count);
        }
    }
}

namespace BackEnd.Tests
{
    public class AccountFactoryTests
    {
        [Fact]
        public void FactoryPrefersItsConnectionStringAndGuessesTheEmulatorFromTheAccount()
        {
            // With no connection string set, the factory uses the local development account.
            Assert.Equal(new System.Uri("http://127.0.0.1:10002/devstoreaccount1"), AzureStorageAccountFactory.Create().TableEndpoint);
            Assert.True(TableStorageUtils.TryGuessIsItDevFabric());
            try
            {
                // Points the factory at another account for the rest of the try block.
                AzureStorageAccountFactory.DefaultConnectionString = "DefaultEndpointsProtocol=http;AccountName=other;AccountKey=a2V5;TableEndpoint=http://127.0.0.1:10002/other";
                Assert.Equal("other", AzureStorageAccountFactory.Create().Credentials.AccountName);
                Assert.False(TableStorageUtils.TryGuessIsItDevFabric());
                string published = null;
                // The publisher passes the current connection string to the callback, whatever
                // setting name it is asked for.
                AzureStorageAccountFactory.GetConfigurationSettingPublisher()("any", value => { published = value; return true; });
                Assert.Equal(AzureStorageAccountFactory.DefaultConnectionString, published);
            }
            finally
            {
                // Resetting the static value gives later tests the default account again.
                AzureStorageAccountFactory.DefaultConnectionString = null;
            }
        }
    }
}
