namespace Mivatix.DESC.Client;

/// <summary>
/// Per-call resilience budget.
/// Backed by <see cref="AsyncLocal{T}"/>, so it flows across async boundaries but does not leak to
/// concurrent callers. Nested scopes restore the prior value on dispose.
/// </summary>
public static class RequestTimeoutScope
{
	private static readonly AsyncLocal<TimeoutOverride?> _current = new();

	public static TimeoutOverride? Current => _current.Value;

	/// <summary>
	/// Begin is synchronous, so the value it sets lands in the caller's execution context. If it
	/// were set inside an awaited async helper, the value would not flow back to the caller.
	/// </summary>
	public static IDisposable Begin(TimeSpan attemptTimeout, TimeSpan totalRequestTimeout, bool disableRetry = false)
	{
		if (attemptTimeout <= TimeSpan.Zero)
		{
			throw new ArgumentOutOfRangeException(nameof(attemptTimeout));
		}

		// Equal values are allowed and leave no time for retries.
		if (totalRequestTimeout < attemptTimeout)
		{
			throw new ArgumentOutOfRangeException(nameof(totalRequestTimeout), "totalRequestTimeout must be >= attemptTimeout (the gap is the retry budget).");
		}

		// The prior value is captured so that disposing restores the enclosing scope, or null at
		// the outermost level.
		var prior = _current.Value;
		_current.Value = new TimeoutOverride(attemptTimeout, totalRequestTimeout) { DisableRetry = disableRetry };
		return new Restore(prior);
	}

	public readonly record struct TimeoutOverride(TimeSpan AttemptTimeout, TimeSpan TotalRequestTimeout)
	{
		/// <summary>
		/// When true, retry is meant to be disabled for this scope. Use for user-initiated
		/// SAVE / VERIFY where retry side effects outweigh the reliability gain.
		/// </summary>
		public bool DisableRetry { get; init; }
	}

	private sealed class Restore : IDisposable
	{
		private readonly TimeoutOverride? _prior;

		public Restore(TimeoutOverride? prior) => _prior = prior;

		public void Dispose() => _current.Value = _prior;
	}
}
