/*
 * Groups one ApplyActions per print setting: mono, colour, duplex long edge, duplex short edge and
 * simplex. Each holds a default action plus token lists.
 */
using System.Collections.Generic;

namespace Renvolia.SpoolEditing.SpoolEdition
{
	public struct SpoolEditorConfig
	{
		public ApplyActions MonoActions { get; set; }

		public ApplyActions ColorActions { get; set; }

		public ApplyActions DuplexLongEdgeActions { get; set; }

		public ApplyActions DuplexShortEdgeActions { get; set; }

		public ApplyActions SimplexActions { get; set; }
	}

	public struct ApplyActions
	{
		public DefaultAction DefaultAction { get; set; }

		/// <summary>
		/// default(ApplyActions) leaves all three lists null, so readers must handle null lists.
		/// </summary>
		public List<string> ToAdd { get; set; }

		public List<string> ToRemove { get; set; }

		public List<string> ToKeep { get; set; }
	}
}
