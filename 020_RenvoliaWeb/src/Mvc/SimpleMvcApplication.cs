/*
 * Builds an MvcApplication for one controller type. It supplies a GenericMvcControllerFactory for
 * TController when no factory is passed and forwards every other argument unchanged to the base
 * constructor.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Web.Hosting;

	public class SimpleMvcApplication<TController> : MvcApplication where TController : MvcController
	{
		public SimpleMvcApplication(string appName, string virtualPath, IDictionary<string, object> settings = null, IMvcControllerFactory factory = null, IServiceProvider services = null, IDspContentProvider provider = null)
			: base(appName, virtualPath, settings, factory ?? new Factories.GenericMvcControllerFactory<TController>(null, null), services, provider)
		{ }
	}
}
