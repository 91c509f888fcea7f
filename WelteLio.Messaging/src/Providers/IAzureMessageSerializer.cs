/*
 * Converts transport messages to and from Azure storage queue messages for a named queue, and
 * cleans up after a message.
 */
using WelteLio.Messaging.Core;
using Microsoft.WindowsAzure.StorageClient;

namespace WelteLio.Messaging.Providers
{
    public interface IAzureMessageSerializer
    {
        CloudQueueMessage ToCloudQueueMessage(TransportMessage message, string forQueueName);
		TransportMessage FromCloudQueueMessage(CloudQueueMessage message);
        void Cleanup(TransportMessage message);
    }
}
