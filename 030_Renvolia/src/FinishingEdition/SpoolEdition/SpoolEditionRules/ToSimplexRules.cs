/*
 * Builds the rule set that edits a spool from duplex to simplex printing. Each rule is gated by
 * prerequisites on facts, reads spool offsets through param.Get, and returns a DetectedValue
 * describing the edit. The edits are a token replaced on a line, an XCPT value rewritten, PCL-XL
 * page stacks re-serialized with simplex attributes, or a bare begin/end range for the last page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	public static class ToSimplexRules
	{
		public static List<SpoolEditionRule> GetRules()
		{
			return new List<SpoolEditionRule>
			{
				new SpoolEditionRule
				{
					Id = "SetDuplexOff",
					Key = "SetDuplex",
					Prerequisites = Prerequisite.Exists("fact.SETDUPLEX", true),
					// Value extraction à partir du fact
					Reliability = 1.0,
					Execution = (param, spool) =>
					{
						var oldValue = param.Get<long?>("fact.SETDUPLEX");
						// A missing or negative offset cannot address a position in the spool, so
						// the rule reports Invalid instead of editing.
						if ((oldValue == null) || oldValue < 0)
						{
							return DetectedValue.Invalid;
						}

						return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, oldValue.Value, -1, "OFF"));
					}
				},
				new SpoolEditionRule
				{
					Id = "CommentDsscPrintDupex0",
					Key = "CommentDsscPrintDuplex",
					Prerequisites = Prerequisite.Exists("fact.COMMENTDSSCDUPLEX", true),
					// Value extraction à partir du fact
					Reliability = 1.0,
					Execution = (param, spool) =>
					{
						var oldValue = param.Get<long?>("fact.COMMENTDSSCDUPLEX");
						// Same offset check as SetDuplexOff, applied to the duplex comment fact.
						if ((oldValue == null) || oldValue < 0)
						{
							return DetectedValue.Invalid;
						}

						return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, oldValue.Value, -1, "0"));
					}
				},
				new SpoolEditionRule
				{
					Id = "XpctSidesOneSided",
					Key = "XcptSides",
					Prerequisites = Prerequisite.Exists("fact.XCPTSIDES", true),
					// Value extraction à partir du fact
					Reliability = 1.0,
					Execution = (param, spool) =>
					{
						var oldValue = param.Get<long?>("fact.XCPTSIDES");
						if ((oldValue == null) || oldValue < 0)
						{
							return DetectedValue.Invalid;
						}

						// The XCPT value at the given offset is rewritten to "one-sided", with the
						// text encoded as UTF-8.
						return DetectedValue.MakeGoodValue(SpoolEditionRule.EditXcptValueOnLine(spool, oldValue.Value, "one-sided", Encoding.UTF8));
					}
				},
				new SpoolEditionRule
				{
					Id = "PCL-XLToSimplex",
					Key = "PCL-XLSimplexMode",
					Prerequisites = Prerequisite.And
					(
						Prerequisite.True("fact.HasPCL-XLDuplexInfos", false),
						Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets", false)
					),
					Reliability = 1.0,
					Execution = (param, spool) =>
					{
						// Each pair holds one page stack's begin offset as Key and its end offset
						// as Value, copied below into Begin and End.
						var beginsOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets");
						if (beginsOffsets == null)
						{
							return DetectedValue.Invalid;
						}

						var edition = new List<SpoolEditionParams>();
						var defaultSimplex = false;
						foreach (var pair in beginsOffsets)
						{
							var isDefault = false;
							// ParseStack reports through isDefault whether the stack was marked as
							// default.
							var stack = SpoolEditionRule.ParseStack(spool, pair.Key, pair.Value, out isDefault);
							edition.Add(new SpoolEditionParams
							{
								Begin = pair.Key, 
								End = pair.Value, 
								Edition = SpoolEditionRule.SerializeModifiedStack(
									stack, 
									ToDuplexRules.DuplexSimplexModeAttributes, 
									SimplexPCLXLStackElements
								)
							});
							// A single default stack is enough to lower the reliability of the
							// whole result.
							defaultSimplex |= isDefault;
						}

						// For example, stacks with isDefault false, true and false give
						// defaultSimplex true and reliability 0.5, while all false gives 1.0.
						return DetectedValue.Create(edition, defaultSimplex ? 0.5 : 1.0, false);
					}
				},
				new SpoolEditionRule
				{
					Id = "RemoveLastBlankPage",
					Key = "RemoveLastBlankPage",
					Prerequisites = Prerequisite.And
					(
						Prerequisite.True("spooledition.lastpageblank", false),
						Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets", false),
						Prerequisite.Exists("fact.PCL-XLEndPageStackOffsets", false)
					),
					Reliability = 1.0,
					Execution = (param, spool) =>
					{
						var beginOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets", true);
						var endOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLEndPageStackOffsets", true);
						// Only the last entry of each list is paired below, so lists of unequal
						// length are rejected.
						if (beginOffsets.Count != endOffsets.Count)
						{
							return DetectedValue.Invalid;
						}

						var begin = beginOffsets[beginOffsets.Count - 1].Key;
						// The range runs from the start of the last begin stack to the end of the
						// last end stack, plus one, so an end value of 900 gives End 901.
						var end = endOffsets[endOffsets.Count - 1].Value;

						return DetectedValue.MakeGoodValue(new SpoolEditionParams
						{
							Begin = begin,
							End = end + 1
						});
					}
				}
			};
		}

		/// <summary>
		/// Replacement stack elements handed to SerializeModifiedStack for every PCL-XL page stack
		/// in the PCL-XLToSimplex rule.
		/// </summary>
		public static byte[] SimplexPCLXLStackElements =
		{
			0xC0, 
			0x00, 
			0xF8, 
			0x34
		};
	}
}
