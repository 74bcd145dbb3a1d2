namespace Renvolia.Web.Hosting.Identity
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Manages the users kept in a <see cref="IUserStore{TUser}">user store</see></summary>
	/// <typeparam name="TUser">Type of the users</typeparam>
	public class UserManager<TUser>
		where TUser : class
	{

		public UserManager(IUserStore<TUser> store)
		{
			Contract.NotNull(store);
			this.Store = store;
		}

		/// <summary>Store that holds the users</summary>
		public IUserStore<TUser> Store { get; }

		/// <summary>Rules that the users' passwords follow</summary>
		public IdentityOptions Options { get; } = new IdentityOptions();

		/// <summary>True if the store keeps a security stamp for each user</summary>
		public bool SupportsUserSecurityStamp => this.Store is IUserSecurityStampStore<TUser>;

		public string GetUserId(TUser user) => this.Store.GetUserId(user);

		public string GetSecurityStamp(TUser user) => ((IUserSecurityStampStore<TUser>) this.Store).GetSecurityStamp(user);

	}

}
