/*
 * Builds two spool edition rules that replace a computer name token in the spool with the
 * configured spooledition.computername value. One rule is keyed on the fact SETPCNAME and the
 * other on SETPCNAMEW. Each rule reads the token's position from its fact, wraps the new name in
 * double quotes and hands the edit to SpoolEditionRule.EditTokenOnLine.
 */
using System;
using System.Collections.Generic;
using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	public static class ChangeComputerNameRules
	{

		public static List<SpoolEditionRule> GetRules()
		{
			var ret = new List<SpoolEditionRule>();

			#region SetPcName

			ret.Add(new SpoolEditionRule
			{
				Id = "SetPcName",
				Key = "SetPcName",
				Prerequisites = Prerequisite.Exists("fact.SETPCNAME", false),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					string newValueToSet = param.Get<string>("spooledition.computername");
					long? pos = param.Get<long?>("fact.SETPCNAME");
					// A missing or empty name, or a missing or negative position, makes the rule
					// return Invalid, so no edit is produced.
					if (string.IsNullOrEmpty(newValueToSet) || pos == null || pos.Value < 0)
						return DetectedValue.Invalid;
					// Quotes are added only where they are absent: PC01 becomes "PC01", and "PC01
					// also becomes "PC01".
					if (!newValueToSet.StartsWith("\"", StringComparison.Ordinal)) newValueToSet = "\"" + newValueToSet;
					if (!newValueToSet.EndsWith("\"", StringComparison.Ordinal)) newValueToSet += "\"";
					return DetectedValue.MakeSureValue(SpoolEditionRule.EditTokenOnLine(spool, pos.Value, -1, newValueToSet, null));
				}
			});

			#endregion

			#region SetPcNameW

			ret.Add(new SpoolEditionRule
			{
				Id = "SetPcNameW",
				Key = "SetPcNameW",
				Prerequisites = Prerequisite.Exists("fact.SETPCNAMEW", false),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					// Same steps as SetPcName; only the fact that holds the position differs.
					string newValueToSet = param.Get<string>("spooledition.computername");
					long? pos = param.Get<long?>("fact.SETPCNAMEW");
					if (string.IsNullOrEmpty(newValueToSet) || pos == null || pos.Value < 0)
						return DetectedValue.Invalid;
					if (!newValueToSet.StartsWith("\"", StringComparison.Ordinal)) newValueToSet = "\"" + newValueToSet;
					if (!newValueToSet.EndsWith("\"", StringComparison.Ordinal)) newValueToSet += "\"";
					return DetectedValue.MakeSureValue(SpoolEditionRule.EditTokenOnLine(spool, pos.Value, -1, newValueToSet, null));
				}
			});

			#endregion

			return ret;
		}
	}
}
