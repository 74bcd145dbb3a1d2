using Renvolia.Serialization.Json;

namespace Renvolia.WES.Web.V30.Models
{
	/// <summary>
	/// Login page model with the same authentication, banner and billing fields as
	/// GalleryV30ViewModel. Unlike that model, no property carries a JsonProperty attribute, so
	/// serialized names follow the serializer's defaults instead of the camel-case names the
	/// gallery model declares.
	/// </summary>
	public class LoginV30ViewModel
	{
		public LoginPage LandingPage { get; set; }

		///<summary>Vérouillage de l'administration</summary>
		public AdminLoginMode AdminLoginMode { get; set; }

		/// <summary>Indique si le mode anonymous est accepté par le serveur</summary>
		public bool IsAuthAnonymousEnabled { get; set; }

		/// <summary>Texte de l'option d'identification anonyme</summary>
		public string AnonymousButtonText { get; set; }

		/// <summary>Indique si le PUK est accepté par le serveur, quel que soit l'environnement</summary>
		public bool IsAuthPUKEnabled { get; set; }

		/// <summary>Indique si le LoginPIN est accepté par le serveur, quel que soit l'environnement</summary>
		public bool IsAuthLoginPINEnabled { get; set; }

		///<summary>Indique si le LoginPassword est accepté par le serveur, quel que soit l'environnement</summary>
		public bool IsAuthLoginPwdEnabled { get; set; }

		///<summary>Indique si l'authentification par carte est accepté par le serveur</summary>
		public bool IsCardEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par PUK est acceptée par le serveur, quel que soit l'environnement</summary>
		public bool IsSelfRegPUKEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par LoginPIN est acceptée par le serveur, quel que soit l'environnement</summary>
		public bool IsSelfRegLoginPINEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par LoginPassword est acceptée par le serveur, quel que soit l'environnement</summary>
		public bool IsSelfRegLoginPwdEnabled { get; set; }

		///<summary>Indique Le mode d'authentification secondaire</summary>
		public string SecondAuthenticationMode { get; set; }

		///<summary>Url de la bannière large</summary>
		public string LargeBannerUrl { get; set; }

		///<summary>Url de la bannière petite</summary>
		public string SmallBannerUrl { get; set; }

		/// <summary>Code de la derniere erreur survenue qui doit être affichée à l'utilisateur</summary>
		public string ErrorCode { get; set; }

		public bool BillingCodesEnabled { get; set; }

		public bool BillingCodeMandatory { get; set; }

		/// <summary>Indique si l'utilisateur peut sélectionner un code de refacturation pour un de ses documents</summary>
		public bool CanChangeBillingCode { get; set; }

		/// <summary>Indique si le Navbar doit afficher le lien Help</summary>
		public bool DisplayHelp { get; set; }

		/// <summary>Indique si le Navbar doit afficher le lien Languages </summary>
		public bool DisplayLang { get; set; }
	}
}
