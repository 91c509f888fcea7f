/*
 * Shared send logic for the relay's queue handlers. Handle stores the message, loads the stored
 * email by id and passes it to Send. Send gets a client from the configured factory, composes a
 * MailMessage, sends it and then posts the optional success message. A permanent SMTP refusal and
 * a LorrafenEmailException both post the optional failure message. Every SMTP error also goes to
 * the subclass's OnSmtpException, which chooses between retrying, moving the email to another
 * queue and giving up. Message is per-instance state that the hooks read, so one instance handling
 * two messages at once would mix them up.
 */
using System.Net.Mail;
using WelteLio.Email.QueueMessaging;
using WelteLio.Messaging;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Email.Relay
{
    public abstract class SendEmailMessageHandlerBase<TMessage>: IDequeueCounter, IMessageHandler<TMessage>
        where TMessage : SendEmailMessage
    {
        protected static Logger Log = LogHelper.GetCurrentAssemblyLogger();

        /// <summary>
        /// Set from outside through IDequeueCounter; subclasses compare it with
        /// MaximumOperationalDequeueCount.
        /// </summary>
        public int DequeueCount { get; set; }

        protected TMessage Message { get; private set; }
        protected IBus Bus { get; private set; }

        protected SendEmailMessageHandlerBase(IBus bus)
        {
            Bus = bus;
        }

        public virtual void Handle(TMessage message)
        {
            // Stored before sending because OnSent, OnFailureToDeliver and the subclasses read the
            // id and callback messages from it.
            Message = message;

            // The email is disposed once Send returns or throws.
            using (var email = EmailProvidersFactory.Factory.EmailPersistence.Read(message.EmailId))
            {
                Send(email);
            }
        }

        private void Send(EmailMessage.LorrafenEmail email)
        {
            try
            {
                // The client and the MailMessage are disposed even when sending fails.
                using (var client = EmailRelayConfig.Config.SmtpClientFactory.GetSmtpClient(email.Id))
                {
                    using (var mailMessage = EmailRelayConfig.Config.MailMessageComposer.Compose(email))
                    {
                        client.Send(mailMessage);

                        // Reached only when client.Send returned without an exception.
                        OnSent(email);
                    }
                }
            }
            catch (SmtpException e)
            {
                // SMTP failures are logged and then handed to the subclass; if it returns without
                // throwing, the exception goes on, so the queue keeps the message for a retry.
                Log.ErrorException(string.Format(Resources.Text.failed_send_email, email), e);

                // A refusal that no retry can change ends the email: its failure message goes out.
                if (!CanTryLater(e))
                    OnFailureToDeliver(email);

                OnSmtpException(email, e);
                // Rethrows the original exception when OnSmtpException returns, keeping its stack
                // trace.
                throw;
            }
            catch (LorrafenEmailException e)
            {
                // Email-side errors are never retried: the failure message is posted, and the new
                // exception, which has no inner exception, stops further attempts.
                Log.ErrorException(string.Format(Resources.Text.failed_send_email, email), e);

                OnFailureToDeliver(email);

                throw new DontBotherAgainException(Resources.Text.FatalLorrafenEmailExceptionUselesTryAgain);
            }
        }

        protected virtual void OnSent(EmailMessage.LorrafenEmail email)
        {
            // Does nothing when there is no bus or no success message; otherwise the message
            // receives the email's details before it is sent.
            if (Bus == null || Message.MessageOnSuccess == null)
                return;

            Message.MessageOnSuccess.InjectEmailDetails(email);
            Bus.Send(Message.MessageOnSuccess);
        }

        protected virtual void OnFailureToDeliver(EmailMessage.LorrafenEmail email)
        {
            if (Bus == null || Message.MessageOnFailure == null)
                return;

            Message.MessageOnFailure.InjectEmailDetails(email);
            Bus.Send(Message.MessageOnFailure);
        }

        protected abstract void OnSmtpException(EmailMessage.LorrafenEmail email, SmtpException e);

        /// <summary>
        /// Only the two status codes below count as permanent; ExceededStorageAllocation is listed
        /// but gets the same retryable result as any other code.
        /// </summary>
        protected virtual bool CanTryLater(SmtpException e)
        {
            switch (e.StatusCode)
            {
                case SmtpStatusCode.UserNotLocalTryAlternatePath:
                case SmtpStatusCode.MailboxNameNotAllowed:
                    return false;
                case SmtpStatusCode.ExceededStorageAllocation:
                default:
                    return true;
            }
        }
    }
}
