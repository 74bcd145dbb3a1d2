using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Licensing;
using Renvolia.Logging;
using Renvolia.Monitoring;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Spooling;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.DSP.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Watchdoc.Wes;
using Exception = System.Exception;
using EventLog = System.Diagnostics.EventLog;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>Crystal interface for Auto Watchdoc</summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Pseudo-Session (admin)...

		/// <summary>Retourne la configuration générale du logiciel</summary>
		/// <param name="session_id"></param>
		/// <returns></returns>
		/// <remarks>Retourne l'ensemble des options configurables par l'assistant</remarks>
		public string AdminWizardGetConfig([NotNull] string session_id)
		{
			try
			{
				// vérification des droits
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminWizardGetConfig() by {token}");
				}

				// envoi des données
				var builder = s_builder.OpenResponse(null);
				s_builder.WriteLine(builder, "<wizard>", 0);

				var configServer = Context.ConfigServer.Node;
				if (configServer != null) s_builder.WriteLine(builder, configServer.OuterXml, 1);

				var configDefaultGroup = Context.ConfigQueueGroups.SelectSingleNode("group[@id='default']");
				if (configDefaultGroup != null) s_builder.WriteLine(builder, configDefaultGroup.OuterXml, 1);

				s_builder.WriteLine(builder, "</wizard>", 0);

				// config "sécurisée"
				var configGeneral = Context.ConfigGeneral.Node;
				if (configGeneral != null)
				{
					var sanitizedConfig = token.Account == SystemAuthority.ToolAccount
						? configGeneral
						: Context.SecureConfig.GetDescendantsPasswordCensoredNode(configGeneral);
					s_builder.WriteLine(builder, sanitizedConfig.OuterXml, 1);
				}

				//était utilisé par le login pour v2.2
				OutputRolesInfo(builder, token);
				OutputSessionInfo(builder, token);
				OutputServerInfo(builder, false);
				OutputInstanceInfo(builder, token.Instance, token.Culture);
				OutputLicenseInfo(builder, false);

				var result = s_builder.CloseResponse(builder);

				return result;
			}
			catch (Exception x)
			{
				throw ReportError("AdminWizardGetConfig", x);
			}
		}

		/// <summary>Met à jour la configuration général du logiciel</summary>
		/// <param name="session_id"></param>
		/// <param name="xml"></param>
		public void AdminWizardSetConfig([NotNull] string session_id, [NotNull] string xml)
		{
			try
			{
				// vérification des droits
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminWizardSetConfig() by {token}");
				}

				// parsage du node
				var dummy = new XmlDocument();
				try
				{
					dummy.LoadXml(xml);
				}
				catch (Exception x)
				{
					throw new ArgumentException("Invalid XML data: " + x.Message, "xml", x);
				}
				if (dummy.DocumentElement!.Name != "wizard")
					throw new ArgumentException("root node 'wizard' expected", "xml");

				foreach (XmlNode node in dummy.SelectNodes("/wizard/*"))
				{
					XmlNode configNode;

					switch (node.Name)
					{
					case "server":
					{
						configNode = Context.ConfigServer.Node;
						configNode.InnerXml = node.InnerXml;
						Context.Server.Update();
						Context.AuditConfigChanged("config/server has been changed", token);
						break;
					}
					case "group":
					{
						// on ne gère plus que le default ...
						configNode = Context.ConfigQueueGroups.SelectSingleNode("group[@id='default']");
						if (configNode == null)
						{
							configNode = Context.ConfigQueueGroups.CreateNode("group");
							configNode.SetAttribute("id", "default");
						}
						configNode.InnerXml = node.InnerXml;
						Context.AuditConfigChanged("config/queue-groups/group[@id='default'] has been changed", token);

						break;
					}
					case "autoconfig":
					{
						// autoconfiguration des groupes
						DoAutoconfig(session_id, node, "MEDIUMCRYPTO");
						break;
					}
					default:
					{
						throw new ArgumentException("Unknown child node '" + node.Name + "' !", "xml");
					}
					}

				}

				Config.SaveLater();
			}
			catch (Exception x)
			{
				throw ReportError("AdminWizardSetConfig", x);
			}
		}

		/// <summary>Déclare les types de bases d'utilisateurs</summary>
		/// <param name="session_id">Id de la Session</param>
		/// <param name="xml">Description Xml des annuaires</param>
		/// <remarks>
		/// Seuls les annuaires qui n'existent pas encore sont créés.
		/// </remarks>
		public void AdminWizardDeclareDirectories([NotNull] string session_id, [NotNull] string xml)
		{
			try
			{
				// vérification des droits
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminWizardDeclareDirectories() by {token}");
				}

				// parsage du node
				var dummy = new XmlDocument();
				try
				{
					dummy.LoadXml(xml);
				}
				catch (Exception x)
				{
					throw new ArgumentException("Invalid XML data: " + x.Message, "xml", x);
				}
				if (dummy.DocumentElement!.Name != "wizard")
					throw new ArgumentException("root node 'wizard' expected", "xml");

				bool saveConfig = false;
				string dirID = string.Empty;
				foreach (XmlNode node in dummy.SelectNodes("/wizard/*"))
				{
					switch (node.Name)
					{
					case "directory":
					{
						dirID = node.GetAttribute("id", null);
						if (dirID is not {Length: > 0})
						{
							if (Sioux.IsInfo)
							{
								Sioux.Info("Could not retrieve id from directory node in AdminWizardDeclareDirectories...");
							}
							continue;
						}

						var dir = Context.Directories.GetDirectory(dirID, false);
						if (dir == null)
						{

							Context.Directories.Create(token, dirID, node.OuterXml);

							saveConfig = true;
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("There already exists a directory with the id '" + dirID + "'");
							}
						}
						break;
					}
					case "autoconfig":
					{
						//activer les wizard sur les meta.
						// *1* dans le cas des guests
						var createdGuest = false;
						if (node.GetTagBool("guests", false))
						{
							//vérifier qu'il n'y a pas déjà un gueststest
							if (Context.Directories.GetDirectory("GUESTS", false) == null && Context.Directories.GetDirectory("META", false) == null)
							{
								try
								{
									Context.GuestsAutoConfig(token);
									createdGuest = true;
									saveConfig = true;
								}
								catch (Exception x)
								{
									if (Sioux.IsError)
										Sioux.Error("Guests auto configuration failed", x);
								}
							}
							else
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning("There already exists a directory with the id 'GUESTS' or 'META'");
								}
							}
						}

						string wesActivationMode = "WEAK";
						// *2*Si la config en dehors de "guests" nous dit Wes, on construit un PPDExtractor par défaut.
						if (node.GetTagBool("wes", false) && !string.IsNullOrEmpty(dirID))
						{
							try
							{
								Context.WesAutoConfig(token, createdGuest, dirID, wesActivationMode);
							}
							catch (Exception x)
							{
								if (Sioux.IsError)
									Sioux.Error("Wes auto configuration failed", x);
							}
						}

						// *3* puis on applique la gestion des locations
						if (node.GetTagBool("location", false))
						{
							try
							{
								Context.LocationsAutoConfig();
							}
							catch (Exception x)
							{
								if (Sioux.IsError)
									Sioux.Error("Location auto configuration failed : " + x.Message);
							}
						}
						break;
					}
					default:
					{
						throw new ArgumentException("Unknown child node '" + node.Name + "' !", "xml");
					}
					}
				}

				if (saveConfig) Config.SaveLater();

			}
			catch (Exception x)
			{
				throw ReportError("AdminWizardDeclareDirectories", x);
			}
		}

		/// <summary>Définit le niveau de trace du service</summary>
		/// <param name="session_id"></param>
		/// <param name="traceLevel"></param>
		public void AdminServiceSetTraceLevel([CanBeNull] string session_id, int traceLevel)
		{
			try
			{
				// vérification des droits
				var token = !string.IsNullOrEmpty(session_id) ? this.CheckSecurityIsAdmin(session_id, CrystalProducts.All) : null;

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServiceSetTraceLevel({traceLevel}) by {(token == null ? "Anonymous" : token.ToString())}");
				}

				if (traceLevel is < -1 or > 6)
				{
					throw new ArgumentOutOfRangeException(nameof(traceLevel), traceLevel, "traceLevel is out of range [-1..6]");
				}
				// sinon, on met à jour le niveau de Sioux...
				SiouxLog.TraceLevel = (SiouxLevel) traceLevel;

				Context.AuditConfigChanged($"Trace level set to {traceLevel}", token);
			}
			catch (Exception x)
			{
				throw ReportError("AdminServiceSetTraceLevel," + traceLevel, x);
			}
		}

		/// <summary>Vérifie la licence passée en argument et si elle est OK, met à jour les informations de licence en cours de validité sur le serveur</summary>
		/// <param name="session_id"></param>
		/// <param name="certificate"></param>
		/// <returns>le code d'erreur</returns>
		public string AdminServerCheckAndUpdateLicenseCertificate([NotNull] string session_id, [NotNull] string certificate)
		{
			string mode = "wlk";
			try
			{
				// vérification des droits
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"AdminServerCheckAndUpdateLicenseCertificate({(certificate == null ? "<null>" : certificate.Length > 64 ? certificate.Substring(0, 64) + "..." : certificate)}) by {token}");
				}

				// Si la license commence par un "{", on sait que c'est un JSON et donc une licence mwlk
				WatchdocLicense license = null;
				try
				{
					if (certificate.Length > 0 && certificate.TrimStart()[0] == '{')
						mode = "mwlk";
					license = this.Context.GetLicense(mode, certificate);
				}
				catch (Exception ex)
				{
					throw new ArgumentException("Unable to validate the license: " + ex.Message);
				}
				if (!license.IsValid)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning(license.FriendlyText + ".\r\nOriginal License Certificate:\r\n" + (certificate?.Length > 1000 ? certificate.Substring(0, 1000) + "..." : certificate));
					}
					return $"ERROR: {license.ErrorCode}";
				}

				// Store the previous name and serial in order to transfer print jobs counts from the old license.
				var previousName = Context.ClientName;
				var previousLicenseKey = Context.LicenseKey;
				var previousSerial = Context.LicenseSerial;
				var previousFamily = Context.License.FamilyCode;

				// mémorisation des infos
				Context.LicenseKey = license.Serialize();
				Context.ClientName = license.ClientName;
				Context.LicenseSerial = license.SerialNumber;

				Context.License = license;

				Context.ConfigGeneral.SetDate("license/updated", DateTime.Now);

				// if we change client and thus serial, we need to store the previous one name and serial in the config file
				if (!string.IsNullOrEmpty(previousName) && !string.IsNullOrEmpty(previousSerial) && (!string.Equals(license.ClientName, previousName, StringComparison.OrdinalIgnoreCase) || !string.Equals(license.SerialNumber, previousSerial, StringComparison.Ordinal) || previousFamily != license.FamilyCode))
				{
					Context.ConfigGeneral.SetString("license/previous-name", previousName);
					Context.ConfigGeneral.SetString("license/previous-serial", previousSerial);
					Context.ConfigGeneral.SetEnum("license/previous-family", previousFamily);
				}

				if (previousFamily != license.FamilyCode)
				{
					// Le mode va être modifé, on met à jour le format des noeuds queue-group
					ChangeGroupsMode(license.FamilyCode, false);
				}

				// Save server oem
				Context.ConfigGeneral.SetString("oem", Oem.NullableCode ?? "");
				Config.Save();

				// re-inits AWD en fonction de la license
				Context.WmlInit();

				Context.AuditConfigChanged("Server license has been changed to '" + license.ClientName + "'/'" + license.SerialNumber + "'", token);

				if (Sioux.IsInfo)
				{
					Sioux.Info(license.FriendlyText);
				}

				//new license -> updating the printer queues
				Context.RescanPrinterQueues();

				//Telemetry actions
				if (Context.Telemetry == null)
				{//we didn't finish the login procedure
					if (Context.License.IsTelemetryEnabled)
					{
						//it means we need to have a process for this server! (Telemetry is now enabled)
						TaskHelpers.AwaitCompletion(Context.StartTelemetryIfPossibleAsync(CancellationToken.None));
					}
				}
				else
				{
					if (!Context.License.IsTelemetryEnabled)
					{
						// Telemetry has been disabled
						TaskHelpers.AwaitCompletion(Context.StartTelemetryIfPossibleAsync(CancellationToken.None));
					}
				}

				// Changement de codes
				if (previousFamily != license.FamilyCode)
				{
					if (previousFamily is WatchdocFamilyCode.SENTINEL or WatchdocFamilyCode.TAKEAWAY)
						return "OKWIZARD";
				}

				return "OK";
			}
			catch (Exception ex)
			{
				throw ReportError("AdminServerCheckAndUpdateLicenseCertificate," + "...", ex);
			}
		}


		internal void ChangeGroupsMode(WatchdocFamilyCode code, bool saveConfigNow)
		{
			QueueType queueType = QueueType.Embedded;
			switch (code)
			{
			case WatchdocFamilyCode.SENTINEL:
			case WatchdocFamilyCode.TAKEAWAY:
				if (code == WatchdocFamilyCode.SENTINEL) queueType = QueueType.MonoUser;
				string modeValue = queueType.ToString().ToUpperInvariant();
				foreach (PrinterQueueGroup queueGroup in Context.EnumPrinterGroups())
				{
					ConfigNode node = queueGroup.ConfigNode;
					node.SetString("queue-type", modeValue);
					queueGroup.SetConfig(node.OuterXml, null, queueGroup.ItemVersion + 1L, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString(), true);
				}

				if (saveConfigNow) Config.Save();
				break;
			}
		}

		/// <summary>Output the some general information about the server and license currently loaded</summary>
		[DebuggerStepThrough]
		internal void OutputLicenseInfo(StringBuilder sb, bool detailedUsage = false)
		{
			var license = Context.License;
			if (license == null) return;

			var xml = s_builder;
			xml.WriteLine(sb, "<awd:licence>", 1);

			xml.WriteTextNode(sb, "is-valid", license.IsValid, 2);
			xml.WriteTextNode(sb, "status", license.StatusCode.ToString(), 2);
			xml.WriteTextNode(sb, "family", license.FamilyCode.ToString(), 2);
			xml.WriteTextNode(sb, "client", license.ClientName, 2);
			xml.WriteTextNode(sb, "reseller", license.ResellerName, 2);
			xml.WriteTextNode(sb, "version", license.ProductVersion, 2);
			xml.WriteTextNode(sb, "queues", license.QueueCount.ToLegacyValue(), 2);
			xml.WriteTextNode(sb, "remotes", license.RemoteCount.ToLegacyValue(), 2);
			xml.WriteTextNode(sb, "netpods", license.NetPodCount.ToLegacyValue(), 2);
			xml.WriteTextNode(sb, "users", license.UserCount.ToLegacyValue(), 2);
			xml.WriteTextNode(sb, "creation", license.CreationDate, 2);
			if (license.WillExpire)
			{
				if (license.IsExpired)
				{
					xml.WriteTextNode(sb, "is-expired", true, 2);
				}
				else
				{
					xml.WriteTextNode(sb, "expires-soon", license.WillExpireSoon, 2);
				}
				xml.WriteTextNode(sb, "expiration", license.ExpirationDate, 2);
			}
			if ((license.UpgradeEndDate != null) && (license.UpgradeEndDate != DateTime.MinValue))
			{
				xml.WriteTextNode(sb, "upgrades", license.UpgradeEndDate.Value, 2);
				xml.WriteTextNode(sb, "upgrades-expires-soon", license.UpgradesExpireSoon, 2);
				xml.WriteTextNode(sb, "upgrades-expired", !license.IsUnderUpgrades, 2);
			}
			xml.WriteTextNode(sb, "oem", license.OemCode, 2); // can be "" when 'NULL'!
			xml.WriteTextNode(sb, "ppd-allowed", license.GetCounter("WesPC").IsNonZero, 2);
			xml.WriteTextNode(sb, "serial", license.SerialNumber, 2);
			xml.WriteTextNode(sb, "key", license.ServerKey, 2);
			string error = license.ErrorMessage;
			if (!string.IsNullOrEmpty(error))
			{
				xml.WriteTextNode(sb, "error", error, 2);
			}
			if (license.IsDemoVersion)
			{
				xml.WriteTextNode(sb, "is-demo", true, 2);
			}
			if (license.IsExperimentalFeaturesEnabled)
			{
				xml.WriteTextNode(sb, "is-experimental", true);
			}

			xml.WriteTextNode(sb, "fir-used", Context.JobQueueCount, 2);
			xml.WriteTextNode(sb, "fil-used", Context.RemoteQueueCount, 2);

			xml.Write(sb, "<counters", 2);
			foreach (var entry in license.GetCounters())
			{
				xml.WriteAttribute(sb, entry.Key, entry.Value.ToLegacyValue());
			}
			xml.WriteLine(sb, "/>");

			if (detailedUsage)
			{
				var usage = license.UsageManager;
				xml.Write(sb, "<usage>", 2);
				foreach (var entry in license.GetCounters())
				{
					xml.Write(sb, "<meter", 2);
					xml.WriteAttribute(sb, "type", entry.Key);
					xml.WriteAttribute(sb, "inuse", usage.InUse(entry.Key));
					xml.WriteAttribute(sb, "remaining", usage.Remaining(entry.Key));
					xml.WriteAttribute(sb, "total", usage.Counter(entry.Key));
					xml.WriteLine(sb, "/>");
				}
				xml.WriteLine(sb, "</usage>", 0);
			}
			xml.Write(sb, "<variables", 2);
			foreach (var entry in license.GetVariables())
			{
				xml.WriteAttribute(sb, entry.Key, entry.Value);
			}
			xml.WriteLine(sb, "/>");
			xml.Write(sb, "<features", 2);
			foreach (var entry in license.GetFeatures())
			{
				xml.WriteAttribute(sb, entry.Key, entry.Value);
			}
			xml.WriteLine(sb, "/>");

			xml.WriteLine(sb, "</awd:licence>", 1);
		}

		#endregion
	}
}
