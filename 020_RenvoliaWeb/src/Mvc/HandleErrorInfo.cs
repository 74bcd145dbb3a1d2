/*
 * Holds an exception together with the controller and action names it came from, as three values
 * fixed by the constructor and read-only afterwards.
 */
using System;
using System.Collections.Concurrent;

namespace Renvolia.Web.Mvc
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Views;

	public class HandleErrorInfo
	{
		public HandleErrorInfo(Exception exception, string controllerName, string actionName)
		{
			this.Exception = exception;
			this.ControllerName = controllerName;
			this.ActionName = actionName;
		}

		public string ActionName { get; }

		public string ControllerName { get; }

		public Exception Exception { get; }
	}
}
