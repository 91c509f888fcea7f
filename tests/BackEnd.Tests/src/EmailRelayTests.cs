/*
 * Sends emails through the relay's queues and handlers. One test sends a full email over the bus,
 * then waits for the delivered file in the mailbox folder and for the success notice on its own
 * queue; the other calls the three send handlers directly with the SMTP client factory replaced,
 * to walk through retries, forwarding and failure notices. RecordingBus collects whatever a
 * handler sends so the forwarded messages can be inspected. The SMTP client factory lives in
 * shared relay config, so it is swapped inside try and restored in finally.
 */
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
    /// <summary>
    /// Notice queued on testnotices; the relay calls InjectEmailDetails with the email, which
    /// copies its subject so a notice can be tied to its email.
    /// </summary>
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
    /// Keeps what a handler sends.
    /// </summary>
    public class RecordingBus : IBus
    {
        /// <summary>
        /// Send and Publish both append here in call order, so tests read the latest forwarded
        /// message with Last.
        /// </summary>
        public readonly System.Collections.Generic.List<IMessage> Sent = new System.Collections.Generic.List<IMessage>();

        public void Send(params IMessage[] messages)
        {
            Sent.AddRange(messages);
        }

        public void Publish(params IMessage[] messages)
        {
            Sent.AddRange(messages);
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
            // The mailbox folder comes from BACKEND_TEST_MAILBOX and delivered files are read from
            // its "new" subfolder; a missing folder gives an empty array instead of an exception,
            // so polling can go on.
            var folder = Path.Combine(Environment.GetEnvironmentVariable("BACKEND_TEST_MAILBOX") ?? "", "new");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Fact]
        public void ImmediateEmailIsStoredComposedDeliveredAndNoticed()
        {
            // The queue is created before sending, so the success notice has somewhere to land.
            Wait.Queue("testnotices").CreateIfNotExist();
            // A fresh Guid in the subject picks out this test's mail among files left by earlier
            // runs.
            var subject = "Report " + Guid.NewGuid();
            var email = new LorrafenEmailComposer("tests", "sender@example.org")
                .To("first@example.org").Cc("copy@example.org").ReplyTo("answers@example.org")
                .Subject(subject).TextBody("plain words").HtmlBody("<p>html <b>words</b></p>")
                .Attachment(StreamUtils.StringToStream("attached content"), "report.txt")
                .Email;

            new BusClient().SendNewImmediateEmail(email, new DeliveryNotice { Outcome = "sent" }, new DeliveryNotice { Outcome = "failed" });

            string mail = null;
            // Polls until a file containing the subject appears and keeps its text in mail.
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
            // GetMessage hides the notice for a minute; the "sent" outcome shows the success
            // notice was chosen, and the subject shows InjectEmailDetails ran.
            Wait.For(() => (notice = Wait.Queue("testnotices").GetMessage(TimeSpan.FromMinutes(1))) != null);
            var text = Encoding.UTF8.GetString(notice.AsBytes);
            Assert.Contains("\"sent\"", text);
            Assert.Contains(subject, text);
        }

        /// <summary>
        /// The relay's rules for a failed delivery, with the SMTP server unreachable: retry in the
        /// same queue, then forward immediate to lazy, lazy to very lazy, and a very lazy one ends
        /// with its failure notice; a lazy email waits for its time.
        /// </summary>
        [Fact]
        public void FailedDeliveriesAreRetriedThenForwardedThenNoticed()
        {
            var email = new LorrafenEmailComposer("tests", "sender@example.org").To("first@example.org").Subject("Unsent").TextBody("words").Email;
            // The email is persisted first, because the handlers receive only its id.
            EmailProvidersFactory.Factory.EmailPersistence.Write(email);
            var config = WelteLio.Email.Relay.EmailRelayConfig.Config;
            // The previous factory is kept so finally can restore it for other tests.
            var smtp = config.SmtpClientFactory;
            config.SmtpClientFactory = new UnreachableSmtp();
            try
            {
                var bus = new RecordingBus();
                var immediate = new WelteLio.Email.Relay.SendEmailMessageHandler(bus) { DequeueCount = 1 };
                // At dequeue count 1 the SMTP error propagates and nothing is forwarded, which
                // leaves the message in its queue for another try.
                Assert.Throws<SmtpException>(() => immediate.Handle(new SendEmailMessage { EmailId = email.Id }));
                Assert.Empty(bus.Sent);
                // Once the dequeue count reaches MaximumOperationalDequeueCount, the failure
                // becomes DontBotherAgainException and a SendLazyEmailMessage is forwarded.
                immediate.DequeueCount = config.MaximumOperationalDequeueCount;
                Assert.Throws<DontBotherAgainException>(() => immediate.Handle(new SendEmailMessage { EmailId = email.Id }));
                Assert.IsType<SendLazyEmailMessage>(bus.Sent.Single());

                var lazy = new WelteLio.Email.Relay.SendLazyEmailMessageHandler(bus) { DequeueCount = 1 };
                // At dequeue count 1 the lazy handler throws SkipMessageThisTimeException instead
                // of the SMTP error.
                Assert.Throws<SkipMessageThisTimeException>(() => lazy.Handle(new SendLazyEmailMessage { EmailId = email.Id }));
                lazy.DequeueCount = config.MaximumOperationalDequeueCount;
                // At the limit, a lazy message constructed with the argument 0 is forwarded as
                // very lazy in OnAnyEmailServiceProvider mode.
                Assert.Throws<DontBotherAgainException>(() => lazy.Handle(new SendLazyEmailMessage(0) { EmailId = email.Id }));
                Assert.Equal(LazyMessageMode.OnAnyEmailServiceProvider, ((SendVeryLazyEmailMessage)bus.Sent.Last()).Mode);

                var veryLazy = new WelteLio.Email.Relay.SendVeryLazyEmailMessageHandler(bus) { DequeueCount = config.MaximumOperationalDequeueCount };
                var failure = new DeliveryNotice { Outcome = "failed" };
                // At the limit, the very lazy handler sends the same failure notice instance it
                // was given, after filling in its subject.
                Assert.Throws<DontBotherAgainException>(() => veryLazy.Handle(new SendVeryLazyEmailMessage(0) { EmailId = email.Id, Mode = LazyMessageMode.Singleton, MessageOnFailure = failure }));
                Assert.Same(failure, bus.Sent.Last());
                Assert.Equal("Unsent", failure.Subject);

                // a permanent refusal is not tried again, and its failure notice goes out
                config.SmtpClientFactory = new RefusingSmtp();
                // RefusingSmtp answers with MailboxNameNotAllowed; even at dequeue count 1 the
                // handler gives up at once and sends the notice, unlike the unreachable server.
                var refused = new WelteLio.Email.Relay.SendEmailMessageHandler(bus) { DequeueCount = 1 };
                var notice = new DeliveryNotice { Outcome = "refused" };
                Assert.Throws<DontBotherAgainException>(() => refused.Handle(new SendEmailMessage { EmailId = email.Id, MessageOnFailure = notice }));
                Assert.Same(notice, bus.Sent.Last());
            }
            finally
            {
                config.SmtpClientFactory = smtp;
            }
        }

        private class RefusingSmtp : ISmtpClientFactory, ISmtpClient
        {
            /// <summary>
            /// Returns itself, so factory and client are one object; Dispose has nothing to
            /// release.
            /// </summary>
            public ISmtpClient GetSmtpClient(LorrafenEmailId emailId)
            {
                return this;
            }

            public void Send(MailMessage message)
            {
                throw new SmtpException(SmtpStatusCode.MailboxNameNotAllowed, "553 mailbox name not allowed");
            }

            public void Dispose()
            {
            }
        }

        private class UnreachableSmtp : ISmtpClientFactory
        {
            public ISmtpClient GetSmtpClient(LorrafenEmailId emailId)
            {
                // A real client aimed at a local endpoint; every send through it is expected to
                // fail with SmtpException, as the first handler call asserts.
                return new DefaultSmtpClientFactory.DefaultSmtpClient("127.0.0.1", 1);
            }
        }
    }
}
