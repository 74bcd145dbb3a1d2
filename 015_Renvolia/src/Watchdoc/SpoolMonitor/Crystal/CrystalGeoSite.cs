/*
 * Builds XML responses that describe geosites and applies administrator-only create, update,
 * delete and move operations to the geosite configuration. Each public method first checks admin
 * rights through Crystal, then logs, then does its work. Read methods open a response with the
 * shared writer and write role and session info. They then write a geosite list through the
 * internal Output helpers, add server and license info, and close the response. Write methods edit
 * the geosite XML configuration, reload GeoSitesManager with LoadInfos, call NotifyConfigChange
 * and audit the change. Every public method rethrows any failure as the exception returned by
 * CrystalAWD.ReportError, tagged with the method name and its ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Uuid64 = System.Uuid64;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	/// <summary>Service de construction et manipulation des geosites</summary>
	public class CrystalGeoSite
	{

		/// <summary>
		/// Detail level for OutputGeoSiteInfo, where each level adds attributes to the smaller one
		/// below it.
		/// </summary>
		public enum CrystalGeoSiteDetails
		{
			/// <summary>
			/// Every attribute, including system and orphan flags, child, device and server counts,
			/// and the tag and route deltas.
			/// </summary>
			All,
			/// <summary>
			/// Identity and hierarchy attributes plus culture, description, score, tags, subnets
			/// and synchronisation metadata, without the flags and counts of All.
			/// </summary>
			Compact,
			/// <summary>
			/// Only identity and hierarchy attributes: id, type, names, labels, parent links,
			/// depth, path and country code.
			/// </summary>
			IdNameOnly
		}

		/// <summary>
		/// Static log sink shared by all instances; calls check IsInfo or IsVerbose before
		/// formatting a message.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalGeoSite");

		/// <summary>
		/// Shared writer taken from CrystalAWD; each response lives in the StringBuilder returned
		/// by OpenResponse, which is passed explicitly to every write call.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		/// <summary>Manager courant</summary>
		public CrystalAWD Crystal { get; }

		/// <summary>
		/// Read once from crystal in the constructor and used for every GeoSitesManager, config and
		/// audit access.
		/// </summary>
		public WatchdocContext Context { get; }

		public CrystalGeoSite(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			this.Context = crystal.Context;
		}

		/// <summary>Retourne les informations relatives à la création d'une publication</summary>
		[NotNull]
		public string GetCreateInfo(string session_id, [CanBeNull] string parentId)
		{
			try
			{ // Vérification des droits de sécurité : il faut être Administrateur
				// Throws before anything is read or written if the session is not an
				// administrator; the returned token is reused for logging, role/session output and
				// nothing else here.
				Token token = Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (CrystalGeoSite.Sioux.IsInfo) CrystalGeoSite.Sioux.Info($"CrystalGeoSite.{nameof(this.GetCreateInfo)}({parentId}) by {token}");

				// With required: false an unknown parentId yields null rather than an exception,
				// so the response simply carries an empty parent.
				GeoSite parent = this.Context.GeoSitesManager.GetGeoSite(parentId, required: false);

				var builder = CrystalGeoSite.s_builder.OpenResponse();

				this.Crystal.OutputRolesInfo(builder, token);

				this.Crystal.OutputSessionInfo(builder, token);

				CrystalGeoSite.s_builder.WriteLine(builder, "<awd:config>", 1);

				CrystalGeoSite.s_builder.WriteLine(builder, "<geosite>", 2);
				// Writes parent?.Id, so the id is the one the manager resolved, not the raw
				// parentId argument.
				CrystalGeoSite.s_builder.WriteTextNode(builder, "parent", parent?.Id, 3);
				CrystalGeoSite.s_builder.WriteLine(builder, "</geosite>", 2);

				CrystalGeoSite.s_builder.WriteLine(builder, "</awd:config>", 1);

				// The set holds the parent and its ancestors; the ISet<GeoSite> overload writes
				// those with full detail and every other geosite with IdNameOnly, so the client
				// can show the branch it is creating under.
				this.OutputListGeoSitesInfo(builder, this.Context.GeoSitesManager.EnumGeoSites(), new HashSet<GeoSite>(parent?.PathToRoot ?? Array.Empty<GeoSite>()));

				// informations sur le serveur de watchdoc
				this.Crystal.OutputServerInfo(builder, false);

				// informations sur la licence de watchdoc
				this.Crystal.OutputLicenseInfo(builder, false);

				string text = CrystalGeoSite.s_builder.CloseResponse(builder);
				return text;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalGeoSite." + nameof(this.GetCreateInfo) + "," + parentId, ex);
			}
		}

		/// <summary>Retourne les informations relatives à une publication</summary>
		[NotNull]
		public string GetInfo([CanBeNull] string session_id, string id)
		{
			try
			{ // Vérification des droits de sécurité : il faut être Administrateur pour accéder à toutes les informations
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (CrystalGeoSite.Sioux.IsVerbose) CrystalGeoSite.Sioux.Verbose($"CrystalGeoSite.{nameof(this.GetInfo)}({id}) by {token}");

				// Checked after the security check, so an unauthenticated caller gets a security
				// error rather than an argument error.
				if (string.IsNullOrEmpty(id))
					throw new ArgumentException("Required 'id' parameter is missing", nameof(id));

				// Rejects an id that is not a valid XML id before it is used in a lookup.
				KTL.CheckIsValidXmlId(id);

				GeoSite geosite = this.Context.GeoSitesManager.GetGeoSite(id, required: false);
				if (geosite == null) throw new ArgumentException("GeoSite '" + id + "' not found", nameof(id));

				XmlNode node = geosite.ConfigNode.Node;
				// A geosite can exist in the manager without a readable config node; that case is
				// reported separately from "not found".
				if (node == null) throw new InvalidOperationException("Failed to read the configuration of GeoSite '" + id + "' !");

				var builder = CrystalGeoSite.s_builder.OpenResponse();

				this.Crystal.OutputRolesInfo(builder, token);

				this.Crystal.OutputSessionInfo(builder, token);

				// The config block is appended raw, not through the writer, because the node's
				// OuterXml is already serialized XML.
				builder.Append("<awd:config>");

				// censurer les passwords
				builder.Append((token.Account == SystemAuthority.ToolAccount ? node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node)).OuterXml);
				builder.AppendLine("</awd:config>");

				// The geosite and its ancestors are written with full detail and every other
				// geosite with IdNameOnly, as in GetCreateInfo.
				this.OutputListGeoSitesInfo(builder, this.Context.GeoSitesManager.EnumGeoSites(), new HashSet<GeoSite>(geosite.PathToRoot ?? Array.Empty<GeoSite>()));

				// informations sur le serveur de watchdoc
				this.Crystal.OutputServerInfo(builder, false);

				// informations sur la licence de watchdoc
				this.Crystal.OutputLicenseInfo(builder, false);

				string text = CrystalGeoSite.s_builder.CloseResponse(builder);
				return text;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalGeoSite." + nameof(this.GetInfo) + "," + id, ex);
			}
		}

		public string List([CanBeNull] string session_id)
		{
			// List is Search without a query: every geosite is written and no results element is
			// produced.
			return this.Search(session_id, query: null);
		}

		/// <summary>Search for specific geosites</summary>
		public string Search([CanBeNull] string session_id, [CanBeNull] string query)
		{
			try
			{
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				// The log line names the entry point: Search(query) when a query was given, List()
				// otherwise.
				if (CrystalGeoSite.Sioux.IsVerbose) CrystalGeoSite.Sioux.Verbose($"CrystalGeoSite.{(query != null ? nameof(this.Search) + "(" + query : nameof(this.List) + "()")}) by {token}");

				// The language pack for the caller's culture is fetched here but is not passed to
				// any later call in this method.
				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				var builder = CrystalGeoSite.s_builder.OpenResponse();

				// informations sur la session
				this.Crystal.OutputSessionInfo(builder, token);

				// informations sur les rôles de l'utilisateur connecté //
				this.Crystal.OutputRolesInfo(builder, token);


				// results stays null unless the query has non-whitespace text; null means no
				// filtering and no awd:results element.
				List<string> results = null;
				GeoSiteType? type = null;
				string search = null;
				if (!string.IsNullOrWhiteSpace(query))
				{
					string text = query.Trim();

					// Case-sensitive prefix. Example: "type:Site paris" gives type_str "Site
					// paris"; the first space at 4 splits it into type "Site" and search text
					// "paris".
					if (text.StartsWith("type:", StringComparison.Ordinal))
					{ // "type: X"
						string type_str = text.Substring("type:".Length);
						int p = type_str.IndexOf(' ');
						if (p >= 0)
						{
							text = type_str.Substring(p + 1).Trim();
							type_str = type_str.Substring(0, p);
						}
						else
						{
							// "type:Site" with nothing after it filters on the type only, since
							// the empty text leaves search null.
							text = string.Empty;
						}

						// A name that does not parse becomes (GeoSiteType)(-1), so the filter
						// stays active and only a geosite whose Type equals that value matches.
						type = type_str.Trim().ToEnum<GeoSiteType>() ?? (GeoSiteType) (-1);
					}
					if (!string.IsNullOrWhiteSpace(text))
					{
						search = text;
					}

					// Created even when the query holds only a type, so an awd:results element is
					// still emitted, possibly with count 0.
					results = [ ];
				}

				// informations sur tous les geosites
				this.OutputGeositesListHeader(builder);

				foreach (GeoSite geosite in this.Context.GeoSitesManager.EnumGeoSites())
				{ 
					// Every geosite is written to the list whatever the query; matching only
					// decides which ids go into awd:results.
					this.OutputGeoSiteInfo(builder, geosite, true);

					if (results != null)
					{
						bool matching = true;
						// Type and text filters combine with AND; the text check runs only when
						// the type already matched.
						if (type != null) matching &= geosite.Type == type.Value;
						if (matching && search != null)
						{
							// The text matches if it is found, ignoring case, in the name, label,
							// local label or description; a null field counts as no match.
							if (geosite.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
							{
								if ((geosite.Label?.IndexOf(search, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
								{
									if ((geosite.LabelLocal?.IndexOf(search, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
									{
										if ((geosite.Description?.IndexOf(search, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
										{
											matching = false;
										}
									}
								}
							}
						}
						if (matching)
						{
							results.Add(geosite.Id);
						}
					}
				}

				// Closes the element opened by OutputGeositesListHeader above; this method writes
				// the list inline instead of using OutputListGeoSitesInfo.
				CrystalGeoSite.s_builder.WriteLine(builder, "</awd:geosites>", 1);

				if (results != null)
				{
					CrystalGeoSite.s_builder.Write(builder, "<awd:results", 1);

					// query is the raw argument; type and text below are the parsed parts and are
					// written only when present.
					CrystalGeoSite.s_builder.WriteAttribute(builder, "query", query);
					CrystalGeoSite.s_builder.WriteAttribute(builder, "count", results.Count);
					if (type != null)
						CrystalGeoSite.s_builder.WriteAttribute(builder, "type", type.Value.ToString());
					if (search != null)
						CrystalGeoSite.s_builder.WriteAttribute(builder, "text", search);

					CrystalGeoSite.s_builder.WriteLine(builder, ">", 0);
					foreach (var result in results)
					{
						// One awd:result element per matching id, in enumeration order.
						CrystalGeoSite.s_builder.WriteTextAttributeNode(builder, "awd:result", "id", result, null, 2);
					}
					CrystalGeoSite.s_builder.WriteLine(builder, "</awd:results>", 1);
				}

				// informations sur le serveur de watchdoc
				this.Crystal.OutputServerInfo(builder, false);

				// informations sur la licence de watchdoc
				this.Crystal.OutputLicenseInfo(builder, false);

				return CrystalGeoSite.s_builder.CloseResponse(builder);
			}
			catch (Exception ex)
			{
				// The error context always says List, even when Search was called with a query.
				throw CrystalAWD.ReportError($"CrystalGeoSite.{nameof(this.List)}", ex);
			}
		}

		public string Create(string sessionId, string xml)
		{
			try
			{ // Vérification des droits de sécurité : il faut être Administrateur
				Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (CrystalGeoSite.Sioux.IsInfo) CrystalGeoSite.Sioux.Info($"CrystalGeoSite.{nameof(Create)}() by {token}");

				XmlDocument xmlDoc = new XmlDocument();
				try
				{
					// Parse errors become ArgumentException so the caller gets an input error
					// carrying the XML parser's message.
					xmlDoc.LoadXml(xml);
				}
				catch (XmlException xe)
				{
					throw new ArgumentException("Invalid GeoSite XML configuration: " + xe.Message, xe);
				}

				XmlElement documentElement = xmlDoc.DocumentElement;
				if (documentElement == null)
				{
					throw new ArgumentException("Root XML node is missing", nameof(xml));
				}

				if (documentElement.Name != "geosite")
				{
					throw new ArgumentException("Root node 'geosite' expected", nameof(xml));
				}

				// A missing or unparsable type yields the (GeoSiteType)(-1) default, which is
				// rejected here.
				var type = documentElement.GetTagEnum<GeoSiteType>("type", (GeoSiteType) (-1));
				if (type == (GeoSiteType) (-1))
				{
					throw new ArgumentException("Invalid or missing 'type' for this Geosite", nameof(xml));
				}
				string geositeId = documentElement.GetAttribute("id");
				// With no id supplied, one is generated; this requires a parent that already
				// exists.
				if (string.IsNullOrWhiteSpace(geositeId))
				{
					// ensure unicity
					string parent = documentElement.GetTag("parent");
					GeoSite parentNode = parent != null ? this.Context.GeoSitesManager.GetGeoSite(parent, required: false) : null;
					if (parentNode == null) throw new ArgumentException($"Cannot create geosite because parent '{parent}' is not defined");  

					// create a unique id
					string name = documentElement.GetTag("name")?.ToLowerInvariant();
					int num = 0;
					do
					{
						++num;
						// With a name, the id is a 64-bit FNV-1a hash of "parent_name_type_num",
						// so num 1, 2, 3… give different candidates until one is free. Without a
						// name it is a new random Uuid64. Both are formatted with "x".
						geositeId = (!string.IsNullOrWhiteSpace(name)
							? new Uuid64(Fnv1aHash64.FromString($"{parent}_{name}_{type}_{num}"))
							: Uuid64.NewUuid()).ToString("x");

						// prefix the id by the parent in some cases
						switch (type)
						{
							// A region under another region is prefixed with the parent region's
							// id.
							case GeoSiteType.Region:
							{
								if (parentNode.Type == type)
								{
									geositeId = parentNode.Id + "_" + geositeId;
								}
								break;
							}
							// A state takes its country's id as prefix, from the parent's
							// ParentCountry or from the parent itself when the parent is a
							// country; with neither it is left unprefixed.
							case GeoSiteType.State:
							{
								if (parentNode.ParentCountry != null)
								{
									geositeId = parentNode.ParentCountry.Id + "_" + geositeId;
								}
								else if (parentNode.Type == GeoSiteType.Country)
								{
									geositeId = parentNode.Id + "_" + geositeId;
								}
								break;
							}
							// Cities and sites get a fixed type prefix instead of a parent-based
							// one.
							case GeoSiteType.City:
							{
								geositeId = "city_" + geositeId;
								break;
							}
							// A campus takes its city's id as prefix, found the same way as a
							// state's country.
							case GeoSiteType.Campus:
							{
								if (parentNode.ParentCity != null)
								{
									geositeId = parentNode.ParentCity.Id + "_" + geositeId;
								}
								else if (parentNode.Type == GeoSiteType.City)
								{
									geositeId = parentNode.Id + "_" + geositeId;
								}
								break;
							}
							case GeoSiteType.Site:
							{
								geositeId = "site_" + geositeId;
								break;
							}
							// A building takes its site's id as prefix, found the same way. Types
							// with no case in this switch keep the bare hashed id.
							case GeoSiteType.Building:
							{
								if (parentNode.ParentSite != null)
								{
									geositeId = parentNode.ParentSite.Id + "_" + geositeId;
								}
								else if (parentNode.Type == GeoSiteType.Site)
								{
									geositeId = parentNode.Id + "_" + geositeId;
								}
								break;
							}

						}
					}
					while (this.Context.GeoSitesManager.GetGeoSite(geositeId, required: false) != null);

					// The generated id is written back so the stored config node carries it.
					documentElement.SetAttribute("id", geositeId);
				}
				else
				{
					KTL.CheckIsValidXmlId(geositeId);

					// A caller-supplied id must be valid and unused; there is no fallback to a
					// generated id.
					GeoSite geosite = this.Context.GeoSitesManager.GetGeoSite(geositeId, required: false);
					if (geosite != null)
					{
						throw new ArgumentException($"GeoSite '{geosite.Id}' ('{geosite.Name}') already exists!", "id");
					}
				}

				// Runs before the node is stored, so clear-text password values are never appended
				// to the config.
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(documentElement);

				// ajouter les metadata de synchro
				string itemGUID = documentElement.GetAttribute("item-guid");
				long version = documentElement.GetAttributeLong("item-version", 0);
				// An incoming item-guid is kept and one is generated only when absent; a version
				// of 0 or less is raised to 1. The etag is new on every create, and the owner is
				// this server's id.
				documentElement.SetAttribute("item-guid", string.IsNullOrWhiteSpace(itemGUID) ? Guid.NewGuid().ToString() : itemGUID);
				documentElement.SetAttribute("item-version", version <= 0 ? 1 : version);
				documentElement.SetAttribute("item-modified", DateTime.Now);
				documentElement.SetAttribute("item-modified-utc", DateTime.UtcNow);
				documentElement.SetAttribute("item-etag", Guid.NewGuid().ToString());
				documentElement.SetAttribute("item-owner", this.Context.ServerId);

				// Ajouter la config du geosite ds Config.xml
				this.Context.GeoSitesManager.ConfigGeoSites.AppendChild(documentElement);
				Config.Save();

				GeoSitesManager geoSites = this.Context.GeoSitesManager;
				// The manager is reloaded so the new geosite can be resolved by id and its Id
				// returned.
				geoSites.LoadInfos();
				var createdGeoSite = geoSites.GetGeoSite(geositeId, required: false);
				geoSites.NotifyConfigChange();

				// configuration changée
				this.Context.AuditConfigChanged("GeoSite '" + geositeId + "' (" + createdGeoSite?.Name + ") created", token);

				return createdGeoSite.Id;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalGeoSite.{nameof(Create)}", ex);
			}
		}

		public void UpdateInfo(string sessionId, string id, string xml)
		{
			try
			{ // Vérification des droits de sécurité : il faut être Administrateur
				Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				KTL.CheckIsValidXmlId(id);
				if (CrystalGeoSite.Sioux.IsInfo) CrystalGeoSite.Sioux.Info($"CrystalGeoSite.{nameof(this.UpdateInfo)}({id}) by {token}");

				// Only Single or Web servers may edit geosites; any other server type is refused
				// before the XML is read.
				if (this.Context.Server.Type is not WatchdocServerType.Single and not WatchdocServerType.Web)
				{
					throw new InvalidOperationException("The server " + this.Context.ServerId + " cannot update the geosite " + id);
				}

				GeoSite geosite = this.Context.GeoSitesManager.GetGeoSite(id, required: false);
				if (geosite == null) throw new ArgumentException($"Geosite '{id}' does not exist");

				XmlDocument xmlDoc = new XmlDocument();
				try
				{
					xmlDoc.LoadXml(xml);
				}
				catch (XmlException xe)
				{
					throw new ArgumentException("Invalid GeoSite XML configuration: " + xe.Message, xe);
				}

				if (xmlDoc.DocumentElement == null)
					throw new ArgumentException("root XML node is missing", nameof(xml));

				if (xmlDoc.DocumentElement.Name != "geosite")
					throw new ArgumentException("root node 'geosite' expected", nameof(xml));

				// The XML must carry the same id as the parameter; a missing id attribute yields
				// an empty string, which fails this check.
				if (xmlDoc.DocumentElement.GetAttribute("id") != id)
					throw new ArgumentException("Attribute 'id' does not match between xml and parameter", nameof(id));


				// on encode de nouveau les mot de passe en clair ...
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(xmlDoc.DocumentElement);

				// Replaces the stored config with the re-encrypted XML, bumping ItemVersion by one
				// and issuing new timestamps and a new etag.
				geosite.SetConfig(xmlDoc.DocumentElement.OuterXml, null, geosite.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
				// Reload happens before the queue caches are reset, so queues that rebuild their
				// cache see the new attributes.
				this.Context.GeoSitesManager.LoadInfos();

				// reset geosite cache of queues who are in the configured geosite because cache contains compare old attibutes of configured geosite
				this.Context.ForEachQueues<PrinterQueue>(this.Context.IndexQueuesByGeoSiteRecursive.Lookup(id), (_, q) => q?.ResetGeositeCache());
		
				this.Context.GeoSitesManager.NotifyConfigChange();

				// configuration changée
				this.Context.AuditConfigChanged("Configuration of GeoSite '" + geosite.Id + "' (" + geosite.Name + ") changed", token);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalGeoSite." + nameof(this.UpdateInfo) + "," + id, ex);
			}
		}

		/// <summary>Suppression de la configuration d'un geosite</summary>
		public void Delete(string sessionId, string geoSiteId)
		{
			try
			{
				// Vérification des droits de sécurité : il faut être Administrateur
				Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (CrystalGeoSite.Sioux.IsInfo) CrystalGeoSite.Sioux.Info($"CrystalGeoSite.{nameof(this.Delete)}({geoSiteId}) by {token}");

				// "$unknown" and "/" are refused case-insensitively.
				if (string.Equals(geoSiteId, "$unknown", StringComparison.OrdinalIgnoreCase) || string.Equals(geoSiteId, "/", StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("Unable to delete System geosites");
				}
				// EncodeLiteral quotes the id as an XPath string literal, so quotes inside the id
				// cannot alter the query.
				XmlNode geosite = this.Context.ConfigGeoSites.SelectSingleNode("geosite" + "[@id=" + XPathEncoder.EncodeLiteral(geoSiteId) + "]");
				if (geosite == null)
				{
					// A missing geosite only logs a warning, so repeating a delete does not fail.
					CrystalGeoSite.Sioux.Warning("Geosite '" + geoSiteId + "' either did not exists or was already deleted previously");
				}
				else
				{
					// Save, reload, notify and audit run only when a node was actually removed.
					geosite.ParentNode?.RemoveChild(geosite);
					Config.Save();
					this.Context.GeoSitesManager.LoadInfos();
					this.Context.GeoSitesManager.NotifyConfigChange();

					// configuration changée
					this.Context.AuditConfigChanged("GeoSite '" + geoSiteId + "' deleted", token);
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalGeoSite." + nameof(this.Delete) + "," + geoSiteId, ex);
			}
		}

		/// <summary>Move a geosite and all it descendants under a new parent</summary>
		public void Move(string sessionId, string sourceId, string targetId)
		{
			try
			{
				// Vérification des droits de sécurité : il faut être Administrateur
				Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (CrystalGeoSite.Sioux.IsInfo) CrystalGeoSite.Sioux.Info($"CrystalGeoSite.{nameof(this.Move)}({sourceId}, {targetId}) by {token}");

				// "/" and any id beginning with "$" cannot be moved. A null sourceId throws here
				// and is reported through ReportError.
				if (sourceId == "/" || sourceId.StartsWith("$", StringComparison.Ordinal))
				{
					throw new InvalidOperationException("Cannot move a root geosite node!");
				}

				// verify that source exists
				GeoSite source = this.Context.GeoSitesManager.GetGeoSite(sourceId, required: false);
				if (source == null) throw new InvalidOperationException("Source geosite does not exist");

				// verify that target exists
				GeoSite target = this.Context.GeoSitesManager.GetGeoSite(targetId, required: false);
				if (target == null) throw new InvalidOperationException("Target geosite does not exist");

				// make sure we are not trying to create a loop
				if (source.Id == target.Id || source.IsDescendant(target))
				{
					throw new InvalidOperationException("Cannot move geosite under itself");
				}

				// update the info XML node
				source.ConfigNode.SetString("parent", target.Id);

				// bump version
				source.BumpVersion();

				// reset geosites cache
				this.Context.GeoSitesManager.LoadInfos();
				this.Context.GeoSitesManager.NotifyConfigChange();

				// configuration changée
				this.Context.AuditConfigChanged($"GeoSite '{source.Id}' moved under {target.Id}", token);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalGeoSite." + nameof(this.Move) + "," + sourceId + "," + targetId, ex);
			}
		}

		/// <summary>
		/// Opens an awd:geosites element with manager-wide counts; every caller must close it with
		/// "&lt;/awd:geosites&gt;". target is written only when non-null.
		/// </summary>
		internal void OutputGeositesListHeader(StringBuilder sb, string target = null)
		{
			CrystalGeoSite.s_builder.Write(sb, "<awd:geosites", 1);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "total", this.Context.GeoSitesManager.CountTotal);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "sites", this.Context.GeoSitesManager.CountSites);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "countries", this.Context.GeoSitesManager.CountCountries);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "target", target);

			CrystalGeoSite.s_builder.WriteLine(sb, ">", 0);
		}

		/// <summary>
		/// Writes a self-closed placeholder for a referenced id that has no geosite; the id is
		/// written as given.
		/// </summary>
		internal void OutputGeoSiteMissingInfo(StringBuilder sb, string geosite)
		{
			CrystalGeoSite.s_builder.Write(sb, "<awd:geosite", 0);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "id", geosite);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "error", "missing");
			CrystalGeoSite.s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>Ajoute un noeud descriptif du geosite</summary>
		internal void OutputGeoSiteInfo([NotNull] StringBuilder sb, [NotNull] GeoSite geosite, bool closed, CrystalGeoSiteDetails details = CrystalGeoSiteDetails.All)
		{
			// Attributes are written in three tiers: identity and hierarchy always, then the
			// Compact tier, then the All tier nested inside it.
			var type = geosite.Type;

			CrystalGeoSite.s_builder.Write(sb, "<awd:geosite", 0);

			CrystalGeoSite.s_builder.WriteAttribute(sb, "id", geosite.Id);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "type", type.ToString());
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "sub-type", geosite.SubType);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "name", geosite.Name);
			// label falls back to the name, so it is written even when no label is configured.
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "label", geosite.Label ?? geosite.Name);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "label-local", geosite.LabelLocal);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "parent", geosite.ParentId);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "depth", geosite.Depth);
			CrystalGeoSite.s_builder.WriteAttribute(sb, "path", geosite.PathKey);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "parent-country", geosite.ParentCountry?.Id);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "parent-city", geosite.ParentCity?.Id);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "parent-site", geosite.ParentSite?.Id);
			CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "country-code", geosite.CountryCode);

			// IdNameOnly stops here and skips all synchronisation metadata as well.
			if (details != CrystalGeoSiteDetails.IdNameOnly)
			{
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "culture-code", geosite.CultureCode);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "description", geosite.Description);
				CrystalGeoSite.s_builder.WriteAttribute(sb, "score", geosite.BaseScore);
				CrystalGeoSite.s_builder.WriteAttribute(sb, "tags", geosite.TagsRaw);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "subnets", geosite.FlatSubnets);

				if (details == CrystalGeoSiteDetails.All)
				{
					// Boolean flags are written only when true; their absence means false.
					if (geosite.IsSystem)
					{
						CrystalGeoSite.s_builder.WriteAttribute(sb, "is-system", true);
					}

					if (geosite.IsOrphaned)
					{
						CrystalGeoSite.s_builder.WriteAttribute(sb, "is-orphaned", true);
					}

					CrystalGeoSite.s_builder.WriteAttribute(sb, "user-selectable", geosite.IsUserSelectable);
					CrystalGeoSite.s_builder.WriteAttribute(sb, "allow-devices", geosite.AllowDevices);
					CrystalGeoSite.s_builder.WriteAttribute(sb, "child-count", geosite.ChildrenCount);
					// GetDeviceCount and GetServerCount are each called with true and false,
					// written as the plain and "-node" attributes respectively.
					CrystalGeoSite.s_builder.WriteAttribute(sb, "devices", geosite.GetDeviceCount(true));
					CrystalGeoSite.s_builder.WriteAttribute(sb, "devices-node", geosite.GetDeviceCount(false));
					CrystalGeoSite.s_builder.WriteAttribute(sb, "servers", geosite.GetServerCount(true));
					CrystalGeoSite.s_builder.WriteAttribute(sb, "servers-node", geosite.GetServerCount(false));
					// Relies on enum order: types from Region up to, but not including, Site are
					// flagged when they have no Site below them.
					if (type is >= GeoSiteType.Region and < GeoSiteType.Site && !geosite.HasSiteChild)
					{
						CrystalGeoSite.s_builder.WriteAttribute(sb, "has-no-site", true);
					}
					CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "tags-delta", geosite.TagsDeltaRaw);
					CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "routes-delta", geosite.RoutesRaw);
				}

				CrystalGeoSite.s_builder.WriteAttribute(sb, "item-guid", geosite.ItemGUID);
				CrystalGeoSite.s_builder.WriteAttribute(sb, "item-version", geosite.ItemVersion);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "item-modified", geosite.ItemLastModified);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "item-modified-utc", geosite.ItemLastModifiedUtc);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "item-etag", geosite.ItemEtag);
				CrystalGeoSite.s_builder.WriteAttributeOptional(sb, "item-owner", geosite.ItemOwner);
				// A "global" attribute is added only when the item scope is not local.
				if (!geosite.ItemScopeIsLocal)
				{
					CrystalGeoSite.s_builder.WriteAttribute(sb, "global", true);
				}
			}

			// With closed false the element is left open, and the caller must write its children
			// and the closing tag.
			CrystalGeoSite.s_builder.WriteLine(sb, closed ? "/>" : ">", 0);
		}

		/// <summary>Ajoute les noeuds de toute la branche du geosite fourni</summary>
		internal void OutputGeositePathInfo(StringBuilder sb, string geositeId, WmlLanguagePack wmlPack, CrystalGeoSiteDetails details = CrystalGeoSiteDetails.All)
		{
			// Writes nothing at all, not even the list header, for a blank id.
			if (string.IsNullOrWhiteSpace(geositeId)) return;
			if (wmlPack == null)
			{
				wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(WmlMessages.DefaultCultureCode);
			}

			// The header records the requested id as target, so the client can tell which entry
			// was asked for.
			OutputGeositesListHeader(sb, target: geositeId);

			// An unknown id is not an error: the list then holds only the system geosites.
			GeoSite geosite = this.Context.GeoSitesManager.GetGeoSite(geositeId, false);
			// Tracks ids already written so a system geosite on the requested path is not written
			// twice.
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

			// the requested geosite, and all its ascendants
			if (geosite != null && geosite.PathToRoot != null)
			{
				// Writes the geosites in PathToRoot order, which includes the requested geosite
				// itself.
				foreach (GeoSite sub in geosite.PathToRoot)
				{
					seen.Add(sub.Id);
					this.OutputGeoSiteInfo(sb, sub, true, details);
				}
			}

			// add required system geosites, if not seen
			foreach (GeoSite sub in this.Context.GeoSitesManager.EnumGeoSites())
			{
				// System geosites are always included so the client can resolve the roots of any
				// path.
				if (sub.IsSystem && !seen.Contains(sub.Id))
				{
					this.OutputGeoSiteInfo(sb, sub, true, details);
				} 
			}

			CrystalGeoSite.s_builder.WriteLine(sb, "</awd:geosites>", 1);
		}

		/// <summary>Ajoute la liste des geosites</summary>
		internal void OutputListGeoSitesInfo(StringBuilder sb, CrystalGeoSiteDetails details = CrystalGeoSiteDetails.All)
		{
			// Writes every geosite from the manager at the same detail level.
			this.OutputGeositesListHeader(sb);

			foreach (GeoSite geosite in this.Context.GeoSitesManager.EnumGeoSites())
			{
				this.OutputGeoSiteInfo(sb, geosite, closed: true, details: details);
			}

			CrystalGeoSite.s_builder.WriteLine(sb, "</awd:geosites>", 1);
		}

		/// <summary>Ajoute la liste des geosites</summary>
		internal void OutputListGeoSitesInfo(StringBuilder sb, IEnumerable<GeoSite> geosites, CrystalGeoSiteDetails details = CrystalGeoSiteDetails.All)
		{
			this.OutputGeositesListHeader(sb);

			// Writes only the supplied sequence, in its order, at one detail level.
			foreach (GeoSite geosite in geosites)
			{
				this.OutputGeoSiteInfo(sb, geosite, closed: true, details: details);
			}

			CrystalGeoSite.s_builder.WriteLine(sb, "</awd:geosites>", 1);
		}

		/// <summary>Ajoute la liste des geosites</summary>
		internal void OutputListGeoSitesInfo([NotNull] StringBuilder sb, IEnumerable<GeoSite> geosites, ISet<GeoSite> detailed)
		{
			this.OutputGeositesListHeader(sb);

			// Writes every geosite from the manager: those in detailed get All and the rest get
			// IdNameOnly, matched by object through the set's own comparer.
			foreach (GeoSite geosite in this.Context.GeoSitesManager.EnumGeoSites())
			{
				this.Crystal.GeoSites.OutputGeoSiteInfo(sb, geosite, closed: true, details: detailed.Contains(geosite) ? CrystalGeoSiteDetails.All : CrystalGeoSiteDetails.IdNameOnly);
			}

			CrystalGeoSite.s_builder.WriteLine(sb, "</awd:geosites>", 1);
		}

		/// <summary>Ajoute la liste des geosites</summary>
		internal void OutputListGeoSitesInfo([NotNull] StringBuilder sb, IEnumerable<GeoSite> geosites, ISet<string> detailed)
		{
			this.OutputGeositesListHeader(sb);

			foreach (GeoSite geosite in this.Context.GeoSitesManager.EnumGeoSites())
			{
				// Same as the overload above, but membership in detailed is tested by geosite id.
				this.Crystal.GeoSites.OutputGeoSiteInfo(sb, geosite, closed: true, details: detailed.Contains(geosite.Id) ? CrystalGeoSiteDetails.All : CrystalGeoSiteDetails.IdNameOnly);
			}

			CrystalGeoSite.s_builder.WriteLine(sb, "</awd:geosites>", 1);
		}

	}

}
