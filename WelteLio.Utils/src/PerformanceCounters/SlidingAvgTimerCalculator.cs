/*
 * Keeps the most recent tick samples, up to SampleSize of them, and returns their average divided
 * by Denominator. The lock makes concurrent updates run one at a time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WelteLio.Utils.PerformanceCounters
{
    public class SlidingAvgTimerCalculator
    {
        public int SampleSize { get; private set; }
        public long Denominator { get; private set; }
        private LinkedList<long> Samples { get; set; }

        private object Locker {get; set;}

        public SlidingAvgTimerCalculator(int sampleSize, long denominator = 0)
        {
            Locker = new object();
            Samples = new LinkedList<long>();
            SampleSize =  sampleSize <= 1 ? 1 : sampleSize;
            // By default the denominator is Stopwatch ticks per millisecond, so averages come out
            // in whole milliseconds.
            Denominator = denominator <= 0 ? Stopwatch.Frequency/1000 : denominator;
        }

        public long Update(long nextTicks)
        {
            lock (Locker)
            {
                Samples.AddLast(nextTicks);
                if (Samples.Count > SampleSize)
                    Samples.RemoveFirst();

                // With a frequency of 10,000,000 the denominator is 10,000. Samples of 20,000 and
                // 45,000 ticks give 65,000/2 = 32,500, then 3 after integer division.
                return Samples.Sum()/Samples.Count/Denominator;
            }
        }
    }
}
