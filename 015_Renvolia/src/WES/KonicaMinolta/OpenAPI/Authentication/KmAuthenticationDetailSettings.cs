using System;
using System.Text;

using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Authentication
{
	/// <summary>Définit les paramètres de configuration de l'application d'authentification KM OpenAPI</summary>
	/// <remarks>
	/// Cette classe peut être sérialisée en XML pour envoi à OpenAPI
	/// </remarks>
	public class KmAuthenticationDetailSettings : IKmDetailSettings
	{
		#region Constantes XML "magiques" de la config de l'applicatif ....

		private const int DOWNLOAD_TYPE_DYNAMIC = 1;
		private const int DOWNLOAD_TYPE_STATIC = 2;

		private const int NOTIFY_TIMING_USER_LOGOUT = 1;
		private const int NOTIFY_TIMING_END_OF_JOB = 2;

		private const int LIMIT_TYPE_COUNTERS = 1;
		private const int LIMIT_TYPE_CREDITS = 2;

		internal const string SCREEN_ID_LOGIN = "ScrAuthMain";
		internal const string SCREEN_ID_CUSTOM ="ScrCustom";
		internal const string SCREEN_ID_MESSAGE = "ScrAuthMessage";
		internal const string SCREEN_ID_HELP = "ScrAuthHelp";
		internal const string SCREEN_ID_SELFREG = "ScrSelfReg";
		internal const string SCREEN_ID_SIMPLECODE = "ScrSimpleCode";
		internal const string SCREEN_ID_SEARCHCODE = "ScrSearchCodes";

		internal const string CONTROL_ID_SIMPLECODE = "CtrlSimpleCode";
		internal const string CONTROL_ID_SEARCHCODE = "CtrlSearchCode";

		#endregion

		#region Champs privés ...

		/// <summary>Version de la fonction d'authentification utilisée par la device</summary>
		protected KmFunctionVersion m_authVersion;

		/// <summary>Mode d'authentification</summary>
		protected AuthenticationMode m_authMode;
		/// <summary>Si true, utilise l'authentification matérielle au niveau de la machine</summary>
		protected bool m_useNetworkDevice = true;
		/// <summary>Indique si on utilise le mode d'authentification 1.1 (simplifié)</summary>
		protected bool m_useAuth11Mode;

		/// <summary>Si true, des paramètres additionnels sont passés au serveur d'authentification après connexion</summary>
		protected bool m_customSettingsEnabled;
		/// <summary>Titre de l'écran de connexion</summary>
		protected string m_screenTitle;
		/// <summary>Message affiché lors de l'authentification</summary>
		protected string m_screenMessage;

		protected string m_msgFields;
		protected string m_msgContact;

		/// <summary>Code langue utilisé dans l'écran de login</summary>
		protected KmLanguageCode m_langCode;

		protected KMCodesType m_codesType;

		#endregion

		#region Champs publics ...

		/// <summary>Définit le serveur principal utilisé par l'application</summary>
		public KmServerSetting PrimaryServer;

		/// <summary>Définit le serveur secondaire utilisé par l'application (peux être <see cref="KmServerSetting.IsEmpty"/> si non défini)</summary>
		public KmServerSetting SecondaryServer;

		/// <summary>Ecran utilisé par la machine (Lecteur intégré ou non, Code simple ou choix dans la liste)</summary>
		public KmAuthenticationDevice AuthDevice;

		/// <summary>Si true, la device notifie le serveur de la déconnexion de l'utilisateur (par défaut: true avec la version 4.9+) </summary>
		public bool? LogoutNotification;

		/// <summary>Si true, les balises SecondaryServer sont toujours incluses dans la configuration envoyées aux devices, même si le champs est vide (par défaut, uniquement avec la version 4.2+) </summary>
		public bool? ForceSerializeSecondaryServer;

		#endregion

		#region Constructeurs ...

		/// <summary>Crée une instance de la classe</summary>
		/// <param name="version">Version de l'application d'authentification installée sur la machine</param>
		public KmAuthenticationDetailSettings(KmFunctionVersion version, bool? forceSerSecServ)
		{
			// The explicit forcing choice is stored first; SwitchVersion then validates the
			// version type and may set LogoutNotification.
			ForceSerializeSecondaryServer = forceSerSecServ;
			this.SwitchVersion(version);
		}

		#endregion

		#region Propriétés ...

		/// <summary>Version de la fonction d'authentification utilisée par la device</summary>
		public KmFunctionVersion AuthVersion { get { return m_authVersion; } }

		/// <summary>Retourne le mode d'authentification</summary>
		public AuthenticationMode Authentication { get { return m_authMode; } set { m_authMode = value; } }
		/// <summary>Active l'envoi de paramètres personnalisés après le login</summary>
		public bool CustomSettingsEnabled { get { return m_customSettingsEnabled; } set { m_customSettingsEnabled = value; } }
		/// <summary>Retourne ou définit le titre de l'écran de login</summary>
		public string ScreenTitle { get { return m_screenTitle; } set { m_screenTitle = value; } }
		/// <summary>Retourne ou définit le titre du message affiché à l'écran</summary>
		public string ScreenMessage { get { return m_screenMessage; } set { m_screenMessage = value; } }
		/// <summary>Message affiché sous les champs de saisie</summary>
		public string MessageFields { get { return m_msgFields; } set { m_msgFields = value; } }
		/// <summary>Message de contact affiché sous les champs de saisie</summary>
		public string MessageContact { get { return m_msgContact; } set { m_msgContact = value; } }
		/// <summary>Code langue de l'écran de login</summary>
		public KmLanguageCode LangCode { get { return m_langCode; } set { m_langCode = value; } }

		/// <summary>Si true active l'utilisation de l'authentification matérielle au niveau de la machine</summary>
		public bool UseNetworkDeviceAuthentication { get { return m_useNetworkDevice; } set { m_useNetworkDevice = value; } }

		/// <summary>Si true, active l'utilisation du mode d'authentification 1.1 (simplifié)</summary>
		public bool UseAuth11Mode { get { return m_useAuth11Mode; } set { m_useAuth11Mode = value; } }

		/// <summary>Type de contrôle utilisé pour saisir le code de facturation</summary>
		public KMCodesType CodesType { get { return m_codesType; } set { m_codesType = value; } }

		/// <summary>Culture (ex: "fr-CH") pour les messages de l'espace de login</summary>
		public string Culture { get; set; }

		/// <summary>Si true, indique que l'on va utiliser les Quota pour cette machine</summary>
		public bool UseQuota { get; set; }

		/// <summary>Nom du dossier où sont situés les fichiers HTML utilisés par KM Browser Autentification</summary>
		public string BrowserFolderId { get; set; }

		/// <summary>Nom du fichier HTML principal utilisé pour l'authentification</summary>
		public string PrimaryFileName { get; set; }

		/// <summary>Nom du fichier HTML secondaire utilisé pour l'authentification</summary>
		public string SecondaryFileName { get; set; }

		#endregion

		#region IKmDetailSettings Members ...

		/// <summary>Retourne <see cref="KmApplicationType.Authentication"/> pour indiquer de quelle type d'applicaiton il s'agit</summary>
		public KmApplicationType Type { get { return KmApplicationType.Authentication; } }

		#endregion

		#region Méthodes statiques ...

		/// <summary>Retourne un instance basique de <see cref="KmAuthenticationDetailSettings"/></summary>
		public static KmAuthenticationDetailSettings CreateSimple(KmFunctionVersion version, string server, int port, bool sslEnabled, int timeout, AuthenticationMode authMode, string title, string message, bool? forceSerSecServ)
		{
			// SecondaryServer and the other fields keep their defaults. SerializeToXml still
			// throws if message is null or authMode is Invalid.
			return new KmAuthenticationDetailSettings(version, forceSerSecServ)
			{
				Authentication = authMode,
				PrimaryServer = new KmServerSetting(server, port, sslEnabled, timeout),
				ScreenTitle = title,
				ScreenMessage = message,
			};
		}

		#endregion

		#region Méthodes privées ...

		/// <summary>Ajoute une section XML pour représenter un contrôle de saisie de texte (StringControl)</summary>
		private static void AppendStringControl(StringBuilder sb, string id, KmMeaningType meaningType, string label, KmEditType editType, int iconNumber, string message, KmKeyboardType keyboardType, bool secret, int minSize, int maxSize)
		{
			// The common control fields come first, then the type-specific child element.
			sb.Append("<Control>");
			AppendCommonControl(sb, KmControlType.StringControl, id, null, label, message, null, meaningType, editType, iconNumber, KmUsageType.All);
			sb.Append("<StringControl>");
			sb.Append("<Value />");
			// DisplayType 2 masks the input and 1 shows it.
			sb.Append("<DisplayType>").Append(secret ? "2" : "1").Append("</DisplayType>");
			sb.Append("<KeyBoardType>").Append((int)keyboardType).Append("</KeyBoardType>");
			// A Min of 0 is still written here, unlike in the numeric control. A maxSize of 0 or
			// less omits Max, which the Card mode uses.
			if (minSize >= 0) sb.Append("<Min>").Append(minSize).Append("</Min>");
			if (maxSize > 0) sb.Append("<Max>").Append(maxSize).Append("</Max>");
			sb.Append("</StringControl>");
			sb.Append("</Control>");
		}

		/// <summary>Ajoute une section XML pour représenter un contrôle de saisie numérique (NumericControl)</summary>
		private static void AppendNumericControl(StringBuilder sb, string id, KmMeaningType meaningType, string label, KmEditType editType, int iconNumber, string message, KmInputType inputType, bool secret, int minSize, int maxSize)
		{
			sb.Append("<Control>");
			AppendCommonControl(sb, KmControlType.NumericControl, id, null, label, message, null, meaningType, editType, iconNumber, KmUsageType.All);
			// Only numeric controls carry this screen update setting.
			sb.Append("<CustomScreenUpdateSetting><Enable>1</Enable></CustomScreenUpdateSetting>");
			sb.Append("<NumericControl>");
			sb.Append("<DisplayType>").Append(secret ? "2" : "1").Append("</DisplayType>");
			sb.Append("<InputType>").Append((int)inputType).Append("</InputType>");
			// Min is written only when it is above 0, so the PIN and PUK callers that pass 0 get
			// no Min. Int32.MaxValue is written as 2147483647.
			if (minSize > 0) sb.Append("<Min>").Append(minSize).Append("</Min>");
			if (maxSize > 0) sb.Append("<Max>").Append(maxSize).Append("</Max>");
			sb.Append("</NumericControl>");
			sb.Append("</Control>");
		}

		/// <summary>
		/// This is a read-only label with EditType Show; the text is XML-encoded.
		/// </summary>
		private static void AppendTextControl(StringBuilder sb, string id, string text, int iconNumber, KmUsageType usageType = KmUsageType.All)
		{
			sb.Append("<Control>");
			AppendCommonControl(sb, KmControlType.TextControl, id, null, null, null, null, KmMeaningType.Other, KmEditType.Show, iconNumber, usageType);
			XmlEncoder.AppendXmlEncoded(sb.Append("<TextControl><Value>"), text).Append("</Value></TextControl>");
			sb.Append("</Control>");
		}

		/// <summary>
		/// Simple codes give a mandatory string control of 1 to 16 characters. Every other type,
		/// Unknown included, gives a search control of 0 to 64 characters with a search button. The
		/// caller skips Unknown.
		/// </summary>
		protected static void AppendCodeControl(StringBuilder sb, KMCodesType type, string culture)
		{
			if (type == KMCodesType.Simple)
			{
				AppendStringControl(sb, CONTROL_ID_SIMPLECODE, KmMeaningType.Project,
				                    WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("openapi/authentication/enterbillingcodelabel"),
				                    KmEditType.Mandatory, 2,
				                    WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("openapi/authentication/enterbillingcodemsg"),
				                    KmKeyboardType.AlphaNum, false, 1, 16);
			}
			else
			{
				sb.Append("<Control>");
				AppendCommonControl(sb, KmControlType.SearchStringControl, CONTROL_ID_SEARCHCODE, null,
				                    WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("openapi/authentication/enterbillingcodelabel"),
				                    WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("openapi/authentication/enterbillingcodemsg"),
				                    null,
				                    KmMeaningType.Project, KmEditType.Show, 0, KmUsageType.All);
				sb.Append("<SearchStringControl><Value /><ListType>2</ListType><ListButton><ID>PROJSRCH</ID><Name>")
					.Append(WmlMessages.CurrentApplication.GetLanguagePack(culture, false).GetMessage("openapi/authentication/searchbuttonlabel"))
					.Append("</Name></ListButton>");
				sb.Append("<KeyBoardType>1</KeyBoardType><Min>0</Min><Max>64</Max></SearchStringControl>");
				sb.Append("</Control>");
			}
		}

		/// <summary>
		/// The element order is fixed: optional Name, CustomName, Message and ShortMessage (each
		/// omitted when null), then ID, MeaningType, UsageType, EditType, the optional Icon, and
		/// Type. An iconNumber of 0 or less omits Icon.
		/// </summary>
		private static void AppendCommonControl(StringBuilder sb, KmControlType controlType, string id, string name, string customName, string message, string shortMessage, KmMeaningType meaningType, KmEditType editType, int iconNumber, KmUsageType usageType = KmUsageType.All)
		{
			if (name != null) XmlEncoder.AppendXmlEncoded(sb.Append("<Name>"), name).Append("</Name>");
			if (customName != null) XmlEncoder.AppendXmlEncoded(sb.Append("<CustomName>"), customName).Append("</CustomName>");
			if (message != null) XmlEncoder.AppendXmlEncoded(sb.Append("<Message>"), message).Append("</Message>");
			if (shortMessage != null) XmlEncoder.AppendXmlEncoded(sb.Append("<ShortMessage>"), shortMessage).Append("</ShortMessage>");
			XmlEncoder.AppendXmlEncoded(sb.Append("<ID>"), id).Append("</ID>");
			sb.Append("<MeaningType>").Append((int)meaningType).Append("</MeaningType>");
			sb.Append("<UsageType>").Append((int)usageType).Append("</UsageType>");
			sb.Append("<EditType>").Append((int)editType).Append("</EditType>");
			if (iconNumber > 0) sb.Append("<Icon><No>").Append(iconNumber).Append("</No></Icon>");
			sb.Append("<Type>").Append((int)controlType).Append("</Type>");
		}

		#endregion

		/// <summary>Sérialise la configuration dans un document XML</summary>
		/// <param name="sb">Buffer de sortie pour le XML généré</param>
		public void SerializeToXml(StringBuilder sb)
		{
			Contract.NotNull(sb, "sb");

			// All checks run before anything is appended, so a rejected profile leaves sb
			// untouched. The title is required only when custom settings are on, but the message
			// is always required.
			if (m_authMode == AuthenticationMode.Invalid) throw new InvalidOperationException("Authentication Mode specified in the profile is invalid");
			if (m_customSettingsEnabled && m_screenTitle == null) throw new InvalidOperationException("CustomSettingsTitle property was not specified in the profile");
			if (m_screenMessage == null) throw new InvalidOperationException("ScreenMessage property was not specified in the profile");
			if (this.PrimaryServer.IsEmpty) throw new InvalidOperationException("PrimaryServer property was not specified in the profile");

			sb.Append("<Authentication>");

			// Protocol OpenAPI servers
			sb.Append("<AuthenticationOpenAPIProtocolSetting>");
			PrimaryServer.SerializeTo(sb, "PrimarySetting");

			//From 4.2, SecondaryServer tag is always sent to device by default (MANTIS 87524)
			bool forceSerSec = this.ForceSerializeSecondaryServer.HasValue ? this.ForceSerializeSecondaryServer.Value
				: (m_authVersion.Major == 4 && m_authVersion.Minor >= 2) || m_authVersion.Major > 4;

			// If ForceSerializeSecondaryServer is null, forcing defaults to on for version 4.2 and
			// later. For example, 4.1 gives false and 4.2 or 5.0 give true. A set secondary server
			// is always written; an empty one is written as an empty SecondarySetting only when
			// forced, and otherwise omitted.
			if (!SecondaryServer.IsEmpty)
				SecondaryServer.SerializeTo(sb, "SecondarySetting");
			else if( forceSerSec )//Don't send if it's not forced
				KmServerSetting.SerializeEmptyTo(sb, "SecondarySetting");
			sb.Append("</AuthenticationOpenAPIProtocolSetting>");

			// Functionnalités
			sb.Append("<AuthenticationFunction>");
			// The download type is always static; the confirmation screen is always off.
			KmOpenApiHelper.AppendField(sb, "DownloadType", DOWNLOAD_TYPE_STATIC);
			KmOpenApiHelper.AppendField(sb, "ConfirmationScreen", false);
			KmOpenApiHelper.AppendField(sb, "Authentication", true);
			KmOpenApiHelper.AppendField(sb, "FunctionLimit", true);
			KmOpenApiHelper.AppendField(sb, "CounterManagement", true);
			// CounterLimit follows UseQuota for every version, while its CounterLimitSetting block
			// below is written only for major version 2 and later.
			KmOpenApiHelper.AppendField(sb, "CounterLimit", this.UseQuota);
			// In 1.1 mode, neither the default-application block nor NetworkDeviceAuthentication
			// is sent.
			if (!m_useAuth11Mode)
			{
				sb.Append("<UserConfiguration><DefaultApplication>");
				KmOpenApiHelper.AppendField(sb, "Enable", true);
				KmOpenApiHelper.AppendField(sb, "ChangeDefaultApplication", true);
				sb.Append("</DefaultApplication></UserConfiguration>");
			}

			if (!m_useAuth11Mode)
			{
				KmOpenApiHelper.AppendField(sb, "NetworkDeviceAuthentication", m_useNetworkDevice);
			}
			// Next, LogoutNotification picks the element value: true gives END_OF_JOB (2), false
			// gives USER_LOGOUT (1), and null leaves the element out.
			sb.Append("</AuthenticationFunction>");

			//From 4.9, No logout notify to OpenAPi Server send packet to align with OpenAPI 4.9
			if(LogoutNotification.HasValue)
				sb.Append("<LogoutNotificationSetting>").Append(this.LogoutNotification.Value ? NOTIFY_TIMING_END_OF_JOB : NOTIFY_TIMING_USER_LOGOUT).Append("</LogoutNotificationSetting>");

			// The language sent to the panel is always English; LangCode is read here but then
			// replaced.
			KmLanguageCode userPanelLanguage = m_langCode;

			//MANTIS 0100688 : Disable Language setting from Tunnel
			userPanelLanguage = KmLanguageCode.English;
			sb.Append("<Langcode>").Append((int)userPanelLanguage).Append("</Langcode>");

			// Web mode sends no panel controls; its page is described by BrowserInfo after the
			// closing tag.
			if (this.Authentication != AuthenticationMode.Web)
			{
				// Liste des contrôles utilisés pour l'écran de login
				sb.Append("<ControlList>");
				// ArraySize must equal the number of Control elements that follow. The
				// billing-code control is appended after the switch, so it is counted up front.
				// For example, PinCode with Simple codes gives 1 + 3 = 4.
				int count = 0 + ((m_codesType == KMCodesType.None) ? 0 : 1);
				var wml = WmlMessages.CurrentApplication.GetLanguagePack(this.Culture, false);
				// An unsupported mode throws here after "<Authentication>" and "<ControlList>"
				// were already appended, so sb then holds a partial document.
				switch (m_authMode)
				{
					case AuthenticationMode.PinCode:
						count += 3;
						// The count is written before the controls it describes.
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendNumericControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterpincodelabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterpincodemsg"), KmInputType.NumericKeyPad, true, 0, Int32.MaxValue);

						AppendTextControl(sb, "Label1", m_msgFields != null ? m_msgFields : wml.GetMessage("openapi/authentication/enterpincodehelp"), 1);
						AppendTextControl(sb, "Label2", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.PinCodeVirtualKeyb:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterpincodelabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterpincodemsg"), KmKeyboardType.AlphaNum, true, 1, 64);

						AppendTextControl(sb, "Label1", m_msgFields != null ? m_msgFields : wml.GetMessage("openapi/authentication/enterpincodehelp"), 1);
						AppendTextControl(sb, "Label2", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);

						break;

					case AuthenticationMode.PukCode:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendNumericControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterpukcodelabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterpukcodemsg"), KmInputType.NumericKeyPad, true, 0, Int32.MaxValue);
						AppendTextControl(sb, "Label1", m_msgFields != null ? m_msgFields : wml.GetMessage("openapi/authentication/enterpukcodehelp"), 1);
						AppendTextControl(sb, "Label2", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.PukCodeVirtualKeyb:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterpukcodelabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterpukcodemsg"), KmKeyboardType.AlphaNum, true, 1, 64);
						AppendTextControl(sb, "Label1", m_msgFields != null ? m_msgFields : wml.GetMessage("openapi/authentication/enterpukcodehelp"), 1);
						AppendTextControl(sb, "Label2", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.Login:
						count += 2;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterloginlabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterloginmsg"), KmKeyboardType.Ascii, false, 1, 64);
						AppendTextControl(sb, "Label1", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.LoginPassword:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterloginlabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterloginmsg"), KmKeyboardType.LocationDependent, false, 1, 64);
						AppendStringControl(sb, "Pwd1", KmMeaningType.UserPassword, wml.GetMessage("openapi/authentication/enterpwdlabel"), KmEditType.Mandatory, 2,
							wml.GetMessage("openapi/authentication/enterpwdmsg"), KmKeyboardType.LocationDependent, true, 0, 64);
						AppendTextControl(sb, "Label1", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.LoginPIN:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/enterloginlabel"), KmEditType.Mandatory, 1,
							wml.GetMessage("openapi/authentication/enterloginmsg"), KmKeyboardType.LocationDependent, false, 1, 64);
						AppendStringControl(sb, "Pwd1", KmMeaningType.UserPassword, wml.GetMessage("openapi/authentication/enterpinlabel"), KmEditType.Mandatory, 2,
							wml.GetMessage("openapi/authentication/enterpinmsg"), KmKeyboardType.LocationDependent, true, 0, 64);
						AppendTextControl(sb, "Label1", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdeskforgot"), 1);
						break;

					case AuthenticationMode.Card:
						count += 3;
						KmOpenApiHelper.AppendField(sb, "ArraySize", count);
						AppendStringControl(sb, "User1", KmMeaningType.UserName, wml.GetMessage("openapi/authentication/swipecardlabel"), KmEditType.Hide, 1,
							wml.GetMessage("openapi/authentication/swipecardmsg"), KmKeyboardType.Ascii, false, 1, 0);

						AppendTextControl(sb, "Label1", m_msgFields != null ? m_msgFields : wml.GetMessage("openapi/authentication/swipecardhelp"), 1);
						AppendTextControl(sb, "Label2", m_msgContact != null ? m_msgContact : wml.GetMessage("openapi/authentication/contacthelpdesklost"), 1);
						break;

					default:
						throw new InvalidOperationException(String.Concat("Authentication mode '", m_authMode.ToString(), "' is not supported"));
				}
				//MANTIS 0090647, 0090649 : Add billing code control to authentication screen
				if (m_codesType != KMCodesType.None)
					AppendCodeControl(sb, m_codesType, this.Culture);

				sb.Append("</ControlList>");

				// Liste des états des contrôles
				sb.Append("<ControlStateList><ArraySize>1</ArraySize><ControlState>");
				// AuthDevice writes its own part of the single ControlState.
				this.AuthDevice.SerializeTo(sb);
				sb.Append("<State><DisusedControlList>");
				// Each listed ID must be a control created above. LoginPIN and Card fall to the
				// default case and list none.
				switch (m_authMode)
				{
					case AuthenticationMode.LoginPassword:
						sb.Append("<ArraySize>2</ArraySize><Control><ID>User1</ID></Control><Control><ID>Pwd1</ID></Control>");
						break;

					case AuthenticationMode.Login:
					case AuthenticationMode.PinCode:
					case AuthenticationMode.PinCodeVirtualKeyb:
					case AuthenticationMode.PukCode:
					case AuthenticationMode.PukCodeVirtualKeyb:
						sb.Append("<ArraySize>1</ArraySize><Control><ID>User1</ID></Control>");
						break;

					default:
						sb.Append("<ArraySize>0</ArraySize>");
						break;
				}
				sb.Append("</DisusedControlList></State></ControlState></ControlStateList>");

				// Liste des parties d'écrans utilisés
				if (m_codesType != KMCodesType.None)
				{
					sb.Append("<ScreenPartsList>");
					KmOpenApiHelper.AppendField(sb, "ArraySize", 2);

					// ===== Contrôles personnalisés dans l'écran principal
					sb.Append("<ScreenParts>");
					KmOpenApiHelper.AppendField(sb, "ID", SCREEN_ID_LOGIN);
					sb.Append("<ControlList>");
					// count is reset here because this screen part lists only the main-screen
					// controls. The billing-code control sits in its own screen part below, so it
					// is not counted.
					switch (m_authMode)
					{
						case AuthenticationMode.PinCode:
						case AuthenticationMode.PukCode:
						case AuthenticationMode.PinCodeVirtualKeyb:
						case AuthenticationMode.PukCodeVirtualKeyb:
							count = 3;
							KmOpenApiHelper.AppendField(sb, "ArraySize", count);
							sb.Append("<Control><ID>User1</ID></Control>");
							sb.Append("<Control><ID>Label1</ID></Control>");
							sb.Append("<Control><ID>Label2</ID></Control>");
							break;

						case AuthenticationMode.Login:
							count = 2;
							KmOpenApiHelper.AppendField(sb, "ArraySize", count);
							sb.Append("<Control><ID>User1</ID></Control>");
							sb.Append("<Control><ID>Label1</ID></Control>");
							break;

						case AuthenticationMode.LoginPassword:
						case AuthenticationMode.LoginPIN:
							count = 3;
							KmOpenApiHelper.AppendField(sb, "ArraySize", count);
							sb.Append("<Control><ID>User1</ID></Control>");
							sb.Append("<Control><ID>Pwd1</ID></Control>");
							sb.Append("<Control><ID>Label1</ID></Control>");
							break;

						case AuthenticationMode.Card:
							count = 3;
							KmOpenApiHelper.AppendField(sb, "ArraySize", count);
							sb.Append("<Control><ID>User1</ID></Control>");
							sb.Append("<Control><ID>Label1</ID></Control>");
							sb.Append("<Control><ID>Label2</ID></Control>");
							break;

						default:
							throw new InvalidOperationException(String.Concat("Authentication mode '", m_authMode.ToString(), "' is not supported"));
					}
					sb.Append("</ControlList>");
					sb.Append("</ScreenParts>");

					// ===== Contrôles personnalisés dans l'écran Codes de facturation
					sb.Append("<ScreenParts>");
					// This screen ID and the control ID below must match the branch taken in
					// AppendCodeControl. Simple pairs with ScrSimpleCode and CtrlSimpleCode; any
					// other type pairs with ScrSearchCodes and CtrlSearchCode.
					KmOpenApiHelper.AppendField(sb, "ID", m_codesType == KMCodesType.Simple ? SCREEN_ID_SIMPLECODE : SCREEN_ID_SEARCHCODE);
					KmOpenApiHelper.AppendField(sb, "Message", wml.GetMessage("openapi/authentication/enterbillingcodemsg"));
					sb.Append("<CancelButton>");
					KmOpenApiHelper.AppendField(sb, "Entry", 2);
					KmOpenApiHelper.AppendField(sb, "ID", "CANCEL");
					sb.Append("</CancelButton>");
					sb.Append("<ControlList>");
					KmOpenApiHelper.AppendField(sb, "ArraySize", "1");
					sb.Append("<Control><ID>").Append(m_codesType == KMCodesType.Simple ? CONTROL_ID_SIMPLECODE : CONTROL_ID_SEARCHCODE).Append("</ID></Control>");
					sb.Append("</ControlList>");
					sb.Append("</ScreenParts>");
					sb.Append("</ScreenPartsList>");
				}
			}

			// ----------- <Screen> --------------
			sb.Append("<Screen>");
			// This must match SCREEN_ID_LOGIN, which the screen part above also uses.
			sb.Append("<ID>ScrAuthMain</ID>");
			XmlEncoder.AppendXmlEncoded(sb.Append("<Message>"), ScreenMessage).Append("</Message>");
			sb.Append("<Type>").Append((int)KMScreenType.Authentication).Append("</Type>");

			// pas de bouton "Devices" multifonction
			sb.Append("<LinkButtonList><ArraySize>0</ArraySize></LinkButtonList>");

			sb.Append("<Authentication>");
			XmlEncoder.AppendXmlEncoded(sb.Append("<Title>"), ScreenTitle).Append("</Title>");
			// The CustomSetting Type is 2 when custom settings are enabled and 1 otherwise.
			sb.Append("<CustomSetting><ID>ScrCustom</ID><Type>")
				.Append(m_customSettingsEnabled ? '2' : '1')
				.Append("</Type><Name>Custom settings</Name></CustomSetting>");
			sb.Append("</Authentication>");
			sb.Append("</Screen>");

			// Counter management is sent only from major version 2 on. It notifies at end of job,
			// or at logout in 1.1 mode.
			if (m_authVersion.Major >= 2)
			{
				sb.Append("<CounterManagementSetting>");
				KmOpenApiHelper.AppendField(sb, "NotifyTiming", !m_useAuth11Mode ? NOTIFY_TIMING_END_OF_JOB : NOTIFY_TIMING_USER_LOGOUT);
				sb.Append("</CounterManagementSetting>");
				if (this.UseQuota)
				{
					sb.Append("<CounterLimitSetting>");
					sb.Append("<JobDelete><DeleteType>1</DeleteType></JobDelete>"); //Keep job after log out
					KmOpenApiHelper.AppendField(sb, "LimitType", LIMIT_TYPE_CREDITS);
					KmOpenApiHelper.AppendField(sb, "DisplayBalance", NOTIFY_TIMING_END_OF_JOB);
					KmOpenApiHelper.AppendField(sb, "DisplayBalanceType", NOTIFY_TIMING_END_OF_JOB);
					sb.Append("<AccountMapNotifyTiming>");
					KmOpenApiHelper.AppendField(sb, "FaxAccountMapNotifyTiming", 1);
					sb.Append("</AccountMapNotifyTiming>");
					sb.Append("</CounterLimitSetting>");
				}
			}

			sb.Append("</Authentication>");

			if (this.Authentication == AuthenticationMode.Web)
			{
				sb.Append("<BrowserInfo>");
				XmlEncoder.AppendXmlEncoded(sb.Append("<FolderID>"), this.BrowserFolderId).Append("</FolderID>");
				XmlEncoder.AppendXmlEncoded(sb.Append("<TimeOut>"), "60").Append("</TimeOut>");
				KmOpenApiHelper.AppendField(sb, "Cookie", false);
				XmlEncoder.AppendXmlEncoded(sb.Append("<PrimaryURL>"), "file:///Browser/Application/" + this.BrowserFolderId + "/" + this.PrimaryFileName).Append("</PrimaryURL>");
				// The secondary URL is sent only when a secondary file name is set.
				if (!String.IsNullOrEmpty(this.SecondaryFileName))
				{
					XmlEncoder.AppendXmlEncoded(sb.Append("<SecondaryUrl>"), "file:///Browser/Application/" + this.BrowserFolderId + "/" + this.SecondaryFileName).Append("</SecondaryUrl>");
				}
				sb.Append("<StatusBarSetting><Type>1</Type></StatusBarSetting>");
				sb.Append("</BrowserInfo>");
			}
		}

		/// <summary>Modifie la version de l'applicatif utilisé</summary>
		public void SwitchVersion(KmFunctionVersion version)
		{
			// Both the panel application and the browser application types are accepted. Any other
			// type throws before the stored version changes.
			if (version.Type != KmApplicationType.Authentication &&
				version.Type != KmApplicationType.BrowserAuthentication)
				throw new ArgumentException("Invalid function version type", "version");

			m_authVersion = version;

			//From 4.9, Notify Logout
			if (version.Major > 4 || version.Major == 4 && version.Minor >= 9)
			{
				this.LogoutNotification = true;
			}
		}

		/// <summary>
		/// Modes d'authen­tifi­ca­tion sup­por­tés par l'applicatif d'authen­tifi­ca­tion KM Open API
		/// </summary>
		public enum AuthenticationMode
		{
			/// <summary>Mode invalide</summary>
			Invalid = 0,
			/// <summary>Code PIN (chiffres uniquement)</summary>
			PinCode = 1,
			/// <summary>Code PUK (chiffres uniquement)</summary>
			PukCode = 2,
			/// <summary>Login seul</summary>
			Login = 3,
			/// <summary>Login + Mot de passe</summary>
			LoginPassword = 4,
			/// <summary>Login + Code PIN</summary>
			LoginPIN = 5,
			/// <summary>Lecteur de carte</summary>
			Card = 6,
			/// <summary>Code PIN (clavier virtuel)</summary>
			PinCodeVirtualKeyb = 7,
			/// <summary>Code PUK (clavier virtuel)</summary>
			PukCodeVirtualKeyb = 8,
			/// <summary>Mode authen­tifi­ca­tion Web (seulement avec KM Browser Application)</summary>
			Web = 9,
		}
	}
}
