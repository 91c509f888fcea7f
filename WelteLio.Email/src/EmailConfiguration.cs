using System.ComponentModel.Composition;
using WelteLio.Email.Persistence;
using WelteLio.Email.QueueMessaging;
using WelteLio.Email.Utils;
using WelteLio.Utils;
using NLog;

namespace WelteLio.Email
{
    /// <summary>Holds global properties.</summary>
    public class EmailConfiguration
    {
        /// <summary>
        /// The single shared instance, created on first access.
        /// </summary>
        public static EmailConfiguration Current
        {
            get { return NestedFactory.Nested; }
        }

        /// <summary>A provider for persisting emails.</summary>
        [Import]
        public IEmailPersistence EmailPersistence { get; set; }

        /// <summary>A provider for converting Html into Text.</summary>
        /// <remarks>
        /// If not specified, then a <see cref="DefaultHtmlConverter"/> is used.
        /// </remarks>
        public IHtmlConverter HtmlConverter { get; set; }

        /// <summary>A provider for sending emails.</summary>
        /// <remarks>If not specified, then a <see cref="DefaultSmtpClientFactory"/> is used.</remarks>
        public ISmtpClientFactory SmtpClientFactory { get; set; }
        
        /// <summary>A provider for composing mail messages.</summary>
        public IMailMessageComposer MailMessageComposer { get; set; }

        public EmailConfiguration()
        {
            // MEF import of EmailPersistence runs first; the three providers are then always set
            // to the defaults, so to replace them you assign the properties after construction.
            ExtensionManager.ComposePartsFor(this);
            HtmlConverter = new DefaultHtmlConverter();
            SmtpClientFactory = new DefaultSmtpClientFactory();
            MailMessageComposer = new MailMessageComposer();
        }

        /// <summary>Ensures thread safety.</summary>
        private static class NestedFactory
        {
            internal static EmailConfiguration Nested { get; private set; }

            /// <summary>
            /// A static constructor runs once per AppDomain and the runtime serializes it, so
            /// concurrent first callers all see the same instance.
            /// </summary>
            static NestedFactory()
            {
                Nested = new EmailConfiguration();
            }
        }
    }
}
