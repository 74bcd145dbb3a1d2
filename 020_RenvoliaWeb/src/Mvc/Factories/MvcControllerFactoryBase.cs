namespace Renvolia.Web.Mvc.Factories
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Base class of the factories of MVC controllers</summary>
	public abstract class MvcControllerFactoryBase : IMvcControllerFactory
	{

		protected MvcControllerFactoryBase(Type typeOfController, string controllerName = null, string virtualPath = null)
		{
			Contract.NotNull(typeOfController, nameof(typeOfController));

			this.ControllerType = typeOfController;
			// the name comes first, because the default path may be built from it
			this.ControllerName = !string.IsNullOrEmpty(controllerName) ? controllerName : ComputeControllerName(typeOfController);
			this.VirtualPath = !string.IsNullOrEmpty(virtualPath) ? virtualPath : ComputeVirtualPath(typeOfController, this.ControllerName);
		}

		public Type ControllerType { get; }

		public string ControllerName { get; }

		public string VirtualPath { get; }

		public virtual bool IsReusable => false;

		/// <summary>Name declared by the controller's attribute, else the type name without its "Controller" suffix</summary>
		protected virtual string ComputeControllerName(Type typeOfController)
		{
			var name = MvcController.GetCustomAttribute<ControllerAttribute>(typeOfController)?.ControllerName;
			if (string.IsNullOrEmpty(name))
			{ // "FooController" => "Foo"
				name = typeOfController.Name;
				if (name.Length > 10 && name.EndsWith("Controller", StringComparison.Ordinal))
				{
					name = name.Substring(0, name.Length - 10);
				}
			}
			return name;
		}

		/// <summary>Path declared by the controller's attribute, or null</summary>
		protected virtual string ComputeVirtualPath(Type typeOfController, string controllerName)
		{
			return MvcController.GetCustomAttribute<ControllerAttribute>(typeOfController)?.VirtualPath;
		}

		public abstract MvcController CreateController(MvcControllerContext context);

		public virtual void ReleaseController(MvcController controller)
		{
			if (controller is IDisposable disp) disp.Dispose();
		}

		public virtual IList<IMvcAction> EnumActions()
		{
			return MvcController.EnumMvcActions(this);
		}

		public virtual string GetActionUrl(string action)
		{
			return null;
		}

	}

}
