/*
 * Holds a success-message flag and an authentication token for a view.
 */
namespace Renvolia.WES.Oki.ViewModels
{
	using Renvolia.Authentication;

    public class SelfRegDoneViewModel
    {
		public bool ShowSelfRegSuccessMessage { get; set; }
		public Token Token { get; set; }
	}
}
