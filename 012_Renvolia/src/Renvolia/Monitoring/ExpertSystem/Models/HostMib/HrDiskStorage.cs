/*
 * Describes one disk's access mode, media type, removable flag and capacity, and turns a single
 * SNMP data block into the value of one of these properties, chosen by name. GetPropertyFromPdu
 * returns a boxed nullable value, or null when the name is unknown or the block cannot be read as
 * the expected type.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	public sealed class HrDiskStorage
	{
		[OidIndex(1, false)]
		public HrDiskStorageAccess? Access { get; set; }
		[OidIndex(2, false)]
		public HrDiskStorageMedia? Media { get; set; }
		[OidIndex(3, false)]
		public bool? Removable { get; set; }
		[OidIndex(4, false)]
		public long? Capacity { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its Host encoding must be non-null before any property is read.
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Host, "encoding");
			switch (property)
			{
				case nameof(Access):
				{
					if (!pdu.TryGetValueAsInt32(out int? value))
						return null;
					if (!value.HasValue)
						return null;
					// Integers that match no enum member give null rather than an undefined enum
					// value.
					return Enum.IsDefined(typeof(HrDiskStorageAccess), value) ? (HrDiskStorageAccess?) value : null;
				}
				case nameof(Media):
				{
					if (!pdu.TryGetValueAsInt32(out int? value))
						return null;
					if (!value.HasValue)
						return null;
					return Enum.IsDefined(typeof(HrDiskStorageMedia), value) ? (HrDiskStorageMedia?) value : null;
				}
				case nameof(Removable):
				{
					var value = pdu.GetValueAsInt32();
					if (!value.HasValue)
						return null;
					// Only 1 and 2 map to a bool; 0, 3 or any other integer gives null.
					if (value == 1)
						return true;
					if (value == 2)
						return false;
					return null;
				}
				case nameof(Capacity):
				{
					var value = pdu.GetValueAsInt64();
					const long AllocationUnitBytes = 1000;
					// The raw integer is multiplied by 1000, so 2048 becomes 2048000; a missing
					// value stays null.
					return !value.HasValue ? (long?) null : value.Value * AllocationUnitBytes;
				}
				default:
					return null;
			}
		}
	}
}
