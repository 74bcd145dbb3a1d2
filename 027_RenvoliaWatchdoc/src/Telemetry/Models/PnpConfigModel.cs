/*
 * Reads printer discovery settings from an XML node: whether scanning for new printers is on, its
 * frequency string, and the test page mode, with PrintTestPageMode.None passed as that enum's
 * default.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	public class PnpConfigModel
	{
		public bool IsScanNewPrinterEnabled { get; set; }
		public string ScanNewPrinterFrequency { get; set; }
		public PrintTestPageMode PrintTestPageMode { get; set; }

		public PnpConfigModel() { }

		public PnpConfigModel(XmlNode pnpNode)
		{
			// A null node throws before any property is set.
			Contract.NotNull(pnpNode, nameof(pnpNode));

			this.IsScanNewPrinterEnabled = pnpNode.GetTagBool("discover-new-printer-enabled");
			this.ScanNewPrinterFrequency = pnpNode.GetTag("discover-new-printer-frequency", "00 02 * * *");
			this.PrintTestPageMode = pnpNode.GetTagEnum("print-test-page", PrintTestPageMode.None);
		}
	}
}
