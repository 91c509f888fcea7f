/*
 * Handles emails on the lazy queue with the same send path as the immediate handler, with two
 * differences. It can postpone a message until its NotEarlierThan time, and when its own retries
 * run out it forwards the email to the very lazy queue.
 */
using System;
using System.Net.Mail;
using WelteLio.Email.QueueMessaging;
using WelteLio.Messaging;

namespace WelteLio.Email.Relay
{
    public class SendLazyEmailMessageHandler: SendEmailMessageHandlerBase<SendLazyEmailMessage>
    {
        public SendLazyEmailMessageHandler(IBus bus) : base(bus)
        {
        }

        public override void Handle(SendLazyEmailMessage message)
        {
            // Only the first dequeue waits for NotEarlierThan, compared with the current UTC time;
            // from the second dequeue on, the email is sent even if that time has not yet come.
            if (DequeueCount <= 1 && DateTime.UtcNow < message.NotEarlierThan)
                throw new SkipMessageThisTimeException(string.Format(Resources.Text.SkipUntilNextTime, message.NotEarlierThan));

            base.Handle(message);
        }

        protected override void OnSmtpException(EmailMessage.LorrafenEmail email, SmtpException e)
        {
            if (!CanTryLater(e))
                throw new DontBotherAgainException(string.Format(Resources.Text.FatalSmtpErrorUselesTryAgain, e.StatusCode), e);

            // Below the threshold the base rethrows the SMTP error and the queue retries later.
            if (DequeueCount < EmailRelayConfig.Config.MaximumOperationalDequeueCount)
                return;

            // The forwarded mode depends on this message's mode: Immediate becomes
            // OnAnyEmailServiceProvider, and any other mode becomes Singleton.
            Bus.Send(new SendVeryLazyEmailMessage
                     {
                         Mode = Message.Mode == LazyMessageMode.Immediate ? LazyMessageMode.OnAnyEmailServiceProvider : LazyMessageMode.Singleton,
                         EmailId = Message.EmailId,
                         MessageOnSuccess = Message.MessageOnSuccess,
                         MessageOnFailure = Message.MessageOnFailure
                     });

            throw new DontBotherAgainException(Resources.Text.EmailMovedToAnotherQueue, e);
        }
    }
}
