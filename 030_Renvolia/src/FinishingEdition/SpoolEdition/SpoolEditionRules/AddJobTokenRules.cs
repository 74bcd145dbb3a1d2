/*
 * Builds three rules that write the job token from the parameters into the spool. The first two
 * rules quote the token and pass it to SpoolEditionRule.EditTokenOnLine, using the line held by
 * fact.SETPCNAME or fact.SETPCNAMEW. The third wraps the token in #~ and ~#. It then either edits
 * the XCPT value on an existing accounting-user-id line or adds a new @PJL XCPT line. Every rule
 * returns DetectedValue.Invalid when the token is null or empty, so no edit is made without one.
 */
using System;
using System.Collections.Generic;
using Renvolia.ExpertSystem;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	using Renvolia.HAL.FileAccess;
	using Renvolia.Serialization.Json;

	public static class AddJobTokenRules
	{
		/// <summary>Get the list of rules to edit spool file for the AddJobToken actions.</summary>
		/// <returns>The list of all rules.</returns>
		public static List<SpoolEditionRule> GetRules()
		{
			var spoolEditorRules = new List<SpoolEditionRule>();

			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "SetSharpJobTokenInPcName",
				Key             = "SetPcName",
				Prerequisites   = Prerequisite.Exists("fact.SETPCNAME"),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					// The token is read again inside the lambda even though only the fact is a
					// prerequisite, so an empty token still yields Invalid rather than an empty
					// edit.
					var token = param.Get<string>("spooledition.jobtoken");

					if (string.IsNullOrEmpty(token))
						return DetectedValue.Invalid;

					var setPcNameLine = param.Get<long?>("fact.SETPCNAME");

					if (!setPcNameLine.HasValue || setPcNameLine.Value < 0)
						return DetectedValue.Invalid;

					// Quotes are only added where missing: abc becomes "abc", "abc stays "abc"
					// after gaining its closing quote, and "abc" is left as is.
					if (!token.StartsWith("\"", StringComparison.Ordinal))
						token = "\"" + token;

					if (!token.EndsWith("\"", StringComparison.Ordinal))
						token += "\"";

					return DetectedValue.MakeSureValue(SpoolEditionRule.EditTokenOnLine(spool, setPcNameLine.Value, -1, token));
				},
			});

			// Same steps as the previous rule, but the line number comes from fact.SETPCNAMEW.
			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "SetSharpJobTokenInPcNameW",
				Key             = "SetPcNameW",
				Prerequisites   = Prerequisite.Exists("fact.SETPCNAMEW"),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var token = param.Get<string>("spooledition.jobtoken");

					if (string.IsNullOrEmpty(token))
						return DetectedValue.Invalid;

					var setPcNameLine = param.Get<long?>("fact.SETPCNAMEW");

					if (!setPcNameLine.HasValue || setPcNameLine.Value < 0)
						return DetectedValue.Invalid;

					if (!token.StartsWith("\"", StringComparison.Ordinal))
						token = "\"" + token;

					if (!token.EndsWith("\"", StringComparison.Ordinal))
						token += "\"";

					return DetectedValue.MakeSureValue(SpoolEditionRule.EditTokenOnLine(spool, setPcNameLine.Value, -1, token));
				},
			});

			// Runs only when the token exists and at least one of the three XCPT line facts is
			// known.
			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "XcptJobAccountingUserId",
				Key             = "XcptJobAccountingUserId",
				Prerequisites   = Prerequisite.And
					(
						Prerequisite.Exists("spooledition.jobtoken", true),
						Prerequisite.Or
						(
							Prerequisite.Exists("fact.XCPTJOB-ACCOUNTING-USER-ID"),
							Prerequisite.Exists("fact.XCPTJOB-SAVE-DISPOSITIONSTART"),
							Prerequisite.Exists("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND")
						)
					),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var token = param.Get<string>("spooledition.jobtoken");

					if (string.IsNullOrEmpty(token))
						return DetectedValue.Invalid;

					// For token 42 the value becomes #~42~#. This wrapped form is used both for
					// the in-place edit and inside lineToAdd.
					token = "#~" + token + "~#";

					var accountingUserLine  = param.Get<long?>("fact.XCPTJOB-ACCOUNTING-USER-ID");
					var dispositionLine     = param.Get<long?>("fact.XCPTJOB-SAVE-DISPOSITIONSTART");
					var attributesEndLine   = param.Get<long?>("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND");

					var lineToAdd           = $"@PJL XCPT \t\t<job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">{token}</job-accounting-user-id>";

					SpoolEditionParams spoolEditionParams;

					// Targets are tried in order: the existing accounting-user-id line, then the
					// disposition line, then the attributes-end line. A null or 0 value skips to
					// the next choice. If none is above 0, the result is Invalid even though the
					// prerequisite held.
					if (accountingUserLine.HasValue && accountingUserLine.Value > 0)
						spoolEditionParams = SpoolEditionRule.EditXcptValueOnLine(spool, accountingUserLine.Value, token, System.Text.Encoding.UTF8);
					else if (dispositionLine != null && dispositionLine.Value > 0)
						spoolEditionParams = SpoolEditionRule.GenerateAddLine(spool, dispositionLine.Value, lineToAdd);
					else if (attributesEndLine != null && attributesEndLine.Value > 0)
						spoolEditionParams = SpoolEditionRule.GenerateAddLine(spool, attributesEndLine.Value, lineToAdd);
					else
						return DetectedValue.Invalid;

					return DetectedValue.MakeSureValue(spoolEditionParams);
				},
			});

			return spoolEditorRules;
		}
	}
}
