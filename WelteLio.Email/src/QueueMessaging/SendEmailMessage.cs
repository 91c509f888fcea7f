/*
 * Queue message sent to the immediate relay queue, identifying the stored email by id and carrying
 * delivery notifications.
 */
using System;
using WelteLio.Email.EmailMessage;
using WelteLio.Messaging;

namespace WelteLio.Email.QueueMessaging
{
	[Serializable]
	[QueueName(EmailRelayQueues.ImmediateQueue)]
	public class SendEmailMessage : MessageBase
	{
		public LorrafenEmailId EmailId { get; set; }
		public IEmailDeliveryNotificationMessage MessageOnSuccess { get; set; }
		public IEmailDeliveryNotificationMessage MessageOnFailure { get; set; }
	}
}
