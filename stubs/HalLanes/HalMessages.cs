// Stand-in, with SpoolLanes.cs, for the HAL messages that the server sends through a spool lane to a
// device, and their answers: an inspection of the device, that reports its name, its features and
// its configuration. Only the members that PrintApiController10.Map reads. No lane answers here.
// It is compiled into Renvolia.csproj.

namespace Renvolia.Watchdoc.HAL.Messages
{
	/// <summary>Message sent through a spool lane to its device</summary>
	public interface IHalMessage
	{
	}

	/// <summary>Answer of a device to a <see cref="IHalMessage"/></summary>
	public interface IHalMessageResult
	{
	}

	/// <summary>Asks a device for its name, features and configuration</summary>
	public sealed class InspectRequest : IHalMessage
	{
		public string DeviceID { get; set; }

		/// <summary>Culture of the names in the answer</summary>
		public string Culture { get; set; }
	}

	/// <summary>Answer to an <see cref="InspectRequest"/></summary>
	public sealed class InspectSuccess : IHalMessageResult
	{
		public HalDevice Device { get; set; }

		public HalDeviceConfiguration Configuration { get; set; }
	}

	/// <summary>Device as inspected</summary>
	public sealed class HalDevice
	{
		public HalDeviceInfo Info { get; set; }

		/// <summary>Name and features of the device, in a culture (null for the device's own)</summary>
		public HalDeviceInfo GetInfo(string culture) => this.Info;
	}

	public sealed class HalDeviceInfo
	{
		public string Name { get; set; }

		public HalDeviceFeatures Features { get; set; }
	}

	/// <summary>Support of each feature by the device (0 when it lacks it)</summary>
	public sealed class HalDeviceFeatures
	{
		public int ColorSupportMode { get; set; }
		public int DuplexSupportMode { get; set; }
		public int StapleSupportMode { get; set; }
		public int PunchSupportMode { get; set; }
		public int FoldingSupportMode { get; set; }
	}

	/// <summary>Configuration of the device</summary>
	public sealed class HalDeviceConfiguration
	{
		/// <summary>Color mode of its copies (0 when it copies in black only)</summary>
		public int ColorCopyingMode { get; set; }

		/// <summary>Copies that the device makes of each document, by print quota code (1 when no quota sets it)</summary>
		public System.Collections.Generic.Dictionary<string, int> CopiesByQuota { get; set; }

		/// <summary>Copies of a document printed under these print quotas (by code): the largest number that one of them sets, else 1</summary>
		public int GetPrintCopiesCountHint(Renvolia.Serialization.Json.JsonObject quotas)
		{
			int copies = 1;
			if (quotas != null && this.CopiesByQuota != null)
			{
				foreach (var quota in quotas)
				{
					if (this.CopiesByQuota.TryGetValue(quota.Key, out int n) && n > copies) copies = n;
				}
			}
			return copies;
		}
	}
}
