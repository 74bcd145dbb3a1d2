/*
 * Carries a self-registration view's mode and card id, plus administrator contact details and the
 * version for display.
 */
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public class SelfRegViewModel
	{
		public LoginMode SelfRegMode { get; set; }

		public string CardId { get; set; }

		public string AdminMail { get; set; }

		public string AdminName { get; set; }

		public string AdminPhone { get; set; }

		public string WatchdocVersion { get; set; }
	}
}
