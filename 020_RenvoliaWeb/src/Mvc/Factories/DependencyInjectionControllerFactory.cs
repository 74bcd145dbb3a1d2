namespace Renvolia.Web.Mvc.Factories
{
	using System;
	using Renvolia.Injection;

	/// <summary>Factory that creates controllers of a given type through the request's service resolver</summary>
	public class DependencyInjectionControllerFactory : MvcControllerFactoryBase
	{

		public DependencyInjectionControllerFactory(Type typeOfController, string controllerName = null, string virtualPath = null)
			: base(typeOfController, controllerName, virtualPath)
		{ }

		public override MvcController CreateController(MvcControllerContext context)
		{
			return (MvcController) context.Resolver.New(this.ControllerType);
		}

	}

}
