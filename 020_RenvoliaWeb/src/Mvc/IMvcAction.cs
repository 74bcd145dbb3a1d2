namespace Renvolia.Web.Mvc
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Security;

	/// <summary>Action of an MVC application, that a route leads to</summary>
	public interface IMvcAction
	{
		/// <summary>Name of the action</summary>
		string Name { get; }

		/// <summary>Name of the controller of the action</summary>
		string Controller { get; }

		/// <summary>Full name of the action (unique in its application)</summary>
		string FullName { get; }

		/// <summary>Application-relative path of the action ("~/...")</summary>
		string RoutePath { get; }

		/// <summary>Type of the controller that runs the action</summary>
		Type ControllerType { get; }

		/// <summary>Authentication that the action requires</summary>
		MvcSecurityMode SecurityMode { get; }

		/// <summary>Route of the action, or null if it has none</summary>
		RouteDefinition Route { get; }

		/// <summary>Tests whether the request goes to this action</summary>
		MvcRouteMatch IsMatch(MvcControllerContext context, bool ignoreVerb);

		/// <summary>Runs the action for the request</summary>
		Task<DspResult> ExecuteAsync(MvcControllerContext context);
	}

}
