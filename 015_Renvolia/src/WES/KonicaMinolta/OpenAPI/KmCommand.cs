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

#pragma warning restore 1591
}
