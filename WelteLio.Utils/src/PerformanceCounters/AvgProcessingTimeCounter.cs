/*
 * Times one operation from construction until the first Update or Dispose and feeds the elapsed
 * Stopwatch ticks into sliding-average calculators. Each resulting average is written to its
 * performance counter. The total calculator and counter pair is optional. If either of them is
 * null, only the per-instance average is updated.
 */
using System;
using System.Diagnostics;

namespace WelteLio.Utils.PerformanceCounters
{
    public class AvgProcessingTimeCounter : IDisposable
    {
        private PerformanceCounter AverageTimer { get; set; }
        private SlidingAvgTimerCalculator AverageCalculator { get; set; }
        private SlidingAvgTimerCalculator TotalAverageCalculator { get; set; }
        private PerformanceCounter TotalAverageTimer { get; set; }

        private Stopwatch Stopwatch { get; set; }

        public AvgProcessingTimeCounter(SlidingAvgTimerCalculator averageCalculator, PerformanceCounter averageTimer,
            SlidingAvgTimerCalculator totalAverageCalculator, PerformanceCounter totalAverageTimer)
        {
            AverageCalculator = averageCalculator;
            AverageTimer = averageTimer;
            TotalAverageCalculator = totalAverageCalculator;
            TotalAverageTimer = totalAverageTimer;
            Stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Disposing records the measurement, so a using block times its body. Call Discard before
        /// disposal to drop the measurement instead.
        /// </summary>
        public void Dispose()
        {
            Update();
        }

        public void Discard()
        {
            Stopwatch = null;
        }

        public void Update()
        {
            if (Stopwatch == null)
                return;

            var ticks = Stopwatch.ElapsedTicks;
            Stopwatch.Stop();
            // Clearing the stopwatch makes any later Update, Dispose or Discard call do nothing,
            // so each instance reports at most once.
            Stopwatch = null;
                
            AverageTimer.RawValue = AverageCalculator.Update(ticks);
            if (TotalAverageTimer == null || TotalAverageCalculator == null)
                return;

            TotalAverageTimer.RawValue = TotalAverageCalculator.Update(ticks);
        }
    }
}
