namespace Renvolia.Printing.Ipp.Server
{
	/// <summary>Paths of an IPP server: printers are under {BasePath}/{PrintersSubPath}/, jobs under {BasePath}/{JobsSubPath}/</summary>
	public class IppServerOptions
	{
		/// <summary>Root path, without a trailing '/'</summary>
		public string BasePath { get; set; } = IppServerMiddlewareOptions.DefaultPath;

		public string PrintersSubPath { get; set; } = "printers";

		public string JobsSubPath { get; set; } = "jobs";
	}
}
