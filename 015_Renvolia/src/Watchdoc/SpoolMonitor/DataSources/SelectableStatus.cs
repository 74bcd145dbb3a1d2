using Renvolia.Configuration;
using System.Xml.Serialization;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Collections;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// Values are implicit, so SelectableOrHasChild is 0 and is the default, not All.
	/// </summary>
	public enum SelectableStatus
	{
		// Returns codes that are selectable or has at least one child
		SelectableOrHasChild,
		// Returns codes that are only selectable
		SelectableOnly,
		// Return every codes
		All
	}
}
