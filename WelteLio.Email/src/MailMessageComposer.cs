/*
 * Turns a LorrafenEmail into a System.Net.Mail MailMessage. ComposeImpl checks the sender, then
 * adds headers, recipients, subject, plain-text and HTML views with inline resources, and
 * attachments, in that order. Validate runs the same composition, disposes the result and reports
 * any exception as false. Compose rethrows LorrafenEmailException and its subclasses and wraps
 * every other exception. The encoding, wrapping and placeholder settings are read on each compose
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using WelteLio.Email.EmailMessage;
using WelteLio.Email.QueueMessaging;
using WelteLio.Email.Resources;
namespace WelteLio.Email
{
	public interface IMailMessageComposer
	{
		MailMessage Compose( LorrafenEmail email );
		bool Validate( LorrafenEmail email );
	}
	public class MailMessageComposer : IMailMessageComposer
	{
		public const string InReplyToHeader = "In-Reply-To";
		public const string ReferencesHeader = "References";
		public const string SmtpMessageIdHeader = "Message-ID";
		/// <summary>
		/// The defaults are UTF-8 text, base64 transfer encoding, no delivery notifications,
		/// 998-character line wrapping on, and index-based content id placeholders off.
		/// </summary>
		public MailMessageComposer()
		{
			TextEncoding = Encoding.UTF8;
			TextTransferEncoding = TransferEncoding.Base64;
			DeliveryNotificationOptions = DeliveryNotificationOptions.None;
			Enforce998TextLineLimit = true;
			TryMatchLinkedContentIds = false;
		}

		public Encoding TextEncoding
		{
			get;
			set;
		}
		public TransferEncoding TextTransferEncoding
		{
			get;
			set;
		}

		public DeliveryNotificationOptions DeliveryNotificationOptions
		{
			get;
			set;
		}
		/// <summary>
		/// When true, both body views pass through EmailUtils.WrapLines with a limit of 998, the
		/// SMTP maximum line length before CRLF.
		/// </summary>
		public bool Enforce998TextLineLimit
		{
			get;
			set;
		}
		/// <summary>
		/// When true, placeholders "[.cid:N.]" in either body are replaced with "cid:" plus the
		/// content id of the Nth inline HTML attachment.
		/// </summary>
		public bool TryMatchLinkedContentIds
		{
			get;
			set;
		}

		public virtual bool Validate( LorrafenEmail email )
		{
			try
			{
				// The composed message is thrown away; only whether composition finished without
				// an exception matters.
				using ( MailMessage message = ComposeImpl( email ) )
				{
					return message != null;
				}
			}
			catch
			{
				return false;
			}
		}
		public virtual MailMessage Compose( LorrafenEmail email )
		{
			try
			{
				return ComposeImpl( email );
			}
			catch ( Exception ex )
			{
				Type exceptionType = ex.GetType();
				// LorrafenEmailException and its subclasses pass through unchanged so callers see
				// the specific reason; anything else is wrapped as a compose failure.
				if ( exceptionType == typeof( LorrafenEmailException ) || exceptionType.IsSubclassOf( typeof( LorrafenEmailException ) ) )
				{
					throw;
				}
				throw new LorrafenEmailException( Text.cannot_compose, ex );
			}
		}
		protected virtual MailMessage ComposeImpl( LorrafenEmail email )
		{
			if ( email == null )
			{
				throw new ArgumentNullException( "email" );
			}
			// A From address is required, while Sender stays null when the email has none.
			if ( email.From == null || string.IsNullOrWhiteSpace( email.From.Address ) )
			{
				throw new LorrafenEmailException( Text.no_from_address );
			}

			var message = new MailMessage()
			{
				From = email.From.AsMailAddress(),
				Sender = email.Sender != null ? email.Sender.AsMailAddress() : null,
				Priority = email.Priority,
				DeliveryNotificationOptions = this.DeliveryNotificationOptions,
			};

			// Each step can throw LorrafenEmailException. Recipients are checked before the body
			// and attachments are built, so an email without recipients fails before any
			// attachment stream is read.
			TryAddCustomHeaders( email, message );
			AddAddresses( email, message );
			TryAddSubject( email.Subject, message );
			AddBody( email, message );
			TryAddAttachments( email.Attachments, message );
			return message;
		}
		protected virtual void TryAddCustomHeaders( LorrafenEmail email, MailMessage mailMessage )
		{
			mailMessage.HeadersEncoding = TextEncoding;
			// -- add threading support
			if ( !string.IsNullOrWhiteSpace( email.InReplyToMessageId ) )
			{
				// Both headers are set to the same single parent id, so References carries only
				// the direct parent and not the whole thread.
				mailMessage.Headers.Add( InReplyToHeader, email.InReplyToMessageId );
				mailMessage.Headers.Add( ReferencesHeader, email.InReplyToMessageId );
			}
			// Message-ID is added on every message, whether or not it is a reply.
			mailMessage.Headers.Add( SmtpMessageIdHeader, email.Id.EmailId );
		}
		protected virtual void AddAddresses( LorrafenEmail email, MailMessage mailMessage )
		{
			AddAddresses( email.To, mailMessage.To );
			AddAddresses( email.Cc, mailMessage.CC );
			AddAddresses( email.Bcc, mailMessage.Bcc );
			AddAddresses( email.ReplyTo, mailMessage.ReplyToList );

			// Reply-To addresses alone do not count as recipients.
			if ( mailMessage.To.Count == 0 && mailMessage.CC.Count == 0 && mailMessage.Bcc.Count == 0 )
			{
				throw new LorrafenEmailException( Text.no_recipients );
			}
		}
		protected virtual void AddAddresses( List<LorrafenEmailAddress> source, MailAddressCollection target )
		{
			// Null entries are skipped, but the source list itself must not be null.
			foreach ( var item in source.Where( item => item != null ) )
			{
				target.Add( item.AsMailAddress() );
			}
		}
		protected virtual void TryAddSubject( string subject, MailMessage mailMessage )
		{
			if ( string.IsNullOrWhiteSpace( subject ) )
			{
				return;
			}
			mailMessage.Subject = subject;
			mailMessage.SubjectEncoding = this.TextEncoding;
		}
		protected virtual void AddBody( LorrafenEmail email, MailMessage mailMessage )
		{
			// The text view receives the HTML body's inline attachments only for placeholder
			// substitution. It is added before the HTML view, which puts HTML last, the preferred
			// alternative under multipart/alternative rules.
			TryAddTextBody( email.TextBody, email.HtmlBody != null ? email.HtmlBody.Attachments : null, mailMessage );
			TryAddHtmlBody( email.HtmlBody, mailMessage );

			if ( mailMessage.AlternateViews.Count == 0 )
			{
				throw new LorrafenEmailException( Text.message_is_empty );
			}
		}
		protected virtual void TryAddTextBody( string textBody, IList<LorrafenEmailInlineAttachment> attachments, MailMessage mailMessage )
		{
			if ( string.IsNullOrWhiteSpace( textBody ) )
			{
				return;
			}
			// Placeholders are substituted before wrapping, so line lengths are measured on the
			// final "cid:" text.
			var textView = AlternateView.CreateAlternateViewFromString( this.Enforce998TextLineLimit ? Utils.EmailUtils.WrapLines( TryMatchContentIdToLinkedResources( textBody, attachments ), 998 ) : TryMatchContentIdToLinkedResources( textBody, attachments ), TextEncoding, "text/plain" );
			textView.TransferEncoding = this.TextTransferEncoding;
			mailMessage.AlternateViews.Add( textView );
		}
		protected virtual void TryAddHtmlBody( LorrafenEmailHtmlText htmlBody, MailMessage mailMessage )
		{
			if ( htmlBody == null || string.IsNullOrWhiteSpace( htmlBody.Text ) )
			{
				return;
			}
			var htmlView = AlternateView.CreateAlternateViewFromString( this.Enforce998TextLineLimit ? Utils.EmailUtils.WrapLines( TryMatchContentIdToLinkedResources( htmlBody.Text, htmlBody.Attachments ), 998 ) : TryMatchContentIdToLinkedResources( htmlBody.Text, htmlBody.Attachments ), TextEncoding, "text/html" );
			htmlView.TransferEncoding = this.TextTransferEncoding;
			mailMessage.AlternateViews.Add( htmlView );
			// Linked resources are attached only to the HTML view.
			TryAddHtmlInlineAttachments( htmlBody, htmlView );
		}
		/// <summary>
		/// Example: with attachments whose ContentIds are "logo" and null, "[.cid:0.]" becomes
		/// "cid:logo" and "[.cid:1.]" becomes "cid:". The index advances for every attachment,
		/// including those without a content id.
		/// </summary>
		protected virtual string TryMatchContentIdToLinkedResources( string input, IList<LorrafenEmailInlineAttachment> attachments )
		{
			if ( !this.TryMatchLinkedContentIds || attachments == null || attachments.Count == 0 )
			{
				return input;
			}
			var builder = new StringBuilder( input, (int) ( input.Length * 1.1 ) );
			int index = 0;
			foreach ( var attachment in attachments )
			{
				// allow to refer to content id by attachment index (instead of more complex content linking with cid:<id>)
				builder.Replace( string.Concat( "[.cid:", index++, ".]" ), "cid:" + attachment.ContentId );
			}
			return builder.ToString();
		}
		protected virtual void TryAddHtmlInlineAttachments( LorrafenEmailHtmlText htmlBody, AlternateView htmlView )
		{
			foreach ( var inline in htmlBody.Attachments )
			{
				// Reading inline.Stream rewinds it, or loads it from persistence when it is not
				// yet held.
				var inlineResource = new LinkedResource( inline.Stream, inline.MimeType )
				{
					TransferEncoding = TransferEncoding.Base64,
				};
				// A blank content id leaves the framework-assigned value on the resource.
				if ( !string.IsNullOrWhiteSpace( inline.ContentId ) )
				{
					inlineResource.ContentId = inline.ContentId;
				}
				htmlView.LinkedResources.Add( inlineResource );
			}
		}
		protected virtual void TryAddAttachments( IEnumerable<LorrafenEmailAttachment> attachments, MailMessage mailMessage )
		{
			// The attachment collection must not be null, although it may be empty.
			foreach ( var attachment in attachments )
			{
				// All three disposition dates are set to the UTC time of composition, not to any
				// file times.
				var messageAttachment = new Attachment( attachment.Stream, attachment.DisplayFileName, attachment.MimeType )
				{
					NameEncoding = this.TextEncoding,
					TransferEncoding = TransferEncoding.Base64,
					ContentDisposition =
						{
							Inline = attachment.Inline,
							FileName = attachment.DisplayFileName,
							CreationDate = DateTime.UtcNow,
							ModificationDate = DateTime.UtcNow,
							ReadDate = DateTime.UtcNow,
						}
				};
				if ( !string.IsNullOrWhiteSpace( attachment.ContentId ) )
				{
					messageAttachment.ContentId = attachment.ContentId;
				}
				mailMessage.Attachments.Add( messageAttachment );
			}
		}
	}
}
