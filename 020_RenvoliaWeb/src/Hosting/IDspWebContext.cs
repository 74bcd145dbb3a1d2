namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Security.Claims;
	using System.Threading;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Owin.Hosting;

	/// <summary>Context of a web request being processed by the server</summary>
	public interface IDspWebContext
	{
		DspWebRequest Request { get; }

		DspWebResponse Response { get; }

		DspWebServer Server { get; }

		/// <summary>Network connection with the client (may be shared by more than one request)</summary>
		DspWebConnection Connection { get; }

		/// <summary>Services scoped to this request</summary>
		IServiceProvider RequestServices { get; }

		/// <summary>Items stored for this request (disposed at the end of the request)</summary>
		IDictionary<string, object> Items { get; }

		/// <summary>Tripped if the client drops the connection</summary>
		CancellationToken Cancellation { get; }

		/// <summary>Effective virtual path of the request</summary>
		string VirtualUri { get; }

		/// <summary>Culture code chosen for this request, or null</summary>
		string Culture { get; }

		DspDebugMode DebugMode { get; }

		bool IsDebugMode { get; }

		void ForceDebugMode(bool enabled);

		IProfiler Profiler { get; }

		IDspWebAuthenticationFeature Authentication { get; }

		ClaimsPrincipal User { get; set; }

		Action<IDspWebContext, object> OnExecutionCompleteItemHandling { get; set; }

		/// <summary>Application that serves this request</summary>
		IDspWebApplication ApplicationInstance { get; }

		void SetApplication(IDspWebApplication application, bool force = false);

		IOwinConnectionContext GetOwinState();

		/// <summary>Sets the cache headers, and returns true with the result to send if the client already has the latest version</summary>
		bool PerformClientCacheValidation(DateTimeOffset? localModifiedDate, string localEtag, out DspResult result);

		string ExpandVirtualPath(string path);

		string ExpandVirtualPath(string path, IDspWebApplication app);
	}

}
