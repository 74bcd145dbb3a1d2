/*
 * Serves the administration side of the spooler's SOAP interface for archiving, instances, scan
 * post-processors, finishing templates and pricings, and stubs out several withdrawn features.
 * Every live public method first resolves the session id into an admin token through
 * CheckSecurityIsAdmin, then either edits configuration or builds an XML reply. Replies are built
 * in one StringBuilder opened by s_builder.OpenResponse and finished by s_builder.CloseResponse,
 * with the shared Output* helpers appending roles, session, server and license blocks before
 * closing. Changes to configuration follow the order edit the node, Config.Save,
 * AuditConfigChanged, then a NotifyConfigChange or reboot. Any exception is passed to ReportError,
 * and the exception it returns is rethrown to the caller.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.ComponentModel.Design;
	using System.Data;
	using System.Drawing.Printing;
	using System.IO;
	using System.Linq;
	using System.Net.Mail;
	using System.Runtime.Remoting.Lifetime;
	using System.Text;
	using System.Threading.Channels;
	using System.Xml;

	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization;
	using Renvolia.Globalization.Wml;
	using Renvolia.Networking;
	using Renvolia.Security.Certificates;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.Archiving;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Licensing;
	using Renvolia.Watchdoc.Monitoring;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Reporting;
	using Renvolia.Watchdoc.SpoolMonitor.WES;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;

	using Path = System.IO.Path;

	/// <summary>Classe d'accès a l'API du spooler AWD par WebServices SOAP/RPC</summary>
	/// <remarks>
	/// Classe faisant l'interface entre Crystal et la feature Server du produit, effectue les conversions nécessaires
	/// pour que les informations soient transmissibles via WebService.
	/// </remarks>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Admin WatchdocAWD : Archives

		/// <summary>
		/// Retourne la configuration actuelle de l'archivage
		/// </summary>
		/// <param name="session_id">session admin</param>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminArchiveGetConfig(string session_id)
		{
			// The whole body sits in one try so that a failed security check, a missing node or a
			// writer error all reach the caller through ReportError under the
			// "AdminArchiveGetConfig" label.
			try
			{
				// The check uses CrystalProducts.All, the same product scope as the pricing list,
				// while the instance, template and post-processor methods ask for TAKEAWAY.
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				// The IsVerbose test comes first so the interpolated message is only built when
				// verbose logging is on.
				if (Sioux.IsVerbose) Sioux.Verbose($"AdminArchiveGetConfig() by {token}");

				// Reads the live "backup" node from the configuration; its OuterXml, so the root
				// element and its attributes too, is copied straight into the reply.
				var archive = Context.GetConfigNode("backup", true).Node;
				//Garde la même sortie que le buffer avant; Le buffer contient certaines informations non modifiables dans l'archive
				StringBuilder buffer = s_builder.OpenResponse();
				buffer.Append(archive.OuterXml);

				// The four common blocks are appended after the archive XML and before
				// CloseResponse; any new payload must go above them to keep the same reply layout.
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputRolesInfo(buffer, token);
				OutputLicenseInfo(buffer, false);

				// CloseResponse ends the document opened by OpenResponse, and its string is what
				// the SOAP caller receives.
				return s_builder.CloseResponse(buffer);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveGetConfig", ex);
			}
		}

		/// <summary>
		/// Met à jour la configuration de l'archivage
		/// </summary>
		/// <param name="session_id">session admin</param>
		/// <param name="xml">le noeud xml de l'archivage</param>
		public void AdminArchiveSetConfig(string session_id, string xml)
		{
			// Reading, saving and rebooting are all inside this outer try, so an ArgumentException
			// from bad XML or a reboot failure both end up passed through ReportError.
			try
			{
				// Only an admin token can change archiving; a failed check throws before anything
				// is parsed or written.
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminArchiveSetConfig() by {token}");

				// Is there an archive manager ?
				var archive = this.Context.Archives;
				// Checked before the XML is even parsed, so a server without an archive manager
				// rejects the call without touching the configuration file.
				if (archive == null) throw new InvalidOperationException("Archives Manager is not enabled on this server.");

				// Analyze input XML data
				var doc = new XmlDocument();
				// A parse failure is rethrown as ArgumentException on "xml", keeping the parser's
				// message and the original exception as inner exception; an empty string lands
				// here too, since LoadXml throws on it.
				try
				{
					doc.LoadXml(xml);
				}
				catch (Exception ex)
				{
					throw new ArgumentException("Données xml invalides: " + ex.Message, nameof(xml), ex);
				}
				// The root must be named exactly "backup"; a document rooted at any other element
				// is rejected before the live node is changed.
				if (doc.DocumentElement.Name != "backup") throw new ArgumentException("root node 'backup' expected", nameof(xml));

				// Replace the config node
				var node = Context.GetConfigNode("backup", true).Node;
				// Only the children of the incoming root replace the children of the live node, so
				// attributes set on the incoming "backup" element are dropped and those already on
				// the live node stay.
				node.InnerXml = doc.DocumentElement.InnerXml;
				// Saved and audited before the reboot, so if the reboot below fails the new
				// configuration is already on disk and already audited.
				Renvolia.Configuration.Config.Save();
				Context.AuditConfigChanged("Archiving configuration changed", token);

				// Reboot it
				try
				{
					// Reboot runs last so the archive system restarts on the configuration just
					// written.
					archive.Reboot();
				}
				catch (Exception ex)
				{ // c'est une configuration après tout, il se peut très bien que l'on se plante :)
					// Wraps the reboot failure in a plain Exception whose message says the archive
					// system could not be restarted, followed by the inner message.
					throw new Exception("Impossible de rebooter le système d'archivage! " + ex.Message, ex);
				}
			}
			catch (Exception ex)
			{
				// Receives both the ArgumentException cases and the wrapped reboot failure, so all
				// of them reach the caller through ReportError.
				throw ReportError("AdminArchiveSetConfig", ex);
			}
		}

		#endregion

		#region Admin AbstractWatchdocInstance

		/// <summary>
		/// Recupère la liste de toutes les instances
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminInstanceList(string session_id)
		{
			try
			{
				// Listing instances needs an admin token for the TAKEAWAY product scope.
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				StringBuilder buffer = s_builder.OpenResponse();

				// clone the instances node, and security the passwords
				XmlNode instancesNode = Context.ConfigInstances.Node;
				// The "default" attribute takes the "default-instance" setting, falling back to an
				// empty string when it is unset.
				s_builder.Write(buffer, "<awd:instances", 1).WriteAttribute(buffer, "default", Context.ConfigInstances.GetString("default-instance", string.Empty)).WriteLine(buffer, ">", 1);
				// A deep clone is taken before translating, so the translated names and titles are
				// written into the copy and the live configuration node keeps its original text.
				instancesNode = instancesNode.CloneNode(true);
				// The XPath matches every instance-name and title element at any depth; each text
				// is replaced by its translation in the caller's culture.
				foreach (XmlNode node in instancesNode.SelectNodes("//instance-name|//title"))
					node.InnerText = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).Translate(node.InnerText);
				// The tool account gets the cloned node as is; any other account gets it passed
				// through GetDescendantsPasswordCensoredNode. Only InnerXml is written, so the
				// children end up inside the awd:instances element written above.
				s_builder.WriteLine(buffer, (token.Account == SystemAuthority.ToolAccount ? instancesNode : Context.SecureConfig.GetDescendantsPasswordCensoredNode(instancesNode)).InnerXml, 0);

				s_builder.WriteLine(buffer, "</awd:instances>", 1);

				// indicate the number of profiles used by the NetrixPod instances
				s_builder.WriteLine(buffer, "<awd:usage>", 1);
				// Counts how many physical queues use each non-empty NetPodProfileId. Example:
				// queues with profiles "A", "A", "B" and "" produce item id="A" count="2" then
				// id="B" count="1"; the empty one is skipped, and groups come out in order of
				// first appearance.
				foreach (var profile in
					Context.EnumPrinterQueues<PhysicalQueue>(false)
					.Select(q => q.NetPodProfileId)
						.Where(x => !string.IsNullOrEmpty(x))
						.GroupBy(x => x)
					)
				{
					// profile.Count() counts the group's members, which is the number of queues
					// sharing that profile id.
					s_builder.WriteLine(buffer, "<awd:item", 2).WriteAttribute(buffer, "id", profile.Key).WriteAttribute(buffer, "count", profile.Count()).WriteLine(buffer, "/>", 0);
				}
				s_builder.WriteLine(buffer, "</awd:usage>", 1);

				OutputRolesInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputSessionInfo(buffer, token);
				OutputLicenseInfo(buffer, true);

				// The directory list is written after the common blocks and before the reply is
				// closed.
				Directories.OutputListDirectoriesInfo(buffer, false);

				// Returns the closed document; an exception in any writer above skips this and
				// goes to ReportError.
				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceList", ex);
			}
		}

		/// <summary>
		/// Recupère la liste de toutes les instances et les destinations de scans
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminInstanceAndDestinationList(string session_id)
		{
			try
			{
				// Same admin check and TAKEAWAY scope as AdminInstanceList; the reply follows the
				// same layout with scan destinations and post-processors inserted before the usage
				// block.
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				StringBuilder buffer = s_builder.OpenResponse();

				// clone the instances node, and security the passwords
				XmlNode instancesNode = Context.ConfigInstances.Node;
				s_builder.Write(buffer, "<awd:instances", 1).WriteAttribute(buffer, "default", Context.ConfigInstances.GetString("default-instance", string.Empty)).WriteLine(buffer, ">", 1);
				// Cloned before translation for the same reason as in AdminInstanceList, so the
				// live instance names stay untranslated.
				instancesNode = instancesNode.CloneNode(true);
				foreach (XmlNode node in instancesNode.SelectNodes("//instance-name|//title"))
					node.InnerText = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).Translate(node.InnerText);
				// Tool account gets the raw clone, every other account the node returned by
				// GetDescendantsPasswordCensoredNode.
				s_builder.WriteLine(buffer, (token.Account == SystemAuthority.ToolAccount ? instancesNode : Context.SecureConfig.GetDescendantsPasswordCensoredNode(instancesNode)).InnerXml, 0);

				s_builder.WriteLine(buffer, "</awd:instances>", 1);

				// output the list of available destinations
				Scans.OutputListScanDestinationsInfo(buffer, null);

				s_builder.WriteLine(buffer, "<awd:scan-post-processors>", 1);
				// The post-processor manager writes its entries straight into the shared buffer,
				// inside the awd:scan-post-processors wrapper opened just above.
				Context.ScanPostProcessorManager.OutputPostProcessors(s_builder, buffer);
				s_builder.WriteLine(buffer, "</awd:scan-post-processors>", 1);

				// indicate the number of profiles used by the NetrixPod instances
				s_builder.WriteLine(buffer, "<awd:usage>", 1);
				// Same profile usage count as in AdminInstanceList: queues with an empty or null
				// profile id are left out, the rest are grouped by id.
				foreach (var profile in
					Context.EnumPrinterQueues<PhysicalQueue>(false)
					.Select(q => q.NetPodProfileId)
						.Where(x => !string.IsNullOrEmpty(x))
						.GroupBy(x => x)
					)
				{
					s_builder.WriteLine(buffer, "<awd:item", 2).WriteAttribute(buffer, "id", profile.Key).WriteAttribute(buffer, "count", profile.Count()).WriteLine(buffer, "/>", 0);
				}
				s_builder.WriteLine(buffer, "</awd:usage>", 1);

				OutputRolesInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputSessionInfo(buffer, token);
				OutputLicenseInfo(buffer, true);

				// Directories come last before CloseResponse, as in the plain instance list.
				Directories.OutputListDirectoriesInfo(buffer, false);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceAndDestinationList", ex);
			}
		}

		/// <summary>
		/// Spécifie l'instance par défaut du WebServer
		/// </summary>
		/// <param name="instance">instance</param>
		public void AdminInstanceSetDefault(string session_id, string instance)
		{
			// The public entry point only does the session check and hands the token to the
			// internal overload, which other code holding a token can call directly.
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				// Any exception from the overload has already gone through ReportError there and
				// is passed through ReportError again here.
				this.AdminInstanceSetDefault(token, instance);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceSetDefault," + instance, ex);
			}
		}

		/// <summary>
		/// Takes an already checked token, so it does no session check of its own; callers must
		/// have verified admin rights first.
		/// </summary>
		internal void AdminInstanceSetDefault(Renvolia.Authentication.Token token, string instance)
		{
			if (Sioux.IsInfo) Sioux.Info($"AdminInstanceSetDefault({instance}) by {token}");
			try
			{
				// The id must pass KTL.CheckIsValidXmlId before it is used to look up an instance.
				KTL.CheckIsValidXmlId(instance, null);

				// The indexer returns null for an unknown id, which is turned into an
				// ArgumentException on "instance" before anything is written.
				var i = Context.Instances[instance];
				if (i == null) throw new ArgumentException("The specified instance does not exist", nameof(instance));

				// Stores i.Id, the id reported by the instance that was found, rather than the
				// caller's raw string; the audit message below still quotes the caller's string.
				Context.ConfigInstances.SetString("default-instance", i.Id);
				// Saved before auditing, so the audit entry is only written once the new default
				// is on disk.
				Renvolia.Configuration.Config.Save();
				Context.AuditConfigChanged("Default web instance has been changed to '" + instance + "'", token);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceSetDefault," + instance, ex);
			}
		}

		/// <summary>
		/// Recupère les informations concernant un instance spécifiée
		/// </summary>
		/// <param name="instance">instance</param>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminInstanceGetInfo(string session_id, string instance)
		{
			// Builds the full editing context for one instance: its configuration, the queue,
			// pricing, filter and directory lists, and scan data when it is a WES instance.
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				// The id is validated as an XML id before the instance lookup; an invalid or
				// unknown id both end in an exception.
				KTL.CheckIsValidXmlId(instance, null);
				var inst = Context.Instances[instance];
				if (inst == null) throw new ArgumentException("The specified instance does not exist", nameof(instance));

				// The instance's live configuration node is the starting point; non-tool accounts
				// get the node returned by GetDescendantsPasswordCensoredNode instead.
				XmlNode instanceNode = inst.ConfigNode.Node;
				if (token.Account != SystemAuthority.ToolAccount)
					instanceNode = Context.SecureConfig.GetDescendantsPasswordCensoredNode(instanceNode);
				// This null check runs after the optional censoring, so it covers both an instance
				// without a configuration node and a null return from the censoring call.
				if (instanceNode == null)
					throw new InvalidOperationException("The specified instance is corrupted");

				var culture = token.Culture;

				// translate the instance name
				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(culture);

				// The instance node is written first, before all the lists that a client needs to
				// edit it.
				StringBuilder buffer = s_builder.OpenResponse();
				s_builder.WriteLine(buffer, instanceNode.OuterXml, 1);

				// En fonction du type d'instance exécuté on va modifier la structure XML 
				if (inst is WesInstance wes)
				{
					// scan profiles
					OutputScanProfiles(buffer, wes.Type.ToString(), culture, Context.ConfigGeneral);
					// scan destinations
					Scans.OutputListScanDestinationsInfo(buffer, culture);
					// scan post processors
					s_builder.WriteLine(buffer, "<awd:scanPostProcessors>", 1);
					// Scan profiles, destinations and post-processors are only written when the
					// instance is a WesInstance; other instance types skip this whole block.
					Context.ScanPostProcessorManager.OutputPostProcessors(s_builder, buffer);
					s_builder.WriteLine(buffer, "</awd:scanPostProcessors>", 1);
				}

				s_builder.WriteLine(buffer, "<awd:queues>", 1);
				// EnumPrinterQueues(false) lists the printer queues; each one is written through
				// Queues.OutputQueueInfo with the same flags and the caller's language pack.
				foreach (var queue in Context.EnumPrinterQueues(false))
				{
					Queues.OutputQueueInfo(buffer, queue, true, false, null, languagePack);
				}
				s_builder.WriteLine(buffer, "</awd:queues>", 1);

				// on précise si la WDLink exige l'authentification de l'utilisateur
				if (Context.ConfigGeneral.GetBoolean("has-auth-pin", false))
					s_builder.WriteTextNode(buffer, "has-auth-pin", "true", 0);

				// Queue groups, job pools, PMV codes, pricings and cost info follow the queue list
				// in this order; OutputCostInfo uses the instance held by the token, not the
				// instance being read.
				Queues.OutputQueueGroupsInfo(buffer, false, token, languagePack, null);
				// queue job pools
				Queues.OutputJobPoolsInfo(buffer, languagePack);
				// PMV
				OutputPmvCodesInfo(buffer, false, languagePack);
				OutputListPricingsInfo(buffer, false, false, languagePack);
				OutputCostInfo(buffer, token.Instance);

				// The list of every instance is added as well, after the requested instance and
				// its related lists.
				OutputListInstancesInfo(buffer, false, languagePack);
				Directories.OutputListDirectoriesInfo(buffer, false);

				// Ajout des device disponible pour le checkout
				var xmlNoeudDevices = Context.ConfigCheckout.SelectSingleNode("devices");
				// A missing "devices" node under the checkout configuration is logged at fatal
				// level, but the reply is still built without it instead of failing.
				if (xmlNoeudDevices == null)
				{
					Sioux.Fatal("ATTENTION: le fichier config.xml n'est pas à jour ! Il ne contient pas de noeuds /config/checkout/devices/device!");
				}
				else
				{
					s_builder.WriteLine(buffer, xmlNoeudDevices.OuterXml, 1);
				}

				// Filters, roles, server, license and data sources close the reply; no
				// OutputSessionInfo call appears in this method.
				Filters.OutputListFiltersInfo(buffer, false, true, false, false, false, languagePack);
				OutputRolesInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);
				DataSources.OutputListDataSourcesInfo(buffer, null);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceGetInfo," + instance, ex);
			}
		}

		/// <summary>
		/// Recupère les informations relatives a la création d'un nouvel instance
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminInstanceGetCreateInfo(string session_id, string instanceType)
		{
			// Returns the same kind of context as AdminInstanceGetInfo, but starts from a blank
			// instance so a client can fill in a new one.
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				StringBuilder buffer = s_builder.OpenResponse();
				// The blank instance is enabled and carries a lang-code of "AUTO"; nothing else is
				// preset.
				s_builder.WriteLine(buffer, "<instance enabled=\"true\">", 1);
				s_builder.WriteTextNode(buffer, "lang-code", "AUTO", 2);
				s_builder.WriteLine(buffer, "</instance>", 1);

				// scan profiles
				OutputScanProfiles(buffer, instanceType, token.Culture, Context.ConfigGeneral);
				// scan destinations
				Scans.OutputListScanDestinationsInfo(buffer, token.Culture);
				// scan post processors
				s_builder.WriteLine(buffer, "<awd:scanPostProcessors>", 1);
				Context.ScanPostProcessorManager.OutputPostProcessors(s_builder, buffer);
				s_builder.WriteLine(buffer, "</awd:scanPostProcessors>", 1);

				s_builder.WriteLine(buffer, "<awd:queues>", 1);
				// Lists every printer queue with the same OutputQueueInfo flags as
				// AdminInstanceGetInfo.
				foreach (var queue in Context.EnumPrinterQueues(false))
				{
					Queues.OutputQueueInfo(buffer, queue, true, false, null, languagePack);
				}
				s_builder.WriteLine(buffer, "</awd:queues>", 1);
				Queues.OutputQueueGroupsInfo(buffer, false, token, languagePack, null);
				// queue job pools
				Queues.OutputJobPoolsInfo(buffer, languagePack);
				OutputListInstancesInfo(buffer, false, languagePack);
				// PMV
				OutputPmvCodesInfo(buffer, false, languagePack);
				OutputListPricingsInfo(buffer, false, false, languagePack);
				Directories.OutputListDirectoriesInfo(buffer, false);

				// Ajout des device disponible pour le checkout
				var xmlNoeudDevices = Context.ConfigCheckout.SelectSingleNode("devices");
				// As in AdminInstanceGetInfo, a missing devices node only logs a fatal message and
				// the reply goes on without it.
				if (xmlNoeudDevices == null)
				{
					Sioux.Fatal("ATTENTION: le fichier config.xml n'est pas à jour ! Il ne contient pas de noeuds /config/checkout/devices/device!");
				}
				else
				{
					s_builder.WriteLine(buffer, xmlNoeudDevices.OuterXml, 1);
				}

				Filters.OutputListFiltersInfo(buffer, false, true, false, false, false, languagePack);
				OutputRolesInfo(buffer, token);
				// This reply includes the session block, which AdminInstanceGetInfo leaves out.
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);
				DataSources.OutputListDataSourcesInfo(buffer, null);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceGetCreateInfo", ex);
			}
		}

		/// <summary>
		/// Supprime une instance spécifié
		/// </summary>
		/// <param name="session_id">session admin</param>
		/// <param name="instance">instance</param>
		public void AdminInstanceDelete(string session_id, string instance)
		{
			try
			{
				// An admin token for TAKEAWAY is required before any instance is removed.
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				if (Sioux.IsInfo) Sioux.Info($"AdminInstanceDelete({instance}) by {token}");


				// The instance is removed by the instance manager first; if that throws, nothing
				// is saved or audited.
				Context.Instances.DeleteInstance(instance);
				// Save, audit and notification run in this order, so NotifyConfigChange is only
				// called once the file has been written and the deletion audited.
				Renvolia.Configuration.Config.Save();
				Context.AuditConfigChanged("Instance '" + instance + "' deleted", token);
				Context.Instances.NotifyConfigChange();
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceDelete," + instance, ex);
			}
		}

		/// <summary>
		/// Met a jours les informations d'un instance spécifié
		/// </summary>
		/// <param name="instance">instance</param>
		/// <param name="xml"></param>
		public void AdminInstanceUpdateInfo(string session_id, string instance, string xml)
		{
			try
			{
				// As with AdminInstanceSetDefault, the public overload only checks the session and
				// passes the token on.
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				this.AdminInstanceUpdateInfo(token, instance, xml);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceUpdateInfo," + instance, ex);
			}
		}

		/// <summary>
		/// Like the other internal overload, it expects a token that has already passed the admin
		/// check.
		/// </summary>
		internal void AdminInstanceUpdateInfo(Renvolia.Authentication.Token token, string instance, string xml)
		{
			if (Sioux.IsInfo) Sioux.Info($"AdminInstanceUpdateInfo(Instance[{instance}] by {token}");
			try
			{
				// The whole update, from reading the XML onward, is done by
				// Context.InstanceUpdateInfo; this method adds only logging and error reporting.
				this.Context.InstanceUpdateInfo(token, instance, xml);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceUpdateInfo," + instance, ex);
			}

		}

		#endregion

		#region Admin WatchdocPhoneController

		/// <summary>
		/// Marked Obsolete with error set to true, so any code compiled against it fails to build;
		/// a call reaching it at run time gets NotSupportedException. The same holds for every
		/// method in this region and in Admin Popups.
		/// </summary>
		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminWesPhoneGetCreateMailInfo(string sessionId)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		/// <summary>
		/// Envoie les mails n&eacute;cessaires aux WDPhone correspondant aux donn&eacute;es du csv
		/// </summary>
		/// <param name="csvString">le csv contenant les donn&eacute;es des WDPhone a g&eacute;n&eacute;rer, contient les mails et les destinations</param>
		/// <param name="wesPhoneId">L'id du WesPhone a utiliser comme base</param>
		/// <param name="message">le message a ins&eacute;rer dans le mail a envoyer</param>
		/// <param name="csvTarget">le nom donn&eacute; au fichier csv</param>
		/// <param name="sendReport">true pour avoir un report des erreurs de mail, false sinon</param>
		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminWesPhoneSendMails(int sessionId, string csvString, string specificMails, string csvTarget, string wesPhoneId, string message, bool sendReport, bool withCertificate, string certificateString, string certificateExtension)
		{
			// Throws at once, without checking the session or reading any of its parameters.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminWesPhoneSendMails(int sessionId, byte[] csvFile, string specificMails, string csvTarget, string wesPhoneId, string message, bool sendReport, bool withCertificate, byte[] certificateFile, string certificateExtension)
		{
			// The byte-array overload matches the string overload and throws the same
			// NotSupportedException without reading anything.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public byte[] AdminWesPhoneGetRecipientCsvExample(string sessionId)
		{
			// Throws NotSupportedException without checking the session.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Admin PostProcessor

		/// <summary>
		/// Returns an empty enabled scanPostProcessor element with the common blocks, used as the
		/// starting point for a new post-processor.
		/// </summary>
		public string AdminPostProcessorGetCreateInfo(string session_id)
		{
			try
			{
				// The token is needed for the roles and session blocks written below, beyond the
				// access check itself.
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				StringBuilder buffer = s_builder.OpenResponse();
				s_builder.WriteLine(buffer, "<scanPostProcessor enabled=\"true\">", 1);
				s_builder.WriteLine(buffer, "</scanPostProcessor>", 1);

				OutputRolesInfo(buffer, token);
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPostProcessorGetCreateInfo", ex);
			}
		}

		public string AdminPostProcessorGetInfo(string session_id, string id)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				// A null or empty config means the manager has no post-processor under that id.
				string config = this.Context.ScanPostProcessorManager.GetScanPostProcessorConfig(id);
				if (string.IsNullOrEmpty(config))
				{
					if (Sioux.IsInfo) Sioux.Info("Cannot return PostProcessorInfos, unable to find postProcessor[" + id + "], returning empty config");
					// Falls back to the blank create reply, so an unknown id gives an empty form
					// instead of an error; the call goes through the public method and checks the
					// session a second time.
					return this.AdminPostProcessorGetCreateInfo(session_id);
				}

				StringBuilder buffer = s_builder.OpenResponse();
				// The stored configuration text is written as is with Write, not WriteLine, and
				// the common blocks follow it.
				s_builder.Write(buffer, config, 0);

				OutputRolesInfo(buffer, token);
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPostProcessorGetCreateInfo", ex);
			}
		}

		public void AdminPostProcessorUpdateInfo(string session_id, string id, string xml)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				// Each call passes a fresh GUID string and both the local and UTC current times,
				// so even two updates with the same XML get different values.
				this.Context.ScanPostProcessorManager.AddOrUpdatePostProcessor(id, xml, null, 0, null, DateTime.Now, DateTime.UtcNow, System.Guid.NewGuid().ToString());
				// Listeners are notified right after the change; this method itself makes no
				// Config.Save or AuditConfigChanged call.
				this.Context.ScanPostProcessorManager.NotifyConfigChange();
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPostProcessorUpdateInfo", ex);
			}
		}

		public void AdminPostProcessorDelete(string session_id, string id)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				// Deleting goes through the manager and is followed by NotifyConfigChange, as for
				// an update.
				this.Context.ScanPostProcessorManager.DeleteScanPostProcessor(id);
				this.Context.ScanPostProcessorManager.NotifyConfigChange();
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPostProcessorDelete", ex);
			}
		}

		public void AdminPostProcessorDeletePostProcessor(string session_id, string id)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				// Makes the same two calls as AdminPostProcessorDelete; only the label passed to
				// ReportError differs.
				this.Context.ScanPostProcessorManager.DeleteScanPostProcessor(id);
				this.Context.ScanPostProcessorManager.NotifyConfigChange();
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPostProcessorDeletePostProcessor", ex);
			}
		}
		#endregion

		#region Admin FinishingTemplates

		/// <summary>
		/// Recupère la liste des templates
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminTemplateList(string session_id)
		{
			try
			{
				// The template list needs an admin token with the TAKEAWAY scope, like the
				// instance list.
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				StringBuilder buffer = s_builder.OpenResponse();

				// censor the passwords of the templates node
				XmlNode templatesNode = Context.ConfigFinishingTemplates.Node;
				s_builder.Write(buffer, "<awd:finishing-templates>", 1);
				// Tool account gets the live templates node; other accounts get the node returned
				// by GetDescendantsPasswordCensoredNode. Only InnerXml is written, inside the
				// awd:finishing-templates element.
				s_builder.WriteLine(buffer, (token.Account == SystemAuthority.ToolAccount
											? templatesNode
											: Context.SecureConfig.GetDescendantsPasswordCensoredNode(templatesNode)
										).InnerXml, 0);

				s_builder.WriteLine(buffer, "</awd:finishing-templates>", 1);

				// indicate the number of profiles used by the NetrixPod instances
				s_builder.WriteLine(buffer, "<awd:usage>", 1);
				// The same profile usage count as in the instance lists: non-empty NetPodProfileId
				// values of physical queues, grouped and counted.
				foreach (var profile in
					Context.EnumPrinterQueues<PhysicalQueue>(false)
					.Select(q => q.NetPodProfileId)
						.Where(x => !string.IsNullOrEmpty(x))
						.GroupBy(x => x)
					)
				{
					s_builder.WriteLine(buffer, "<awd:item", 2).WriteAttribute(buffer, "id", profile.Key).WriteAttribute(buffer, "count", profile.Count()).WriteLine(buffer, "/>", 0);
				}
				s_builder.WriteLine(buffer, "</awd:usage>", 1);

				OutputRolesInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputSessionInfo(buffer, token);
				OutputLicenseInfo(buffer, true);

				// Directories close the payload, as in the instance list.
				Directories.OutputListDirectoriesInfo(buffer, false);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceList", ex);
			}
		}

		/// <summary>
		/// Recupère les informations concernant un template spécifié
		/// </summary>
		/// <param name="templateId">id du template</param>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminTemplateGetInfo(string session_id, string templateId)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				// The id is validated as an XML id before the template lookup.
				KTL.CheckIsValidXmlId(templateId, null);
				// GetTemplate is called with false as its second argument; a null result becomes
				// an ArgumentException on templateId.
				FinishingTemplates.FinishingTemplateBase template = this.Context.FinishingTemplates.GetTemplate(templateId, false);
				if (template == null)
					throw new ArgumentException("The specified finishing-template does not exist", nameof(templateId));

				// The template's configuration node is written in full with OuterXml; no censoring
				// call is made on this path.
				XmlNode templateNode = template.ConfigNode.Node;
				if (templateNode == null)
					throw new InvalidOperationException("The specified instance is corrupted");

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				StringBuilder buffer = s_builder.OpenResponse();
				s_builder.WriteLine(buffer, templateNode.OuterXml, 1);

				// The template reply carries the queue list, queue groups, job pools and filters,
				// without the pricing, instance or data-source lists that the instance reply has.
				s_builder.WriteLine(buffer, "<awd:queues>", 1);
				foreach (var queue in Context.EnumPrinterQueues(false))
				{
					Queues.OutputQueueInfo(buffer, queue, true, false, null, languagePack);
				}
				s_builder.WriteLine(buffer, "</awd:queues>", 1);
				Queues.OutputQueueGroupsInfo(buffer, false, token, languagePack, null);
				// queue job pools
				Queues.OutputJobPoolsInfo(buffer, languagePack);
				Filters.OutputListFiltersInfo(buffer, false, true, false, false, false, languagePack);
				OutputRolesInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceGetInfo," + templateId, ex);
			}
		}

		/// <summary>
		/// Recupère les informations relatives a la création d'un nouveau template
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminTemplateGetCreateInfo(string session_id, string instanceType)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				StringBuilder buffer = s_builder.OpenResponse();
				// The new template skeleton is an empty finishing-template element with no
				// attributes.
				s_builder.WriteLine(buffer, "<finishing-template>", 1);
				s_builder.WriteLine(buffer, "</finishing-template>", 1);

				s_builder.WriteLine(buffer, "<awd:queues>", 1);
				foreach (var queue in Context.EnumPrinterQueues(false))
				{
					Queues.OutputQueueInfo(buffer, queue, true, false, null, languagePack);
				}
				s_builder.WriteLine(buffer, "</awd:queues>", 1);
				Queues.OutputQueueGroupsInfo(buffer, false, token, languagePack, null);
				// queue job pools
				Queues.OutputJobPoolsInfo(buffer, languagePack);
				// Existing templates are listed through OutputListFinishingTemplatesInfo with
				// false and a null third argument.
				OutputListFinishingTemplatesInfo(buffer, false, null);
				// PMV
				OutputPmvCodesInfo(buffer, false, languagePack);
				OutputListPricingsInfo(buffer, false, false, languagePack);
				Directories.OutputListDirectoriesInfo(buffer, false);

				// Ajout des device disponible pour le checkout
				XmlNode xmlNoeudDevices = this.Context.ConfigCheckout.SelectSingleNode("devices");
				// A missing checkout devices node is logged at fatal level and the reply is still
				// built without it.
				if (xmlNoeudDevices == null)
				{
					Sioux.Fatal("ATTENTION: le fichier config.xml n'est pas à jour ! Il ne contient pas de noeuds /config/checkout/devices/device!");
				}
				else
				{
					s_builder.WriteLine(buffer, xmlNoeudDevices.OuterXml, 1);
				}

				Filters.OutputListFiltersInfo(buffer, false, true, false, false, false, languagePack);
				OutputRolesInfo(buffer, token);
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);
				// Data sources are written last before the reply is closed, as in the instance
				// create reply.
				this.DataSources.OutputListDataSourcesInfo(buffer, null);

				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminInstanceGetCreateInfo", ex);
			}
		}

		/// <summary>
		/// Supprime un template spécifié
		/// </summary>
		/// <param name="session_id">session admin</param>
		/// <param name="templateId">id du template</param>
		public void AdminTemplateDelete(string session_id, string templateId)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (Sioux.IsInfo) Sioux.Info($"AdminTemplateDelete({templateId}) by {token}");


				// The template is removed first; if that throws, the save, audit and notification
				// below do not run.
				Context.FinishingTemplates.DeleteTemplate(templateId);
				Renvolia.Configuration.Config.Save();
				Context.AuditConfigChanged("FinishingTemplate '" + templateId + "' deleted", token);
				// The change notification is sent to the instance manager, after the save and
				// audit.
				Context.Instances.NotifyConfigChange();
			}
			catch (Exception ex)
			{
				throw ReportError("AdminTemplateDelete," + templateId, ex);
			}
		}

		/// <summary>
		/// Met à jour les informations d'un template spécifié
		/// </summary>
		/// <param name="templateId">id du template</param>
		/// <param name="xml">xml en entree contenant le noeud a ajouter </param>
		public void AdminTemplateUpdateInfo(string session_id, string templateId, string xml)
		{
			try
			{
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (Sioux.IsInfo) Sioux.Info($"AdminTemplateUpdateInfo({templateId}) by {token}");

				// Like the post-processor update, each call gets a fresh GUID and the current
				// local and UTC times; the trailing false is passed to AddOrUpdateTemplate as is.
				this.Context.FinishingTemplates.AddOrUpdateTemplate(templateId, xml, null, 0, null, DateTime.Now, DateTime.UtcNow, System.Guid.NewGuid().ToString(), false);
				// The audit is written only after AddOrUpdateTemplate returns, so a failed update
				// leaves no audit entry; no Config.Save call is made in this method.
				Context.AuditConfigChanged("Configuration of finisingTemplate '" + templateId + "' changed", token);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminTemplateUpdateInfo," + templateId, ex);
			}
		}
		#endregion

		#region Admin Popups
		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminPopupList(string session_id)
		{
			// Throws NotSupportedException without checking the session.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminPopupGetInfo(string session_id, string id)
		{
			// Throws NotSupportedException without reading the session or the id.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public void AdminPopupUpdateInfo(string session_id, string id, string xml)
		{
			// Throws NotSupportedException; the XML is never parsed.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public string AdminPopupGetCreateInfo(string session_id)
		{
			// Throws NotSupportedException without checking the session.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public void AdminPopupDelete(string session_id, string id)
		{
			// Throws NotSupportedException; nothing is deleted.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public void AdminPopupEnable(string session_id, string id)
		{
			// Throws NotSupportedException; nothing is enabled.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", error: true)]
		public void AdminPopupDisable(string session_id, string id)
		{
			// Throws NotSupportedException; nothing is disabled.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Admin Pricings

		/// <summary>
		/// Recupère la liste des tarifications
		/// </summary>
		/// <returns>le buffer contenant les données xml</returns>
		public string AdminPricingList(string session_id)
		{
			try
			{
				// Pricing uses the All product scope, like the archive methods, not TAKEAWAY.
				Renvolia.Authentication.Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				StringBuilder buffer = s_builder.OpenResponse();
				// The pricing list is written with both flags true, where the instance and
				// template replies pass false for both.
				OutputListPricingsInfo(buffer, true, true, languagePack);
				OutputRolesInfo(buffer, token);
				// Cost info is taken for the instance held by the token, the same way
				// AdminInstanceGetInfo does it.
				OutputCostInfo(buffer, token.Instance);
				OutputSessionInfo(buffer, token);
				OutputServerInfo(buffer, false);
				OutputLicenseInfo(buffer, false);

				// The closed document is returned; any writer failure above goes through
				// ReportError under "AdminPricingList".
				string res = s_builder.CloseResponse(buffer);
				return res;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminPricingList", ex);
			}
		}

		#endregion

	}

}
