/*
 * Contract for backup monitors, which DefaultBackupServiceFactory builds through a public
 * parameterless constructor.
 */
using WelteLio.Backup.Service;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupProgressMonitor
    {
        MonitoringResults Run(BackupTriggerRecord triggerRecord);
    }
}
