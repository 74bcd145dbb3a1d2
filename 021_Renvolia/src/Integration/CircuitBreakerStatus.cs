namespace Renvolia.Integration
{
	/// <summary>State of a <see cref="CircuitBreaker"/></summary>
	public enum CircuitBreakerStatus
	{
		/// <summary>Requests go through</summary>
		Closed = 0,
		/// <summary>The breaker let a request through to test whether the service is back</summary>
		HalfClosedWillRetry,
		/// <summary>Opened after too many errors</summary>
		OpenedAfterFailure,
		/// <summary>Opened after requests took too long</summary>
		OpenedAfterTimeout,
		/// <summary>Opened by an administrator, until one closes it</summary>
		OpenedByAdmin,
	}
}
