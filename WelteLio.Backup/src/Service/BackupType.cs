/*
 * Chooses how TableBackupTrigger names the destination container and whether that container is
 * cleared first.
 */
namespace WelteLio.Backup.Service
{
    public enum BackupType
    {
        AdHoc,
        RollingWeekDay,
        Daily
    }
}
