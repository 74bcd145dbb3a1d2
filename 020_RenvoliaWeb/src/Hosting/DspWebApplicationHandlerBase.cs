namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Profiling;

	/// <summary>Base class wrapping the processing of a legacy ASP page</summary>
	[DebuggerDisplay("Id={Id}, AppPath={ApplicationPath}")]
	public abstract class DspWebApplicationHandlerBase : IDspWebApplication
	{

		/// <summary>Core implementation of the processing of a Sioux HTTP request</summary>
		/// <param name="context">Sioux request that must be processed</param>
		/// <returns>Returns either <see cref="DspResult.Done"/> (if the request has been processed), or <see cref="DspResult.NotFound"/> (if the next handler should be tried)</returns>
		protected abstract Task<DspResult> InternalProcessRequestAsync(DspWebContext context);

		/// <summary>Create a new instance of an MkP</summary>
		/// <param name="id">Unique Id of the application (must be unique on the server)</param>
		/// <param name="applicationPath">Root path of this application (i.e.: "/test/")</param>
		/// <param name="provider">Content provider that exposes the files of this application (on disk, in the cloud, etc...).</param>
		/// <param name="services">Collection of services that need to be made available for this application</param>
		protected DspWebApplicationHandlerBase(string id, string applicationPath, IDspContentProvider provider = null, IServiceProvider services = null)
		{
			Contract.NotNull(id);
			this.Id = id;
			// A null or empty path leaves ApplicationPath null.
			if (!String.IsNullOrEmpty(applicationPath))
			{
				this.ApplicationPath = applicationPath;
			}

			// ContentProvider is never null after construction; without a provider the null
			// provider is used.
			this.ContentProvider = provider ?? NullContentProvider.Instance;
			this.Services = services ?? new ServiceCollection().BuildServiceProvider();
			this.DynamicCompressionMode = DspDynamicCompressionMode.Default;
			this.Authentication = new AuthenticationManager();
		}

		public string Id { get; }

		#region Content Provider...

		/// <summary>Optional canonical path of this application (unique across the server)</summary>
		public string ApplicationPath { get; }

		/// <summary>Provider used to retrieve static content, like files from disk, memory or cloud</summary>
		public IDspContentProvider ContentProvider { get; set; }

		#endregion

		/// <summary>Service Provider exposed by this application</summary>
		public IServiceProvider Services { get; set; }

		/// <summary>Check whether this application will handle the given request</summary>
		/// <param name="request">Sioux request</param>
		/// <returns>Returns true if this application can handle that request; otherwise, returns false to try the next one</returns>
		/// <remarks>This method does NOT try to actually find the request inside the content provider!</remarks>
		public virtual bool WillHandleRequest(DspWebRequest request)
		{
			Contract.NotNull(request);
			return request.IsChildOf(this.ApplicationPath, false);
		}

		public AuthenticationManager Authentication { get; set; }

		/// <summary>Method that should be implemented by subtype if it wishes to handle the authentication later (instead of letting ProcessRequest handle it)</summary>
		/// <returns>Returns true if we expect to handle authentiction later (must be set to false to let ProcessRequest() handle it!)</returns>
		/// <remarks>Useful for files on disk (they can then be served by StaticFileHandler, which provide much better perf) or embedded resources (which can be served more efficiently)</remarks>
		protected virtual bool WillProcessAuthenticationLater => false;

		/// <summary>Preferred authentication mode for this DspWebApplicationHandler</summary>
		protected virtual DspAuthenticationMode AuthenticationMode => this.Authentication?.AuthenticationMode ?? DspAuthenticationMode.Passive;

		#region Compression...

		/// <summary>Dynamic Compression Mode for this application</summary>
		public DspDynamicCompressionMode DynamicCompressionMode { get; set; }

		#endregion

		/// <summary>Optional version number to inject into all external references to published content (css, javascript, etc...)</summary>
		/// <remarks>This is mainly useful when other servers want to link to this server's content, and will need a way to know when the content was changed, so they can cache it.</remarks>
		public string Version { get; set; }

		/// <summary>Check whether a request is responsabilty of this handler, and invoke it</summary>
		/// <returns>Returns true if this application has handled the request and generated a response; or false if the request should be dispatched to the next handler in chain</returns>
		public async Task<DspResult> ProcessRequestAsync(IDspWebContext webContext)
		{
			Contract.NotNull(webContext);

			// cast to our implementation so that we can interact with it...
			var context = webContext as DspWebContext;
			// Only the concrete DspWebContext is supported, because SetApplication and Profiler
			// are needed below.
			if (context == null) throw new ArgumentException("Unsupported context type " + webContext.GetType().Name, nameof(webContext));

			if (context.Request == null) throw new ArgumentException("No Request found in context", nameof(webContext));

			// start request profiling if needed
			var profiler = context.Profiler;
			var doProfiling = false;
			// Any other mode leaves the profiler as the context already has it, and no steps are
			// recorded for this request.
			switch (this.ProfilingMode)
			{
				case DspProfilingMode.Disabled:
				{
					profiler.Stop(allowDiscard: true);
					break;
				}
				case DspProfilingMode.Enabled:
				{
					profiler.Start();
					doProfiling = true;
					break;
				}
			}

			// check if dynamic compression has been disabled for this application
			if (this.DynamicCompressionMode == DspDynamicCompressionMode.None)
			{
				// Only Disabled is forced onto the response; other modes keep whatever the
				// response already has.
				webContext.Response.DynamicCompression = DspDynamicCompressionMode.None;
			}

			//note: fix for cases when a request has been forwarded to another application
			if (!ReferenceEquals(context.ApplicationInstance, this))
			{
				context.SetApplication(this);
			}

			if (this.Authentication != null)
			{
				// Authentication is configured even when it is deferred, so the later processing
				// finds the settings in place.
				webContext.Authentication.Configure(this.Authentication, this.AuthenticationMode);

				if (!this.WillProcessAuthenticationLater)
				{
					// This relies on enum order: modes ordered below Default are not authenticated
					// here.
					if (this.AuthenticationMode >= DspAuthenticationMode.Default)
					{
						using (profiler.Step(doProfiling, "ProcessAuthentication"))
						{
							var authResult = await webContext.Authentication.AuthenticateAsync().ConfigureAwait(false);
							// A non-null result ends the request: the handler is not called and no
							// cache check is done.
							if (authResult != null) return authResult;
						}
					}
				}
			}


			DspResult result;
			using (profiler.Step(doProfiling, "ProcessRequest"))
			{
				result = await InternalProcessRequestAsync(context).ConfigureAwait(false);
			}

			// Caching:  If IfModifiedSince header is present, and server keeps given last modified header, then send back to the caller: Not Modified

			if (context.Request.CheckIfClientHasLatestVersion(context.Response.LastModified, context.Response.ETag))
			{
				// GET and HEAD get 304 Not Modified; other methods get 412 Precondition Failed, as
				// HTTP conditional requests require.
				if (context.Request.IsGet || context.Request.IsHead)
				{
					result = DspResult.NotModified;
				}
				else
				{
					result = DspResult.PreconditionFailed;
				}
			}

			return result;
		}

		/// <summary>Controls or inspect the profiling mode for this application</summary>
		public DspProfilingMode ProfilingMode { get; set; }

		/// <summary>Controls or inspect the debugging mode for this application</summary>
		public DspDebugMode DebugMode { get; set; }
	}

}
