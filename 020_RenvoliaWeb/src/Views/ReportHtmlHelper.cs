/*
 * Shared helper behind a report page's Html, Scripts, Styles, Images and JScript members. Content
 * renders load each path through the content provider, read it as text or bytes, and substitute
 * the result into a tag format; a TagFormat set on the matching interface replaces the default
 * format. The JScript members build script tags and var declarations from encoded values.
 * RenderPartial renders another report view through the engine, using this helper's culture,
 * services and settings, all of which are fixed by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Templating;
using Renvolia.Web.Templating.Razor;
using NodaTime;

namespace Renvolia.Web.Views
{

	public sealed class ReportHtmlHelper : IStylesHelper, IContentRenderingHelper, IScriptsHelper, IImageHelper, IJScriptHelper
	{

		public const string DefaultStyleTagFormat = "<style type=\"text/css\">{0}</style>";
		public const string DefaultScriptTagFormat = "<script type=\"text/javascript\">{0}</script>";
		/// <summary>
		/// Placeholders are {0} CSS class, {1} MIME type, {2} base64 data and {3} inline style; a
		/// custom image TagFormat must use the same indexes.
		/// </summary>
		public const string DefaultImage64TagFormat = "<img class=\"{0}\" src=\"data:{1};base64,{2}\" style=\"{3}\" /> ";

		public bool DisableContentCache { get; set; }

		public string Url(string virtualPath)
		{
			// UrlBase and virtualPath are joined with a single '/', even when virtualPath is
			// rooted, e.g. "/img/a.png".
			if (string.IsNullOrEmpty(this.UrlBase)) return virtualPath;
			// For example, UrlBase "/reports/" and "/img/a.png" give "/reports/img/a.png". A null
			// virtualPath throws here once UrlBase is non-empty.
			return this.UrlBase.TrimEnd('/') + "/" + virtualPath.TrimStart('/');
		}

		/// <summary>
		/// Each interface keeps its own TagFormat, and null selects the matching default constant.
		/// </summary>
		string IStylesHelper.TagFormat { get; set; }

		string IScriptsHelper.TagFormat { get; set; }

		string IImageHelper.TagFormat { get; set; }

		IHtmlString IContentRenderingHelper.RenderFormat(string tagFormat, params string[] paths)
		{
			// Lets the caller pass the tag format directly instead of using a configured
			// TagFormat.
			return RenderExplicit(this.ContentProvider, tagFormat, paths, this.Cancellation);
		}

		IHtmlString IStylesHelper.Render(params string[] paths)
		{
			return RenderExplicit(this.ContentProvider, ((IStylesHelper)this).TagFormat ?? DefaultStyleTagFormat, paths, this.Cancellation);
		}

		IHtmlString IImageHelper.Render(string path, string cssClass, string cssStyle)
		{
			return RenderImage64(this.ContentProvider, ((IImageHelper)this).TagFormat ?? DefaultImage64TagFormat, path, cssClass, cssStyle, this.Cancellation);
		}

		IHtmlString IImageHelper.Render(byte[] bImage, string cssClass, string cssStyle)
		{
			return RenderImage64(bImage, ((IImageHelper)this).TagFormat ?? DefaultImage64TagFormat, cssClass, cssStyle);
		}

		internal static string GetContentPath(MvcViewContext viewContext, string virtualPath, bool noCache)
		{
			// The view context's debug mode is passed to the template translation, and when
			// noCache is set, a v value taken from RandomTag is added to the generated URL.
			string spath = UrlUtility.TranslateUriTemplate(virtualPath, viewContext.IsDebugMode);
			if (noCache)
			{ // add random tag for cachebusting during development
				return viewContext.GenerateContentUrl(spath, new { v = viewContext.RandomTag });
			}

			return viewContext.GenerateContentUrl(spath, null);
		}

		[ContractAnnotation("private DspHtmlString RenderExplicit(IDspContentProvider contentProvider, string tagFormat, string[] paths) => notnull")]
		private static IHtmlString RenderExplicit(IDspContentProvider contentProvider, string tagFormat, string[] paths, CancellationToken ct)
		{
			// Each path yields one formatted block plus a newline, and an empty paths array yields
			// an empty string. A missing resource throws InvalidOperationException naming that
			// path, which fails the whole render.
			Contract.NotNullOrEmpty(tagFormat, nameof(tagFormat));
			Contract.NotNull(paths, nameof(paths));

			var sb = new StringBuilder(256);

			foreach (var path in paths)
			{
				var data = contentProvider.GetContent(path, ct);
				if (data == null) throw new InvalidOperationException("Resource " + path + " not found");
				string content = data.ReadAllText(ct: ct);
				sb.AppendFormat(CultureInfo.InvariantCulture, tagFormat, content);
				sb.AppendLine();
			}
			return DspHtmlString.Create(sb.ToString());
		}

		[ContractAnnotation("private DspHtmlString RenderImage64(IDspContentProvider contentProvider, string tagFormat, string path) => notnull")]
		private static IHtmlString RenderImage64(IDspContentProvider contentProvider, string tagFormat, string path, string cssClass, string cssStyle, CancellationToken ct)
		{
			Contract.NotNull(path, nameof(path));

			var sb = new StringBuilder(256);

			var data = contentProvider.GetContent(path, ct);
			if (data == null) throw new InvalidOperationException("Resource " + path + " not found");
			// The MIME type passed to the format is always image/png, whatever the resource
			// actually contains.
			string content = Convert.ToBase64String(data.ReadAllBytes(ct).Array);
			sb.AppendFormat(
				CultureInfo.InvariantCulture,
				tagFormat,
				cssClass,
				"image/png",
				content,
				cssStyle
			);
			sb.AppendLine();
			return DspHtmlString.Create(sb.ToString());
		}

		[ContractAnnotation("private DspHtmlString RenderImage64(byte[] bImage, string tagFormat, string cssClass, string cssStyle) => notnull")]
		private static IHtmlString RenderImage64(byte[] bImage, string tagFormat, string cssClass, string cssStyle)
		{
			var sb = new StringBuilder(256);

			// Convert.ToBase64String throws ArgumentNullException for a null array.
			string content = Convert.ToBase64String(bImage);
			sb.AppendFormat(
				CultureInfo.InvariantCulture,
				tagFormat,
				cssClass,
				"image/png",
				content,
				cssStyle
			);
			sb.AppendLine();
			return DspHtmlString.Create(sb.ToString());
		}

		IHtmlString IScriptsHelper.Render(params string[] paths)
		{
			return RenderExplicit(this.ContentProvider, ((IScriptsHelper)this).TagFormat ?? DefaultScriptTagFormat, paths, this.Cancellation);
		}

		IHtmlString IJScriptHelper.Escape(string text)
		{
			return DspHtmlString.Create(JavaScriptEncoder.Encode(text, true));
		}

		IHtmlString IJScriptHelper.Jsonify(object value, CrystalJsonSettings settings, CrystalJsonTypeResolver customResolver)
		{
			return DspHtmlString.Create(CrystalJson.Serialize(value, settings ?? CrystalJsonSettings.JavaScriptIndented, customResolver));
		}

		IHtmlString IJScriptHelper.BeginScript(string type)
		{
			// A null type yields text/javascript; any other type is HTML-encoded into the
			// attribute.
			return type == null ? DspHtmlString.Create("<script type=\"text/javascript\">") : DspHtmlString.Create("<script type=\"" + HtmlEncoder.Encode(type) + "\">");
		}

		IHtmlString IJScriptHelper.EndScript()
		{
			return DspHtmlString.Create("</script>");
		}

		IHtmlString IJScriptHelper.Declare(string name, object value)
		{
			return DspHtmlString.Create(MakeVariable(name, value));
		}

		IHtmlString IJScriptHelper.DeclareVariables(IDictionary<string, object> variables)
		{
			Contract.NotNull(variables, nameof(variables));

			var content = new DspHtmlStringBuilder();
			content.AppendLine("<script type=\"text/javascript\">");

			// This dictionary overload writes plain script tags, while the object overload below
			// wraps its declarations in commented CDATA markers.
			foreach (var kvp in variables)
			{
				content.AppendLine(MakeVariable(kvp.Key, kvp.Value));
			}

			content.AppendLine("</script>");
			return content;
		}

		IHtmlString IJScriptHelper.DeclareVariables(object variables)
		{
			Contract.NotNull(variables, nameof(variables));

			var content = new DspHtmlStringBuilder();
			content.AppendLine("<script type=\"text/javascript\">//<![CDATA[");

			// Property names and values of the object are read through PropertiesIndexer, one
			// declaration per property.
			foreach (var kvp in PropertiesIndexer.GetValues(variables))
			{
				content.AppendLine(MakeVariable(kvp.Key, kvp.Value));
			}

			content.AppendLine("//]]></script>");
			return content;
		}

		IHtmlString IJScriptHelper.EncodeObject(object data)
		{
			return DspHtmlString.Create(JavaScriptEncoder.EncodeObject(data));
		}

		/// <summary>
		/// The name is inserted verbatim and only the value is encoded, giving "var name =
		/// &lt;encoded value&gt;;".
		/// </summary>
		private static string MakeVariable(string name, object value)
		{
			string jsvalue = JavaScriptEncoder.EncodeObject(value);
			return "var " + name + " = " + jsvalue + ";";
		}

		public IHtmlString RenderPartial<TModel>(string viewName, ViewDataDictionary viewData, TModel model)
		{
			return RenderPartialInternal(viewName, viewData, model);
		}

		/// <summary>
		/// Renders into a string writer that uses the helper culture, or the invariant culture when
		/// Culture.Info is null. The partial receives this helper's culture code, application, OEM,
		/// time zone, URL base and cancellation, and its output is returned as an IHtmlString.
		/// </summary>
		internal IHtmlString RenderPartialInternal<TModel>(string viewName, ViewDataDictionary viewData, TModel model)
		{
			Contract.NotNullOrEmpty(viewName, nameof(viewName));

			using (var tw = new ChunkedStringWriter(this.Culture.Info ?? CultureInfo.InvariantCulture))
			{
				this.Engine.RenderReportPartial(
					viewName,
					viewData,
					model,
					tw,
					this.Services,
					this.Culture.Code,
					this.Application,
					this.Oem,
					this.DateTimeZone,
					this.UrlBase,
					this.Cancellation
				);

				return DspHtmlString.Create(tw.ToString());
			}
		}

		public RazorEngine Engine { get; }

		public IDspContentProvider ContentProvider { get; }

		public CancellationToken Cancellation { get; }

		public string UrlBase { get; }

		private string Application { get; set; }

		public string Oem { get; private set; }


		private CultureHelper Culture
		{
			get;
			set;
		}

		private IServiceProvider Services { get; set; }

		public DateTimeZone DateTimeZone { get; set; }


		/// <summary>
		/// Arguments are stored as given, without checks. A null provider only fails once a
		/// content-based render calls it.
		/// </summary>
		public ReportHtmlHelper(RazorEngine engine, IDspContentProvider provider, IServiceProvider services, CultureHelper culture, string application, string oem, DateTimeZone dateTimeZone, string urlBase, CancellationToken ct)
		{
			this.Engine = engine;
			this.ContentProvider = provider;
			this.Cancellation = ct;
			this.UrlBase = urlBase;
			this.Application = application;
			this.Oem = oem;
			this.Culture = culture;
			this.Services = services;
			this.DateTimeZone = dateTimeZone;
		}

		public IHtmlString Raw(string htmlString)
		{
			return DspHtmlString.Create(htmlString);
		}

		public string Encode(string value)
		{
			return HtmlEncoder.Encode(value);
		}

		/// <summary>
		/// Encodes any object to HTML through HtmlEncoder.EncodeObject rather than requiring a
		/// string.
		/// </summary>
		public string Encode(object value)
		{
			return HtmlEncoder.EncodeObject(value);
		}


	}

}
