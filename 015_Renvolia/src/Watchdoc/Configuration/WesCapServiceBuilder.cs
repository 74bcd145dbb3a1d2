namespace Renvolia.Watchdoc.Configuration
{
	using System;


	using Renvolia.Serialization.Xml;

	/// <summary>Connector of Watchdoc to the CapService M410,M400,M412,M407 devices</summary>
	public class WesCapServiceBuilder : WesInstanceOldBuilder<WesCapServiceBuilder>
	{
		/// <summary>
		/// This class is not sealed, unlike the other connectors, so Type and DeviceType can be
		/// overridden again.
		/// </summary>
		public override string Type => "WesCapService";

		/// <summary>Type of device to be accessed</summary>
		public override string DeviceType { get; set; } = "CAPSERVICE";

	}
}
