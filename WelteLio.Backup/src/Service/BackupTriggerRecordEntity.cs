/*
 * Storage entity for trigger rows, mapped to the BackupTriggerRecords table. The configuration
 * name and the trigger time go to the SimpleEntity base as its two keys. The remaining properties
 * carry the backup id, the destination container, the job count and the final outcome.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Service
{
    [Table("BackupTriggerRecords")]
    public class BackupTriggerRecordEntity : SimpleEntity
    {
        /// <summary>
        /// Needed so the table context can materialize rows. Code that creates new rows should pass
        /// keys through the other constructor.
        /// </summary>
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public BackupTriggerRecordEntity()
        {
        }

        /// <summary>
        /// The "o" round-trip format writes the time as ISO 8601 text with fractional seconds and
        /// kind information.
        /// </summary>
        public BackupTriggerRecordEntity(string configuration, DateTime triggeredAt)
            : base(configuration, triggeredAt.ToString("o"))
        {
        }

        public string BackupId { get; set; }
        public string BackupContainer { get; set; }
        /// <summary>
        /// Number of job progress records the trigger queued. It stays zero until the send
        /// succeeds.
        /// </summary>
        public int ProgressRecordsNumber { get; set; }
        /// <summary>
        /// Completed and Successful stay null until the progress monitor sees the backup end.
        /// </summary>
        public DateTime? Completed { get; set; }
        public bool? Successful { get; set; }
    }
}
