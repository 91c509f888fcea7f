/*
 * Serializes transport messages into Azure queue messages in one of three forms: plain bytes,
 * deflated bytes, or, when even the deflated form is too big, a small message holding only the
 * location of a blob with the deflated payload. A one-byte prefix tells plain from deflated on
 * read. FromCloudQueueMessage reverses this and keeps Location set, so Cleanup can delete the blob
 * after the message is handled.
 */
using System;
using System.IO;
using WelteLio.Messaging.Core;
using WelteLio.Messaging.Resources;
using WelteLio.Storage;
using WelteLio.Utils;
using WelteLio.Utils.Compression;
using WelteLio.Utils.Serialization;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Messaging.Providers
{
  public class SmartAzureMessageSerializer : IAzureMessageSerializer
  {
    public const int CompressionPrefixLength = 1;
    public const byte CompressedSignature = 0x24;
    protected static readonly byte[] UncompressedPrefix = new byte[] { 0x20 };
    protected static readonly byte[] CompressedPrefix = new byte[] { CompressedSignature };

    protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

    private IBlobStorageProvider _storageProvider;

    public SmartAzureMessageSerializer()
    { StorageAccount = AzureStorageAccountFactory.Create(); }

    public IBlobStorageProvider StorageProvider
    {
      get { return _storageProvider ?? (_storageProvider = new BlobStorageProvider(StorageAccount.BlobEndpoint.ToString(), StorageAccount.Credentials)); }
      set { _storageProvider = value; }
    }

    protected internal Microsoft.WindowsAzure.CloudStorageAccount StorageAccount { get; private set; }

    public virtual CloudQueueMessage ToCloudQueueMessage(TransportMessage message, string forQueueName)
    {
      using (var messageStream = SerializationUtils.Serialize(message))
      {
        // The strict comparison leaves room for the prefix byte: a stream of MaxMessageSize − 1
        // bytes becomes a message of exactly MaxMessageSize bytes.
        if (messageStream.Length < CloudQueueMessage.MaxMessageSize)
          return new CloudQueueMessage(StreamUtils.StreamToByteArray(messageStream, UncompressedPrefix));

        var compressedStream = CompressionUtils.DeflateStream(messageStream);
        try
        {
          if (compressedStream.Length < CloudQueueMessage.MaxMessageSize)
            return new CloudQueueMessage(StreamUtils.StreamToByteArray(compressedStream, CompressedPrefix));

          // Each oversized message gets a new GUID-named blob under its destination queue's name.
          var payloadBlob = new MessagePayloadBlobName
          {
            QueueName = forQueueName,
            Id = Guid.NewGuid().ToString(),
          };

          // The location message carries no Body and is serialized plainly with the uncompressed
          // prefix.
          var location = new TransportMessage { Location = payloadBlob.FullName };

          StorageProvider.PutBlob(payloadBlob, compressedStream);

          using (var locationStream = SerializationUtils.Serialize(location))
            return new CloudQueueMessage(StreamUtils.StreamToByteArray(locationStream, UncompressedPrefix));
        }
        finally
        {
          if (compressedStream != null)
            compressedStream.Dispose();
        }
      }
    }

    public virtual TransportMessage FromCloudQueueMessage(CloudQueueMessage message)
    {
      var messageBytes = message.AsBytes;

      var isCompressed = IsCompressed(messageBytes);

      // The stream starts after the prefix byte, so deserialization sees only the payload.
      using (var initial = StreamUtils.ByteArrayToStream(messageBytes, CompressionPrefixLength, -1))
      {
        if (isCompressed)
        {
          using (var inflatedStream = CompressionUtils.InflateStream(initial))
            return SerializationUtils.Deserialize<TransportMessage>(inflatedStream);
        }

        var initialMessage = SerializationUtils.Deserialize<TransportMessage>(initial);

        // No Location means the plain form; otherwise the blob is inflated and its Body is copied
        // over, leaving Location set for Cleanup.
        if (initialMessage.Location == null)
          return initialMessage;
        
        using (var blobStream = StorageProvider.GetBlob((BlobName.Parse<MessagePayloadBlobName>(initialMessage.Location))))
        using (var inflatedStream = CompressionUtils.InflateStream(blobStream))
        {
          initialMessage.Body = SerializationUtils.Deserialize<TransportMessage>(inflatedStream).Body;
          
          return initialMessage;
        }
      }
    }

    /// <summary>
    /// Errors, including a failed delete, are logged and swallowed, so the transport's
    /// DeleteMessage can finish clearing the context.
    /// </summary>
    public virtual void Cleanup(TransportMessage message)
    {
      try
      {
        if (message.Location != null)
          StorageProvider.DeleteBlob(BlobName.Parse<MessagePayloadBlobName>(message.Location));
      }
      catch (Exception ex)
      {
        Log.ErrorException(string.Empty, ex);
      }
    }

    /// <summary>
    /// Only the first byte is checked; the plain and location forms share the other prefix.
    /// </summary>
    protected static bool IsCompressed(byte[] bytes)
    { return bytes[0] == CompressedSignature; }
  }
}
