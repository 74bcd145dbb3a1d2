/*
 * Builds a snapshot of connection, branding and device settings for a WES OpenPlatform session by
 * reading the session handler, its context and its WES instance in one static factory call. SOAP
 * and web ports both come from the context's HTTP server endpoints, so they always get the same
 * values. Optional device settings fall back to defaults instead of failing.
 */
namespace Renvolia.WES.OpenPlatform
{
	using System;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Ldap.Server;
	using Renvolia.Threading.Tasks;
	using Renvolia.WES.OpenPlatform.SoapManagement;

	public class WesOpenPlatformConfiguration
	{
		public string QueueId { get; set; }
		public string Brand { get; set; }
		public bool IsMDS { get; set; }
		public string WesUiVersion { get; set; }
		public string ODCAVersion { get; set; }
		public string Culture { get; set; }
		public string ServerAddress { get; set; }
		public int LdapPort { get; set; }
		public bool LdapSSL { get; set; }
		public string LdapBindCN { get; set; }
		public string LdapBindPassword { get; set; }
		public int SoapPort { get; set; }
		public int SoapSslPort { get; set; }
		public bool SoapSSL { get; set; }
		public int WebPort { get; set; }
		public int WebSslPort { get; set; }
		public bool WebSSL { get; set; }

		public string AppName { get; set; }

		public HardKeys AttachedHardKey { get; set; }

		public int SessionTimeoutSec { get; set; }

		public string KeyboardAuthenticationMode { get; set; }

		public string RolesFilePath { get; set; }

		public EmailDestRestr EmailDestRestriction { get; set; }

		public static WesOpenPlatformConfiguration FromSessionHandler(OpenPlatformSessionHandler session)
		{
			Contract.NotNull(session, "session");
			var httpServerinfo = session.Context.HttpServer.EndPoints;
			int sslport = 0;
			int port = 0;
			bool ssl = false;
			// The last secure endpoint sets the SSL port and the last plain one sets the other
			// port. With no endpoints, both ports stay 0 and SSL stays false.
			foreach (var ep in httpServerinfo)
			{
				if (ep.Secure)
				{
					sslport = ep.PublicPort;
					ssl = true;
				}
				else
				{
					port = ep.PublicPort;
				}
			}
			// Only the language pack lookup uses the context's default culture as a fallback.
			// config.Culture below keeps session.Culture as is, even when it is null.
			string culture = session.Culture ?? session.Context.DefaultCultureCode;
			var langPack = OpenPlatformInstaller.GetLangPack(culture);
			WesOpenPlatformConfiguration config;
			{
				config = new WesOpenPlatformConfiguration();
				config.QueueId = session.QueueId;
				// Brand depends only on the runtime subtype of the handler. Any handler other than
				// the Toshiba one is reported as "Oki".
				config.Brand = session is OpenPlatformSessionHandlerToshiba ? "Toshiba" : "Oki";
				config.IsMDS = session.IsMDSMode;
				config.WesUiVersion = session.WesInstance.UiVersion;
				config.ODCAVersion = session.IsMDSMode ? "3.0" : "2.4";
				config.Culture = session.Culture;
				config.ServerAddress = session.WesInstance.ServerAddress;
				config.LdapPort = session.Context.ConfigDsp.GetInt("ldap/server-port", DspLdapServerConfig.DefaultPort);
				config.LdapSSL = false;
				config.LdapBindCN = session.OpenPlatformDevice.LdapBindCN;
				config.LdapBindPassword = session.OpenPlatformDevice.LdapBindPassword;
				config.SoapPort = port;
				config.SoapSslPort = sslport;
				config.SoapSSL = ssl;
				config.WebPort = port;
				config.WebSslPort = sslport;
				// Web SSL turns on with any secure endpoint. It also turns on when keyboard
				// authentication is enabled and the mode equals "LOGINPWD" exactly,
				// case-sensitive, even if no secure endpoint exists.
				config.WebSSL = ssl || (session.WesInstance.AuthKeybEnabled && string.Equals(session.WesInstance.KeyboardMode, "LOGINPWD"));
				// "My Prints" is used when there is no language pack or when the message is
				// missing.
				config.AppName = langPack?.GetMessage("common/myprints" + Renvolia.Oem.Wes.OpenPlatform.AppName) ?? "My Prints";
				//these are not mandatory, optional read, do not early fail;
				config.AttachedHardKey = session.OpenPlatformDevice.CurrentHardKey ?? (HardKeys)7;
				config.SessionTimeoutSec = session.WesInstance.ConfigNode.GetInt("device/sessiontimeout", 45);
				config.KeyboardAuthenticationMode = session.WesInstance.KeyboardMode;
				// The stored integer is cast straight to the enum. When the key is absent,
				// EmailDestRestrTo is used.
				config.EmailDestRestriction = (EmailDestRestr)session.WesInstance.ConfigNode.GetInt("device/email-dest-restrict", (int)EmailDestRestr.EmailDestRestrTo);
				// When the roles file is not configured, the path stays null.
				config.RolesFilePath = session.WesInstance.ConfigNode.GetString("device/roles-file", null);
			}

			return config;
		}
	}
}
