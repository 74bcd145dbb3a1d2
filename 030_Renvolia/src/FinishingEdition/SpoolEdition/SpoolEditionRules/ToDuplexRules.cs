/*
 * Builds five rules that switch a spool job to duplex. Three of them edit text lines found by
 * facts: ON for SETDUPLEX, 1 for COMMENTDSSCDUPLEX, and two-sided-long-edge for the XCPT sides
 * value. The two PCL-XL rules walk every page's begin/end stack offsets. They reparse each stack
 * with SpoolEditionRule.ParseStack and reserialize it with the shared attribute set and a
 * four-byte element array. Their prerequisites split on COMMENTDT/COMMENTDNT, so at most one of
 * the two applies to a spool.
 */
using System.Collections.Generic;
using Renvolia.ExpertSystem;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	using Renvolia.HAL.FileAccess;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

	public static class ToDuplexRules
	{
		/// <summary>
		/// Shared and not readonly. The Uniflow rule copies it before changing a byte, so this
		/// array keeps the same content for every call.
		/// </summary>
		public static byte[] DuplexPCLXLStackElements = new byte[]
		{
			192, 1,
			248, 53
		};

		/// <summary>
		/// Passed unchanged to SerializeModifiedStack for every page in both PCL-XL rules.
		/// </summary>
		public static readonly HashSet<PCLXLAttribute> DuplexSimplexModeAttributes = new HashSet<PCLXLAttribute>
		{
			PCLXLAttribute.SimplexPageMode,
			PCLXLAttribute.DuplexMode,
			PCLXLAttribute.DuplexPageMode
		};

		/// <summary>Get the list of rules to edit spool file for he ToDuplex actions.</summary>
		/// <returns>The list of all rules.</returns>
		public static List<SpoolEditionRule> GetRules()
		{
			var spoolEditorRules = new List<SpoolEditionRule>();

			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "SetDuplexOn",
				Key             = "SetDuplex",
				Prerequisites   = Prerequisite.Exists("fact.SETDUPLEX", true),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var setDuplexLine = param.Get<long?>("fact.SETDUPLEX");

					if (!setDuplexLine.HasValue || setDuplexLine < 0)
						return DetectedValue.Invalid;

					return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, setDuplexLine.Value, -1, "ON"));
				},
			});

			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "CommentDsscPrintDupex1",
				Key             = "CommentDsscPrintDuplex",
				Prerequisites   = Prerequisite.Exists("fact.COMMENTDSSCDUPLEX", true),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var commentDsscDuplexLine = param.Get<long?>("fact.COMMENTDSSCDUPLEX");

					if (!commentDsscDuplexLine.HasValue || commentDsscDuplexLine < 0)
						return DetectedValue.Invalid;

					return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, commentDsscDuplexLine.Value, -1, "1"));
				},
			});

			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "XcptSidesTwoSided",
				Key             = "XcptSides",
				Prerequisites   = Prerequisite.Exists("fact.XCPTSIDES", true),
				Reliability     = 1.0f,
				Execution		= (param, spool) =>
				{
					var xcptSidesLine = param.Get<long?>("fact.XCPTSIDES");

					if (!xcptSidesLine.HasValue || xcptSidesLine.Value < 0)
						return DetectedValue.Invalid;

					return DetectedValue.MakeGoodValue(
						SpoolEditionRule.EditXcptValueOnLine(spool, xcptSidesLine.Value, "two-sided-long-edge", System.Text.Encoding.UTF8));
				},
			});

			// Excluded when fact.FromLxDriver is true or when COMMENTDT or COMMENTDNT exists.
			// Those spools are left to other rules with the same offsets fact.
			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "PCL-XLToDuplex",
				Key             = "PCL-XLDuplexMode",
				Prerequisites   = Prerequisite.And
					(
						Prerequisite.And
						(
							Prerequisite.True("fact.HasPCL-XLDuplexInfos"),
							Prerequisite.Not(Prerequisite.True("fact.FromLxDriver"))
						),
						Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets"),
						Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDT")),
						Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDNT"))
					),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					// Each pair holds a page stack's begin offset as Key and its end offset as
					// Value. Both are copied into the edit's Begin and End.
					var pageStackOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets");

					if (pageStackOffsets == null)
						return DetectedValue.Invalid;

					// Holds one edit per page; an empty offsets list gives an empty edit list with
					// factor 1.
					var parametersList  = new List<SpoolEditionParams>(pageStackOffsets.Count);
					var partialExec     = false;

					foreach (var pageOffset in pageStackOffsets)
					{
						bool modified;
						var parameters  = SpoolEditionRule.ParseStack(spool, pageOffset.Key, pageOffset.Value, out modified);

						parametersList.Add(new SpoolEditionParams
						{
							Begin       = pageOffset.Key,
							End         = pageOffset.Value,
							Edition     = SpoolEditionRule.SerializeModifiedStack(parameters, DuplexSimplexModeAttributes, DuplexPCLXLStackElements)
						});

						// Any single modified page sets the factor for the whole list. For
						// example, with three pages and only the second modified, the factor is
						// 0.5.
						partialExec |= modified;
					}

					return DetectedValue.Create(parametersList, partialExec ? 0.5f : 1f);
				},
			});

			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "PCL-XLManageUniflowDuplex",
				Key             = "PCL-XLManageUniflowDuplex",
				Prerequisites   = Prerequisite.And
					(
						Prerequisite.Or
						(
							Prerequisite.Exists("fact.COMMENTDT"),
							Prerequisite.Exists("fact.COMMENTDNT")
						),
						Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets")
					),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var pageStackOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets");

					if (pageStackOffsets == null)
						return DetectedValue.Invalid;

					// Only presence is checked. When COMMENTDT is absent, the prerequisite
					// guarantees COMMENTDNT exists.
					var commentDt       = param.ContainsKey("fact.COMMENTDT");
					var parametersList  = new List<SpoolEditionParams>(pageStackOffsets.Count);
					var partialExec     = false;

					foreach (var pageOffset in pageStackOffsets)
					{
						bool modified;
						var parameters = SpoolEditionRule.ParseStack(spool, pageOffset.Key, pageOffset.Value, out modified);

						// A fresh copy is made per page so the shared static array is not altered.
						var duplexModeElements = new byte[4];
						System.Array.Copy(DuplexPCLXLStackElements, duplexModeElements, 4);
						// Only the second byte changes, to 1 with COMMENTDT and to 0 otherwise.
						// This gives {192,1,248,53} or {192,0,248,53}.
						duplexModeElements[1] = (byte)(commentDt ? 1 : 0);

						parametersList.Add(new SpoolEditionParams
						{
							Begin       = pageOffset.Key,
							End         = pageOffset.Value,
							Edition     = SpoolEditionRule.SerializeModifiedStack(parameters, DuplexSimplexModeAttributes, duplexModeElements)
						});

						partialExec |= modified;
					}

					return DetectedValue.Create(parametersList, partialExec ? 0.5f : 1f);
				},
			});

			return spoolEditorRules;
		}
	}
}
