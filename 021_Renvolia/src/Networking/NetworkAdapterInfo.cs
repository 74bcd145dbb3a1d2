namespace Renvolia.Networking
{
	using System;
	using System.Diagnostics;

	/// <summary>Network Adapter information</summary>
	/// <remarks>Can be used to send Wake-On-Lan command</remarks>
	[DebuggerDisplay("IP={IP}, Mask={Mask}, Name={Name}, Type={Type}, UID={UID}")]
	public sealed class NetworkAdapterInfo
	{
		/// <summary>Adpater unique ID</summary>
		public string UID { get; set; } = null!;

		/// <summary>Human readable name of the adapter</summary>
		public string Name { get; set; } = null!;

		/// <summary>Type/media of this adapter</summary>
		public string Type { get; set; } = null!;

		/// <summary>Internet (IP) address of this adapter</summary>
		public string IP { get; set; } = null!;

		/// <summary>IP Mask Address of this adapter</summary>
		public string Mask { get; set; } = null!;

		/// <summary>MAC (physical) address of this adapter <see langword="null"/> if not applicable.</summary>
		public byte[]? MAC { get; set; }

		/// <summary>Return the MAC Address of this adapter.</summary>
		public string? MACString
		{
			get
			{
				var mac = this.MAC;
				if (mac != null)
				{
					// Only 6-byte addresses are formatted, e.g. 00-1A-2B-3C-4D-5E. Other lengths
					// give "error", and a null MAC gives an empty string.
					if (mac.Length == 6)
					{
						return $"{mac[0]:X2}-{mac[1]:X2}-{mac[2]:X2}-{mac[3]:X2}-{mac[4]:X2}-{mac[5]:X2}";
					}
					return "error";
				}
				return string.Empty;
			}
		}
	}
}
