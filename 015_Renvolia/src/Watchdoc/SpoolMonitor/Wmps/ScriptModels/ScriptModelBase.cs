/*
 * Fields shared by the queue models; the only ones any constructor here fills are OperationId and
 * MasterFqdn.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels
{
	public class ScriptModelBase
	{
		public string OperationId { get; set; }
		public bool IsDebug { get; set; }
		public string LibFolderPath { get; set; }
		public string MasterFqdn { get; set; }
		public string ConnectId { get; set; }
	}
}
