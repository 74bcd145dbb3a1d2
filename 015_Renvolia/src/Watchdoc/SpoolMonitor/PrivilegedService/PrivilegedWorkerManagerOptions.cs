/*
 * Selects the worker client kind and the ticket database path for initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	public sealed class PrivilegedWorkerManagerOptions
	{
		public PrivilegedWorkerManagerClientTypes ClientType { get; set; }
		public string JsDBPath { get; set; }
	
	}
}
