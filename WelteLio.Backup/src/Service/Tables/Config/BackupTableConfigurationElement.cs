/*
 * Configuration element for one table's backup: the table name, a ranges setting, block limits,
 * jobs per table and parallelism. CreateJobs turns the ranges setting into partition-key ranges
 * and splits them into TableBackupJob objects. Every job carries the same settings but its own
 * slice of the ranges.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using WelteLio.Backup.Impl;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Service.Tables.Config
{
  public class BackupTableConfigurationElement : ConfigurationElement
  {
    private const string TableProperty = "table";
    private const string MaxBlocksInBlobsProperty = "maxBlocksInBlobs";
    private const string MaxBlockSizeProperty = "maxBlockSize";
    private const string RangesProperty = "ranges";
    private const string JobsPerTableProperty = "jobsPerTable";
    private const string MaxDegreeOfParallelismProperty = "maxDegreeOfParallelism";

    [ConfigurationProperty(TableProperty, IsRequired = true, IsKey = true)]
    public string Table
    {
      get { return (string) this[TableProperty]; }
      set { this[TableProperty] = value; }
    }

    [ConfigurationProperty(MaxBlocksInBlobsProperty, DefaultValue = Blob.DefaultMaxBlocksInBlobs, IsRequired = false)]
    public int MaxBlocksInBlobs
    {
      get { return (int) this[MaxBlocksInBlobsProperty]; }
      set { this[MaxBlocksInBlobsProperty] = value; }
    }

    [ConfigurationProperty(MaxBlockSizeProperty, DefaultValue = Block.DefaultMaxBlockSize, IsRequired = false)]
    public int MaxBlockSize
    {
      get { return (int) this[MaxBlockSizeProperty]; }
      set { this[MaxBlockSizeProperty] = value; }
    }

    [ConfigurationProperty(RangesProperty, IsRequired = true)]
    public string Ranges
    {
      get { return (string) this[RangesProperty]; }
      set { this[RangesProperty] = value; }
    }

    [ConfigurationProperty(JobsPerTableProperty, DefaultValue = 1, IsRequired = false)]
    public int JobsPerTable
    {
      get { return (int) this[JobsPerTableProperty]; }
      set { this[JobsPerTableProperty] = value; }
    }

    [ConfigurationProperty(MaxDegreeOfParallelismProperty, IsRequired = false, DefaultValue = 1)]
    public int MaxDegreeOfParallelism
    {
      get { return (int) this[MaxDegreeOfParallelismProperty]; }
      set { this[MaxDegreeOfParallelismProperty] = value; }
    }

    public IList<TableBackupJob> CreateJobs(DateTime? onlyIfModifiedSince)
    {
      var taskList = new List<TableBackupJob>();

      var ranges = CreateRanges(onlyIfModifiedSince);
      // When no ranges come back, no jobs are created.
      if (ranges == null || ranges.Count == 0)
        return taskList;

      taskList.AddRange(
        from jobRange in SplitRanges(ranges, Math.Min(ranges.Count, JobsPerTable))
        select new TableBackupJob
               {
                 TableName = Table,
                 MaxBlocksInBlobs = MaxBlocksInBlobs,
                 MaxBlockSize = MaxBlockSize,
                 MaxDegreeOfParallelism = MaxDegreeOfParallelism,
                 Ranges = jobRange
               }
        );
      return taskList;
    }

    private IList<ITableRange> CreateRanges(DateTime? onlyIfModifiedSince)
    {
      // "@16", "@32" and "@64" select predefined GUID range sets. Any other value is read as a
      // ';'-separated key list.
      switch (Ranges)
      {
        case "@16":
          return PartitionKeyRange.FromKeyRange(PartitionKeyRange.GuidRanges16, onlyIfModifiedSince, null);
        case "@32":
          return PartitionKeyRange.FromKeyRange(PartitionKeyRange.GuidRanges32, onlyIfModifiedSince, null);
        case "@64":
          return PartitionKeyRange.FromKeyRange(PartitionKeyRange.GuidRanges64, onlyIfModifiedSince, null);
      }
      string[] keyRangesArray = Ranges.Split(';');
      return PartitionKeyRange.FromKeyRange(keyRangesArray, onlyIfModifiedSince, null);
    }

    private static IEnumerable<IList<ITableRange>> SplitRanges(IList<ITableRange> ranges, int jobCount)
    {
      var jobRanges = new List<IList<ITableRange>>();
      // Integer division sends the remainder into an extra job. For 10 ranges and 3 jobs,
      // rangesPerJob is 3 and the groups are 3, 3, 3 and 1, giving four jobs.
      int rangesPerJob = ranges.Count/jobCount;
      // i advances only inside the inner loop, and each outer pass starts a new job list.
      for (int i = 0; i < ranges.Count; )
      {
        var jobList = new List<ITableRange>();
        jobRanges.Add(jobList);
        for (int j = 0; j < rangesPerJob && i < ranges.Count; j++)
          jobList.Add(ranges[i++]);
      }
      return jobRanges;
    }
  }
}
