/*
 * Starts a blob container backup for each trigger message. It passes the message's configuration,
 * since-time and the bus to BlobContainerBackupTrigger, using the current UTC time as the
 * initiated time.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Blobs
{
    public class BlobContainerBackupTriggerMessageHandler : IMessageHandler<BlobContainerBackupTriggerMessage>
    {
        public IBus Bus { get; private set; }

        public BlobContainerBackupTriggerMessageHandler(IBus bus)
        {
            this.Bus = bus;
        }

        public void Handle(BlobContainerBackupTriggerMessage message)
        {
            BlobContainerBackupTrigger.Trigger(message.BackupConfiguration, GetInitiatedTime(), message.OnlyIfModifiedSince, Bus);
        }

        /// <summary>
        /// Subclasses can override this to supply a different initiated time.
        /// </summary>
        protected virtual DateTime GetInitiatedTime()
        {
            return DateTime.UtcNow;
        }
    }
}
