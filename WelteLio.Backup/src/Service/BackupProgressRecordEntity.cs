/*
 * Table row for one backup job, stored in "BackupProgressRecords" under a backup id and a job id.
 * A null Started, Completed or Successful means the job has not reached that stage.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Service
{
    [Table("BackupProgressRecords")]
    public class BackupProgressRecordEntity : SimpleEntity
    {
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public BackupProgressRecordEntity()
        {
        }

        /// <summary>
        /// The backup id and job id are handed to the SimpleEntity base as the row's keys.
        /// </summary>
        public BackupProgressRecordEntity(string backupId, string jobId)
            : base(backupId, jobId)
        {
        }

        public string ContainerName { get; set; }
        public string Name { get; set; }
        public DateTime Initiated { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Completed { get; set; }
        public bool? Successful { get; set; }
        public string FailureReason { get; set; }
    }
}
