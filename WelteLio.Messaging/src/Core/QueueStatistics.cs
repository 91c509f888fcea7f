/*
 * Counts reads, read messages, skipped and failed messages, and processing time, and writes them
 * to performance counters. Each per-queue counter has a total instance beside it. QueueService
 * calls OnGettingMessage before each read, OnReadMessage for each message it gets, and
 * OnSkippingMessage or OnFailingMessage depending on the outcome. The total message count and a
 * 30-sample timing calculator are static and shared by all queues, while each instance keeps its
 * own count and a 10-sample calculator. Any counter that comes back null is skipped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using WelteLio.Utils.PerformanceCounters;

namespace WelteLio.Messaging.Core
{
    public class QueueStatistics
    {
        /// <summary>
        /// Static, so it is shared by every queue's statistics; all changes go through Interlocked.
        /// </summary>
        private static long _totalMessagesProcessed;

        private long _messagesProcessed;

        public QueueStatistics(string queueName)
        {
            // Averages over 10 samples and is passed Stopwatch ticks per millisecond.
            ProcessingTimeCalculator = new SlidingAvgTimerCalculator(10, Stopwatch.Frequency / 1000);
            MessageRatePerHour = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.MessageRatePerHour, queueName);
            TotalMessageRatePerHour = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.MessageRatePerHour);
            AvgProcessingTime = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.AvgProcessingTime, queueName);
            TotalAvgProcessingTime = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.AvgProcessingTime);
            QueueReads = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.QueueReads, queueName);
            TotalQueueReads = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.QueueReads);
            ProcessedMessages = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.ProcessedMessages, queueName);
            TotalProcessedMessages = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.ProcessedMessages);
            SkippedMessages = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.SkippedMessages, queueName);
            TotalSkippedMessages = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.SkippedMessages);
            FailedMessages = PerformanceCountersInstaller.CreateInstance(PerformanceCountersInstaller.FailedMessages, queueName);
            TotalFailedMessages = PerformanceCountersInstaller.CreateTotalInstance(PerformanceCountersInstaller.FailedMessages);
        }

        /// <summary>
        /// Static start time used for the hourly rates; it is compared with DateTime.UtcNow, so it
        /// must be in UTC.
        /// </summary>
        public static DateTime ServiceStartedAt { get; set; }

        
        /// <summary>
        /// The nested class's static constructor creates the shared 30-sample calculator the first
        /// time it is used.
        /// </summary>
        private static SlidingAvgTimerCalculator TotalProcessingTimeCalculator { get { return Nested.NestedProcessingTimeCalculator; } }

        private SlidingAvgTimerCalculator ProcessingTimeCalculator { get; set; }

        private PerformanceCounter MessageRatePerHour { get; set; }

        private PerformanceCounter TotalMessageRatePerHour { get; set; }

        private PerformanceCounter AvgProcessingTime { get; set; }

        private PerformanceCounter TotalAvgProcessingTime { get; set; }

        private PerformanceCounter QueueReads { get; set; }

        private PerformanceCounter TotalQueueReads { get; set; }

        private PerformanceCounter ProcessedMessages { get; set; }

        private PerformanceCounter TotalProcessedMessages { get; set; }

        private PerformanceCounter SkippedMessages { get; set; }

        private PerformanceCounter TotalSkippedMessages { get; set; }

        private PerformanceCounter FailedMessages { get; set; }

        private PerformanceCounter TotalFailedMessages { get; set; }

        public void OnReadMessage()
        {
            // These counters are raised when a message is read, before it is handled.
            Interlocked.Increment(ref _totalMessagesProcessed);
            Interlocked.Increment(ref _messagesProcessed);

            if (ProcessedMessages != null)
                ProcessedMessages.RawValue = _messagesProcessed;

            if (TotalProcessedMessages != null)
                TotalProcessedMessages.RawValue = _totalMessagesProcessed;

            var totalHoursSinceStartup = (DateTime.UtcNow - ServiceStartedAt).TotalHours;

            // Returns early when the start time is now or in the future, which avoids dividing by
            // zero or by a negative number of hours.
            if (totalHoursSinceStartup <= 0)
                return;

            if (MessageRatePerHour != null)
                MessageRatePerHour.RawValue = (long)(_messagesProcessed / totalHoursSinceStartup);

            if (TotalMessageRatePerHour != null)
                TotalMessageRatePerHour.RawValue = (long)(_totalMessagesProcessed / totalHoursSinceStartup);
        }

        public void OnSkippingMessage()
        {
            if (SkippedMessages != null)
                SkippedMessages.Increment();

            if (TotalSkippedMessages != null)
                TotalSkippedMessages.Increment();
        }

        public void OnFailingMessage()
        {
            if (FailedMessages != null)
                FailedMessages.Increment();

            if (TotalFailedMessages != null)
                TotalFailedMessages.Increment();
        }

        public AvgProcessingTimeCounter OnGettingMessage()
        {
            if (QueueReads != null)
                QueueReads.Increment();

            if (TotalQueueReads != null)
                TotalQueueReads.Increment();

            // The returned counter carries both the per-queue and the shared calculators with
            // their counters.
            return new AvgProcessingTimeCounter(ProcessingTimeCalculator, AvgProcessingTime, TotalProcessingTimeCalculator, TotalAvgProcessingTime);
        }

        static class Nested
        {
            internal static SlidingAvgTimerCalculator NestedProcessingTimeCalculator { get; private set; }

            static Nested()
            {
                NestedProcessingTimeCalculator = new SlidingAvgTimerCalculator(30, Stopwatch.Frequency / 1000);
            }
        }
    }
}
