/*
 * Builds one SOAP request object for each device operation, for two device families that share one
 * service layout but use different namespace URIs. Each public method calls CreateSoapCommand to
 * get a fresh message builder, then writes its body with paired Begin/Open and End calls and
 * returns the command for the caller to send. That builder already carries the preset's namespace
 * declarations, a SoapAction and, when a session token is given, a sessionHeader. The login
 * methods run without a token, while the other calls put the caller's token in the header. Static
 * TryParse overloads turn response strings back into enum values without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using System.Linq;
using Renvolia.WES.Models;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>
	/// The constructor is private, so the two static presets below are the only instances. Building
	/// a command never changes the preset, because each call gets its own SoapMessageBuilder from
	/// CreateSoapCommand and the instance properties are get-only.
	/// </summary>
	public class OpenPlatformSoapMessageBuilder
	{
		/// <summary>
		/// Brand label set once by the constructor; no method in this class reads it.
		/// </summary>
		public string Brand { get; }
		/// <summary>
		/// Static readonly fields are initialised in textual order, but the namespace list read
		/// here is a const compiled in as a literal. It is therefore available even though it is
		/// declared further down. If those consts became static readonly fields, this constructor
		/// would receive null.
		/// </summary>
		public static readonly OpenPlatformSoapMessageBuilder ToshibaV1 = new OpenPlatformSoapMessageBuilder(
			brand: "Toshiba",
			namespaceBase: "http://www.toshibatec.co.jp/e-STUDIO",
			allNamespaces: ToshibaV1AllNamespaces,
			openPlatformSoapAPIVersion: 1
		);
		/// <summary>
		/// Second preset: the same API version and the same prefix set, with only the URI roots
		/// changed. Every command method below therefore produces the same element structure for
		/// either preset.
		/// </summary>
		public static readonly OpenPlatformSoapMessageBuilder OkiV1 = new OpenPlatformSoapMessageBuilder(
			brand: "Oki",
			namespaceBase: "http://www.okiprintingsolutions.com/type_tt/schemas/v1",
			allNamespaces: OkiV1AllNamespaces,
			openPlatformSoapAPIVersion: 1
		);

		/// <summary>
		/// Holds the same value as the namespaceBase literal passed to the preset above. The preset
		/// does not read this const, so editing one leaves the other unchanged.
		/// </summary>
		public const string ToshibaV1NamespaceBase = "http://www.toshibatec.co.jp/e-STUDIO";
		/// <summary>
		/// Handed to every message through CustomNamespaces. It binds the prefixes that the body
		/// and header code writes, such as common, userAuthentication, eventService, deviceRecord,
		/// deviceConfiguration, deviceControl, deviceInfo, deviceStatus, userService,
		/// workflowService and xop. A prefix used by a command method but missing from this list
		/// would leave that element unbound.
		/// </summary>
		public const string ToshibaV1AllNamespaces = @"xmlns:wsa=""http://schemas.xmlsoap.org/ws/2004/08/addressing"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"" xmlns:c14n=""http://www.w3.org/2001/10/xml-exc-c14n#"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"" xmlns:xop=""http://www.w3.org/2004/08/xop/include"" xmlns:xmime4=""http://www.w3.org/2004/11/xmlmime"" xmlns:connectorService=""http://www.toshibatec.co.jp/e-STUDIO/ConnectorService"" xmlns:applicationService=""http://www.toshibatec.co.jp/e-STUDIO/ApplicationService"" xmlns:jobService=""http://www.toshibatec.co.jp/e-STUDIO/JobService"" xmlns:common=""http://www.toshibatec.co.jp/e-STUDIO/Common"" xmlns:documentService=""http://www.toshibatec.co.jp/e-STUDIO/DocumentService"" xmlns:eventNotificationService=""http://www.toshibatec.co.jp/e-STUDIO/EventNotificationService"" xmlns:eventService=""http://www.toshibatec.co.jp/e-STUDIO/EventService"" xmlns:stg2=""http://www.toshibatec.co.jp/e-STUDIO/OutputManagementService"" xmlns:userService=""http://www.toshibatec.co.jp/e-STUDIO/UserService"" xmlns:workflowService=""http://www.toshibatec.co.jp/e-STUDIO/WorkflowService"" xmlns:log=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceRecord/Log"" xmlns:counter=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceRecord/Counter"" xmlns:exception=""http://www.toshibatec.co.jp/e-STUDIO/Common/Exception"" xmlns:deviceService=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService"" xmlns:deviceConfiguration=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceConfiguration"" xmlns:deviceMaintenance=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceControl/Maintenance"" xmlns:deviceControl=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceControl"" xmlns:powerControl=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceControl/PowerControl"" xmlns:deviceInfo=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceInfo"" xmlns:deviceRecord=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceRecord"" xmlns:deviceStatus=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceStatus"" xmlns:deviceUtility=""http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceUtility"" xmlns:userAuthentication=""http://www.toshibatec.co.jp/e-STUDIO/UserService/UserAuthentication""";

		/// <summary>
		/// Base for the second preset; like the first base, the preset initialiser passes its own
		/// literal instead of reading this const.
		/// </summary>
		public const string OkiV1NamespaceBase = "http://www.okiprintingsolutions.com/type_tt/schemas/v1";
		/// <summary>
		/// Declares the same prefixes, in the same order, as the first list, with each URI rooted
		/// at the second base. Prefixed element names in the command methods therefore resolve for
		/// either preset.
		/// </summary>
		public const string OkiV1AllNamespaces = @"xmlns:wsa=""http://schemas.xmlsoap.org/ws/2004/08/addressing"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"" xmlns:c14n=""http://www.w3.org/2001/10/xml-exc-c14n#"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"" xmlns:xop=""http://www.w3.org/2004/08/xop/include"" xmlns:xmime4=""http://www.w3.org/2004/11/xmlmime"" xmlns:connectorService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/ConnectorService"" xmlns:applicationService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/ApplicationService"" xmlns:jobService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/JobService"" xmlns:common=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/Common"" xmlns:documentService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DocumentService"" xmlns:eventNotificationService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventNotificationService"" xmlns:eventService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService"" xmlns:stg2=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/OutputManagementService"" xmlns:userService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/UserService"" xmlns:workflowService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/WorkflowService"" xmlns:log=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceRecord/Log"" xmlns:counter=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceRecord/Counter"" xmlns:exception=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/Common/Exception"" xmlns:deviceService=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService"" xmlns:deviceConfiguration=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceConfiguration"" xmlns:deviceMaintenance=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceControl/Maintenance"" xmlns:deviceControl=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceControl"" xmlns:powerControl=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceControl/PowerControl"" xmlns:deviceInfo=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceInfo"" xmlns:deviceRecord=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceRecord"" xmlns:deviceStatus=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceStatus"" xmlns:deviceUtility=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/DeviceService/DeviceUtility"" xmlns:userAuthentication=""http://www.okiprintingsolutions.com/type_tt/schemas/v1/UserService/UserAuthentication""";

		/// <summary>
		/// Locale codes accepted for the panel language, mostly language_REGION with an underscore.
		/// The comparer is ordinal, so lookups are case-sensitive. FormatCulture normalises case
		/// before its exact lookup, and its fallback scan compares prefixes without regard to case.
		/// </summary>
		private static readonly HashSet<string> PermittedLocales = new HashSet<string>(StringComparer.Ordinal)
		{
			"aa_DJ", "aa_ER", "aa_ET", "af_ZA", "am_ET",
			"an_ES", "ar_AE", "ar_BH", "ar_DZ", "ar_EG",
			"ar_IN", "ar_IQ", "ar_JO", "ar_KW", "ar_LB",
			"ar_LY", "ar_MA", "ar_OM", "ar_QA", "ar_SA",
			"ar_SD", "ar_SY", "ar_TN", "ar_YE", "ast_ES",
			"be_BY", "ber_DZ", "ber_MA", "bg_BG", "bn_BD",
			"bn_IN", "br_FR", "bs_BA", "byn_ER", "ca_AD",
			"ca_ES", "ca_FR", "ca_IT", "crh_UA", "csb_PL",
			"cs_CZ", "cy_GB", "da_DK", "de_AT", "de_BE",
			"de_CH", "de_DE", "de_LU", "dz_BT", "el_CY",
			"el_GR", "en_AU", "en_BW", "en_CA", "en_DK",
			"en_GB", "en_HK", "en_IE", "en_IN", "en_NG",
			"en_NZ", "en_PH", "en_SG", "en_US", "en_ZA",
			"en_ZW", "es_AR", "es_BO", "es_CL", "es_CO",
			"es_CR", "es_DO", "es_EC", "es_ES", "es_GT",
			"es_HN", "es_MX", "es_NI", "es_PA", "es_PE",
			"es_PR", "es_PY", "es_SV", "es_US", "es_UY",
			"es_VE", "et_EE", "eu_ES", "fa_IR", "fi_FI",
			"fil_PH", "fo_FO", "fr_BE", "fr_CA", "fr_CH",
			"fr_FR", "fr_LU", "fur_IT", "fy_DE", "fy_NL",
			"ga_IE", "gd_GB", "gez_ER", "gez_ET", "gl_ES",
			"gu_IN", "gv_GB", "ha_NG", "he_IL", "hi_IN",
			"hr_HR", "hsb_DE", "hu_HU", "hy_AM", "id_ID",
			"ig_NG", "ik_CA", "is_IS", "it_CH", "it_IT",
			"iu_CA", "iw_IL", "ja_JP", "ka_GE", "kk_KZ",
			"kl_GL", "km_KH", "kn_IN", "ko_KR", "ku_TR",
			"kw_GB", "ky_KG", "lg_UG", "li_BE", "li_NL",
			"lo_LA", "lt_LT", "lv_LV", "mai_IN", "mg_MG",
			"mi_NZ", "mk_MK", "ml_IN", "mn_MN", "mr_IN",
			"ms_MY", "mt_MT", "nb_NO", "nds_DE", "nds_NL",
			"ne_NP", "nl_BE", "nl_NL", "nn_NO", "no_NO",
			"nr_ZA", "nso_ZA", "oc_FR", "om_ET", "om_KE",
			"or_IN", "pa_IN", "pap_AN", "pa_PK", "pl_PL",
			"pt_BR", "pt_PT", "ro_RO", "ru_RU", "ru_UA",
			"rw_RW", "sa_IN", "sc_IT", "se_NO", "sid_ET",
			"si_LK", "sk_SK", "sl_SI", "so_DJ", "so_ET",
			"so_KE", "so_SO", "sq_AL", "sr_ME", "sr_RS",
			"ss_ZA", "st_ZA", "sv_FI", "sv_SE", "ta_IN",
			"te_IN", "tg_TJ", "thai", "th_TH", "ti_ER",
			"ti_ET", "tig_ER", "tk_TM", "tl_PH", "tn_ZA",
			"tr_CY", "tr_TR", "ts_ZA", "ug_CN", "uk_UA",
			"ur_PK", "uz_UZ", "ve_ZA", "vi_VN", "wa_BE",
			"wo_SN", "xh_ZA", "yi_US", "yo_NG", "zh_CN",
			"zh_HK", "zh_SG", "zh_TW", "zu_ZA"
		};

		/// <summary>
		/// Root URI that CreateSoapCommand prefixes to each service path; for example base +
		/// "/DeviceService/DeviceRecord" becomes a command's FullNamespace.
		/// </summary>
		private string NamespaceBase { get; }

		/// <summary>
		/// Base + "/Common", computed once. It is written as the default xmlns on the unprefixed
		/// Address elements of event subscriptions and on the Item entries of GetNetworkSetting.
		/// </summary>
		private string CommonNamespace { get; }

		/// <summary>
		/// Public copy of the declaration list that CreateSoapCommand installs on every message as
		/// CustomNamespaces.
		/// </summary>
		public string AllNamespaces { get; }

		/// <summary>
		/// Stored from the constructor; both presets pass 1, and no method here branches on it.
		/// </summary>
		public int OpenPlatformSoapAPIVersion { get; }

		/// <summary>
		/// Derives CommonNamespace from the base at construction, so every event subscription and
		/// network-setting request reuses the same string.
		/// </summary>
		private OpenPlatformSoapMessageBuilder(string brand, string namespaceBase, string allNamespaces, int openPlatformSoapAPIVersion)
		{
			this.Brand = brand;
			this.NamespaceBase = namespaceBase;
			this.CommonNamespace = namespaceBase + "/Common";
			this.AllNamespaces = allNamespaces;
			this.OpenPlatformSoapAPIVersion = openPlatformSoapAPIVersion;
		}

		#region login/userAuthentication ...
		/// <summary>
		/// Plain credential login. No token is passed to CreateSoapCommand because this call comes
		/// before any session, so the message gets no sessionHeader and keeps the default
		/// SoapAction, base + "/UserService/UserAuthentication/login".
		/// </summary>
		public OpenPlatformSoapCommand Login(string login, string password)
		{
			var soapCommand = this.CreateSoapCommand("login", "/UserService/UserAuthentication");
			// The Authentication element declares the full service namespace as its default and
			// carries xsi:type userAuthenticationType, so the unprefixed LoginName and Password
			// children fall into that namespace. Both values are written as element text, exactly
			// as given.
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("userAuthentication:login").OpenElement("userAuthentication:Authentication").WriteAttribute("xsi:type", "userAuthenticationType").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.WriteField("LoginName", login)
					.WriteField("Password", password)
				.EndElement("userAuthentication:Authentication")
				.EndElement("userAuthentication:login");
			return soapCommand;
		}

		/// <summary>
		/// Sent without a token, so no sessionHeader is written; the body is one empty logoutMDS
		/// element.
		/// </summary>
		public OpenPlatformSoapCommand LogoutMDS()
		{
			var soapCommand = this.CreateSoapCommand("logoutMDS", "/UserService/UserAuthentication");
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("userAuthentication:logoutMDS");
			return soapCommand;
		}

		/// <summary>
		/// Registers a user profile: name, e-mail, an optional panel language and keyboard, an
		/// optional quota, and a permission list built from the persona's rights. The contract
		/// checks require non-empty login and culture and non-null email and rights, and they fail
		/// before anything is written. context is read only when culture is "AUTO", so any other
		/// culture lets it be null.
		/// </summary>
		public OpenPlatformSoapCommand LoginMDS(
			string login,
			string email,
			WesQuota quota,
			Persona rights,
			string culture,
			WatchdocContext context
		)
		{
			Contract.NotNullOrEmpty(login, nameof(login));
			Contract.NotNull(email, nameof(email));
			Contract.NotNullOrEmpty(culture, nameof(culture));
			Contract.NotNull(rights, nameof(rights));
			var soapCommand = this.CreateSoapCommand("loginMDS", "/UserService/UserAuthentication");
			var body = soapCommand.SoapMessageBuilder.Body;
			// The wrapper is unprefixed and carries its own literal default xmlns, so MDSUserInfo
			// lies in that namespace while its children use the common: prefix. WriteFieldRequired
			// is used for name and e-mail, unlike the optional fields further down.
			body.BeginElementWithAttribute("loginMDS", "xmlns", "http://www.toshibatec.co.jp/e-STUDIO/UserService/UserAuthentication")
				.BeginElement("MDSUserInfo")
				.WriteFieldRequired("common:Name", login)
				.WriteFieldRequired("common:EMailId", email);

			// "AUTO" is replaced by the context's default culture code before formatting. The
			// replaced value then feeds both FormatCulture and GuessBestKeyboardLayout, so both
			// see the same culture.
			if (culture == "AUTO")
			{
				culture = context.DefaultCultureCode;
			}
			// For example "fr-FR" becomes "fr_FR", which is in PermittedLocales. A null or empty
			// result means not even the language matched, and the whole Preference block is then
			// left out rather than sent with an empty language.
			string formattedCulture = this.FormatCulture(culture);
			if (!string.IsNullOrEmpty(formattedCulture))
			{
				// The keyboard layout is guessed from the unformatted culture string, not from
				// formattedCulture, so it follows the language letters the caller gave.
				body
					.BeginElement("common:Preference")
						.WriteField("common:PanelLanguage", formattedCulture)
						.WriteField("common:PanelKeyboardLayout", this.GuessBestKeyboardLayout(culture))
					.EndElement("common:Preference");
			}

			// Quota is optional. Without it no Quota element is sent at all, not even one with a
			// zero balance.
			if (quota != null)
			{
				// A locked quota is sent as 0 whatever remains. A missing Remaining is treated as
				// the ceiling 99999999.99, and the value is rounded to two decimals, so a
				// Remaining of 7.126 becomes 7.13.
				var quotaValue = Math.Round(quota.Locked ? 0 : (quota.Remaining ?? 99999999.99), 2);
				// Caps larger balances at the same ceiling, so a Remaining of 150000000 is sent as
				// 99999999.99. Negative values pass through unchanged, because no lower bound is
				// applied.
				if (quotaValue > 99999999.99)
				{
					quotaValue = 99999999.99;
				}
				// Quota and Balance receive the same figure, with Enable true, inside
				// common:Total; the request carries no separate spent amount.
				body
					.BeginElement("common:Quota")
						.BeginElement("common:Total")
							.WriteField("common:Enable", true)
							.WriteField("common:Quota", quotaValue)
							.WriteField("common:Balance", quotaValue)
						.EndElement("common:Total")
					.EndElement("common:Quota");
			}

			// PermissionList is always written. A persona with none of the tested rights yields an
			// empty list, not a missing element.
			body
				.BeginElement("common:PermissionList");
			// Each right is tested on its own and adds a fixed set of item names. A persona with
			// several rights gets all their items in this order: copy, print, scan, fax, color,
			// scan-to-USB, admin, access.
			if (rights.HasRight(Rights.Copy))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "CopyJob");
			}
			if (rights.HasRight(Rights.Print))
			{
				// The print right adds three items covering print jobs, print management and
				// direct printing from USB.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "PrintJob")
					.WriteField("common:Item", "PrintManagement")
					.WriteField("common:Item", "USBDirectPrint");
			}
			if (rights.HasRight(Rights.Scan))
			{
				// The scan right adds six items, from remote scan through storage, e-mail and
				// remote-server destinations.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "RemoteScan")
					.WriteField("common:Item", "StoreToLocalStorage")
					.WriteField("common:Item", "SendEmail")
					.WriteField("common:Item", "StoreToRemoteServer")
					.WriteField("common:Item", "WSScanPush")
					.WriteField("common:Item", "eFilingAccess");
			}
			if (rights.HasRight(Rights.Fax))
			{
				// The fax right adds three items: internet fax, fax sending, and printing of
				// received faxes.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "InternetFaxTransmission")
					.WriteField("common:Item", "FaxTransmission")
					.WriteField("common:Item", "FaxReceivedPrint");
			}
			if (rights.HasRight(Rights.Color))
			{
				// Colour printing is a separate item, so a persona with Print but not Color gets
				// only the print items.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "ColorPrint");
			}
			if (rights.HasRight(Rights.ScanToUsb))
			{
				// Scanning to USB is its own right and item, independent of the general Scan right
				// above.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "StoreToUSBDevice");
			}
			if (rights.HasRight(Rights.Admin))
			{
				// The admin right adds five item strings, which are sent exactly as written here.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "DeviceSetting")
					.WriteField("common:Item", "UserDepartmentManagement")
					.WriteField("common:Item", "LogRead")
					.WriteField("common:Item", "LogExport")
					.WriteField("common:Item", "AccessDiagonosticMode");
			}
			if (rights.HasRight(Rights.Access))
			{
				// The access right adds two items, EWBAccess and JobOperation.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "EWBAccess")
					.WriteField("common:Item", "JobOperation");
			}

			// Closing follows the reverse of the opens: PermissionList, then MDSUserInfo, then
			// loginMDS. A missing or reordered End would nest the following elements wrongly.
			body.EndElement("common:PermissionList");

			body
				.EndElement("MDSUserInfo")
				.EndElement("loginMDS");

			return soapCommand;
		}

		/// <summary>
		/// Writes the same profile as LoginMDS, but the request element and command are
		/// loginMDSToken and the token goes into the sessionHeader through CreateSoapCommand. The
		/// profile, quota and permission code is duplicated, so a change to one method needs the
		/// same change in the other.
		/// </summary>
		public OpenPlatformSoapCommand LoginMDSToken(
			string token,
			string login,
			string email,
			WesQuota quota,
			Persona rights,
			string culture,
			WatchdocContext context
		)
		{
			Contract.NotNullOrEmpty(login, nameof(login));
			Contract.NotNull(email, nameof(email));
			Contract.NotNullOrEmpty(culture, nameof(culture));
			Contract.NotNull(rights, nameof(rights));
			// The token is checked after the profile arguments, so a missing login is reported
			// before a missing token.
			Contract.NotNullOrEmpty(token, nameof(token));
			// Passing the token makes CreateSoapCommand append the sessionHeader. The SoapAction
			// stays at its default, base + "/UserService/UserAuthentication/loginMDSToken".
			var soapCommand = this.CreateSoapCommand("loginMDSToken", "/UserService/UserAuthentication", token);
			var body = soapCommand.SoapMessageBuilder.Body;
			body.BeginElementWithAttribute("loginMDSToken", "xmlns", "http://www.toshibatec.co.jp/e-STUDIO/UserService/UserAuthentication")
				.BeginElement("MDSUserInfo")
				.WriteFieldRequired("common:Name", login)
				.WriteFieldRequired("common:EMailId", email);

			// As in LoginMDS, context is dereferenced only on this branch.
			if (culture == "AUTO")
			{
				culture = context.DefaultCultureCode;
			}

			// Both the panel language and the keyboard come from the same culture value, after any
			// "AUTO" replacement.
			string formattedCulture = this.FormatCulture(culture);
			if (!string.IsNullOrEmpty(formattedCulture))
			{
				body
					.BeginElement("common:Preference")
					.WriteField("common:PanelLanguage", formattedCulture)
					.WriteField("common:PanelKeyboardLayout", this.GuessBestKeyboardLayout(culture))
					.EndElement("common:Preference");
			}

			if (quota != null)
			{
				// Same locked, missing and ceiling rules as LoginMDS, so both login forms report
				// identical balances for the same quota.
				var quotaValue = Math.Round(quota.Locked ? 0 : (quota.Remaining ?? 99999999.99), 2);
				if (quotaValue > 99999999.99)
				{
					quotaValue = 99999999.99;
				}
				body
					.BeginElement("common:Quota")
						.BeginElement("common:Total")
							.WriteField("common:Enable", true)
							.WriteField("common:Quota", quotaValue)
							.WriteField("common:Balance", quotaValue)
						.EndElement("common:Total")
					.EndElement("common:Quota");
			}

			// The permission items below match LoginMDS item for item and in the same order.
			body
				.BeginElement("common:PermissionList");
			if (rights.HasRight(Rights.Copy))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "CopyJob");
			}
			if (rights.HasRight(Rights.Print))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "PrintJob")
					.WriteField("common:Item", "PrintManagement")
					.WriteField("common:Item", "USBDirectPrint");
			}
			if (rights.HasRight(Rights.Scan))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "RemoteScan")
					.WriteField("common:Item", "StoreToLocalStorage")
					.WriteField("common:Item", "SendEmail")
					.WriteField("common:Item", "StoreToRemoteServer")
					.WriteField("common:Item", "WSScanPush")
					.WriteField("common:Item", "eFilingAccess");
			}
			if (rights.HasRight(Rights.Fax))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "InternetFaxTransmission")
					.WriteField("common:Item", "FaxTransmission")
					.WriteField("common:Item", "FaxReceivedPrint");
			}
			if (rights.HasRight(Rights.Color))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "ColorPrint");
			}
			if (rights.HasRight(Rights.ScanToUsb))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "StoreToUSBDevice");
			}
			if (rights.HasRight(Rights.Admin))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "DeviceSetting")
					.WriteField("common:Item", "UserDepartmentManagement")
					.WriteField("common:Item", "LogRead")
					.WriteField("common:Item", "LogExport")
					.WriteField("common:Item", "AccessDiagonosticMode");
			}
			if (rights.HasRight(Rights.Access))
			{
				soapCommand.SoapMessageBuilder.Body
					.WriteField("common:Item", "EWBAccess")
					.WriteField("common:Item", "JobOperation");
			}

			body.EndElement("common:PermissionList");

			// The closing tag name must match the loginMDSToken opened above, not loginMDS.
			body
				.EndElement("MDSUserInfo")
				.EndElement("loginMDSToken");

			return soapCommand;
		}

		/// <summary>
		/// Only the sessionHeader identifies the session being kept alive; the body is an empty
		/// keepSessionAlive element.
		/// </summary>
		public OpenPlatformSoapCommand KeepSessionAlive(string token)
		{
			var soapCommand = this.CreateSoapCommand("keepSessionAlive", "/UserService/UserAuthentication", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("userAuthentication:keepSessionAlive");
			return soapCommand;
		}

		/// <summary>
		/// The token in the header names the session to close; the body carries no data.
		/// </summary>
		public OpenPlatformSoapCommand Logout(string token)
		{
			var soapCommand = this.CreateSoapCommand("logout", "/UserService/UserAuthentication", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("userAuthentication:logout");
			return soapCommand;
		}

		/// <summary>
		/// Writes the user-event subscription. Event names go into EventNameList with xsi:type
		/// userEventNameListType, and the callback URI goes into
		/// SubscriptionInfo/AddressList/Address.
		/// </summary>
		public OpenPlatformSoapCommand SubscribeUserEvent(string token, EventListSubscriptionInfo<UserEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("subscribeUserEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
                .OpenElement("eventService:subscribeUserEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
                    .OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "userEventNameListType").EndAttributes();
			// Each name is written with the enum's ToString, so renaming an enum member changes
			// the wire value. An empty EventNames yields an empty EventNameList, and duplicate
			// names are repeated.
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			// Address redeclares the Common namespace as its default. AddressList has no xmlns of
			// its own, so under XML scoping it inherits the FullNamespace default set on the outer
			// subscribe element.
			soapCommand.SoapMessageBuilder.Body
                    .EndElement("eventService:EventNameList")
                    .BeginElement("eventService:SubscriptionInfo")
                        .BeginElement("AddressList")
                            .OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
                        .EndElement("AddressList")
                    .EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:subscribeUserEvent");
			return soapCommand;
		}

		/// <summary>
		/// Renewal sends the same layout as SubscribeUserEvent; only the wrapper element and
		/// command name differ, so the full event list and address are sent again.
		/// </summary>
		public OpenPlatformSoapCommand RenewUserEventSubscription(string token, EventListSubscriptionInfo<UserEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("renewUserEventSubscription", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:renewUserEventSubscription").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "userEventNameListType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("eventService:SubscriptionInfo")
						.BeginElement("AddressList")
							.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
						.EndElement("AddressList")
					.EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:renewUserEventSubscription");
			return soapCommand;
		}

		/// <summary>
		/// Unlike subscribe and renew, AddressList sits directly under the wrapper here with no
		/// SubscriptionInfo around it.
		/// </summary>
		public OpenPlatformSoapCommand UnsubscribeUserEvent(string token, EventListSubscriptionInfo<UserEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("unsubscribeUserEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:unsubscribeUserEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "userEventNameListType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("AddressList")
						.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
					.EndElement("AddressList")
				.EndElement("eventService:unsubscribeUserEvent");
			return soapCommand;
		}

		/// <summary>
		/// Empty request body; the token header alone selects whose subscriptions are listed.
		/// </summary>
		public OpenPlatformSoapCommand GetAllUserEventSubscriptionInfo(string token)
		{
			var soapCommand = this.CreateSoapCommand("getAllUserEventSubscriptionInfo", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("eventService:getAllUserEventSubscriptionInfo");
			return soapCommand;
		}

		/// <summary>
		/// Device-event form of the subscription; the EventNameList xsi:type is deviceEventNameType
		/// instead of the user-event list type.
		/// </summary>
		public OpenPlatformSoapCommand SubscribeDeviceEvent(string token, EventListSubscriptionInfo<DeviceEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("subscribeDeviceEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
                .OpenElement("eventService:subscribeDeviceEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
                    .OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "deviceEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
                    .EndElement("eventService:EventNameList")
                    .BeginElement("eventService:SubscriptionInfo")
                        .BeginElement("AddressList")
                            .OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
                        .EndElement("AddressList")
                    .EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:subscribeDeviceEvent");
			return soapCommand;
		}

		/// <summary>
		/// Same structure as SubscribeDeviceEvent under the renewDeviceEventSubscription wrapper.
		/// </summary>
		public OpenPlatformSoapCommand RenewDeviceEventSubscription(string token, EventListSubscriptionInfo<DeviceEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("renewDeviceEventSubscription", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:renewDeviceEventSubscription").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "deviceEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("eventService:SubscriptionInfo")
						.BeginElement("AddressList")
							.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
						.EndElement("AddressList")
					.EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:renewDeviceEventSubscription");
			return soapCommand;
		}

		/// <summary>
		/// As with user events, AddressList is a direct child of the wrapper, without
		/// SubscriptionInfo.
		/// </summary>
		public OpenPlatformSoapCommand UnsubscribeDeviceEvent(string token, EventListSubscriptionInfo<DeviceEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("unsubscribeDeviceEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:unsubscribeDeviceEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "deviceEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("AddressList")
						.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
					.EndElement("AddressList")
				.EndElement("eventService:unsubscribeDeviceEvent");
			return soapCommand;
		}

		/// <summary>
		/// Body is a single empty element under the EventService namespace.
		/// </summary>
		public OpenPlatformSoapCommand GetAllDeviceEventSubscriptionInfo(string token)
		{
			var soapCommand = this.CreateSoapCommand("getAllDeviceEventSubscriptionInfo", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("eventService:getAllDeviceEventSubscriptionInfo");
			return soapCommand;
		}

		/// <summary>
		/// Workflow-event form; the EventNameList xsi:type is workflowEventNameType, and the
		/// callback Address follows the same Common-namespace rule.
		/// </summary>
		public OpenPlatformSoapCommand SubscribeWorkflowEvent(string token, EventListSubscriptionInfo<WorkflowEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("subscribeWorkflowEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
                .OpenElement("eventService:subscribeWorkflowEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
                    .OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "workflowEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
                    .EndElement("eventService:EventNameList")
                    .BeginElement("eventService:SubscriptionInfo")
                        .BeginElement("AddressList")
                            .OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
                        .EndElement("AddressList")
                    .EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:subscribeWorkflowEvent");
			return soapCommand;
		}

		/// <summary>
		/// Renewal resends the full workflow event list and callback URI in subscribe layout.
		/// </summary>
		public OpenPlatformSoapCommand RenewWorkflowEventSubscription(string token, EventListSubscriptionInfo<WorkflowEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("renewWorkflowEventSubscription", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:renewWorkflowEventSubscription").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "workflowEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("eventService:SubscriptionInfo")
						.BeginElement("AddressList")
							.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
						.EndElement("AddressList")
					.EndElement("eventService:SubscriptionInfo")
				.EndElement("eventService:renewWorkflowEventSubscription");
			return soapCommand;
		}

		/// <summary>
		/// Unsubscribe layout: the event names, then AddressList directly under the wrapper.
		/// </summary>
		public OpenPlatformSoapCommand UnsubscribeWorkflowEvent(string token, EventListSubscriptionInfo<WorkflowEventNames> subscription)
		{
			var soapCommand = this.CreateSoapCommand("unsubscribeWorkflowEvent", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("eventService:unsubscribeWorkflowEvent").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("eventService:EventNameList").WriteAttribute("xsi:type", "workflowEventNameType").EndAttributes();
			foreach (var evt in subscription.EventNames)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("eventService:EventName", evt.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("eventService:EventNameList")
					.BeginElement("AddressList")
						.OpenElement("Address").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write(subscription.CallbackUri).EndElement("Address")
					.EndElement("AddressList")
				.EndElement("eventService:unsubscribeWorkflowEvent");
			return soapCommand;
		}

		/// <summary>
		/// The token header is the only input.
		/// </summary>
		public OpenPlatformSoapCommand GetAllWorkflowEventSubscriptionInfo(string token)
		{
			var soapCommand = this.CreateSoapCommand("getAllWorkflowEventSubscriptionInfo", "/EventService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("eventService:getAllWorkflowEventSubscriptionInfo");
			return soapCommand;
		}

		/// <summary>
		/// Builds getLog from an optional filter. Each part of the filter is written only when it
		/// carries data, so a default filter produces an empty getLog element. filter itself is
		/// dereferenced, so it must not be null.
		/// </summary>
		public OpenPlatformSoapCommand GetLog(string token, GetLogFilter filter)
		{
			var soapCommand = this.CreateSoapCommand("getLog", "/DeviceService/DeviceRecord", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceRecord:getLog");
			// A null or empty LogTypes list writes no LogType element. Each listed type adds one
			// element, named by the enum's ToString.
			if (filter.LogTypes != null && filter.LogTypes.Count > 0)
			{
				foreach (LogTypes logType in filter.LogTypes)
				{
					soapCommand.SoapMessageBuilder.Body.WriteField("deviceRecord:LogType", logType.ToString());
				}
			}
			// Each retrieval filter is a pair: the key enum's name goes in common:Key and the
			// second item in common:Value, wrapped in one RetrievalFilter element.
			if (filter.RetrievalFilters != null && filter.RetrievalFilters.Count > 0)
			{
				soapCommand.SoapMessageBuilder.Body.BeginElement("deviceRecord:RetrievalFilter");
				foreach (var tuple in filter.RetrievalFilters)
				{
					soapCommand.SoapMessageBuilder.Body
						.BeginElement("deviceRecord:Filter")
							.WriteField("common:Key", tuple.Item1.ToString())
							.WriteField("common:Value", tuple.Item2)
						.EndElement("deviceRecord:Filter");
				}
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:RetrievalFilter");
			}
			// PagingFilter is written when either bound is positive; with both at zero or below,
			// no paging element is sent.
			if (filter.MaxCount > 0 || filter.StartEntry > 0)
			{
				soapCommand.SoapMessageBuilder.Body.BeginElement("deviceRecord:PagingFilter");
				// Values that are not positive are sent as 0. For example MaxCount 50 with
				// StartEntry -1 sends MaxCount 50 and StartEntry 0.
				soapCommand.SoapMessageBuilder.Body
					.WriteField("deviceRecord:MaxCount", filter.MaxCount > 0 ? filter.MaxCount : 0)
					.WriteField("deviceRecord:StartEntry", filter.StartEntry > 0 ? filter.StartEntry : 0);
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:PagingFilter");
			}
			soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:getLog");
			return soapCommand;
		}

		/// <summary>
		/// clearLog uses the same filter shape as getLog, but with a single LogType and
		/// RemovalFilter in place of RetrievalFilter.
		/// </summary>
		public OpenPlatformSoapCommand ClearLog(string token, ClearLogFilter filter)
		{
			var soapCommand = this.CreateSoapCommand("clearLog", "/DeviceService/DeviceRecord", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceRecord:clearLog");
			// The enum member with underlying value 0 counts as "no type" here and is not written.
			if (filter.LogType != default(LogTypes))
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("deviceRecord:LogType", filter.LogType.ToString());
			}
			// Removal pairs are serialised like retrieval pairs: the key enum's name, then the
			// value text.
			if (filter.RemovalFilters != null && filter.RemovalFilters.Count > 0)
			{
				soapCommand.SoapMessageBuilder.Body.BeginElement("deviceRecord:RemovalFilter");
				foreach (var tuple in filter.RemovalFilters)
				{
					soapCommand.SoapMessageBuilder.Body
						.BeginElement("deviceRecord:Filter")
							.WriteField("common:Key", tuple.Item1.ToString())
							.WriteField("common:Value", tuple.Item2)
						.EndElement("deviceRecord:Filter");
				}
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:RemovalFilter");
			}
			// Paging uses the same rule as GetLog: written only when a bound is positive, with
			// non-positive bounds sent as 0.
			if (filter.MaxCount > 0 || filter.StartEntry > 0)
			{
				soapCommand.SoapMessageBuilder.Body.BeginElement("deviceRecord:PagingFilter");
				soapCommand.SoapMessageBuilder.Body
					.WriteField("deviceRecord:MaxCount", filter.MaxCount > 0 ? filter.MaxCount : 0)
					.WriteField("deviceRecord:StartEntry", filter.StartEntry > 0 ? filter.StartEntry : 0);
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:PagingFilter");
			}
			soapCommand.SoapMessageBuilder.Body.EndElement("deviceRecord:clearLog");
			return soapCommand;
		}

		/// <summary>
		/// Empty clearAllLog body; no filter can be given.
		/// </summary>
		public OpenPlatformSoapCommand ClearAllLog(string token)
		{
			var soapCommand = this.CreateSoapCommand("clearAllLog", "/DeviceService/DeviceRecord", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceRecord:clearAllLog");
			return soapCommand;
		}

		/// <summary>
		/// The getCounter wrapper declares FullNamespace as its default. The unprefixed
		/// CounterName, written only when counterName has a value, therefore lands in the
		/// DeviceRecord namespace.
		/// </summary>
		public OpenPlatformSoapCommand GetCounter(string token, CounterNameTypes? counterName, string usageEntityId)
		{
			var soapCommand = this.CreateSoapCommand("getCounter", "/DeviceService/DeviceRecord", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceRecord:getCounter").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			if (counterName.HasValue)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("CounterName", counterName.Value.ToString());
			}
			// UsageEntity, with xsi:type usageEntityUserType, is always written. A null or empty
			// usageEntityId leaves it empty instead of omitting it.
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceRecord:UsageEntity").WriteAttribute("xsi:type", "usageEntityUserType").EndAttributes();
			if (!string.IsNullOrEmpty(usageEntityId))
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("deviceRecord:ID", usageEntityId);

			}
			soapCommand.SoapMessageBuilder.Body
				.EndElement("deviceRecord:UsageEntity");
			soapCommand.SoapMessageBuilder.Body
				.EndElement("deviceRecord:getCounter");
			return soapCommand;
		}

		/// <summary>
		/// Same shape as GetCounter, but UsageEntity is always sent empty and the counter enum is
		/// PrinterCounterNameTypes.
		/// </summary>
		public OpenPlatformSoapCommand GetPrintCount(string token, PrinterCounterNameTypes? counterName)
		{
			var soapCommand = this.CreateSoapCommand("getPrintCount", "/DeviceService/DeviceRecord", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceRecord:getPrintCount").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			if (counterName.HasValue)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("CounterName", counterName.Value.ToString());
			}
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceRecord:UsageEntity").WriteAttribute("xsi:type", "usageEntityUserType").EndAttributes()
				.EndElement("deviceRecord:UsageEntity");
			soapCommand.SoapMessageBuilder.Body
				.EndElement("deviceRecord:getPrintCount");
			return soapCommand;
		}

		/// <summary>
		/// Status query whose body is one empty element; it uses the default SoapAction.
		/// </summary>
		public OpenPlatformSoapCommand GetDeviceStatus(string token)
		{
			var soapCommand = this.CreateSoapCommand("getDeviceStatus", "/DeviceService/DeviceStatus", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceStatus:getDeviceStatus");
			return soapCommand;
		}

		/// <summary>
		/// Passing true to CreateSoapCommand sets SoapAction to null, which every
		/// DeviceConfiguration, DeviceControl and DeviceInfo call in this class does except
		/// GetRoleNames. ApplicationName defaults to EWB through the enum's ToString.
		/// </summary>
		public OpenPlatformSoapCommand GetApplicationEnvironmentSetting(string token, ApplicationNames applicationName = ApplicationNames.EWB)
		{
			var soapCommand = this.CreateSoapCommand("getApplicationEnvironmentSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:getApplicationEnvironmentSetting").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.WriteField("deviceConfiguration:ApplicationName", applicationName.ToString())
				.EndElement("deviceConfiguration:getApplicationEnvironmentSetting");
			return soapCommand;
		}

		/// <summary>
		/// Writes the settings under one ApplicationEnvironmentSetting element typed
		/// eWBEnvironmentSettingType. Optional parts are left out when they carry no usable value.
		/// </summary>
		public OpenPlatformSoapCommand SetApplicationEnvironmentSetting(string token, ApplicationEnvironmentSetting applicationEnvironmentSetting)
		{
			var soapCommand = this.CreateSoapCommand("setApplicationEnvironmentSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:setApplicationEnvironmentSetting").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.OpenElement("deviceConfiguration:ApplicationEnvironmentSetting").WriteAttribute("xsi:type", "eWBEnvironmentSettingType").EndAttributes();
			// A null setting still sends the wrapper and the typed inner element, just with no
			// children.
			if (applicationEnvironmentSetting != null)
			{
				if (applicationEnvironmentSetting.HomePage != null)
				{
					// HomePage is skipped only when null; an empty string is still written.
					soapCommand.SoapMessageBuilder.Body.WriteField("deviceConfiguration:HomePage", applicationEnvironmentSetting.HomePage);
				}
				// EnableEWBHistory is always written, so a false value actively disables history.
				soapCommand.SoapMessageBuilder.Body.WriteField("deviceConfiguration:EnableEWBHistory", applicationEnvironmentSetting.EnableEWBHistory);
				// Proxy is sent only with both a non-empty host and a positive port. Host "proxy"
				// with port 0, for example, sends no Proxy element.
				if (!string.IsNullOrEmpty(applicationEnvironmentSetting.ProxyHostName) && applicationEnvironmentSetting.ProxyPort > 0)
				{
					soapCommand.SoapMessageBuilder.Body
						.BeginElement("common:Proxy")
							.WriteField("common:HostName", applicationEnvironmentSetting.ProxyHostName)
							.WriteField("common:Port", applicationEnvironmentSetting.ProxyPort)
						.EndElement("common:Proxy");
				}
				// ProxyPac needs the enable flag and a non-blank address. When sent, Enable is
				// always true, so this request never sends a disabled PAC element.
				if (applicationEnvironmentSetting.ProxyPacEnable && !string.IsNullOrWhiteSpace(applicationEnvironmentSetting.ProxyPacAddress))
				{
					soapCommand.SoapMessageBuilder.Body
						.BeginElement("deviceConfiguration:ProxyPac")
							.WriteField("deviceConfiguration:Enable", true)
							.WriteField("deviceConfiguration:Address", applicationEnvironmentSetting.ProxyPacAddress)
						.EndElement("deviceConfiguration:ProxyPac");
				}
				// Each trusted server becomes one common:Item; a null or empty list sends no
				// TrustedServerList.
				if (applicationEnvironmentSetting.TrustedServerList != null && applicationEnvironmentSetting.TrustedServerList.Count > 0)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElement("deviceConfiguration:TrustedServerList");
					foreach (string trustedServer in applicationEnvironmentSetting.TrustedServerList)
					{
						soapCommand.SoapMessageBuilder.Body
							.WriteField("common:Item", trustedServer);
					}
					soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:TrustedServerList");
				}
				if (applicationEnvironmentSetting.URLList != null && applicationEnvironmentSetting.URLList.Count > 0)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElement("deviceConfiguration:URLList");
					foreach (ApplicationNameAddress urlSetting in applicationEnvironmentSetting.URLList)
					{
						// Each URL entry always writes ID, Name and Address in that order.
						soapCommand.SoapMessageBuilder.Body
							.BeginElement("deviceConfiguration:URL")
								.WriteField("deviceConfiguration:ID", urlSetting.Id)
								.WriteField("deviceConfiguration:Name", urlSetting.Name)
								.WriteField("deviceConfiguration:Address", urlSetting.Address);
						// HardKey is left out when it is null or equals HardKeys.None.
						if (urlSetting.HardKey.HasValue && urlSetting.HardKey.Value != HardKeys.None)
						{
							soapCommand.SoapMessageBuilder.Body.WriteField("deviceConfiguration:HardKey", urlSetting.HardKey.ToString());
						}
						soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:URL");
					}
					soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:URLList");
				}
				// A non-null BootupURL is nested under an MDS element as BootUpURL, with different
				// casing on the wire.
				if (applicationEnvironmentSetting.BootupURL != null)
				{
					soapCommand.SoapMessageBuilder.Body
						.BeginElement("deviceConfiguration:MDS")
							.WriteField("deviceConfiguration:BootUpURL", applicationEnvironmentSetting.BootupURL)
						.EndElement("deviceConfiguration:MDS");
				}
			}

			soapCommand.SoapMessageBuilder.Body
					.EndElement("deviceConfiguration:ApplicationEnvironmentSetting")
				.EndElement("deviceConfiguration:setApplicationEnvironmentSetting");
			return soapCommand;
		}

		/// <summary>
		/// The Type field is fixed to "Authentication", so only that part of the security settings
		/// is requested.
		/// </summary>
		public OpenPlatformSoapCommand GetSecuritySetting(string token)
		{
			var soapCommand = this.CreateSoapCommand("getSecuritySetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body.BeginElement("deviceConfiguration:getSecuritySetting")
					.WriteField("deviceConfiguration:Type", "Authentication")
				.EndElement("deviceConfiguration:getSecuritySetting");
			return soapCommand;
		}

		/// <summary>
		/// Writes the whole authentication configuration in one fixed element order. Several blocks
		/// are conditional, and securitySetting must not be null.
		/// </summary>
		public OpenPlatformSoapCommand SetSecuritySetting(string token, SecuritySetting securitySetting)
		{
			var soapCommand = this.CreateSoapCommand("setSecuritySetting", "/DeviceService/DeviceConfiguration", token, true);

			// Local helper shared by the LDAP, card and PIN sections. It captures soapCommand and
			// writes each server straight into the open body, so it must be called while the
			// matching parent element is open. A null or empty collection writes nothing.
			Action<ICollection<LDAPServerSetting>> serializeLdapServers = (ICollection<LDAPServerSetting> l) =>
			{
				if (l == null || l.Count == 0)
				{
					return;
				}
				foreach (var authServer in l)
				{
					soapCommand.SoapMessageBuilder.Body.OpenElement("deviceConfiguration:LDAP");
					// xsi:type is written only for servers that report one. EndAttributes follows
					// in either case, so the element is closed for attributes exactly once.
					if (authServer.HasXsiType)
					{
						soapCommand.SoapMessageBuilder.Body.WriteAttribute("xsi:type", authServer.XsiType);
					}
					// The ID element's name comes from IdAttributeName, so one loop can emit
					// different ID tags for different server kinds. ServerType is written by enum
					// name.
					soapCommand.SoapMessageBuilder.Body.EndAttributes()
							.WriteField("deviceConfiguration:" + authServer.IdAttributeName, authServer.Id)
							.WriteField("deviceConfiguration:ServerType", authServer.ServerType.ToString())
							.WriteField("deviceConfiguration:AttributeType", authServer.AttributeType);
					// An extra field, named by AttributeName, is added only for servers that
					// report HasAttribute.
					if (authServer.HasAttribute)
					{
						soapCommand.SoapMessageBuilder.Body.WriteField("deviceConfiguration:" + authServer.AttributeName, authServer.AttributeValue);
					}
					soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:LDAP");
				}
			};

			// Opens setSecuritySetting and SecuritySetting, then writes the user authentication
			// mode, the UserAuthentication block with guest, role-based access, local, Windows
			// domain and LDAP parts, and finally opens LDAPAuthentication for the helper call that
			// follows.
			soapCommand.SoapMessageBuilder.Body.BeginElement("deviceConfiguration:setSecuritySetting")
					.OpenElement("deviceConfiguration:SecuritySetting").WriteAttribute("xsi:type", "deviceConfiguration:authenticationSettingType").EndAttributes()
						.WriteField("deviceConfiguration:UserAuthenticationMode", securitySetting.UserAuthenticationMode.ToString())
						.OpenElement("deviceConfiguration:UserAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:userAuthenticationSettingType").EndAttributes()
							.WriteField("deviceConfiguration:PrintJob", securitySetting.PrintJob.ToString())
							.WriteField("deviceConfiguration:EnableGuestUser", securitySetting.EnableGuestUser)
							.BeginElement("deviceConfiguration:RoleBasedAccess")
							.WriteField("deviceConfiguration:Enable", securitySetting.RoleBaseAccess)
								.WriteFieldOnlyWhen("deviceConfiguration:LDAPServer", securitySetting.RoleBaseAccessLDAPServerIndex, securitySetting.RoleBaseAccess)
							.EndElement("deviceConfiguration:RoleBasedAccess")
							.OpenElement("deviceConfiguration:LocalAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:localAuthenticationSettingType").EndElement()
							.OpenElement("deviceConfiguration:WindowsDomainAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:windowsDomainAuthenticationSettingType").EndAttributes()
								.WriteField("deviceConfiguration:EnableNTDomainServerUsage", securitySetting.EnableNTDomainServerUsage)
								.WriteField("deviceConfiguration:ConnectionTimeout", securitySetting.WindowsDomainAuthenticationConnectionTimeout)
								.WriteFieldOnlyWhen("deviceConfiguration:PrimaryDomainID", securitySetting.WindowsDomainAuthenticationPrimaryDomainID, securitySetting.EnableNTDomainServerUsage)
							.EndElement("deviceConfiguration:WindowsDomainAuthentication")
							.OpenElement("deviceConfiguration:LDAPAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:lDAPAuthenticationSettingType").EndAttributes();
							// Called while LDAPAuthentication is open, so the LDAP elements are
							// its children; a null LDAPAuthenticationServers writes none.
							serializeLdapServers(securitySetting.LDAPAuthenticationServers);
				// PrimaryLDAPServerID is tied to the mode being LDAPAuthentication. The chain then
				// fills the department, e-mail and single sign-on parts, where
				// EnableDepartmentInfoRequired is fixed to false and DenyIFax to true.
				soapCommand.SoapMessageBuilder.Body
								.WriteFieldOnlyWhen("deviceConfiguration:PrimaryLDAPServerID", securitySetting.LDAPAuthenticationPrimaryLDAPServerID, securitySetting.UserAuthenticationMode == UserAuthenticationModes.LDAPAuthentication)
							.EndElement("deviceConfiguration:LDAPAuthentication")
							.WriteField("deviceConfiguration:EnableUserInfoCreation", securitySetting.UserAuthenticationEnableUserInfoCreation)
						.EndElement("deviceConfiguration:UserAuthentication")
						.WriteField("deviceConfiguration:EnableDepartmentAuthentication", securitySetting.DepartmentAuthenticationEnable)
						.OpenElement("deviceConfiguration:DepartmentAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:departmentAuthenticationSettingType").EndAttributes()
							.WriteField("deviceConfiguration:EnableDepartmentInfoRequired", false)
						.EndElement("deviceConfiguration:DepartmentAuthentication")
						.WriteField("deviceConfiguration:EMailAuthenticationMode", securitySetting.EMailAuthenticationMode.ToString())
						.OpenElement("deviceConfiguration:EMailAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:eMailAuthenticationSettingType").EndAttributes()
							.WriteField("deviceConfiguration:DenyIFax", true)
						.EndElement("deviceConfiguration:EMailAuthentication")
						.WriteField("deviceConfiguration:EnableSingleSignOn", securitySetting.EnableSingleSignOn)
						.OpenElement("deviceConfiguration:CardAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:cardAuthenticationSettingType").EndAttributes()
							.WriteField("deviceConfiguration:EnableCardID", securitySetting.CardAuthenticationEnableCardID);
							// OfType keeps only LDAPServerSetting entries, dropping servers of any
							// other type. It throws ArgumentNullException on a null collection, so
							// CardAuthenticationServers must not be null.
							serializeLdapServers(securitySetting.CardAuthenticationServers.OfType<LDAPServerSetting>().ToList());
				// The card section closes after the user-info creation flag and the primary card
				// server ID. The PIN authentication mode is written whether or not the PIN block
				// follows.
				soapCommand.SoapMessageBuilder.Body
							.WriteField("deviceConfiguration:EnableUserInfoCreation", securitySetting.CardAuthenticationEnableUserInfoCreation)
							.WriteFieldOnlyWhen("deviceConfiguration:PrimaryCardServerID", securitySetting.CardAuthenticationPrimaryCardServerID, securitySetting.CardAuthenticationEnableCardID)
						.EndElement("deviceConfiguration:CardAuthentication")
						.WriteField("deviceConfiguration:PINAuthenticationMode", securitySetting.PinAuthenticationMode.ToString());
			// The PINAuthentication block appears only when PIN servers exist. Its minimum PIN
			// length is then always written.
			if (securitySetting.PinAuthenticationServers != null && securitySetting.PinAuthenticationServers.Count > 0)
			{
				soapCommand.SoapMessageBuilder.Body
						.OpenElement("deviceConfiguration:PINAuthentication").WriteAttribute("xsi:type", "deviceConfiguration:pINAuthenticationSettingType").EndAttributes();
				// The helper runs inside the open PINAuthentication element, so the PIN servers'
				// LDAP elements nest there.
				serializeLdapServers(securitySetting.PinAuthenticationServers.OfType<LDAPServerSetting>().ToList());
				soapCommand.SoapMessageBuilder.Body
							.WriteFieldOnlyWhen("deviceConfiguration:PrimaryPINServerID", securitySetting.PinAuthenticationPrimaryServerID, securitySetting.PinAuthenticationMode == PinAuthenticationModes.PIN)
							.WriteField("deviceConfiguration:MinimumPINLength", securitySetting.PinAuthenticationMinimumPINLength)
						.EndElement("deviceConfiguration:PINAuthentication");
			}
			// The HomeDirectory block and its enable flag are written only when the flag is true,
			// so this request never sends EnableHomeDirectory false.
			if (securitySetting.HomeDirectoryEnable)
			{
				soapCommand.SoapMessageBuilder.Body
						.WriteField("deviceConfiguration:EnableHomeDirectory", securitySetting.HomeDirectoryEnable)
						.BeginElement("deviceConfiguration:HomeDirectory")
							.WriteField("deviceConfiguration:ServerTypeForUserAuth", securitySetting.HomeDirectoryServerTypeForUserAuth.ToString())
							.WriteField("deviceConfiguration:ServerTypeForCardAuth", securitySetting.HomeDirectoryServerTypeForCardAuth.ToString())
							.WriteFieldOnlyWhen("deviceConfiguration:PrimaryHomeDirectoryServerID", securitySetting.HomeDirectoryPrimaryServerId, securitySetting.HomeDirectoryEnable)
						.EndElement("deviceConfiguration:HomeDirectory");
			}
			// The e-mail address block is optional as a whole. When present, its LDAPServer must
			// not be null, because its Id and ServerType are read without a check.
			if (securitySetting.EmailAddressAuthenticationSettings != null)
			{
				var emailAddressAuthenticationSettings = securitySetting.EmailAddressAuthenticationSettings;
				soapCommand.SoapMessageBuilder.Body
						.BeginElement("deviceConfiguration:EmailAddressAuthenticationSetting")
							.WriteField("deviceConfiguration:FromAddressGetMethod", emailAddressAuthenticationSettings.FromAddressGetMethod.ToString())
							.WriteField("deviceConfiguration:FromAddressEditable", emailAddressAuthenticationSettings.FromAddressEditable)
							.WriteField("deviceConfiguration:DomainName", emailAddressAuthenticationSettings.DomainName)
							.WriteField("deviceConfiguration:FromNameGetMethod", emailAddressAuthenticationSettings.FromNameGetMethod.ToString())
							.WriteField("deviceConfiguration:EmailDestinationRestriction", emailAddressAuthenticationSettings.EmailAddressRestrictions.ToString())
							.BeginElement("deviceConfiguration:LDAPServer")
								.WriteField("deviceConfiguration:ID", emailAddressAuthenticationSettings.LDAPServer.Id)
								.WriteField("deviceConfiguration:ServerType", emailAddressAuthenticationSettings.LDAPServer.ServerType.ToString())
							.EndElement("deviceConfiguration:LDAPServer")
						.EndElement("deviceConfiguration:EmailAddressAuthenticationSetting");
			}

			// Closes the two elements opened at the start. Every conditional block above closes
			// its own elements, so these two are the only ones still open.
			soapCommand.SoapMessageBuilder.Body
					.EndElement("deviceConfiguration:SecuritySetting")
				.EndElement("deviceConfiguration:setSecuritySetting");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetEnergySaveSetting(string token)
		{
			// Empty request under the DeviceConfiguration namespace, with SoapAction disabled.
			var soapCommand = this.CreateSoapCommand("getEnergySaveSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceConfiguration:getEnergySaveSetting");
			return soapCommand;
		}

		/// <summary>
		/// Each energy-save value is nullable, and a null value is passed to WriteFieldWhen with a
		/// false condition and no text. Present values are converted with ToString, so
		/// enableSuperSleep is sent as "True" or "False".
		/// </summary>
		public OpenPlatformSoapCommand SetEnergySaveSettings(string token, int? autoClear, int? autoPwrSave, int? sleepTimer, bool? enableSuperSleep)
		{
			var soapCommand = this.CreateSoapCommand("setEnergySaveSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:setEnergySaveSetting")
					.BeginElement("deviceConfiguration:EnergySaveSetting", 1)
						.WriteFieldWhen(autoClear.HasValue, "deviceConfiguration:AutoClear", autoClear.HasValue ? autoClear.Value.ToString() : null, 2)
						.WriteFieldWhen(autoPwrSave.HasValue, "deviceConfiguration:AutoPowerSave", autoPwrSave.HasValue ? autoPwrSave.Value.ToString() : null, 2)
						.WriteFieldWhen(sleepTimer.HasValue, "deviceConfiguration:SleepTimer", sleepTimer.HasValue ? sleepTimer.Value.ToString() : null, 2)
						.WriteFieldWhen(enableSuperSleep.HasValue, "deviceConfiguration:EnableSuperSleep", enableSuperSleep.HasValue ? enableSuperSleep.Value.ToString() : null, 2)
					.EndElement("deviceConfiguration:EnergySaveSetting", 1)
				.EndElement("deviceConfiguration:setEnergySaveSetting");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetMDSSetting(string token)
		{
			var soapCommand = this.CreateSoapCommand("getMDSSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceConfiguration:getMDSSetting");
			return soapCommand;
		}

		/// <summary>
		/// Both flags are always written, so each call sets both values.
		/// </summary>
		public OpenPlatformSoapCommand SetMDSSetting(string token, bool enable, bool enableVizualisation)
		{
			var soapCommand = this.CreateSoapCommand("setMDSSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:setMDSSetting")
					.BeginElement("deviceConfiguration:MDSSetting")
						.WriteField("deviceConfiguration:Enable", enable)
						.WriteField("deviceConfiguration:EnableDisplayVisualization", enableVizualisation)
					.EndElement("deviceConfiguration:MDSSetting")
				.EndElement("deviceConfiguration:setMDSSetting");
			return soapCommand;
		}

		/// <summary>
		/// Locking and releasing the panel are separate DeviceControl commands with empty bodies.
		/// </summary>
		public OpenPlatformSoapCommand LockScreen(string token)
		{
			var soapCommand = this.CreateSoapCommand("lockScreen", "/DeviceService/DeviceControl", token, true);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceControl:lockScreen");
			return soapCommand;
		}

		public OpenPlatformSoapCommand ReleaseScreen(string token)
		{
			var soapCommand = this.CreateSoapCommand("releaseScreen", "/DeviceService/DeviceControl", token, true);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceControl:releaseScreen");
			return soapCommand;
		}

		/// <summary>
		/// Both optional names default to true, so a call with only a token asks for both sections.
		/// </summary>
		public OpenPlatformSoapCommand GetNetworkSetting(string token, bool includeDirectoryServiceList = true, bool includeODCA = true)
		{
			var soapCommand = this.CreateSoapCommand("getNetworkSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:getNetworkSetting").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.BeginElement("deviceConfiguration:NameList");
			// Each requested name is a common:Item carrying the Common namespace as its default
			// xmlns. If both flags are false, an empty NameList is sent.
			if (includeDirectoryServiceList)
			{
				soapCommand.SoapMessageBuilder.Body
					.OpenElement("common:Item").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write("DirectoryServiceList").EndElement("common:Item");
			}
			if (includeODCA)
			{
				soapCommand.SoapMessageBuilder.Body
					.OpenElement("common:Item").WriteAttribute("xmlns", this.CommonNamespace).EndAttributes().Write("ODCA").EndElement("common:Item");
			}
			soapCommand.SoapMessageBuilder.Body
					.EndElement("deviceConfiguration:NameList")
				.EndElement("deviceConfiguration:getNetworkSetting");
			return soapCommand;
		}

		/// <summary>
		/// Up to two NetworkSetting elements are sent, told apart by xsi:type: a directory service
		/// list and an ODCA service block. Both, either or neither may appear.
		/// </summary>
		public OpenPlatformSoapCommand SetNetworkSetting(string token, NetworkSetting networkSetting)
		{
			var soapCommand = this.CreateSoapCommand("setNetworkSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:setNetworkSetting").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			// The list is gated by HaveDirectoryServices, and the loop then walks
			// DirectoryServices.
			if (networkSetting.HaveDirectoryServices)
			{
				soapCommand.SoapMessageBuilder.Body
					.OpenElement("deviceConfiguration:NetworkSetting").WriteAttribute("xsi:type", "deviceConfiguration:directoryServiceListType").EndAttributes();
				foreach (DirectoryService directoryService in networkSetting.DirectoryServices)
				{
					// EnableSsl is sent as the strings "Enable" or "Disable", while the Default
					// and Enable flags go through WriteField's boolean overload. The password is
					// written as element text.
					soapCommand.SoapMessageBuilder.Body
						.OpenElement("deviceConfiguration:DirectoryService").WriteAttribute("xsi:type", "deviceConfiguration:directoryServiceType").EndAttributes()
							.WriteField("deviceConfiguration:Name", directoryService.Name)
							.WriteField("deviceConfiguration:IPAddress", directoryService.IPAddress)
							.WriteField("deviceConfiguration:PortNumber", directoryService.Port)
							.WriteField("deviceConfiguration:Authentication", directoryService.Authentication.ToString())
							.WriteField("deviceConfiguration:SearchBase", directoryService.SearchBase)
							.WriteField("deviceConfiguration:UserName", directoryService.UserName)
							.WriteField("deviceConfiguration:Password", directoryService.Password)
							.WriteField("deviceConfiguration:SearchTimeout", directoryService.SearchTimeout)
							.WriteField("deviceConfiguration:EnableSSL", directoryService.EnableSsl ? "Enable" : "Disable")
							.WriteField("deviceConfiguration:SSLPortNumber", directoryService.PortSsl)
							.WriteField("deviceConfiguration:Default", directoryService.Default)
							.WriteField("deviceConfiguration:Enable", directoryService.Enable)
						.EndElement("deviceConfiguration:DirectoryService");
				}
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:NetworkSetting");
			}
			// The ODCA block is written whenever the service object is non-null. Its
			// SupportVersion is passed with a non-empty condition and is the only optional field.
			if (networkSetting.ODCAService != null)
			{
				soapCommand.SoapMessageBuilder.Body
					.OpenElement("deviceConfiguration:NetworkSetting").WriteAttribute("xsi:type", "deviceConfiguration:oDCAServiceType").EndAttributes()
						.WriteField("deviceConfiguration:SessionTimeout", networkSetting.ODCAService.SessionTimeout)
						.WriteField("deviceConfiguration:EnableHTTPPort", networkSetting.ODCAService.EnableHttpPort)
						.WriteField("deviceConfiguration:HTTPPortNumber", networkSetting.ODCAService.HttpPort)
						.WriteField("deviceConfiguration:EnableSSLPort", networkSetting.ODCAService.EnableSslPort)
						.WriteField("deviceConfiguration:SSLPortNumber", networkSetting.ODCAService.SslPort)
						.WriteField("deviceConfiguration:Enable", networkSetting.ODCAService.Enable)
						.WriteFieldWhen(!string.IsNullOrEmpty(networkSetting.ODCAService.SupportVersion), "deviceConfiguration:SupportVersion", networkSetting.ODCAService.SupportVersion)
					.EndElement("deviceConfiguration:NetworkSetting");
			}
			soapCommand.SoapMessageBuilder.Body
				.EndElement("deviceConfiguration:setNetworkSetting");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetAllStandardSoftwareInfo(string token)
		{
			// The wrapper declares FullNamespace as its default xmlns and has no children.
			var soapCommand = this.CreateSoapCommand("getAllStandardSoftwareInfo", "/DeviceService/DeviceInfo", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceInfo:getAllStandardSoftwareInfo").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
				.EndElement("deviceInfo:getAllStandardSoftwareInfo");
			return soapCommand;
		}

		/// <summary>
		/// The component name defaults to "HDD" and is sent as given.
		/// </summary>
		public OpenPlatformSoapCommand GetComponentInfo(string token, string componentName = "HDD")
		{
			var soapCommand = this.CreateSoapCommand("getComponentInfo", "/DeviceService/DeviceInfo", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceInfo:getComponentInfo").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.WriteField("deviceInfo:Name", componentName)
				.EndElement("deviceInfo:getComponentInfo");
			return soapCommand;
		}

		/// <summary>
		/// The target defaults to "Public"; the caller's string is sent without checks.
		/// </summary>
		public OpenPlatformSoapCommand GetHomeSetting(string token, string target = "Public")
		{
			var soapCommand = this.CreateSoapCommand("getHomeSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:getHomeSetting").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes()
					.WriteField("deviceConfiguration:Target", target)
				.EndElement("deviceConfiguration:getHomeSetting");
			return soapCommand;
		}

		/// <summary>
		/// screenName is sent as ScreenType with no validation. The command name selectScreen
		/// differs from the method name.
		/// </summary>
		public OpenPlatformSoapCommand RedirectToNativeScreen(string screenName, string token)
		{
			var soapCommand = this.CreateSoapCommand("selectScreen", "/DeviceService/DeviceControl", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceControl:selectScreen")
					.WriteField("deviceControl:ScreenType", screenName)
				.EndElement("deviceControl:selectScreen");

			return soapCommand;
		}

		/// <summary>
		/// Sent as the changeEWBURL command. The URL text is written as given.
		/// </summary>
		public OpenPlatformSoapCommand ChangeBrowserUrl(string url, string token)
		{
			var soapCommand = this.CreateSoapCommand("changeEWBURL", "/DeviceService/DeviceControl", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceControl:changeEWBURL")
					.WriteField("deviceControl:URL", url)
				.EndElement("deviceControl:changeEWBURL");

			return soapCommand;
		}

		/// <summary>
		/// Configures one home button. Target is fixed to "Public", and HomeButtonList, typed
		/// uRLHomeButtonType, holds one entry whose Name1 is the given name. Only iconId is checked
		/// for null.
		/// </summary>
		public OpenPlatformSoapCommand SetHomeButton(string buttonId, string url, string iconId, string name, string token)
		{
			Contract.NotNull(iconId, nameof(iconId));
			var soapCommand = this.CreateSoapCommand("setHomeButton", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElementWithAttribute("setHomeButton", "xmlns", "http://www.toshibatec.co.jp/e-STUDIO/DeviceService/DeviceConfiguration")
					.WriteField("Target", "Public")
					.BeginElementWithAttribute("HomeButtonList", "xsi:type", "uRLHomeButtonType")
						.WriteField("ButtonID", buttonId)
						.WriteField("URL", url)
						.WriteField("IconID", iconId)
						.WriteField("Name1", name)
					.EndElement("HomeButtonList")
				.EndElement("setHomeButton");

			return soapCommand;
		}

		/// <summary>
		/// ImageType is fixed to "Icon", so only icon files are listed.
		/// </summary>
		public OpenPlatformSoapCommand GetHomeScreenFileList(string token)
		{
			var soapCommand = this.CreateSoapCommand("getHomeScreenFileList", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:getHomeScreenFileList")
					.WriteField("deviceConfiguration:ImageType", "Icon")
				.EndElement("deviceConfiguration:getHomeScreenFileList");

			return soapCommand;
		}

		/// <summary>
		/// The uploaded file is named appName + ".png", so "scan" becomes "scan.png". data is
		/// written as text exactly as the caller passes it.
		/// </summary>
		public OpenPlatformSoapCommand ImportHomeScreenFile(string appName, string data, string token)
		{
			var soapCommand = this.CreateSoapCommand("importHomeScreenFile", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:importHomeScreenFile")
					.WriteField("deviceConfiguration:ImageType", "Icon")
					.WriteField("deviceConfiguration:FileName", appName + ".png")
					.WriteField("deviceConfiguration:Data", data)
				.EndElement("deviceConfiguration:importHomeScreenFile");

			return soapCommand;
		}

		public OpenPlatformSoapCommand GetHomeButton(string token)
		{
			var soapCommand = this.CreateSoapCommand("getHomeButton", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:getHomeButton")
					.WriteField("deviceConfiguration:Target", "Public")
				.EndElement("deviceConfiguration:getHomeButton");

			return soapCommand;
		}

		/// <summary>
		/// Removes one icon by its image ID; the type is again fixed to "Icon".
		/// </summary>
		public OpenPlatformSoapCommand DeleteHomeScreenFile(string imageId, string token)
		{
			var soapCommand = this.CreateSoapCommand("deleteHomeScreenFile ", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:deleteHomeScreenFile ")
					.WriteField("deviceConfiguration:ImageType", "Icon")
					.WriteField("deviceConfiguration:ImageID", imageId)
				.EndElement("deviceConfiguration:deleteHomeScreenFile ");

			return soapCommand;
		}

		public OpenPlatformSoapCommand ImportCertificate(string fileName, byte[] certBytes, string token)
		{
			var soapCommand = this.CreateSoapCommand("deleteHomeScreenFile ", "/DeviceService/DeviceConfiguration", token, true);
			// The attachment's Content-ID and the xop:Include href must share this value, "cert-"
			// + fileName, so the device can find the certificate part. For example, "ca.der" gives
			// href "cid:cert-ca.der".
			var attachementId = "cert-" + fileName;
			// The certificate bytes are not in the body. Data holds only an xop:Include reference,
			// and CertType "CACert" with EncodeType "DER" describe the file.
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:importCertificate")
				.WriteField("deviceConfiguration:CertType", "CACert")
				.WriteField("deviceConfiguration:FileName", fileName ?? "wd-web-cert.der")
				.BeginElement("deviceConfiguration:Data")
				.WriteElementWithAttribute("xop:Include", "href", "cid:" + attachementId)
				.EndElement("deviceConfiguration:Data")
				.WriteField("deviceConfiguration:EncodeType", "DER")
			.EndElement("deviceConfiguration:importCertificate");

			// The raw bytes travel as a separate octet-stream attachment with IsBase64 false,
			// unlike ImportRoleInfoFile, which inlines Base64 text.
			soapCommand.Attachement = new SoapAttachement
			{
				Content = certBytes,
				ContentId = attachementId,
				ContentType = "application/octet-stream",
				IsBase64 = false
			};
			return soapCommand;
		}
		#endregion

		#region Users, Groups, Quotas ...
		public OpenPlatformSoapCommand GetUserList(string token)
		{
			// Lists users through the UserService namespace with the default SoapAction.
			var soapCommand = this.CreateSoapCommand("getUserList", "/UserService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("userService:getUserList");
			return soapCommand;
		}

		/// <summary>
		/// The IDs come in as params, so a call with no IDs sends an empty getUserInfo element.
		/// Duplicate IDs are each written.
		/// </summary>
		public OpenPlatformSoapCommand GetUserInfo(string token, params int[] userIds)
		{
			var soapCommand = this.CreateSoapCommand("getUserInfo", "/UserService", token);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("userService:getUserInfo").EndAttributes();
			if (userIds != null && userIds.Length > 0)
			{
				foreach (var userId in userIds)
				{
					soapCommand.SoapMessageBuilder.Body.WriteField("userService:UserID", userId);
				}
			}
			soapCommand.SoapMessageBuilder.Body
				.EndElement("userService:getUserInfo");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetGroupList(string token)
		{
			var soapCommand = this.CreateSoapCommand("getGroupList", "/UserService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("userService:getGroupList");
			return soapCommand;
		}

		/// <summary>
		/// The group name is sent as given under userService:Name.
		/// </summary>
		public OpenPlatformSoapCommand GetGroup(string token, string groupName)
		{
			var soapCommand = this.CreateSoapCommand("getGroup", "/UserService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("userService:getGroup")
					.WriteField("userService:Name", groupName)
				.EndElement("userService:getGroup");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetGroupUserList(string token, string groupName)
		{
			var soapCommand = this.CreateSoapCommand("getGroupUserList", "/UserService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("userService:getGroupUserList").EndAttributes()
					.WriteField("userService:GroupName", groupName)
				.EndElement("userService:getGroupUserList");
			return soapCommand;
		}

		/// <summary>
		/// Each ID becomes an Owner element with xsi:type ownerUserType. Passing no IDs sends an
		/// empty request.
		/// </summary>
		public OpenPlatformSoapCommand GetAllQuota(string token, params int[] ids)
		{
			var soapCommand = this.CreateSoapCommand("getAllQuota", "/UserService", token);
			var body = soapCommand.SoapMessageBuilder.Body;
			body.OpenElement("userService:getAllQuota").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			if (ids != null && ids.Length > 0)
			{
				foreach (var id in ids)
				{
					body
						.OpenElement("userService:Owner").WriteAttribute("xsi:type", "ownerUserType").EndAttributes()
							.WriteField("userService:ID", id)
						.EndElement("userService:Owner");
				}
			}
			body
				.EndElement("userService:getAllQuota");
			return soapCommand;
		}

		public OpenPlatformSoapCommand SetAllQuota(string token, string userId, WesQuota quota)
		{
			var soapCommand = this.CreateSoapCommand("setAllQuota", "/UserService", token);

			var body = soapCommand.SoapMessageBuilder.Body;
			body.OpenElement("setAllQuota")
				.WriteAttribute("xmlns", soapCommand.FullNamespace)
				.EndAttributes();
			// current known MDS user
			body.OpenElement("Owner")
				.WriteAttribute("xsi:type", "ownerMDSUserType")
				.EndAttributes()
				.WriteField("UserName", userId)
				.EndElement("Owner");
			// quota
			body.BeginElement("Quota")
				.BeginElement("common:Job")
				.BeginElement("common:Print")
				.BeginElement("common:ColorJobQuota")
				.BeginElement("common:ColorQuota")
				.WriteField("common:Enable", true)
				.WriteField("common:Quota", 2)
				.WriteField("common:Balance", 1)
				.EndElement("common:ColorQuota")
				.BeginElement("common:BlackQuota")
				.WriteField("common:Enable", true)
				.WriteField("common:Quota", 3)
				.WriteField("common:Balance", 2)
				.EndElement("common:BlackQuota")
				.EndElement("common:ColorJobQuota")
				.EndElement("common:Print")
				.EndElement("common:Job")
				.EndElement("Quota");
			body.EndElement("setAllQuota");
			return soapCommand;
		}
		#endregion

		#region Quota management setting ...
		public OpenPlatformSoapCommand GetQuotaManagementSetting(string token)
		{
			// Reads the device quota settings with an empty body.
			var soapCommand = this.CreateSoapCommand("getQuotaManagementSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceConfiguration:getQuotaManagementSetting");
			return soapCommand;
		}

		/// <summary>
		/// Sets local job quota pricing. copyPrintPrice is required, while scanPrice is optional
		/// and adds a Scan block only when present.
		/// </summary>
		public OpenPlatformSoapCommand SetQuotaManagementSetting(string token, WesPrice copyPrintPrice, WesPrice scanPrice)
		{
			Contract.NotNull(copyPrintPrice, nameof(copyPrintPrice));

			var soapCommand = this.CreateSoapCommand("getQuotaManagementSetting", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
					.BeginElement("deviceConfiguration:setQuotaManagementSetting")
					.BeginElement("deviceConfiguration:QuotaManagementSetting")
					.BeginElement("common:LocalQuota")
					.WriteField("common:Enable", true);
			// Scan prices use the small simplex values, colour and black-and-white respectively.
			if (scanPrice != null)
			{
				soapCommand.SoapMessageBuilder.Body
						.BeginElement("common:Scan")
						.WriteField("common:ColorScan", scanPrice.SmallColorSimplex)
						.WriteField("common:BlackScan", scanPrice.SmallBWSimplex)
						.EndElement("common:Scan");
			}
			// FullColor, TwinColor and MonoColor all receive the colour simplex prices, large and
			// small. Only Black uses the black-and-white simplex prices.
			soapCommand.SoapMessageBuilder.Body
						.BeginElement("common:Print")
						.WriteField("common:Type", "JobQuota")
						.BeginElement("common:FullColor")
						.WriteField("common:Large", copyPrintPrice.LargeColorSimplex)
						.WriteField("common:Small", copyPrintPrice.SmallColorSimplex)
						.EndElement("common:FullColor")
						.BeginElement("common:TwinColor")
						.WriteField("common:Large", copyPrintPrice.LargeColorSimplex)
						.WriteField("common:Small", copyPrintPrice.SmallColorSimplex)
						.EndElement("common:TwinColor")
						.BeginElement("common:MonoColor")
						.WriteField("common:Large", copyPrintPrice.LargeColorSimplex)
						.WriteField("common:Small", copyPrintPrice.SmallColorSimplex)
						.EndElement("common:MonoColor")
						.BeginElement("common:Black")
						.WriteField("common:Large", copyPrintPrice.LargeBWSimplex)
						.WriteField("common:Small", copyPrintPrice.SmallBWSimplex)
						.EndElement("common:Black")
						.EndElement("common:Print")
						.WriteField("common:Type", "JobQuota")
						.EndElement("common:LocalQuota")
						.EndElement("deviceConfiguration:QuotaManagementSetting")
					.EndElement("deviceConfiguration:setQuotaManagementSetting");
			return soapCommand;
		}
		#endregion

		#region Roles ...
		public OpenPlatformSoapCommand GetRole(string token, string roleName)
		{
			// Looks up one role by name.
			var soapCommand = this.CreateSoapCommand("getRole", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:getRole")
					.WriteField("deviceConfiguration:RoleName", roleName)
				.EndElement("deviceConfiguration:getRole");
			return soapCommand;
		}

		/// <summary>
		/// A null roleSetting still sends the setRole wrapper, empty.
		/// </summary>
		public OpenPlatformSoapCommand SetRole(string token, RoleSetting roleSetting)
		{
			var soapCommand = this.CreateSoapCommand("setRole", "/DeviceService/DeviceConfiguration", token, true);
			var body = soapCommand.SoapMessageBuilder.Body;
			body.OpenElement("deviceConfiguration:setRole").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			if (roleSetting != null)
			{
				body.BeginElement("deviceConfiguration:RoleSetting");
				// common:ID is sent only when Id has a value; Name is always written, even if
				// null.
				if (roleSetting.Id.HasValue)
				{
					body.WriteField("common:ID", roleSetting.Id.Value);
				}
				body.WriteField("common:Name", roleSetting.Name);
				// Each privilege pair sends a permission name, taken from the enum's ToString, and
				// an enable flag. A null or empty list omits Privilege entirely.
				if (roleSetting.Privileges != null && roleSetting.Privileges.Count > 0)
				{
					body.BeginElement("common:Privilege");
					foreach (var tuple in roleSetting.Privileges)
					{
						body
							.BeginElement("common:Permission")
							.WriteField("common:Name", tuple.Item1.ToString())
							.WriteField("common:Enable", tuple.Item2)
						.EndElement("common:Permission");
					}
					body.EndElement("common:Privilege");
				}
				body.EndElement("deviceConfiguration:RoleSetting");
			}
			body.EndElement("deviceConfiguration:setRole");
			return soapCommand;
		}

		/// <summary>
		/// Same layout as SetRole without an ID. The new role is identified by name only.
		/// </summary>
		public OpenPlatformSoapCommand CreateRole(string token, RoleSetting roleSetting)
		{
			var soapCommand = this.CreateSoapCommand("createRole", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.OpenElement("deviceConfiguration:createRole").WriteAttribute("xmlns", soapCommand.FullNamespace).EndAttributes();
			if (roleSetting != null)
			{
				soapCommand.SoapMessageBuilder.Body.BeginElement("deviceConfiguration:RoleSetting")
						.WriteField("common:Name", roleSetting.Name);
				if (roleSetting.Privileges != null && roleSetting.Privileges.Count > 0)
				{
					soapCommand.SoapMessageBuilder.Body.BeginElement("common:Privilege");
					foreach (var tuple in roleSetting.Privileges)
					{
						soapCommand.SoapMessageBuilder.Body
							.BeginElement("common:Permission")
								.WriteField("common:Name", tuple.Item1.ToString())
								.WriteField("common:Enable", tuple.Item2)
							.EndElement("common:Permission");
					}
					soapCommand.SoapMessageBuilder.Body.EndElement("common:Privilege");
				}
				soapCommand.SoapMessageBuilder.Body.EndElement("deviceConfiguration:RoleSetting");
			}
			soapCommand.SoapMessageBuilder.Body
				.EndElement("deviceConfiguration:createRole");
			return soapCommand;
		}

		public OpenPlatformSoapCommand DeleteRole(string token, string roleName)
		{
			// Deletes by role name; nothing else is sent.
			var soapCommand = this.CreateSoapCommand("deleteRole", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:deleteRole")
					.WriteField("deviceConfiguration:RoleName", roleName)
				.EndElement("deviceConfiguration:deleteRole");
			return soapCommand;
		}

		public OpenPlatformSoapCommand GetRoleNames(string token)
		{
			// Unlike the other DeviceInfo calls, this one keeps the default SoapAction, because
			// CreateSoapCommand gets no disable flag.
			var soapCommand = this.CreateSoapCommand("getRoleNames", "/DeviceService/DeviceInfo", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("deviceInfo:getRoleNames");
			return soapCommand;
		}

		public OpenPlatformSoapCommand ExportRoleInfoFile(string token)
		{
			// The export format is fixed to "XML".
			var soapCommand = this.CreateSoapCommand("exportRoleInfoFile", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("deviceConfiguration:exportRoleInfoFile")
					.WriteField("deviceConfiguration:ExportFileFormat", "XML")
				.EndElement("deviceConfiguration:exportRoleInfoFile");
			return soapCommand;
		}

		/// <summary>
		/// The file content is Base64-encoded inline into RoleInfo. A null fileContent makes
		/// Convert.ToBase64String throw. methodType defaults to Overwrite.
		/// </summary>
		public OpenPlatformSoapCommand ImportRoleInfoFile(string token, string filename, byte[] fileContent, ImportMethodNameTypes methodType = ImportMethodNameTypes.Overwrite)
		{
			var soapCommand = this.CreateSoapCommand("importRoleInfoFile", "/DeviceService/DeviceConfiguration", token, true);
			soapCommand.SoapMessageBuilder.Body
			.BeginElement("deviceConfiguration:importRoleInfoFile")
				.WriteField("deviceConfiguration:FileName", filename)
				.WriteField("deviceConfiguration:RoleInfo", Convert.ToBase64String(fileContent))
				.WriteField("deviceConfiguration:MethodType", methodType.ToString())
			.EndElement("deviceConfiguration:importRoleInfoFile");
			return soapCommand;
		}
		#endregion

		#region Workflows (Display Buttons) ...
		public OpenPlatformSoapCommand GetAllWorkflow(string token)
		{
			// Lists every workflow through the WorkflowService namespace.
			var soapCommand = this.CreateSoapCommand("getAllWorkflow", "/WorkflowService", token);
			soapCommand.SoapMessageBuilder.Body
				.WriteElement("workflowService:getAllWorkflow");
			return soapCommand;
		}

		/// <summary>
		/// Both filters are optional. WorkflowId is written only when id has a value, and a
		/// non-empty jobType is wrapped in a Job element.
		/// </summary>
		public OpenPlatformSoapCommand GetWorkflow(string token, int? id, string jobType = null)
		{
			var soapCommand = this.CreateSoapCommand("getWorkflow", "/WorkflowService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("workflowService:getWorkflow");
			if (id.HasValue)
			{
				soapCommand.SoapMessageBuilder.Body.WriteField("workflowService:WorkflowId", id.Value);
			}
			if (!string.IsNullOrEmpty(jobType))
			{
				soapCommand.SoapMessageBuilder.Body
					.BeginElement("workflowService:Job")
						.WriteField("workflowService:JobType", jobType)
					.EndElement("workflowService:Job");
			}
			soapCommand.SoapMessageBuilder.Body
				.EndElement("workflowService:getWorkflow");
			return soapCommand;
		}

		/// <summary>
		/// WorkflowId is paired with a non-empty check on id; a null or empty id gives an empty
		/// endWorkflow element.
		/// </summary>
		public OpenPlatformSoapCommand EndWorkflow(string token, string id, string jobType = null)
		{
			var soapCommand = this.CreateSoapCommand("endWorkflow", "/WorkflowService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("workflowService:endWorkflow")
					.WriteFieldWhen(!string.IsNullOrEmpty(id), "workflowService:WorkflowId", id);
			soapCommand.SoapMessageBuilder.Body
				.EndElement("workflowService:endWorkflow");
			return soapCommand;
		}

		/// <summary>
		/// Same shape as EndWorkflow under the resumeWorkflow wrapper.
		/// </summary>
		public OpenPlatformSoapCommand ResumeWorkflow(string token, string id, string jobType = null)
		{
			var soapCommand = this.CreateSoapCommand("resumeWorkflow", "/WorkflowService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("workflowService:resumeWorkflow")
					.WriteFieldWhen(!string.IsNullOrEmpty(id), "workflowService:WorkflowId", id);
			soapCommand.SoapMessageBuilder.Body
				.EndElement("workflowService:resumeWorkflow");
			return soapCommand;
		}

		/// <summary>
		/// Same shape under suspendWorkflow.
		/// </summary>
		public OpenPlatformSoapCommand SuspendWorkflow(string token, string id, string jobType = null)
		{
			var soapCommand = this.CreateSoapCommand("suspendWorkflow", "/WorkflowService", token);
			soapCommand.SoapMessageBuilder.Body
				.BeginElement("workflowService:suspendWorkflow")
					.WriteFieldWhen(!string.IsNullOrEmpty(id), "workflowService:WorkflowId", id);
			soapCommand.SoapMessageBuilder.Body
				.EndElement("workflowService:suspendWorkflow");
			return soapCommand;
		}
		#endregion

		#region Utilities ...
		/// <summary>
		/// The value is formatted as it is, with no conversion to UTC. A literal Z is appended
		/// whatever the DateTime kind, so callers must pass a UTC value. The colons follow the
		/// current culture's time separator.
		/// </summary>
		public string ToUtcString(DateTime datetime)
		{
			return datetime.ToString("yyyy-MM-ddTHH:mm:ssZ");
		}

		/// <summary>
		/// Every public method starts here. For example, "getLog" with
		/// "/DeviceService/DeviceRecord" gives FullNamespace base + "/DeviceService/DeviceRecord"
		/// and SoapAction base + "/DeviceService/DeviceRecord/getLog". The returned command owns a
		/// new, non-indented builder.
		/// </summary>
		private OpenPlatformSoapCommand CreateSoapCommand(string commandName, string subNamespace, string token = null, bool disableDefaultSoapAction = false)
		{
			var result = new OpenPlatformSoapCommand
			{
				CommandName = commandName,
				FullNamespace = this.NamespaceBase + subNamespace,
				SoapMessageBuilder = SoapMessageBuilder.EmptyNotIndented()
			};
			// Installs the preset's prefix declarations on every message, so prefixed names such
			// as common:Token or deviceConfiguration:Enable resolve.
			result.SoapMessageBuilder.CustomNamespaces = this.AllNamespaces;
			// With the disable flag set, SoapAction is null instead of FullNamespace + "/" +
			// commandName.
			result.SoapMessageBuilder.SoapAction = disableDefaultSoapAction == false ? result.FullNamespace + "/" + commandName : null;
			// A null or empty token writes no header. Login, LoginMDS and LogoutMDS rely on this,
			// since they pass no token.
			if (!string.IsNullOrEmpty(token))
			{
				this.AppendTokenHeader(result.SoapMessageBuilder, token);
			}
			return result;
		}

		/// <summary>
		/// Writes common:sessionHeader/common:Token into the message header. Each command calls it
		/// at most once, from CreateSoapCommand.
		/// </summary>
		private void AppendTokenHeader(SoapMessageBuilder soapMessageBuilder, string token)
		{
			soapMessageBuilder
				.Header
				.BeginElement("common:sessionHeader")
					.WriteField("common:Token", token)
				.EndElement("common:sessionHeader");
		}

		/// <summary>
		/// Matches only the first letters of the culture, ignoring case: "en-GB" gives QWERTY,
		/// "FR-ca" gives AZERTY and "de-CH" gives QWERTZ. Anything else, such as "es-ES", falls
		/// back to QWERTY. The contract check rejects a null or empty culture.
		/// </summary>
		private string GuessBestKeyboardLayout(string culture)
		{
			Contract.NotNullOrEmpty(culture, nameof(culture));
			if (culture.StartsWith("en", StringComparison.OrdinalIgnoreCase))
			{
				return "QWERTY";
			}
			if (culture.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
			{
				return "AZERTY";
			}
			if (culture.StartsWith("de", StringComparison.OrdinalIgnoreCase))
			{
				return "QWERTZ";
			}
			return "QWERTY";
		}

		private string FormatCulture(string culture)
		{
			// Keeps characters 0–1 in lower case and 3–4 in upper case, skipping the separator at
			// index 2. Both "pt-br" and "pt_BR" therefore give "pt_BR". The culture needs at least
			// five characters, because a shorter string makes Substring throw
			// ArgumentOutOfRangeException.
			string formattedStyled = culture.Substring(0, 2).ToLowerInvariant() + "_" + culture.Substring(3, 2).ToUpperInvariant();

			// The exact match is ordinal against the normalised form, so case in the input no
			// longer matters at this point.
			if (PermittedLocales.Contains(formattedStyled))
			{
				return formattedStyled;
			}

			// Fallback by language only: for example, "en-XX" returns the first entry starting
			// with "en" in the set's enumeration order, which HashSet does not promise to be the
			// order listed. With no match, as for "xx-YY", the result is null and callers leave
			// out Preference.
			string formatNoStyle = PermittedLocales.FirstOrDefault(l => l.StartsWith(formattedStyled.Substring(0, 2), StringComparison.OrdinalIgnoreCase));
			return formatNoStyle;
		}

		/// <summary>
		/// Parsing ignores case. As Enum.TryParse does, it also accepts numeric strings and
		/// comma-separated names, and on failure, including null input, it returns false with
		/// result set to the enum's default value.
		/// </summary>
		public static bool TryParse(string value, out UserEventNames result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out DeviceEventNames result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out WorkflowEventNames result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out LogTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out GetLogRetrievalFilterKeys result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out CounterNameTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out PrinterCounterNameTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		/// <summary>
		/// Null or blank input returns false at once, with result Unknown.
		/// </summary>
		public static bool TryParse(string value, out AccessTypes result)
		{
			result = AccessTypes.Unknown;
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}
			// Slashes are removed before parsing, so "A/B" is parsed as "AB". A failed parse
			// overwrites the Unknown preset with the enum's default value.
			value = value.Replace("/", string.Empty);
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out WorkflowStatus result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out WorkflowStatusReasons result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out HardKeys result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out RoleTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out RolePermissionNames result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out UserAuthenticationModes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out PinAuthenticationModes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out PrintJobModes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out EMailAuthenticationModes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out LDAPServerTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out HomeDirectoryServerTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out DirectoryServiceAuthenticationType result)
		{
			return Enum.TryParse(value, true, out result);
		}

		public static bool TryParse(string value, out ImportMethodNameTypes result)
		{
			return Enum.TryParse(value, true, out result);
		}
		#endregion

	}
}
