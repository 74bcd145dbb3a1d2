/*
 * Builds device configuration for an install and sends it to a device: an application-environment
 * entry pointing the device browser at the web UI, LDAP-based security settings, a roles file, the
 * web server certificate, and a home-screen icon and button. The steps that return ActionResult
 * talk to the device through SendSoapCommand or ImportCertificateAsync and turn the reply into a
 * result named after the step, with Failure or Warn plus the device error message when the reply
 * failed or faulted. Security settings and roles each have a set and a remove step, and roles can
 * be read back and compared. The home-screen steps first query the device and only push what is
 * missing. GetInstallEnvironmentSettings sends nothing and only builds or updates a settings
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security;
using Renvolia.Tools;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform
{
	public partial class OpenPlatformInstaller
	{

		/// <summary>
		/// When currEnvSettings is given, that same instance is changed in place and returned, so
		/// the caller's object is modified. Otherwise a new settings object is built.
		/// </summary>
		private ApplicationEnvironmentSetting GetInstallEnvironmentSettings(string serverAddress, int port, bool ssl, string queueId, string appName, HardKeys hardKey, bool isMds, string wesUIVersion, out string errMsg, ApplicationEnvironmentSetting currEnvSettings = null)
		{
			// The V3 UI routes on a deviceId value and the older UI on queueId; the anonymous
			// object's property name becomes the route key, so both carry the same queueId value.
			var url = wesUIVersion == "V3" ? OpenPlatformHelper.MvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb30", new { deviceId = queueId }) : OpenPlatformHelper.MvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb20", new { queueId });
			// homePage is the absolute URL used both as the environment home page and as the
			// address of the new URL-list entry.
			var homePage = KTL.FormatHttpUrl(serverAddress, ssl, port, url);

			// errMsg is only set when the list is full; every other path leaves it null.
			errMsg = null;

			ApplicationEnvironmentSetting envSettings;
			HashSet<string> trustedSetServerList;

			// A new object starts with history on and an empty URL list and trusted list.
			// ProxyPacEnable is only set here, so reused settings keep their own value.
			if (currEnvSettings == null)
			{
				envSettings = new ApplicationEnvironmentSetting
				{
					HomePage = homePage,
					EnableEWBHistory = true,
					ProxyPacEnable = false, //There's no need to enable now
					URLList = new List<ApplicationNameAddress>(),
				};
				// The HashSet removes duplicates when the server root URL is added to an existing
				// trusted list.
				trustedSetServerList = new HashSet<string>();
			}
			else
			{
				currEnvSettings.HomePage = homePage;

				// The URL list must exist before the id scan and the Add at the end of the method.
				if (!currEnvSettings.HaveURLList)
				{
					currEnvSettings.URLList = new List<ApplicationNameAddress>();
				}

				// An existing trusted list is copied into a set, or an empty set is used when
				// there is none.
				trustedSetServerList = currEnvSettings.TrustedServerList?.ToHashSet() ?? new HashSet<string>();
				envSettings = currEnvSettings;
				envSettings.EnableEWBHistory = true;
			}

			// if the device is configured to support MDS, sets the bootup URL at login
			if (isMds)
			{
				// BootupURL is only written when isMds is true. Reused settings otherwise keep
				// whatever bootup URL they already had.
				envSettings.BootupURL = KTL.FormatHttpUrl(serverAddress, ssl, port, wesUIVersion == "V3" ? OpenPlatformHelper.MvcApp.GenerateActionUrl("Login", "OpenPlatformWeb30", new { deviceId = queueId }) : OpenPlatformHelper.MvcApp.GenerateActionUrl("Login", "OpenPlatformWeb20", new { queueId }));
			}

			// Add WD site to whitelist
			trustedSetServerList.Add(KTL.FormatHttpUrl(serverAddress, ssl, port, null));
			// The whole trusted list is replaced with the set's contents, so list order is not
			// kept.
			envSettings.TrustedServerList = trustedSetServerList.ToList();

			// lastId ends as the last id of the unbroken run 1, 2, 3… in the sorted list. Ids
			// 1,2,4 give 2, so the new entry gets 3. An empty list, or a list whose lowest id is
			// 2, gives 0 and the new entry gets 1.
			var lastId = 0;

			foreach (var name in envSettings.URLList.OrderBy(name => name.Id))
			{
				if (name.Id != lastId + 1)
					break;
				lastId = name.Id;
			}

			// With ids 1 to 15 all present, errMsg is set, but the entry is still appended with id
			// 16 and the settings are returned.
			if (lastId == 15)
			{
				errMsg = "Cannot install, too many application already installed";
			}

			envSettings.URLList.Add(new ApplicationNameAddress
			{
				Id = 1 + lastId,
				Name = appName,
				Address = homePage,
				HardKey = hardKey
			});

			return envSettings;
		}

		/// <summary>
		/// The three default arguments are passed through to SoapMessageParser unchanged. Both a
		/// failed and a faulted reply give Failure with the device error message.
		/// </summary>
		private async Task<ActionResult> SetEnergySaveSettings(OpenPlatformDevice dev, WesLogger logger, int sessionTimeout, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			// call the dev and retrieve the information
			var osr = await SoapMessageParser.SetEnergySaveSettings(dev, logger, sessionTimeout, default, default, default, ct);

			if (osr.HasFailed || osr.HasFaulted)
			{
				return new ActionResult
				{
					MessageKey = osr.Error?.Message,
					Name = "Set energy save",
					Status = ActionStatus.Failure
				};
			}

			return new ActionResult
			{
				Name = "Set energy save",
				Status = ActionStatus.Success
			};
		}

		/// <summary>
		/// Cancellation is checked once before the settings are built; after that only the SOAP
		/// call and the delay observe the token.
		/// </summary>
		private async Task<ActionResult> SetSecuritySettings(OpenPlatformDevice dev, WesLogger logger, string version, int wdDirectoryId, string keyboardAuthMode, EmailDestRestr? emailDestRestr, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			// call the dev and retrieve the information
			var securitySettings = GetInstallSecuritySettings(version, wdDirectoryId, keyboardAuthMode, emailDestRest: emailDestRestr);
			// The settings come from GetInstallSecuritySettings with the card attribute kept,
			// since noCardAttrValue is left at false.
			var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetSecuritySetting(t, securitySettings), ct);

			var success = true;
			string message = null;

			// The error "message may not be processed" is not an error ...
			// Got the fault ?
			if (r.ResultFault != null || r.HasFailed)
			{
				// Code -1 is treated as success after a 500 ms pause, and that delay can throw if
				// ct is cancelled. Any other failure or fault code gives Failure with the error
				// message.
				if (r.Code == -1)
				{
					// wait 500ms
					await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
				}
				else
				{
					success = false;
					message = r.Error?.Message;
				}
			}

			return new ActionResult
			{
				MessageKey = message,
				Status = success ? ActionStatus.Success : ActionStatus.Failure,
				Name = "Set security settings"
			};
		}

		/// <summary>
		/// Undoes SetSecuritySettings by sending the same setting shape with authentication
		/// disabled, empty server lists and zero server ids. The result is also named "Set security
		/// settings".
		/// </summary>
		private async Task<ActionResult> RemoveSecuritySettings(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			// Every field the install settings set is given an explicit value here, so none of the
			// install values can stay on the device.
			var securitySettings = new SecuritySetting
			{
				UserAuthenticationMode = UserAuthenticationModes.Disable,
				PrintJob = PrintJobModes.Print,
				EnableGuestUser = true,
				RoleBaseAccess = false,//Enable role-based access control by LDAP server settings
				RoleBaseAccessLDAPServerIndex = 0,
				EnableNTDomainServerUsage = false,
				WindowsDomainAuthenticationConnectionTimeout = 30,
				WindowsDomainAuthenticationPrimaryDomainID = 0,
				LDAPAuthenticationPrimaryLDAPServerID = 0,
				LDAPAuthenticationServers = [],
				UserAuthenticationEnableUserInfoCreation = true,
				DepartmentAuthenticationEnable = false,
				EMailAuthenticationMode = EMailAuthenticationModes.Disable,
				EnableSingleSignOn = false,
				CardAuthenticationEnableCardID = false,
				CardAuthenticationServers = [],
				CardAuthenticationEnableUserInfoCreation = false,
				CardAuthenticationPrimaryCardServerID = 0,
				PinAuthenticationMode = PinAuthenticationModes.None,
				PinAuthenticationServers = [],
				PinAuthenticationPrimaryServerID = 0,
				PinAuthenticationMinimumPINLength = 1,
				HomeDirectoryEnable = false,
				HomeDirectoryServerTypeForUserAuth = HomeDirectoryServerTypes.AuthenticationServer,
				HomeDirectoryServerTypeForCardAuth = HomeDirectoryServerTypes.AuthenticationServer,
				HomeDirectoryPrimaryServerId = 0
			};

			// call the dev and retrieve the information
			var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetSecuritySetting(t, securitySettings), ct);

			// Got the fault ?
			return new ActionResult
			{
				MessageKey = r.Error?.Message,
				Name = "Set security settings",
				Status = r.HasFailed || r.HasFaulted ? ActionStatus.Failure : ActionStatus.Success
			};
		}

		/// <summary>
		/// Builds the install settings. All server lists hold one entry with Id 1, which matches
		/// the primary-server ids and RoleBaseAccessLDAPServerIndex, all set to 1.
		/// </summary>
		private SecuritySetting GetInstallSecuritySettings(string openPlatformVersion, int wdDirectoryId, string keyboardAuthMode, bool noCardAttrValue = false, EmailDestRestr? emailDestRest = default)
		{
			// With noCardAttrValue true, the card server is sent with a null AttributeValue
			// instead of the fixed attribute name.
			CardLDAPServerSetting cardLDAPServerSetting = new CardLDAPServerSettingV3
			{
				Id = 1,
				ServerType = LDAPServerTypes.WindowsServer,
				AttributeValue = noCardAttrValue ? null : "eBMUserCard"
			};

			EmailAddressAuthenticationSettings emailAddAuthSets = null;
			// Email address settings are only attached when IsSDK4 is true; otherwise the property
			// stays null. They use the wdDirectoryId directory as an OtherServer LDAP entry, and
			// no restriction when emailDestRest is null.
			if (IsSDK4)
			{
				emailAddAuthSets = new EmailAddressAuthenticationSettings
				{
					DomainName = "bad.firmware",
					EmailAddressRestrictions = emailDestRest ?? EmailDestRestr.EmailDestRestrNo,
					FromAddressEditable = false,
					FromAddressGetMethod = FromAddressGetMethods.LDAPUserName,
					FromNameGetMethod = FromNameGetMethod.SearchLDAP,
					LDAPServer = new LDAPServerSetting { Id = wdDirectoryId, ServerType = LDAPServerTypes.OtherServer }
				};
			}

			// PinAuthenticationMode uses the LDAP server only when keyboardAuthMode equals "PUK"
			// exactly (ordinal, case-sensitive); any other value, null included, gives None.
			var securitySettings = new SecuritySetting
			{
				// Soap MSG id : "0103" (2.6.0), "0102" (3.3.3)
				UserAuthenticationMode = UserAuthenticationModes.LDAPAuthentication,
				// Soap MSG id : "0104" (2.6.0), "0103" (3.3.3)
				PrintJob = PrintJobModes.Print,
				// Soap MSG id : "0105" (2.6.0), "0104" (3.3.3)
				EnableGuestUser = true,
				// Soap MSG id : "0107" (2.6.0), "0106" (3.3.3)
				RoleBaseAccess = true,//Enable role-based access control by LDAP server settings
				// Soap MSG id : "0108" (2.6.0), "0107" (3.3.3)
				RoleBaseAccessLDAPServerIndex = 1,
				// Soap MSG id : "0111" (2.6.0), "0110" (3.3.3)
				EnableNTDomainServerUsage = false,
				// Soap MSG id : "0112" (2.6.0), "0202" (3.3.3)
				WindowsDomainAuthenticationConnectionTimeout = 30,
				// Soap MSG id : "0113" (2.6.0), "0203" (3.3.3)
				WindowsDomainAuthenticationPrimaryDomainID = 0,
				// Soap MSG id : "0114" (2.6.0), "0301" (3.3.3)
				LDAPAuthenticationPrimaryLDAPServerID = 1,
				LDAPAuthenticationServers = [
					new LDAPServerSetting
					{
						Id = 1,
						ServerType = LDAPServerTypes.WindowsServer,
					}
				],
				// Soap MSG id : "0125" (2.6.0), "0303" (3.3.3)
				UserAuthenticationEnableUserInfoCreation = true,
				// Soap MSG id : "0128" (2.6.0), "0402" (3.3.3)
				DepartmentAuthenticationEnable = false,
				// Soap MSG id : "0129" (2.6.0), "0403" (3.3.3)
				EMailAuthenticationMode = EMailAuthenticationModes.Disable,
				// Soap MSG id : "0140" (2.6.0), "0601" (3.3.3)
				EnableSingleSignOn = false,
				// Soap MSG id : "0142" (2.6.0), "0602" (3.3.3)
				CardAuthenticationEnableCardID = true,
				CardAuthenticationServers = [cardLDAPServerSetting],
				// Soap MSG id : "0150" (2.6.0), "0604" (3.3.3)
				CardAuthenticationEnableUserInfoCreation = false,
				// Soap MSG id : "0152" (2.6.0), "0605" (3.3.3)
				CardAuthenticationPrimaryCardServerID = 1,
				// Soap MSG id : "0155" (2.6.0), "0701" (3.3.3)
				PinAuthenticationMode = keyboardAuthMode == "PUK" ? PinAuthenticationModes.LdapServer : PinAuthenticationModes.None,
				PinAuthenticationServers = [
					new PinLDAPServerSetting
					{
						Id = 1,
						ServerType = LDAPServerTypes.WindowsServer,
						AttributeValue = "eBMUserPin"
					}
				],
				// Soap MSG id : "0157" (2.6.0), "0703" (3.3.3)
				PinAuthenticationPrimaryServerID = 1,
				// Soap MSG id : "0158" (2.6.0), "0704" (3.3.3)
				PinAuthenticationMinimumPINLength = 1,
				// Soap MSG id : "0160" (2.6.0), "0502" (3.3.3)
				HomeDirectoryEnable = false,
				// Directory service to get home directory information in the use authentication
				// Soap MSG id : "0161" (2.6.0), "0503" (3.3.3)
				HomeDirectoryServerTypeForUserAuth = HomeDirectoryServerTypes.AuthenticationServer,
				// Directory service to get home directory information in the card authentication
				// Soap MSG id : "0162" (2.6.0), "0504" (3.3.3)
				HomeDirectoryServerTypeForCardAuth = HomeDirectoryServerTypes.AuthenticationServer,
				// Soap MSG id : "0163" (2.6.0), "0505" (3.3.3)
				HomeDirectoryPrimaryServerId = 1,

				EmailAddressAuthenticationSettings = emailAddAuthSets
			};

			return securitySettings;
		}

		/// <summary>
		/// A missing certificate is not checked here: GetWebCertificate then returns a null id and
		/// an empty byte array, and both are passed to the device as they are.
		/// </summary>
		private async Task<ActionResult> ImportCertificate(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			var (certId, digest) = GetWebCertificate();

			var r = await dev.ImportCertificateAsync(logger, certId, digest, ct);

			// A null reply counts as failure. In that case the message concatenation yields " : "
			// because the null parts become empty strings.
			bool success = r != null && !r.HasFailed && !r.HasFaulted;

			return new ActionResult
			{
				Name = "ImportCertificate",
				Status = success ? ActionStatus.Success : ActionStatus.Failure,
				MessageKey = success ? null : r?.ResultFault?.FaultCode + " : " + r?.ResultFault?.ReasonText
			};
		}

		/// <summary>
		/// Reads the web server certificate id from the "dsp" config, finds the matching
		/// certificate node, and returns its DER-encoded public certificate. Each missing piece,
		/// and any exception, logs a warning and returns a null id with an empty array.
		/// </summary>
		private (string Id, byte[] RawData) GetWebCertificate()
		{
			var webConfig = Context.GetConfigNode("dsp", true);
			var certId = webConfig.GetString("web/ssl-certificate", null);

			if (string.IsNullOrEmpty(certId))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Cannot retrieve web server's certificate, id is null in config...");
				}
				return (null, Array.Empty<byte>());
			}

			// The id is placed directly inside the XPath attribute test, so it must not contain a
			// double quote.
			var certNode = Context.GetConfigNode("certificates", true).SelectSingleNode("certificate[@id=\"" + certId + "\"]");

			if (certNode == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Cannot retrieve web server's certificate, cert node is null in config...");
				}
				return (null, Array.Empty<byte>());
			}

			// The node's "key" attribute is used as the password for the base64 certificate data
			// in the node text.
			var certKey = KTL.GetAttribute(certNode, "key", null);

			if (string.IsNullOrEmpty(certKey))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Cannot retrieve web server's certificate, cert key is null in config...");
				}
				return (null, Array.Empty<byte>());
			}

			var certData = certNode.InnerText;

			try
			{
				var rawData = Convert.FromBase64String(certData);

				var cert = new X509Certificate2(rawData, certKey);

				// Exporting as X509ContentType.Cert yields only the public certificate, so the
				// private key never leaves this method.
				return (certId, cert.Export(X509ContentType.Cert));
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Error while exporting web certificate...", ex);
				}
			}

			return (null, Array.Empty<byte>());
		}

		/// <summary>
		/// The roles file on the device is overwritten, not merged, with rolesContent under the
		/// LDAP_ROLES_FILENAME name.
		/// </summary>
		private async Task<ActionResult> SetRoles(OpenPlatformDevice device, WesLogger logger, byte[] rolesContent, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			// call the dev and retrieve the information
			var r = await device.SendSoapCommand(logger, (osmb, t) => osmb.ImportRoleInfoFile(t, LDAP_ROLES_FILENAME, rolesContent, ImportMethodNameTypes.Overwrite), ct);

			if (r.HasFailed || r.HasFaulted)
			{
				return new ActionResult
				{
					Name = "Set Roles",
					MessageKey = r.Error?.Message,
					Status = ActionStatus.Failure
				};
			}

			return new ActionResult
			{
				Name = "Set Roles",
				Status = ActionStatus.Success
			};
		}

		private async Task<ActionResult> RemoveRoles(OpenPlatformDevice device, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			// An empty RoleSetting document written with Overwrite replaces every role on the
			// device.
			var rolesContent = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" ?><RoleSetting />");

			// call the dev and retrieve the information
			var r = await device.SendSoapCommand(logger, (osmb, t) => osmb.ImportRoleInfoFile(t, LDAP_ROLES_FILENAME, rolesContent, ImportMethodNameTypes.Overwrite), ct);

			if (r.HasFailed || r.HasFaulted)
			{
				return new ActionResult
				{
					Name = "Remove Roles",
					MessageKey = r.Error?.Message,
					Status = ActionStatus.Failure
				};
			}

			return new ActionResult
			{
				Name = "Remove Roles",
				Status = ActionStatus.Success
			};
		}

		/// <summary>
		/// Reads the roles file back and compares it with rolesContent, ignoring case, with no XML
		/// normalisation. Any difference in whitespace or attribute order therefore counts as
		/// invalid.
		/// </summary>
		private async Task<ActionResult> CheckRoles(OpenPlatformDevice device, WesLogger logger, string rolesContent, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			var sbDevRoleRetrieved = await RetrieveDeviceRoles(device, logger, ct);

			// RetrieveDeviceRoles returns an empty string when the export has no usable section,
			// so an empty expected rolesContent would pass that check.
			if (!string.Equals(sbDevRoleRetrieved, rolesContent, StringComparison.InvariantCultureIgnoreCase))
			{
				return new ActionResult
				{
					MessageKey = "Invalid roles file",
					Name = "Check roles",
					Status = ActionStatus.Failure
				};
			}

			return new ActionResult
			{
				Name = "Check roles",
				Status = ActionStatus.Success
			};
		}

		/// <summary>
		/// Returns the text of one section of the multipart export reply, or an empty string when
		/// the reply is not multipart or has too few sections.
		/// </summary>
		private async Task<string> RetrieveDeviceRoles(OpenPlatformDevice device, WesLogger logger, CancellationToken ct)
		{
			// call the dev and retrieve the information
			var r = await device.SendSoapCommand(logger, (osmb, t) => osmb.ExportRoleInfoFile(t), ct);

			if (!r.IsMultipartMessage)
			{
				return string.Empty;
			}

			// When MultipartMessage is null, the lifted comparison is false and execution goes on.
			// The null-conditional calls below then give a null keyFile, which returns an empty
			// string.
			if (r.MultipartMessage?.Count < 2)
			{
				return string.Empty;
			}

			// At least two sections must exist before the content id of section 1 is asked for;
			// that id then selects the section text.
			var keyFile = r.MultipartMessage?.GetSectionContentId(1);

			if (string.IsNullOrEmpty(keyFile))
			{
				return string.Empty;
			}

			return r.MultipartMessage?.GetSectionText(keyFile);
		}

		/// <summary>
		/// Uploads the icon only when GetIcon returns 0. A missing file or a failed upload gives
		/// Warn, not Failure, unlike DeleteHomeScreenFile.
		/// </summary>
		private async Task<ActionResult> ImportHomeScreenFile(OpenPlatformDevice dev, WesLogger logger, string appName, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNull(appName, nameof(appName));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			var icone = await this.GetIcon(dev, logger, appName, ct);

			// Si il n'y a pas d'icone dans la liste on push le png
			if (icone == 0)
			{
				// The redist folder comes from the device's "web/redist" config, "./redist/" by
				// default, and is combined with the fixed icon file name before path mapping.
				var pathIcone = PathEnv.MapPath(Path.Combine(dev.Context.ConfigDsp.GetString("web/redist", "./redist/"), "TakeAwayIconW-Toshiba4.png"));

				if (!File.Exists(pathIcone))
					return new ActionResult { Status = ActionStatus.Warn, MessageKey = "File not found: " + pathIcone, Name = "import home screen file" };

				// The device expects the image as base64 text, not raw bytes.
				var data = Convert.ToBase64String(File.ReadAllBytes(pathIcone));

				var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.ImportHomeScreenFile(appName, data, t), ct);

				if (r.HasFailed || r.HasFaulted)
				{
					return new ActionResult { MessageKey = r.Error?.Message, Status = ActionStatus.Warn, Name = "import home screen file" };
				}
			}

			return new ActionResult { Status = ActionStatus.Success, Name = "import home screen file" };
		}

		/// <summary>
		/// The icon id is passed unchanged to the device. A failed or faulted reply gives Failure
		/// with the device error message.
		/// </summary>
		private async Task<ActionResult> DeleteHomeScreenFile(OpenPlatformDevice dev, WesLogger logger, string iconeId, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNull(iconeId, nameof(iconeId));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.DeleteHomeScreenFile(iconeId, t), ct);

			if (r.HasFailed || r.HasFaulted)
			{
				return new ActionResult { MessageKey = r.Error?.Message, Status = ActionStatus.Failure, Name = "delete home screen file" };
			}

			return new ActionResult { Status = ActionStatus.Success, Name = "delete home screen file" };
		}

		/// <summary>
		/// Adds a home button only when no existing button's Name1 equals appName, so repeating the
		/// install leaves the button list unchanged.
		/// </summary>
		private async Task<ActionResult> AddButtonHome(OpenPlatformDevice dev, WesLogger logger, string QueueId, string appName, string serverAddress, int port, bool ssl, CancellationToken ct)
		{
			var methodNode = await GetButtonRequest(dev, logger, ct);

			// A null node means the GetHomeButton reply had no result message.
			if (methodNode == null)
			{
				return new ActionResult { MessageKey = "No home button list returned by device", Status = ActionStatus.Warn, Name = "add button home" };
			}

			if (!VerifButtonId(methodNode, appName))
			{
				// The new button id is one more than the id read from the last listed button.
				var buttonId = GetButtonId(methodNode);

				// The button URL always uses the OpenPlatformWeb20 "Choice" action with a QueueId
				// route value, whatever the UI version.
				var url = KTL.FormatHttpUrl(serverAddress, ssl, port, OpenPlatformHelper.MvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb20", new { QueueId }));

				// This is a second round trip, which fetches the home-screen file list again to
				// find the icon id for appName.
				var iconeId = await GetIcon(dev, logger, appName, ct);

				// The device takes the button and icon ids as strings, so the integers are
				// converted by concatenating them with an empty string.
				var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetHomeButton("" + buttonId, url, "" + iconeId, appName, t), ct);

				if (r.HasFailed || r.HasFaulted)
				{
					return new ActionResult { MessageKey = r.Error?.Message, Status = ActionStatus.Warn, Name = "add button home" };
				}
			}

			return new ActionResult { Status = ActionStatus.Success, Name = "add button home" };
		}

		private async Task<XmlNode> GetButtonRequest(OpenPlatformDevice device, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			var r = await device.SendSoapCommand(logger, (osmb, t) => osmb.GetHomeButton(t), ct);

			// Returns null when the reply carries no result message; callers treat null as "no
			// list".
			return r.ResultMessage?.MethodNode;
		}

		/// <summary>
		/// Each child of the method node is one button; the match on its Name1 text is exact and
		/// case-sensitive.
		/// </summary>
		private bool VerifButtonId(XmlNode methodNode, string appName)
		{
			Contract.NotNull(methodNode, nameof(methodNode));

			// Name1 is in the device-configuration XML namespace, so XPath needs this prefix
			// mapping or nothing would match.
			var nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("deviceConfig", "http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceConfiguration");

			return methodNode.ChildNodes.Cast<XmlNode>()
										.Select(node => node.SelectSingleNode("deviceConfig:Name1", nsm)).Any(selectSingleNode => selectSingleNode != null && selectSingleNode.InnerText == appName);
		}

		private int GetButtonId(XmlNode methodNode)
		{
			Contract.NotNull(methodNode, nameof(methodNode));

			// Takes the last button's first child as the highest id and adds 1, so "7" gives 8.
			// Non-numeric text throws, and an empty list gives 1.
			return Convert.ToInt32(methodNode.LastChild?.FirstChild?.InnerText) + 1;
		}

		/// <summary>
		/// Fetches the device's home-screen file list and hands it to GetIconId with appName.
		/// ImportHomeScreenFile reads a result of 0 as no icon.
		/// </summary>
		public async Task<int> GetIcon(OpenPlatformDevice dev, WesLogger logger, string appName, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNull(appName, nameof(appName));

			var methodNode = await GetIconRequest(dev, logger, ct);

			return GetIconId(methodNode, appName);
		}

		/// <summary>
		/// Cancellation is checked only before the request is sent. Returns the method node of the
		/// reply, or null when the reply has no result message.
		/// </summary>
		private async Task<XmlNode> GetIconRequest(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			if (ct.IsCancellationRequested)
			{
				ct.ThrowIfCancellationRequested();
			}

			var r = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetHomeScreenFileList(t), ct);

			return r.ResultMessage?.MethodNode;
		}
	}
}
