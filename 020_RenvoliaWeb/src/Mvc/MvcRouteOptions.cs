namespace Renvolia.Web.Mvc
{
	using System;

	/// <summary>Options of the route of an action</summary>
	[Flags]
	public enum MvcRouteOptions
	{
		Default = 0,
		/// <summary>Path arguments only match values of their type (digits for int and long)</summary>
		MatchArgumentsByType = 1,
	}

}
