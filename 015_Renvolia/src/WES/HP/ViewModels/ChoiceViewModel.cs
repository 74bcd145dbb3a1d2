using Renvolia.Authentication;

namespace Renvolia.WES.HP.ViewModels
{
	/// <summary>
	/// Carries the spool count and session token for the choice view.
	/// </summary>
	public sealed class ChoiceViewModel
	{
		public int NbJobs { get; set; } // Number of spools

		public Token Token { get; set; }  // Session token
	}
}
