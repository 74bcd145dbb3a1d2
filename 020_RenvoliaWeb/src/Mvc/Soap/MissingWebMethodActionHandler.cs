/*
 * Catch-all MVC action for a SOAP service that matches requests by service URI. It accepts only
 * POST and parses the SOAP envelope, answering unreadable or method-less messages with client
 * faults. It then creates a controller, configures the action on the context and invokes it
 * through the context's executor. A null result becomes a "Method Not Found" client fault, and any
 * non-fatal exception becomes a server fault. The controller is released on every path after it is
 * created.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Soap;

namespace Renvolia.Web.Mvc.Soap
{
	
	/// <summary>Handler qui se charge des méthodes SOAP manquantes sur un contrôleur</summary>
	public class MissingWebMethodActionHandler : MvcActionHandler
	{

		private readonly string m_serviceUri;
		private readonly bool m_routeOnSoapAction;
		private readonly bool m_matchesAll;

		/// <summary>
		/// The base class is given serviceUri before any trimming, with "~" used when it is null.
		/// </summary>
		internal MissingWebMethodActionHandler(Type typeOfController, IMvcControllerFactory controllerFactory, MethodInfo methodInfo, string serviceUri, bool routeOnSoapAction)
			: base(typeOfController, controllerFactory, methodInfo, HttpVerbs.All, serviceUri ?? "~", null, MvcRouteOptions.Default)
		{
			if (serviceUri != null && serviceUri.EndsWith("/*", StringComparison.Ordinal))
			{
				m_matchesAll = true;
				serviceUri = serviceUri == "~/*" ? "~" : serviceUri.Substring(0, serviceUri.Length - 2);
			}
			m_serviceUri = serviceUri;
			m_routeOnSoapAction = routeOnSoapAction;
		}

		/// <summary>Url de base du web service SOAP</summary>
		public string ServiceUri
		{
			get { return m_serviceUri;}
		}
	
		public bool RouteOnSoapAction
		{
			get { return m_routeOnSoapAction; }
		}

		protected override MvcRouteMatch InternalMatch(MvcControllerContext context)
		{
			if (context == null) return MvcRouteMatch.EmptyContext;

			// When there is no service URI, every context is accepted.
			if (m_serviceUri != null)
			{
				if (m_serviceUri == context.VirtualUri) return MvcRouteMatch.Accepted;
				// Appending "/" lets "~/svc/a" match without also matching "~/svcx".
				if (m_matchesAll && context.VirtualUri.StartsWith(m_serviceUri + "/", StringComparison.Ordinal)) return MvcRouteMatch.Accepted;
				return MvcRouteMatch.SoapServiceUriNoMatch;
			}
			else
			{
				return MvcRouteMatch.Accepted;
			}
		}

		public override async Task<DspResult> ExecuteAsync(MvcControllerContext context)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));

			context.Cancellation.ThrowIfCancellationRequested();

			bool profiling = context.Profiler != null && context.Profiler.Enabled;

			using (context.Profiler.Step(profiling, "MVC.MissingMethod", ProfiledAction.Framework))
			{
				// Any method other than POST gets 405 before the body is read.
				if (!context.Request.IsPost)
				{ // 405

					return DspResult.MethodNotAllowed;
				}

				// tenter de parser le SOAP envelope
				SoapMessage message;
				try
				{
					message = context.Request.GetSoapMessage();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// The parser's message is XML-encoded into a parseError detail. Fatal errors
					// are not caught and propagate.
					return DspSoapFaultResult.AsClientFault("Invalid or corrupted XML SOAP Envelope", "<parseError>" + XmlEncoder.Encode(e.Message) + "</parseError>");
				}

				if (message == null || message.ProtocolVersion == SoapProtocolVersion.Invalid)
				{
					return DspSoapFaultResult.AsClientFault("Invalid or corrupted SOAP message");
				}

				if (message.MethodNode == null)
				{
					return DspSoapFaultResult.AsClientFault("Missing method in SOAP message");
				}

				// The response is labelled with the SOAP method name before the controller is
				// created, so later fault responses still carry the label.
				context.Response.Label = message.MethodName;

				var controller = this.ControllerFactory.CreateController(context);
				if (controller == null)
				{ // 500
					return DspSoapFaultResult.AsServerFault("Soap Controller Error");
				}

				try
				{
					// configurer l'action / contrôleur
					context.ConfigureAction(this, this.ControllerFactory, controller, this.Invoker);
					controller.PrepareContext(context);

					object res = null;
					using (context.Profiler.Step(profiling, this.FullName, ProfiledAction.Framework))
					{
						// The invocation passes null as its second argument, using the executor
						// set up by ConfigureAction.
						res = await context.Executor.InvokeAsync(controller, null, context.Cancellation);
					}
					var dres = DspResult.FromObject(res);
					if (dres == null)
					{
						dres = DspSoapFaultResult.AsClientFault("Method Not Found");
					}
					return dres;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// oups!
					return DspSoapFaultResult.AsServerFault("Soap Controller Error");
				}
				finally
				{
					// This finally block runs after a result or a caught exception, releasing the
					// controller's context first and then handing the controller back to its
					// factory.
					controller.ReleaseContext();
					this.ControllerFactory.ReleaseController(controller);
				}
			}
		}

	}
}
