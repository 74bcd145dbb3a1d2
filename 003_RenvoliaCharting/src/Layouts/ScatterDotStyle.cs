namespace Renvolia.Charting.Layouts
{

	/// <summary>
	/// Unlike LineDotStyle there is no None; the default 0 is Dot. Numbers differ between the two
	/// enums, so don't cast across them.
	/// </summary>
	public enum ScatterDotStyle
	{
		/// <summary>Draw dots</summary>
		Dot = 0,

		/// <summary>Draw crosses (⊹)</summary>
		Cross = 1,

		/// <summary>Draw pixels (•)</summary>
		Pixel = 2, //DOT de la taille d'un pixel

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
