namespace Renvolia.Watchdoc.Simulation
{

	public enum NameFormat
	{
		/// <summary>
		/// None (0) is distinct from Identity (1), which keeps the name unchanged.
		/// </summary>
		None = 0,
		/// <summary>Keep identity (Foobar = Foobar, foobar = foobar, FOOBAR = FOOBAR)</summary>
		Identity = 1,
		/// <summary>camelCase</summary>
		CamelCasing = 2,
		/// <summary>ALL UPPER</summary>
		AllUpper = 3,
		/// <summary>First letter Uppercase</summary>
		FirstLetterUpper = 4,
		/// <summary>F. First letter Uppercase + dot</summary>
		FirstLetterUpperThenDot = 5
	}
}
