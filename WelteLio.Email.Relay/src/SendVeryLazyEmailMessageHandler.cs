/*
 * Handles emails on the very lazy queue, where an email is sent, goes back to the lazy queue, or
 * is given up with a failure message.
 */
using System;
using System.Net.Mail;
using WelteLio.Email.QueueMessaging;
using WelteLio.Messaging;

namespace WelteLio.Email.Relay
{
    public class SendVeryLazyEmailMessageHandler : SendEmailMessageHandlerBase<SendVeryLazyEmailMessage>
    {
        public SendVeryLazyEmailMessageHandler(IBus bus) : base(bus)
        {
        }

        public override void Handle(SendVeryLazyEmailMessage message)
        {
            // Same postponement as the lazy handler: only the first dequeue waits for
            // NotEarlierThan.
            if (DequeueCount <= 1 && DateTime.UtcNow < message.NotEarlierThan)
                throw new SkipMessageThisTimeException(string.Format(Resources.Text.SkipUntilNextTime, message.NotEarlierThan));

            base.Handle(message);
        }

        protected override void OnSmtpException(EmailMessage.LorrafenEmail email, SmtpException e)
        {
            if (!CanTryLater(e))
                throw new DontBotherAgainException(string.Format(Resources.Text.FatalSmtpErrorUselesTryAgain, e.StatusCode), e);

            // An Immediate-mode email goes back to the lazy queue on its first retryable failure,
            // still in Immediate mode. When the lazy handler gives up again, it sends the email
            // here as OnAnyEmailServiceProvider, which skips this branch, so the round trip
            // happens only once.
            if (Message.Mode == LazyMessageMode.Immediate)
            {
                Bus.Send(new SendLazyEmailMessage
                         {
                             Mode = LazyMessageMode.Immediate,
                             EmailId = Message.EmailId,
                             MessageOnSuccess = Message.MessageOnSuccess,
                             MessageOnFailure = Message.MessageOnFailure
                         });

                // Unlike the other throws here, this one carries no inner exception.
                throw new DontBotherAgainException(Resources.Text.EmailMovedToAnotherQueue);
            }

            if (DequeueCount < EmailRelayConfig.Config.MaximumOperationalDequeueCount)
                return;

            // When retries here reach the threshold, the email is given up and its failure message
            // posted.
            OnFailureToDeliver(email);

            throw new DontBotherAgainException(Resources.Text.FailedToDeliver, e);
        }
    }
}
