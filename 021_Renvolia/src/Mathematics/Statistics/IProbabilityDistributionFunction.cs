namespace Renvolia.Mathematics.Statistics
{

	/// <summary>Function that turns evenly distributed random numbers into numbers that follow a statistical distribution</summary>
	public interface IProbabilityDistributionFunction
	{
		double NextDouble(IRandomNumberGenerator rng);

		int Next(IRandomNumberGenerator rng, int minInclusive, int maxExclusive);
	}

}
