/*
 * Names payload blobs in the "message-payload" container by queue name, then by id.
 */
using WelteLio.Storage;

namespace WelteLio.Messaging.Providers
{
  public class MessagePayloadBlobName : BlobName
  {
    public MessagePayloadBlobName()
    { ContainerName = "message-payload"; }

    [BlobNamePart(0)]
    public string QueueName { get; set; }

    [BlobNamePart(1)]
    public string Id { get; set; }
  }
}
