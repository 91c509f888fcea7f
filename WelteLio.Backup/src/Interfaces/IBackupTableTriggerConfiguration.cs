/*
 * Describes a table backup trigger: its backup type, a destination container name and the settings
 * for each table.
 */
using System.Collections.Generic;
using WelteLio.Backup.Service;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupTableTriggerConfiguration
    {
        BackupType BackupType { get; }

        string FixedDestinationContainerName { get; }

        IEnumerable<ITableBackupTableConfiguration> BackupTables { get; }
    }
}
