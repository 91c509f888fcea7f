/*
 * Each trigger run sends one new T through a fresh BusClient; the action is shared by all triggers
 * of the same T.
 */
using System;
using WelteLio.Messaging;
using WelteLio.Scheduler;

namespace WelteLio.Messaging
{
  public class ScheduledMessageTrigger<T> : ScheduledActionTrigger where T : IMessage, new()
  {
    static Action TriggerBusAction = () => new BusClient().Send(new IMessage[] { new T() }); 

    public ScheduledMessageTrigger(string name) : base(name, TriggerBusAction)
    {
    }
  }
}
