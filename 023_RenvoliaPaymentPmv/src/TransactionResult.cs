namespace Renvolia.Payment.Pmv
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Xml.Serialization;

	/// <summary>
	/// Represents the result of an operation
	/// </summary>
	public sealed class TransactionResult
	{
		/// <summary>Gets the error code</summary>
		public TransactionErrorCode ErrorCode { get; set; }

		/// <summary>
		/// Created with the object and get-only, so it is never null. Callers append entries
		/// instead of assigning a new list.
		/// </summary>
		public List<Tuple<string, double>> PmvAmountList { get; } = new List<Tuple<string, double>>();
	}
}
