using System;
using Renvolia.Diagnostics.Contracts;
using JetBrains.Annotations;
namespace Renvolia.Web.Hosting
{
	/// <summary>Helpers for extracting specific information's from a Dsp Context</summary>
	[PublicAPI]
	public static class DspWebContextExtensions
	{
		/// <summary>Returns the external URL of a virtual path, as it should be visible on the outside of the Web Server</summary>
		/// <param name="context">Current query context</param>
		/// <param name="virtualPath">Virtual path. Must be absolute and start from the virtual root of the Web Server</param>
		/// <param name="endPoint">(optional) EndPoint that must be used as the origin of the URL. If <see langword="null"/>, the IP and Port of the current query is used.</param>
		/// <returns>Full url such as <c>http://203.0.113.4:8080/path/to/page.html</c>, or a relative path that starts by <c>/</c> if the server has no public hostname</returns>
		/// <remarks>
		/// This method does NOT guarantee that the specified URL actually exists.
		/// </remarks>
		public static string GetExternalUrl([NotNull] this IDspWebContext context, [NotNull] string virtualPath, [CanBeNull] IDspServerEndPoint endPoint = null)
		{
			// Passing no public host name leaves the choice of origin to the server's own
			// GetExternalUrl.
			return context.GetExternalUrl(null, virtualPath, endPoint);
		}

		/// <summary>Returns the external URL of a virtual path, as it should be visible on the outside of the Web Server</summary>
		/// <param name="context">Current query context</param>
		/// <param name="publicHostName">Defines the public hostname to use in the URL (can differ from the machine's real hostname)</param>
		/// <param name="virtualPath">Virtual path. Must be absolute and start from the virtual root of the Web Server</param>
		/// <param name="endPoint">(optional) EndPoint that must be used as the origin of the URL. If <see langword="null"/>, the IP and Port of the current query is used.</param>
		/// <returns>Full url such as <c>http://www.something.example:8080/path/to/page.html</c>, or a relative path that starts by <c>/</c> if the server has no public hostname configured</returns>
		/// <remarks>
		/// This method does NOT guarantee that the specified URL actually exists.
		/// </remarks>
		public static string GetExternalUrl([NotNull] this IDspWebContext context, [CanBeNull] string publicHostName, [NotNull] string virtualPath, [CanBeNull] IDspServerEndPoint endPoint = null)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(virtualPath, nameof(virtualPath));

			// Both connection and server are required even when endPoint is given, because the
			// connection supplies the default origin and the server builds the URL.
			var connection = context.Connection ?? throw new InvalidOperationException("No Connexion found in the context");
			var server = context.Server;
			if (server == null) throw new InvalidOperationException("No WebServer found in the context");

			// The server receives the expanded path, never the raw virtual path passed by the
			// caller.
			string path = context.ExpandVirtualPath(virtualPath);

			// An explicit endPoint wins over the endpoint of the current connection.
			return server.GetExternalUrl(publicHostName, path, endPoint ?? connection.EndPoint);
		}

		/// <summary>Returns the internal URL of a virtual path, as it should be used on the server by local clients</summary>
		/// <param name="context">Current query context</param>
		/// <param name="virtualPath">Virtual path. Must be absolute and start from the virtual root of the Web Server</param>
		/// <param name="endPoint">(Optional) Endpoint that must be used as the origin of the URL. If <see langword="null"/>, the IP and Port of the current query is used.</param>
		/// <returns>Full url such as <c>http://127.0.0.1:80/path/to/page.html</c>, or a relative path that starts by <c>/</c> if the server has no public hostname configured, or if the API is not supported</returns>
		/// <remarks>
		/// This method is used by clients making local requests on the same machine.
		/// This method may return an invalid format (relative url) on Web Servers that are NOT layered to the TCP/IP stack (ex: IIS, MaxiHTTPD...)
		/// This method does NOT guarantee that the specified URL actually exists.
		/// </remarks>
		public static string GetInternalUrl([NotNull] this IDspWebContext context, [NotNull] string virtualPath, [CanBeNull] IDspServerEndPoint endPoint = null)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(virtualPath, nameof(virtualPath));

			// Same preconditions as GetExternalUrl: a missing connection or server throws
			// InvalidOperationException rather than returning a relative path.
			var connection = context.Connection ?? throw new InvalidOperationException("No Connexion found in the context");
			var server = context.Server;
			if (server == null) throw new InvalidOperationException("No WebServer found in the context");

			string path = context.ExpandVirtualPath(virtualPath);
			// No public host name is involved here. Only the expanded path and the chosen endpoint
			// reach the server.
			return server.GetInternalUrl(path, endPoint ?? connection.EndPoint);
		}
	}

}
