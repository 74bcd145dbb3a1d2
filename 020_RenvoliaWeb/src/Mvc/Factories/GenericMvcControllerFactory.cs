/*
 * Creates controllers by asking each request's resolver for a new instance of TController, the
 * type that this factory gives to its base.
 */
namespace Renvolia.Web.Mvc.Factories
{
	using Renvolia.Injection;

	/// <summary>Factory that creates the controllers through the request's service resolver</summary>
	public class GenericMvcControllerFactory<TController> : MvcControllerFactoryBase
		where TController : MvcController
	{

		/// <summary>
		/// A null name or path is passed to the base factory unchanged.
		/// </summary>
		public GenericMvcControllerFactory(string controllerName = null, string virtualPath = null)
			: base(typeof(TController), controllerName, virtualPath)
		{ }

		public override MvcController CreateController(MvcControllerContext context)
		{
			return (MvcController) context.Resolver.New(this.ControllerType);
		}

	}

}
