namespace Renvolia.Web.Mvc.Soap
{
	using Renvolia.Injection;

	/// <summary>Factory that creates SOAP web service controllers using the dependency resolver</summary>
	public class GenericSoapWebServiceFactory<TController> : SoapWebServiceFactoryBase
		where TController : SoapWebService
	{

		public GenericSoapWebServiceFactory(string serviceName = null, string serviceUri = null)
			: base(typeof(TController), serviceName, serviceUri)
		{ }

		public override MvcController CreateController(MvcControllerContext context)
		{
			// Each call builds a new instance through the request's resolver, so constructor
			// dependencies come from the container.
			return (MvcController) context.Resolver.New(this.ControllerType);
		}

	}

}
