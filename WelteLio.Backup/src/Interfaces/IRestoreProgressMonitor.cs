/*
 * Restore counterpart of IBackupProgressMonitor, run with a restore id instead of a trigger
 * record.
 */
namespace WelteLio.Backup.Interfaces
{
    public interface IRestoreProgressMonitor
    {
        MonitoringResults Run(string restoreId);
    }
}
