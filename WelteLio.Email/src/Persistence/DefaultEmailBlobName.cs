/*
 * Builds storage names for emails: the container comes from the email context and the name parts
 * from the mailbox and message id.
 */
using System;
using WelteLio.Storage;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Persistence
{

	public class DefaultEmailBlobName : BlobName
	{
		public static string ContainerNameFormat { get; set; }

		static DefaultEmailBlobName()
		{
			ContainerNameFormat = "emails-of-{0}";
		}

		protected DefaultEmailBlobName()
		{ }

		public DefaultEmailBlobName(string context)
		{
			// A blank context maps to "undefined", so context "billing" gives "emails-of-billing"
			// and an empty one gives "emails-of-undefined".
			if (string.IsNullOrWhiteSpace(context))
				context = "undefined";
			ContainerName = String.Format(ContainerNameFormat, context);
		}

		public DefaultEmailBlobName(LorrafenEmailId id)
			: this(id.EmailContext)
		{
			EmailBox = id.EmailBox;
			EmailId = id.EmailId;
		}

		[BlobNamePart(0)]
		public string EmailBox { get; set; }

		[BlobNamePart(1)]
		public string EmailId { get; set; }

		/// <summary>
		/// Copies container, box and id, so an attachment's blob shares its email's container.
		/// </summary>
		public BlobName GetAttachmentBlobName(Guid attachmentId)
		{
			return new DefaultEmailAttachmentBlobName()
			{
				ContainerName = this.ContainerName,
				EmailBox = this.EmailBox,
				EmailId = this.EmailId,
				AttachemntId = attachmentId
			};
		}
	}
}
