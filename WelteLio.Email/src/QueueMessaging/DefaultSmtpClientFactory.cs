/*
 * Provides the default SMTP client. GetSmtpClient ignores the email id and returns a new
 * DefaultSmtpClient, which is a System.Net.Mail SmtpClient exposed through ISmtpClient.
 */
using System.Net.Mail;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.QueueMessaging
{
    public class DefaultSmtpClientFactory : ISmtpClientFactory
    {
        public ISmtpClient GetSmtpClient(LorrafenEmailId emailId)
        {
            return new DefaultSmtpClient();
        }

        /// <summary>Default provider for a SMTP client. Often we do not need anything else.</summary>
        public class DefaultSmtpClient : SmtpClient, ISmtpClient
        {
            public DefaultSmtpClient()
            {
            }

            public DefaultSmtpClient(string host) : base(host)
            {
            }

            public DefaultSmtpClient(string host, int port) : base(host, port)
            {
            }

            /// <summary>
            /// Explicit implementation that routes ISmtpClient.Send to the inherited
            /// SmtpClient.Send, which blocks until the message is handed off or throws.
            /// </summary>
            void ISmtpClient.Send(MailMessage e)
            {
                Send(e);
            }
        }
    }
}
