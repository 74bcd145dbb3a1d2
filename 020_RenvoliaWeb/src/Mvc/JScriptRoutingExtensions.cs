namespace Renvolia.Web.Mvc
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting;
	using static Renvolia.Web.Hosting.Bundles.BundleTransforms;
	using Renvolia.Web.Templating.Henri;
	using Renvolia.Web.Views;
	using System.Linq;

	public static class JScriptRoutingExtensions
	{
		/// <summary>
		/// Prefix and suffix surround every output, whether or not the template is written inline.
		/// </summary>
		public const string INLINE_TEMPLATE_PREFIX = "<!-- BEGIN: Routing Table -->\r\n<script type=\"text/javascript\">//<![CDATA[\r\n";
		public const string INLINE_TEMPLATE_SUFFIX = "\r\n//]></script>\r\n<!-- END: Routing Table -->";

		private const string TokenOpenCurly = "{ ";
		private const string TokenCommaSpace = ", ";
		private const string TokenColonSpace = ": ";
		private const string TokenCloseCurly = "}";

		/// <summary>
		/// Read once from an embedded resource on first use. If the resource is absent, the null
		/// stream makes StreamReader throw, and Lazy caches that exception.
		/// </summary>
		private static readonly Lazy<string> InlineRoutingTemplateDebug = new Lazy<string>(() =>
		{
			using (var stream = typeof(JScriptRoutingExtensions).Assembly.GetManifestResourceStream("Renvolia.Web.Hosting.Mvc.Content.Common.Templates.MvcRoutingTable.js"))
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		});

		/// <summary>
		/// Minified once from the debug source, so both variants come from the same resource.
		/// </summary>
		private static readonly Lazy<string> InlineRoutingTemplate = new Lazy<string>(() =>
		{
			return JavaScriptMinifier.Transform(InlineRoutingTemplateDebug.Value);
		});

		/// <summary>Renders a table of the actions defined in the current controller</summary>
		/// <param name="helper">Helper used to generate the URL</param>
		/// <param name="controllerName">Name of a particular controller to dump</param>
		public static void RenderRoutingTable(this IJScriptHelper helper, string controllerName = null)
		{
			var result = RoutingTable(helper, controllerName);
			// The cast requires the helper to be an MvcHtmlHelper; any other implementation throws
			// InvalidCastException.
			if (result != null) result.WriteHtmlTo(((MvcHtmlHelper) (object) helper).ViewContext.Writer);
		}

		/// <summary>
		/// Builds an object literal of full name to route path, such as "{ name: path, name: path
		/// }" followed by a newline. An empty list gives "{ }". In debug mode each entry goes on
		/// its own line.
		/// </summary>
		private static void FormatRoutingTable(StringBuilder sb, IList<IMvcAction> routes, bool debug)
		{
			sb.Append(TokenOpenCurly);
			bool first = true;
			foreach (var action in routes)
			{
				if (!first)
					sb.Append(TokenCommaSpace);
				else
					first = false;

				if (debug) sb.AppendLine();
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(JavaScriptEncoder.EncodePropertyName(action.FullName)).Append(TokenColonSpace), action.RoutePath);
			}
			if (debug) sb.AppendLine();
			sb.AppendLine(TokenCloseCurly);
		}

		/// <summary>Renders a table of the actions defined in the current controller</summary>
		/// <param name="helper">Helper used to generate the URL</param>
		/// <param name="controllerName">Name of a particular controller to dump</param>
		/// <param name="application">Application whose actions are rendered. If null, the application of the current view is used.</param>
		/// <returns>&lt;script type="text/javascript"&gt; code to setup the routing table for the controller, in the current language context</returns>
		public static HelperResult RoutingTable(this IJScriptHelper helper, string controllerName = null, MvcApplication application = null)
		{
			Contract.NotNull(helper, nameof(helper));

			var viewContext = ((MvcHtmlHelper) (object) helper).ViewContext;
			if (viewContext == null) throw new ArgumentException("Missing ViewContext", nameof(helper));

			application = application ?? viewContext.Application;
			if (application == null) throw new ArgumentException("Missing Application", nameof(helper));

			if (viewContext.Action == null) throw new ArgumentException("Missing Action", nameof(helper));

			IEnumerable<IMvcAction> routes = application.Dispatcher.Actions;
			// The controller filter ignores case, unlike the ordinal lookups in MvcDispatcher.
			if (!String.IsNullOrEmpty(controllerName)) routes = routes.Where(x => StringComparer.OrdinalIgnoreCase.Equals(x.Controller, controllerName));

			return JScriptRoutingExtensions.RoutingTable(routes.ToList(), application.ApplicationPath, viewContext.Action.Controller, viewContext.Action.Name, viewContext.GetRouteValues(true), (viewContext != null ? viewContext.DebugMode : application.DebugMode) == DspDebugMode.DebugJavascript, inline: true);
		}

		public static HelperResult RoutingTable(MvcApplication application, bool inline = true, string moduleName = null)
		{
			return JScriptRoutingExtensions.RoutingTable(application.Dispatcher.Actions.ToList(), application.ApplicationPath, controller: null, action: null, routeValues: null, debug: application.DebugMode == DspDebugMode.DebugJavascript, inline: inline, moduleName: moduleName);
		}

		/// <summary>Renders a table of the actions defined in the current controller</summary>
		/// <param name="helper">Helper used to generate the URL</param>
		/// <param name="application">Controller used to render the page. Cannot be null.</param>
		/// <param name="inline">If true, also writes the routing script template before the initialization code</param>
		/// <returns>&lt;script type="text/javascript"&gt; code to setup the routing table for the controller, in the current language context</returns>
		public static HelperResult RoutingTableWithPrefix(this IJScriptHelper helper, string prefix, MvcApplication application, bool inline = true, string moduleName = null)
		{
			var actions = application.Dispatcher.Actions.ToList();
			// A null prefix counts as empty. The prefix is prepended to the application path with
			// no separator added.
			if (prefix == null) prefix = "";
			return JScriptRoutingExtensions.RoutingTable(actions, prefix + application.ApplicationPath, null, null, null, application.DebugMode == DspDebugMode.DebugJavascript, inline, moduleName);
		}

		/// <summary>Renders a table of the actions defined in the current controller</summary>
		/// <param name="basePath">Root path of the application</param>
		/// <param name="controller">Name of the current Controller</param>
		/// <param name="action">Name of the current Action</param>
		/// <param name="debug">Write the table on multiple lines and use the non-minified template</param>
		/// <param name="inline">If true, render the routing table with the initialization code inline.</param>
		/// <returns>&lt;script type="text/javascript"&gt; code to setup the routing table for the controller, in the current language context</returns>
		public static HelperResult RoutingTable(List<IMvcAction> routes, string basePath, string controller, string action, IDictionary<string, object> routeValues, bool debug, bool inline = true, string moduleName = null)
		{
			// Nothing is formatted until the result is written, and each write formats again. The
			// route list is the snapshot passed in, so controllers registered later are not
			// included.
			return HelperResult.Defer(output =>
			{

				var sb = new StringBuilder(512);
				FormatRoutingTable(sb, routes, debug);

				// "App" becomes "App.", giving "App.MvcRouting.init(...)", while a null or empty
				// name gives plain "MvcRouting.init(...)".
				if (!String.IsNullOrEmpty(moduleName) && !moduleName.EndsWith("."))
				{ //move the final "." as part of the module name. That way, when the name is empty, we don't get the "." too!
					moduleName = moduleName + ".";
				}

				output.Write(INLINE_TEMPLATE_PREFIX);
				if (inline)
				{
					// With inline false, only the init call is written, so MvcRouting has to be
					// defined by another script on the page.
					output.Write(debug ? JScriptRoutingExtensions.InlineRoutingTemplateDebug.Value : JScriptRoutingExtensions.InlineRoutingTemplate.Value);
				}
				// Routes and ModuleName use the raw {{!...}} form, because Routes is already a
				// JavaScript literal and ModuleName is an identifier prefix. The {{=...}} values
				// go through EncodeObject.
				HenriFormatter.FormatTo(output,
					";\r\n" +
					"{{!ModuleName}}MvcRouting.init({{=BasePath}},{{=Controller}},{{=Action}},{{=Values}},{{!Routes}});",
					new { BasePath = basePath, Controller = controller, Action = action, Values = routeValues, Routes = sb.ToString(), ModuleName = moduleName },
					(value) => JavaScriptEncoder.EncodeObject(value)
				);

				output.Write(INLINE_TEMPLATE_SUFFIX);

			});
		}

	}

}
