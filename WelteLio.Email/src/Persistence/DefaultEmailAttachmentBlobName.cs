/*
 * Names the blob of one attachment, extending an email's blob name with the attachment Guid.
 */
using System;
using WelteLio.Storage;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Persistence
{
	public class DefaultEmailAttachmentBlobName : DefaultEmailBlobName
	{
		internal DefaultEmailAttachmentBlobName()
		{ }

		[BlobNamePart(0)]
		public Guid AttachemntId { get; set; }
	}
}
