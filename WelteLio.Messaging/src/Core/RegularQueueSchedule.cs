/*
 * Idle back-off for queue polling: each empty poll sleeps longer, from InitialPollInterval up by
 * PollIntervalIncrement to MaximumWaitTimeWhenIdle, and a received message resets the wait.
 */
using System;
using System.Threading;
using WelteLio.Scheduler;

namespace WelteLio.Messaging.Core
{
  public class RegularQueueSchedule : ILorrafenSchedule, IQueueSchedule
  {
    public RegularQueueSchedule()
    {
      InitialPollInterval = TimeSpan.FromSeconds(30);
      PollIntervalIncrement = TimeSpan.FromSeconds(10);
      MaximumWaitTimeWhenIdle = TimeSpan.FromSeconds(60);
    }

    public TimeSpan PollIntervalIncrement { get; set; }
    public TimeSpan InitialPollInterval { get; set; }
    public TimeSpan MaximumWaitTimeWhenIdle { get; set; }

    protected TimeSpan TimeToDelayNextPeek { get; set; }

    public DateTime OnStarting(string scheduleName)
    { return DateTime.MinValue; }

    public void OnMessageReceived()
    { TimeToDelayNextPeek = TimeSpan.Zero; }

    /// <summary>
    /// With the defaults, consecutive idle calls sleep 30, 40, 50, 60 and 60 s; the thread sleeps
    /// here itself and then returns DateTime.MinValue rather than a wake time.
    /// </summary>
    public DateTime DelayUntilNextTime()
    {
      if (TimeToDelayNextPeek == TimeSpan.Zero)
        TimeToDelayNextPeek = InitialPollInterval;
      else if (TimeToDelayNextPeek < MaximumWaitTimeWhenIdle)
        TimeToDelayNextPeek += PollIntervalIncrement;

      // Clamps when the increment overshoots; for example, 50 s plus a 25 s increment gives 60 s,
      // not 75.
      if (TimeToDelayNextPeek > MaximumWaitTimeWhenIdle)
        TimeToDelayNextPeek = MaximumWaitTimeWhenIdle;

      Thread.Sleep(TimeToDelayNextPeek);

      return DateTime.MinValue;
    }
  }
}
