using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Gives the route of an action, relative to its controller; the verbs come from the other attributes of the method</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RouteAttribute : MvcActionAttribute
	{

		public RouteAttribute(string template)
			: base(template)
		{ }

	}

}
