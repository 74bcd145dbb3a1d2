namespace Renvolia.Monitoring.Samsung.Snmp
{
	/* Start of Enumerations and Textual Conventions */

	public enum ScmHrDevCountJobTypeTC
	{
		print = 1, /* Print */
		copy = 2, /* Copy */
		faxIn = 3, /* FaxIn */
		faxOut = 4, /* FaxOut */
		scan = 5, /* Scan */
		report = 6, /* Report */
		/// <summary>
		/// Codes are fixed numbers with gaps, leaving 7 to 10 and 13 to 20 unused, so members keep
		/// their explicit values and must not be renumbered.
		/// </summary>
		digitalSend = 11, /* DigitalSend */
		digitalReceive = 12, /* DigitalReceive */
		localStorage = 21 /* LocalStorage */
	} /* End of enumeration ScmHrDevCountJobTypeTC type definition */

	/// <summary>
	/// Sizes run 1 to 32 without gaps, and 0, the default value, has no name.
	/// </summary>
	public enum ScmHrDevCountMediaSizeTC
	{
		small = 1, /* Small */
		large = 2, /* Large */
		letter = 3, /* Letter */
		legal = 4, /* Legal */
		a4 = 5, /* A4 */
		executive = 6, /* Executive */
		jisB5 = 7, /* JisB5 */
		isoB5 = 8, /* IsoB5 */
		com10 = 9, /* Com10 */
		monarch = 10, /* Monarch */
		dl = 11, /* Dl */
		c5 = 12, /* C5 */
		postA6 = 13, /* PostA6 */
		c6 = 14, /* C6 */
		folio = 15, /* Folio */
		a5 = 16, /* A5 */
		statement = 17, /* Statement */
		a6 = 18, /* A6 */
		ledger = 19, /* Ledger */
		a3 = 20, /* A3 */
		jisB4 = 21, /* JisB4 */
		jpost = 22, /* Jpost */
		jpostd = 23, /* Jpostd */
		custom = 24, /* Custom */
		letterP = 25, /* LetterP */
		a4P = 26, /* A4P */
		jisB5P = 27, /* JisB5P */
		a5P = 28, /* A5P */
		executiveP = 29, /* ExecutiveP */
		statementP = 30, /* StatementP */
		a3Over = 31, /* A3oversized */
		b5Envelope = 32 /* B5envelope */
	} /* End of enumeration ScmHrDevCountMediaSizeTC type definition */

	public enum ScmHrDevCountDuplexTC
	{
		simplex = 1, /* SIMPLEX */
		duplex = 2, /* DUPLEX */
		duplexSingle = 3 /* DUPLEX_SINGLE */
	} /* End of enumeration ScmHrDevCountDuplexTC type definition */
	public enum ScmHrDevCountColorTC
	{
		fullColor = 1, /* full color */
		singleColor = 2, /* single color */
		monoColor = 3 /* mono color */
	} /* End of enumeration ScmHrDevCountColorTC type definition */

	public enum ScmHrDevCountUnitTC
	{
		other = 1,
		unknown = 2,
		tenThousandthsOfInches = 3,
		micrometers = 4,
		/// <summary>
		/// Codes 5, 6, 9 and 10 have no member. Casting such a received value still succeeds but
		/// gives an unnamed value.
		/// </summary>
		impressions = 7,
		sheets = 8,
		hours = 11,
		thousandthsOfOunces = 12,
		tenthsOfGrams = 13,
		hundrethsOfFluidOunces = 14,
		tenthsOfMilliliters = 15,
		feet = 16,
		meters = 17,
		items = 18,
		percent = 19,
	}

}
