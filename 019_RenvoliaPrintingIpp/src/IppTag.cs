namespace Renvolia.Printing.Ipp
{
	/// <summary>Tags of the IPP encoding (RFC 8010, section 3.5): group delimiters, out-of-band values and value syntaxes</summary>
	public enum IppTag
	{
		// DELIMITERS

		Zero = 0x00,
		OperationAttributes = 0x01,
		JobAttributes = 0x02,
		EndOfAttributes = 0x03,
		PrinterAttributes = 0x04,
		UnsupportedAttributes = 0x05,
		SubscriptionAttributes = 0x06,
		EventNotificationAttributes = 0x07,
		ResourceAttributes = 0x08,
		DocumentAttributes = 0x09,
		SystemAttributes = 0x0A,

		// OUT-OF-BAND

		Unsupported = 0x10,
		Default = 0x11,
		Unknown = 0x12,
		NoValue = 0x13,
		NotSettable = 0x15,
		DeleteAttribute = 0x16,
		AdminDefine = 0x17,

		// INTEGER

		Integer = 0x21,
		Boolean = 0x22,
		Enum = 0x23,

		// OCTET STRING

		OctetString = 0x30,
		DateTime = 0x31,
		Resolution = 0x32,
		RangeOfInteger = 0x33,
		Collection = 0x34,
		BeginCollection = Collection,
		TextWithLanguage = 0x35,
		NameWithLanguage = 0x36,
		EndCollection = 0x37,

		// CHARACTER STRING

		TextWithoutLanguage = 0x41,
		NameWithoutLanguage = 0x42,
		Keyword = 0x44,
		Uri = 0x45,
		UriScheme = 0x46,
		Charset = 0x47,
		NaturalLanguage = 0x48,
		MimeMediaType = 0x49,
		MemberAttrName = 0x4A,
		MemberAttributeName = MemberAttrName,

		/// <summary>Several values of one attribute: no tag of the wire, each value is written with its own tag</summary>
		Array = 0x100,
	}
}
