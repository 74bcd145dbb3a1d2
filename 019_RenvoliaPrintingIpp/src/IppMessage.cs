namespace Renvolia.Printing.Ipp
{
	using System.Diagnostics;

	/// <summary>Base class of all IPP operations</summary>
	[DebuggerDisplay("Operation={Operation}")]
	public abstract class IppMessage
	{
		/// <summary>Collection of Operation attributes (required in requests and responses)</summary>
		protected readonly IppCollection _Op;

		/// <summary>Identifier of the operation performed by the message</summary>
		public abstract IppOperationId Operation { get; }

		/// <summary>Version of the protocol used by this message</summary>
		public IppVersion Version { get; set; }

		/// <summary>Custom identifier of the request/response pair</summary>
		public uint RequestId { get; set; } = 0;

		protected IppMessage(IppCollection op)
		{
			// A null collection becomes an empty one, so every accessor can use _Op without a null
			// check.
			_Op = op ?? new IppCollection();
		}

		public IppCharset AttributesCharset
		{
			get => _Op.Charset(IppCommonAttributes.AttributesCharset);
			set => _Op.Charset(IppCommonAttributes.AttributesCharset, value);
		}

		public IppNaturalLanguage AttributesNaturalLanguage
		{
			get => _Op.NaturalLanguage(IppCommonAttributes.AttributesNaturalLanguage);
			set => _Op.NaturalLanguage(IppCommonAttributes.AttributesNaturalLanguage, value);
		}

		/// <summary>
		/// Returns the live collection, so writes to it change this message.
		/// </summary>
		internal IppCollection GetCollection() => _Op;
		public string GetOperationName() => this.Operation.GetName();
		/// <summary>
		/// Looks only in the operation attributes, not in job or printer groups.
		/// </summary>
		public IppValue GetAttribute(string name) => _Op.Get(name);

		/// <summary>Serialize a message into an IPP frame</summary>
		public abstract IppFrame Serialize();

	}

}
