/*
 * Converts nullable alert enums of the old Printer MIB types into their newer counterparts, and
 * keeps a set of power-save labels in several languages. Each converter takes a null or zero value
 * to null and carries any other value over by its number.
 */
#region Using

using System;
using System.Collections.Generic;
using AgentAndBackendCommons.Shared.Enums;
using Renvolia.Networking.Snmp.MIB;

#endregion

namespace Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers
{

	public static class BravevoAlertsHelpers
	{
		/// <summary>
		/// A null input and a zero value both give null. Any other value is cast by its number, so
		/// an old value of 5 becomes the new member numbered 5. The three converters below follow
		/// the same rule.
		/// </summary>
		public static PrtAlertCodeTc? ConvertOldAlertCodeTc(this PrtAlertCodeTC? oldAlertCode)
		{
			return !oldAlertCode.HasValue ? null : (oldAlertCode == 0 ? null : (PrtAlertCodeTc?)oldAlertCode);
		}

		public static PrtAlertSeverityLevelTc? ConvertOldAlertSeverityLevelTc(this PrtAlertSeverityLevelTC? oldAlertSeverity)
		{
			return !oldAlertSeverity.HasValue ? null : (oldAlertSeverity == 0 ? null : (PrtAlertSeverityLevelTc?)oldAlertSeverity);
		}

		public static PrtAlertGroupTc? ConvertOldAlertGroupTc(this PrtAlertGroupTC? oldAlertGroup)
		{
			return !oldAlertGroup.HasValue ? null : (oldAlertGroup == 0 ? null : (PrtAlertGroupTc?)oldAlertGroup);
		}

		public static PrtAlertTrainingLevelTc? ConvertOldAlertTrainingLevelTc(this PrtAlertTrainingLevelTC? oldAlertTrainingLevel)
		{
			return !oldAlertTrainingLevel.HasValue ? null : (oldAlertTrainingLevel == 0 ? null : (PrtAlertTrainingLevelTc?)oldAlertTrainingLevel);
		}


		/// <summary>
		/// Matching ignores case, so "SLEEP" or "low power" are found too.
		/// </summary>
		public static readonly HashSet<string> PowerSaveInAllLanguage = new HashSet<string>(new[] { "Veille", "Sleep", "Slaapstand", "Low Power", "Power Saver" }, StringComparer.OrdinalIgnoreCase);
	}
}
