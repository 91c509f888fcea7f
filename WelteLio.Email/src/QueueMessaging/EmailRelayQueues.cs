/*
 * Queue name constants for relaying email: an immediate, a lazy and a very lazy queue.
 */
namespace WelteLio.Email.QueueMessaging
{
	public static class EmailRelayQueues
	{
		public const string ImmediateQueue = "emailsimmediate";
		public const string LazyQueue = "emailslazy";
		public const string VeryLazyQueue = "emailsverylazy";
	}
}
