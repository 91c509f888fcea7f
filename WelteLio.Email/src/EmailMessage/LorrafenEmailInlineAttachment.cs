/*
 * Holds a file referenced from an HTML body, copying its bytes into Data at construction so the
 * object serializes without an open stream.
 */
using System;
using System.IO;

using Newtonsoft.Json;

using WelteLio.Utils;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[System.Runtime.Serialization.DataContract]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class LorrafenEmailInlineAttachment
	{
		protected LorrafenEmailInlineAttachment()
		{ }

		/// <summary>
		/// ContentId starts equal to the file name, so two attachments with the same name share an
		/// id until GenerateUniqueContentId is called; MIME detection sees the name and stream
		/// before the bytes are copied.
		/// </summary>
		public LorrafenEmailInlineAttachment(Stream stream, string displayFileName, string mimeType = LorrafenEmailAttachment.MimeAutoDetect)
		{
			DisplayFileName = displayFileName;
			ContentId = displayFileName;
			MimeType = mimeType == LorrafenEmailAttachment.MimeAutoDetect
				? MimeUtils.GetContentType(displayFileName, stream)
				: mimeType;
			Data = stream.StreamToByteArray();
		}

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string DisplayFileName { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string ContentId { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string MimeType { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public byte[] Data { get; set; }

		[System.Xml.Serialization.XmlIgnore]
		public Stream Stream
		{
			// Each read returns a fresh MemoryStream over Data, which the caller owns and should
			// dispose.
			get { return new MemoryStream(Data); }
		}

		public LorrafenEmailInlineAttachment GenerateUniqueContentId()
		{
			ContentId = String.Format(LorrafenEmailAttachment.ContentIdFormat, DisplayFileName ?? "r", Guid.NewGuid().ToString("N"));
			return this;
		}
	}
}
