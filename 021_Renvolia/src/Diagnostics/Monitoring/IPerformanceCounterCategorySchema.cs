namespace Renvolia.Diagnostics.Monitoring
{

	/// <summary>Category of performance counters that the application registers (see <see cref="PerformanceCounterCategorySchema"/>)</summary>
	public interface IPerformanceCounterCategorySchema
	{
	}

}
