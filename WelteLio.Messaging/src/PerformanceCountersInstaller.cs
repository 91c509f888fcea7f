/*
 * Defines the "WelteLio Queues" multi-instance performance counter category with six 32-bit
 * counters and opens writable instances of them. It is exported through MEF as an IAzureInstaller.
 * Install rebuilds the category from scratch, while CreateCustomCounters(false) leaves an existing
 * category untouched. The counter names are public constants, so callers can open instances by
 * name.
 */
using System;
using System.Diagnostics;
using WelteLio.Messaging.Resources;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Messaging
{
  using System.ComponentModel.Composition;

  [Export(typeof(IAzureInstaller))]
  public class PerformanceCountersInstaller : IAzureInstaller
  {
    public const string Category = "WelteLio Queues";
    public const string QueueReads = "# queue reads";
    public const string ProcessedMessages = "# processed messages";
    public const string SkippedMessages = "# skipped messages";
    public const string FailedMessages = "# failed messages";
    public const string MessageRatePerHour = "# rate messages per hour";
    public const string AvgProcessingTime = "message avg. processing time (milliseconds)";

    private static readonly Logger Log = LogHelper.GetCurrentAssemblyLogger();

    public void Install()
    { CreateCustomCounters(true); }

    /// <summary>
    /// "_Total" is only an instance name here; this class does no aggregation across instances.
    /// </summary>
    public static PerformanceCounter CreateTotalInstance(string counterName)
    { return CreateInstance(counterName, "_Total"); }

    public static PerformanceCounter CreateInstance(string counterName, string instanceName)
    {
      // Any failure, such as a missing category, is logged and turned into null, so callers must
      // check the result before using the counter.
      try
      {
        return new PerformanceCounter(Category, counterName, instanceName, false);
      }
      catch(Exception ex)
      {
        Log.ErrorException(String.Format(Text.failed_create_counter_instance, counterName, instanceName), ex);
        return null;
      }
    }

    public static void CreateCustomCounters(bool deleteIfExists)
    {
      // Deleting first makes the next check false, so the category is recreated with the current
      // counter list.
      if (deleteIfExists && PerformanceCounterCategory.Exists(Category))
        PerformanceCounterCategory.Delete(Category);

      // Without deletion, an existing category is kept as it is, even if its counters differ from
      // the list below.
      if (PerformanceCounterCategory.Exists(Category))
        return;

      var performanceCounterSet = new CounterCreationDataCollection
   {
     new CounterCreationData
     {
       CounterName = QueueReads,
       CounterHelp = "Total number of reads from a queue since last start",
       CounterType = PerformanceCounterType.NumberOfItems32
     },
     new CounterCreationData
     {
       CounterName = ProcessedMessages,
       CounterHelp = "Total number of processed messages since last start",
       CounterType = PerformanceCounterType.NumberOfItems32
     },
     new CounterCreationData
     {
       CounterName = SkippedMessages,
       CounterHelp = "Total number of skipped messages (messages that will be processed next time) since last start",
       CounterType = PerformanceCounterType.NumberOfItems32
     },
     new CounterCreationData
     {
       CounterName = FailedMessages,
       CounterHelp = "Total number of failed messages since last start",
       CounterType = PerformanceCounterType.NumberOfItems32
     },
     new CounterCreationData
     {
       CounterName = MessageRatePerHour,
       CounterHelp = "Elapsed N/t(h) rate of messages reads per hour",
       CounterType = PerformanceCounterType.NumberOfItems32
     },
     new CounterCreationData
     {
       CounterName = AvgProcessingTime,
       CounterHelp = "Average message processing time of a message in milliseconds",
       CounterType = PerformanceCounterType.NumberOfItems32
     }
   };

      // MultiInstance lets several named instances, such as "_Total", exist side by side for each
      // counter.
      PerformanceCounterCategory.Create(Category, "Counters that tracks queue performace", PerformanceCounterCategoryType.MultiInstance, performanceCounterSet);
    }
  }
}
