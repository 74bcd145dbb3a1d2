namespace Renvolia.Watchdoc.Telemetry.Models
{
	/// <summary>Kind of a printer supply reported in telemetry</summary>
	public enum SupplyType
	{
		/// <summary>Toner of one colour</summary>
		TONER = 0,
		/// <summary>Drum of one colour</summary>
		DRUM,
		/// <summary>Maintenance part: fuser or transfer unit</summary>
		MAINT,
	}
}
