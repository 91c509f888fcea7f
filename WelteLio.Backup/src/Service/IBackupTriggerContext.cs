/*
 * Context exposing the trigger rows used by BackupTriggerRecord, with the shared save and modify
 * operations.
 */
using System;
using System.Data.Entity;
using WelteLio.Storage;

namespace WelteLio.Backup.Service
{
    public interface IBackupTriggerContext : ISimpleContextBase, IDisposable
    {
        IDbSet<BackupTriggerRecordEntity> BackupTriggerRecords { get; set; }
    }
}
