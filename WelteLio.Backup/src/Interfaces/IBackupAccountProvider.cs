/*
 * Gives backup code the storage account to work against and creates the buffer that blocks are
 * assembled in.
 */
using Microsoft.WindowsAzure;

namespace WelteLio.Backup.Interfaces
{
    public interface IBackupAccountProvider
    {
        CloudStorageAccount GetStorageAccount();

        IBuffer CreateBuffer();
    }
}
