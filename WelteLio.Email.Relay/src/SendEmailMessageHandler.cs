/*
 * Handles emails on the immediate queue: retryable SMTP failures are retried on this queue until
 * the dequeue threshold, and then the email is handed to the lazy queue.
 */
using System.Net.Mail;
using WelteLio.Email.QueueMessaging;
using WelteLio.Messaging;

namespace WelteLio.Email.Relay
{
    public class SendEmailMessageHandler: SendEmailMessageHandlerBase<SendEmailMessage>
    {
        public SendEmailMessageHandler(IBus bus) : base(bus)
        {
        }

        protected override void OnSmtpException(EmailMessage.LorrafenEmail email, SmtpException e)
        {
            // A non-retryable status code ends processing; the base class has already sent the
            // failure message.
            if (!CanTryLater(e))
                throw new DontBotherAgainException(string.Format(Resources.Text.FatalSmtpErrorUselesTryAgain, e.StatusCode), e);

            // Below the threshold, returning lets the base rethrow so the queue delivers the
            // message again; with the default 3, dequeues 1 and 2 retry here.
            if (DequeueCount < EmailRelayConfig.Config.MaximumOperationalDequeueCount)
                return;

            // At the threshold the email moves to the lazy queue with the same id and callback
            // messages, and the throw stops this queue retrying it.
            Bus.Send(new SendLazyEmailMessage
                     {
                         EmailId = Message.EmailId,
                         MessageOnSuccess = Message.MessageOnSuccess,
                         MessageOnFailure = Message.MessageOnFailure
                     });

            throw new DontBotherAgainException(Resources.Text.EmailMovedToAnotherQueue, e);
        }
    }
}
