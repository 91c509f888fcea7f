/*
 * Holds the HTML body text together with the inline attachments it can reference, and serializes
 * both. The list constructor copies the given attachments into a new list and treats null as
 * empty. Dispose only clears that list and does not dispose the attachments themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[DataContract]
	[JsonObject( MemberSerialization.OptIn )]
	public class LorrafenEmailHtmlText : IDisposable
	{
		public LorrafenEmailHtmlText()
		{
			this.Attachments = new List<LorrafenEmailInlineAttachment>();
		}
		public LorrafenEmailHtmlText( IEnumerable<LorrafenEmailInlineAttachment> attachments )
		{
			this.Attachments = new List<LorrafenEmailInlineAttachment>();
			if ( attachments == null )
			{
				return;
			}
			foreach ( var attachment in attachments )
			{
				this.Attachments.Add( attachment );
			}
		}

		[DataMember]
		[JsonProperty]
		public string Text
		{
			get;
			set;
		}

		[DataMember]
		[JsonProperty]
		public List<LorrafenEmailInlineAttachment> Attachments
		{
			get;
			protected set;
		}
		#region IDisposable
		public void Dispose()
		{
			this.Attachments.Clear();
		}
		#endregion
	}
}
