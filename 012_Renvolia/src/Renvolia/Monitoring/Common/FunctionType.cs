namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Stores function types
	/// </summary>
	public enum FunctionType
	{
		/// <summary>
		/// Total page count
		/// </summary>
		total,

		/// <summary>
		/// Network printing (count)
		/// </summary>
		print,

		/// <summary>
		/// Direct file printing (PDF, XPS, etc.) throw network
		/// </summary>
		directPrint,

		/// <summary>
		/// USB printing (rather external data access than "USB input" from printing)
		/// </summary>
		usbPrint,

		/// <summary>
		/// Hard storage printing
		/// </summary>
		hddPrint,

		/// <summary>
		/// Report printing (max density pages, etc.)
		/// </summary>
		report,

		/// <summary>
		/// Local copy count
		/// </summary>
		copy,

		/// <summary>
		/// Scan (any way)
		/// </summary>
		scan,

		/// <summary>
		/// Scan to mail description
		/// </summary>
		scanToMail,

		/// <summary>
		/// Scan to computer's hard storage
		/// </summary>
		scanToHDD,

		/// <summary>
		/// Values are implicit by position from total at 0: scanADF is 10, scanFlatbed 11.
		/// </summary>
		scanADF,

		scanFlatbed,

		/// <summary>
		/// Fax reception
		/// </summary>
		faxIn,

		/// <summary>
		/// Fax transmission (output: believed to be quite never counted)
		/// </summary>
		faxOut,

		/// <summary>
		/// other is 14, in the middle of the list. Adding a member anywhere but after
		/// prtMarkerLifeCount shifts every later number.
		/// </summary>
		other,

		mobilePrint,

		/// <summary>
		/// Number of pages scanned.
		/// </summary>
		scanSent,

		/// <summary>
		/// Print and Fax in : addition of print and faxIn
		/// </summary>
		printAndFaxIn,

		/// <summary>
		/// Copy and print : addition of copy and print
		/// </summary>
		copyAndPrint,

		/// <summary>
		/// scanADFDX is 19, after the combined counters printAndFaxIn 17 and copyAndPrint 18.
		/// </summary>
		scanADFDX,
		
		scanToUsb,
		
		scanToFtp,
		
		/// <summary>
		/// Last member, value 22.
		/// </summary>
		prtMarkerLifeCount
	}
}
