namespace Renvolia.Printing.Ipp.Server
{
	/// <summary>Identity of the sender of an IPP request</summary>
	public interface IIppIdentity
	{
		/// <summary>Kind of identity ("Unknown", "Anonymous", ...)</summary>
		string Type { get; }

		/// <summary>True if the identity may be granted access</summary>
		bool IsValid { get; }

		/// <summary>Identifier of the user, if any</summary>
		string? Id { get; }
	}
}
