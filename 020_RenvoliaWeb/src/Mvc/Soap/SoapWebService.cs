namespace Renvolia.Web.Mvc.Soap
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Serialization;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Security;
	using Renvolia.Web.Soap;
	using System;
	using JetBrains.Annotations;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Reflection;

	/// <summary>Base class for all SOAP WebService</summary>
	[PublicAPI]
	public abstract class SoapWebService : MvcController
	{

		private SoapMessage m_soapRequest;
		private SoapMessageBuilder m_soapResponse;

		#region Factory Methods

		/// <summary>Generate a <see cref="IMvcAction"/> for a user-defined SOAP web method</summary>
		/// <typeparam name="TController">Type du WebService</typeparam>
		/// <param name="methodName">Nom de la méthode SOAP à mapper</param>
		/// <returns>Handler associé à cette méthode</returns>
		public static MvcActionHandler GetCustomSoapAction<TController>(string methodName)
			where TController : SoapWebService, new()
		{
			var factory = new GenericSoapWebServiceFactory<TController>(null, null);

			// on récupère tous les objects qui match ce nom (case ignored)
			var type = factory.ControllerType;
			var method = MvcActionHandler.FindMethodByName(type, methodName);
			if (method == null) return null; // non trouvé

			string requestName = methodName + "Request";
			string resultName = methodName + "Result";

			string serviceUri = null;
			string soapAction = null;
			bool routeOnSoapAction = false;

			// créer une méthode de type RAW + binding
			return new WebMethodActionHandler(type, factory, method, serviceUri, soapAction, routeOnSoapAction, requestName, resultName);
		}

		/// <summary>Retourne la liste des méthodes SOAP hébergées par ce contrôleur</summary>
		internal static IList<IMvcAction> EnumSoapActions([JetBrains.Annotations.NotNull] IMvcSoapWebServiceFactory factory)
		{
			Contract.NotNull(factory, nameof(factory));

			var type = factory.ControllerType;

			// Only public instance methods are scanned, and only those with a WebMethodAttribute
			// become actions.
			var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public);
			var list = new List<IMvcAction>(methods.Length);
			string defaultUri = factory.VirtualPath;
			bool routeOnSoapAction = factory.RouteOnSoapAction;
			// Each generator set on the factory replaces its default; the default SOAPAction
			// generator yields null.
			var actionGenerator = factory.SoapActionGenerator ?? DefaultSoapActionGenerator;
			var requestGenerator = factory.RequestNameGenerator ?? DefaultRequestNameGenerator;
			var resultGenerator = factory.ResultNameGenerator ?? DefaultResultNameGenerator;
			foreach (var method in methods)
			{
				var attrib = PackActionAttributes(GetCustomAttributes<WebMethodAttribute>(method, true));
				if (attrib == null) continue;

				string serviceUri = attrib.Template;
				if (string.IsNullOrEmpty(serviceUri)) serviceUri = defaultUri;

				// defaults
				string soapAction = attrib.SoapAction ?? actionGenerator(method);
				string requestName = attrib.RequestName ?? requestGenerator(method);
				string resultName = attrib.ResultName ?? resultGenerator(method);
				// Strict SOAPAction routing applies if either the method or the factory asks for
				// it.
				bool requireSoapAction = attrib.RouteOnSoapAction | routeOnSoapAction;

				var actionHandler = new WebMethodActionHandler(type, factory, method, serviceUri, soapAction, requireSoapAction, requestName, resultName);

				var security = MvcSecurityAttribute.Pack(GetCustomAttributes<MvcSecurityAttribute>(method, true));
				if (security != null)
				{
					actionHandler.SecurityMode = security.Mode;
				}

				list.Add(actionHandler);
			}

			// handler pour un missing SOAP method !
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Instance;
			// The private handler is found by name, so renaming MissingMethodHandler silently
			// drops it. It is appended after every web method.
			var missingHandler = typeof(SoapWebService).GetMethod("MissingMethodHandler", flags);
			if (missingHandler != null)
			{
				var actionHandler = new MissingWebMethodActionHandler(type, factory, missingHandler, defaultUri, routeOnSoapAction);
				list.Add(actionHandler);
			}

			return list;
		}

		internal static IMvcSoapWebServiceFactory CreateSoapFactory(Type controllerType, string controllerName, string virtualPath)
		{
			Contract.NotNull(controllerType, nameof(controllerType));

			// check that it is a SOAP WebService
			if (!typeof(SoapWebService).IsAssignableFrom(controllerType))
			{
				throw ThrowHelper.InvalidOperationException("The specified controller type '{0}' does not derive from base class SoapWebService", TypeHelper.GetFriendlyName(controllerType));
			}

			// On crée une instance de GenericSoapWebServiceFactory
			var factory = Activator.CreateInstance(typeof(GenericSoapWebServiceFactory<>).MakeGenericType(controllerType), controllerName, virtualPath) as IMvcSoapWebServiceFactory;
			if (factory == null)
			{
				throw ThrowHelper.InvalidOperationException("Failed to create generic SOAP factory for controller type '{0}'", TypeHelper.GetFriendlyName(controllerType));
			}

			return factory;
		}

		/// <summary>Generateur du nom de la requête SOAP à partir de la méthode</summary>
		public static string DefaultRequestNameGenerator(MethodInfo method)
		{
			return method.Name + "Request";
		}

		/// <summary>Generateur du nom de la réponse SOAP à partir de la méthode</summary>
		public static string DefaultResultNameGenerator(MethodInfo method)
		{
			return method.Name + "Result";
		}

		/// <summary>Generateur de SOAPAction par défaut</summary>
		public static string DefaultSoapActionGenerator(MethodInfo method)
		{
			// A null SOAPAction means no action is matched on that header, so routing falls back
			// to the request's root element name.
			return null;
		}

		#endregion

		/// <summary>Request received by this SOAP service</summary>
		protected SoapMessage SoapRequest => m_soapRequest ?? (m_soapRequest = this.Request.GetSoapMessage() ?? SoapMessage.Empty());

		/// <summary>SOAP Response that will be returned to the client</summary>
		[AllowNull]
		public SoapMessageBuilder SoapResponse
		{
			// Created lazily. Setting null discards the current builder, and the next read creates
			// an empty one.
			get { return m_soapResponse ?? (m_soapResponse = new SoapMessageBuilder()); }
			set { m_soapResponse = value; }
		}

		/// <summary>
		/// Every error is marked handled. DspRequestAbortException, ArgumentException and
		/// InvalidOperationException become client faults; anything else becomes a server fault.
		/// The exception message is sent to the client, and server-fault details are always null.
		/// </summary>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			if (error is DspRequestAbortException)
			{ // not actually an error
				handled = true;
				return this.ClientFault(error.Message);
			}
			if (error is ArgumentException)
			{
				handled = true;
				return this.ClientFault(error.Message);
			}
			if (error is InvalidOperationException)
			{
				handled = true;
				return this.ClientFault(error.Message);
			}
			handled = true;
			string details = null;
			return this.ServerFault(error.Message, details);
		}

		#region Faults

		/// <summary>Return a SOAP:Fault to the client</summary>
		protected DspSoapFaultResult Fault(string faultCode, string faultString, string faultDetails = null, string faultActor = null)
		{
			return new DspSoapFaultResult(faultCode, faultString, faultDetails, faultActor);
		}

		/// <summary>Return a SOAP:FaultClient to the client</summary>
		protected DspSoapFaultResult ClientFault(string faultString, string faultDetails = null, string faultActor = null)
		{
			return DspSoapFaultResult.AsClientFault(faultString, faultDetails, faultActor);
		}

		/// <summary>Return a SOAP:FaultServer to the client</summary>
		protected DspSoapFaultResult ServerFault(string faultString, string faultDetails = null, string faultActor = null)
		{
			return DspSoapFaultResult.AsServerFault(faultString, faultDetails, faultActor);
		}

		#endregion

		#region Responses...

		//NOTE: on cache ces méthodes pour ne pas trop confondre avec la class main MvcController

		/// <summary>Return the SOAP message stored in the SoapResponse</summary>
		/// <returns>IhttpActionResult with the encoded SOAP response</returns>
		protected DspSoapResult Soap()
		{
			// m_soapResponse is only set by the SoapResponse getter, its setter or
			// Soap/Soap12(builder), so a builder must have been touched first.
			if (m_soapResponse == null) throw new InvalidOperationException("No SOAP result to return");

			return m_soapResponse.ToResult(SoapProtocolVersion.Soap11);
		}

		/// <summary>Wrap a simple response in a SOAP envelope</summary>
		/// <param name="body">Response body</param>
		/// <param name="header">Optional SOAP header (usually contains WS-Addressing elements)</param>
		/// <returns>HTTP (IHttpActionResult) response with the encapsulated SOAP Message</returns>
		protected DspSoapResult Soap(string body, string header = null)
		{
			return new DspSoapResult(body, header);
		}

		/// <summary>Wrap a simple response in a SOAP envelope</summary>
		/// <param name="message">SOAP Message</param>
		/// <returns>HTTP (IHttpActionResult) response with the encapsulated SOAP Message</returns>
		protected DspSoapResult Soap([JetBrains.Annotations.NotNull] SoapMessageBuilder message)
		{
			Contract.NotNull(message, nameof(message));

			// Stored so that SoapResponse returns this builder afterwards.
			m_soapResponse = message; // on mémorise pour le SoapScope et SoapResult;

			return message.ToResult(SoapProtocolVersion.Soap11);
		}

		protected DspSoapResult Soap12([JetBrains.Annotations.NotNull] SoapMessageBuilder message)
		{
			Contract.NotNull(message, nameof(message));

			m_soapResponse = message; // on mémorise pour le SoapScope et SoapResult;

			return message.ToResult(SoapProtocolVersion.Soap12);
		}

		#endregion

		/// <summary>Implémentation SOAP pour une méthode inexistante</summary>
		protected virtual DspResult OnMissingMethod()
		{
			// Returning null selects the default "Method Not Found" client fault.
			return null;
		}

		/// <summary>
		/// Private and reached only through the by-name lookup in EnumSoapActions.
		/// </summary>
		[UsedImplicitly] // appelé par WebMethodActionHandler
		private DspResult MissingMethodHandler()
		{
			// exécuter le handler utilisateur si coder (l'utilisateur peut faire un SoapResult.Empty)
			var handled = this.OnMissingMethod();
			if (handled != null) return handled;

			// envoyer une faute SOAP
			return ClientFault("Method Not Found");
		}

	}

}
