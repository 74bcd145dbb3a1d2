namespace Renvolia.FinishingEdition
{
	/// <summary>
	/// Each side is nullable, so one margin can be set without the others.
	/// </summary>
	public sealed class Margins
	{
		/// <summary>
		/// Marge TOP
		/// </summary>
		public int ? TopMicron { get; set; }

		/// <summary>
		/// Marge BOTTOM
		/// </summary>
		public int? BottomMicron { get; set; }

		/// <summary>
		/// Marge LEFT
		/// </summary>
		public int? LeftMicron { get; set; }

		/// <summary>
		/// Marge RIGHT
		/// </summary>
		public int? RightMircon { get; set; }
	}
}
