namespace Renvolia.Diagnostics.Monitoring
{

	/// <summary>Writable counter of a performance counter category (see <see cref="PerformanceCounterCategorySchema.Create"/>)</summary>
	public interface IPerformanceCounter
	{
		long Value { get; }

		void Increment();

		void IncrementBy(long value);

		void Set(long value);
	}

}
