#pragma warning disable 1591
// ReSharper disable InconsistentNaming
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	/// <summary>UQ (Universal Queue) ViewModel</summary>
	public record UQViewModel
	{
#pragma warning restore 1591

		/// <summary>UQ ID</summary>
		public string Id { get; set; }

		/// <summary>Queue name</summary>
		public string Name { get; set; }

		/// <summary>
		/// Record equality also checks runtime type, so a derived record never equals a plain
		/// UQViewModel.
		/// </summary>
		public bool IsWin32 { get; set; }

		public string DriverName { get; set; }

		public string DriverVersion { get; set; }
	}
}
