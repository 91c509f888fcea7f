/*
 * Asks for an email send on the lazy queue, stamped with a UTC time hourDelay hours after
 * construction and an originally lazy mode.
 */
using System;
using WelteLio.Utils;

namespace WelteLio.Email.QueueMessaging
{
	[Serializable]
	[WelteLio.Messaging.QueueName(EmailRelayQueues.LazyQueue)]
	public class SendLazyEmailMessage : SendEmailMessage
	{
		public DateTime NotEarlierThan { get; set; }
		public LazyMessageMode Mode { get; set; }


		public SendLazyEmailMessage() : this(1) { }
		/// <summary>
		/// A negative hourDelay gives a time already in the past.
		/// </summary>
		public SendLazyEmailMessage(int hourDelay)
		{
			this.Mode = LazyMessageMode.OriginalyLazy;
			// Fixed at construction in UTC: built at 08:00 with 1 gives 09:00.
			NotEarlierThan = DateTime.UtcNow.AddHours(hourDelay);
		}
	}
}
