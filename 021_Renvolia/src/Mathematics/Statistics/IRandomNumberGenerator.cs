namespace Renvolia.Mathematics.Statistics
{

	/// <summary>Source of random numbers</summary>
	public interface IRandomNumberGenerator
	{
		/// <summary>Returns the next random number, between 0 (included) and 1 (excluded)</summary>
		double NextDouble();

		/// <summary>Returns the next random integer, between minInclusive and maxExclusive</summary>
		int Next(int minInclusive, int maxExclusive);
	}

}
