namespace WelteLio.Email.QueueMessaging
{
	/// <summary>
	/// Records which lazy queue a message started in, including very lazy messages forwarded from
	/// the lazy queue.
	/// </summary>
	public enum LazyMessageMode
	{
		OriginalyLazy,
		OriginalyVeryLazy,
		OriginalyVeryLazyButForwardedFromLazy,
	}
}
