using Renvolia.Collections.Caching;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Authentication;
using Renvolia.Authentification;
using Renvolia.WES.Controllers;
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.V30.Models
{
	/// <summary>
	/// Plain data holder for the job list page, with no checks of its own. It carries the same
	/// price, quota and billing settings as JobDetails30ViewModel, plus AllDocsChecked. Nothing
	/// here keeps PricePrecision non-negative or requires Quota to be set when QuotaEnabled is
	/// true. Changing how prices or billing codes are shown on one page means changing the matching
	/// property on the other model too, because the two are set separately.
	/// </summary>
	public class Jobs30ViewModel
	{
		///<summary>Indique si l'utilisateur est autorisé à désenregistrer les jobs</summary>
		public bool AllowUnregister { get; set; }

        /// <summary>All jobs in the result are checked by default </summary>
        public bool AllDocsChecked { get; set; }

        /// <summary>Le zoom Posii est activé</summary>
        public bool EnableZoom { get; set; }

        /// <summary>L'édition de DocArea est autorisée</summary>
        public bool EnableEdit { get; set; }

        /// <summary>Indique si les previews sont activées</summary>
        public bool EnablePreviews { get; set; }

		///<summary>Indique le label de l'unité de prix utilisée pour l'affichage</summary>
		public string PriceDisplayMode { get; set; }

		/// <summary>Indique si la monnaie est affichée à gauche</summary>
		public bool DisplayCurrencyBefore { get; set; }

		///<summary>Indique l'unité monétaire</summary>
		public string CurrencyUnit { get; set; }

		/// <summary>Indique le facteur de conversion affecté à l'unité monétaire</summary>
		public double PriceFactor { get; set; }

		///<summary>Indique le nb de décimale pour l'unité monétaire</summary>
		public int PricePrecision { get; set; }

        ///<summary>Si l'affichage des quotas est activé ou non </summary>
        public bool QuotaEnabled { get; set; }

        /// <summary>Quotas </summary>
        public WesQuota Quota { get; set; }

		///<summary>Indique si l'utilisateur peut sélectionner un code de refacturation pour un de ses document</summary>
		public bool BillingCodesEnabled { get; set; }

		///<summary>Indique si l'utilisateur doit obligatoirement renseigner un code de refacturation pour lancer un job</summary>
		public bool BillingCodeMandatory { get; set; }

        ///<summary>Indique si l'utilisateur peut modifier le code de billing des documents</summary>
        public bool CanChangeBillingCodes { get; set; }
		
		///<summary>Indique si l'utilisateur doit impérativement sélectionner un code de refacturation</summary>
		public bool MustRegisterCode { get; set; }

        /// <summary>Label du code de refacturation courant</summary>
        public string CurrentBillingCode { get; set; }

		/// <summary>Code de la derniere erreur survenue qui doit être affichée à l'utilisateur</summary>
		public string ErrorCode { get; set; }

		/// <summary>Indique si les messages définis par la Policy doivent être affichés </summary>
		public bool DisplayPolicyMsgs { get; set; }
	}
}
