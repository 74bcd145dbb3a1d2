/*
 * Builds two schedulers named "Data" and "ExportPdf" with the given worker counts, plus one
 * PdfConverter sharing the Razor engine and content provider. All three are exposed as public
 * fields.
 */
namespace Renvolia.Monitoring.PdfConverter
{
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;

	public class ReportFactory
	{

		public OperationScheduler DataScheduler;
		public OperationScheduler ExportScheduler;
		public PdfConverter PdfConverter;

		public ReportFactory(int dataWorkers, int exportPdfWorkers, RazorEngine razorEngine, IDspContentProvider provider)
		{
			this.DataScheduler = new OperationScheduler("Data", dataWorkers);
			this.ExportScheduler = new OperationScheduler("ExportPdf", exportPdfWorkers);
			this.PdfConverter = new PdfConverter(razorEngine, provider);
		}
	}
}
