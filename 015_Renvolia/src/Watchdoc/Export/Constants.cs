namespace Renvolia.Watchdoc.Export
{
	/// <summary>
	/// Source of the exported data
	/// </summary>
	public enum ExportSource
	{
		/// <summary>
		/// Invalid source
		/// </summary>
		Invalid = 0,

		/// <summary>
		/// Job list
		/// </summary>
		Jobs,

		/// <summary>
		/// Roles onward take implicit values after Jobs = 1, ending with Custom at 18.
		/// </summary>
		Roles,

		Users,

		Codes,

		Stations,

		Queues,

		Formats,

		Medias,

		Failures,

		Transactions,

		Supply,

		HardwareCounters,

		/// <summary>
		/// Expert system status for the server
		/// </summary>
		Status,

		Server,

		/// <summary>
		/// Queue supply statuses
		/// </summary>
		Supplies,

		/// <summary>
		/// Queu availability report
		/// </summary>
		Availability,

		/// <summary>
		/// Queues Statistics
		/// </summary>
		Stats,

		/// <summary>User-defined mapping configuration</summary>
		Custom,
	}

	/// <summary>
	/// Format kind for export renderer
	/// </summary>
	public enum ExportFormat
	{
		/// <summary>
		/// Invalid is 0, so an unset format reads as Invalid.
		/// </summary>
		Invalid = 0,
		Csv,
		Xml,
		Pdf,
		Html,
		Image,
		Excel,
		ExcelX,
	}

	/// <summary>
	/// Where to put the content of the export generation
	/// </summary>
	public enum ExportTarget
	{
		/// <summary>
		/// Invalid is 0, so an unset target reads as Invalid.
		/// </summary>
		Invalid = 0,
		Download,
		Mail,
		Store,
		Print,
		ExecuteProcess,
		PipeProcess
	}
}
