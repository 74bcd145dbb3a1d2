namespace Renvolia.Globalization
{
	using System.Globalization;

	/// <summary>Cultures that formatting code passes to ToString and Parse</summary>
	public static class CultureHelpers
	{
		/// <summary>The invariant culture</summary>
		public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
	}
}
