/*
 * Its enum name starts restore ids built by RestoreProgress.NewRestoreId.
 */
namespace WelteLio.Backup.Service
{
    public enum BackupObjectType
    {
        Table,
        Blob,
    }
}
