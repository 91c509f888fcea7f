/*
 * Stores table backups as local files in a framed binary format and reads them back block by
 * block. Each block is written as a next-block signature, its length, the bitwise inverse of that
 * length, then the data bytes. The file ends with an end-of-file signature, and the reader checks
 * these values in the same order. The listing methods map backup containers and tables onto
 * folders beneath BaseFolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Impl
{
    public class LocalFileSystemBackupStorageFactory : IBackupStorageFactory
    {
        /// <summary>
        /// These markers are written as 4-byte integers before each block and at the end of a file.
        /// The reader stops reading blocks at the first value that is not NextBlockSignature.
        /// </summary>
        public const int NextBlockSignature = 0x123456;
        public const int EofSignature = 0x654321;

        public string BaseFolder { get; private set; }

        public LocalFileSystemBackupStorageFactory(string baseFolder)
        {
            BaseFolder = baseFolder;
        }

        public ITableBackupWriter GetTableBackupWriter(string blobName)
        {
            return new LocalFileSystemTableBackupWriter(Path.Combine(BaseFolder, blobName));
        }

        /// <summary>
        /// Unlike the writer, the reader opens the path as given, without adding BaseFolder. Names
        /// returned by GetTableBlobs already include the folder, because EnumerateFiles returns
        /// paths under the folder it was passed.
        /// </summary>
        public ITableRestoreReader GetTableRestoreReader(string blobName)
        {
            return new LocalFileSystemTableRestoreReader(blobName);
        }

        public IEnumerable<string> GetTableBlobs(string backupContainerName, string tablePrefix)
        {
            var folder = Path.Combine(BaseFolder, backupContainerName, tablePrefix);
            return !Directory.Exists(folder) ? new string[] {} : Directory.EnumerateFiles(folder);
        }

        public IEnumerable<string> GetTables(string backupContainerName)
        {
            return GetSubfoldersOnRoot(backupContainerName);
        }

        public IEnumerable<string> GetOriginalContainers(string backupContainerName)
        {
            return GetSubfoldersOnRoot(backupContainerName);
        }

        protected IEnumerable<string> GetSubfoldersOnRoot(string backupContainerName)
        {
            // Each folder path loses the parent path and its separator: with fullPath
            // "base/backups" (12 characters), "base/backups/tableA" gives Substring(13) =
            // "tableA". A missing folder gives an empty list.
            var fullPath = Path.Combine(BaseFolder, backupContainerName);
            return !Directory.Exists(fullPath) ? new List<string>() : Directory.EnumerateDirectories(fullPath).Select(dir => dir.Substring(fullPath.Length + 1)).ToList();
        }

        public class LocalFileSystemTableBackupWriter : ITableBackupWriter
        {
            public string FileName { get; private set; }
            public BinaryWriter FileWriter { get; private set; }

            public LocalFileSystemTableBackupWriter(string fileName)
            {
                FileName = fileName;
            }

            public void AddBlock(string blockId, Stream dataStream)
            {
                try
                {
                    // lazily open the file
                    if (FileWriter == null)
                    {
                        // The directory is created first so that nested table folders need no
                        // setup. FileMode.Create truncates any existing file of the same name.
                        Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                        FileWriter = new BinaryWriter(
                            new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None));
                    }

                    // write the block signature
                    FileWriter.Write(NextBlockSignature);

                    // The header stores the length as a 4-byte int, so longer blocks are refused.
                    // Reading Length also requires a seekable stream.
                    if (dataStream.Length > int.MaxValue)
                    {
                        throw new InvalidOperationException(string.Format(Text.data_length_in_block_too_long, blockId, dataStream.Length));
                    }

                    // write the total length and then inversion of the total length
                    var length = (int) dataStream.Length;
                    // For a 5-byte block the header holds 5 and then ~5 = -6, so the block takes
                    // 12 header bytes plus 5 data bytes. The inverse lets the reader catch a
                    // damaged length.
                    FileWriter.Write(length);
                    FileWriter.Write(~length);

                    // write the actual block
                    dataStream.CopyTo(FileWriter.BaseStream);
                }
                catch
                {
                    // Any failure closes and deletes the partial file before rethrowing, so an
                    // interrupted backup leaves no file behind.
                    Dispose();
                    throw;
                }
            }

            public void FinalizeBlob()
            {
                // write the end of file signature
                if (FileWriter == null) return;
                // Closing the writer and setting it to null here means a later Dispose finds
                // nothing to clean up and keeps the finished file. Calling Dispose without
                // FinalizeBlob deletes the file instead.
                FileWriter.Write(EofSignature);
                FileWriter.Close();
                FileWriter = null;
            }

            public void Dispose()
            {
                try
                {
                    if (FileWriter == null) return;
                    FileWriter.Close();
                    FileWriter = null;
                    // Errors from closing or deleting are swallowed, so cleanup does not replace
                    // an exception that AddBlock is rethrowing.
                    File.Delete(FileName);
                }
                catch {} // ignore
            }
        }

        public class LocalFileSystemTableRestoreReader : ITableRestoreReader
        {
            public string FileName { get; private set; }
            public BinaryReader FileReader { get; private set; }

            public LocalFileSystemTableRestoreReader(string fileName)
            {
                FileName = fileName;
                // The file is opened at construction with FileShare.None, so it stays locked until
                // enumeration finishes or Dispose runs.
                FileReader = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.None));
            }

            public IEnumerable<Stream> GetBlocks()
            {
                int signature;
                while (true)
                {
                    // try to read the block header
                    signature = FileReader.ReadInt32();
                    // If a file is truncated before its end marker, ReadInt32 throws
                    // EndOfStreamException instead of reaching this check.
                    if (signature != NextBlockSignature) break;

                    // next we have a length
                    var length = FileReader.ReadInt32();

                    // and length inverted
                    if (length != ~FileReader.ReadInt32())
                    {
                        throw new InvalidDataException(string.Format(Text.restore_file_corrut, FileName));
                    }

                    // serve the block
                    yield return new MemoryStream(FileReader.ReadBytes(length));
                }

                // close the file reader
                FileReader.Close();
                // The reader is closed before the end marker is checked, so the file is released
                // even when that check throws; Dispose then has nothing left to do.
                FileReader = null;

                // verify eof signature
                if (signature != EofSignature)
                {
                    throw new InvalidDataException(string.Format(Text.restore_file_corrut, FileName));
                }
            }

            public void Dispose()
            {
                if (FileReader == null) return;
                FileReader.Close();
                FileReader = null;
            }
        }
    }
}
