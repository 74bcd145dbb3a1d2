namespace Renvolia.FinishingEdition.SpoolEdition
{
	[System.Diagnostics.DebuggerDisplay("Begin={Begin}, End={End}, Length={Edition?.Length ?? 0}")]
	public sealed class SpoolEditionParams
	{

		public long Begin { get; set; }

		public long End { get; set; }

		/// <summary>
		/// Replacement bytes for Begin..End; null counts as empty, so 5 bytes over Begin=10, End=12
		/// give LengthDelta 3.
		/// </summary>
		public byte[] Edition { get; set; }

		/// <summary>Return the difference in length between the  before and after the edition</summary>
		public long LengthDelta => checked((Edition?.Length ?? 0) - End + Begin);

	}
}
