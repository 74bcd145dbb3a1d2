/*
 * Holds a machine's identity and platform details together with its MetricsModel, and can be built
 * as a copy of another instance.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;

	public sealed class HardwareModel
	{
		public HardwareModel() { }

		/// <summary>
		/// Strings and value fields are assigned as they are, while Metrics goes through its Copy
		/// extension, so the new object gets its own MetricsModel, or null when source has none;
		/// source itself must not be null.
		/// </summary>
		public HardwareModel(HardwareModel source)
		{
			this.Name = source.Name;
			this.Description = source.Description;
			this.Dns = source.Dns;
			this.CpuCount = source.CpuCount;
			this.Arch = source.Arch;
			this.Identifier = source.Identifier;
			this.Os = source.Os;
			this.Is64 = source.Is64;
			this.NetFramework = source.NetFramework;
			this.IPAddress = source.IPAddress;
			this.Metrics = source.Metrics.Copy();
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public string Dns { get; set; }
		public int CpuCount { get; set; }
		public string Arch { get; set; }
		public string Identifier { get; set; }
		public string Os { get; set; }
		public bool Is64 { get; set; }
		public Version NetFramework { get; set; }
		public string IPAddress { get; set; }
		public MetricsModel Metrics { get; set; }
	}
}
