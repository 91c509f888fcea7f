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

		// the names the relay's handlers use
		Immediate = OriginalyLazy,
		Singleton = OriginalyVeryLazy,
		OnAnyEmailServiceProvider = OriginalyVeryLazyButForwardedFromLazy,
	}
}
