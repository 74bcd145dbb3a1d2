using System.Collections.Generic;

namespace Renvolia.WES
{
	/// <summary>Outcome of one task of a WES action, with the reports of its own steps.</summary>
	public class WesTaskReport
	{
		/// <summary>Name of the task</summary>
		public string TaskName { get; set; }

		/// <summary>True when the task succeeded</summary>
		public bool IsSuccess { get; set; }

		/// <summary>True when the task succeeded with something to look at</summary>
		public bool IsWarning { get; set; }

		/// <summary>Message of the task</summary>
		public string Message { get; set; }

		/// <summary>Error of the task, when it failed</summary>
		public string Error { get; set; }

		/// <summary>Reports of the steps of the task</summary>
		public List<WesTaskReport> Subreports { get; set; }
	}
}
