namespace Renvolia.Web.Mvc.Soap
{
	using Renvolia.Injection;
	using Renvolia.Tools;
	using Renvolia.Web.Soap;
	using JetBrains.Annotations;
	using System;
	using System.Diagnostics;
	using System.Reflection;

	/// <summary>Associe une method d'une classe contrôleur à un verb et un UrlPattern</summary>
	[PublicAPI]
	[DebuggerDisplay("Request={m_requestName}, Result={m_resultName}")]
	public class WebMethodActionHandler : MvcActionHandler
	{
		private readonly string m_serviceUri;
		private readonly string m_soapAction;
		private readonly string m_requestName;
		private readonly string m_resultName;
		private readonly bool m_routeOnSoapAction;
		private readonly bool m_matchesAll;

		/// <summary>
		/// Web methods are always bound to POST.
		/// </summary>
		internal WebMethodActionHandler(Type typeOfController, IMvcControllerFactory controllerFactory, MethodInfo methodInfo, string serviceUri, string soapAction, bool routeOnSoapAction, string requestName, string resultName)
			: base(typeOfController, controllerFactory, methodInfo, HttpVerbs.POST, ToRouteUri(serviceUri))
		{
			if (serviceUri != null)
			{
				// With a wildcard, the prefix is stored without its trailing slash, because the
				// match appends "/" itself.
				if (this.Route.Arguments.Length > 0)
				{ // il y a des wildcards (*), on match tout (path + query) si le path demande commence par URI!
					m_matchesAll = true;
					serviceUri = this.Route.FirstSegment;
					if (serviceUri.EndsWith("/", StringComparison.Ordinal)) serviceUri = serviceUri.Substring(0, serviceUri.Length - 1);
				}
				m_serviceUri = serviceUri.Length == 0 ? "~" : serviceUri;
			}

			m_soapAction = soapAction;
			m_requestName = requestName;
			m_resultName = resultName;
			m_routeOnSoapAction = routeOnSoapAction;
		}

		private static string ToRouteUri(string serviceUri)
		{
			if (string.IsNullOrEmpty(serviceUri))
			{
				// An empty URI maps to the application root "~".
				return "~";
			}
			if (serviceUri.EndsWith("/*", StringComparison.Ordinal))
			{
				return serviceUri.Substring(0, serviceUri.Length - 1) + "{path}";
			}
			return serviceUri;
		}

		public string ServiceUri => m_serviceUri;

		public string SoapAction => m_soapAction;

		public string RequestName => m_requestName;

		public string ResultName => m_resultName;

		public bool RouteOnSoapAction => m_routeOnSoapAction;

		protected override MvcRouteMatch InternalMatch(MvcControllerContext context)
		{
			if (context == null) return MvcRouteMatch.EmptyContext;

			// Cheap checks come first; the body is parsed only when URI and SOAPAction have not
			// already decided.
			if (!context.Request.IsSoapRequest) return MvcRouteMatch.NotASoapRequest;

			// q'il y a un service path (VDir?), alors il doit être égal au premier token
			if (m_serviceUri != null && !(m_serviceUri == context.VirtualUri || (m_matchesAll && context.VirtualUri.StartsWith(m_serviceUri + "/", StringComparison.Ordinal))))
			{ // ex: "~/" vs "~/api/users" ou "~/maService", ou "~/" vs "~/api/user*"
				// Without a wildcard the virtual URI must match exactly. With one, "~/api" also
				// accepts "~/api/users" but not "~/apix".
				return MvcRouteMatch.SoapServiceUriNoMatch;
			}

			if (m_soapAction != null)
			{
				// Exact ordinal match; an accepted SOAPAction skips parsing the body entirely.
				if (context.Request.SoapAction == m_soapAction)
				{
					context.Response.Label = m_requestName;
					return MvcRouteMatch.Accepted;
				}
				// In strict mode a SOAPAction mismatch rejects; otherwise matching falls back to
				// the body.
				if (m_routeOnSoapAction)
				{
					return MvcRouteMatch.SoapActionNoMatch;
				}
			}

			// on décode le message
			SoapMessage message = null;
			try
			{
				// A parse failure is treated as an invalid body, not as an error.
				message = context.Request.GetSoapMessage();
			}
			catch (Exception e) when (!e.IsFatalError())
			{ /* ignore */}

			if (message == null || !message.IsValid)
			{ // invalide !
				return MvcRouteMatch.SoapInvalidBody;
			}

			// on doit vérifier que le nom du root element est le même que celui de la méthode SOAP
			string soapMethod = message.MethodName;
			// Ordinal and case-sensitive: "GetUserRequest" does not match "getUserRequest".
			if (soapMethod == null || !string.Equals(soapMethod, m_requestName))
			{ // ce n'est pas notre même !
				return MvcRouteMatch.SoapRequestNoMatch;
			}

			// on met a jour le label de la méthode contrôleur!
			context.Response.Label = m_requestName;
			return MvcRouteMatch.Accepted;
		}

	}

}
