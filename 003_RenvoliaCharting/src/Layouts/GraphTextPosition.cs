namespace Renvolia.Charting.Layouts
{
	/// <summary>
	/// Natural is 0, so it is the default for unset fields.
	/// </summary>
	public enum GraphTextPosition
	{
		/// <summary>Natural order of values</summary>
		Natural,

		/// <summary>Opposite order of values</summary>
		Opposite,
	}

}
