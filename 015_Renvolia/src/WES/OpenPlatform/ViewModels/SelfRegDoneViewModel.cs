/*
 * Pairs a token with a flag saying whether to show a success message.
 */
namespace Renvolia.WES.OpenPlatform.ViewModels
{
	using Authentication;

	public class SelfRegDoneViewModel
	{
		public Token Token { get; set; }

		public bool ShowSelfRegSuccessMessage { get; set; }
	}
}
