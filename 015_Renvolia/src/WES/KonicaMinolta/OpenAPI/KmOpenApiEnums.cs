namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
#pragma warning disable 1591

	// https://www.knowledge-base.jp/cqs/posforum.nsf/0/a53da3b5e0f36ea64925809600627a99?OpenDocument&

	public enum KMDataType
	{
		/// <summary>
		/// Values 100 to 106 stand for the same requests as in KMScreenType. Below 100 the numbers
		/// differ: JobTicket is 2 here and 1 there, so never convert between the two by casting.
		/// </summary>
		Unknown = 0,

		/// <summary>Categorie</summary>
		Category = 1,

		/// <summary>Ecran de Saisie JobTicket</summary>
		JobTicket = 2,

		/// <summary>Ecran Message</summary>
		Message = 3,

		/// <summary>Ecran permettant d'ajouter des controles PMV sur l'ecran JobTicket (types pris en charge: StringMessageControl, NumericControl, TextControl</summary>
		Control = 4,

		/// <summary>Ecran affichant une image</summary>
		BitmapMessage = 5,

		/// <summary>Envoi d'un repertoire de fichiers</summary>
		Directory = 6,

		/// <summary>Envoi d'un fichier</summary>
		File = 7,

		/// <summary>Optional Message???</summary>
		OptionalMessage = 100,

		/// <summary>Demande de recharge de la page HTML</summary>
		BrowserReload = 101,

		/// <summary>Demande d'affichage des parametres applicatif (Configuration du KonicaMinolta Box)</summary>
		Boxsetting = 102,

		/// <summary>Demande d'affichage des parametres "Lecture" (KonicaMinolta Box)</summary>
		LoadingSetting = 103,

		/// <summary>Demande d'affichage des parametres "Impriment" Applicatif (KonicaMinolta Box)</summary>
		PrintSettings = 104,

		/// <summary>Demande d'affichage de la liste des travaux (KonicaMinolta Box)</summary>
		JobList = 105,

		/// <summary>KonicaMinolta Scan and Print (Registration) Screen</summary>
		RegistrationScreen = 106,
	}

	/// <summary>
	/// Unknown is 0, so a default value reads as Unknown. Value 6 is unused.
	/// </summary>
	public enum KMScreenType
	{
		/// <summary>ECRAN INCONNU</summary>
		Unknown = 0,

		/// <summary>Ecran de Saisie du JobTicket</summary>
		JobTicket = 1,

		/// <summary>Ecran d'authentification</summary>
		Authentication = 2,

		/// <summary>Ecran de message simple</summary>
		Message = 3,

		/// <summary>Ecran de choix des catégories de JobTicket affichées sur la partie GaucheHaut du Jobticket</summary>
		Categorie = 4,

		/// <summary>Ecran des personnalisation de l'affichage et des parametres par défaut</summary>
		CustomSettings = 5,

		/// <summary>Ecran d'affichage d'un répertoire</summary>
		Directory = 7,

		/// <summary>Ecran d'affichage de la liste des fichiers</summary>
		FileList = 8,

		/// <summary>Ecran d'affichage d'une image bitmap JPG ou GIF</summary>
		Bitmap = 9,

		/// <summary>Ecran de message simple avec bouton 'OK' et 'Annuler'</summary>
		PollingMessage = 10,

		/// <summary>Ecran de message simple avec bouton 'OK' et bouton URL</summary>
		MessageWithLinkButton = 11,

		/// <summary>Ecran de Saisie optionnelle</summary>
		OptionalMessage = 100,

		/// <summary>Rechargement de page HTML</summary>
		BrowserReload = 101,

		/// <summary>Paramètres de Box</summary>
		BoxSettings = 102,

		/// <summary>Paramètres de Lecture</summary>
		ReadSettings = 103,

		/// <summary>Paramètres d'impression</summary>
		PrintSettings = 104,

		/// <summary>Liste des jobs</summary>
		JobList = 105,

		/// <summary>Enregistrement des applications</summary>
		Registration = 106,
	}

	/// <summary>
	/// Numbers 13 and 15 are skipped and there is no 0, so a default value matches no member.
	/// </summary>
	public enum KmSettingType
	{
		Logout = 1,
		ScreenSaver = 2,
		DefaultPanel = 3,
		Browser = 4,
		JobLog = 5,
		Fax = 6,
		Preview = 7,
		PrintWithoutAuth = 8,
		FunctionLimitation = 9,
		Cache = 10,
		ServerDownCounterLimit = 11,
		SSO = 12,
		FreeJob = 14,
		ScanToHome = 16,
		AdminPrivilegeLogin = 17,
		SimpleAuthenticationSetting = 18,
	}

	/// <summary>Error codes of the Result that WES answers to a device request (DevRes...)</summary>
	public static class ErrorCode
	{
		/// <summary>The request's method is unknown: the pull-print and scan handlers answer it with 7 too</summary>
		public const int NotImplemented = 7;
		public const int NotLicensed = 1;
		public const int UnknownScreen = 2;
		public const int AuthorizationFailuer = 3;
		public const int CannotFindUserID = 4;
		public const int CannotFindAccountID = 5;
		public const int UpgradeRequired = 6;
	}

	/// <summary>Error codes of the Result that WES answers to a job-management request</summary>
	public static class KmOpenApiErrorCode
	{
		/// <summary>The request's method is unknown, answered as the pull-print and scan handlers do</summary>
		public const int UndefinedError = 7;
	}

	/// <summary>Types of the screens that the authentication application sends (Screen/Type)</summary>
	public static class KMScreenTypes
	{
		public const int KMScreenTypeLocal = 1;
		public const int KMScreenTypeHelp = 2;
		public const int KMScreenTypeMonitorDefault = 3;
	}

	/// <summary>Types of the events that a device sends with DevReqExtGetScreen (EventInfo/Type)</summary>
	public static class KMEventTypes
	{
		/// <summary>Apart from the KMEventType values, and not 0, which a device asking for the standard screen ScrAuthMain sends</summary>
		public const int KMUnAuthenticatedEvent = 2;
	}

	/// <summary>Types of the events that the pull-print application receives (EventInfo/Type)</summary>
	public enum KMEventType
	{
		ButtonPress,
		ItemSelect,
	}

	/// <summary>State of an authentication answer (AuthenticationState/State)</summary>
	public static class KMAuthenticationStatusType
	{
		/// <summary>The user is logged in, as AppReqExtNotifyAuthenticate sends it</summary>
		public const int KMAuthenticationStatusTypeCompleted = 1;

		/// <summary>A screen follows before the login completes, as the self-registration answers send it</summary>
		public const int KMAuthenticationStatusTypeCustomScreen = 2;
	}

	/// <summary>MeaningType of a control</summary>
	public static class KMCtrlDataPurposeType
	{
		public const int KMCtrlDataPurposeTypeLogin = 1;
	}

	/// <summary>UsageType of a control: 1, as KmUsageType.All of every control of the authentication settings</summary>
	public static class KMCtrlDataType
	{
		public const int KMCtrlDataTypeControl = 1;
	}

	/// <summary>EditType of a control</summary>
	public static class KMCtrlEditDataType
	{
		/// <summary>Entered before the screen is sent: 3, as KmEditType.Mandatory of the login fields (1 shows a read-only label)</summary>
		public const int KMCtrlEditDataTypeBeforeSending = 3;
	}

	/// <summary>Type of a control: a string control is 1, as KmControlType.StringControl</summary>
	public static class KMCtrlType
	{
		public const int KMCtrlTypeString = 1;
	}

	/// <summary>DisplayType of a string control: 1 shows the input and 2 masks it</summary>
	public static class KMCharDisplayType
	{
		public const int KMCharDisplayTypeUserName = 1;
		public const int KMCharDisplayTypeNonShowPassword = 2;
	}

	/// <summary>KeyBoardType of a string control: 1, as KmKeyboardType.LocationDependent of most login fields</summary>
	public static class KMKeyboardType
	{
		public const int KMKeyboardTypeEditable = 1;
	}

	/// <summary>Type of the RegistrationType that the setup requests send</summary>
	public enum KmSetupApiRegistrationType
	{
		Application,
		CommonIcon,
	}

#pragma warning restore 1591
}
