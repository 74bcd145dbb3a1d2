/*
 * Reads the dynamic Method payload of a SOAP response and copies its SecuritySetting tree into a
 * new SecuritySetting object for the given open-platform version. Plain values are assigned
 * directly, each converted at run time from the dynamic value to the property's type. Enum-typed
 * values go through Parse with a second argument of the target enum type. The three LDAP lists
 * (authentication, card, PIN) are built by looping over the payload and keeping only entries with
 * a positive Id. Only the card list depends on openPlatformVersion.
 */
using System;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	public partial class OpenPlatformSoapMessageParser
	{

		public SecuritySetting GetSecuritySetting(SoapRequest getSecuritySettingRequest, string openPlatformVersion)
		{
			var resultMessage = getSecuritySettingRequest.ResultMessage;
			if (resultMessage == null)
			{
				// Without a result message there is nothing to read, so callers must handle a null
				// SecuritySetting.
				return null;
			}

			// Declared dynamic so each nested member below is resolved at run time against
			// whatever object the SOAP layer produced.
			dynamic data = resultMessage.Method;

			var securitySetting = new SecuritySetting();

			#region AuthenticationMode

			securitySetting.UserAuthenticationMode = Parse(data.SecuritySetting.UserAuthenticationMode, UserAuthenticationModes.Disable);
			securitySetting.PrintJob = Parse(data.SecuritySetting.UserAuthentication.PrintJob, PrintJobModes.Print);
			securitySetting.EnableGuestUser = data.SecuritySetting.UserAuthentication.EnableGuestUser;
			securitySetting.RoleBaseAccess = data.SecuritySetting.UserAuthentication.RoleBasedAccess.Enable;
			securitySetting.RoleBaseAccessLDAPServerIndex = data.SecuritySetting.UserAuthentication.RoleBasedAccess.LDAPServer;

			#endregion

			#region WindowsDomanAuthentication

			securitySetting.EnableNTDomainServerUsage = data.SecuritySetting.UserAuthentication.WindowsDomainAuthentication.EnableNTDomainServerUsage;
			securitySetting.WindowsDomainAuthenticationConnectionTimeout = data.SecuritySetting.UserAuthentication.WindowsDomainAuthentication.ConnectionTimeout;
			securitySetting.WindowsDomainAuthenticationPrimaryDomainID = data.SecuritySetting.UserAuthentication.WindowsDomainAuthentication.PrimaryDomainID;

			#endregion

			#region LdapServers

			// The list is created before looping, so it is never null, even when no server is
			// kept.
			securitySetting.LDAPAuthenticationServers = new System.Collections.Generic.List<LDAPServerSetting>();
			securitySetting.LDAPAuthenticationPrimaryLDAPServerID = data.SecuritySetting.UserAuthentication.LDAPAuthentication.PrimaryLDAPServerID;
			foreach (var ldapServer in data.SecuritySetting.UserAuthentication.LDAPAuthentication.LDAP)
			{
				var ldapServerInfo = new LDAPServerSetting()
				{
					Id = ldapServer.ID,
					ServerType = Parse(ldapServer.ServerType, LDAPServerTypes.WindowsServer),
					AttributeValue = ldapServer.AttributeType,
				};
				// Entries whose ID is zero or negative are dropped; for example, IDs 1, 0 and 2
				// give a list of two servers.
				if (ldapServerInfo.Id > 0)
					securitySetting.LDAPAuthenticationServers.Add(ldapServerInfo);
			}

			#endregion

			#region CardServer

			securitySetting.UserAuthenticationEnableUserInfoCreation = data.SecuritySetting.UserAuthentication.EnableUserInfoCreation;
			securitySetting.DepartmentAuthenticationEnable = data.SecuritySetting.EnableDepartmentAuthentication;
			securitySetting.EnableSingleSignOn = data.SecuritySetting.EnableSingleSignOn;

			securitySetting.CardAuthenticationEnableCardID = data.SecuritySetting.CardAuthentication.EnableCardID;
			securitySetting.CardAuthenticationEnableUserInfoCreation = data.SecuritySetting.CardAuthentication.EnableUserInfoCreation;
			securitySetting.CardAuthenticationPrimaryCardServerID = data.SecuritySetting.CardAuthentication.PrimaryCardServerID;

			// Unlike the other LDAP lists, the card entries take their Id from LDAPServerID and
			// always get ServerType WindowsServer instead of reading a type from the payload.
			securitySetting.CardAuthenticationServers = new System.Collections.Generic.List<CardLDAPServerSetting>();
			foreach (var cardLdapServer in data.SecuritySetting.CardAuthentication.LDAP)
			{
				CardLDAPServerSetting ldapServerInfo = null;
				// Versions are matched as exact strings: "2.3" and "2.4" build a V2 entry without
				// an attribute value, while "3.0" builds a V3 entry that also carries
				// CardIDAttributeType.
				if (string.Equals(openPlatformVersion, "2.3") || string.Equals(openPlatformVersion, "2.4"))
				{
					ldapServerInfo = new CardLDAPServerSettingV2()
					{
						Id = cardLdapServer.LDAPServerID,
						ServerType = LDAPServerTypes.WindowsServer
					};
				}
				else if (string.Equals(openPlatformVersion, "3.0"))
				{
					ldapServerInfo = new CardLDAPServerSettingV3
					{
						Id = cardLdapServer.LDAPServerID,
						ServerType = LDAPServerTypes.WindowsServer,
						AttributeValue = cardLdapServer.CardIDAttributeType
					};
				}
				// For any other version string, including null, ldapServerInfo stays null and the
				// entry is skipped, so the card server list stays empty.
				if ((ldapServerInfo != null) && (ldapServerInfo.Id > 0))
					securitySetting.CardAuthenticationServers.Add(ldapServerInfo);
			}

			#endregion

			#region PinAuthentication

			// The PIN mode is read from the PINAuthenticationMode value directly under
			// SecuritySetting, while its servers, primary ID and minimum length come from the
			// PINAuthentication node.
			securitySetting.PinAuthenticationMode = Parse(data.SecuritySetting.PINAuthenticationMode, PinAuthenticationModes.None);
			securitySetting.PinAuthenticationServers = new System.Collections.Generic.List<PinLDAPServerSetting>();
			securitySetting.PinAuthenticationPrimaryServerID = data.SecuritySetting.PINAuthentication.PrimaryPINServerID;
			securitySetting.PinAuthenticationMinimumPINLength = data.SecuritySetting.PINAuthentication.MinimumPINLength;
			foreach (var pinLdapServer in data.SecuritySetting.PINAuthentication.LDAP)
			{
				// PIN servers use the same positive-Id filter as the authentication servers, with
				// PINAttributeType as the attribute value.
				var pinLdapServerInfo = new PinLDAPServerSetting()
				{
					Id = pinLdapServer.ID,
					ServerType = Parse(pinLdapServer.ServerType, LDAPServerTypes.WindowsServer),
					AttributeValue = pinLdapServer.PINAttributeType,
				};
				if (pinLdapServerInfo.Id > 0)
					securitySetting.PinAuthenticationServers.Add(pinLdapServerInfo);
			}

			#endregion

			#region PWDHomeDirectory

			securitySetting.HomeDirectoryEnable = data.SecuritySetting.EnableHomeDirectory;
			securitySetting.HomeDirectoryPrimaryServerId = data.SecuritySetting.HomeDirectory.PrimaryHomeDirectoryServerID;
			// User and card authentication each get their own home-directory server type, both
			// parsed with AuthenticationServer as the second argument.
			securitySetting.HomeDirectoryServerTypeForUserAuth = Parse(data.SecuritySetting.HomeDirectory.ServerTypeForUserAuth, HomeDirectoryServerTypes.AuthenticationServer);
			securitySetting.HomeDirectoryServerTypeForCardAuth = Parse(data.SecuritySetting.HomeDirectory.ServerTypeForCardAuth, HomeDirectoryServerTypes.AuthenticationServer);

			#endregion

			return securitySetting;
		}

	}

}
