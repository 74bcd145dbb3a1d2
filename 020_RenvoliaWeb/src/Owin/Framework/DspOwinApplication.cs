/*
 * Hosts an OWIN pipeline inside the web server. A subclass registers middleware in Configure, and
 * Start builds the pipeline, then registers a handler that wraps the entry middleware. Stop
 * unregisters that handler. For each request, the handler wraps the context's OWIN state in
 * request and response objects, awaits the entry middleware, then converts the state into the
 * result.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Owin;
using Owin.Builder;

namespace Renvolia.Web.Owin.Framework
{
	public abstract class DspOwinApplication : DspWebApplication
	{

		/// <summary>
		/// Called from Start just before Build, so anything added to Builder after Start is not
		/// part of the running pipeline.
		/// </summary>
		protected abstract void Configure(IAppBuilder builder);

		public DspOwinApplication(string id, string path)
			: base(id)
		{
			this.AppPath = path;
			this.Builder = new AppBuilder();
		}

		public string AppPath { get; }

		public IAppBuilder Builder { get; }

		private IDspWebApplication Handler { get; set; }

		protected override void Start()
		{
			this.Configure(this.Builder);
			// The direct cast throws InvalidCastException at start-up if the built entry point is
			// not a DspOwinMiddleware.
			var entryPoint = (DspOwinMiddleware) this.Builder.Build(typeof(DspOwinMiddleware));

			this.Handler = this.Server.AddApplication<DspOwinWebHandler>(new DspOwinWebHandler(this.AppId, this.AppPath, entryPoint));
		}

		protected override void Stop()
		{
			// Stop depends on Handler having been set by Start; clearing it afterwards lets a
			// later Start register a fresh handler.
			this.Server.RemoveApplication(this.Handler);
			this.Handler = null;
		}

	}

	public abstract class DspOwinMiddleware
	{

		protected DspOwinMiddleware(DspOwinMiddleware next)
		{
			this.Next = next;
		}

		protected DspOwinMiddleware Next { get; set; }

		/// <summary>
		/// Every middleware receives the same request and response pair; passing control on through
		/// Next is left to each implementation.
		/// </summary>
		public abstract System.Threading.Tasks.Task Invoke(global::Owin.Types.OwinRequest request, global::Owin.Types.OwinResponse response);
	}

	internal class DspOwinWebHandler : DspWebApplicationHandlerBase
	{

		private DspOwinMiddleware EntryPoint { get; }

		internal DspOwinWebHandler(string appId, string appPath, DspOwinMiddleware entryPoint, System.IServiceProvider services = null)
			: base(appId, appPath, null, services)
		{
			this.EntryPoint = entryPoint;
		}

		protected override async System.Threading.Tasks.Task<DspResult> InternalProcessRequestAsync(DspWebContext context)
		{
			var state = context.GetOwinState();
			// Request and response both wrap the one state object, and that same state is
			// converted into the result once the pipeline completes.
			await this.EntryPoint.Invoke(new global::Owin.Types.OwinRequest(state), new global::Owin.Types.OwinResponse(state));
			return state.ToResult();
		}

	}

}
