namespace Renvolia.Charting
{
	/// <summary>Specified the mode used when reducing data to fit the avalaible space</summary>
	public enum GraphDataInterpolationMode
	{
		/// <summary>Do not impute any data. Plot might exceed the canvas.</summary>
		None = 0,

		/// <summary>Average the values within the same plotting step</summary>
		Average = 1,

		/// <summary>Keep the largest value within the same plotting step</summary>
		Max = 2,

		/// <summary>Keep the smallest value within the same plotting step</summary>
		Min = 3,

		/// <summary>Add all of the values within the same plotting step</summary>
		Sum = 4,

	}
}
