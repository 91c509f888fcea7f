using System;
using WelteLio.Email.EmailMessage;
using WelteLio.Email.Resources;
using WelteLio.Email.Utils;
using WelteLio.Messaging;
using NLog;
using System.Net.Mail;
using WelteLio.Utils;

namespace WelteLio.Email.QueueMessaging
{
    public abstract class SendEmailMessageHandlerBase<TMessage> : IDequeueCounter, IMessageHandler<TMessage>
        where TMessage : SendEmailMessage
    {
        protected static Logger Log = LogHelper.GetCurrentAssemblyLogger();

        /// <summary>Number of times this message has been handled.</summary>
        /// <Remarks>
        /// Sending emails are done by Azure Worker Roles or ApplicationServer and the communication
        /// between these is done by AzureStorageQueues. These queues handles how many times a message has
        /// been tried to be send. 
        /// </Remarks>
        public int DequeueCount { get; set; }

        /// <summary>The maximum dequeues before messages are automatically send to poison queues.</summary>
        /// <Remarks>
        /// Azure Storage Queues handles a message internally, and will pass the message to a poison queue
        /// if it cannot be delivered.
        /// </Remarks>
        public int MaxDequeueCount { get; set; }

        public TMessage Message { get; set; }

        /// <summary>Sends the email.</summary>
        /// <param name="message">The email to send.</param>
        /// <exception cref="DontBotherAgainException">occurs if we do not need to send this mail any
        /// more.</exception>
        /// <exception cref="Exception">if the email could not be send.</exception>
        public virtual void Handle(TMessage message)
        {
            Message = message;
            LorrafenEmail email = null;

            // The stored email is read inside the try so that read failures go through the same
            // retry rules as send failures.
            try
            {
                email = EmailConfiguration.Current.EmailPersistence.Read(message.EmailId);
                Send(email);
            }
            catch (SmtpException e)
            {
                // Rethrowing the original exception leaves the message on the queue for another
                // attempt; this happens only below the dequeue limit and only for status codes
                // CanTryLater accepts.
                if ((DequeueCount < MaxDequeueCount) && CanTryLater(e))
                {
                    throw;
                }
                // At the limit or on a permanent status, the handler is notified and the failure
                // is wrapped so the message is not retried.
                OnFailureToDeliver(email);
                throw new DontBotherAgainException(Text.failed_send_email, e);
            }
            catch (LorrafenEmailException e)
            {
                // A LorrafenEmailException is never retried, whatever the dequeue count.
                OnFailureToDeliver(email);
                throw new DontBotherAgainException(Text.failed_send_email, e);
            }
            catch (Exception e)
            {
                // Any other exception is retried until DequeueCount reaches MaxDequeueCount; with
                // both at zero it is given up at once.
                if (DequeueCount >= MaxDequeueCount)
                {
                    // The email may still be null here if reading it failed, so overrides must
                    // accept null.
                    OnFailureToDeliver(email);
                    throw new DontBotherAgainException(Text.failed_send_email, e);
                }
                throw;
            }
            finally
            {
                // Null when Read threw, so there is nothing to dispose.
                if (email != null)
                {
                    email.Dispose();
                }
            }
        }

        private void Send(LorrafenEmail email)
        {
            using (var client = EmailConfiguration.Current.SmtpClientFactory.GetSmtpClient(email.Id))
            using (MailMessage mailMessage = EmailConfiguration.Current.MailMessageComposer.Compose(email))
            {
                client.Send(mailMessage);
                // Called only after Send returns without throwing, and before the client and
                // message are disposed.
                OnSent(email);
            }
        }

        protected virtual void OnSent(LorrafenEmail email)
        {
            Log.Info(Text.email_successfully_sent, email);
        }

        protected virtual void OnFailureToDeliver(LorrafenEmail email)
        {
        }
        
        /// <summary>
        /// Determines if we non-permanently failed to send the mail and will try again later.
        /// </summary>
        protected virtual bool CanTryLater(SmtpException e)
        {
            // These two statuses are treated as permanent; every other SMTP status, including ones
            // not listed, is retried.
            switch (e.StatusCode)
            {
                case SmtpStatusCode.UserNotLocalTryAlternatePath:
                case SmtpStatusCode.MailboxNameNotAllowed:
                    return false;
                default:
                    return true;
            }
        }
    }

    public class SendEmailMessageHandler : SendEmailMessageHandlerBase<SendEmailMessage>
    {
    }
}
