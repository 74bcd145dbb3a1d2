using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using System;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	public sealed class PrtAlert
	{

		/// <summary>Index dans la table (='1')</summary>
		[OidIndex(1 /* prtAlertPrtAlertEntry - prtAlertIndex**/)]
		public int Index { get; set; }

		/// <summary>Niveau d'alerte</summary>
		[OidIndex(2 /*  prtAlertPrtAlertEntry - prtAlertSeverityLevel */, Primary = true)]
		public PrtAlertSeverityLevelTC? SeverityLevel { get; set; }

		/// <summary>Estimation du niveau d'intervention requis</summary>
		[OidIndex(3 /* prtAlertPrtAlertEntry - prtAlertTrainingLevel */)]
		public PrtAlertTrainingLevelTC? TrainingLevel { get; set; }

		/// <summary>Groupe lié à l'alerte</summary>
		[OidIndex(4 /* prtAlertPrtAlertEntry - prtAlertGroup */)]
		public PrtAlertGroupTC? Group { get; set; }

		/// <summary>Index sur l'element concerné par cette alerte</summary>
		[OidIndex(5 /* prtAlertPrtAlertEntry - prtAlertGroupIndex */)]
		public int? GroupIndex { get; set; }

		/// <summary>Position éventuelle de l'element concerné par cette alerte</summary>
		[OidIndex(6 /* prtAlertPrtAlertEntry - prtAlertLocation */)]
		public int? Location { get; set; }

		/// <summary>Code de l'alerte</summary>
		[OidIndex(7 /* prtAlertPrtAlertEntry - prtAlertCode */)]
		public PrtAlertCodeTC? Code { get; set; }

		/// <summary>Description de l'alerte</summary>
		[OidIndex(8 /* prtAlertPrtAlertEntry - prtAlertDescription */)]
		public string Description { get; set; }

		/// <summary>Uptime de la dernière modification de cette alerte</summary>
		[OidIndex(9 /* prtAlertPrtAlertEntry - prtAlertTime */)]
		public TimeSpan? Time { get; set; }

		/// <summary>
		/// Strings use the Default encoding, so encodings and that entry must be non-null. Unknown
		/// property names yield null.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
					// Falls back to the last OID sub-identifier when the value cannot be read as
					// an Int32.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(SeverityLevel):
					// These casts do not check that the number is a defined member. An unlisted
					// code is kept as its raw number, and a value that is not an Int32 gives null.
					return (PrtAlertSeverityLevelTC?)pdu.GetValueAsInt32();
				case nameof(TrainingLevel):
					return (PrtAlertTrainingLevelTC?)pdu.GetValueAsInt32();
				case nameof(Group):
					return (PrtAlertGroupTC?) pdu.GetValueAsInt32();
				case nameof(GroupIndex):
				{
					// GroupIndex and Location give null, not zero, when the value is not an Int32.
					return pdu.TryGetValueAsInt32(out var value) ? value : default(int?);
				}
				case nameof(Location):
				{
					return pdu.TryGetValueAsInt32(out var value) ? value : default(int?);
				}
				case nameof(Code):
					return (PrtAlertCodeTC?)pdu.GetValueAsInt32();
				case nameof(Description):
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				case nameof(Time):
					return pdu.GetValueAsTimeSpan();
			}

			return default;
		}

		public override string ToString()
		{
			// Null fields print as empty segments between the dashes.
			return $"{this.Index}-{this.Location}-{this.Group}-{this.Code}-{this.SeverityLevel}-{this.Description}-{this.TrainingLevel}-{this.GroupIndex} at {this.Time}";
		}
	}
}
