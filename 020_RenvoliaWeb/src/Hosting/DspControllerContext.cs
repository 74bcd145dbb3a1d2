namespace Renvolia.Web.Hosting
{
	using System.Collections.Generic;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Owin.Hosting;
	using System.Security.Claims;
	using System;
	using System.Threading;

	/// <summary>Context used by a DSP Handler (<see cref="IDspRequestHandler"/>) to execute a web request.</summary>
	/// <remarks>
	/// This type is not really useful unless you are implementing your own web <see cref="IDspWebApplication"/> or <see cref="IDspWebDispatcher"/>.
	/// If you are implementing your own Web Site, you will rather want to use the <see cref="DspWebContext"/> instance instead.
	/// </remarks>
	[PublicAPI]
	public abstract class DspControllerContext : IDspWebContext
	{

		/// <summary>
		/// A null or empty VirtualUri is normalised to "~/", so VirtualUri is never null or empty.
		/// </summary>
		protected DspControllerContext(IDspWebContext webContext)
		{
			Contract.NotNull(webContext);

			var virtualUri = webContext.VirtualUri;
			if (string.IsNullOrEmpty(virtualUri))
			{ // default to "~/"
				virtualUri = "~/";
			}
			m_virtualUri = virtualUri;

			m_webContext = webContext;
		}

		/// <summary>
		/// The child shares the web context and takes copies of the virtual URI, random tag and
		/// debug mode at construction. Later changes on either side do not propagate. Culture,
		/// LangPack and the completion callback are not copied.
		/// </summary>
		protected DspControllerContext(DspControllerContext parent)
		{
			Contract.NotNull(parent);
			m_webContext = parent.m_webContext;
			m_virtualUri = parent.m_virtualUri;
			m_randomTag = parent.m_randomTag;
			m_debugMode = parent.m_debugMode;
		}

		private readonly IDspWebContext m_webContext;
		private readonly string m_virtualUri;
		private string? m_randomTag;
		private DspDebugMode m_debugMode;

		/// <summary>Debug Mode for this request (can be <see cref="DspDebugMode.Inherits"/>; uses application/server settings if not forced to true or false)</summary>
		public DspDebugMode DebugMode => m_debugMode;

		/// <summary>Callback used to handle "delayed" responses (that may need to run other sub-tasks)</summary>
		public Action<IDspWebContext, object?>? OnExecutionCompleteItemHandling { get; set; }

		/// <summary>Performance profiler for the current request</summary>
		public IProfiler Profiler => m_webContext.Profiler;

		/// <summary>HTTP verb of the current request</summary>
		public HttpVerb Verb => m_webContext.Request.HttpVerb;

		/// <summary>Web context associated with the current request</summary>
		public IDspWebContext WebContext => m_webContext;

		/// <summary>Virtual Root URI of the current request</summary>
		public string VirtualUri => m_virtualUri;

		/// <summary>Raw URI of the current request</summary>
		public string Uri => m_webContext.Request.Uri;

		/// <summary>HTTP Request object</summary>
		public DspWebRequest Request => m_webContext.Request;

		/// <summary>HTTP Response object</summary>
		public DspWebResponse Response => m_webContext.Response;

		/// <summary>HTTP Server object</summary>
		public DspWebServer Server => m_webContext.Server;

		/// <summary>HTTP Connection object</summary>
		/// <remarks>
		/// The connection represent the network connection between the server and the client. Depending on the server used to host this instance of the DSP application, it may not be accessible (example: CGI)
		/// Warning: a connection may be shared by more than one request at a time (if HTTP KeepAlive is used) !
		/// </remarks>
		public DspWebConnection Connection => m_webContext.Connection;

		/// <summary>Container for services scoped to this specific request</summary>
		public IServiceProvider RequestServices => m_webContext.RequestServices;

		/// <summary>Items stored on the context for this specific request (can be disposable)</summary>
		public IDictionary<string, object?> Items => m_webContext.Items;

		/// <summary>Cancellation token which is tripped if the client drops the connection while we are still processing a request</summary>
		public CancellationToken Cancellation => m_webContext.Cancellation;

		/// <summary>Language of this request.</summary>
		/// <remarks>Defaults to the value of the Accept-Language header.</remarks>
		public string? Culture { get; internal set; }

		/// <summary>Langpack/locale of this request</summary>
		public string? LangPack { get; internal set; }

		/// <summary>
		/// Overrides Inherits with a forced value. This method cannot set the mode back to
		/// Inherits.
		/// </summary>
		public void ForceDebugMode(bool enabled)
		{
			m_debugMode = enabled ? DspDebugMode.Forced : DspDebugMode.Disabled;
		}

		/// <summary>
		/// Inherits counts as not in debug mode here, whatever the application or server settings
		/// say.
		/// </summary>
		public bool IsDebugMode => this.DebugMode == DspDebugMode.Forced;

		/// <summary>Gets a random tag that is unique to a given request/response</summary>
		/// <remarks>This tag can be reused any time HTML code needs to be uniquely identified on the page.
		/// <para>You should avoid injecting this tag into the content itself because it would prevent the content from being trivially cachable.</para></remarks>
		public string RandomTag
		{
			get
			{
				// Generated on first read and then cached. A child context created afterwards
				// carries the same tag.
				return m_randomTag ?? (m_randomTag = GenerateRandomTag(m_webContext));
			}
			internal set
			{
				m_randomTag = value;
			}
		}

		/// <summary>
		/// The tag is derived, not random: clock ticks are mixed with the connection's serial ID
		/// and usage count when a connection exists, then folded from 64 to 32 bits.
		/// </summary>
		private static string GenerateRandomTag(IDspWebContext context)
		{
			long key = DateTime.UtcNow.Ticks;
			DspWebConnection? connection = context.Connection;
			if (connection != null)
			{
				key = ((key << 13) | (key >> 18));
				key = key ^ connection.SerialId;
				key = ((key << 13) | (key >> 18));
				key = key ^ connection.UsageCount;
			}

			// fold the timestamp, connection ID & usage count together
			int tag = (int) ((key & 0xffffffffL) ^ (key >> 32));
			// "x8" always yields 8 lowercase hex digits, and negative values print as their
			// two's-complement form. A key of 0x0000000100000002 folds to 2 ^ 1 = 3, giving
			// "00000003".
			return tag.ToString("x8");
		}

		/// <summary>Authentication helper object</summary>
		public IDspWebAuthenticationFeature Authentication => m_webContext.Authentication;

		/// <summary>Principal of the current authenticated user (or null if not authenticated)</summary>
		public ClaimsPrincipal? User
		{
			get => m_webContext.User;
			set => m_webContext.User = value;
		}

		IDspWebApplication IDspWebContext.ApplicationInstance => m_webContext.ApplicationInstance;

		/// <summary>
		/// The application cannot be changed through this wrapper; callers must use the underlying
		/// web context.
		/// </summary>
		void IDspWebContext.SetApplication(IDspWebApplication application, bool force)
		{
			throw new NotSupportedException();
		}

		public string? Version => m_webContext.ApplicationInstance.Version;

		IOwinConnectionContext IDspWebContext.GetOwinState()
		{
			return m_webContext.GetOwinState();
		}

		bool IDspWebContext.PerformClientCacheValidation(DateTimeOffset? localModifiedDate, string? localEtag, out DspResult? result)
		{
			return m_webContext.PerformClientCacheValidation(localModifiedDate, localEtag, out result);
		}

		string IDspWebContext.ExpandVirtualPath(string path)
		{
			return m_webContext.ExpandVirtualPath(path);
		}

		string IDspWebContext.ExpandVirtualPath(string path, IDspWebApplication? app)
		{
			return m_webContext.ExpandVirtualPath(path, app);
		}

		/// <summary>
		/// A null or empty href throws. A leading "~" is expanded against the web context, and then
		/// the parameters are bound.
		/// </summary>
		public string GenerateContentUrl(string href, object? parameters = null)
		{
			if (string.IsNullOrEmpty(href))
			{
				throw new ArgumentException("Content URL cannot be null or empty", nameof(href));
			}

			if (href[0] == '~' && m_webContext != null)
			{ // expand the path
				href = m_webContext.ExpandVirtualPath(href);
			}

			// bind the parameters
			if (parameters != null)
			{
				// Binding runs after expansion, so only a "~" at the start of the original
				// template is ever expanded.
				href = UrlTemplateBinder.Bind(href, parameters);
			}

			return href;
		}
	}

}
