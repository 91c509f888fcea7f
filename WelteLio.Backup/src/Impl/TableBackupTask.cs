/*
 * Pairs a table backup with the function that maps a parent entity to this table's ranges to back
 * up.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Impl
{
    public class TableBackupTask
    {
        public TableBackup TableBackup { get; set; }
        public Func<BackupEntity, IEnumerable<ITableRange>> GetRanges { get; set; }
    }
}
