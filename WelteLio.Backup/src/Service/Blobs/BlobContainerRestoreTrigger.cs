/*
 * Starts a blob restore. One restore id is shared by all containers, and each container gets a
 * RestoreProgress record and a message carrying that record's RowKey as JobId. Messages go out in
 * one Send call, only after every record exists. On any failure, each record created so far is
 * marked failed and DontBotherAgainException is thrown with the cause inside.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Resources;
using WelteLio.Messaging;

namespace WelteLio.Backup.Service.Blobs
{
  public static class BlobContainerRestoreTrigger
  {
    public static void Trigger(string baseContainerName, DateTime initiated, int maxDegreeOfParallelism, IBus bus, params string[] originalContainerNames)
    {
      var busMessages = new List<IMessage>();
      var restores = new List<RestoreProgress>();

      try
      {
        string restoreId = RestoreProgress.NewRestoreId(BackupObjectType.Blob, initiated);
        var index = 0;
        RestoreProgress.CreateTablesIfNotExist();
        foreach (string originalContainerName in originalContainerNames)
        {
          // Job indexes start at 1, so three containers get 1, 2 and 3.
          var restore = RestoreProgress.Create(restoreId, ++index, initiated, baseContainerName, originalContainerName);
          restores.Add(restore);
          busMessages.Add(new BlobContainerRestoreMessage
                          {
                            RestoreId = restoreId,
                            JobId = restore.Entity.RowKey,
                            BaseContainerName = baseContainerName,
                            OriginalContainerName = originalContainerName,
                            MaxDegreeOfParallelism = maxDegreeOfParallelism
                          });
        }
        // With no container names, an empty message array is sent.
        bus.Send(busMessages.ToArray());
      }
      catch(Exception ex)
      {
        try
        {
          foreach (var restore in restores)
            restore.Failed(Text.failed_initialize_restore);
        }
        finally
        {
          // Thrown from finally, so it also replaces any exception raised while marking records
          // failed.
          throw new DontBotherAgainException(Text.failed_initialize_restore, ex);
        }
      }
    }
  }
}
