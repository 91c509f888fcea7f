// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.StorageClient): blobs, kept in the
// data folder of LocalStorage (<account>/blobs/<container>/<encoded blob name>.json and .blob).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.StandIn;

namespace Microsoft.WindowsAzure.StorageClient
{
    /// <summary>
    /// Keeps each container as a folder and each blob as a JSON record beside a file holding its
    /// whole content. The record holds the blob's properties, metadata, block list and page ranges.
    /// Every content write rewrites that file in full and gives the record a new ETag and
    /// modification time. Uploaded blocks wait as files in a folder per blob until PutBlockList
    /// joins them and removes the folder. References hold only names plus the properties last read
    /// or set. Only container creation takes a lock.
    /// </summary>
    public enum BlobType { Unspecified = 0, PageBlob = 1, BlockBlob = 2 }

    public enum BlockListingFilter { Committed, Uncommitted, All }

    public enum BlobContainerPublicAccessType { Off, Container, Blob }

    public class BlobRequestOptions
    {
        public RetryPolicy RetryPolicy { get; set; }
        public bool UseFlatBlobListing { get; set; }
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public class BlobProperties
    {
        public BlobType BlobType { get; internal set; }
        public string CacheControl { get; set; }
        public string ContentEncoding { get; set; }
        public string ContentLanguage { get; set; }
        public string ContentType { get; set; }
        public long Length { get; internal set; }
        public DateTime LastModifiedUtc { get; internal set; }
        public string ETag { get; internal set; }
    }

    /// <summary>
    /// The SDK's BlobAttributes also carries the blob's properties and metadata; this one holds
    /// only the Uri.
    /// </summary>
    public class BlobAttributes
    {
        public Uri Uri { get; internal set; }
    }

    public interface IListBlobItem
    {
        Uri Uri { get; }
    }

    public class CloudBlobDirectory : IListBlobItem
    {
        internal CloudBlobDirectory(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public class PageRange
    {
        public PageRange(long start, long end) { StartOffset = start; EndOffset = end; }
        public long StartOffset { get; private set; }
        public long EndOffset { get; private set; }
    }

    public class ListBlockItem
    {
        public long Size { get; internal set; }
    }

    /// <summary>
    /// What a blob's .json file holds beside its content.
    /// </summary>
    internal class BlobRecord
    {
        public BlobType Type;
        public string CacheControl, ContentEncoding, ContentLanguage, ContentType, ETag;
        public DateTime LastModifiedUtc;
        public long Length;
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
        public List<KeyValuePair<string, long>> Blocks = new List<KeyValuePair<string, long>>();
        public List<long[]> Pages = new List<long[]>();
    }

    public abstract class BlobStream : Stream
    {
        public CloudBlob Blob { get; internal set; }
    }

    /// <summary>
    /// Reads a copy of the content, or collects writes and uploads them when disposed.
    /// </summary>
    internal class MemoryBlobStream : BlobStream
    {
        private readonly MemoryStream _inner;
        private readonly bool _write;

        public MemoryBlobStream(CloudBlob blob, byte[] content, bool write)
        {
            Blob = blob;
            _inner = content == null ? new MemoryStream() : new MemoryStream(content, false);
            _write = write;
        }

        public override bool CanRead { get { return !_write; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return _write; } }
        public override long Length { get { return _inner.Length; } }
        public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
        public override void SetLength(long value) { _inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _write && _inner.CanRead)
            {
                _inner.Position = 0;
                Blob.UploadFromStream(_inner);
            }
            _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class CloudBlobClient
    {
        public CloudBlobClient(string baseAddress, StorageCredentials credentials)
        {
            BaseUri = new Uri(baseAddress);
            Credentials = credentials;
        }

        public Uri BaseUri { get; private set; }
        public StorageCredentials Credentials { get; private set; }

        internal string AccountFolder
        {
            get { return LocalStorage.AccountFolder(Credentials != null && Credentials.AccountName != null ? Credentials.AccountName : BaseUri.Host, "blobs"); }
        }

        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(this, containerName.TrimEnd('/'));
        }

        /// <summary>
        /// "container/blob"; the blob's name may hold further '/'.
        /// </summary>
        public CloudBlob GetBlobReference(string blobAddress)
        {
            var ix = blobAddress.IndexOf('/');
            if (ix <= 0)
                throw new ArgumentException("The address must be container/blob: " + blobAddress);
            return new CloudBlob(GetContainerReference(blobAddress.Substring(0, ix)), blobAddress.Substring(ix + 1));
        }

        public CloudBlockBlob GetBlockBlobReference(string blobAddress)
        {
            return GetBlobReference(blobAddress).ToBlockBlob;
        }

        public CloudPageBlob GetPageBlobReference(string blobAddress)
        {
            return GetBlobReference(blobAddress).ToPageBlob;
        }

        public IEnumerable<CloudBlobContainer> ListContainers()
        {
            return ListContainers("");
        }

        public IEnumerable<CloudBlobContainer> ListContainers(string prefix)
        {
            if (!Directory.Exists(AccountFolder))
                yield break;
            foreach (var name in Directory.GetDirectories(AccountFolder).Select(d => LocalStorage.Decode(Path.GetFileName(d))).OrderBy(n => n, StringComparer.Ordinal))
                if (name.StartsWith(prefix ?? "", StringComparison.Ordinal))
                    yield return GetContainerReference(name);
        }

        /// <summary>
        /// "container/prefix". Flat: every blob under the prefix; otherwise one level, with the
        /// deeper names as directories.
        /// </summary>
        public IEnumerable<IListBlobItem> ListBlobsWithPrefix(string prefix, BlobRequestOptions options)
        {
            var ix = prefix.IndexOf('/');
            var container = GetContainerReference(ix < 0 ? prefix : prefix.Substring(0, ix));
            return container.ListBlobs(ix < 0 ? "" : prefix.Substring(ix + 1), options != null && options.UseFlatBlobListing);
        }
    }

    public class CloudBlobContainer
    {
        internal CloudBlobContainer(CloudBlobClient client, string name)
        {
            ServiceClient = client;
            Name = name;
        }

        public string Name { get; private set; }
        public CloudBlobClient ServiceClient { get; private set; }
        public Uri Uri { get { return new Uri(ServiceClient.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + Uri.EscapeDataString(Name)); } }

        internal string Folder { get { return Path.Combine(ServiceClient.AccountFolder, LocalStorage.Encode(Name)); } }
        internal bool Exists { get { return Directory.Exists(Folder); } }

        public void Create()
        {
            lock (typeof(CloudBlobContainer))
            {
                if (Exists)
                    throw new StorageClientException(StorageErrorCode.ContainerAlreadyExists, "The specified container already exists.",
                        System.Net.HttpStatusCode.Conflict, BlobErrorCodeStrings.ContainerAlreadyExists);
                Directory.CreateDirectory(Folder);
            }
        }

        public bool CreateIfNotExist()
        {
            lock (typeof(CloudBlobContainer))
            {
                if (Exists)
                    return false;
                Directory.CreateDirectory(Folder);
                return true;
            }
        }

        public void Delete()
        {
            if (!Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Name);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// The service stores the public access level. This stub only checks that the container
        /// exists and drops the given permissions.
        /// </summary>
        public void SetPermissions(BlobContainerPermissions permissions)
        {
            if (!Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Name);
        }

        internal IEnumerable<IListBlobItem> ListBlobs(string prefix, bool flat)
        {
            if (!Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Name);

            var names = Directory.GetFiles(Folder, "*.json")
                .Select(f => LocalStorage.Decode(Path.GetFileNameWithoutExtension(f)))
                .Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();

            var directories = new HashSet<string>();
            foreach (var name in names)
            {
                var slash = flat ? -1 : name.IndexOf('/', prefix.Length);
                if (slash < 0)
                {
                    var blob = new CloudBlob(this, name);
                    if (blob.TryFetch())
                        yield return blob.Properties.BlobType == BlobType.PageBlob ? (CloudBlob)blob.ToPageBlob : blob.ToBlockBlob;
                }
                else if (directories.Add(name.Substring(0, slash + 1)))
                    yield return new CloudBlobDirectory(new CloudBlob(this, name.Substring(0, slash + 1)).Uri);
            }
        }
    }

    public class CloudBlob : IListBlobItem
    {
        internal CloudBlob(CloudBlobContainer container, string name)
        {
            Container = container;
            Name = name;
            Properties = new BlobProperties();
            Metadata = new NameValueCollection();
        }

        public string Name { get; private set; }
        public CloudBlobContainer Container { get; private set; }
        public CloudBlobClient ServiceClient { get { return Container.ServiceClient; } }
        public BlobProperties Properties { get; private set; }
        public NameValueCollection Metadata { get; private set; }

        public Uri Uri
        {
            get { return new Uri(Container.Uri.AbsoluteUri + "/" + string.Join("/", Name.Split('/').Select(Uri.EscapeDataString))); }
        }

        public BlobAttributes Attributes
        {
            get { return new BlobAttributes { Uri = Uri }; }
        }

        public CloudBlockBlob ToBlockBlob { get { return Copy(new CloudBlockBlob(Container, Name)); } }
        public CloudPageBlob ToPageBlob { get { return Copy(new CloudPageBlob(Container, Name)); } }

        private T Copy<T>(T blob) where T : CloudBlob
        {
            blob.Properties = Properties;
            blob.Metadata = Metadata;
            return blob;
        }

        internal string RecordPath { get { return Path.Combine(Container.Folder, LocalStorage.Encode(Name) + ".json"); } }
        internal string ContentPath { get { return Path.Combine(Container.Folder, LocalStorage.Encode(Name) + ".blob"); } }
        internal string BlocksFolder { get { return Path.Combine(Container.Folder, LocalStorage.Encode(Name) + ".blocks"); } }

        internal BlobRecord ReadRecord()
        {
            if (!Container.Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Container.Name);
            var record = LocalStorage.ReadJson<BlobRecord>(RecordPath);
            if (record == null)
                throw StorageClientException.NotFound(StorageErrorCode.BlobNotFound, Name);
            return record;
        }

        internal bool TryFetch()
        {
            var record = LocalStorage.ReadJson<BlobRecord>(RecordPath);
            if (record == null)
                return false;
            Fill(record);
            return true;
        }

        private void Fill(BlobRecord record)
        {
            Properties.BlobType = record.Type;
            Properties.CacheControl = record.CacheControl;
            Properties.ContentEncoding = record.ContentEncoding;
            Properties.ContentLanguage = record.ContentLanguage;
            Properties.ContentType = record.ContentType;
            Properties.Length = record.Length;
            Properties.LastModifiedUtc = record.LastModifiedUtc;
            Properties.ETag = record.ETag;
            Metadata.Clear();
            foreach (var item in record.Metadata)
                Metadata.Add(item.Key, item.Value);
        }

        internal void ApplyProperties(BlobRecord record)
        {
            record.CacheControl = Properties.CacheControl;
            record.ContentEncoding = Properties.ContentEncoding;
            record.ContentLanguage = Properties.ContentLanguage;
            record.ContentType = Properties.ContentType ?? "application/octet-stream";
        }

        internal void ApplyMetadata(BlobRecord record)
        {
            record.Metadata = Metadata.AllKeys.ToDictionary(k => k, k => Metadata[k]);
        }

        /// <summary>
        /// Saves the record (and the content, when given) with a new ETag and modification time.
        /// </summary>
        internal void Save(BlobRecord record, byte[] content)
        {
            if (!Container.Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Container.Name);
            record.LastModifiedUtc = DateTime.UtcNow;
            record.ETag = "\"0x" + DateTime.UtcNow.Ticks.ToString("X") + Guid.NewGuid().ToString("N").Substring(0, 6) + "\"";
            if (content != null)
            {
                record.Length = content.Length;
                LocalStorage.WriteAtomically(ContentPath, content);
            }
            LocalStorage.WriteJson(RecordPath, record);
            Fill(record);
        }

        /// <summary>
        /// A new blob's record takes the properties and metadata set on this reference.
        /// </summary>
        internal void SaveNew(BlobRecord record, byte[] content)
        {
            ApplyProperties(record);
            ApplyMetadata(record);
            Save(record, content);
        }

        internal byte[] ReadContent()
        {
            ReadRecord();
            return File.ReadAllBytes(ContentPath);
        }

        public void FetchAttributes()
        {
            Fill(ReadRecord());
        }

        public void SetProperties()
        {
            var record = ReadRecord();
            ApplyProperties(record);
            Save(record, null);
        }

        public void SetMetadata()
        {
            var record = ReadRecord();
            ApplyMetadata(record);
            Save(record, null);
        }

        public void Delete()
        {
            ReadRecord();
            File.Delete(RecordPath);
            File.Delete(ContentPath);
            if (Directory.Exists(BlocksFolder))
                Directory.Delete(BlocksFolder, true);
        }

        public void DownloadToStream(Stream target)
        {
            var content = ReadContent();
            target.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Uploads from the stream's current position as a block blob.
        /// </summary>
        public void UploadFromStream(Stream source)
        {
            var buffer = new MemoryStream();
            source.CopyTo(buffer);
            var record = new BlobRecord { Type = BlobType.BlockBlob };
            record.Blocks.Add(new KeyValuePair<string, long>(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), buffer.Length));
            SaveNew(record, buffer.ToArray());
        }

        public BlobStream OpenRead()
        {
            return new MemoryBlobStream(this, ReadContent(), false);
        }

        public BlobStream OpenWrite()
        {
            return new MemoryBlobStream(this, null, true);
        }

        /// <summary>
        /// A copy on the server: content, properties and metadata.
        /// </summary>
        public void CopyFromBlob(CloudBlob source)
        {
            if (!Container.Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Container.Name);
            var record = source.ReadRecord();
            var content = File.ReadAllBytes(source.ContentPath);
            Save(record, content);
        }
    }

    public class CloudBlockBlob : CloudBlob
    {
        internal CloudBlockBlob(CloudBlobContainer container, string name) : base(container, name) { }

        /// <summary>
        /// contentMD5 and options are ignored here, whereas the service checks a block against a
        /// given Content-MD5 and rejects a mismatch.
        /// </summary>
        public void PutBlock(string blockId, Stream blockData, string contentMD5, BlobRequestOptions options)
        {
            if (!Container.Exists)
                throw StorageClientException.NotFound(StorageErrorCode.ContainerNotFound, Container.Name);
            Directory.CreateDirectory(BlocksFolder);
            using (var file = File.Create(Path.Combine(BlocksFolder, LocalStorage.Encode(blockId))))
                blockData.CopyTo(file);
        }

        /// <summary>
        /// Commits the blocks in list order: staged ones first, else the blob's committed ones.
        /// </summary>
        public void PutBlockList(IEnumerable<string> blockList, BlobRequestOptions options)
        {
            var existing = LocalStorage.ReadJson<BlobRecord>(RecordPath);
            var oldContent = existing != null ? File.ReadAllBytes(ContentPath) : new byte[0];
            var content = new MemoryStream();
            var record = new BlobRecord { Type = BlobType.BlockBlob };
            foreach (var id in blockList)
            {
                var staged = Path.Combine(BlocksFolder, LocalStorage.Encode(id));
                byte[] block;
                if (File.Exists(staged))
                    block = File.ReadAllBytes(staged);
                else
                {
                    long offset = 0;
                    var committed = existing == null ? -1 : existing.Blocks.FindIndex(b => b.Key == id);
                    if (committed < 0)
                        throw new StorageClientException(StorageErrorCode.BadRequest, "The specified block list is invalid.", System.Net.HttpStatusCode.BadRequest, "InvalidBlockList");
                    for (var i = 0; i < committed; i++)
                        offset += existing.Blocks[i].Value;
                    block = new byte[existing.Blocks[committed].Value];
                    Array.Copy(oldContent, offset, block, 0, block.Length);
                }
                content.Write(block, 0, block.Length);
                record.Blocks.Add(new KeyValuePair<string, long>(id, block.Length));
            }
            SaveNew(record, content.ToArray());
            if (Directory.Exists(BlocksFolder))
                Directory.Delete(BlocksFolder, true);
        }

        /// <summary>
        /// The filter is ignored: only committed blocks are listed, and each carries only its size.
        /// In the SDK, ListBlockItem also gives the block's name and whether it is committed, and
        /// the filter can list uncommitted blocks.
        /// </summary>
        public IEnumerable<ListBlockItem> DownloadBlockList(BlockListingFilter filter, BlobRequestOptions options)
        {
            return ReadRecord().Blocks.Select(b => new ListBlockItem { Size = b.Value }).ToList();
        }
    }

    public class CloudPageBlob : CloudBlob
    {
        internal CloudPageBlob(CloudBlobContainer container, string name) : base(container, name) { }

        /// <summary>
        /// The service rejects a page blob size that is not a multiple of 512; here any size is
        /// accepted and filled with zeros.
        /// </summary>
        public void Create(long size)
        {
            SaveNew(new BlobRecord { Type = BlobType.PageBlob }, new byte[size]);
        }

        public void WritePages(Stream pageData, long startOffset)
        {
            var record = ReadRecord();
            var content = File.ReadAllBytes(ContentPath);
            var pages = new MemoryStream();
            pageData.CopyTo(pages);
            if (startOffset % 512 != 0 || pages.Length % 512 != 0 || startOffset + pages.Length > content.Length)
                throw new StorageClientException(StorageErrorCode.BadRequest, "The page range is invalid.", System.Net.HttpStatusCode.RequestedRangeNotSatisfiable, "InvalidPageRange");
            if (pages.Length > 4 * 1024 * 1024)  // the service's limit for one page write
                throw new StorageClientException(StorageErrorCode.BadRequest, "The request body is too large and exceeds the maximum permissible limit.", (System.Net.HttpStatusCode)413, "RequestBodyTooLarge");
            Array.Copy(pages.ToArray(), 0, content, startOffset, pages.Length);

            // keep the written ranges merged and in order
            var ranges = record.Pages.Concat(new[] { new[] { startOffset, startOffset + pages.Length - 1 } }).OrderBy(r => r[0]).ToList();
            var merged = new List<long[]>();
            foreach (var range in ranges)
                if (merged.Count > 0 && range[0] <= merged[merged.Count - 1][1] + 1)
                    merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], range[1]);
                else
                    merged.Add(range);
            record.Pages = merged;
            Save(record, content);
        }

        public IEnumerable<PageRange> GetPageRanges()
        {
            return ReadRecord().Pages.Select(r => new PageRange(r[0], r[1])).ToList();
        }
    }
}
