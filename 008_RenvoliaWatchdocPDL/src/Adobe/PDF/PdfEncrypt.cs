using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Compact wrapper around a PDF /Encrypt dictionary</summary>
	[DebuggerDisplay("Filter={Filter}, V={Version}")]
	public sealed class PdfEncrypt
	{

		/// <summary>
		/// Holds the /Encrypt dictionary as given; every property reads its entry again on each
		/// access, so nothing is cached or checked here.
		/// </summary>
		public PdfEncrypt(PdfDict data)
		{
			this.Data = data;
		}

		/// <summary>
		/// Set only by the constructor and never replaced, so all properties see the same
		/// dictionary.
		/// </summary>
		private PdfDict Data { get; }

		/// <summary>
		/// Raw access for entries with no typed property. O and U are read only as hex strings; an
		/// entry in any other string form yields null from those properties.
		/// </summary>
		public PdfValue this[string name] => this.Data[name];

		/// <summary>Name of the standard security handler (Required)</summary>
		public string? Filter => this.Data["Filter"].TryAdaptToString();

		/// <summary>A code specifying the algorithm to be used in encrypting and decrypting the document (PDF 1.4) (Optional)</summary>
		public int? Version => this.Data["V"].TryAdaptToInt32();

		/// <summary>The length of the encryption key, in bits (PDF 1.4) (Optional)</summary>
		public int? Length => this.Data["Length"].TryAdaptToInt32();

		/// <summary>A dictionary whose keys shall be crypt filter names and whose values shall be the corresponding crypt
		/// filter dictionaries (PDF 1.5) (Optional; PDF 1.5, but required when V is 4)</summary>
		public PdfDict? CryptFilters => this.Data.GetDict("CF");

		/// <summary>The name of the crypt filter that shall be used by default when decrypting streams (Required if CF is
		/// present; PDF 1.5, but required when V is 4)</summary>
		public string? StreamFilter => this.Data["StmF"].TryAdaptToString();

		/// <summary>The name of the crypt filter that shall be used when decrypting all strings in the document (Required if
		/// CF is present; PDF 1.5, but required when V is 4)</summary>
		public string? StringFilter => this.Data["StrF"].TryAdaptToString();

		/// <summary>A number specifying which revision of the standard security handler shall be used to interpret this
		/// dictionary (PDF 1.4) (Required)</summary>
		public int? Revision => this.Data["R"].TryAdaptToInt32();

		/// <summary>A 32-byte string, based on both the owner and user passwords, that shall be used in computing the
		/// encryption key and in determining whether a valid owner password was entered (Required)</summary>
		public PdfHexString? OwnerPassword => this.Data["O"] as PdfHexString;

		/// <summary>A 32-byte string, based on the user password, that shall be used in determining whether to prompt the user for
		/// a password and, if so, whether a valid user or owner password was entered (Required)</summary>
		public PdfHexString? UserPassword => this.Data["U"] as PdfHexString;

		/// <summary>A set of flags specifying which access permissions shall be granted when the document is opened with
		/// user access. The value of this entry shall be as described in 7.6.3.2, "Standard security handler, Table 22".
		/// These flags only prevent the encrypted document being edited or data being extracted by a PDF file processor
		/// (such as Acrobat) that has been made to behave itself when the document has been opened only with
		/// user access (Required).</summary>
		public int? Permissions => this.Data["P"].TryAdaptToInt32();
	}
}
