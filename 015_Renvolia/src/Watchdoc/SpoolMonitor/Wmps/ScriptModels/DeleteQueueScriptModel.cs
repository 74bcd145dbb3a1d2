/*
 * Carries the printer name, host, server and queue id for removing a queue, with the shared base
 * fields; the caller sets every property.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels
{
	public class DeleteQueueScriptModel : ScriptModelBase
	{
		public string PrinterName { get; set; }
		public string Fqdn { get; set; }
		public string Server { get; set; }
		public string WatchdocQueueId { get; set; }

		public DeleteQueueScriptModel()
		{
		}
	}
}
