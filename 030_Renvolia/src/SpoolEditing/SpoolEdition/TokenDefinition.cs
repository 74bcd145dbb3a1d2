/*
 * Pairs the name of a token to add with the name of a token to remove, and holds static tables of
 * such pairs keyed by names starting with "fact.". Only the mono table is filled when created; the
 * colour, duplex and simplex tables start empty. Their names match the setting groups in
 * SpoolEditorConfig.
 */
using System.Collections.Generic;

namespace Renvolia.SpoolEditing.SpoolEdition
{
	public struct TokenDefinition
	{
		public string AddToken { get; set; }

		public string RemoveToken { get; set; }

		/// <summary>
		/// Each key, e.g. "fact.SETGRAYSCALE", maps to a pair of "spoolconvert." names, one for
		/// adding and one for removing. Keys use the default comparer, so lookups are
		/// case-sensitive. Adding a duplicate key here would throw while the type initializes.
		/// </summary>
		public static readonly Dictionary<string, TokenDefinition> MonoDefinitions = new Dictionary<string, TokenDefinition>()
		{
			{ "fact.SETPLANESINUSE", new TokenDefinition() { AddToken = "spoolconvert.addplanesinuse", RemoveToken = "spoolconvert.removeplanesinuse" } },
			{ "fact.SETGRAYSCALE"  , new TokenDefinition() { AddToken = "spoolconvert.addgrayscale"  , RemoveToken = "spoolconvert.removegrayscale" } },
			{ "fact.SETDRIVERCOLORSELECT", new TokenDefinition() { AddToken = "spoolconvert.adddrivercolorselect", RemoveToken = "spoolconvert.removedrivercolorselect" } },
			{ "fact.SETMLT2COLOR", new TokenDefinition() { AddToken = "spoolconvert.addmlt2color", RemoveToken = "spoolconvert.removemlt2color" } },
			{ "fact.SETKCOLORMODE", new TokenDefinition() { AddToken = "spoolconvert.addlkcolormode", RemoveToken = "spoolconvert.removelkcolormode" } },
			{ "fact.COMMENTRENDERMODE", new TokenDefinition() { AddToken = "spoolconvert.addcommentrendermode", RemoveToken = "spoolconvert.removecommentrendermode" } },
			{ "fact.SETRENDERMODE", new TokenDefinition() { AddToken = "spoolconvert.addsetrendermode", RemoveToken = "spoolconvert.removesetrendermode" } },
			{ "fact.COMMENTCOLORMODE", new TokenDefinition() { AddToken = "spoolconvert.addcolormodebw", RemoveToken = "spoolconvert.removecolormodebw" } },
			{ "fact.SETPUREBLACK", new TokenDefinition() { AddToken = "spoolconvert.addpureblack1", RemoveToken = "spoolconvert.removepureblack1" } },
			{ "fact.SETRENDERMODEL", new TokenDefinition() { AddToken = "spoolconvert.addrendermodelg4", RemoveToken = "spoolconvert.removerendermodelg4" } },
			{ "fact.SETSRCCOLORCONV", new TokenDefinition() { AddToken = "spoolconvert.addsrccolorconv", RemoveToken = "spoolconvert.removesrccolorconv" } },
			{ "fact.XCPTCOLOR-EFFECTS", new TokenDefinition() { AddToken = "spoolconvert.addxcptcolor", RemoveToken = "spoolconvert.removexcptcolor" } },
			{ "fact.SETLCOLORMODEL", new TokenDefinition() { AddToken = "spoolconvert.addlcolormodel", RemoveToken = "spoolconvert.removelcolormodel" } }
		};

		/// <summary>
		/// Empty when created, so TryGetValue finds nothing unless entries are added at run time.
		/// readonly only fixes the reference, not the contents.
		/// </summary>
		public static readonly Dictionary<string, TokenDefinition> ColorDefinitions = new Dictionary<string, TokenDefinition>();

		/// <summary>
		/// Empty when created, like the colour table.
		/// </summary>
		public static readonly Dictionary<string, TokenDefinition> DuplexLongEdgeActions = new Dictionary<string, TokenDefinition>();

		public static readonly Dictionary<string, TokenDefinition> DuplexShortEdgeActions = new Dictionary<string, TokenDefinition>();

		public static readonly Dictionary<string, TokenDefinition> SimplexActions = new Dictionary<string, TokenDefinition>();
	}
}
