/*
 * Models one row of the printer input table as a class whose properties carry OidIndex column
 * numbers 1 to 25, and turns a single SNMP variable binding into the value of a named property.
 * GetPropertyFromPdu checks the encoding table, then chooses a conversion by property name.
 * Integers go through TryGetValueAsInt32, enumerations cast the nullable integer, text goes
 * through BravevoHelpers.GetStringValue, and the status goes through a PrtSubUnitStatusTC
 * constructor. Index is the only non-nullable property, and its conversion falls back to the last
 * OID component.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	using System;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	public sealed class PrtInput
	{
		/// <summary>
		/// Non-nullable because the conversion below falls back to the OID's last component when
		/// the binding has no integer value.
		/// </summary>
		[OidIndex(1, ignore: false)]
		public int Index { get; set; }

		/// <summary>
		/// Type is the column marked Primary in this row.
		/// </summary>
		[OidIndex(2, ignore: false, Primary = true)]
		public PrtInputTypeTC? Type { get; set; } // Standard

		[OidIndex(3, ignore: false)]
		public PrtMediaUnitTC? DimUnit { get; set; } // Standard

		[OidIndex(4, ignore: false)]
		public int? MediaDimFeedDirDeclared { get; set; } // Standard

		[OidIndex(5, ignore: false)]
		public int? MediaDimXFeedDirDeclared { get; set; } // Standard

		[OidIndex(6, ignore: false)]
		public int? MediaDimFeedDirChosen { get; set; } // Standard

		[OidIndex(7, ignore: false)]
		public int? MediaDimXFeedDirChosen { get; set; } // Standard

		[OidIndex(8, ignore: false)]
		public PrtCapacityUnitTC? CapacityUnit { get; set; } // Standard

		[OidIndex(9, ignore: false)]
		public int? MaxCapacity { get; set; } // Standard

		[OidIndex(10, ignore: false)]
		public int? CurrentLevel { get; set; } // Standard

		[OidIndex(11, ignore: false)]
		public PrtSubUnitStatusTC? Status { get; set; } // Standard

		[OidIndex(12, ignore: false)]
		public string MediaName { get; set; } // Standard

		[OidIndex(13, ignore: false)]
		public string Name { get; set; } // Standard

		[OidIndex(14, ignore: false)]
		public string VendorName { get; set; } // Standard
			
		[OidIndex(15, ignore: false)]
		public string Model { get; set; } // Standard

		[OidIndex(16, ignore: false)]
		public string Version { get; set; } // Standard

		[OidIndex(17, ignore: false)]
		public string SerialNumber { get; set; } // Standard

		[OidIndex(18, ignore: false)]
		public string Description { get; set; }

		[OidIndex(19, ignore: false)]
		public PresentOnOff? Security { get; set; }


		[OidIndex(20, ignore: false)]
		public int? MediaWeight { get; set; }

		[OidIndex(21, ignore: false)]
		public string MediaType { get; set; }

		[OidIndex(22, ignore: false)]
		public string MediaColor { get; set; }

		[OidIndex(23, ignore: false)]
		public int? MediaFormParts { get; set; }

		[OidIndex(24, ignore: false)]
		public int? MediaLoadTimeout { get; set; }

		[OidIndex(25, ignore: false)]
		public int? NextIndex { get; set; }


		/// <summary>
		/// Unknown names return null. As in the general table, the encoding table and its Default
		/// must both be non-null before any branch runs, even for integer columns.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case nameof(Index):
				{
					// With no integer value, the row index comes from the last OID component. For
					// example, a binding whose OID ends in .2 and that carries no integer gives
					// Index 2.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				}
				case nameof(Type):
					{
						// A null integer stays a null enum, and integers with no named member pass
						// through the cast unchanged.
						return (PrtInputTypeTC?) pdu.GetValueAsInt32();
					}
				case nameof(DimUnit):
				{
					return (PrtMediaUnitTC?)pdu.GetValueAsInt32();
				}
				case nameof(MediaDimFeedDirDeclared):
				{
                    // The media-dimension, capacity and count columns return null when the value
                    // cannot be read as a 32-bit integer.
                    if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaDimXFeedDirDeclared):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaDimFeedDirChosen):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaDimXFeedDirChosen):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(CapacityUnit):
				{
					return (PrtCapacityUnitTC?)pdu.GetValueAsInt32();
				}
				case nameof(MaxCapacity):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(CurrentLevel):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(Status):
				{
					// Status is never null here, because a missing integer is replaced by 5 before
					// the status object is constructed.
					return new PrtSubUnitStatusTC(pdu.GetValueAsInt32() ?? 5);
				}
				case nameof(MediaName):
				{
					// Text columns use the general trim set, while SerialNumber below uses the
					// serial trim set.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Name):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(VendorName):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Model):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Version):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(SerialNumber):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Security):
				{
					// Security is cast like the other enumerations, so a missing value yields
					// null.
					return (PresentOnOff?) pdu.GetValueAsInt32();
				}
				case nameof(MediaWeight):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaType):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(MediaColor):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(MediaFormParts):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaLoadTimeout):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(NextIndex):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}

				default:
				{
					return null;
				}
			}
		}

	}

}
