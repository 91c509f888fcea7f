/*
 * Stores table backups as local files instead of blobs. The writer creates its file on the first
 * block. Each block is stored as NextBlockSignature, the length, the bitwise complement of the
 * length and then the data. FinalizeBlob appends EofSignature and closes the file. The reader
 * walks the same layout, checks every length against its complement, yields each block as a
 * MemoryStream and requires EofSignature at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelteLio.Backup.Interfaces;
using WelteLio.Backup.Resources;

namespace WelteLio.Backup.Impl
{
  public class LocalFileSystemTableBackupStorageFactory : ITableBackupStorageFactory
  {
    public string BaseFolder { get; private set; }

    public const int NextBlockSignature = 0x123456;
    public const int EofSignature = 0x654321;

    public LocalFileSystemTableBackupStorageFactory(string baseFolder)
    {
      BaseFolder = baseFolder;
    }

    public ITableBackupWriter GetBackupWriter(string blobName)
    {
      // Writer paths are joined to BaseFolder.
      return new LocalFileSystemTableBackupWriter(Path.Combine(BaseFolder, blobName));
    }

    public ITableRestoreReader GetRestoreReader(string blobName)
    {
      // The reader opens blobName as the path itself. GetTableBlobs returns paths already prefixed
      // with the folder.
      return new LocalFileSystemTableRestoreReader(blobName);
    }

    public IEnumerable<string> GetTableBlobs(string container, string tablePrefix)
    {
      string dirName = Path.Combine(BaseFolder, container, tablePrefix);
      // A missing folder means no blobs rather than an error.
      if (!Directory.Exists(dirName))
        return new string[0];
      return Directory.EnumerateFiles(dirName);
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
          // The file and its folders are created only when the first block arrives.
          // FileMode.Create overwrites any existing file.
          if (FileWriter == null)
          {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            FileWriter = new BinaryWriter(new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None));
          }

          FileWriter.Write(NextBlockSignature);
          // The length header is an Int32, so a block over Int32.MaxValue bytes is rejected.
          if (dataStream.Length > Int32.MaxValue)
            throw new InvalidOperationException(string.Format(Text.data_length_in_block_too_long, blockId, dataStream.Length));
          var length = (int) dataStream.Length;
          FileWriter.Write(length);
          // The complement lets the reader detect a damaged header. For a length of 100, the value
          // -101 is stored.
          FileWriter.Write(~length);
          dataStream.CopyTo(FileWriter.BaseStream);
        }
        catch
        {
          Dispose();
          throw;
        }
      }

      public void FinalizeBlob()
      {
        // A writer that never received a block creates no file at all.
        if (FileWriter == null)
          return;
        FileWriter.Write(EofSignature);
        FileWriter.Close();
        // Cleared so that a later Dispose does not delete the finished file.
        FileWriter = null;
      }

      public void Dispose()
      {
        try
        {
          if (FileWriter != null)
          {
            FileWriter.Close();
            FileWriter = null;
            // Only a file still open here, meaning one not finalized, is deleted.
            File.Delete(FileName);
          }
        }
        catch
        {
          // swallow
        }
      }
    }

    public class LocalFileSystemTableRestoreReader : ITableRestoreReader
    {
      public string FileName { get; private set; }
      public BinaryReader FileReader { get; private set; }
      
      public LocalFileSystemTableRestoreReader(string fileName)
      {
        FileName = fileName;
        // Opens the file in the constructor, so a missing file fails when the reader is created,
        // not on enumeration.
        FileReader = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.None));
      }

      public IEnumerable<Stream> GetBlocks()
      {
        int signature;
        // Any value other than NextBlockSignature ends the block loop. A file cut off before a
        // signature fails in ReadInt32 with EndOfStreamException.
        while ((signature = FileReader.ReadInt32()) == NextBlockSignature)
        {
          int dataLength = FileReader.ReadInt32();
          int invertedDataLength = FileReader.ReadInt32();
          if (dataLength != ~invertedDataLength)
            throw new InvalidDataException(string.Format(Text.restore_file_corrut, FileName));
          yield return new MemoryStream(FileReader.ReadBytes(dataLength));
        }
        // The reader is closed here only when enumeration runs to the end. An enumeration left
        // early relies on Dispose.
        FileReader.Close();
        FileReader = null;

        if (signature != EofSignature)
          throw new InvalidDataException(string.Format(Text.restore_file_corrut, FileName));
      }

      public void Dispose()
      {
        if (FileReader == null)
          return;
        FileReader.Close();
        FileReader = null;
      }
    }
  }
}
