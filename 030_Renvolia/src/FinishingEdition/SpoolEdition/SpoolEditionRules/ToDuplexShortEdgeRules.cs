using System.Collections.Generic;
using Renvolia.ExpertSystem;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	using Renvolia.HAL.FileAccess;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// Short-edge variant of the PCL-XL duplex rule, applied only when fact.FromLxDriver is true.
	/// </summary>
	public static class ToDuplexShortEdgeRules
	{
		/// <summary>Array of PCL-XL stack elements written to set the duplex mode.</summary>
		public static byte[] DuplexPCLXLStackElementsLexmark = new byte[]
		{
			192, 1,
			248, 53
		};

		/// <summary>Collection of PCL-XL attribute supposed useless to hold a Duplex and Short-Edging setting.</summary>
		public static readonly HashSet<PCLXLAttribute> DuplexSimplexModeAttributes = new HashSet<PCLXLAttribute>
		{
			PCLXLAttribute.SimplexPageMode,
			PCLXLAttribute.DuplexMode,
			PCLXLAttribute.DuplexPageMode
		};

		/// <summary>Get the list of rules to edit spool file for he ToDuplex actions with short edge binding.</summary>
		/// <returns>The list of all rules.</returns>
		public static List<SpoolEditionRule> GetRules()
		{
			var spoolEditorRules = new List<SpoolEditionRule>();

			// This rule shares Key PCL-XLDuplexMode with PCL-XLToDuplex. The opposite FromLxDriver
			// conditions mean the two never match the same job, and COMMENTDT/COMMENTDNT jobs are
			// left to the other rule.
			spoolEditorRules.Add(new SpoolEditionRule
			{
				Id              = "PCL-XLToDuplexShortEdgeLexmark",
				Key             = "PCL-XLDuplexMode",
				Prerequisites   = Prerequisite.And
					(
						Prerequisite.True("fact.FromLxDriver"),
						Prerequisite.Exists("fact.PCL-XLBeginPageStackOffsets"),
						Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDT")),
						Prerequisite.Not(Prerequisite.Exists("fact.COMMENTDNT"))
					),
				Reliability     = 1.0f,
				Execution       = (param, spool) =>
				{
					var pageStackOffsets = param.Get<List<KeyValuePair<long, long>>>("fact.PCL-XLBeginPageStackOffsets");

					// A missing offset list fails the rule, while an empty one gives no edits at
					// full confidence.
					if (pageStackOffsets == null)
						return DetectedValue.Invalid;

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
							Edition     = SpoolEditionRule.SerializeModifiedStack(parameters, DuplexSimplexModeAttributes, DuplexPCLXLStackElementsLexmark)
						});

						partialExec |= modified;
					}

					// Confidence drops to 0.5 when ParseStack reported modified for any page.
					return DetectedValue.Create(parametersList, partialExec ? 0.5f : 1f);
				},
			});

			return spoolEditorRules;
		}
	}
}
