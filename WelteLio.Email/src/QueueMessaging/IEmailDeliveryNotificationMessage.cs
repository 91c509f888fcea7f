/*
 * Queue message contract whose implementations receive an email's details through
 * InjectEmailDetails.
 */
using WelteLio.Email.EmailMessage;
using WelteLio.Messaging;

namespace WelteLio.Email.QueueMessaging
{
	public interface IEmailDeliveryNotificationMessage : IMessage
	{
		void InjectEmailDetails( LorrafenEmail email );
	}
}
