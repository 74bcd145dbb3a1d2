#nullable enable
namespace Renvolia.Watchdoc.SpoolMonitor.EcoEstimator
{
	#region Usings...

	using System.Xml.Serialization;

	#endregion

	#region Class Consumption

	/// <summary>Represents the printing, scanning, and fax consumption</summary>
	public sealed class Consumptions
	{
		/// <summary>
		/// Printing consumption
		/// </summary>
		public ConsumptionEntry Printing { get; set; }

		/// <summary>
		/// Scan consumption
		/// </summary>
		public ConsumptionEntry Scan { get; set; }

		/// <summary>
		/// Photocopy consumption
		/// </summary>
		public ConsumptionEntry Photocopy { get; set; }

		/// <summary>
		/// Fax consumption
		/// </summary>
		public ConsumptionEntry Fax { get; set; }
	}

	#endregion

	#region Class ConsumptionEntry

	/// <summary>Represents print volume details, by formats, sides, and colors</summary>
	public class ConsumptionEntry
	{
		/// <summary>
		/// The estimator error rate.
		/// </summary>
		[XmlAttribute]
		public float DataError { get; set; }

		/// <summary>
		/// The number of A4 printed pages in color.
		/// </summary>
		public int ColoredA4PageCount { get; set; }

		/// <summary>
		/// The number of A4 printed pages in simplex on only one side of the sheet.
		/// </summary>
		public int SimplexA4SheetCount { get; set; }

		/// <summary>
		/// The number of A4 pages printed in simplex but on more than one sheet.
		/// </summary>
		public int SimplexCouldBeDuplexA4SheetCount { get; set; }

		/// <summary>
		/// The number of A4 printed pages in duplex on two sides of the sheet.
		/// </summary>
		public int DuplexA4SheetCount { get; set; }

		/// <summary>
		/// The total number of pages printed in A4 format
		/// </summary>
		public int TotalA4PageCount { get; set; }

		/// <summary>
		/// The number of A3 printed pages in color.
		/// </summary>
		public int ColoredA3PageCount { get; set; }

		/// <summary>
		/// The number of A3 printed pages in simplex on only one side of the sheet.
		/// </summary>
		public int SimplexA3SheetCount { get; set; }

		/// <summary>
		/// The number of A3 pages printed in simplex but on more than one sheet.
		/// </summary>
		public int SimplexCouldBeDuplexA3SheetCount { get; set; }

		/// <summary>
		/// The number of A3 printed pages in duplex on two sides of the sheet.
		/// </summary>
		public int DuplexA3SheetCount { get; set; }

		/// <summary>
		/// The total number of pages printed in A3 format
		/// </summary>
		public int TotalA3PageCount { get; set; }

		/// <summary>
		/// The total number of color printed pages.
		/// </summary>
		[XmlAttribute]
		public int ColoredPageCount { get; set; }

		/// <summary>
		/// The total number of simple sided printed sheets.
		/// </summary>
		[XmlAttribute]
		public int SimplexSheetCount { get; set; }

		/// <summary>
		/// The total number of pages printed in simplex but on more than one sheet.
		/// </summary>
		public int SimplexCouldBeDuplexSheetCount { get; set; }

		/// <summary>
		/// The total number of duplex sided printed sheets.
		/// </summary>
		[XmlAttribute]
		public int DuplexSheetCount { get; set; }

		/// <summary>
		/// The total number of pages printed.
		/// </summary>
		[XmlAttribute]
		public int TotalPageCount { get; set; }

		/// <summary>
		/// The total cost of the consumption.
		/// </summary>
		[XmlAttribute]
		public float TotalCost { get; set; }
	}

	#endregion

	#region Class AppConsumption

	/// <summary>Represents the consumption of a given application, relative to the entire deposit consumption</summary>
	public class AppConsumption : ConsumptionEntry
	{
		/// <summary>
		/// The name of the application that has made the consumption.
		/// </summary>
		[XmlAttribute]
		public string Application { get; set; }

		/// <summary>
		/// The percentage of consumption of the application, relative to the entire park's consumption.
		/// </summary>
		[XmlAttribute]
		public float ProportionPercent { get; set; }
	}

	#endregion

	#region Class ConsumptionByMonth

	/// <summary>Represents the consumption for one month</summary>
	public sealed class ConsumptionByMonth
	{
		/// <summary>
		/// The year of the month.
		/// </summary>
		[XmlAttribute]
		public int Year { get; set; }

		/// <summary>
		/// The traded month number (range 1-12)
		/// </summary>
		[XmlAttribute]
		public int Month { get; set; }

		/// <summary>
		/// The total number of printed sheets.
		/// </summary>
		[XmlAttribute]
		public int SheetCount { get; set; }

		/// <summary>
		/// The total number of printed pages.
		/// </summary>
		[XmlAttribute]
		public int PageCount { get; set; }

		/// <summary>
		/// The total cost for the consumption of this month.
		/// </summary>
		[XmlAttribute]
		public float Cost { get; set; }
	}

	#endregion
}
