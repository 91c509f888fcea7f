/*
 * Exception type for partitioning errors, derived from InvalidOperationException so handlers for
 * that type also catch it; the protected constructor supports serialization.
 */
namespace JalneBex.Storage.Partitioning
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class PartitioningException : InvalidOperationException
	{
		public PartitioningException() { }
		public PartitioningException(string message) : base(message) { }
		public PartitioningException(string message, Exception innerException) : base(message, innerException) { }
		protected PartitioningException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
