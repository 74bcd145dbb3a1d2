#pragma warning disable 1591

namespace Renvolia.WES.Java
{

	/// <summary>
	/// Only OK (7) marks a valid signature. The default 0 is NoDateField, so an unset result never
	/// reads as OK.
	/// </summary>
	public enum SignatureCheckResult
	{
		/// <summary>No Date Field</summary>
		NoDateField = 0,
		/// <summary>Request too old</summary>
		RequestTooOld = 1,
		/// <summary>Missing header</summary>
		MissingHeader = 2,
		/// <summary>Wrong Authentication method</summary>
		WrongAuthenticationMethod = 3,
		/// <summary>Hash Mismatch</summary>
		HashMismatch = 4,
		/// <summary>Invalid Signature</summary>
		InvalidSignature = 5,
		/// <summary>Missing Authorization</summary>
		NoAuthorization = 6,
		/// <summary>Valid Signature</summary>
		OK = 7
	}

}

#pragma warning restore 1591
