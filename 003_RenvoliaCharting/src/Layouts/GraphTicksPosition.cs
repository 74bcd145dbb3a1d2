namespace Renvolia.Charting.Layouts
{
	/// <summary>
	/// Down is 0, so it is the default for unset fields.
	/// </summary>
	public enum GraphTicksPosition
	{
		/// <summary>Ticks down</summary>
		Down,

		/// <summary>Ticks centered</summary>
		Centered,

		/// <summary>Ticks up</summary>
		Up,

		/// <summary>Ticks inside the plot area (up)</summary>
		Inside = Up,
	}

}
