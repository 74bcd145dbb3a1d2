using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Queues
{
	public sealed class ExternalQueue : DeviceLessQueue
	{
		private readonly bool m_mfp;
		private readonly bool m_plotter;
		private readonly string m_kind;

		/// <summary>
		/// LoadInfos runs first because the ServerId fallback below reads m_id.
		/// </summary>
		public ExternalQueue(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense)
			: base(context)
		{
			LoadInfos(nodeQueue, lockedNoLicense, false);
			this.ServerId = KTL.GetTag(nodeQueue, "queue-site", null);
			if (string.IsNullOrEmpty(this.ServerId))
			{ // by default, the queue id is prefixed by the site id
				int p = m_id.IndexOf('.');
				// The site is the part of the id before the first dot, e.g. "site1.q1" gives
				// "site1"; an id with no dot or starting with one gives "local".
				this.ServerId = p > 0 ? m_id.Substring(0, p) : "local";
			}
			this.Brand = KTL.GetTag(nodeQueue, "assets/brand", "win32");
			this.Driver = KTL.GetTag(nodeQueue, "assets/driver", String.Empty);
			this.Model = KTL.GetTag(nodeQueue, "assets/model", String.Empty);
			if (String.IsNullOrEmpty(this.Model))
			{ // default to the same as the driver
				this.Model = this.Driver;
			}
			this.IsColorCapable = KTL.GetTagBool(nodeQueue, "assets/color", true);
			this.IsDuplexCapable = KTL.GetTagBool(nodeQueue, "assets/duplex", true);
			this.IsLargeCapable = KTL.GetTagBool(nodeQueue, "assets/large", true);
			// An explicit tag wins; otherwise the brand and model lookup supplies the default, so
			// Brand and Model must be set before these lines.
			m_mfp = KTL.GetTagBool(nodeQueue, "assets/mfp", ListManager.IsMfpDevice(this.Brand, this.Model));
			m_plotter = KTL.GetTagBool(nodeQueue, "assets/plotter", ListManager.IsPlotterDevice(this.Brand, this.Model));
			m_kind = KTL.GetTag(nodeQueue, "assets/kind", null);
			if (String.IsNullOrEmpty(m_kind))
			{
				m_kind = base.Kind;
			}
			this.SpoolFormat = PrinterQueue.ExtractSpoolFormatFromDriver(this.Driver);
		}

		/// <summary>Compute the Queue Type, with special support for External queues.</summary>
		/// <returns>Original type</returns>
		protected override QueueType ComputeOriginalQueueType()
		{
			// Any stored type other than Queue is returned as is; only Queue defers to the group's
			// type, and with no group the result is External.
			QueueType originalType = this.ConfigNode.GetEnum("original-queue-type", QueueType.External);
			if (originalType != QueueType.Queue)
			{ // for external queues, we support redirect to group (context.GetServerQueue does not handle group)
				return originalType;
			}
			var group = this.Group;
			return group?.Type ?? QueueType.External;
		}

		public bool IsOriginalPhysicalQueue
		{
			get
			{
				switch(this.OriginalQueueType)
				{
					case QueueType.Physical:
					case QueueType.Device:
						return true;
					default:
						return false;
				}
			}
		}

		public override string Model { get; }

		public override string Driver { get; }

		public override string SpoolFormat { get; }

		public override bool HasStatus { get { return false; } }

		public override bool HasHistory { get { return true; } }

		public override string ServerId { get; }

		public override string Brand { get; }

		public override bool IsColorCapable { get; }

		public override bool IsDuplexCapable { get; }

		public override bool IsLargeCapable { get; }

		/// <summary>
		/// True when either the config or the base class reports an MFP; the config cannot switch
		/// off a base result.
		/// </summary>
		public override bool IsMfp => m_mfp || base.IsMfp;

		public override string Kind
		{
			get { return !String.IsNullOrEmpty(m_kind) ? m_kind : base.Kind; }
		}

		public override bool IsPlotter => m_plotter || base.IsPlotter;

		public override HALDeviceStatus Status { get { return HALDeviceStatus.Unknown; } }

		/// <summary>
		/// Throwing here makes any pause attempt fail instead of leaving a paused state the queue
		/// cannot act on.
		/// </summary>
		protected override void OnPausing()
		{
			throw new InvalidOperationException("Cannot pause this kind of queue");
		}

		protected override void OnDisabling(QueueDisabledReason reason)
		{
			throw new InvalidOperationException("Cannot disable this kind of queue");
		}

		public override string GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return wmlPack.GetMessage("status/external-unknown");
		}

		internal HashSet<string> GetAggregatedRedirectionSourceIds(bool expand = false)
		{
			// Ordinal comparison: ids differing only in case are kept as separate entries.
			var sources = new HashSet<string>(StringComparer.Ordinal);

			// if we have a group, we should look first at the group's global list of sources
			if (this.UseGroupRedirectionSources)
			{
				var group = this.Group;
				if (group != null)
				{
					AppendRedirectionSourceIds(sources, group.GetRedirectionSourceIds(), expand);
				}
			}

			// The queue's own sources are added after the group's, and duplicates collapse in the
			// set.
			AppendRedirectionSourceIds(sources, m_config.SelectNodes("redirect/sources/source").Cast<XmlNode>().Select(n => n.InnerText).ToList(), expand);

			return sources;
		}

		/// <summary>Try to fetch the Driver Store platform properties for this external queue.</summary>
		/// <param name="driverStoreProperties">Receives the platform properties from the driver, or 'null' if it could not be retrieved</param>
		/// <param name="resources">Receives the device's resources, or 'null' if either it or the driver could not be retrieved</param>
		/// <param name="forceRefresh">If true, performs a fresh fetch, even if values were already cached</param>
		/// <returns>true if the properties were retrieved; otherwise false</returns>
		public override bool TryGetDriverStoreProperties(out Win32PlatformProperties driverStoreProperties, out DeviceResources resources, bool forceRefresh = false) => TryGetDriverStorePropertiesImpl(out driverStoreProperties, out resources, forceRefresh);

		/// <summary>
		/// Convert an already initialized config of a physical queue to an external queue config
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public static XmlElement ConvertToExternal(XmlElement node)
		{
			XmlElement clone = (XmlElement)node.CloneNode(true);
			clone.CreateNodeIfMissing("queue-type", "EXTERNAL");
			// Read from the source node rather than the clone so this keeps the type the queue had
			// before conversion; it is null when the source has no queue-type.
			clone.CreateNodeIfMissing("original-queue-type", node.GetTag("queue-type", null)); // could be a physical or a redirect
			clone.SetAttribute("enabled", true);
			clone.SetAttribute("paused", false);
			clone.RemoveAttribute("disabled-reason");
			clone.SetAttribute("disabled-date", DateTime.MinValue);
			string device = node.GetTag("prn-shared");
			if (!String.IsNullOrEmpty(device))
			{ // if redirection, then save the device name
				clone.CreateNodeIfMissing("assets/device-name", device);
			}
			clone.CreateNodeIfMissing("assets/externalized-date", DateTime.Now.ToDateTimeString());
			clone.RemoveNodeIfFound("checkout");
			clone.RemoveNodeIfFound("security");
			clone.RemoveNodeIfFound("events");
			clone.RemoveNodeIfFound("backup");
			clone.RemoveNodeIfFound("netpod");
			clone.RemoveNodeIfFound("analysis");
			clone.RemoveNodeIfFound("monitors");
			clone.RemoveNodeIfFound("timeout-action");
			clone.RemoveNodeIfFound("prn-shared");
			clone.RemoveNodeIfFound("prn-shadow");
			return clone;
		}

		public static IPrinterQueue ImportOrUpdateExternal(WatchdocContext context, string id, string xml, bool synchronize, string serverId, out bool created)
		{
			created = false;
			Contract.NotNull(context);
			Contract.NotNullOrEmpty(id);
			Contract.NotNullOrEmpty(xml);
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlElement node = doc.DocumentElement;
			if (node == null) throw new ArgumentException("Empty XML document", nameof(xml));
			if (node.Name != "queue") throw new ArgumentException("Invalid root node " + node.Name + " for external queue configuration", nameof(xml));
			if (id != node.GetAttribute("id")) throw new ArgumentException("The configuration does not match with the specified queue id", nameof(xml));

			// make sure it is decorated as an external queue
			node = ConvertToExternal(node);

			// check if the queue group exist
			var groupName = node.GetTag("queue-group", "default");
			var group = context.GetGroup(groupName, required: false);
			if (group == null)
			{
				node.CreateNodeIfMissing("queue-group", "external");
			}

			if (!string.IsNullOrEmpty(serverId))
			{
				node.CreateNodeIfMissing("queue-site", serverId);
			}

			// check if the queue already exist
			var existingQueue = context.GetQueue(id, required: false);
			if (existingQueue == null)
			{
				// create and add the node
				node = (XmlElement)context.ConfigQueues.AppendChild(node);
				try
				{
					existingQueue = PrinterQueue.CreateInstance(context, node, lockedNoLicense: false);
					context.AddPrinterQueue(existingQueue, synchronize);
				}
				catch
				{ // remove any trace
					// Null here means CreateInstance itself threw, so there is no registered queue
					// to remove.
					if (existingQueue != null)
					{
						context.RemovePrinterQueue(existingQueue);
					}
					node.ParentNode?.RemoveChild(node);
					throw;
				}
				// make sure it is online
				existingQueue.WarmBoot(init: false);
				created = true;
			}
			else
			{
				// Only external definitions may be overwritten, so a queue defined on this server
				// is never replaced by imported config.
				if (existingQueue.Type != QueueType.External)
				{
					throw new InvalidOperationException("Cannot overwrite config for queue " + id + " because there is an already existing queue defined on this server");
				}

				// only synchronize the config if we are forcing the update

				var ownerServerId = node.GetAttribute("item-owner");
				// An explicit request, or an item-owner naming a server other than this one
				// (case-insensitive), forces the config sync; without either, UpdateInfo gets
				// forceSync false.
				bool forceSync = synchronize || (!String.IsNullOrEmpty(ownerServerId) && context.Server != null && !String.Equals(ownerServerId, context.Server.Id, StringComparison.OrdinalIgnoreCase));
				existingQueue.UpdateInfo(node, forceSync);

				created = false;
			}

			return existingQueue;
		}

		/// <summary>Remove an external queue from the local catalog (should not affect the global catalog)</summary>
		/// <param name="context"></param>
		/// <param name="id"></param>
		/// <returns>Returns `true` if the external queue has been removed. Returns `false` if the external queue to remove was not found.</returns>
		public static bool RemoveExternal(WatchdocContext context, string id)
		{
			Contract.NotNull(context);
			Contract.NotNullOrEmpty(id);

			PrinterQueue pq = context.GetQueue(id, false);
			if (pq == null)
			{
				return false;
			}
			if (pq.Type != QueueType.External)
			{
				throw new InvalidOperationException("Cannot remove " + pq.Type.ToString() + " queue '" + id + "' because it is not an external queue !");
			}
			// The queue is shut down if enabled and unregistered before its config node is
			// removed, all under the queue lock.
			lock (pq)
			{
				if (pq.IsEnabled)
				{
					pq.Shutdown(false);
				}
				context.RemovePrinterQueue(pq);

				// The id goes through ToXPathLiteral so quotes inside it cannot end the literal
				// early and change the query.
				var node = Config.SelectSingleNode("queues/queue[@id=" + ToXPathLiteral(id) + "]");
				if (node == null)
				{
					return false;
				}
				var parent = node.ParentNode;
				if (parent != null)
				{
					lock (parent)
					{
						parent.RemoveChild(node);
					}
				}
			}
			return true;
		}

		/// <summary>Builds an XPath string literal that matches the given value exactly, whatever quotes it contains.</summary>
		private static string ToXPathLiteral(string value)
		{
			if (!value.Contains("\"")) return "\"" + value + "\"";
			if (!value.Contains("'")) return "'" + value + "'";
			// Both quote kinds present: split on each double quote and rejoin with concat, e.g.
			// a"b' becomes concat("a", '"', "b'"), since XPath 1.0 literals have no escape syntax.
			return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
		}

		/// <summary>
		/// Ownership follows the site resolved in the constructor.
		/// </summary>
		public override string ItemOwner => this.ServerId;

		public override string ToString()
		{
			return "ExternalQueue>" + base.ToString();
		}

	}

}
