using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Tools;
using System.Web;
using Renvolia.Tools.Crystal;
using Renvolia.Globalization.Wml;
using Renvolia.Diagnostics;
using Renvolia.Configuration;
using System.IO;
using Renvolia.Authentication;
using Renvolia.Charting;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	using Renvolia.Watchdoc.SpoolMonitor.Crystal;

	/// <summary>
	/// Admin entry points for scan destinations; each call first requires an admin session token.
	/// </summary>
	public class CrystalScan
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalScan");
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		private CrystalAWD Crystal { get; }

		/// <summary>The WatchDoc context</summary>
		public WatchdocContext Context
		{
			get { return this.Crystal.Context; }
		}

		public CrystalScan(CrystalAWD crystal)
		{
			this.Crystal = crystal;
		}

		public string GetCreateInfo(string session_id)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				// The check on the log level avoids building the message when that level is
				// disabled.
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalScan.GetCreateInfo() by {0}", token));

				var sb = s_builder.OpenResponse();

				// An empty placeholder element is sent in place of an existing destination when a
				// new one is being created.
				sb.Append("<scan-destination/>");

				this.Crystal.OutputServerInfo(sb);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb);
				this.Crystal.OutputRolesInfo(sb, token);

				this.Crystal.Directories.OutputListDirectoriesInfo(sb, false);
				OutputListScanDestinationsInfo(sb, token.Culture);

				var res = s_builder.CloseResponse(sb);

				return res;
			}
			catch (Exception e)
			{
				// Every failure goes through ReportError, and the exception it returns is the one
				// that gets thrown.
				throw CrystalAWD.ReportError("CrystalScan.GetCreateInfo", e);
			}
		}

		public string GetInfo(string session_id, string scanDestinationId)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalScan.GetInfo({0}) by {1}", scanDestinationId, token));

				IScanDestination sd = this.Context.ScanDestinations.GetScanDestination(scanDestinationId);
				if (sd == null) throw new ArgumentException("ScanDestination '" + scanDestinationId + "' not found", nameof(scanDestinationId));

				var node = sd.ConfigNode.Node;
				if (node == null) throw new InvalidOperationException("Failed to read the configuration of scan destination '" + scanDestinationId + "' !");

				var sb = s_builder.OpenResponse();

				// Only the tool account receives the stored node as is; every other admin gets a
				// copy with descendant passwords censored, so secrets never reach a normal admin
				// session.
				sb.Append((token.Account == SystemAuthority.ToolAccount ? node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node)).OuterXml);

				this.Crystal.OutputServerInfo(sb);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb);
				this.Crystal.OutputRolesInfo(sb, token);

				this.Crystal.Directories.OutputListDirectoriesInfo(sb, false);
				OutputListScanDestinationsInfo(sb, token.Culture);

				var res = s_builder.CloseResponse(sb);

				return res;

			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalScan.GetInfo," + scanDestinationId, e);
			}
		}

		public string List(string session_id)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalScan.List() by {0}", token));

				var sb = s_builder.OpenResponse();

				this.Crystal.OutputServerInfo(sb);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb);
				this.Crystal.OutputRolesInfo(sb, token);

				OutputListScanDestinationsInfo(sb, token.Culture);

				var res = s_builder.CloseResponse(sb);

				return res;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalScan.List", e);
			}
		}

		/// <summary>Create & save a new ScanDestination</summary>
		/// <param name="sessionId">Identifier of the session for the current connected user</param>
		/// <param name="id">Id of the scan destination (must match the "id" attribute of the root scan-destination element)</param>
		/// <param name="xml">New ScanDestination configuration</param>
		public void Create(string sessionId, string id, string xml)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalScan.Create({0}) by {1}", id, token));

				IScanDestination sd = this.Context.ScanDestinations.GetScanDestination(id);
				// Ids must be unique, so a duplicate is rejected before the XML is parsed.
				if (sd != null)
					throw new ArgumentException("User ScanDestination '" + id + "' already exists!", nameof(id));

				var xDoc = new XmlDocument();
				try
				{
					xDoc.LoadXml(xml);
				}
				catch(XmlException e)
				{
					throw new ArgumentException("Invalid ScanDestination XML configuration: " + e.Message, e);
				}
				if (xDoc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				if (xDoc.DocumentElement.Name != "scan-destination") throw new ArgumentException("root node 'scan-destination' expected", nameof(xml));
				// The id argument and the root "id" attribute must match exactly, using
				// case-sensitive comparison.
				if (xDoc.DocumentElement.GetAttribute("id") != id) throw new ArgumentException("parameter 'id' does not match with xml data", nameof(id));

				// Passwords are encrypted in place before anything below stores this element, so
				// plain values never reach the saved configuration.
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(xDoc.DocumentElement);

				var itemGuid = KTL.GetAttribute(xDoc.DocumentElement, "item-guid", null);
				var itemVersion = xDoc.DocumentElement.GetAttributeLong("item-version", 0);
				// An item-guid supplied by the caller is kept unless it is blank, in which case a
				// new one is generated.
				KTL.SetAttribute(xDoc.DocumentElement, "item-guid", string.IsNullOrWhiteSpace(itemGuid) ? Guid.NewGuid().ToString() : itemGuid);
				// A missing or non-positive item-version becomes 1; for example 0 becomes 1 and 7
				// stays 7.
				xDoc.DocumentElement.SetAttribute("item-version", itemVersion <= 0 ? 1 : itemVersion);
				xDoc.DocumentElement.SetAttribute("item-modified", DateTime.Now);
				xDoc.DocumentElement.SetAttribute("item-modified-utc", DateTime.UtcNow);
				// A fresh etag on every create lets clients detect that the item has changed.
				KTL.SetAttribute(xDoc.DocumentElement, "item-etag", Guid.NewGuid().ToString());
				KTL.SetAttribute(xDoc.DocumentElement, "item-owner", this.Context.ServerId);

				// rajouter la node dans la config
				var childNode = this.Context.ConfigScanDestinations.AppendChild(xDoc.DocumentElement);
				// The file is saved before the instance is built, because the instance is created
				// from the configuration path of the newly appended node.
				Config.Save();

				// créer l'instance de scan-destination avec la config sauvée
				sd = this.Context.ScanDestinations.CreateScanDestinationInstance(this.Context.ConfigScanDestinations.CombinePath("scan-destination[@id='" + id + "']"), childNode.GetTag("type", ""));
				// The instance must be initialized before it is added to the context and devices
				// are notified.
				sd.Init();

				// ajouter la scan-destination dans le context !
				this.Context.ScanDestinations.AddScanDestination(sd);

				// prevenir les WES connectés
				this.Context.ScanDestinations.NotifyConfigChange();

				this.Context.AuditConfigChanged("User ScanDestination '" + id + "' (" + sd.Label + ") created", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalScan.Create," + id, e);
			}
		}

		/// <summary>Update an existing Scan Destination</summary>
		/// <param name="sessionId">Identifier of the session for the current connected user</param>
		/// <param name="scanDestination">Id of the scan destination (must match the value of the "id" attribute extracted from the xml parameter)</param>
		/// <param name="xml">New configuration for the ScanDestination</param>
		public void UpdateInfo(string sessionId, string scanDestination, string xml)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalScan.UpdateInfo({0}) by {1}", scanDestination, token));

				IScanDestination tar = this.Context.ScanDestinations.GetScanDestination(scanDestination);
				if (tar == null) throw new ArgumentException("ScanDestination '" + scanDestination + "' is unknown", nameof(scanDestination));

				// importer le node dans la config
				var xDoc = new XmlDocument();
				try
				{
					xDoc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid ScanDestination XML configuration: " + e.Message, e);
				}
				if (xDoc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				if (xDoc.DocumentElement.Name != "scan-destination") throw new ArgumentException("root node 'scan-destination' expected", nameof(xml));
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(xDoc.DocumentElement);

				// The type is read before SetConfig so a type change can be detected after the new
				// XML is applied; SetConfig also bumps the version by one, for example 4 to 5.
				var old_type = tar.Type;

				// mettre à jour la config source
				((ScanDestinationBase)tar).SetConfig(xDoc.DocumentElement.OuterXml, tar.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

				// si le type a changé, créer une nouvelle instance avec la config mise à jour
				if (old_type != tar.Type)
				{
					// The old instance is removed first so the rebuilt one of the new type can be
					// added under the same id.
					this.Context.ScanDestinations.RemoveScanDestination(scanDestination);

					// créer l'instance de scan-destination avec la config sauvée
					tar = this.Context.ScanDestinations.CreateScanDestinationInstance(this.Context.ConfigScanDestinations.CombinePath("scan-destination[@id='" + tar.Id + "']"), tar.Type.ToString());
					// The new instance is built from the already updated configuration path, so it
					// picks up the new XML.
					tar.Init();

					// ajouter la scan-destination dans le context !
					this.Context.ScanDestinations.AddScanDestination(tar);
				}

				// prevenir les WES connectés
				this.Context.ScanDestinations.NotifyConfigChange();

				this.Context.AuditConfigChanged("Configuration of ScanDestination '" + tar.Id + "' (" + tar.Label + ") changed", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalScan.UpdateInfo," + scanDestination, e);
			}
		}

		/// <summary>Delete an existing Scan Destination</summary>
		/// <param name="sessionId">Identifier of the session for the current connected user</param>
		/// <param name="scanDestinationId">Id of the scan destination</param>
		public void Delete(string sessionId, string scanDestinationId)
		{
			try
			{
				// the token to check the role
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalScan.Delete({0}) by {1}", scanDestinationId, token));

				// validate scan destination id (must be a valid xml.id type)
				KTL.CheckIsValidXmlId(scanDestinationId);

				// rechercher dans la config la destination avec l'Id
				XmlNode childNode = this.Context.ConfigRoot.SelectSingleNode("scan-destinations/scan-destination[@id='" + scanDestinationId + "']");
				// The id has already been validated as an XML id, since it is inserted directly
				// into the XPath query above.
				if (childNode == null) throw new ArgumentException("ScanDestination '" + scanDestinationId + "' does not exist.", nameof(scanDestinationId));

				// supprimer l'instance du moteur
				this.Context.ScanDestinations.RemoveScanDestination(scanDestinationId);

				// supprimer la node de la config
				childNode.ParentNode?.RemoveChild(childNode);
				// The engine instance is removed first, then the node is detached and the file is
				// saved.
				Config.Save();

				// prevenir les WES connectés
				this.Context.ScanDestinations.NotifyConfigChange();

				this.Context.AuditConfigChanged("ScanDestination '" + scanDestinationId + "' deleted", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalScan.Delete," + scanDestinationId, e);
			}
		}

		internal void OutputScanDestinationInfo(StringBuilder sb, IScanDestination scanDestination, bool closed, string culture)
		{
			// The label is translated with the language pack for the caller's culture.
			WmlLanguagePack lang = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

			s_builder.Write(sb, "<awd:scan-destination", 2);

			s_builder.WriteAttribute(sb, "id", scanDestination.Id);
			s_builder.WriteAttribute(sb, "label", lang.Translate(scanDestination.Label));
			s_builder.WriteAttribute(sb, "type", scanDestination.Type.ToString());

			// metadata
			s_builder.WriteAttribute(sb, "item-version", scanDestination.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", scanDestination.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", scanDestination.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", scanDestination.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", scanDestination.ItemOwner);
			// The "global" attribute is written only for items whose scope is not local.
			if (!scanDestination.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

			// When closed is false the element is left open, and the caller must write the
			// children and the closing tag.
			s_builder.WriteLine(sb, closed ? "/>" : ">", 0);
		}

		internal void OutputListScanDestinationsInfo(StringBuilder sb, string culture)
		{
			// The wrapper element is always written, so an empty collection yields an empty list.
			s_builder.WriteLine(sb, "<awd:scan-destinations>", 1);

			foreach (IScanDestination sd in this.Context.ScanDestinations.EnumDestinations())
			{
				OutputScanDestinationInfo(sb, sd, true, culture);
			}

			s_builder.WriteLine(sb, "</awd:scan-destinations>", 1);
		}
	}
}
