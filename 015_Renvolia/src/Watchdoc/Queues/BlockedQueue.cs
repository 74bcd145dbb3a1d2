/*
 * Blocked print queue built like the accounting queue: a PhysicalQueue that loads its settings
 * from an XML node, with ToString tagging it as blocked.
 */
namespace Renvolia.Watchdoc.Queues
{
	using Renvolia.Printing;
	using System.Xml;
	using SpoolMonitor;

	public sealed class BlockedQueue : PhysicalQueue
	{

		#region Constructeurs...

		public BlockedQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense) : base(context)
		{
			this.LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		#endregion

		public override string ToString()
		{
			return "BlockedQueue>" + base.ToString();
		}

	}
}
