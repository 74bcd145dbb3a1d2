#pragma warning restore nullable
namespace Renvolia.Web.Hosting.Identity
{

	/// <summary>Associates an login with a user.</summary>
	public sealed class UserLoginInfo
	{

		/// <summary>Initializes a new instance of <see cref="UserLoginInfo"/>.</summary>
		public UserLoginInfo(string loginProvider, string providerKey)
		{
			// Both values are stored as given; null is not rejected here.
			this.LoginProvider = loginProvider;
			this.ProviderKey = providerKey;
		}

		/// <summary>Identifies the external login provider.</summary>
		public string LoginProvider { get; set; }

		/// <summary>Uniquely identifies a user for the login provider.</summary>
		public string ProviderKey { get; set; }

	}

}
