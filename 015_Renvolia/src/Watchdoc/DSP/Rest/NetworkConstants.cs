using Renvolia.Watchdoc.Configuration;
using Renvolia.Web.Hosting;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Network names and numbers that the print API writes into its print-quota tokens and urls</summary>
	internal static class NetworkConstants
	{
		/// <summary>Placeholder of a lane path that the client replaces with its own host name</summary>
		public const string CLIENT_HOSTNAME_PARAMETER = "{client-hostname}";

		/// <summary>Default ports of the server's REST APIs</summary>
		public enum WatchdocRestApiPorts
		{
			Spoolmon = HttpServerBuilder.DefaultWebSecurePort,
		}

		/// <summary>DNS domain of the host that the request was sent to ("example.com" for "print.example.com:5753"); an IP address or a single-label name is its own domain</summary>
		public static Maybe<string> GetCurrentRootDomain(IDspWebContext context)
		{
			string host = context.Request.Host;
			int p = host.LastIndexOf(':');
			if (p > 0 && host.IndexOf(']') < p) host = host.Substring(0, p);
			p = host.IndexOf('.');
			if (p < 0 || System.Net.IPAddress.TryParse(host.Trim('[', ']'), out _)) return Maybe.Return(host);
			return Maybe.Return(host.Substring(p + 1));
		}

		/// <summary>Timeout of a call, in milliseconds: none while a debugger is attached, so that a call held at a breakpoint does not fail</summary>
		public static int GetAdjustedTimeoutInMilliseconds(int milliseconds)
		{
			return System.Diagnostics.Debugger.IsAttached ? System.Threading.Timeout.Infinite : milliseconds;
		}
	}
}
