/*
 * Pairs a chart's numeric values with their text labels, both held as settable arrays.
 */
namespace Renvolia.Charting
{
	public interface IGraphDataSource
	{
		double[] Values { get; set; }
		string[] Labels { get; set; }
	}
}
