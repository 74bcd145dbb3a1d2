/*
 * Holds a token and an NbJobs count for the choice view.
 */
namespace Renvolia.WES.OpenPlatform.ViewModels
{
	using Authentication;
	using SoapManagement;

	public class ChoiceViewModel
	{
		public Token Token { get; set; }

		public int NbJobs { get; set; }
	}
}
