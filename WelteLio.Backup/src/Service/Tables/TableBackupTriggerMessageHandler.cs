/*
 * Starts a table backup for each trigger message at the current UTC time. It passes on the
 * since-time and whether that time is applied as a query filter.
 */
using System;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Tables
{
    public class TableBackupTriggerMessageHandler : IMessageHandler<TableBackupTriggerMessage>
    {
        public IBus Bus { get; private set; }

        public TableBackupTriggerMessageHandler(IBus bus)
        {
            this.Bus = bus;
        }

        public void Handle(TableBackupTriggerMessage message)
        {
            TableBackupTrigger.Trigger(message.BackupConfiguration, GetInitiatedTime(), message.OnlyIfModifiedSince, message.UseFilterForIfModifiedSince, Bus);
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
