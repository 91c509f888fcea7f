/*
 * Wraps an email address and optional display name as plain serializable strings, converting to
 * and from MailAddress.
 */
using System;
using System.Net.Mail;

using Newtonsoft.Json;

namespace WelteLio.Email.EmailMessage
{
	[Serializable]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[System.Runtime.Serialization.DataContract]
	public class LorrafenEmailAddress
	{
		[System.Runtime.Serialization.DataMember]
		[JsonProperty]
		public string Address { get; set; }

		[JsonProperty]
		[System.Runtime.Serialization.DataMember]
		public string DisplayName { get; set; }

		public LorrafenEmailAddress()
		{ }

		/// <summary>
		/// Routing string input through MailAddress means input like "Bo &lt;b@y&gt;" is split into
		/// Address and DisplayName, and a malformed address throws FormatException here.
		/// </summary>
		public LorrafenEmailAddress(string address)
			: this(new MailAddress(address))
		{ }

		public LorrafenEmailAddress(string address, string displayName)
			: this(new MailAddress(address, displayName))
		{ }

		public LorrafenEmailAddress(MailAddress address)
		{
			Address = address.Address;
			DisplayName = address.DisplayName;
		}

		public override string ToString()
		{
			return AsMailAddress().ToString();
		}

		public MailAddress AsMailAddress()
		{
			return new MailAddress(Address, DisplayName);
		}
	}
}
