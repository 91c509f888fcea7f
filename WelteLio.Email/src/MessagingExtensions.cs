/*
 * Adds IBus methods that store an email and then queue a message carrying only its id, plus
 * notifications for success and failure, at three urgency levels.
 */
using WelteLio.Email.EmailMessage;
using WelteLio.Email.QueueMessaging;
using WelteLio.Email.Utils;
using WelteLio.Messaging;

namespace WelteLio.Email
{

	public static class MessagingExtensions
	{
		public static void SendNewImmediateEmail(this IBus bus, LorrafenEmail email, IEmailDeliveryNotificationMessage onSuccess, IEmailDeliveryNotificationMessage onFailure)
		{
			// Writing before sending matters: the queued message holds just the id, so the
			// consumer must find the email already stored.
			EmailProvidersFactory.Factory.EmailPersistence.Write(email);
			bus.Send(new SendEmailMessage()
			{
				EmailId = email.Id,
				MessageOnSuccess = onSuccess,
				MessageOnFailure = onFailure
			});
		}

		/// <summary>
		/// Same flow with a delayed message; hourDelay defaults to 1 here and to 12 in
		/// SendNewVeryLazyEmail.
		/// </summary>
		public static void SendNewLazyEmail(this IBus bus, LorrafenEmail email, IEmailDeliveryNotificationMessage onSuccess, IEmailDeliveryNotificationMessage onFailure, int hourDelay = 1)
		{
			EmailProvidersFactory.Factory.EmailPersistence.Write(email);
			bus.Send(new SendLazyEmailMessage(hourDelay)
			{
				EmailId = email.Id,
				MessageOnSuccess = onSuccess,
				MessageOnFailure = onFailure
			});
		}

		public static void SendNewVeryLazyEmail(this IBus bus, LorrafenEmail email, IEmailDeliveryNotificationMessage onSuccess, IEmailDeliveryNotificationMessage onFailure, int hourDelay = 12)
		{
			EmailProvidersFactory.Factory.EmailPersistence.Write(email);
			bus.Send(new SendVeryLazyEmailMessage(hourDelay)
			{
				EmailId = email.Id,
				MessageOnSuccess = onSuccess,
				MessageOnFailure = onFailure
			});
		}

	}
}
