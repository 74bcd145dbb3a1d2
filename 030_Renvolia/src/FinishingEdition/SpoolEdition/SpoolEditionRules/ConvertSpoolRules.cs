/*
 * Builds the rule lists that edit the PJL header of a print spool, for an expert system to check
 * and run. Each add rule is guarded by the absence of a "fact." key and a "spoolconvert." switch,
 * and inserts one PJL line through AddPjlLine. Each remove rule is guarded by the presence of a
 * "fact." key and a switch, and passes that same key to RemoveLineForToken, which reads the key's
 * value as a line position. Both helpers receive the rule's JSON parameters and the spool, and
 * return DetectedValue.Invalid when a needed position is missing, or a good value wrapping the
 * edit to apply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	/// <summary>
	/// Stateless static class: every Get*Rules call builds and returns a new list, so a caller that
	/// adds, removes or reorders entries does not change what later calls return.
	/// </summary>
	public static class ConvertSpoolRules
	{
		#region Method

		/// <summary>
		/// Builds a delete edit for the spool line whose position is stored under token. For
		/// example, if param holds 120 under "fact.SETGRAYSCALE", the result wraps
		/// SpoolEditionRule.GenerateDeleteLine(spool, 120).
		/// </summary>
		public static DetectedValue RemoveLineForToken(string token, JsonObject param, NoWriteEditableFile spool)
		{
			// The remove rules pass the same key their Exists prerequisite tests, so the fact's
			// value must be a position in the spool, not just a marker.
			long? beginLine = param.Get<long?>(token);
			// A null lookup or a negative number yields Invalid, so no delete is built. Zero
			// passes this check and is handed on as a valid position.
			if (beginLine == null || beginLine < 0)
				return DetectedValue.Invalid;

			// The byte range and content of the deletion come from GenerateDeleteLine; this method
			// only wraps them as a good value.
			return DetectedValue.MakeGoodValue(SpoolEditionRule.GenerateDeleteLine(spool, beginLine.Value));
		}

		/// <summary>
		/// Builds an insertion edit that places line inside the PJL header, between a start offset
		/// and the position stored in fact.PJL_HEADER_END. The start comes from fact.DMINFOASCIIHEX
		/// when that key exists, and is 0 otherwise.
		/// </summary>
		public static DetectedValue AddPjlLine(string line, JsonObject param, NoWriteEditableFile spool)
		{
			// Get position of pjl_header end
			long? headerSwPos = param.Get<long?>("fact.PJL_HEADER_END");
			// Without a header end there is no upper limit for the search, so the rule gives
			// Invalid and the spool is left unchanged.
			if (headerSwPos == null)
				return DetectedValue.Invalid;

			// The value is set in both branches below and is used as both ends of the edit range.
			long insertToBytePos;
			// Search start position
			if (param.ContainsKey("fact.DMINFOASCIIHEX"))
			{
				// When the key exists but its value reads as null, the start falls back to 0,
				// which matches the else branch.
				long? dmPos = param.Get<long?>("fact.DMINFOASCIIHEX");
				// Byte 10 is the ASCII line feed. Search gets it with the start offset and the
				// header end, and its result is used unchanged as the insertion offset, with no
				// check for a not-found value.
				insertToBytePos = spool.Search(10, dmPos ?? 0, headerSwPos.Value);
			}
			else
				insertToBytePos = spool.Search(10, 0, headerSwPos.Value);

			// Begin and End are the same offset, so the range covers no existing bytes and the new
			// bytes are added at that point. The new bytes are a line feed followed by the line,
			// with no trailing line feed. For example, "@PJL SET PUREBLACK=1" gives 21 ASCII
			// bytes. Any non-ASCII character would become '?' under Encoding.ASCII.
			return DetectedValue.MakeGoodValue(new SpoolEditionParams
			                                   {
			                                   	Begin = insertToBytePos,
			                                   	End = insertToBytePos,
			                                   	Edition = Encoding.ASCII.GetBytes("\n" + line)
			                                   }
			                                  );
		}

		/// <summary>
		/// Joins the two lists with all add rules first, each list in its own order. Any caller
		/// that depends on rule position sees the thirteen add rules before the thirteen remove
		/// rules.
		/// </summary>
		public static List<SpoolEditionRule> GetRules()
		{
			return GetAddRules().Concat(GetRemoveRules()).ToList();
		}

		/// <summary>
		/// Returns a new empty list on each call.
		/// </summary>
		public static List<SpoolEditionRule> GetSchedulingRules()
		{
			var conversionRules = new List<SpoolEditionRule>();

			return conversionRules;
		}

		/// <summary>
		/// Builds thirteen add rules, each with Reliability 1.0. Each rule is guarded by
		/// Not(Exists) on its own fact key together with a True switch, so a setting already
		/// recorded as a fact is not inserted again by that rule.
		/// </summary>
		public static List<SpoolEditionRule> GetAddRules()
		{
			// The rules are added in a fixed order, and GetRules keeps that order.
			var conversionRules = new List<SpoolEditionRule>();
			// This PDL is supported natively in color mode , Addition of the previous instruction.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "ConvertAddPlanesInUse",
			                    	Key = "Convert.AddPlanesInUse",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETPLANESINUSE")),
			                    		Prerequisite.True("spoolconvert.addplanesinuse")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET PLANESINUSE = 1", param, spool)
			                    });

			// This PDL needs a B&W instruction!
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "ConvertAddGrayscaleBlackOnly",
			                    	Key = "Convert.AddGrayscaleBlackOnly",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.SETGRAYSCALE")), Prerequisite.True("spoolconvert.addgrayscale")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET GRAYSCALE=BLACKONLY", param, spool)
			                    });

			// This PDL needs a B&W instruction!
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddLColorModel",
			                    	Key = "Convert.AddLColorModel",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETLCOLORMODEL")),
			                    		Prerequisite.True("spoolconvert.addlcolormodel")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET LCOLORMODEL=BLACK", param, spool)
			                    });

			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddDriverColorSelect",
			                    	Key = "Convert.AddDriverColorSelect",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.SETDRIVERCOLORSELECT")),
			                    	                                 Prerequisite.True("spoolconvert.adddrivercolorselect")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => DetectedValue.Invalid
			                    });

			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddMlt2Color",
			                    	Key = "Convert.AddMlt2Color",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETMLT2COLOR")),
			                    		Prerequisite.True("spoolconvert.addmlt2color")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => DetectedValue.Invalid
			                    });

			// The switch key is "spoolconvert.addlkcolormode", and the remove rule uses
			// "spoolconvert.removelkcolormode". Any configuration must use these exact keys.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddKColorMode",
			                    	Key = "Convert.AddKColorMode",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.SETKCOLORMODE")),
			                    	                                 Prerequisite.True("spoolconvert.addlkcolormode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET KCOLORMODE=MONO", param, spool)
			                    });

			// Inserts a PJL COMMENT line, not a SET. It is guarded by fact.COMMENTRENDERMODE,
			// which is a different key from the SET RENDERMODE rule below, so each of the two
			// lines has its own fact and switch.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddCommentRendermode",
			                    	Key = "Convert.AddCommentRendermode",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.COMMENTRENDERMODE")),
			                    		Prerequisite.True("spoolconvert.addcommentrendermode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL COMMENT DSSC PRINT RENDERMODE=GRAYSCALE", param, spool)
			                    });

			// Uses fact.SETRENDERMODE and its own switch, so whether this rule applies does not
			// depend on the COMMENT rendermode rule above.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddSetRendermode",
			                    	Key = "Convert.AddSetRendermode",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.SETRENDERMODE")),
			                    	                                 Prerequisite.True("spoolconvert.addsetrendermode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET RENDERMODE=GRAYSCALE", param, spool)
			                    });

			// The inserted value is fixed at BW, while the guard only checks that no
			// fact.SETCOLORMODE exists. Any value already recorded under that key blocks this
			// rule.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddColormodeBW",
			                    	Key = "Convert.AddColormodeBW",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETCOLORMODE")),
			                    		Prerequisite.True("spoolconvert.addcolormodebw")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET COLORMODE=BW", param, spool)
			                    });

			// Like every add rule, it gets its insertion point from AddPjlLine, so it also needs
			// fact.PJL_HEADER_END or it returns Invalid.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddPureblack1",
			                    	Key = "Convert.AddPureblack1",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETPUREBLACK")),
			                    		Prerequisite.True("spoolconvert.addpureblack1")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET PUREBLACK=1", param, spool)
			                    });

			// The guard key is fact.SETRENDERMODEL, which is a separate key from
			// fact.SETRENDERMODE used above.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddRenderModelG4",
			                    	Key = "Convert.AddRenderModelG4",
			                    	Prerequisites = Prerequisite.And(
			                    		Prerequisite.Not(Prerequisite.Exists("fact.SETRENDERMODEL")),
			                    		Prerequisite.True("spoolconvert.addrendermodelg4")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET RENDERMODEL=G4", param, spool)
			                    });

			// The switch is "spoolconvert.addsrccolorconv", and the inserted value is fixed at
			// OFF.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddSrcColorConvOff",
			                    	Key = "Convert.AddSrcColorConvOff",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.SETSRCCOLORCONV")),
			                    	                                 Prerequisite.True("spoolconvert.addsrccolorconv")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => AddPjlLine("@PJL SET SRCCOLORCONV=OFF", param, spool)
			                    });

			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "AddXcptColor",
			                    	Key = "Convert.AddXcptColor",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("fact.XCPTCOLOR-EFFECTS")),
			                    	                                 Prerequisite.True("spoolconvert.addxcptcolor")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => DetectedValue.Invalid
			                    });
			// Returns the new list. The caller owns it, and no other call shares it.
			return conversionRules;
		}

		/// <summary>
		/// Builds thirteen remove rules, one for each fact key the add rules check. Each rule needs
		/// Exists on its key together with a True switch, and passes that key to
		/// RemoveLineForToken.
		/// </summary>
		public static List<SpoolEditionRule> GetRemoveRules()
		{
			// The order here follows the add list, so the two lists pair up entry by entry.
			var conversionRules = new List<SpoolEditionRule>();

			// Mirrors the PlanesInUse add rule: the add rule needs the fact to be absent and this
			// rule needs it to be present. The two are never both met for the same fact state.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemovePlanesInUse",
			                    	Key = "Convert.RemovePlanesInUse",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETPLANESINUSE"),
			                    	                                 Prerequisite.True("spoolconvert.removeplanesinuse")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETPLANESINUSE", param, spool)
			                    });

			// Deletes the line at the position in fact.SETGRAYSCALE, whatever grayscale value that
			// line holds. The rule does not check for BLACKONLY.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveGrayscale",
			                    	Key = "Convert.RemoveGrayscale",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETGRAYSCALE"),
			                    	                                 Prerequisite.True("spoolconvert.removegrayscale")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETGRAYSCALE", param, spool)
			                    });

			// Returns Invalid if the fact exists but its value is not a non-negative position.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveLColorModel",
			                    	Key = "Convert.RemoveLColorModel",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETLCOLORMODEL"),
			                    	                                 Prerequisite.True("spoolconvert.removelcolormodel")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETLCOLORMODEL", param, spool)
			                    });

			// Unlike its add counterpart, this rule builds a real delete edit through
			// RemoveLineForToken.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveDriverColorSelect",
			                    	Key = "Convert.RemoveDriverColorSelect",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETDRIVERCOLORSELECT"),
			                    	                                 Prerequisite.True("spoolconvert.removedrivercolorselect")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETDRIVERCOLORSELECT", param, spool)
			                    });

			// Uses the same key for the Exists check and the position lookup, so renaming the fact
			// means changing both strings.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveMlt2Color",
			                    	Key = "Convert.RemoveMlt2Color",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETMLT2COLOR"),
			                    	                                 Prerequisite.True("spoolconvert.removemlt2color")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETMLT2COLOR", param, spool)
			                    });

			// The switch key is "spoolconvert.removelkcolormode".
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveKColorMode",
			                    	Key = "Convert.RemoveKColorMode",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETKCOLORMODE"),
			                    	                                 Prerequisite.True("spoolconvert.removelkcolormode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETKCOLORMODE", param, spool)
			                    });

			// Removes the COMMENT rendermode line separately from the SET rendermode line below.
			// Each one is driven by its own fact and switch.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveCommentRendermode",
			                    	Key = "Convert.RemoveCommentRendermode",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.COMMENTRENDERMODE"),
			                    	                                 Prerequisite.True("spoolconvert.removecommentrendermode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.COMMENTRENDERMODE", param, spool)
			                    });

			// Removes the line recorded under fact.SETRENDERMODE, and needs its own switch.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveSetRendermode",
			                    	Key = "Convert.RemoveSetRendermode",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETRENDERMODE"),
			                    	                                 Prerequisite.True("spoolconvert.removesetrendermode")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETRENDERMODE", param, spool)
			                    });

			// Deletes whatever line the SETCOLORMODE fact points to, not only a BW setting.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveColormodeBW",
			                    	Key = "Convert.RemoveColormodeBW",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETCOLORMODE"),
			                    	                                 Prerequisite.True("spoolconvert.removecolormodebw")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETCOLORMODE", param, spool)
			                    });

			// Deletes whatever line the SETPUREBLACK fact points to, not only a value of 1.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemovePureblack1",
			                    	Key = "Convert.RemovePureblack1",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETPUREBLACK"),
			                    	                                 Prerequisite.True("spoolconvert.removepureblack1")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETPUREBLACK", param, spool)
			                    });

			// The position comes from fact.SETRENDERMODEL, which is separate from
			// fact.SETRENDERMODE.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveRenderModelG4",
			                    	Key = "Convert.RemoveRenderModelG4",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETRENDERMODEL"),
			                    	                                 Prerequisite.True("spoolconvert.removerendermodelg4")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETRENDERMODEL", param, spool)
			                    });

			// Removes the SRCCOLORCONV line whatever its value, using the position stored in the
			// fact.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveSrcColorConvOff",
			                    	Key = "Convert.RemoveSrcColorConvOff",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.SETSRCCOLORCONV"),
			                    	                                 Prerequisite.True("spoolconvert.removesrccolorconv")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.SETSRCCOLORCONV", param, spool)
			                    });

			// The fact key contains a hyphen, and the same string is used in the prerequisite and
			// in the position lookup.
			conversionRules.Add(new SpoolEditionRule
			                    {
			                    	Id = "RemoveXcptColor",
			                    	Key = "Convert.RemoveXcptColor",
			                    	Prerequisites = Prerequisite.And(Prerequisite.Exists("fact.XCPTCOLOR-EFFECTS"),
			                    	                                 Prerequisite.True("spoolconvert.removexcptcolor")),
			                    	Reliability = 1.0,
			                    	Execution = (param, spool) => RemoveLineForToken("fact.XCPTCOLOR-EFFECTS", param, spool)
			                    });
			// Returns the new list, which GetRules appends after the add rules.
			return conversionRules;
		}

		#endregion
	}
}
