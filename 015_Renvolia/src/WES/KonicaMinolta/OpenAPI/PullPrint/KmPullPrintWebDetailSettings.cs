using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.PullPrint
{
	using System;
	using System.Text;

	/// <summary>
	/// Contient les détails des paramètrages de la fonction Pull Print et du
	/// navigateur web integré a la machine pour les imprimantes de type PullPrint
	/// </summary>
	/// <remarks>La WES permet d'affiner les paramètres de cette commande</remarks>
	public class KmPullPrintWebDetailSettings : IKmDetailSettings
	{
		public const string DefaultPullPrintPath = "/dsp/KonicaMinolta/2.0/{0}/Web/Jobs";

		#region Enums...

		/// <summary>
		/// Type d'affichage de la barre d'état
		/// </summary>
		public enum DisplayType
		{
			DoNotDisplay = 1,
			Display = 2,
		}

		/// <summary>
		/// Paramètrage du type d'authentification demandée à l'enlèvement
		/// </summary>
		public enum AuthenticationType
		{
			/// <summary>Champ invalide</summary>
			Invalid = 0,
			/// <summary>Effectuer une authentification silencieuse (user/pass entrées dans le champ Url, encodées en B64)</summary>
			Silent = 1,
			/// <summary>Effectuer une ouverture de session normale sur la machine (Affichage de la fenêtre de connexion)</summary>
			None = 2,
			/// <summary>Effectuer une authentification custom (WES Spécifique)</summary>
			Custom = 3,
		}

		#endregion

		/// <summary>
		/// Type d'application
		/// </summary>
		public KmApplicationType Type { get { return KmApplicationType.BrowserPullPrint; } }

		/// <summary>
		/// URL de la page web de liste des travaux
		/// </summary>
		public string URL { get; set; }

		/// <summary>
		/// Timeout de la connexion web
		/// </summary>
		/// <remarks>
		/// -1 pas de timeout; valeur par defaut sur la MFP semble être 60000, inutile de set la valeur dans ce cas
		///  Unité en milli-secondes, défini la valeur de timeout pour chaque requete soumise au serveur web
		/// Une fois ce délai dépassé, la machine affichera la fenêtre de connexion pour ouvrir une
		/// nouvelle session avec l'utilisateur
		/// </remarks>
		public int WebTimeout { get; set; }

		/// <summary>
		/// Type d'affichage de la barre d'état
		/// </summary>
		public DisplayType StatusBarDisplayType { get; set; }

		/// <summary>
		/// Type d'affichage de la barre d'outils
		/// </summary>
		public DisplayType ToolBarDisplayType { get; set; }

		/// <summary>
		/// Nom ou IP de l'hôte distant
		/// </summary>
		public string SoapPrimaryAddress { get; set; }

		/// <summary>
		/// Port d'accès au serveur SOAP
		/// </summary>
		public int SoapPrimaryPortNo { get; set; }

		/// <summary>
		/// Timeout en cas de non réponse du serveur SOAP
		/// </summary>
		public int SoapPrimaryTimeout { get; set; }

		/// <summary>
		/// Activation des connexions SSL
		/// </summary>
		/// <remarks>Attention, doit etre en accord avec le paramètrage du serveur, sinon cela ne fonctionnera pas</remarks>
		public bool SslEnabled { get; set; }


		/// <summary>
		/// Noeud d'application PULL-PRINT correspondant à celui des méthode distantes
		/// </summary>
		/// <remarks>Taille fixe de 6 caractères</remarks>
		public string SoapAppNode { get; set; }

		/// <summary>
		/// Construit les paramètres et l'URL d'accès aux travaux selon la version de l'instance
		/// </summary>
		public KmPullPrintWebDetailSettings(string srvHost, int srvPort, bool isSecure, string queueId, string instanceVersion)
		{
			string path = null;
			// Only "V2" and "V3" are accepted; any other value, including null, throws before URL
			// is set.
			switch(instanceVersion)
			{
				case "V2":
					// For example, "V2" builds the Jobs action on KMWeb20 with the queue id as
					// queueId (V3: deviceId), the parameters of their routes.
					path = KMHelper.App.GenerateActionUrl("Jobs", "KMWeb20", new { queueId });
					break;
				case "V3":
					path = KMHelper.App.GenerateActionUrl("Jobs", "KMWeb30", new { deviceId = queueId });
					break;
				default:
					throw new ArgumentException("unknown instanceVersion " + instanceVersion);
			}
			// The scheme follows isSecure, so the page URL and the SOAP SslEnabled flag are set
			// independently.
			URL = KTL.FormatHttpUrl(srvHost, isSecure, srvPort, path);

		}

        /// <summary>
        /// Appends two sibling fragments, PullPrint then BrowserInfo, with no enclosing element, so
        /// the caller must supply the surrounding document.
        /// </summary>
        public void SerializeToXml(StringBuilder sb)
        {
            Contract.NotNull(sb, nameof(sb));

			// All checks run before anything is appended, so a failure leaves sb unchanged rather
			// than holding a partial fragment.
			if (String.IsNullOrEmpty(this.URL))
				throw new ArgumentNullException("url");
			// SoapAppNode must be 1 to 6 characters; null, empty or 7 characters or more is
			// rejected.
			if (String.IsNullOrEmpty(this.SoapAppNode) || this.SoapAppNode.Length > 6)
				throw new ArgumentException("SoapAppNode");

			sb.Append("<PullPrint><OpenAPIProtocolSetting><PrimarySetting>")  ;
			sb.Append("<Address>").Append(this.SoapPrimaryAddress).Append("</Address>");
			sb.Append("<PortNo>").Append(this.SoapPrimaryPortNo).Append("</PortNo>");
			// The device encodes this flag as 2 for on and 1 for off, the same scale as
			// DisplayType.
			sb.Append("<SslSetting>").Append("<Enable>").Append(SslEnabled ? 2 : 1).Append("</Enable>").Append("</SslSetting>");
			sb.Append("<TimeOut>").Append(this.SoapPrimaryTimeout).Append("</TimeOut>");
			sb.Append("</PrimarySetting></OpenAPIProtocolSetting><PullFunction>");
			// Job notifications go to the same address, port and SSL flag as the primary SOAP
			// setting; this block carries no TimeOut.
			sb.Append("<AppNode>").Append(this.SoapAppNode).Append("</AppNode><JobNotifySetting><Entry>1</Entry>");
			sb.Append("<OpenAPIProtocolSetting><PrimarySetting>");
            sb.Append("<Address>").Append(this.SoapPrimaryAddress).Append("</Address>");
            sb.Append("<PortNo>").Append(this.SoapPrimaryPortNo).Append("</PortNo>");
			sb.Append("<SslSetting>").Append("<Enable>").Append(SslEnabled ? 2 : 1).Append("</Enable>").Append("</SslSetting>");
			sb.Append("</PrimarySetting></OpenAPIProtocolSetting>").Append("</JobNotifySetting>");
			// The value 1 matches AuthenticationType.Silent.
			sb.Append("<AuthenticationType>1</AuthenticationType>");
			sb.Append("<WithRelayServerAuthentication>1</WithRelayServerAuthentication>");
			sb.Append("</PullFunction>");
			sb.Append("</PullPrint>");
			sb.Append("<BrowserInfo>");
			sb.Append("<FolderID>").Append(Renvolia.Oem.Wes.OpenApi.PrintAppId).Append("</FolderID>");
            sb.Append("<TimeOut>").Append(this.WebTimeout).Append("</TimeOut>");
			sb.Append("<Cookie>2</Cookie>");
			sb.Append("<PrimaryURL>").Append(this.URL).Append("</PrimaryURL>");
			sb.Append("<StatusBarSetting><Type>1</Type></StatusBarSetting>");
			sb.Append("</BrowserInfo>");
		}
	}
}
