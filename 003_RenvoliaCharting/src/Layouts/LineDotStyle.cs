namespace Renvolia.Charting.Layouts
{

	/// <summary>
	/// None is 0, so GraphLinePlot draws no markers until DotStyle is set.
	/// </summary>
	public enum LineDotStyle
	{
		/// <summary>No dots</summary>
		None = 0,

		/// <summary>Draw dots</summary>
		Dot = 1,

		/// <summary>Draw crosses (⊹)</summary>
		Cross = 2,

		/// <summary>Draw X (⨉)</summary>
		X = 3,

		/// <summary>Draw plus (+)</summary>
		Plus = 4,

		/// <summary>Draw discs</summary>
		Disc = 5,

		/// <summary>Draw triangles (△)</summary>
		Triangle = 6,

		/// <summary>Draw small squares (◽)</summary>
		SmallSquare = 7,

		/// <summary>Draw squares (◻)</summary>
		Square = 8,
	}
}
