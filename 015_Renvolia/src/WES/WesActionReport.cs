using System.Collections.Generic;

namespace Renvolia.WES
{
	/// <summary>Outcome of one remote action (install, uninstall, check...) of the WES of a queue, with the report of each of its tasks.</summary>
	public class WesActionReport
	{
		/// <summary>Queue the action ran on</summary>
		public string QueueId { get; set; }

		/// <summary>Action that ran</summary>
		public WesActionType Action { get; set; }

		/// <summary>True when the action succeeded</summary>
		public bool IsSuccess { get; set; }

		/// <summary>Error code, when the action failed</summary>
		public string Error { get; set; }

		/// <summary>Error message, when the action failed</summary>
		public string ErrorMessage { get; set; }

		/// <summary>Report of each task of the action</summary>
		public List<WesTaskReport> Reports { get; set; }
	}
}
