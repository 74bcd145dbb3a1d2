/*
 * Builds two spool-edition rules that overwrite a job-name token in place. Each rule runs when its
 * fact key exists. It takes the requested name from spooledition.jobname, makes sure the name is
 * wrapped in double quotes, and passes it with the fact's offset to
 * SpoolEditionRule.EditTokenOnLine. The result is wrapped by DetectedValue.MakeSureValue. The two
 * rules differ only in the fact key that supplies the offset.
 */
using System;
using System.Collections.Generic;
using Renvolia;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.HAL.FileAccess;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	public static class ChangeJobNameRules
	{
		public static List<SpoolEditionRule> GetRules()
		{
			return new List<SpoolEditionRule>
			{
				new SpoolEditionRule
				{
					Id = "SetJobName",
					Key = "SetJobName",
					Prerequisites = Prerequisite.Exists("fact.SETJOBNAME"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						string jobName = param.Get<string>("spooledition.jobname");
						// A missing or empty name makes the rule return Invalid before the spool
						// is touched.
						if (string.IsNullOrEmpty(jobName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETJOBNAME");
						// Offset 0 is accepted; only a missing or negative offset is rejected.
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						// Each end is checked on its own. abc becomes "abc", and a value already
						// in quotes is left as it is. A lone quote character counts as both ends
						// and stays one character.
						if (!jobName.StartsWith("\"", StringComparison.Ordinal))
						{
							jobName = "\"" + jobName;
						}
						if (!jobName.EndsWith("\"", StringComparison.Ordinal))
						{
							jobName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, jobName));
					}
				},
				new SpoolEditionRule
				{
					Id = "SetJobNameW",
					Key = "SetJobNameW",
					Prerequisites = Prerequisite.Exists("fact.SETJOBNAMEW"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// Same steps as SetJobName, but the offset comes from fact.SETJOBNAMEW.
						string jobName = param.Get<string>("spooledition.jobname");
						if (string.IsNullOrEmpty(jobName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETJOBNAMEW");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						if (!jobName.StartsWith("\"", StringComparison.Ordinal))
						{
							jobName = "\"" + jobName;
						}
						if (!jobName.EndsWith("\"", StringComparison.Ordinal))
						{
							jobName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, jobName));
					}
				}
			};
		}
	}
}
