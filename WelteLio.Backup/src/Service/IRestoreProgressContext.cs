/*
 * Context exposing the restore job rows used by RestoreProgress, with the shared save and modify
 * operations.
 */
using System;
using System.Data.Entity;
using WelteLio.Storage;

namespace WelteLio.Backup.Service
{
    public interface IRestoreProgressContext : ISimpleContextBase, IDisposable
    {
        IDbSet<RestoreProgressRecordEntity> RestoreProgressRecords { get; set; }
    }
}
