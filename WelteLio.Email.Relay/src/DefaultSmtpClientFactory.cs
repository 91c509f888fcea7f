/*
 * Returns a new SmtpClient with default settings for every email, whatever its id.
 */
using System.Net.Mail;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Relay
{
    public class DefaultSmtpClientFactory: ISmtpClientFactory
    {
        public SmtpClient GetSmtpClient(LorrafenEmailId emailId)
        {
            return new SmtpClient();
        }
    }
}
