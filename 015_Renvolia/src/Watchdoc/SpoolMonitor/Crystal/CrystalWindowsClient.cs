/*
 * Serves the administration calls for the settings of one Windows print client. GetInfo checks
 * that the session is an administrator's and looks up the windows-client entry by id. It then
 * builds an XML response with the server, roles, that client's configuration, queues, session and
 * license. Install instructions built from the external Discover endpoint URL and the print API
 * public certificate follow. UpdateInfo validates posted XML whose root must be windows-client and
 * stores it through the clients configuration manager with a raised version, fresh timestamps and
 * a new etag. It then notifies the change and writes an audit entry. Errors from either method are
 * rethrown through CrystalAWD.ReportError.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.Text;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.DSP.Rest;

	#region Class CrystalWindowsClient

	/// <summary>Cristal Actions pour l'objet WindowsClient.</summary>
	public class CrystalWindowsClient
	{
		#region LogSink

		static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalWindowsClient");

		#endregion


		#region Fields / Properties

		static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		#endregion


		#region Constructeur / Destructeur

		public CrystalWindowsClient(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			this.Context = crystal.Context;
		}

		#endregion


		#region Lecture / Ecriture

		/// <summary>GetWindowsClientInfo dans Execute</summary>
		public string GetInfo(string sessionId, string id)
		{
			try
			{ // Controle la session
				// The administrator check comes before any configuration lookup.
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalWindowsClient.GetInfo({id}) by {token}");

				if (this.Context.ConfigRoot == ConfigNode.Empty || this.Context.ConfigRoot.Node == null) throw new InvalidOperationException("Root configuration node is empty/missing");

				// Cherche le noeud du windows client
				var windowsClientNode = id != null && id.IndexOf('\'') >= 0
					? null
					: this.Context.ConfigClientsConfiguration.SelectSingleNode("windows-clients/windows-client[@id='" + id + "']");
				// An id containing an apostrophe would end the quoted XPath literal early, so it
				// is treated as not found; for example "a'b" raises this error without a query.
				if (windowsClientNode == null) throw new InvalidOperationException("Cannot read the configuration of WindowsClient '" + id + "' !");

				var lang = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				var sb = s_builder.OpenResponse(null);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputRolesInfo(sb, token);
				OutputWindowsClientsInfo(sb, windowsClientNode);
				this.Crystal.Queues.OutputQueuesInfo(sb, false, token, lang, CrystalQueueDetails.IdNameOnly);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb, false);
				// External URL of the Discover action of PrintApiController10, embedded in the
				// install arguments below.
				var discoverUrl = WatchdocRestApi.GetEndpointExternalUrl(this.Context, "PrintApiController10", "Discover", null);
				// Stays empty when the server has no print API certificate, and the cert element
				// is then written empty.
				string apiCertBase64 = "";
				var certificate = Context.Server.GetPrintApiPublicCertificate();
				if (certificate != null)
				{
					// The raw certificate bytes are sent as Base64 text.
					apiCertBase64 = certificate.RawData.AsSlice().ToBase64();
				}

				OutputWindowsClientsInstallInfo(sb, apiCertBase64, discoverUrl);
				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				// The error context here is prefixed "WindowsClient.GetInfo".
				throw CrystalAWD.ReportError("WindowsClient.GetInfo," + id, e);
			}
		}

		public void UpdateInfo(string sessionId, string windowsClient, string xml)
		{
			try
			{ // Controle la session
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalWindowsClient.UpdateInfo({windowsClient}) by {token}");

				// Préchargement de la configuration
				var cfg = this.Context.ClientsConfigurationManager.GetWindowsClient(windowsClient, false);
				// The client must already exist; unknown names are rejected before the XML is
				// parsed, so this method never creates a client.
				if (cfg == null) throw new ArgumentException($"WindowsClient '{windowsClient}' is unknown", nameof(windowsClient));

				// Forme un noeud XML depuis le xml à partir d'un Node IO
				var doc = new XmlDocument();
				// Parse errors become an ArgumentException carrying the parser's message, with the
				// original kept as the inner exception.
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException($"Invalid WindowsClient XML configuration: {e.Message}", e);
				}

				if (doc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				// The whole posted element, not just its children, is stored, so its root must be
				// windows-client. The new version is ItemVersion + 1 (3 becomes 4), and a change
				// notification and an audit entry follow.
				if (doc.DocumentElement.Name != "windows-client") throw new ArgumentException("root node 'windows-client' expected", nameof(xml));

				// Cache les Password
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

				// Réecrit la configuration (à sauvegarder a fin de l'enregistrer sur disque)
				cfg.SetConfig(doc.DocumentElement.OuterXml, cfg.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

				// Notifie qu'il y a eu un changement de config
				this.Context.ClientsConfigurationManager.NotifyConfigChange();

				// Ecrit dans l'audit
				this.Context.AuditConfigChanged("Configuration of WindowsClient '" + cfg.Id + "' (" + cfg.Name + ") changed", token);

			}
			catch (Exception e)
			{
				// Validation errors raised above are rethrown through the same wrapper, with
				// "method,name" context.
				throw CrystalAWD.ReportError("CrystalWindowsClient.UpdateInfo," + windowsClient, e);
			}
		}

		/// <summary>Ecrit les informations des clients d'impression Windows</summary>
		internal void OutputWindowsClientsInfo(StringBuilder sb, XmlNode node)
		{
			// The single client's full element is nested in windows-clients, which is nested in
			// clients-configuration.
			s_builder.WriteLine(sb, "<awd:clients-configuration>", 2);

			s_builder.WriteLine(sb, "<awd:windows-clients>", 3);
			s_builder.WriteLine(sb, node.OuterXml, 0);
			s_builder.WriteLine(sb, "</awd:windows-clients>", 3);

			s_builder.WriteLine(sb, "</awd:clients-configuration>", 2);
		}

		/// <summary>Ecrit les informations des instructions d'installation des clients d'impression Windows</summary>
		internal void OutputWindowsClientsInstallInfo(StringBuilder sb, string base64Cert, string discoverURL)
		{
			s_builder.WriteLine(sb, "<awd:clients-install>", 2);

			// Arguments for a silent install with no restart. The discover URL goes in quotes;
			// "[cert]" stays a literal placeholder, and the certificate itself is sent separately
			// in the cert element.
			string WDC_MSI_ARGS = "/qn /norestart DISCOVER_URI_MODE=1 DISCOVER_CUSTOM_URI=\"" + discoverURL +
			                            "\" PRINT_API_CERT=\"[cert]\"";
			// The same arguments, prefixed by an msiexec install command; "[VERSION]" is also left
			// literal.
			string WDC_MSIEXEC_COMMANDLINE = "msiexec /i \"WatchdocPrintClient-[VERSION].msi\" " + WDC_MSI_ARGS;
			s_builder.WriteLine(sb, "<cert>" + base64Cert + "</cert>", 3);
			// The intune element gets only the arguments, while the gpo element gets the full
			// command line.
			s_builder.WriteLine(sb, "<intune>" + WDC_MSI_ARGS + "</intune>", 3);
			s_builder.WriteLine(sb, "<gpo>" + WDC_MSIEXEC_COMMANDLINE + "</gpo>", 3);
			s_builder.WriteLine(sb, "</awd:clients-install>", 2);
		}

		#endregion

	}
	#endregion

}
