using Renvolia.Authentication;

namespace Renvolia.WES.HP.ViewModels
{
	/// <summary>
	/// Carries the session token and whether to show the self-registration success message.
	/// </summary>
	public class SelfRegDoneViewModel
	{
		/// <summary> Gets or sets a value indicating whether control flag to display self-validation success message. </summary>
		public bool ShowSelfRegSuccessMessage { get; set; }

		/// <summary> Gets or sets User authentication Token.<see cref="Token"/> </summary>
		public Token Token { get; set; }
	}
}
