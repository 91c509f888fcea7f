/*
 * Models an email attachment whose metadata (id, display file name, content id, MIME type, inline
 * flag) is serialized but whose content stream and owning email are not. The stream is either
 * given to the public constructor or loaded on first access from the email persistence provider,
 * keyed by the owning email's id and this attachment's id. That lazy load needs Email to be set
 * first. Every read of Stream rewinds it before returning it, and Dispose drops the held stream so
 * that the next read loads it again.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using WelteLio.Email.Persistence;
using WelteLio.Email.Resources;
using WelteLio.Utils;
using Newtonsoft.Json;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[DataContract]
	[JsonObject( MemberSerialization.OptIn )]
	public class LorrafenEmailAttachment : IDisposable
	{
		/// <summary>
		/// Sentinel value for the mimeType argument; when it is passed, the type is taken from
		/// MimeUtils using the display file name and the stream.
		/// </summary>
		public const string MimeAutoDetect = ".x.detect-mime-type.x.";

		[NonSerialized]
		private Stream _stream;
		[NonSerialized]
		private LorrafenEmail _email;

		public static string ContentIdFormat
		{
			get;
			set;
		}

		static LorrafenEmailAttachment()
		{
			// http://www.codeproject.com/Answers/277643/what-is-content-id
			ContentIdFormat = "{0}@{1}";
		}

		/// <summary>
		/// Leaves Id, Email and the stream unset, so the first Stream read goes through
		/// MaterializeStream and throws unless Email has been assigned.
		/// </summary>
		protected LorrafenEmailAttachment()
		{
		}
		public LorrafenEmailAttachment( Stream stream, string displayFileName, string mimeType = MimeAutoDetect )
		{
			this.Id = Guid.NewGuid();
			this.Stream = stream;
			this.DisplayFileName = displayFileName;
			this.Inline = false;
			// Detection uses the stream parameter as given, after it has been stored in the field.
			this.MimeType = mimeType == LorrafenEmailAttachment.MimeAutoDetect ? MimeUtils.GetContentType( displayFileName, stream ) : mimeType;
		}

		[JsonProperty]
		[DataMember]
		public Guid Id
		{
			get;
			set;
		}
		[JsonProperty]
		[DataMember]
		public string DisplayFileName
		{
			get;
			set;
		}

		[DataMember]
		[JsonProperty]
		public string ContentId
		{
			get;
			set;
		}
		[JsonProperty]
		[DataMember]
		public string MimeType
		{
			get;
			set;
		}
		[JsonProperty]
		[DataMember]
		public bool Inline
		{
			get;
			set;
		}

		[XmlIgnore]
		public Stream Stream
		{
			get
			{
				// The loaded stream is cached in the field and rewound on every get, so each
				// caller gets the same shared instance positioned at its start.
				return ResetToBegining( _stream ?? ( _stream = MaterializeStream() ) );
			}
			protected set
			{
				_stream = value;
			}
		}
		[XmlIgnore]
		public LorrafenEmail Email
		{
			get
			{
				return _email;
			}
			protected internal set
			{
				_email = value;
			}
		}

		/// <summary>
		/// Reads the content from persistence as EmailPersistence.Read(Email.Id, Id), so both ids
		/// must match what was written.
		/// </summary>
		protected virtual Stream MaterializeStream()
		{
			if ( _email == null )
			{
				throw new LorrafenEmailException( Text.attachment_is_not_connected_to_email );
			}
			// We will materialize stream when model is being used within transaction scope,
			// which is expected when sending/composing emails
			return EmailProvidersFactory.Factory.EmailPersistence.Read( this.Email.Id, this.Id );
		}
		protected virtual Stream ResetToBegining( Stream stream )
		{
			if ( stream == null )
			{
				return null;
			}
			return StreamUtils.ResetToBegining( stream );
		}

		#region IDisposable
		/// <summary>
		/// After disposal the field is null, so a later Stream read loads the content from
		/// persistence again instead of returning the disposed stream.
		/// </summary>
		public void Dispose()
		{
			if ( _stream == null )
			{
				return;
			}
			_stream.Dispose();
			_stream = null;
		}
		#endregion
	}
}
