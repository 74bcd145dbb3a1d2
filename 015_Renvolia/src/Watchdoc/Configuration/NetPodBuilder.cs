/*
 * Writes the netpod section after an XML comment: whether the pod server is enabled, its port, and
 * four debug flags. The enabled flag and the port use WriteField, while the debug flags use
 * WriteFieldMaybe.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-main.xml" configuration file, section 'netpod'</summary>
	public sealed class NetPodBuilder : IConfigurationBuilder
	{
		public const string TypeName = "netpod";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Enabled { get; set; } = false;

		/// <summary>
		/// Defaults to 5743 and is written without any range check.
		/// </summary>
		public int Port { get; set; } = 5743;

		public bool DebugServer { get; set; } = true;

		public bool DebugClient { get; set; } = true;

		public bool DebugProtocol { get; set; } = false;

		public bool DebugInternal { get; set; } = false;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("NetPod protocol (CopicodeIP, CapService, ...)");
			builder.BeginElement(TypeName);
			builder.WriteField("podserver-enabled", this.Enabled);
			builder.WriteField("podserver-port", this.Port);

			// Server and client debugging default to on, while protocol and internal debugging
			// default to off.
			builder.WriteFieldMaybe("server-debug", this.DebugServer);
			builder.WriteFieldMaybe("client-debug", this.DebugClient);
			builder.WriteFieldMaybe("protocol-debug", this.DebugProtocol);
			builder.WriteFieldMaybe("internal-debug", this.DebugInternal);

			builder.EndElement(TypeName);
		}
	}
}
