using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools.Crystal;
using Renvolia.Tools;
using Renvolia.WES.Models;
using Renvolia.Web;
using Renvolia.Authentification;

namespace Renvolia.WES.Web.V30.Models {
	/// <summary>
	/// Page model for the gallery page. Properties marked JsonProperty serialize under the names
	/// given; the billing, help, language and routing properties have no such attribute.
	/// </summary>
	public class GalleryV30ViewModel
	{
		public LoginPage LandingPage { get; set; }

		/// <summary>Mode détaillé du vérrouillage de l'administration</summary>
		[JsonProperty("adminLoginMode")]
		public AdminLoginMode AdminLoginMode { get; set; }

		/// <summary>Indique si le mode anonymous est accepté par le serveur</summary>
		[JsonProperty("isAuthAnonymousEnabled")]
		public bool IsAuthAnonymousEnabled { get; set; }

		/// <summary>Texte de l'option d'identification anonyme</summary>
		[JsonProperty("anonymousButtonText")]
		public string AnonymousButtonText { get; set; }

		/// <summary>Indique si le PUK est accepté par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isAuthPUKEnabled")]
		public bool IsAuthPUKEnabled { get; set; }

		/// <summary>Indique si le LoginPIN est accepté par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isAuthLoginPINEnabled")]
		public bool IsAuthLoginPINEnabled { get; set; }

		///<summary>Indique si le LoginPassword est accepté par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isAuthLoginPwdEnabled")]
		public bool IsAuthLoginPwdEnabled { get; set; }

		///<summary>Indique si l'authentification par carte est accepté par le serveur</summary>
		[JsonProperty("isCardEnabled")]
		public bool IsCardEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par PUK est acceptée par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isSelfRegPUKEnabled")]
		public bool IsSelfRegPUKEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par LoginPIN est acceptée par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isSelfRegLoginPINEnabled")]
		public bool IsSelfRegLoginPINEnabled { get; set; }

		///<summary>Indique si l'auto-inscription par LoginPassword est acceptée par le serveur, quel que soit l'environnement</summary>
		[JsonProperty("isSelfRegLoginPwdEnabledd")]
		public bool IsSelfRegLoginPwdEnabled { get; set; }

		///<summary>Indique Le mode d'authentification secondaire</summary>
		[JsonProperty("secondAuthenticationMode")]
		public string SecondAuthenticationMode { get; set; }

		///<summary>Url de la bannière large</summary>
		[JsonProperty("largeBannerUrl")]
		public string LargeBannerUrl { get; set; }

		///<summary>Url de la bannière petite</summary>
		[JsonProperty("smallBannerUrl")]
		public string SmallBannerUrl { get; set; }

		/// <summary>Code de la derniere erreur survenue qui doit être affichée à l'utilisateur</summary>
		[JsonProperty("errorCode")]
		public string ErrorCode { get; set; }

		public bool BillingCodesEnabled { get; set; }

		public bool BillingCodeMandatory { get; set; }

		public bool CanChangeBillingCode { get; set; }

		public bool DisplayHelp { get; set; }

		public bool DisplayLang { get; set; }

		public string  RootingTableBasePath { get; set; }

		[JsonProperty("secretType")]
		public SecretType SecretType { get; set; }

		///<summary>Nom des attributs proposées sur la gallery</summary>
		[JsonProperty("searchPlaceHolder")]
		public List<string> SearchPlaceHolder { get; set; }

		/// <summary>
		/// Turns the SearchAttributes flags into the lowercase names the gallery offers. The order
		/// is always login, fullname, mail, whatever order the flags were combined in. Example:
		/// Login | Mail gives ["login", "mail"].
		/// </summary>
		public List<string> GetSearchAttributes(SearchAttributes searchAttributes)
		{
			var r = new List<string>();

            // A flag counts only when all of its bits are set, so a combined flag value matches
            // only if every part is present.
            if ((searchAttributes & SearchAttributes.Login) == SearchAttributes.Login)
            {
                r.Add("login");
            }

            if ((searchAttributes & SearchAttributes.FullName) == SearchAttributes.FullName)
            {
                r.Add("fullname");
            }

            if ((searchAttributes & SearchAttributes.Mail) == SearchAttributes.Mail)
            {
                r.Add("mail");
            }
			// A new list is built on each call, so the caller may change it freely. If no known
			// flag is set, the list is empty, never null.
			return r;
		}

	}
}
