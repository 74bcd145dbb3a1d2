/*
 * Holds a job count and an authentication token for a view.
 */
namespace Renvolia.WES.Oki.ViewModels
{
	using Renvolia.Authentication;
    public class ChoiceViewModel
    {
		public int NbJobs { get; set; }
		public Token Token { get; set; }
	}
}
