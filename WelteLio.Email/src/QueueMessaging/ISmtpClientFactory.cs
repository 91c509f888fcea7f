/*
 * Creates the disposable ISmtpClient that sends the email with a given id.
 */
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.QueueMessaging
{
    public interface ISmtpClientFactory
    {
        ISmtpClient GetSmtpClient(LorrafenEmailId emailId);
    }
}
