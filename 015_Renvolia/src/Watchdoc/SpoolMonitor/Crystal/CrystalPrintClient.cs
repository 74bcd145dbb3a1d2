/*
 * Serves the administration calls for print-client settings. GetInfo checks that the session
 * belongs to an administrator and makes sure the configuration holds a print-clients section with
 * at least one print-client entry, creating a default one on first use. It then builds an XML
 * response from the server, role, print-client, queue, session and license sections. UpdateInfo
 * replaces the content of the first print-client entry with posted XML, raises its item-version
 * and stamps new modification times and an etag. Both methods share one static XML writer and
 * rethrow any failure through CrystalAWD.ReportError with the method name and id.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.Text;
	using System.Xml;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;

	#region Class CrystalPrintClient

	/// <summary>Cristal Actions pour l'objet PrintClient.</summary>
	public class CrystalPrintClient
	{
		#region LogSink

		/// <summary>
		/// Log sink shared by both methods; each message is only formatted when its level is
		/// enabled.
		/// </summary>
		static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalPrintClient");

		#endregion

		#region Fields / Properties

		/// <summary>
		/// Writer shared with CrystalAWD: OpenResponse starts a response buffer, and CloseResponse
		/// turns that buffer into the returned string.
		/// </summary>
		static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;
		
		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		#endregion


		#region Constructeur / Destructeur

		public CrystalPrintClient(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			this.Context = crystal.Context;
		}

		#endregion


		#region Lecture / Ecriture

		/// <summary>GetPrintClientInfo dans Execute</summary>
		public string GetInfo(string sessionId, string id)
		{
			try
			{ // Controle la session
				// The administrator check runs first, so nothing is read or created in the
				// configuration for a session that fails it.
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalPrintClient.GetInfo({id}) by {token}");

				if (this.Context.ConfigRoot == ConfigNode.Empty || this.Context.ConfigRoot.Node == null) throw new InvalidOperationException("Root configuration node is empty/missing");

				// On first use the print-clients section can be absent; it is added here, before
				// ConfigPrintClients is queried just below.
				if (this.Context.ConfigRoot.SelectSingleNode("print-clients") == null)
				{ // Crée un noeud pour contenir la configuration des print clients
					var node = Context.ConfigRoot.Node.AddNode("print-clients");
					Config.SaveLater();
				}
				// Seeds a default entry with follow-me on, SSO off, a download delay of 3600, an
				// enforce delay of 60, item-version 1 and a fresh item-guid, so later reads and
				// updates find a print-client.
				if (Context.ConfigPrintClients.SelectSingleNode("print-client") == null)
				{ // Crée un noeud pour contenir la configuration des print clients
					var node = Context.ConfigPrintClients.Node.AddNode("print-client");
					node.SetAttribute("id", "default");
					node.SetAttribute("item-guid", Guid.NewGuid());
					node.SetAttribute("item-version", 1);
					node.AddNode("conditions");
					var nodeServer = node.AddNode("server");
					nodeServer.AddNode("address-type", "server-ip");
					nodeServer.AddNode("static-address", string.Empty);
					nodeServer.AddNode("uri");
					nodeServer.AddNode("choice-mode", "NONE");
					var nodeFollowMe = node.AddNode("follow-me");
					nodeFollowMe.SetAttribute("enabled", true);
					nodeFollowMe.AddNode("queue");
					nodeFollowMe.AddNode("set-as-default", "false");
					var sso = node.AddNode("sso");
					sso.SetAttribute("enabled", false);
					sso.AddNode("ignore-domain", "true");
					var delays = node.AddNode("delays");
					delays.AddNode("download", "3600");
					delays.AddNode("enforce", "60");
					Config.SaveLater();
				}

				// Cherche le noeud du print client
				var printClient = Context.ConfigPrintClients.SelectSingleNode("print-client");
				// The first print-client entry is the one used; id only appears in log and error
				// messages.
				if (printClient == null) throw new InvalidOperationException("Cannot read the configuration of PrintClient '" + id + "' !");

				var lang = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				// Sections are written in this order: server, roles, print clients, queues (id and
				// name only), session and license.
				var sb = s_builder.OpenResponse(null);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputRolesInfo(sb, token);
				this.OutputPrintClientsInfo(sb);
				this.Crystal.Queues.OutputQueuesInfo(sb, false, token, lang, CrystalQueueDetails.IdNameOnly);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb, false);
				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				// Any failure, including a failed admin check, is rethrown wrapped with
				// "method,id" context.
				throw CrystalAWD.ReportError("CrystalPrintClient.GetInfo," + id, e);
			}
		}

		public void UpdateInfo(string sessionId, string printClient, string xml)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalPrintClient.UpdateInfo({printClient}) by {token}");

				// Forme un noeud XML depuis le xml à partir d'un Node IO
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				// Past this check, the posted element goes through SecureConfig's password
				// handling before its content replaces the stored entry.
				if (doc.DocumentElement == null) throw new ArgumentException("Empty XML configuration");

				// Cache les Password pour enlever ceux qui sont cryptées pour le client
				Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

				var node = Context.ConfigPrintClients.SelectSingleNode("print-client");
				// Only the children of the posted root are copied, so the stored node keeps its
				// own attributes such as id and item-guid.
				node.InnerXml = doc.DocumentElement.InnerXml;
				// A missing item-version counts as 1, so the first update writes 2; a stored 4
				// becomes 5.
				int itemVersion = node.GetAttributeInt("item-version", 1) + 1;

				node.SetAttribute("item-version", itemVersion);
				node.SetAttribute("item-modified", DateTime.Now);
				node.SetAttribute("item-modified-utc", DateTime.UtcNow);
				node.SetAttribute("item-etag", Guid.NewGuid().ToString());
				Config.SaveLater();
				// The audit entry is written after the save has been requested.
				Context.AuditConfigChanged("Configuration of PrintClient '" + printClient + "' changed", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalPrintClient.UpdateInfo," + printClient, e);
			}
		}

		/// <summary>Ecrit les informations des clients d'impression</summary>
		internal void OutputPrintClientsInfo(StringBuilder sb)
		{
			s_builder.WriteLine(sb, "<awd:print-clients>", 2);
			// The stored configuration is copied as-is between the awd:print-clients tags.
			s_builder.WriteLine(sb, Context.ConfigPrintClients.Node.InnerXml, 0);
			s_builder.WriteLine(sb, "</awd:print-clients>", 2);
		}

		#endregion

	}
	#endregion

}
