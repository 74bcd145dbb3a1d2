/*
 * Serves as the base for factories of SOAP controllers. The naming and path overrides read
 * WebServiceAttribute from the controller type and fall back to the type name and a "~/" path. The
 * constructor sets RouteOnSoapAction from the same attribute. EnumActions passes the factory
 * itself to SoapWebService.EnumSoapActions, so the generators and RouteOnSoapAction set here shape
 * each listed action.
 */
namespace Renvolia.Web.Mvc.Soap
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using Renvolia.Web.Mvc.Factories;

	/// <summary>Base class for factories of SOAP web service controllers</summary>
	public abstract class SoapWebServiceFactoryBase : MvcControllerFactoryBase, IMvcSoapWebServiceFactory, IMvcControllerFactory
	{

		protected SoapWebServiceFactoryBase(Type typeOfController, string serviceName = null, string serviceUri = null)
			: base(typeOfController, serviceName, serviceUri)
		{
			// This is only the starting value; the public setter can change it before actions are
			// listed.
			this.RouteOnSoapAction = ComputeRouteOnSoapAction(typeOfController);
		}

		public override IList<IMvcAction> EnumActions()
		{
			return SoapWebService.EnumSoapActions(this);
		}

		/// <summary>
		/// The action name is ignored.
		/// </summary>
		public override string GetActionUrl(string action)
		{
			// all the methods of a SOAP service share the same url
			return this.VirtualPath;
		}

		protected override string ComputeControllerName(Type typeOfController)
		{
			string name = null;
			var attrib = MvcController.GetCustomAttribute<WebServiceAttribute>(typeOfController);
			if (attrib != null)
			{
				name = attrib.ServiceName;
			}
			if (string.IsNullOrEmpty(name))
			{ // "FooService" => "Foo"
				name = typeOfController.Name;
				// Length > 7 keeps a type named just "Service" whole. For example, "FooService"
				// becomes "Foo", while "Service" stays "Service".
				if (name.Length > 7 && name.EndsWith("Service", StringComparison.Ordinal))
				{
					name = name.Substring(0, name.Length - 7);
				}
			}
			return name;
		}

		protected override string ComputeVirtualPath(Type typeOfController, string controllerName)
		{
			string path = null;
			var attrib = MvcController.GetCustomAttribute<WebServiceAttribute>(typeOfController);
			if (attrib != null)
			{
				path = attrib.ServiceUri;
			}
			if (string.IsNullOrEmpty(path))
			{
				// This builds from the ControllerName property, not from the controllerName
				// argument; "Foo" gives "~/Foo".
				path = "~/" + this.ControllerName;
			}
			return path;
		}

		protected virtual bool ComputeRouteOnSoapAction(Type typeOfController)
		{
			var attrib = MvcController.GetCustomAttribute<WebServiceAttribute>(typeOfController);
			return attrib != null && attrib.RouteOnSoapAction;
		}

		public bool RouteOnSoapAction { get; set; }

		/// <summary>
		/// Null here, and in the two name generators below, makes EnumSoapActions use
		/// SoapWebService's defaults: a null SOAPAction, and the method name plus "Request" or
		/// "Result".
		/// </summary>
		public Func<MethodInfo, string> SoapActionGenerator { get; set; }

		public Func<MethodInfo, string> RequestNameGenerator { get; set; }

		public Func<MethodInfo, string> ResultNameGenerator { get; set; }

	}

}
