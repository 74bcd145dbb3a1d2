/*
 * Keeps the live scan post-processors, one per scanPostProcessor config node, in a dictionary
 * keyed by id and guarded by m_lock, and keeps it in step with the config tree. Init builds every
 * configured processor, and GetPostProcessor builds a missing one on demand from its config node.
 * AddOrUpdatePostProcessor and DeleteScanPostProcessor, which the replication entry points also
 * reach, tear down the old instance, edit the config node and schedule a config save. Every
 * processor receives OnAfterPostProcessing, which routes finished files through the scan ticket to
 * the WesScanHandler of its queue, either locally or through the cluster proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Ticketing;

namespace Renvolia.WES.Scan.ScanPostProcessing
{
	
	public class ScanPostProcessorManager : IDisposable
	{
		public static readonly SiouxSink Sioux = new SiouxSink("Scan", "ScanPostProcessorManager");

		public WatchdocContext Context { get; }

		public JsonDatabase JsonDb { get; }

		public ScanTicketManager ScanTicketManager { get; }

		public ConfigNode ScanPostProcessorsNode { get; }

		public string WorkingFolderRootPath { get; }

		private object m_lock = new object();
		/// <summary>
		/// Maps id to processor, with every read and write made under m_lock. Callers get copies,
		/// so stopping, disposing and writing output happen outside the lock.
		/// </summary>
		private Dictionary<string, ScanPostProcessor> m_postProcessors;
		
		public ScanPostProcessorManager(WatchdocContext context, JsonDatabase jsonDb, ScanTicketManager scanTicketManager, ConfigNode scanPostProcessorsNode, string workingFolderRootPath)
		{
			Context = context;
			JsonDb = jsonDb;
			ScanTicketManager = scanTicketManager;
			ScanPostProcessorsNode = scanPostProcessorsNode;
			WorkingFolderRootPath = workingFolderRootPath;

			m_postProcessors = new Dictionary<string, ScanPostProcessor>();
		}

		public void Init()
		{
			// CreatePostProcessor builds and starts each node; nodes that fail its checks are
			// logged and skipped.
			XmlNodeList configs = ScanPostProcessorsNode.SelectNodes("scanPostProcessor");
			for (int i = 0; i < configs.Count; ++i)
			{
				XmlNode config = configs[i];
				CreatePostProcessor(config);
			}
		}

		public ScanPostProcessor GetPostProcessor(string id)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			ScanPostProcessor result;
			lock (this.m_lock)
			{
				this.m_postProcessors.TryGetValue(id, out result);
			}

			if (result != null)
			{
				if (!result.IsInitated) result.Init();
				return result;
			}

			// When nothing is cached, the config node is looked up by id and built, and
			// CreatePostProcessor caches the result. An id with no node returns null.
			XmlNode config = this.ScanPostProcessorsNode.SelectSingleNode("scanPostProcessor[@id='" + id + "']");
			if (config == null) return null;

			return CreatePostProcessor(config);
		}

		public void DeleteScanPostProcessor(string id)
		{
			Contract.NotNull(id, nameof(id));

			ScanPostProcessor existing;
			lock (m_lock)
			{
				m_postProcessors.TryGetValue(id, out existing);
				// Removal happens under the lock, while Stop and Dispose run after the lock is
				// released, so other lookups are not held up by the shutdown.
				if (existing != null) m_postProcessors.Remove(id);
			}
			// Unknown ids return here and leave the config tree untouched.
			if (existing == null) return;

			existing.Stop();
			existing.Dispose();

			this.ScanPostProcessorsNode.RemoveNode("scanPostProcessor[@id='" + id + "']");
			Config.SaveLater();
		}

		/// <summary>
		/// Any old instance with this id leaves the dictionary and config tree and is stopped and
		/// disposed before the xml is parsed. Invalid xml or a missing scanPostProcessor element
		/// therefore leaves no processor under that id. A new item without a guid gets a fresh one,
		/// while an update keeps newGuid as passed.
		/// </summary>
		public void AddOrUpdatePostProcessor(string id, string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			ScanPostProcessor existing = null;
			lock (this.m_lock)
			{
				if (this.m_postProcessors.TryGetValue(id, out existing))
				{
					this.m_postProcessors.Remove(id);
				}
			}

			if (existing != null)
			{
				this.ScanPostProcessorsNode.RemoveNode("scanPostProcessor[@id='" + id + "']");
				existing?.Stop();
				existing?.Dispose();
			}
			// nouvelle instance
			else if (String.IsNullOrEmpty(newGuid)) newGuid = Guid.NewGuid().ToString();

			XmlDocument doc = new XmlDocument();
			try { doc.LoadXml(xml); }
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot add ScanPostProcessor[" + id + "], xml is invalid...");
				return;
			}

			XmlNode scanPostProcessorNode = doc.SelectSingleNode("scanPostProcessor");
			if (scanPostProcessorNode == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot instanciate scanPostProcessor, nothing in config...");
				return;
			}

			// A version above zero is taken as given; otherwise the stored version is bumped.
			// Example: item-version 3 with newVersion 0 gives 4, and newVersion 7 gives 7.
			long version = newVersion > 0 ? newVersion : scanPostProcessorNode.GetAttributeLong("item-version", 0L) + 1L;
			scanPostProcessorNode.SetAttribute("item-version", version);
			// Metadata is written only when supplied, so MinValue dates, a null etag and an empty
			// guid or owner keep the values already in the xml.
			if (!String.IsNullOrEmpty(newGuid)) scanPostProcessorNode.SetAttribute("item-guid", newGuid);
			if (dateModified != DateTime.MinValue) scanPostProcessorNode.SetAttribute("item-modified", dateModified);
			if (dateModifiedUtc != DateTime.MinValue) scanPostProcessorNode.SetAttribute("item-modified-utc", dateModifiedUtc);
			if (etag != null) scanPostProcessorNode.SetAttribute("item-etag", etag);
			if (!String.IsNullOrEmpty(newOwner)) scanPostProcessorNode.SetAttribute("item-owner", newOwner);

			AddNewPostProcessor(id, scanPostProcessorNode);
		}

		public void OutputPostProcessors(CrystalXmlWriter builder, StringBuilder sb)
		{
			List<ScanPostProcessor> postProcessors = null;
			lock (this.m_lock)
			{
				// The snapshot is taken under the lock so that writing happens without holding it.
				postProcessors = this.m_postProcessors.Values.ToList();
			}

			foreach (ScanPostProcessor postProcessor in postProcessors)
			{
				// Status shows whether the processor has been initialised; is-global is the
				// negation of ItemScopeIsLocal.
				builder.BeginNodeAttribute(sb, "scanPostProcessor", "id", postProcessor.Id)
					.WriteAttribute(sb, "type", postProcessor.Type)
					.WriteAttribute(sb, "name", postProcessor.Name)
					.WriteAttribute(sb, "status", postProcessor.IsInitated ? "ok" : "not_started")
					.WriteAttributeOptional(sb, "item-owner", postProcessor.ItemOwner)
					.WriteAttribute(sb, "item-version", postProcessor.ItemVersion)
					.WriteAttribute(sb, "is-global", !postProcessor.ItemScopeIsLocal)
					.WriteAttribute(sb, "item-modified", postProcessor.ItemLastModified)
					.WriteAttribute(sb, "item-modified-utc", postProcessor.ItemLastModifiedUtc)
					.WriteAttribute(sb, "item-guid", postProcessor.ItemGUID)
					.WriteAttribute(sb, "item-etag", postProcessor.ItemEtag)
					.CloseTag(sb);
			}
		}

		public string GetScanPostProcessorConfig(string id)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			XmlNode config = this.ScanPostProcessorsNode.SelectSingleNode("scanPostProcessor[@id='" + id + "']");
			if (config == null) return null;

			return config.OuterXml;
		}

		public void AppendPostProcessorSettings(string postProcessorId, ProfileDetails profileDetails)
		{
			Contract.NotNullOrEmpty(postProcessorId, nameof(postProcessorId));
			Contract.NotNull(profileDetails, nameof(profileDetails));

			ScanPostProcessor postProcessor = GetPostProcessor(postProcessorId);
			if (postProcessor == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("ScanProfile[" + profileDetails.Id + "] references unknown PostProcessor[" + postProcessorId + "] skipping its activation.");
				return;
			}

			postProcessor.AppendSettingsToProfile(profileDetails);
		}

		public void NotifyConfigChange()
		{
			this.Context.Server.ConfigHasChanged("scan-post-processors", false);
		}
		/// <summary>
		/// Both list methods return a copy made under the lock, so callers can enumerate it while
		/// processors are added or removed.
		/// </summary>
		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			lock (this.m_lock)
			{
				return this.m_postProcessors.Select(kvp => kvp.Value).ToList();
			}
		}

		public IEnumerable<ScanPostProcessor> ListPostProcessors()
		{
			lock (this.m_lock)
			{
				return this.m_postProcessors.Select(kvp => kvp.Value).ToList();
			}
		}


		// IReplicable
		public void InsertOrUpdateReplicableItem(string diffListServer, string id, string itemGuid, long itemVersion, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			// The sending server's name is passed on as the new item owner.
			if (Sioux.IsInfo) Sioux.Info($"Processing insert or update postProcessor[{id}] from {diffListServer} (guid={itemGuid}, version={itemVersion}, modified={modified})");
			this.AddOrUpdatePostProcessor(id, xml, itemGuid, itemVersion, diffListServer, modified, modifiedUtc, etag);
		}

		public void RemoveReplicableItem(string server, string id, string itemGuid)
		{
			if (Sioux.IsInfo) Sioux.Info("request to remove postProcessor[" + id + "] from " + server);
			this.DeleteScanPostProcessor(id);
		}

		private void AddNewPostProcessor(string id, XmlNode postProcessorNode)
		{
			Contract.NotNull(postProcessorNode, nameof(postProcessorNode));

			// CreatePostProcessor already registers and starts the instance. The node joins the
			// config tree only if creation succeeds, so a config it rejects is not persisted.
			ScanPostProcessor postProcessor = this.CreatePostProcessor(postProcessorNode);
			if (postProcessor == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("could not create new ScanPostProcessor[" + id + "] unable to start it...");
				return;
			}

			this.ScanPostProcessorsNode.AppendChild(postProcessorNode);
			Config.SaveLater();
		}

		/// <summary>
		/// This callback goes to every processor. It resolves the ticket to its queue and forwards
		/// the file, name and error flag to that queue's scan handler; a missing handler is only
		/// logged.
		/// </summary>
		private async Task OnAfterPostProcessing(string scanTicketId, string fileId, Stream fileContent, bool isError, string fileName, CancellationToken ct)
		{
			ScanTicket ticket = await this.ScanTicketManager.GetScanTicketAsync(scanTicketId, ct);
			WesScanHandler scanHandler = await GetScanHandler(ticket.QueueId, ct);
			if (scanHandler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("no scan handler found for queue[" + ticket.QueueId + "], cannot notify end of post processing for ticket[" + scanTicketId + "]");
				return;
			}
			await scanHandler.PostProcessingFinished(scanTicketId, fileId, fileContent, isError, fileName, ct);
		}

		private async Task<WesScanHandler> GetScanHandler(string queueId, CancellationToken ct)
		{
			PrinterQueue queue = this.Context.GetQueue(queueId, false);
			// Local queues are tried first, and the proxy lookup runs only when clustering is
			// enabled and a proxy queue manager exists.
			if (queue == null && this.Context.ClusterEnabled && this.Context.ClusterManager.ProxyQueueManager != null)
			{
				var (found, proxyQueue) = await this.Context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
				if (!found || proxyQueue == null) return null;
				queue = proxyQueue;
			}

			// Returns null if the queue, its session handler or its scan handler is missing.
			return queue?.DeviceSessionHandler?.WesScanHandler;
		}

		/// <summary>
		/// Requires id, inputPath and outputPath; if any is missing it logs and returns null. The
		/// working folder is WorkingFolderRootPath combined with id. Commands lacking lang or
		/// docType default to "fr" and "pdf", while folder and label may stay null.
		/// </summary>
		private ScanPostProcessor CreatePostProcessor(XmlNode config)
		{
			string id = config.GetAttribute("id", null);
			if (string.IsNullOrEmpty(id))
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot create post processor from config, id attribute is null");
				return null;
			}

			string name = config.GetTag("name", null);
			string workingFolder = Path.Combine(this.WorkingFolderRootPath, id);

			string inputPath = config.GetTag("inputPath", null);
			if (string.IsNullOrEmpty(inputPath))
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot create post processor[" + id + "] from config, inputPath is null");
				return null;
			}

			string outputPath = config.GetTag("outputPath", null);
			if (string.IsNullOrEmpty(outputPath))
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot create post processor[" + id + "] from config, outputPath is null");
				return null;
			}

			string errorPath = config.GetTag("errorPath", null);
			string label = config.GetTag("label", null);
			

			List<((string type, string lang) cmd, string label, string folder)> commands = new List<((string type, string lang), string, string)>();
			XmlNodeList commandsNodes = config.SelectNodes("commands/command");
			if (commandsNodes != null)
			{
				for (int i = 0; i < commandsNodes.Count; ++i)
				{
					XmlNode node = commandsNodes[i];
					string commandPath = node.GetAttribute("folder", null);
					string commandLang = node.GetAttribute("lang", "fr");
					string commandDocType = node.GetAttribute("docType", "pdf");
					string commandLabel = node.GetAttribute("label", null);

					commands.Add(((commandDocType, commandLang), commandLabel, commandPath));
				}
			}

			var post = new HotFolderScanPostProcessor(id, name, config, Context.ServerId, label, commands, inputPath, outputPath, errorPath, workingFolder, this.JsonDb, OnAfterPostProcessing);
			// Started before it is stored, so the instance is already initialised when it becomes
			// visible through the dictionary.
			post.Init();

			lock (this.m_lock)
			{
				m_postProcessors[id] = post;
			}
			
			return post;
		}

		/// <summary>
		/// Stops and then disposes each processor from a snapshot, leaving the dictionary's
		/// contents as they are.
		/// </summary>
		public void Dispose()
		{
			List < ScanPostProcessor > postProcessors;

			lock (this.m_lock)
			{
				if (this.m_postProcessors == null) return;
				postProcessors = this.m_postProcessors.Values.ToList();
			}

			foreach (ScanPostProcessor postProcessor in postProcessors)
			{
				postProcessor.Stop();
				postProcessor.Dispose();
			}
		}
	}
}
