/*
 * Blob name for a table backup: a category, a table and a range, ordered by their BlobNamePart
 * indices 0 to 2 inside the given container.
 */
using WelteLio.Storage;

namespace WelteLio.Backup
{
    public class TableBackupBlobName : BlobName
    {
        [BlobNamePart(0)]
        public string BackupCategory { get; set; }

        [BlobNamePart(1)]
        public string TableName { get; set; }

        [BlobNamePart(2)]
        public string Range { get; set; }

        public TableBackupBlobName(string container)
        {
            ContainerName = container;
        }
    }
}
