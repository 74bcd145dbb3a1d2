namespace Renvolia.Web.Hosting
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Web.Hosting.Authentication;

	/// <summary>Web application hosted by a <see cref="DspWebServer"/>, that handles the requests below its path</summary>
	public interface IDspWebApplication
	{
		/// <summary>Unique Id of the application on the server</summary>
		string Id { get; }

		/// <summary>Root path of this application (i.e.: "/test/"), or null</summary>
		string ApplicationPath { get; }

		/// <summary>Provider of the static content of this application</summary>
		IDspContentProvider ContentProvider { get; }

		/// <summary>Services made available to the requests of this application</summary>
		IServiceProvider Services { get; }

		AuthenticationManager Authentication { get; set; }

		DspDebugMode DebugMode { get; }

		/// <summary>Version injected into the external references to published content, or null</summary>
		string Version { get; }

		/// <summary>Returns true if this application handles the given request</summary>
		bool WillHandleRequest(DspWebRequest request);

		/// <summary>Processes a request that this application handles</summary>
		Task<DspResult> ProcessRequestAsync(IDspWebContext context);
	}

}
