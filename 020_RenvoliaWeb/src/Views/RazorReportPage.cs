/*
 * Base page for Razor report templates. Setup injects the model, services, culture, time zone and
 * URL settings, and ExecutePageHierarchy runs Execute against a given writer. The Wml, Culture and
 * Html helpers are built lazily from those settings and cached, so Setup has to run before any of
 * them is read. Scripts, Styles, Images and JScript all return that one ReportHtmlHelper seen
 * through different interfaces. The formatting methods wrap culture-formatted numbers and embedded
 * images as HTML strings.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Injection;
using Renvolia.Memory;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Templating.Razor;
using NodaTime;

namespace Renvolia.Web.Views
{
	public abstract class RazorReportPage<TModel> : RazorTemplateBase
	{

		/// <summary>
		/// Backing field for Output; ExecutePageHierarchy swaps it for the duration of a render.
		/// </summary>
		protected TextWriter m_output;
		/// <summary>
		/// The three helper fields start null and are filled on first access to Wml, Culture and
		/// Html.
		/// </summary>
		private WmlHelper m_wmlHelper;
		private CultureHelper m_cultureHelper;
		private ReportHtmlHelper m_htmlHelper;

		#region Public Properties...

		public override TextWriter Output
		{
			get { return m_output; }
			internal set { m_output = value; }
		}

		public RazorEngine Engine { get; private set; }

		/// <summary>Returns the View Model passed when rendering this report/template</summary>
		public TModel Model { get; private set; }

		/// <summary>Returns the Culture Code used to render this report/template</summary>
		public string CultureCode { get; private set; }

		/// <summary>Cancellation Token attached to the rendering of this report/template</summary>
		public CancellationToken Cancellation { get; private set; }

		/// <summary>Service Provider source for this report/template</summary>
		[Obsolete("Use this.Services instead")]
		public IServiceProvider Resolver => this.Services;

		/// <summary>Service Provider source for this report/template</summary>
		public IServiceProvider Services { get; private set; }

		/// <summary>Base URL for all Urls generated within this report/template</summary>
		public string UrlBase { get; set; }

		/// <summary>Logical Name of the Application that this report/template is part of</summary>
		public string Application {  get; set; }

		/// <summary>Content Provider used to resolve references from this report/template</summary>
		public IDspContentProvider ContentProvider { get; private set; }

		#endregion

		#region Rendering Pipeline...

		/// <summary>
		/// Output points at the given writer only while Execute runs and is then restored, so the
		/// caller's writer is kept. Cancellation is checked before and after Execute, not during
		/// it.
		/// </summary>
		internal override void ExecutePageHierarchy(TextWriter writer, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var oldOutput = this.Output;

			this.Output = writer;
			this.Execute();
			this.Output = oldOutput;

			ct.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Null arguments fall back to defaults: culture to WmlMessages.DefaultCultureCode, a
		/// missing IDspContentProvider to NullContentProvider.Instance, and the time zone to the
		/// system default. Only provider is required.
		/// </summary>
		internal void Setup(RazorEngine engine, TModel model, IServiceProvider provider, string culture, string application, [CanBeNull] string oem, DateTimeZone dateTimeZone, string urlBase, CancellationToken ct)
		{
			Contract.NotNull(provider, nameof(provider));
			this.Engine = engine;
			this.Model = model;
			this.Services = provider;
			this.CultureCode = culture ?? WmlMessages.DefaultCultureCode;
			this.ContentProvider = provider.Resolve<IDspContentProvider>() ?? NullContentProvider.Instance;
			this.DateTimeZone = dateTimeZone ?? DateTimeZoneProviders.Bcl.GetSystemDefault();
			this.Cancellation = ct;
			this.Oem = oem;
			this.UrlBase = urlBase;
			this.Application = application;
		}

		#endregion

		#region Helper Properties...

		/// <summary>
		/// Built once, using Application as it stands on first access; later changes to Application
		/// do not rebuild it.
		/// </summary>
		public WmlHelper Wml => m_wmlHelper ?? (m_wmlHelper = GetLanguagePack(this.Application));

		public string Oem { get; private set; }

		protected virtual WmlHelper GetLanguagePack(string application)
		{
			var resolver = WmlMessages.GetResolver(application);
			// GetCultureCode already falls back to the default, so this ?? only matters when an
			// override returns null.
			string cultureCode = GetCultureCode() ?? WmlMessages.DefaultCultureCode;
			var languagePack = resolver.GetLanguagePack(cultureCode, false);
			return new WmlHelper(cultureCode, languagePack);
		}

		protected virtual string GetCultureCode()
		{
			// assume neutral if null
			return this.CultureCode ?? WmlMessages.DefaultCultureCode;
		}

		public CultureHelper Culture => m_cultureHelper ?? (m_cultureHelper = GetCultureHelper());

		protected virtual CultureHelper GetCultureHelper()
		{
			return new CultureHelper(this.GetCultureCode());
		}

		public DateTimeZone DateTimeZone { get; private set;  }

		/// <summary>
		/// The helper captures Culture, UrlBase, Oem and the other settings when first built. Since
		/// UrlBase and Application have public setters, changes made after that point are not seen
		/// by Html.
		/// </summary>
		public ReportHtmlHelper Html => m_htmlHelper ?? (m_htmlHelper = new ReportHtmlHelper(this.Engine, this.ContentProvider, this.Services, this.Culture, this.Application, this.Oem, this.DateTimeZone, this.UrlBase, this.Cancellation));

		public IScriptsHelper Scripts => this.Html;

		/// <summary>Helper to render &lt;style&gt;..&lt;/style&gt; references</summary>
		public IStylesHelper Styles => this.Html;

		/// <summary>Helper to render embedded Base64 images</summary>
		public IImageHelper Images => this.Html;


		/// <summary>Helper to render Javascript literals and declarations</summary>
		public IJScriptHelper JScript => this.Html;


		#endregion

		#region Formatting Extensions...

		public IHtmlString Number(long value)
		{
			return DspHtmlString.Create(this.Culture.FormatNumber(value));
		}

		public IHtmlString Number(int value)
		{
			return DspHtmlString.Create(this.Culture.FormatNumber(value));
		}

		public IHtmlString Decimal(decimal value, int decimals)
		{
			return DspHtmlString.Create(this.Culture.FormatNumber(value, decimals));
		}

		/// <summary>
		/// Produces the same text as Decimal, but as a plain string rather than an IHtmlString.
		/// </summary>
		public string TruncateDecimal(decimal value, int decimals)
		{
			return this.Culture.FormatNumber(value, decimals);
		}

		#endregion

		#region Percentages

		public IHtmlString Percentage(long value, int decimals = 0)
		{
			switch(decimals)
			{
				// The integer is culture-formatted and literal zeros are appended, so the
				// separator is always '.'. For example, 42 with decimals 2 gives the formatted 42
				// followed by ".00%".
				case 0: return DspHtmlString.Create(this.Culture.FormatNumber(value) + "%");
				case 1: return DspHtmlString.Create(this.Culture.FormatNumber(value) + ".0%");
				case 2: return DspHtmlString.Create(this.Culture.FormatNumber(value) + ".00%");
				case 3: return DspHtmlString.Create(this.Culture.FormatNumber(value) + ".000%");
				// Negative decimals reach this branch, where new string('0', decimals) throws
				// ArgumentOutOfRangeException.
				default: return DspHtmlString.Create(this.Culture.FormatNumber(value) + "." + new string('0', decimals) + "%");
			}
		}

		/// <summary>
		/// The double and decimal overloads let the culture format the fractional digits
		/// themselves.
		/// </summary>
		public IHtmlString Percentage(double value, int decimals = 0)
		{
			return DspHtmlString.Create(this.Culture.FormatNumber(value, decimals) + "%");
		}

		public IHtmlString Percentage(decimal value, int decimals = 0)
		{
			return DspHtmlString.Create(this.Culture.FormatNumber(value, decimals) + "%");
		}

		#endregion

		#region Images

		/// <summary>
		/// Wraps the array as a Slice and uses the Slice overload.
		/// </summary>
		public IHtmlString EmbeddedImage(byte[] data, string mimeType = null, string className = null, string alt = null)
		{
			return EmbeddedImage(data.AsSlice(), mimeType, className, alt);
		}

		public IHtmlString EmbeddedImage(Slice data, string mimeType = null, string className = null, string alt = null)
		{
			// The MIME type defaults to image/png. The MIME type and class are HTML-encoded here,
			// and alt is encoded when it is appended.
			mimeType = mimeType != null ? HtmlEncoder.Encode(mimeType) : "image/png";
			className = className != null ? HtmlEncoder.Encode(className) : null;

			// The capacity is 64 characters for the fixed markup plus the variable parts. For
			// example, 300 bytes encode to 400 base64 characters, so with image/png and no class
			// the capacity is 64 + 9 + 400 = 473.
			var sb = new StringBuilder(64 + (className?.Length ?? 0) + mimeType.Length + Base64Encoding.GetCharsCount(data.Count, padding: true));
			sb.Append("<img");
			if (className != null)
			{
				sb.Append(" class=\"").Append(className).Append('"');
			}
			sb.Append(" src=\"data:").Append(mimeType).Append(";base64,").Append(Base64Encoding.ToBase64String(data)).Append('"');
			if (alt != null)
			{
				sb.Append(" alt=\"").Append(HtmlEncoder.Encode(alt)).Append('"');
			}
			else
			{
				// With no alt text, this empty attribute is written in place of alt.
				sb.Append(" generator-unable-to-provide-required-alt=\"\"");
			}
			sb.Append(" />");
			return new DspHtmlString(sb.ToString());
		}


		#endregion

	}

	/// <summary>
	/// Report page whose model is an untyped JsonObject.
	/// </summary>
	public abstract class RazorReportPage : RazorReportPage<JsonObject> {}

}
