namespace Renvolia.Web.Hosting
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Simple Application handler, that only dumps a content returned by the ProcessRequest method</summary>
	public class DspSimpleApplicationHander : DspWebApplicationHandlerBase
	{

		/// <summary>Filter that will be used for matching incoming requests</summary>
		private Func<DspWebRequest, bool> Filter { get; }

		/// <summary>Handler that will process incoming requests</summary>
		private Func<IDspWebContext, Task<DspResult>> Handler { get; }

		/// <summary>Create a new ASP stub page</summary>
		/// <param name="id">ID of the application</param>
		/// <param name="path">Path handled by this application</param>
		/// <param name="filter">Filter that will select pages the handler must deal with</param>
		/// <param name="handler">Handler that will return the page content</param>
		public DspSimpleApplicationHander(string id, string path, Func<DspWebRequest, bool> filter, Func<IDspWebContext, DspResult> handler)
			: base(id, GetBasePath(path))
		{
			// With an explicit filter, only the filter decides which requests match. The base path
			// is still trimmed with GetBasePath for ApplicationPath.
			Contract.NotNull(filter);
			Contract.NotNull(handler);
			this.Filter = filter;

			this.Handler = context => Task.FromResult(handler(context));
		}

		/// <summary>Create a new ASP stub page</summary>
		/// <param name="id">ID of the application</param>
		/// <param name="path">Path that will select pages the handler must deal with</param>
		/// <param name="handler">Handler that will return the page content</param>
		public DspSimpleApplicationHander(string id, string path, Func<IDspWebContext, DspResult> handler)
			: base(id, GetBasePath(path))
		{
			Contract.NotNull(handler);

			// The filter is built from the raw path, while ApplicationPath uses the trimmed one.
			this.Filter = GetFilterFromPath(path);
			this.Handler = context => Task.FromResult(handler(context));
		}

		/// <summary>Create a new ASP stub page</summary>
		/// <param name="id">ID of the application</param>
		/// <param name="path">Path handled by this application</param>
		/// <param name="filter">Filter that will select pages the handler must deal with</param>
		/// <param name="asyncHandler">Handler that will return the page content</param>
		public DspSimpleApplicationHander(string id, string path, Func<DspWebRequest, bool> filter, Func<IDspWebContext, Task<DspResult>> asyncHandler)
			: base(id, GetBasePath(path))
		{
			Contract.NotNull(filter);
			Contract.NotNull(asyncHandler);

			this.Filter = filter;
			this.Handler = asyncHandler;
		}

		/// <summary>Create a new ASP stub page</summary>
		/// <param name="id">ID of the application</param>
		/// <param name="path">Path that will select pages the handler must deal with</param>
		/// <param name="asyncHandler">Handler that will return the page content</param>
		public DspSimpleApplicationHander(string id, string path, Func<IDspWebContext, Task<DspResult>> asyncHandler)
			: base(id, GetBasePath(path))
		{
			Contract.NotNull(asyncHandler);

			this.Filter = GetFilterFromPath(path);
			this.Handler = asyncHandler;
		}

		public static string GetBasePath(string path)
		{
			if (String.IsNullOrEmpty(path)) return path;
			//HACKHACK: hardcoded exceptions for "*", or "/*"
			if (path == "*" || path == "/*")
			{
				return "/";
			}
			if (path.EndsWith("*", StringComparison.Ordinal))
			{
				if (path.EndsWith("/*", StringComparison.Ordinal))
				{
					return path.Substring(0, path.Length - 2);
				}
				return path.Substring(0, path.Length - 1);
			}

			return path;
		}

		/// <summary>
		/// A null path fails at EndsWith, so the constructors without a filter need a non-null
		/// path.
		/// </summary>
		public static Func<DspWebRequest, bool> GetFilterFromPath(string path)
		{
			if (path == "*" || path == "/*")
			{
				return req => true;
			}
			if (path.EndsWith("*", StringComparison.Ordinal))
			{
				path = path.Substring(0, path.Length - 1);
				return req => req.IsChildOf(path, false);
			}

			// Without a star, only an exact ordinal match on Uri is handled.
			return req => req.Uri == path;
		}

		/// <summary>
		/// ApplicationPath is ignored here; the filter alone decides.
		/// </summary>
		public override bool WillHandleRequest(DspWebRequest request)
		{
			return this.Filter(request);
		}

		protected override Task<DspResult> InternalProcessRequestAsync(DspWebContext context)
		{
			return this.Handler(context);
		}
	}

}
