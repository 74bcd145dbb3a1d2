/*
 * Renders diagnostic HTML into a view. The debug zone has a bar of toggle tabs and hidden panels
 * for ViewData, the model and the request context, and the helper can also add a profiler overlay.
 * Instance methods are bound to one MvcViewContext. Each either writes straight to the context's
 * writer or defers the same rendering through a HelperResult, while the static renderers do the
 * actual work and take everything as parameters. The profiler tab, panel and overlay need a
 * current profiling session and a profiler application on the server; without these they are left
 * out. Calls to Break and WriteLine are dropped unless the caller is compiled with DEBUG.
 */
namespace Renvolia.Web.Mvc.Views
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Web;
	using System.Xml;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Profiling.Dashboard;

	public sealed class DebuggerHelper
	{
		/// <summary>
		/// The view whose data, writer, request and profiler every instance method reads.
		/// </summary>
		private readonly MvcViewContext m_viewContext;

		public DebuggerHelper(MvcViewContext context)
		{
			m_viewContext = context;
		}

		[Conditional("DEBUG")]
		public void Break()
		{
		}

		[Conditional("DEBUG")]
		public void WriteLine(string message)
		{
		}

		public HelperResult DebugZone(bool fancy = false)
		{
			// GetProfilerReportUri may return null, and then the debug zone renders without any
			// profiler parts.
			string profilerReportUri = GetProfilerReportUri(m_viewContext.HttpContext, m_viewContext.Profiler, true);
			var context = m_viewContext;
			// The profiler URI is computed right away, but the HTML is written only when the
			// HelperResult is rendered to its output.
			return HelperResult.Defer((output) => RenderDebugZoneHtml(output, context, profilerReportUri, fancy));
		}

		public void RenderDebugZone(bool fancy = false)
		{
			string profilerReportUri = GetProfilerReportUri(m_viewContext.HttpContext, m_viewContext.Profiler, true);
			// This writes immediately to the view's own writer, unlike DebugZone.
			RenderDebugZoneHtml(m_viewContext.Writer, m_viewContext, profilerReportUri, fancy);
		}

		/// <summary>
		/// Output order is style, then script, then the tab bar, then the ViewBag, Model, Context
		/// and optional Profiler panels. All panels start hidden with display:none until a tab
		/// calls _debug_toggle_container. Ids such as debug_viewbag and link-viewbag are shared by
		/// the tabs, the close links and the script, so renaming one means renaming all of its
		/// partners.
		/// </summary>
		internal static void RenderDebugZoneHtml(TextWriter output, MvcViewContext viewContext, string profilerReportUri = null, bool withIcons = false)
		{
			Contract.NotNull(output, nameof(output));
			Contract.NotNull(viewContext, nameof(viewContext));

			output.WriteLine("<!-- BEGIN Debug Zone -->");
			output.WriteLine("<style type=\"text/css\">\r\n" +
				"#debug_tags { position:fixed; _position:absolute; top:0px; z-index:9001; left:1.25em; font-family:'Segoe UI','Helvetica Neue',Verdana; }\r\n" +
				"#debug_tags a { margin-right: 0.5em; font-size:8pt; text-align:center; text-transform:capitalize; background-color:#69C; color:white; padding:0.25em 0.5em; text-decoration:none; margin-bottom:0.25em; border:1px solid #369; border-top:none; border-radius: 0 0 4px 4px; opacity: 0.8 }\r\n" +
				"#debug_tags a.on { opacity:1.0; font-weight:bold; background-color:#9CF; }\r\n" +
				".x-debug-container { font-size:8pt; margin:0.5em; border:1px solid #66C; background-color:#EEE;font-family:'Segoe UI','Helvetica Neue',Verdana;}\r\n" +
				".x-debug-label { background-color: #69C; color: white; padding: 0.25em; text-transform:uppercase; font-weight:bold; height: 1.5em;}\r\n" +
				".x-debug-label a { float:right; }\r\n" +
				".x-debug-grid { border-collapse: collapse; width:100%; }\r\n" +
				".x-debug-grid td { background-color:#FFF; padding:0.25em 0.5em; border: 1px solid silver; }\r\n" +
				".x-debug-grid .x-debug-key { color:#666; font-weight:bold; white-space:nowrap; }\r\n" +
				".x-debug-iframe { border:0;width:99%;height:100%; }\r\n" +
	"</style>");

			output.WriteLine("<script type=\"text/javascript\">//<![CDATA[\r\n"
				+ "function _debug_toggle_container(el, id) {\r\n"
				+ "\tif (window.jQuery) {\r\n"
				+ "\t\twindow.jQuery(el).toggleClass('on');\r\n"
				+ "\t\twindow.jQuery('#' + id).toggle();\r\n"
				+ "\t\twindow.setTimeout(function () { document.getElementById(id).scrollIntoView(); }, 10);\r\n"
				+ "\t} else {\r\n"
				+ "\t\tvar container = document.getElementById(id);\r\n"
				+ "\t\tif (!container) return;\r\n"
				+ "\t\tif (container.style.display === 'none') {\r\n"
				+ "\t\t\tel.className = 'on';\r\n"
				+ "\t\t\tcontainer.style.display = '';\r\n"
				+ "\t\t\twindow.setTimeout(function () { container.scrollIntoView(); }, 10);\r\n"
				+ "\t\t} else {\r\n"
				+ "\t\t\tcontainer.style.display = 'none'; el.className = '';\r\n"
				+ "\t\t}\r\n"
				+ "\t}\r\n"
				+ "}\r\n"
				+ "function _debug_disable_all() {\r\n"
				+ "\tif (window.jQuery) {\r\n"
				+ "\t\t$('.x-debug-container').hide();\r\n"
				+ "\t\t$('#debug_tags').fadeOut();\r\n"
				+ "\t} else {\r\n"
				+ "\t\tdocument.getElementById('debug_tags').style.display='none';\r\n"
				+ "\t}\r\n"
				+ "}");

			// The report URL appears twice: JavaScript-encoded for the plain DOM path, and
			// inserted as-is inside the iframe markup string that the jQuery path appends.
			output.WriteLine(String.Format("var _profiler_report_url = {0};", JavaScriptEncoder.Encode(profilerReportUri, true)));
			output.WriteLine(String.Format("var iframe = \"<iframe id='debug_profiler_frame' class='x-debug-iframe' src='{0}'></iframe>\";", profilerReportUri));
			// _debug_show_profiler creates the iframe only on the first click, then sets iframe to
			// null so that later clicks just toggle the panel.
			output.WriteLine("function _debug_show_profiler(el) {\r\n"
				+ "\tif (iframe) {\r\n"
				+ "\t\tif (window.jQuery) {\r\n"
				+ "\t\t\t$('#frame_container').append(iframe);\r\n"
				+ "\t\t}\r\n"
				+ "\t\telse{\r\n"
				+ "\t\t\tiframe = document.createElement('iframe');\r\n"
				+ "\t\t\tiframe.id = 'debug_profiler_frame'\r\n"
				+ "\t\t\tiframe.className = 'x-debug-iframe';\r\n"
				+ "\t\t\tiframe.src = _profiler_report_url;\r\n"
				+ "\t\t\tdocument.getElementById('frame_container').appendChild(iframe);\r\n"
				+ "\t\t}\r\n"
				+ "\t\tiframe = null;\r\n"
				+ "\t}\r\n"
				+ "\t_debug_toggle_container(el, 'debug_profiler');\r\n"
				+ "}\r\n"
				+ "//]]></script>");

			// One StringBuilder is cleared and reused for each section, and every section is
			// flushed to output before the next one starts.
			var tmp = new StringBuilder(1024);
			tmp.Append("<div id=\"debug_tags\">")
				.Append("<a href=\"#\" onclick=\"_debug_disable_all();return false;\">")
				.Append(withIcons ? "<i class=\"fa fa-stethoscope fa-large\">&#160;</i>" : String.Empty)
				.Append("Debug: <b>ON</b></a>")

				.Append("<a id=\"link-context\" href=\"#\" class=\"\" onclick=\"_debug_toggle_container(this, 'debug_context');return false;\" title=\"Show the page's Context\">")
				.Append(withIcons ? "<i class=\"fa fa-cloud fa-lg\">&#160;</i>" : String.Empty)
				.Append("Context</a>")

				.Append("<a id=\"link-data\" href=\"#\" class=\"\" onclick=\"_debug_toggle_container(this, 'debug_data');return false;\" title=\"Show the page's Model\">")
				.Append(withIcons ? "<i class=\"fa fa-book fa-lg\">&#160;</i>" : String.Empty)
				.Append("Model</a>")

				.Append("<a id=\"link-viewbag\" href=\"#\" onclick=\"_debug_toggle_container(this, 'debug_viewbag');return false;\" title=\"Show the page's ViewData\">")
				.Append(withIcons ? "<i class=\"fa fa-eye fa-lg\">&#160;</i>" : String.Empty)
				.Append("ViewData</a>");

			// The Profiler tab is emitted only under the same condition as the debug_profiler
			// panel and its frame_container, so the tab never points at a missing container.
			if (!String.IsNullOrEmpty(profilerReportUri))
			{
				tmp.Append("<a id=\"link-profiler\" href=\"#\" onclick=\"_debug_show_profiler(this);\" title=\"Show the page's profiling data\">")
					.Append(withIcons ? "<i class=\"fa fa-bar-chart-o fa-lg\">&#160;</i>" : String.Empty)
					.Append("Profiler</a>");
			}

			tmp.Append("</div>");
			output.Write(tmp.ToString());

			// Section VIEW BAGS
			tmp.Clear()
				.Append("<div id=\"debug_viewbag\" class=\"x-debug-container\" style=\"display:none\">")
				.Append("<div class=\"x-debug-label\">ViewBag<a href=\"#\" onclick=\"document.getElementById('debug_viewbag').style.display='none';document.getElementById('link-viewbag').className='';return false;\">X</a></div>")
				.AppendLine("<table class=\"x-debug-grid\">");

			foreach (var kvp in viewContext.ViewData)
			{
				// The Model entry is skipped here because it has its own section below.
				if (kvp.Key == @"Model") continue;

				tmp.Append("<tr>")
					.AppendFormat("<td class=\"x-debug-key\">{0}</td>", kvp.Key);

				// Values already marked as HTML show their markup HTML-encoded, so it displays as
				// text rather than rendering. All other values are serialized to JSON with ISO
				// 8601 dates and enum names, then encoded.
				if (kvp.Value is IHtmlString)
				{
					HtmlEncoder.AppendHtmlEncoded(tmp.Append("<td><b>[html]</b>&#160;"), (kvp.Value as IHtmlString).ToHtmlString()).Append("</td>");
				}
				else
				{
					HtmlEncoder.AppendHtmlEncoded(tmp.Append("<td>"), CrystalJson.Serialize(kvp.Value, CrystalJsonSettings.Json.WithIso8601Dates().WithEnumAsStrings())).Append("</td>");
				}
				// The third column shows the runtime type name, or <null> when the value is null.
				tmp.Append("<td><nobr><i>").Append(kvp.Value == null ? "&lt;null&gt;" : TypeHelper.GetFriendlyName(kvp.Value.GetType())).AppendLine("</i></nobr></td></tr>");
			}

			tmp.AppendLine("</table></div>");
			output.Write(tmp.ToString());

			// Section MODEL

			var model = viewContext.ViewData[@"Model"];
			// The model is read from ViewData under the same "Model" key that the ViewBag table
			// skips.
			tmp.Clear().Append("<div id=\"debug_data\" class=\"x-debug-container\" style=\"display:none\">");
			tmp.Append("<div class=\"x-debug-label\">Model<a href=\"#\" onclick=\"document.getElementById('debug_data').style.display='none';document.getElementById('link-data').className='';return false;\">X</a></div>");
			if (model != null)
			{
				Type t = model.GetType();
				tmp.Append("<div style=\"padding:0.25em; font-weight:bold\">")
					.AppendFormat("<div>Model Type: {0}</div><div style=\"color:#666\">Model Assembly: [{1}]</div>", TypeHelper.GetFriendlyName(t), t.Assembly.FullName)
					.Append("</div>");
				tmp.Append("<pre style=\"background-color:white; font-size:8pt; font-family: 'Consolas', 'Courier New'; margin:0; overflow:auto; max-height:30em\">");
				// An XmlDocument is dumped as XML indented with one space and without a
				// declaration. Any other model is dumped as indented JSON with its tabs turned
				// into spaces.
				if (model is XmlDocument)
				{ // dump as XML
					StringBuilder xml = new StringBuilder(1024);
					var sw = new StringWriter(xml);
					var settings = new XmlWriterSettings();
					settings.Indent = true;
					settings.IndentChars = " ";
					settings.OmitXmlDeclaration = true;
					// Disposing the XmlWriter flushes it into the StringBuilder before the text is
					// read back.
					using (var xw = XmlWriter.Create(sw, settings))
					{
						(model as XmlDocument).Save(xw);
					}
					HtmlEncoder.AppendHtmlEncoded(tmp, xml.ToString());
				}
				else
				{
					// Only JsonSerializationException is caught. Its message replaces the dump,
					// and the pre block and panel are still closed normally.
					try
					{
						// show as JSON
						HtmlEncoder.AppendHtmlEncoded(tmp, CrystalJson.Serialize(model, CrystalJsonSettings.JavaScriptIndented.WithEnumAsStrings()).Replace('\t', ' '));
					}
					catch (JsonSerializationException)
					{
						tmp.Append("<i>JSON serialization failed</i>");
					}
				}
				tmp.Append("</pre>");
			}
			else
			{
				tmp.Append("<i>&lt;null&gt;</i>");
			}

			tmp.AppendLine("</div>");
			output.Write(tmp.ToString());

			// Section REQUEST CONTEXT
			tmp.Clear()
				.Append("<div id=\"debug_context\" class=\"x-debug-container\" style=\"display:none\">")
				.Append("<div class=\"x-debug-label\">Context<a href=\"#\" onclick=\"document.getElementById('debug_context').style.display='none';document.getElementById('link-context').className='';return false;\">X</a></div>")
				.Append("<table class=\"x-debug-grid\">");

			// Each Context row HTML-encodes its value. The rows dereference Action, View, Request
			// and the connection endpoints without null checks, so these must be present.
			tmp.AppendFormat("<tr><td class=\"x-debug-key\" width=\"12em\">Action</td><td>{0} <span style=\"color:#666\">[{1}]</span></td></tr>", HtmlEncoder.Encode(viewContext.Action.FullName), HtmlEncoder.Encode(viewContext.Action.ControllerType.Namespace));
			tmp.AppendFormat("<tr><td class=\"x-debug-key\">View</td><td>{0} <span style=\"color:#666\">[{1}]</span></td></tr>", HtmlEncoder.Encode(viewContext.View.Name), TypeHelper.GetFriendlyName(viewContext.View.GetType()));
			tmp.Append("<tr><td class=\"x-debug-key\">URI</td>").AppendFormat("<td>{0} {1}</td></tr>", HtmlEncoder.Encode(viewContext.Request.HttpMethod), HtmlEncoder.Encode(viewContext.Uri));
			// An empty query string shows an italic marker instead of an empty cell.
			tmp.Append("<tr><td class=\"x-debug-key\">QueryString</td><td>").Append(viewContext.Request.QueryString.IsEmpty ? "<i>empty</i>" : HtmlEncoder.Encode(viewContext.Request.QueryString.ToString())).Append("</td></tr>");
			tmp.AppendFormat("<tr><td class=\"x-debug-key\">UserAgent</td><td style=\"font-size:8pt; font-family:'Consolas','Courier New'\">{0}</td></tr>", HtmlEncoder.Encode(viewContext.Request.UserAgent));
			HtmlEncoder.AppendHtmlEncoded(tmp.Append("<tr><td class=\"x-debug-key\">Accept-Language</td><td>"), viewContext.Request.AcceptLanguage).Append("</td></tr>");
			HtmlEncoder.AppendHtmlEncoded(tmp.Append("<tr><td class=\"x-debug-key\">LocalAddress</td><td>"), viewContext.HttpContext.Connection.LocalEndPoint.ToString()).Append("</td></tr>");
			HtmlEncoder.AppendHtmlEncoded(tmp.Append("<tr><td class=\"x-debug-key\">RemoteAddress</td><td>"), viewContext.HttpContext.Connection.RemoteAddress.ToString()).Append("</td></tr>");
			tmp.AppendLine("</table></div>");
			output.Write(tmp.ToString());

			// The 40em panel height leaves 2.5em above the 37.5em frame container for the label
			// bar.
			if (!String.IsNullOrEmpty(profilerReportUri))
			{
				tmp.Clear()
					.Append("<div id=\"debug_profiler\" class=\"x-debug-container\" style=\"display:none; height:40em;\">")
					.Append("<div class=\"x-debug-label\">Profiler<a href=\"#\" onclick=\"document.getElementById('debug_profiler').style.display='none';document.getElementById('link-profiler').className='';return false;\">X</a></div>")
					.Append("<div id=\"frame_container\" style=\"width:100%; height:37.5em; position:relative\"></div>")
					.Append("</div>");
				output.WriteLine(tmp.ToString());
			}


			output.WriteLine("<!-- END Debug Zone -->");
		}

		/// <summary>
		/// The profiler and HTTP context are captured now, and the overlay markup is deferred until
		/// render time. Both instance entry points always pass inline as true.
		/// </summary>
		public HelperResult ProfilerOverlay(string view = null)
		{
			var profiler = m_viewContext.Profiler;
			var context = m_viewContext.HttpContext;
			return HelperResult.Defer((output) => RenderProfilerOverlay(output, context, profiler, true, view));
		}

		public void RenderProfilerOverlay(string view = null)
		{
			RenderProfilerOverlay(m_viewContext.Writer, m_viewContext.HttpContext, m_viewContext.Profiler, true, view);
		}

		/// <summary>
		/// Nothing is written without a profiler or a current session.
		/// </summary>
		internal static void RenderProfilerOverlay(TextWriter output, IDspWebContext context, IProfiler profiler, bool inline, string view)
		{
			var session = profiler?.Session;
			if (session != null)
			{
				RenderProfilerOverlayHtml(output, session, context, inline, view);
			}
		}

		/// <summary>
		/// Returns null when the context, server, profiler, session or profiler application is
		/// missing, and a null result hides the profiler tab. Example: an application path "/prof"
		/// becomes "/prof/", and "reports/{0}?inline={1}" is then filled with the session id and
		/// inline flag by UrlUtility.FormatUrl.
		/// </summary>
		internal static string GetProfilerReportUri(IDspWebContext context, IProfiler profiler, bool inline)
		{
			if (context == null || context.Server == null || profiler == null) return null;

			var session = profiler.Session;
			if (session == null) return null;

			// Get link to the profiler's dashboard
			var profilerApp = context.Server.GetApplication(ProfilerController.AppId);
			if (profilerApp == null)
			{
				return null;
			}

			return UrlUtility.FormatUrl(UrlUtility.EnsureFinalSlash(profilerApp.ApplicationPath) + "reports/{0}?inline={1}", session.Id, inline);
		}

		/// <summary>
		/// Writes nothing when the profiler application is not registered on the server.
		/// </summary>
		private static void RenderProfilerOverlayHtml(TextWriter output, ProfilingSession session, IDspWebContext context, bool inline, string view)
		{
			var profilerApp = context.Server.GetApplication(ProfilerController.AppId);
			if (profilerApp == null)
			{
				return;
			}

			// The trailing slash lets "Content/inline.css" and "Content/inline.js" be appended
			// directly.
			var path = UrlUtility.EnsureFinalSlash(profilerApp.ApplicationPath);

			// use default view if no preference
			view = view ?? "basic";

			// Doubled braces produce literal braces for the object passed to DspProfiler.init, and
			// the init call runs only if inline.js defined window.DspProfiler. The path is
			// URL-encoded for the href and src attributes and JavaScript-encoded for the init
			// call. The elapsed milliseconds use the invariant culture, so the decimal separator
			// is always a dot.
			var html = String.Format(CultureInfo.InvariantCulture,
				"\r\n<!-- BEGIN: Profiler -->\r\n" +
				"<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}Content/inline.css\" /><script type=\"text/javascript\" src=\"{0}Content/inline.js\"></script><script type=\"text/javascript\">if (window.DspProfiler) {{ window.DspProfiler.init({{ session: {2}, duration: {3}, path: {1}, view: {4}, inline: {5} }}); }}</script>\r\n" +
				"<!-- END: Profiler -->\r\n",
				UrlEncoding.EncodeUri(path),
				JavaScriptEncoder.Encode(path, true),
				JavaScriptEncoder.Encode(session.Id, true),
				session.Clock.ElapsedTime(session.Duration).TotalMilliseconds.ToString(CultureInfo.InvariantCulture),
				JavaScriptEncoder.Encode(view, true),
				inline ? "true" : "false"
			);

			output.Write(html);
		}

	}

}
