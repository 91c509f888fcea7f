/*
 * Context exposing the backup job progress rows, plus the shared save and modify operations.
 */
using System;
using System.Data.Entity;
using WelteLio.Storage;

namespace WelteLio.Backup.Service
{
    public interface IBackupProgressContext : ISimpleContextBase, IDisposable
    {
        IDbSet<BackupProgressRecordEntity> BackupProgressRecords { get; set; }
    }
}
