/*
 * Keeps the finishing templates defined under the finishing-templates config subtree in a
 * case-insensitive concurrent map keyed by template id. Init must run first: it parses each config
 * node into a template and swaps in the whole map at once, and GetTemplate throws until that has
 * happened. The edit methods change the XML config and, for updates and deletes, the map as well;
 * Shutdown clears both and marks the manager not ready. AutoDetectFinishingTemplate builds an
 * input-tray template from a queue's cached IPP printer attributes, reuses one with the same
 * printer signature, and assigns it to the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Queues;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates
{
	public class FinishingTemplateManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("CFG", "FinishingTemplateManager");
		/// <summary>
		/// Null until Init finishes and again after Shutdown. Init replaces it rather than mutating
		/// it, so readers see either the old map or the complete new one.
		/// </summary>
		private ConcurrentDictionary<string, FinishingTemplateBase> m_templates;

		public WatchdocContext Context { get; }

		public ConfigNode ConfigFinishingTemplates { get; private set; }

		public bool IsReady { get; private set; }

		public FinishingTemplateManager(WatchdocContext ctx)
		{
			this.Context = ctx;
		}

		#region Init and startup

		public void Init()
		{
			// to be sure we auto-init
			if (this.IsReady)
			{
				// A second Init does nothing; to reload from config, call Shutdown first.
				return;
			}
			this.IsReady = false;

			this.ConfigFinishingTemplates = this.Context.ConfigFinishingTemplates;

			if (!this.ConfigFinishingTemplates.Exists)
			{
				throw new InvalidOperationException("Invalid configuration file: subtree '/config/finishing-templates' is missing!");
			}

			// OrdinalIgnoreCase makes 'Trays_1' and 'trays_1' the same key, and when two nodes
			// share an id the later node wins through AddOrUpdate.
			var newtemplates = new ConcurrentDictionary<string, FinishingTemplateBase>(StringComparer.OrdinalIgnoreCase);
			foreach (XmlNode node in this.ConfigFinishingTemplates.SelectNodes("finishing-template"))
			{
				string id = node.GetAttribute("id");
				if (string.IsNullOrEmpty(id))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Config contains a malformed template definition (missing @id)");
					}
					continue;
				}

				string guid = node.GetAttribute("item-guid");
				if (string.IsNullOrEmpty(guid))
				{ // add missing version!
					// The generated guid and an item-version of 1 are written only into the
					// in-memory config node; nothing here saves the file.
					guid = Guid.NewGuid().ToString();
					node.SetAttribute("item-guid", guid);
					node.SetAttribute("item-version", 1L);
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Generated GUID {{{guid}}} for instance '{id}'");
					}
				}

				FinishingType type = node.GetAttributeEnum("type", FinishingType.Unknown);
				// A missing or unrecognized type attribute falls back to Unknown, and the node is
				// skipped.
				if (type == FinishingType.Unknown)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Config contains a malformed template definition (missing @type)");
					}
					continue;
				}

				var template = this.BuildFinishingTemplate(id, type, node);
				// BuildFinishingTemplate produces a template only for InputTray, so nodes of any
				// other known type are logged and skipped here.
				if (template == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Could not build finishing template for {id}");
					}
					continue;
				}
				newtemplates.AddOrUpdate(
					id,
					(_) => template,
					(_, _) => template
				);
			}
			m_templates = newtemplates;
			this.IsReady = true;
		}

		public void Shutdown()
		{
			if (!this.IsReady)
			{
				return;
			}
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("Stopping finishing template manager");
			}
			this.IsReady = false;

			this.ConfigFinishingTemplates = ConfigNode.Empty;
			m_templates = null;
		}

		#endregion Init and startup

		#region Config Modifications

		public FinishingTemplateBase BuildFinishingTemplate(string id, FinishingType type, XmlNode node)
		{
			FinishingTemplateBase template = null;

			if (type == FinishingType.InputTray)
			{
				// tray routing finishing template
				template = new InputTraysTemplate(this.Context, id, node);
			}

			return template;
		}

		public FinishingTemplateBase GetTemplate(string id, bool required = false)
		{
			if (!this.IsReady)
			{
				throw new InvalidOperationException("Cannot retrieve finishing template when manager is not ready");
			}

			// The lookup ignores case because of the map's comparer; a miss returns null unless
			// required is set.
			if (!m_templates.TryGetValue(id, out var template))
			{
				if (required)
				{
					throw new InvalidOperationException($"The required instance {id} was not found.");
				}
				return null;
			}

			return template;
		}

		/// <summary>
		/// The indexer never throws for a missing id, only when the manager is not ready.
		/// </summary>
		public FinishingTemplateBase this[string id] => this.GetTemplate(id);

		public void CreateNewTemplate(string xml)
		{
			Contract.NotNullOrEmpty(xml);

			var doc = new XmlDocument();
			doc.LoadXml(xml);

			var root = doc.DocumentElement;
			if (root == null)
			{
				throw new ArgumentException("Invalid finishing template XML document: no root node", nameof(xml));
			}

			if (root.Name != "finishing-template")
			{
				throw new ArgumentException($"Invalid root node '{root.Name}', was expecting 'finishing-template'", nameof(xml));
			}

			string id = root.GetAttribute("id");
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Invalid instance XML document: id node is missing", nameof(xml));
			}

			// GetTemplate checks only the in-memory map, so this duplicate check throws when the
			// manager is not ready.
			if (this.GetTemplate(id) != null)
			{
				throw new InvalidOperationException($"There is already an instance called '{id}'");
			}

			string typeString = root.GetAttribute("type", String.Empty);
			FinishingType type;
			if (!Enum.TryParse(typeString, ignoreCase: true, out type))
			{
				throw new ArgumentException($"The instance type '{typeString}' is not supported", nameof(xml));
			}

			// no guid, create guid
			string guid = Guid.NewGuid().ToString();
			// A new template always gets a fresh guid, version 1, both modification stamps and a
			// random etag, overwriting any such attributes in the supplied XML.
			root.SetAttribute("item-guid", guid);
			root.SetAttribute("item-version", 1L);
			root.SetAttribute("item-modified", DateTime.Now);
			root.SetAttribute("item-modified-utc", DateTime.UtcNow);
			root.SetAttribute("item-etag", Guid.NewGuid().ToString());

			// The node is appended to config while holding a lock on the node GetOrCreateNode
			// returns; the in-memory map is not updated here.
			lock(this.ConfigFinishingTemplates.GetOrCreateNode(""))
			{
				Config.AppendChild(this.ConfigFinishingTemplates.XPath, root);
			}
		}

		public void DeleteTemplate(string id)
		{
			// The map entry is removed first, so it is gone even when the config node turns out
			// not to exist and the method throws.
			m_templates.TryRemove(id, out _);

			// Hard delete

			// retreive the node with Xpath
			var node = this.GetTemplateNode(id);

			if (node == null)
			{
				throw new InvalidOperationException("Specified instance does not exist");
			}

			var parent = node.ParentNode;
			if (parent != null)
			{
				lock(parent)
				{
					// The child is removed while holding a lock on its parent node.
					parent.RemoveChild(node);
				}
			}
		}

		/// <summary>
		/// The id goes through KTL.CheckIsValidXmlId before it is quoted into the XPath predicate
		/// and combined with the subtree path.
		/// </summary>
		internal string GetTemplateXPath(string templateId)
		{
			// On vérifie que l'id soit bien formatté.
			KTL.CheckIsValidXmlId(templateId);
			// on concatenne le xpath avec l'id
			return this.ConfigFinishingTemplates.CombinePath($"finishing-template[@id=\"{templateId}\"]");
		}

#pragma warning disable CS0612 // Type or member is obsolete

		public void AddOrUpdateTemplate(string id, string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag, bool fromReplication)
		{
			var xmld = new XmlDocument();
			try
			{
				xmld.LoadXml(xml);
				if (xmld.DocumentElement?.Name != "finishing-template")
				{
					throw new ArgumentException("root node 'instance' expected", nameof(xml));
				}
				if (xmld.DocumentElement.GetAttribute("id") != id)
				{
					throw new ArgumentException("XML configuration has a different instance/@id than expected", nameof(xml));
				}

				if (!fromReplication)
				{
					// Locally submitted XML goes through SecureConfig's password-value update;
					// replicated XML is stored as received.
					this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(xmld.DocumentElement);
				}
			}
			catch (Exception ex)
			{
				// Parse errors, the root and id checks and the secure-config step are all rethrown
				// as InvalidOperationException, with the original kept as the inner exception.
				throw new InvalidOperationException($"Invalid instance XML document: {ex.Message}", ex);
			}

			// Récupère le noeud de la borne
			var nodecfgTemplate = this.GetTemplateNode(id);

			// ressort un enum sur le type passé en paramétre par le xml
			FinishingType type = xmld.GetTagEnum("/finishing-template/@type", FinishingType.Unknown);

			// on s'occupe d'incrémenter de version.
			var version = 0L;

			// si pas de noeud, on rajoute un nouveau.
			if (nodecfgTemplate == null)
			{
				// For a new node the version stays 0 and newVersion is not used; the supplied guid
				// is kept when there is one, otherwise a new one is generated.
				nodecfgTemplate = this.ConfigFinishingTemplates.CreateNode("finishing-template");
				nodecfgTemplate.SetAttribute("type", type);
				nodecfgTemplate.SetAttribute("id", id);
				nodecfgTemplate.SetAttribute("item-guid", string.IsNullOrEmpty(newGuid) ? Guid.NewGuid().ToString() : newGuid);

				nodecfgTemplate.InnerXml = xmld.DocumentElement.InnerXml;
				if (Sioux.IsInfo)
				{
					Sioux.Info($"New {type} finishing-template '{id}' created successfully");
				}
			}
			else
			{
				nodecfgTemplate.SetAttribute("type", type);
				// Updating an existing template always re-enables it.
				nodecfgTemplate.SetAttribute("enabled", "true");

				if (!string.IsNullOrEmpty(newGuid)) // Par sécurité, on overwrite le guid dans tous les cas sauf pour le premier passage (guid vraiment vide)
				{
					nodecfgTemplate.SetAttribute("item-guid", newGuid);
				}

				// A positive newVersion is taken as is; otherwise the stored version goes up by
				// one. A stored 4 with newVersion 0 gives 5, and with newVersion 9 gives 9.
				version = newVersion > 0 ? newVersion : nodecfgTemplate.GetAttributeLong("item-version") + 1;

				// on actualise le node
				nodecfgTemplate.InnerXml = xmld.DocumentElement.InnerXml;
			}
			nodecfgTemplate.SetAttribute("item-version", version);

			// DateTime.MinValue means keep the stored stamp; a null etag or an empty owner
			// likewise leaves those attributes untouched.
			if (dateModified != DateTime.MinValue)
			{
				nodecfgTemplate.SetAttribute("item-modified", dateModified);
			}
			if (dateModifiedUtc != DateTime.MinValue)
			{
				nodecfgTemplate.SetAttribute("item-modified-utc", dateModifiedUtc);
			}
			if (etag != null)
			{
				nodecfgTemplate.SetAttribute("item-etag", etag);
			}
			if (!string.IsNullOrEmpty(newOwner))
			{
				nodecfgTemplate.SetAttribute("item-owner", newOwner);
			}

			if (fromReplication)
			{
				// Replicated changes defer the save, while local edits save the config at once.
				Config.SaveLater();
			}
			else
			{
				Config.Save();
			}

			// The map entry is rebuilt from the updated node, replacing any earlier template with
			// the same id.
			var template = this.BuildFinishingTemplate(id, type, nodecfgTemplate);
			m_templates.AddOrUpdate(
				id,
				(_) => template,
				(_, _) => template
			);
		}
#pragma warning restore CS0612

		public async Task AutoDetectFinishingTemplate(JobQueue queue, CancellationToken ct)
		{
			// Without an IPP attribute computer the await yields null, and the method logs and
			// returns just as it does when no cached model exists.
			var attributes = await (queue.FinishingEditor.IppAttributeComputer?.GetPrinterModelFromCache(ct) ?? Task.FromResult<JsonObject>(null));
			if (attributes == null)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"could not retreive IPP model for queue [{queue.Id}], doing nothing");
				}
				return;
			}

			var printerModel = attributes.Get<string>("Model");
			var printerVendor = attributes.Get<string>("Vendor");

			// check for trays finishing template
			if (!queue.HasFinishingTemplate(FinishingType.InputTray))
			{
				// Reached only when the queue has no input-tray template yet.
				var trayList = attributes.Get<List<string>>("MediaSourceSupported");
				// An empty or missing tray list ends the whole method.
				if (trayList == null || trayList.Count == 0)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{queue.Id}] no ipp trays detected, skipping trays finishing template...");
					}
					// skip this part if we cant.
					return;
				}

				// The id encodes vendor, model and trays: vendor V, model M and trays auto and
				// tray-1 give 'V_M_auto_tray-1', hashed with 32-bit FNV-1 into 'trays_' plus the
				// hash. Printers reporting the same trays therefore share one template.
				var trayListString = printerVendor + "_" + printerModel + "_" + string.Join("_", trayList);
				var id = $"trays_{Renvolia.IO.Hashing.Fnv1Hash32.FromString(trayListString)}";

				// check for existing inputTray finishing template with the same printer
				FinishingTemplateBase finishingTemplate = this.GetTemplate(id);
				if (finishingTemplate == null)
				{
					// FromIppAttributes also appends the new template's XML to the config subtree.
					finishingTemplate = InputTraysTemplate.FromIppAttributes(id, this.Context, attributes, queue);
				}
				if (finishingTemplate != null)
				{
					m_templates.AddOrUpdate(
						id,
						(_) => finishingTemplate,
						(_, _) => finishingTemplate
					);
					// The template goes into the map whether it was found or newly built, and is
					// then assigned to the queue.
					queue.AffectFinishingTemplate(finishingTemplate);
				}
			}
		}

		internal XmlNode GetTemplateNode(string id)
		{
			Contract.NotNullOrEmpty(id);
			// The @id match in this XPath is case-sensitive, unlike the map lookup; it returns
			// null when no child matches.
			return this.ConfigFinishingTemplates.SelectSingleNode($"finishing-template[@id=\"{id}\"]");
		}

		#endregion Config Modifications
	}
}
