namespace Renvolia.Integration
{
	/// <summary>How loaded a <see cref="CircuitBreaker"/> is, from no error to opened</summary>
	public enum CircuitBreakerLoad
	{
		/// <summary>No error, and fast answers</summary>
		Green = 0,
		/// <summary>Some errors, or slow answers</summary>
		Yellow,
		/// <summary>Near the thresholds, or retrying</summary>
		Orange,
		/// <summary>Opened</summary>
		Red,
	}
}
