namespace Renvolia.Authentication
{
	/// <summary>Whether the result of a profiled directory request may be cached</summary>
	public enum ProfilingCacheability
	{
		None = 0,
		Cacheable,
		InMemory,
	}
}
