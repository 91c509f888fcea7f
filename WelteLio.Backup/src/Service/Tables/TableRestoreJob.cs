/*
 * Names a table to restore and how many workers may restore it in parallel.
 */
namespace WelteLio.Backup.Service.Tables
{
    public class TableRestoreJob
    {
        public string TableName { get; set; }
        public int MaxDegreeOfParallelism { get; set; }
    }
}
