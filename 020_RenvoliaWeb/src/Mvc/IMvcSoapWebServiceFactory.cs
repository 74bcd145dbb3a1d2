namespace Renvolia.Web.Mvc
{
	using System;
	using System.Reflection;

	/// <summary>Factory of the controllers of a SOAP web service</summary>
	public interface IMvcSoapWebServiceFactory : IMvcControllerFactory
	{
		/// <summary>If true, the web methods are told apart by their SOAPAction</summary>
		bool RouteOnSoapAction { get; }

		Func<MethodInfo, string> SoapActionGenerator { get; }

		Func<MethodInfo, string> RequestNameGenerator { get; }

		Func<MethodInfo, string> ResultNameGenerator { get; }
	}

}
