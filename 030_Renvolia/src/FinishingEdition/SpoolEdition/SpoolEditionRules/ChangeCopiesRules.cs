/*
 * Builds the spool edition rules that set the number of copies from spooledition.nbcopies. SetQty,
 * SetCopies and XcptCopies rewrite a value at a position stored in a fact. AddQty inserts a new
 * PJL QTY line at the end of the PJL header. SetPCLPageCopies rewrites each PCL XL page-end
 * attribute stack listed in a fact, using the five-byte element built by
 * GetNbCopiesPCLXLStackElements. Each rule yields SpoolEditionParams, a byte range to replace plus
 * the bytes to put there, or Invalid when its inputs are missing or out of range.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
    public static class ChangeCopiesRules
    {
        /// <summary>
        /// Attribute set that SetPCLPageCopies passes to SerializeModifiedStack together with the
        /// new stack elements.
        /// </summary>
        public static HashSet<PCLXLAttribute> NbCopiesAttributes = new HashSet<PCLXLAttribute> { PCLXLAttribute.PageCopies };

        public static byte[] GetNbCopiesPCLXLStackElements(ushort nbCopies)
        {
            byte[] content = new byte[] {
				// UINT16 value, filled below
				0xC1, 0x00, 0x00,
				// ubyte attribute ID = PageCopies
				0xF8, 0x31 };
            // The copies count goes into bytes 1 and 2 as a short, so a value above 32767 keeps
            // its bit pattern: 40000 is written as -25536.
            BitFlobuler.WriteInt16(content, 1, (short)nbCopies);
            return content;
        }

        public static List<SpoolEditionRule> GetRules()
		{
			var ret = new List<SpoolEditionRule>();

			#region SetQty

			ret.Add(new SpoolEditionRule
			{
				Id = "SetQty",
				Key = "SetQty",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("fact.SETQTY", true),
					Prerequisite.Exists("spooledition.nbcopies", true)),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					int? nbCopies = param.Get<int?>("spooledition.nbcopies");
					long? posToEdit = param.Get<long?>("fact.SETQTY");
					// The count must be at least 1 and the position non-negative; the count is
					// then turned into text, so 3 is written as "3".
					if (nbCopies == null || nbCopies.Value < 1 || posToEdit == null || posToEdit.Value < 0)
						return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, posToEdit.Value, -1, "" + nbCopies));
				}
			});

			#endregion

			#region AddQty

			ret.Add(new SpoolEditionRule
			{
				Id = "AddQty",
				Key = "AddQty",
				Prerequisites = Prerequisite.And(
					Prerequisite.True("fact.CanBeHP", true),
					Prerequisite.Exists("spooledition.nbcopies", true),
					Prerequisite.Exists("fact.PJL_HEADER_END", true)),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					int? nbCopies = param.Get<int?>("spooledition.nbcopies");
					long? pjlHeaderEndPos = param.Get<long?>("fact.PJL_HEADER_END");
					if (nbCopies == null || nbCopies.Value < 1 || pjlHeaderEndPos == null)
						return DetectedValue.Invalid;
					// addingpoint : last \n char in the header
					long lastNewlinePos = spool.ReverseSearch((byte)'\n', 0, pjlHeaderEndPos.Value - 1);
					if (lastNewlinePos == -1)
						return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(new SpoolEditionParams
					{
						Begin = lastNewlinePos,
						End = lastNewlinePos,
						Edition = Encoding.ASCII.GetBytes($"\n@PJL SET QTY={nbCopies}"),
					});
				}
			});

			#endregion

			#region SetCopies

			ret.Add(new SpoolEditionRule
			{
				Id = "SetCopies",
				Key = "SetCopies",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("fact.SETCOPIES", true),
					Prerequisite.Exists("spooledition.nbcopies", true)),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					int? nbCopies = param.Get<int?>("spooledition.nbcopies");
					long? posToEdit = param.Get<long?>("fact.SETCOPIES");
					if (nbCopies == null || nbCopies.Value < 1 || posToEdit == null || posToEdit.Value < 0)
						return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(SpoolEditionRule.EditTokenOnLine(spool, posToEdit.Value, -1, "" + nbCopies));
				}
			});

			#endregion

			#region XPTCopies

			ret.Add(new SpoolEditionRule
			{
				Id = "XcptCopies",
				Key = "XcptCopies",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("fact.XCPTCOPIES", true),
					Prerequisite.Exists("spooledition.nbcopies", true)),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					int? nbCopies = param.Get<int?>("spooledition.nbcopies");
					// The count is checked before the position is read; either check failing makes
					// the rule Invalid.
					if (nbCopies == null || nbCopies.Value < 1)
						return DetectedValue.Invalid;
					long? posToEdit = param.Get<long?>("fact.XCPTCOPIES");
					if (posToEdit == null || posToEdit.Value < 0)
						return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(SpoolEditionRule.EditXcptValueOnLine(spool, posToEdit.Value, nbCopies.ToString()));
				}
			});

			#endregion

			#region PCLPageCopies

			ret.Add(new SpoolEditionRule
			{
				Id = "SetPCLPageCopies",
				Key = "PCLPageCopies",
				Prerequisites =
					Prerequisite.And(
						Prerequisite.Or(Prerequisite.False("fact.CanBeHP", true), Prerequisite.Not(Prerequisite.Exists("fact.CanBeHP", true))),
						Prerequisite.True("fact.HasPCL-XLCopiesInfos", false),
						Prerequisite.Exists("fact.PCL-XLEndPageStackOffsets", true),
						Prerequisite.Exists("spooledition.nbcopies", true)),
				Reliability = 1d,
				Execution = (param, spool) =>
				{
					var posList = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLEndPageStackOffsets");
					if (posList == null)
						return DetectedValue.Invalid;
					int? nbCopies = param.Get<int?>("spooledition.nbcopies");
					// Only counts that fit an unsigned 16-bit value pass, from 0 to 65535, so
					// unlike the other rules a count of 0 is accepted here.
					if (nbCopies == null || nbCopies.Value < ushort.MinValue || nbCopies.Value > ushort.MaxValue)
						return DetectedValue.Invalid;
					var content = GetNbCopiesPCLXLStackElements((ushort)nbCopies.Value);

					var res = new List<SpoolEditionParams>(posList.Count);
					bool isDegraded = false;
					foreach (var pos in posList)
					{
						bool localDegraded;
						// Each pair gives the start (Key) and end (Value) of one stack. The stack
						// is parsed, then serialized again with the copies elements, and the
						// result replaces exactly that range.
						var befList = SpoolEditionRule.ParseStack(spool, pos.Key, pos.Value, out localDegraded);
						res.Add(new SpoolEditionParams
						{
							Begin = pos.Key,
							End = pos.Value,
							Edition = SpoolEditionRule.SerializeModifiedStack(befList, NbCopiesAttributes, content)
						});

						isDegraded |= localDegraded;
					}
					// A single degraded parse lowers the value passed with the whole list to 0.5.
					// An empty offset list gives an empty result with 1.
					return DetectedValue.Create(res, isDegraded ? 0.5d : 1d);
				}
			});

			#endregion

			return ret;
		}
	}
}
