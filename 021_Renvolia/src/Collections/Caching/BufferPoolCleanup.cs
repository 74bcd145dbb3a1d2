namespace Renvolia.Collections.Caching
{

	/// <summary>When the buffers of a pool are cleared, so that data does not leak from a user of a buffer to the next one</summary>
	public enum BufferPoolCleanup
	{
		/// <summary>Buffers are never cleared</summary>
		Never = 0,
		/// <summary>Buffers are cleared when they are taken from the pool</summary>
		OnTake,
		/// <summary>Buffers are cleared when they are returned to the pool</summary>
		OnReturn,
		/// <summary>Buffers are cleared from time to time, not on each use</summary>
		Periodic,
		/// <summary>Buffers are cleared as often as the pool can</summary>
		Aggressive,
	}

}
