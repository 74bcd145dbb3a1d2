/*
 * Carries the login page settings: AuthC and AuthK switches with their domains and mode, whether
 * anonymous access is allowed, administrator contact details, the version, a ping delay in
 * milliseconds, and an error with its own HasError flag.
 */
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public class LoginViewModel
	{
		public bool AuthCEnabled { get; set; }
		public string AuthCDomain { get; set; }

		public bool AuthKEnabled { get; set; }
		public string AuthKDomain { get; set; }
		public LoginMode AuthKMode { get; set; }

		public bool AuthAllowAnonymous { get; set; }

		public string AdminMail { get; set; }
		public string AdminName { get; set; }
		public string AdminPhone { get; set; }
		public string WatchdocVersion { get; set; }

		public int PingDelayMs { get; set; }

		public WesError Error { get; set; }
		public bool HasError { get; set; }
	}
}
