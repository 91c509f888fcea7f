using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using WelteLio.Email;
using WelteLio.Email.EmailMessage;
using WelteLio.Email.QueueMessaging;
using WelteLio.Messaging;
using WelteLio.Utils;
using Xunit;

namespace BackEnd.Tests
{
    [QueueName("testnotices")]
    public class DeliveryNotice : MessageBase, IEmailDeliveryNotificationMessage
    {
        public string Outcome { get; set; }
        public string Subject { get; set; }

        public void InjectEmailDetails(LorrafenEmail email)
        {
            Subject = email.Subject;
        }
    }

    /// <summary>
    /// Emails through the relay's queues to the SMTP server that test.sh starts.
    /// </summary>
    [Collection("bus")]
    public class EmailRelayTests
    {
        private static string[] Mails()
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("BACKEND_TEST_MAILBOX") ?? "", "new");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Fact]
        public void ImmediateEmailIsStoredComposedDeliveredAndNoticed()
        {
            Wait.Queue("testnotices").CreateIfNotExist();
            var subject = "Report " + Guid.NewGuid();
            var email = new LorrafenEmailComposer("tests", "sender@example.org")
                .To("first@example.org").Cc("copy@example.org").ReplyTo("answers@example.org")
                .Subject(subject).TextBody("plain words").HtmlBody("<p>html <b>words</b></p>")
                .Attachment(StreamUtils.StringToStream("attached content"), "report.txt")
                .Email;

            new BusClient().SendNewImmediateEmail(email, new DeliveryNotice { Outcome = "sent" }, new DeliveryNotice { Outcome = "failed" });

            string mail = null;
            Wait.For(() => (mail = Mails().FirstOrDefault(m => m.Contains(subject))) != null);
            Assert.Contains("From: sender@example.org", mail);
            Assert.Contains("To: first@example.org", mail);
            Assert.Contains("Cc: copy@example.org", mail);
            Assert.Contains("Reply-To: answers@example.org", mail);
            // the bodies and the attachment travel base64-encoded
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("plain words")), mail);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>html <b>words</b></p>")), mail);
            Assert.Contains("filename=report.txt", mail);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached content")), mail);

            Microsoft.WindowsAzure.StorageClient.CloudQueueMessage notice = null;
            Wait.For(() => (notice = Wait.Queue("testnotices").GetMessage(TimeSpan.FromMinutes(1))) != null);
            var text = Encoding.UTF8.GetString(notice.AsBytes);
            Assert.Contains("\"sent\"", text);
            Assert.Contains(subject, text);
        }
    }
}
