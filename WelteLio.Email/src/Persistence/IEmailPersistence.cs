/*
 * Stores emails and reads them back, including an attachment's content stream by email id and
 * attachment id.
 */
using System;
using System.IO;
using WelteLio.Email.EmailMessage;

namespace WelteLio.Email.Persistence
{
	public interface IEmailPersistence
	{
		LorrafenEmail Read( LorrafenEmailId emailId );
		Stream Read( LorrafenEmailId emailId, Guid attachmentId );
		void Write( LorrafenEmail email );
	}
}
