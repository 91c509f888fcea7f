/*
 * Describes a backed-up blob in a sidecar file next to its content. The sidecar holds the blob's
 * name, type, HTTP content headers, metadata and size, plus, for page blobs, the page ranges that
 * the content file holds back to back. Save writes the sidecar, and MakeSpecialMetaFileNameFor
 * gives a fallback location for blobs whose names cannot be used as paths. MetaFileNameToContent
 * turns a sidecar name into its content name.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using WelteLio.Storage;
using WelteLio.Utils.Serialization;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Backup.Impl
{
    public class FileBackupBlobInfo
    {
        /// <summary>
        /// This is also the marker value stored in every sidecar, and VerifyMarker checks that a
        /// loaded sidecar carries it.
        /// </summary>
        public const string MetaFileExtension = ".$--";
        public const string SpecialSubfolder = ".$special--";

        public class SerializablePageRange
        {
            public long StartOffset { get; set; }
            public long EndOffset { get; set; }
        }

        public string Marker { get; set; }
        public string BlobName { get; set; }
        public BlobType BlobType { get; set; }
        public string CacheControl { get; set; }
        public string ContentEncoding { get; set; }
        public string ContentLanguage { get; set; }
        public string ContentType { get; set; }
        public NameValueCollection Metadata { get; set; }
        public long BlobSize { get; set; }
        public SerializablePageRange[] PageRanges { get; set; }

        public bool VerifyMarker()
        {
            return Marker == MetaFileExtension;
        }

        public static string MakeSpecialMetaFileNameFor(string destinationBaseFolder, string sourceContainerName)
        {
            // Returns <base>\<container>\.$special--\<new GUID>.$-- as a full path, with a new
            // name on every call.
            return Path.GetFullPath(Path.Combine(destinationBaseFolder, sourceContainerName, SpecialSubfolder, Guid.NewGuid() + MetaFileExtension));
        }

        public static string MetaFileNameToContent(string metaFileName)
        {
            // Drops the last four characters, which assumes the name ends with MetaFileExtension:
            // "a.jpg.$--" becomes "a.jpg". A name shorter than four characters throws.
            return metaFileName.Substring(0, metaFileName.Length - MetaFileExtension.Length);
        }

        public static void Save(string contentFileName, CloudBlob blob, PageRange[] pageRanges)
        {
            // FileMode.Create replaces an earlier sidecar for the same content file.
            using(var metaFile = new FileStream(contentFileName + MetaFileExtension, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var blobInfo = new FileBackupBlobInfo
                {
                    Marker = MetaFileExtension,
                    BlobName = BlobStorageProvider.ExtractBlobName(blob),
                    BlobType = blob.Properties.BlobType,
                    CacheControl = blob.Properties.CacheControl,
                    ContentEncoding = blob.Properties.ContentEncoding,
                    ContentLanguage = blob.Properties.ContentLanguage,
                    ContentType = blob.Properties.ContentType,
                    Metadata = blob.Metadata,
                    BlobSize = blob.Properties.Length
                };

                // Block blobs pass null and leave PageRanges null. For page blobs the ranges are
                // copied into plain settable objects for serialization. BlobSize is the blob's
                // full length, which can exceed the ranges held in the content file.
                if (pageRanges != null)
                {
                    blobInfo.PageRanges = new SerializablePageRange[pageRanges.Length];
                    for (int i = 0; i < pageRanges.Length; ++i)
                    {
                        blobInfo.PageRanges[i] = new SerializablePageRange
                                           {
                                               StartOffset = pageRanges[i].StartOffset,
                                               EndOffset = pageRanges[i].EndOffset
                                           };
                    }
                }

                // The serialized form is copied whole into the sidecar.
                using(var stream = SerializationUtils.Serialize(blobInfo))
                {
                    stream.CopyTo(metaFile);
                }
            }
        }
    }
}
