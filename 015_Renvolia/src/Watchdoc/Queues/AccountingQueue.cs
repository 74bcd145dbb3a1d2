/*
 * Accounting print queue: a PhysicalQueue whose constructor loads its settings from an XML queue
 * node and passes the license lock flag through.
 */
using System.Xml;

namespace Renvolia.Watchdoc.Queues
{
	using Renvolia.Printing;
	using SpoolMonitor;

	/// <summary>File d'attente pour la comptabilité</summary>
	public sealed class AccountingQueue : PhysicalQueue
	{
		#region Constructeurs...

		public AccountingQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense) : base(context)
		{
			this.LoadInfos(nodeQueue, lockedNoLicense, false);
		}

		#endregion

		public override string ToString()
		{
			return "AccountingQueue>" + base.ToString();
		}

	}
}
