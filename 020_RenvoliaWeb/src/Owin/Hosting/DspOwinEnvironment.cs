/*
 * Maps the OWIN server property keys to the properties of a DspOwinServerContext. ServerKeys lists
 * the same nine keys that TryGetValue's switch answers, so a key added to one must be added to the
 * other.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renvolia.Web.Owin.Hosting
{
	/// <summary>Keys of the OWIN server environment (https://github.com/owin/owin/blob/master/spec/owin-1.0.0.md#appbuilder-properties), read from a <see cref="DspOwinServerContext"/></summary>
	internal static class DspOwinEnvironment
	{
		public static readonly ReadOnlyCollection<string> ServerKeys = new List<string>
		{
			"owin.Version",
			"host.Addresses",
			"server.Capabilities",
			"host.TraceOutput",
			"sendfile.Version",
			"opaque.Version",
			"websocket.Version",
			"dsp.Version",
			"dsp.WebServer",
		}.AsReadOnly();

		/// <summary>
		/// The match is exact and case-sensitive. Any other key sets value to null and returns
		/// false. A listed key returns true even when its property is null.
		/// </summary>
		public static bool TryGetValue(DspOwinServerContext context, string key, out object value)
		{
			switch (key)
			{
				case "owin.Version": value = context.Version; return true;
				case "host.Addresses": value = context.HostAddresses; return true;
				case "server.Capabilities": value = context.ServerCapabilities; return true;
				case "host.TraceOutput": value = context.HostTraceOutput; return true;
				case "sendfile.Version": value = context.SendFilesVersion; return true;
				case "opaque.Version": value = context.OpaqueVersion; return true;
				case "websocket.Version": value = context.WebSocketVersion; return true;
				case "dsp.Version": value = context.DspVersion; return true;
				case "dsp.WebServer": value = context.WebServer; return true;
				default: value = null; return false;
			}
		}
	}
}
