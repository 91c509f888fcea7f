/*
 * A table range that selects entities whose PartitionKey equals one value. The factories wrap a
 * single range taken from a parent entity's PartitionKey, from its RowKey or from a given string.
 * ApplyRange adds the matching Where clause to a BackupEntity query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;
using Newtonsoft.Json;

namespace WelteLio.Backup
{
  [Serializable]
  public class PartitionKeyExactMatchRange : ITableRange
  {
    public string PartitionKey { get; private set; }

    [JsonConstructor]
    public PartitionKeyExactMatchRange(string partitionKey)
    {
      PartitionKey = partitionKey;
    }

    public static IEnumerable<ITableRange> FromPartitionKeyOfParent(BackupEntity parent)
    {
      return new[] { new PartitionKeyExactMatchRange(parent.PartitionKey) };
    }

    public static IEnumerable<ITableRange> FromRowKeyOfParent(BackupEntity parent)
    {
      return new[] { new PartitionKeyExactMatchRange(parent.RowKey) };
    }

    public static IEnumerable<ITableRange> FromPartitionKeyValue(string partitionKey)
    {
      return new[] { new PartitionKeyExactMatchRange(partitionKey) };
    }

    public IQueryable ApplyRange(IQueryable input)
    {
      // The input must be a BackupEntity query, or the cast throws InvalidCastException.
      var backupEntities = (IQueryable<BackupEntity>) input;
      // A null, empty or whitespace key adds no filter, so the whole table is returned.
      if (!string.IsNullOrWhiteSpace(PartitionKey))
      {
        backupEntities = backupEntities.Where(entity => entity.PartitionKey == PartitionKey);
      }
      return backupEntities;
    }

    public override string ToString()
    {
      // A null key prints as "null". Values are URL-encoded, so "a b" becomes "a+b".
      return HttpUtility.UrlEncode(PartitionKey ?? "null");
    }
  }
}
