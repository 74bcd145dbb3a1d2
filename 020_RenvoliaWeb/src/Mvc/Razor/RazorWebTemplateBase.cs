namespace Renvolia.Web.Mvc.Razor
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Security.Principal;
	using Renvolia.Globalization.Wml;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Web.Templating;
	using Renvolia.Web.Views;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Templating.Razor;

	/// <summary>Base type for the dynamic templates compiled by the Razor Engine</summary>
	/// <remarks>WebPageRenderingBase</remarks>
	[PublicAPI]
	public abstract class RazorWebTemplateBase : RazorTemplateBase
	{

		#region Public Members ...

		/// <summary>Gets or sets the path to the layout page which will be later executed.</summary>
		public string? Layout { get; set; }

		#endregion

		#region Private Members ...

		protected MvcViewContext m_viewContext = null!;
		protected IDspWebContext m_httpContext = null!;
		private UrlHelper m_urlHelper = null!;
		private MvcHtmlHelper m_htmlHelper = null!;
		private XFormHelper m_xformHelper = null!;
		private DebuggerHelper m_debuggerHelper = null!;
		private WmlHelper m_wmlHelper = null!;
		private CultureHelper m_cultureHelper = null!;

		private IDisposable? m_currentContext;

		#endregion

		/// <summary>
		/// The writer lives on the view context, not on the page, so every page sharing a view
		/// context (child, layout) shares one writer. Both accessors throw until SetupPage has
		/// assigned a context.
		/// </summary>
		public override TextWriter Output
		{
			get
			{ // we proxy the text writer for the current context
				EnsureHasViewContext();
				return m_viewContext.Writer;
			}
			internal set
			{
				EnsureHasViewContext();
				m_viewContext.Writer = value;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureHasViewContext()
		{
			if (m_viewContext == null) ThrowHelper.ThrowInvalidOperationException("ViewContact has not been setup. You must call SetupPage(..) before using this property");
		}

		#region Web...

		/// <summary>
		/// Null when the page was set up without an HTTP context, for example by RenderTo or
		/// Render.
		/// </summary>
		public IDspWebContext Context => m_httpContext;

		/// <summary>Returns the incoming request message for the HTTP connection</summary>
		public DspWebRequest Request
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_httpContext?.Request!;
		}

		/// <summary>Returns the outgoing response message for the HTTP connection</summary>
		public DspWebResponse Response
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_httpContext?.Response!;
		}

		/// <summary>Returns utility helper methods for the peer-to-peer HTTP web server</summary>
		public DspWebServer Server
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_httpContext?.Server!;
		}

		/// <summary>Returns the security information for the current HTTP request</summary>
		public IDspWebAuthenticationFeature User
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_httpContext?.Authentication!;
		}

		public void SetXUACompatibleMode(string? value)
		{
			m_httpContext?.Response.Headers.Set("X-UA-Compatible", value);
		}

		#endregion

		public MvcViewContext ViewContext => m_viewContext;

		public IProfiler Profiler => m_viewContext?.Profiler!;

		#region Debug...

		public override bool IsDebugMode => m_viewContext.IsDebugMode;

		#endregion

		#region Links...

		/// <summary>Normalize (if necessary) and encode an URL</summary>
		/// <param name="path">URL to fix</param>
		public string Href(string path)
		{
			// Without an HTTP context the path is encoded but not expanded.
			if (m_httpContext != null)
			{
				path = m_httpContext.ExpandVirtualPath(path);
			}
			return UrlEncoding.EncodeUri(path);
		}

		/// <summary>Normalize (if necessary) and encode an URL</summary>
		/// <param name="path">URL to fix. This can be a real URL (http://google.com), a WMI URI (wmi://mysite/scripts/azure/test.html) or a relative file path (~/images/test.png)</param>
		/// <param name="pathParts">List of segments that make the rest of the URL.</param>
		/// <example>Href("Images/", "Logos/", "Test.png") => "Images/Logos/Test.png", Href("/", "called", "Bob") => "/called/Bob"</example>
		public string Href(string path, params object[] pathParts)
		{
			if (m_httpContext != null)
			{
				path = m_httpContext.ExpandVirtualPath(path);
			}
			return UrlUtility.FormatUrl(path, pathParts);
		}

		/// <summary>Normalize (if necessary) and encode an URL</summary>
		/// <param name="path">URL to fix. This can be a real URL (http://google.com), a WMI URI (wmi://mysite/scripts/azure/test.html) or a relative file path (~/images/test.png)</param>
		/// <param name="pathParts">List of segments that make the rest of the URL.</param>
		/// <example>Href("Images/", "Logos/", "Test.png") => "Images/Logos/Test.png", Href("/", "called", "Bob") => "/called/Bob"</example>

		// note: Href("x", new string[1]('#')) will call Href(string, params object[]) !
		public string Href(string path, params string[] pathParts)
		{
			if (m_httpContext != null)
			{
				path = m_httpContext.ExpandVirtualPath(path);
			}
			return UrlUtility.FormatUrl(path, pathParts);
		}

		/// <summary>
		/// Created on first access and kept for the page's lifetime, bound to the view context
		/// current at that moment.
		/// </summary>
		public UrlHelper Url => m_urlHelper ??= new UrlHelper(m_viewContext);

		/// <summary>
		/// Requires an HTTP context.
		/// </summary>
		public virtual string VirtualPath => m_httpContext!.VirtualUri;

		public virtual string NormalizePath(string path) => UrlUtility.Combine(VirtualPath, path);
		#endregion

		/// <summary>
		/// False when there is no request, as for pages rendered outside an HTTP context.
		/// </summary>
		public virtual bool IsAjax => Request?.IsAjaxRequest ?? false;

		public virtual bool IsPost => Request?.IsPost ?? false;

		/// <summary>Returns a helper class that renders snippets of HTML (elements, forms, scripts, ...)</summary>
		public MvcHtmlHelper Html => m_htmlHelper ??= new MvcHtmlHelper(m_viewContext);

		/// <summary>Insert &lt;script&gt; element</summary>
		public IScriptsHelper Scripts => this.Html;

		/// <summary>Insert &lt;style&gt; element</summary>
		public IStylesHelper Styles => this.Html;

		/// <summary>Insert javascript code</summary>
		public IJScriptHelper JScript => this.Html;

		/// <summary>Returns a helper class that renders snippets of HTML forms data fields</summary>
		public XFormHelper XForm => m_xformHelper ??= new XFormHelper();

		/// <summary>Returns a helper class that renders WMI Debugging informations</summary>
		public DebuggerHelper Debugger => m_debuggerHelper ??= new DebuggerHelper(m_viewContext);

		/// <summary>Returns a helper class that simplifies the use of multi-languages resources bundles</summary>
		public WmlHelper Wml => m_wmlHelper ??= GetLanguagePack();

		/// <summary>
		/// Priority: the view context's culture, then the request culture. Returns null when
		/// neither is set, and callers then use WmlMessages.DefaultCultureCode.
		/// </summary>
		protected string? GetCultureCode()
		{
			string? cultureCode = m_viewContext.Culture;
			if (string.IsNullOrEmpty(cultureCode))
			{ // get culture from request
				cultureCode = m_httpContext?.Culture;
			}
			return cultureCode;
		}

		protected virtual WmlHelper GetLanguagePack()
		{
			string cultureCode = GetCultureCode() ?? WmlMessages.DefaultCultureCode;
			// With no language pack named, the current application's resolver is used. If the
			// resolver is null, the helper receives a null pack.
			var resolver = string.IsNullOrEmpty(m_viewContext.LangPack) ? WmlMessages.CurrentApplication : WmlMessages.GetResolver(m_viewContext.LangPack!);
			return new WmlHelper(cultureCode, resolver?.GetLanguagePack(cultureCode));
		}

		/// <summary>Returns a helper class that format culture-specific values (date, currency, numbers, ...)</summary>
		public CultureHelper Culture => m_cultureHelper ??= GetCultureHelper();

		protected virtual CultureHelper GetCultureHelper()
		{
			string cultureCode = GetCultureCode() ?? WmlMessages.DefaultCultureCode;
			return new CultureHelper(cultureCode);
		}

		public HelperResult? RenderDebugZone(bool fancy = false)
		{
			if (this.ViewContext.IsDebugMode)
			{
				return this.Debugger.DebugZone(fancy);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// The profiler is captured now, but the overlay is written only when the returned result
		/// is written, so it can include steps recorded after this call.
		/// </summary>
		public HelperResult? RenderProfilerOverlay(string? view = null)
		{
			var profiler = this.Profiler;
			if (profiler != null && profiler.Enabled)
			{
				return HelperResult.Defer((TextWriter output) => DebuggerHelper.RenderProfilerOverlay(output, this.Context, profiler, true, view));
			}
			return null;
		}

		#region BeginContext/EndContext...

		/// <summary>
		/// Opens one profiler step per source span, named like "~/Views/Home/Index.cshtml:120-35".
		/// Only one step is held at a time, so Begin and End must alternate.
		/// </summary>
		protected override void BeginContext(TextWriter writer, string virtualPath, int startPosition, int length, bool isLiteral)
		{
			var profiler = Profiler;
			if (profiler == null || !profiler.Enabled) return;

			m_currentContext = profiler.Step(virtualPath + ":" + startPosition.ToString() + "-" + length.ToString());
		}

		protected override void EndContext(TextWriter writer, string virtualPath, int startPosition, int length, bool isLiteral)
		{
			var profiler = Profiler;
			if (profiler == null || !profiler.Enabled) return;

			// An End without a matching Begin throws while profiling is enabled.
			if (m_currentContext == null) throw new InvalidOperationException("Mistmatch between BeginContext/EndContext");

			m_currentContext.Dispose();
			m_currentContext = null;

		}

		#endregion

		#region IDisposable...

		/// <summary>
		/// Clears the context references on disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			m_viewContext = null!;
			m_httpContext = null!;
			base.Dispose(disposing);
		}

		#endregion

	}

}
