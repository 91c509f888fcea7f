/*
 * Sending abstraction over MailMessage, disposable so each client is released after use.
 */
using System;
using System.Net.Mail;

namespace WelteLio.Email.QueueMessaging
{
    public interface ISmtpClient : IDisposable
    {
        void Send(MailMessage message);
    }
}
