namespace Renvolia.Web.Mvc
{
	using System;
	using System.Collections.Generic;

	/// <summary>Creates the controllers of an MVC application, and lists their actions</summary>
	public interface IMvcControllerFactory
	{
		/// <summary>Type of the controllers created</summary>
		Type ControllerType { get; }

		/// <summary>Name of the controller</summary>
		string ControllerName { get; }

		/// <summary>Application-relative path under which the actions are routed, or null</summary>
		string VirtualPath { get; }

		/// <summary>If true, one controller serves every request of a connection</summary>
		bool IsReusable { get; }

		MvcController CreateController(MvcControllerContext context);

		void ReleaseController(MvcController controller);

		IList<IMvcAction> EnumActions();

		/// <summary>Route template of an action, or null for the default</summary>
		string GetActionUrl(string action);
	}

}
