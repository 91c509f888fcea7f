/*
 * Table entity in "RestoreProgressRecords" that tracks one restore job. It is keyed by the restore
 * id and job id passed to the base, and holds the container, name, start and end times, and
 * outcome.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Service
{
    [Table("RestoreProgressRecords")]
    public class RestoreProgressRecordEntity : SimpleEntity
    {
        [Obsolete("This constructor should not be used. It is left public for compatibility with TableServiceContext only. Use parametrised constructor instead")]
        public RestoreProgressRecordEntity()
        {
        }

        public RestoreProgressRecordEntity(string restoreId, string jobId)
            : base(restoreId, jobId)
        {
        }

        public string ContainerName { get; set; }

        public string Name { get; set; }

        public DateTime Initiated { get; set; }

        /// <summary>
        /// Started, Completed and Successful stay null until they are set, which is how an
        /// unfinished step can be told apart from a failed one.
        /// </summary>
        public DateTime? Started { get; set; }

        public DateTime? Completed { get; set; }

        public bool? Successful { get; set; }

        public string FailureReason { get; set; }
    }
}
