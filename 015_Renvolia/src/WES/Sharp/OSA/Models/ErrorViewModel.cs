/*
 * View models for Sharp OSA pages: an error view holding resource keys for its title and message,
 * and a choice view holding a job count and an authentication token.
 */
using Renvolia.Authentication;

namespace Renvolia.WES.Sharp.OSA.Models
{
	public class ErrorViewModel
	{
		public bool OsaApp { get; set; }
		public bool HasError { get; set; }
		public string WmlTitleKey { get; set; }
		public string WmlMessageKey { get; set; }
	}

	public class ChoiceViewModel
	{
		public int NbJobs { get; set; }
		public Renvolia.Authentication.Token Token { get; set; }
		public bool OsaApp { get; set; }
	}

}
