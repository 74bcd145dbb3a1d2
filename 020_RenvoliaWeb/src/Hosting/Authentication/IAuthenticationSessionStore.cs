namespace Renvolia.Web.Hosting.Authentication
{

	/// <summary>Store of the authentication sessions of a plug-in (set in its options; the plug-ins of this library keep their state on the connection)</summary>
	public interface IAuthenticationSessionStore
	{
	}

}
