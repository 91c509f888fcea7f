/*
 * Holds one outgoing email as an object marked for both JSON and data-contract serialization, so
 * the same properties travel either way. Recipient and attachment lists are created empty by the
 * constructor. Dispose releases the HTML body and attachments, SafeDeserialize restores the
 * attachment-to-email links after loading, and MakeSnippet and ToString derive short readable text
 * from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;

using WelteLio.Utils.Serialization;
using System.Net.Mail;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[System.Runtime.Serialization.DataContract]
	public class LorrafenEmail : IDisposable
	{
		/// <summary>
		/// Starts every recipient and attachment list empty rather than null, so callers can Add
		/// without checks; Sender, From, the bodies and Subject stay null until set.
		/// </summary>
		public LorrafenEmail(LorrafenEmailId id)
		{
			Id = id;
			To = new List<LorrafenEmailAddress>();
			Cc = new List<LorrafenEmailAddress>();
			Bcc = new List<LorrafenEmailAddress>();
			ReplyTo = new List<LorrafenEmailAddress>();
			Attachments = new List<LorrafenEmailAttachment>();
			CreatedAt = DateTime.UtcNow;
		}

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public LorrafenEmailId Id { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public DateTime CreatedAt { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public LorrafenEmailAddress Sender { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public LorrafenEmailAddress From { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public List<LorrafenEmailAddress> To { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public List<LorrafenEmailAddress> Cc { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public List<LorrafenEmailAddress> Bcc { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public List<LorrafenEmailAddress> ReplyTo { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public string Subject { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string TextBody { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public LorrafenEmailHtmlText HtmlBody { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public MailPriority Priority { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public string InReplyToMessageId { get; set; }

		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public List<LorrafenEmailAttachment> Attachments { get; protected set; }

		/// <summary>
		/// Disposes the HTML body and each attachment, then empties the lists and nulls the text
		/// fields; the lists themselves remain, so a disposed instance can still be enumerated.
		/// </summary>
		public void Dispose()
		{
			if (HtmlBody != null)
			{
				HtmlBody.Dispose();
				HtmlBody = null;
			}
			foreach (LorrafenEmailAttachment attachment in Attachments)
			{
				attachment.Dispose();
			}
			Attachments.Clear();
			To.Clear();
			Cc.Clear();
			Bcc.Clear();
			ReplyTo.Clear();
			TextBody = null;
			Subject = null;
			Sender = null;
			From = null;
		}

		/// <summary>
		/// Prefers TextBody and only converts HtmlBody through the shared factory's HtmlConverter
		/// when the text body is blank; returns null for a non-positive length or when neither body
		/// yields visible text.
		/// </summary>
		public string MakeSnippet(int maxLength)
		{
			if (maxLength <= 0)
				return null;
			string plainText = !String.IsNullOrWhiteSpace(TextBody)
				? TextBody
				: (HtmlBody != null
					? EmailProvidersFactory.Factory.HtmlConverter.ToPlainText(HtmlBody.Text)
					: null);
			if (String.IsNullOrWhiteSpace(plainText))
				return null;
			plainText = plainText.Trim();
			// Trimmed text longer than the limit is cut to maxLength - 3 characters plus the
			// three-character " ..", so the result is exactly maxLength long: with maxLength 10
			// and 25 characters of text, 7 characters are kept.
			if (plainText.Length > maxLength)
				return plainText.Substring(0, maxLength - 3) + " ..";
			return plainText;
		}

		/// <summary>
		/// Joins entries with "; ", showing the display name when it is not blank and the bare
		/// address otherwise; entries (a@x, "") and (b@y, "Bo") give "a@x; Bo", and an empty
		/// collection gives an empty string.
		/// </summary>
		public static string AddressCollectionToDisplayString(IEnumerable<LorrafenEmailAddress> collection)
		{
			var builder = new StringBuilder(256);
			foreach (var address in collection)
			{
				if (builder.Length > 0)
					builder.Append("; ");
				builder.Append(String.IsNullOrWhiteSpace(address.DisplayName) ? address.Address : address.DisplayName);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Deserializes with the given provider, then points each attachment's Email back at the
		/// new instance, matching the link the composer sets when it adds attachments.
		/// </summary>
		public static LorrafenEmail SafeDeserialize(Stream stream, ISerializationProvider provider)
		{
			var result = provider.Deserialize<LorrafenEmail>(stream);
			if (result != null && result.Attachments != null)
			{
				foreach (var attachment in result.Attachments)
				{
					attachment.Email = result;
				}
			}
			return result;
		}

		public override string ToString()
		{
			return String.Format("{0}, To:{1}, Subject:{2}", Id, AddressCollectionToDisplayString(To), Subject);
		}
	}
}
