namespace Renvolia.Web.Mvc.Security
{

	/// <summary>Authentication that an action requires</summary>
	public enum MvcSecurityMode
	{
		/// <summary>Takes the mode of the application</summary>
		Default = 0,
		Inherit = Default,
		/// <summary>No authentication</summary>
		Anonymous,
		AllowAnonymous = Anonymous,
		/// <summary>Authenticates, but lets an anonymous user through</summary>
		Optional,
		/// <summary>Refuses an anonymous user</summary>
		Required,
		/// <summary>Application in active mode: the authentication answers the anonymous user</summary>
		ActiveRequired,
		/// <summary>Application in passive mode</summary>
		PassiveRequired,
	}

}
