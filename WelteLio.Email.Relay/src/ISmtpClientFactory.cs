/*
 * Contract for getting the SmtpClient that sends a given email.
 */
using System.Net.Mail;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Relay
{
    public interface ISmtpClientFactory
    {
        SmtpClient GetSmtpClient(LorrafenEmailId emailId);
    }
}
