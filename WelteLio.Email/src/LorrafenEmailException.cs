/*
 * Signals email-composition errors; deriving from InvalidOperationException lets existing handlers
 * for that type catch it, and the protected constructor supports runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace WelteLio.Email
{
	[Serializable]
	public class LorrafenEmailException : InvalidOperationException
	{
		public LorrafenEmailException()
		{ }

		public LorrafenEmailException(string message)
			: base(message)
		{ }

		public LorrafenEmailException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		protected LorrafenEmailException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
