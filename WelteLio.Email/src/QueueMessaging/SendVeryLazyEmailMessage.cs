/*
 * Asks for an email send on the very lazy queue, stamped with a UTC time hourDelay hours after
 * construction (twelve by default) and an originally very lazy mode.
 */
using System;

namespace WelteLio.Email.QueueMessaging
{
	[Serializable]
	[WelteLio.Messaging.QueueName(EmailRelayQueues.VeryLazyQueue)]
	public class SendVeryLazyEmailMessage : SendEmailMessage
	{
		public DateTime NotEarlierThan { get; set; }
		public LazyMessageMode Mode { get; set; }

		public SendVeryLazyEmailMessage() : this(12) { }

		public SendVeryLazyEmailMessage(int hourDelay)
		{
			this.Mode = LazyMessageMode.OriginalyVeryLazy;
			// Fixed at construction in UTC: built at 08:00 with 12 gives 20:00.
			NotEarlierThan = DateTime.UtcNow.AddHours(hourDelay);
		}
	}
}
