/*
 * Identifies a stored email by context, mailbox and a generated message id; ToString joins the
 * three as "context,box:...,id:..." for display.
 */
using System;

using Newtonsoft.Json;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[System.Runtime.Serialization.DataContract]
	public class LorrafenEmailId
	{
		/// <summary>
		/// Global format with one placeholder, filled with a Guid formatted as 32 hex digits
		/// without hyphens; changing it affects only ids created afterwards, while existing stored
		/// ids keep their old form.
		/// </summary>
		public static string MessageIdFormat { get; set; }

		static LorrafenEmailId()
		{
			MessageIdFormat = "<{0}@mailhost.example>";
		}

		protected LorrafenEmailId()
		{ }

		protected LorrafenEmailId(string context, string emailBox, string emailId)
		{
			EmailContext = context;
			EmailBox = emailBox;
			EmailId = emailId;
		}

		public LorrafenEmailId(string context, string emailBox)
			: this(context, emailBox, String.Format(LorrafenEmailId.MessageIdFormat, Guid.NewGuid().ToString("N")))
		{ }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string EmailContext { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string EmailBox { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string EmailId { get; set; }

		public override string ToString()
		{
			return String.Format("{0},box:{1},id:{2}", EmailContext, EmailBox, EmailId);
		}
	}
}
