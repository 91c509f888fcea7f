/*
 * Builds a LorrafenEmail step by step: each method writes into the single Email created by a
 * constructor and returns the composer so calls can be chained. Address overloads accept
 * LorrafenEmailAddress, MailAddress or string and convert to LorrafenEmailAddress. Recipient
 * methods append, so repeated calls accumulate and duplicates are kept. TextBodyFromHtml reads the
 * current HtmlBody, so it must come after an HtmlBody call.
 */
using System;
using System.Net.Mail;
using System.IO;

using WelteLio.Email.Resources;

namespace WelteLio.Email.EmailMessage
{

	/// <summary>
	/// Fluent builder for a LorrafenEmail. Disposing it also empties the built Email, so read what
	/// you need first.
	/// </summary>
	public class LorrafenEmailComposer : IDisposable
	{
		/// <summary>
		/// Takes an existing id and leaves From unset, unlike the address-based constructors.
		/// </summary>
		public LorrafenEmailComposer(LorrafenEmailId id)
		{
			Email = new LorrafenEmail(id);
		}

		/// <summary>
		/// Passes an empty context, which DefaultEmailBlobName later turns into the "undefined"
		/// container name.
		/// </summary>
		public LorrafenEmailComposer(string emailBox)
			: this(string.Empty, emailBox)
		{ }

		public LorrafenEmailComposer(string context, string emailBox)
		{
			var sender = new MailAddress(emailBox);
			Email = new LorrafenEmail(new LorrafenEmailId(context, sender.Address.ToLower()));
			From(emailBox);
		}

		/// <summary>
		/// Unlike the two-argument form, From is built from the parsed MailAddress, so the display
		/// name is carried into From.
		/// </summary>
		public LorrafenEmailComposer(string context, string emailBox, string displayName)
		{
			var sender = new MailAddress(emailBox, displayName);
			Email = new LorrafenEmail(new LorrafenEmailId(context, sender.Address.ToLower()));
			From(sender);
		}

		public LorrafenEmail Email { get; private set; }

		public LorrafenEmailComposer Sender(LorrafenEmailAddress sender)
		{
			Email.Sender = sender;
			return this;
		}

		public LorrafenEmailComposer Sender(MailAddress sender)
		{
			Email.Sender = new LorrafenEmailAddress(sender);
			return this;
		}

		public LorrafenEmailComposer Sender(string sender)
		{
			Email.Sender = new LorrafenEmailAddress(sender);
			return this;
		}

		public LorrafenEmailComposer From(LorrafenEmailAddress from)
		{
			Email.From = from;
			return this;
		}

		public LorrafenEmailComposer From(MailAddress from)
		{
			Email.From = new LorrafenEmailAddress(from);
			return this;
		}

		public LorrafenEmailComposer From(string from)
		{
			Email.From = new LorrafenEmailAddress(from);
			return this;
		}

		/// <summary>
		/// Appends each entry in order; the string overload parses each one, so a malformed entry
		/// throws after the earlier entries have already been added.
		/// </summary>
		public LorrafenEmailComposer To(params LorrafenEmailAddress[] to)
		{
			foreach (var email in to)
			{
				Email.To.Add(email);
			}
			return this;
		}

		public LorrafenEmailComposer To(params MailAddress[] to)
		{
			foreach (var email in to)
			{
				Email.To.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer To(params string[] to)
		{
			foreach (var email in to)
			{
				Email.To.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer Cc(params LorrafenEmailAddress[] cc)
		{
			foreach (var email in cc)
			{
				Email.Cc.Add(email);
			}
			return this;
		}

		public LorrafenEmailComposer Cc(params MailAddress[] cc)
		{
			foreach (var email in cc)
			{
				Email.Cc.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer Cc(params string[] cc)
		{
			foreach (var email in cc)
			{
				Email.Cc.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer Bcc(params LorrafenEmailAddress[] bcc)
		{
			foreach (var email in bcc)
			{
				Email.Bcc.Add(email);
			}
			return this;
		}

		public LorrafenEmailComposer Bcc(params MailAddress[] bcc)
		{
			foreach (var email in bcc)
			{
				Email.Bcc.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer Bcc(params string[] bcc)
		{
			foreach (var email in bcc)
			{
				Email.Bcc.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer ReplyTo(params LorrafenEmailAddress[] replyTo)
		{
			foreach (var email in replyTo)
			{
				Email.ReplyTo.Add(email);
			}
			return this;
		}

		public LorrafenEmailComposer ReplyTo(params MailAddress[] replyTo)
		{
			foreach (var email in replyTo)
			{
				Email.ReplyTo.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer ReplyTo(params string[] replyTo)
		{
			foreach (var email in replyTo)
			{
				Email.ReplyTo.Add(new LorrafenEmailAddress(email));
			}
			return this;
		}

		public LorrafenEmailComposer Subject(string subject)
		{
			Email.Subject = subject;
			return this;
		}

		public LorrafenEmailComposer TextBody(string text)
		{
			Email.TextBody = text;
			return this;
		}

		/// <summary>
		/// Requires an HtmlBody with non-blank text, otherwise throws LorrafenEmailException; the
		/// converted plain text replaces any TextBody set before.
		/// </summary>
		public LorrafenEmailComposer TextBodyFromHtml()
		{
			if (Email.HtmlBody == null || String.IsNullOrWhiteSpace(Email.HtmlBody.Text))
				throw new LorrafenEmailException(Text.html_body_not_defined);
			return TextBody(EmailProvidersFactory.Factory.HtmlConverter.ToPlainText(Email.HtmlBody.Text));
		}

		/// <summary>
		/// Replaces any previous HtmlBody with a new one holding only the text and no inline
		/// attachments.
		/// </summary>
		public LorrafenEmailComposer HtmlBody(string text)
		{
			Email.HtmlBody = new LorrafenEmailHtmlText()
			{
				Text = text
			};
			return this;
		}

		public LorrafenEmailComposer HtmlBody(string text, params LorrafenEmailInlineAttachment[] inlineAttachments)
		{
			Email.HtmlBody = new LorrafenEmailHtmlText(inlineAttachments)
			{
				Text = text
			};
			return this;
		}

		public LorrafenEmailComposer Priority(MailPriority priority)
		{
			Email.Priority = priority;
			return this;
		}

		/// <summary>
		/// Wraps the stream in a new attachment whose Email points back to the built message;
		/// mimeType is passed through, defaulting to the MimeAutoDetect value.
		/// </summary>
		public LorrafenEmailComposer Attachment(Stream stream, string displayFileName, string mimeType = LorrafenEmailAttachment.MimeAutoDetect)
		{
			Email.Attachments.Add(new LorrafenEmailAttachment(stream, displayFileName, mimeType)
			{
				Email = this.Email
			});
			return this;
		}

		public LorrafenEmailComposer InReplyToMessage(string messageId)
		{
			Email.InReplyToMessageId = messageId;
			return this;
		}

		public void Dispose()
		{
			Email.Dispose();
		}
	}
}
