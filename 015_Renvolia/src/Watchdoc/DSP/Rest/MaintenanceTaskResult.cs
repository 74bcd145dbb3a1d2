/*
 * Carries the outcome of one maintenance step: its title, success flag, summary text, step
 * messages and key/value data.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public sealed class MaintenanceTaskResult
	{
		public string Title { get; set; }
		public bool IsSuccess { get; set; }
		public string ResultMessage { get; set; }
		public List<string> Messages { get; set; }
		public Dictionary<string, string> ResultData { get; set; }
	}
}
