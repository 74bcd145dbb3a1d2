using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentification;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.WES;
using Renvolia.WES.HP;
using Renvolia.WES.JavaScript;
using Renvolia.WES.Java;
using Renvolia.WES.JavaScript;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.Kyocera.HyPAS;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Models;
using Renvolia.WES.Ricoh.ScanAndShare;
using Renvolia.WES.Samsung.XOA;
using Renvolia.WES.Scan;
using Renvolia.WES.Sharp.OSA;
using Renvolia.WES.Xerox.EIP;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Configuration;
using Renvolia.Authentication;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.Watchdoc.Instances
{
	/// <summary>
	/// Classe de base pour touts les instances WES
	/// </summary>
	public abstract class WesInstance : InstanceBase
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "WesInstance");

		#region Constructeurs...

		protected WesInstance(WatchdocContext context, string id)
			:base(context, id)
		{
			
		}

		#endregion

		/// <summary>
		/// Crée la classe responsable d'une session MFP pour cette instance.
		/// </summary>
		/// <param name="queue">Queue utilisée par la session.</param>
		public abstract WesDeviceSessionHandler CreateSessionHandler(JobQueue queue);

		#region Public...

		/// <summary>
		/// Indique la version de jQuery à utiliser dans l'instance
		/// </summary>
		public JQueryVersion JQueryVersion
		{ get { return this.m_config.GetEnum("wes-config/jquery-version", JQueryVersion.v371); } }

		/// <summary>
		/// Indique le type d'instance.
		/// </summary>
		public string DeviceType
		{ get { return this.m_config.GetString("@type", string.Empty); } }

		/// <summary>
		/// Langue par défaut de l'instance
		/// </summary>
		public override string LanguageCode
		{ get { return this.m_config.GetString("lang-code", "AUTO"); } }

		/// <summary>
		/// Adresse du serveur WatchDoc (peut être une adresse publique, dynamique ou statique)
		/// </summary>
		public string ServerAddress
		{ 
			get 
			{
				// Any address-type other than the three named cases, including a misspelt one,
				// falls back to the server's public IP.
				string addressType = this.m_config.GetString("device/address-type", "server-ip");

				switch (addressType)
				{
					case "server-dns":
					{
						var server = this.Context.HttpServer;
						// The DNS name falls back to Context.ServerDns both when there is no HTTP
						// server and when it has no ServerName.
						return (server != null 
							? server.ServerName ?? this.Context.ServerDns
							: this.Context.ServerDns
						);
					}

					case "server-dns-alias":
						return this.Context.ServerAliasDns;

					case "static-address":
						// With no static-address configured, this returns an empty string, not the
						// public IP.
						return this.m_config.GetString("device/static-address", string.Empty);

					default:
						return this.Context.ServerPublicIp;
				}
			}
		}

		/// <summary>
		/// Versions de SSL/TLS à utiliser pour les admins, communications avec les devices
		/// </summary>
		public SslProtocols SslProtocols
		{
			get 
			{
				// This starts at None, and None is returned when the chosen source has use-system
				// set, because no flag is then added. For example, with use-server left at true
				// and no web/ssl-protocols keys, the result is Tls | Tls11 | Tls12 | 0x3000.
				SslProtocols protocols = SslProtocols.None;

				// When use-server is true, the device's own ssl-protocols flags are ignored and
				// the server's web settings decide.
				bool useServerSettings = this.ConfigNode.GetBoolean("device/ssl-protocols/use-server", true);

				if (useServerSettings)
				{
					if (!this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/use-system", false))
					{
						if (this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/ssl3", false)) protocols |= SslProtocols.Ssl3;
						if (this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/tls10", true)) protocols |= SslProtocols.Tls;
						if (this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/tls11", true)) protocols |= SslProtocols.Tls11;
						if (this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/tls12", true)) protocols |= SslProtocols.Tls12;
						// The tls13 key adds the raw value 0x3000 cast to SslProtocols rather than
						// a named member. The other flags follow the same pattern, with only ssl3
						// defaulting to off.
						if (this.Context.ConfigDsp.GetBoolean("web/ssl-protocols/tls13", true)) protocols |= (SslProtocols)0x3000;
					}
				}
				else
				{
					if (!this.ConfigNode.GetBoolean("device/ssl-protocols/use-system", false))
					{
						if (this.ConfigNode.GetBoolean("device/ssl-protocols/ssl3", false)) protocols |= SslProtocols.Ssl3;
						if (this.ConfigNode.GetBoolean("device/ssl-protocols/tls10", true)) protocols |= SslProtocols.Tls;
						if (this.ConfigNode.GetBoolean("device/ssl-protocols/tls11", true)) protocols |= SslProtocols.Tls11;
						if (this.ConfigNode.GetBoolean("device/ssl-protocols/tls12", true)) protocols |= SslProtocols.Tls12;
						if (this.ConfigNode.GetBoolean("device/ssl-protocols/tls13", true)) protocols |= (SslProtocols)0x3000;
					}
				}

				return protocols;
			}
		}

		#region Authentification...

		/// <summary>
		/// Authentification par clavier à l'IPD activée/désactivée
		/// </summary>
		public bool AuthKeybEnabled
		{ get { return this.m_config.GetBoolean("auth/keyb/@enabled", false); } }

		/// <summary>
		/// Mode de fonctionnement de l'authentification au clavier : "PUK" ou "USERPIN"
		/// Ne pas utiliser en version 4, la bonne méthode est AuthPUKEnabled, AuthLoginPINEnabled ou AuthLoginPwdEnabled
		/// </summary>
		public string KeyboardMode
		{ 
			get 
			{ 
				// From wesversion 4 the mode comes from the separate flags, tested in order, so
				// PUK wins when several are on. Version 3 and lower read the single mode string
				// instead.
				if (this.m_config.GetInt("@wesversion", 3) > 3)
				{
					if (this.AuthPUKEnabled) return "PUK";
					if (this.AuthLoginPINEnabled) return "LOGINPIN";
					if (this.AuthLoginPwdEnabled) return "LOGINPWD";
					return "NONE";
				}
				else
				{
					return this.m_config.GetString("auth/keyb/mode", string.Empty); 
				}
			} 
		}

		/// <summary>
		/// Login possible par clavier avec PUK ?
		/// </summary>
		public bool AuthPUKEnabled
		{ get { return this.m_config.GetBoolean("auth/keyb/@enabled", true) && this.m_config.GetBoolean("auth/keyb/puk_enabled", true); } }
		
		/// <summary>
		/// Login model (Login, Name)
		/// </summary>
		public string LoginMode
		{ get { return this.m_config.GetString("auth/keyb/login_mode", "Login"); } }

		/// <summary>
		/// Type du mot de passe attendu
		/// </summary>
		public SecretType SecretType
		{
			get
			{
				SecretType type;
				// A missing or unparseable value falls back to puk. This TryParse overload is
				// case-sensitive and also accepts numeric strings.
				if(!Enum.TryParse<SecretType>(this.m_config.GetString("auth/keyb/secret_type", string.Empty), out type))
					return SecretType.puk;
				return type;
			}
		}

		/// <summary>
		/// Type de recherche effectué...
		/// </summary>
		public SearchType SearchType
		{
			get
			{
				SearchType type;
				if(!Enum.TryParse<SearchType>(this.m_config.GetString("auth/keyb/search_type", string.Empty), out type))
					return SearchType.Exact;
				return type;
			}
		}

		/// <summary>
		/// Champ par lequel l'utilisateur doit être identifié
		/// </summary>
		public Field PrimaryField
		{
			get
			{
				Field @field;
				if(!Enum.TryParse<Field>(this.m_config.GetString("auth/keyb/primary_field", string.Empty), out @field))
					return Field.login;
				return @field;
			}
		}

		/// <summary>
		/// Champ par lequel l'utilisateur peut être identifié
		/// </summary>
		public Field SecondaryField
		{
			get
			{
				Field @field;
				if(!Enum.TryParse<Field>(this.m_config.GetString("auth/keyb/secondary_field", string.Empty), out @field))
					return Field.fullname;
				return @field;
			}
		}

		/// <summary>
		/// Any stored integer is cast to the flags enum without checking that it is a defined
		/// combination.
		/// </summary>
		public SearchAttributes SearchAttributes
		{ get { return (SearchAttributes)m_config.GetInt("auth/keyb/search_attributes", 7); } }

		/// <summary>
		/// Login possible par clavier avec la login-pin?
		/// </summary>
		public bool AuthLoginPINEnabled
		{ get { return this.m_config.GetBoolean("auth/keyb/@enabled", true) && this.m_config.GetBoolean("auth/keyb/loginpin_enabled", true); } }

		/// <summary>
		/// Login possible par clavier avec login-pwd ?
		/// </summary>
		/// <value>
		/// <c>true</c> if auth keyb is enabled and authenticate with its login-pwd; otherwise, <c>false</c>.
		/// </value>
		public bool AuthLoginPwdEnabled
		{ get { return this.m_config.GetBoolean("auth/keyb/@enabled", true) && this.m_config.GetBoolean("auth/keyb/loginpwd_enabled", false); } }

		/// <summary>
		/// Répertoire à utilister pour les utilisateurs authentifiés par clavier
		/// </summary>
		public virtual string KeyboardDomain
		{ get { string domain = this.m_config.GetString("auth/keyb/domain", "$DEFAULT$"); return string.IsNullOrEmpty(domain) || domain == "$DEFAULT$" ? this.Context.Directories.DefaultDirectory : domain; } }

		/// <summary>
		/// Authentification par carte activée/désactivée
		/// </summary>
		public bool AuthCardEnabled
		{ get { return this.m_config.GetBoolean("auth/card/@enabled", false); } }

		public bool SelfRegPUKEnabled
		{ get { return this.AuthCardEnabled && this.m_config.GetBoolean("auth/card/selfreg/puk_enabled", true); } }

		public bool SelfRegLoginPINEnabled
		{ get { return this.AuthCardEnabled && this.m_config.GetBoolean("auth/card/selfreg/loginpin_enabled", true); } }

		/// <summary>
		/// Activation du self-registration
		/// </summary>
		public bool SelfRegEnabled
		{
			get
			{
				// Version 3 and lower treat any selfreg string other than "NONE" as enabled,
				// compared case-sensitively.
				if (this.m_config.GetInt("@wesversion", 3) > 3)
				{
					return this.SelfRegLoginPINEnabled || this.SelfRegPUKEnabled || this.SelfRegLoginPwdEnabled;
				}
				else
				{
					return this.m_config.GetString("auth/card/selfreg", "NONE") != "NONE";
				}
			}
		}

		/// <summary>
		/// Login possible par login pwd avec la carte ?
		/// </summary>
		/// <value><c>true</c> if is auth login pwd enabled; otherwise, <c>false</c>.</value>
		public bool SelfRegLoginPwdEnabled
		{ get { return this.AuthCardEnabled && this.m_config.GetBoolean("auth/card/selfreg/loginpwd_enabled", false); } }

		/// <summary>
		/// Activation d'une seconde authentification du porteur de carte
		/// </summary>
		public bool SecondAuthenticationEnabled
		{ get { return this.m_config.GetBoolean("auth/card/second-auth/@enabled", false); } }

		/// <summary>
		/// Mode de seconde authentification du porteur de carte ("PUK" ou "NONE")
		/// </summary>
		public string SecondAuthenticationMode
		{ get { return this.m_config.GetString("auth/card/second-auth/mode", "NONE"); } }

		/// <summary>
		/// L'instance doit-elle ou non solicité 
		/// </summary>
		public bool BypassSecondauthIfDbOffline
		{ get { return this.m_config.GetBoolean("auth/card/second-auth/bypass-if-db-offline", false); } }

		/// <summary>
		/// Liste des filtres à inclure pour la secondauth (null si pas utilisé)
		/// </summary>
		public List<string> SecondAuthenticationFilters
		{
			get
			{
				var nodeList = this.m_config.SelectNodes("auth/card/second-auth/filters/filter");
				// This returns null when no filter nodes exist, but an empty list when nodes exist
				// and none carries an id.
				if (nodeList.Count == 0) return null;

				var list = new List<string>(nodeList.Count);
				foreach (XmlNode node in nodeList)
				{
					string id = node.GetAttribute("id", null);
					if (!string.IsNullOrEmpty(id)) list.Add(id);
				}
				return list;
			} 
		}

		/// <summary>
		/// Répertoire à utiliser pour les utilisateurs authentifiés par carte
		/// </summary>
		public virtual string CardDomain
		{ 
			get
			{
				// Unlike KeyboardDomain, an empty value is returned as it is here rather than
				// mapped to the default directory.
				string domain = this.m_config.GetString("auth/card/domain", "$DEFAULT$");
				if (domain == "$DEFAULT$") return this.Context.Directories.DefaultDirectory;
				// For $DEFAULTCARD$, this picks the first directory that can map users and whose
				// alias authority points at the default directory. If none matches, the literal
				// "$DEFAULTCARD$" is returned unchanged.
				if (domain == "$DEFAULTCARD$")
				{ //is meant to find the directory that is the default one for its cards...
					string cardsDomainFromDefaultDirectory = this.Context.Directories.EnumDirectories()
															.Where(d=>d.CanMapUsers)
															.Select(d=>new {d.Id, aliased = (d.Authority as IAliasAuthority).GetAliasedDirectory(d)})
															.Where(t=>t.aliased == this.Context.Directories.DefaultDirectory)
															.Select(t=>t.Id)
															.FirstOrDefault();
					if (!string.IsNullOrEmpty(cardsDomainFromDefaultDirectory))
                    {
						return cardsDomainFromDefaultDirectory;
					}
				}
                else
				{    
					return domain;
				}
				
                return domain;
			}
		}

		/// <summary>
		/// Format des eventuels numéros de cartes
		/// </summary>
		public string CardFormat
		{ get { return this.m_config.GetString("auth/card/format", String.Empty); } }

		/// <summary>
		/// Délais après envoi de la carte avant qu'elle ne soit insérer dans le formulaire.
		/// </summary>
		public int CardDelay
		{ get { return this.m_config.GetInt("auth/card/carddelay", 5); } }

		/// <summary>
		/// Mode de self-register
		/// </summary>
		public virtual string SelfRegMode
		{
			get
			{
				// The V4 modes are tested in a fixed order, PUK then LOGINPIN then LOGINPWD, so
				// the first enabled one is reported.
				if (this.m_config.GetInt("@wesversion", 3) > 3)
				{
					// en V4, il faut tester les différents modes
					if (this.SelfRegPUKEnabled) return "PUK";
					if (this.SelfRegLoginPINEnabled) return "LOGINPIN";
					if (this.SelfRegLoginPwdEnabled) return "LOGINPWD";
					return "NONE";
				}
				else
				{
					return this.m_config.GetString("auth/card/selfreg", "NONE");
				}
				
			}
		}

		/// <summary>
		/// Autorisation de se désenregistrer de la carte ?
		/// </summary>
		public virtual bool AllowUnregisterCard
		{ get { return this.m_config.GetBoolean("auth/card/allowunregister", true); } }

		/// <summary>
		/// Lors d'un passage en mode AWAKE, la carte est-elle détachée ?
		/// </summary>
		public virtual bool CardLogout
		{ get { return this.m_config.GetBoolean("auth/card/cardlogout", true); } }

		/// <summary>
		/// Chemin de base à utiliser pour les dossiers de profil utilisateurs
		/// </summary>
		public string HomeBasePath
		{ get { return this.m_config.GetString("auth/homefolder", null); } }

		/// <summary>
		/// Les utilisateurs d'un domaine UNC au moins doivent avoir un nom résolvable par DNS
		/// </summary>
		public bool ResolveDnsForHomeFolder
		{ 
			get
			{
				// si activé, on vérifie, si le domaine est un domaine NT, que le nom est résovable via DNS
				// si pas activé, on passera le nom brut cérésien
				return this.m_config.GetBoolean("auth/homefolderdnslookup", false);
			} 
		}

		/// <summary>
		/// Autorisation de login anonyme
		/// </summary>
		public bool AllowAnonymousLogin
		{ get { return this.m_config.GetBoolean("auth/anonymous/@enabled", false); } }

		/// <summary>
		/// Libellé du bouton anonyme dans l'IHM du FDI
		/// </summary>
		public string AnonymousButtonLabel
		{ get { return this.m_config.GetString("auth/anonymous/buttonlabel", ""); } }

		/// <summary>
		/// Compte utilisé pour l'impression anonyme
		/// </summary>
		public string AnonymousAccount
		{ get { return this.m_config.GetString("accounting/anonymousaccount", null); } }

		/// <summary>
		/// Redirection ? 
		/// </summary>
		public RedirectionMode AnonymousRedirection
		{
			get
			{
				RedirectionMode redirection;
				if(!Enum.TryParse<RedirectionMode>(this.m_config.GetString("auth/anonymous/redirect", "NONE"), out redirection))
					return RedirectionMode.NONE;
				return redirection;
			}
		}

		/// <summary>
		/// Nombre de vignettes à afficher en mode galerie
		/// </summary>
		public int NbUsersInGallery
		{ get { return this.m_config.GetInt("auth/keyb/nb_users", 50); } }

		#endregion

		#region Codes de Refacturation...

		/// <summary>
		/// Utilisation d'un code de facturation ? 
		/// </summary>
		public bool CodeEnabled
		{ get { return m_config.GetBoolean("billingcode/@enabled", false); } }

		/// <summary>
		/// Classification désirée de la portée de recherche effectif par les filtres optionnels.
		/// </summary>
		public DataSourceSearchOptions.SearchScope SearchScope
		{ 
			get 
			{ 
				// The scope is read once and cached. Later config changes are not seen until
				// ResetSearchOptions clears the cache.
				if (m_searchScope == null)
				{
					DataSourceSearchOptions.SearchScope scope;
					// If the text does not parse, TryParse leaves the enum's zero value in scope,
					// not the Both default named here. Parsing ignores case.
					Enum.TryParse(m_config.GetString("billingcode/searchscope", DataSourceSearchOptions.SearchScope.Both.ToString()), true, out scope);
					m_searchScope = scope;
				}
				return m_searchScope.Value;
			} 
		}
		private DataSourceSearchOptions.SearchScope? m_searchScope;

		/// <summary>
		/// Méthode de recherche désirée pour les filtres optionnels.
		/// </summary>
		public DataSourceSearchOptions.SearchMethod SearchMethod
		{ 
			get 
			{ 
				if (m_searchMethod == null)
				{
					DataSourceSearchOptions.SearchMethod method;
					// As with the scope, a value that does not parse leaves the enum's zero value,
					// not Prefix.
					Enum.TryParse(m_config.GetString("billingcode/searchmethod", DataSourceSearchOptions.SearchMethod.Prefix.ToString()), true, out method);
					m_searchMethod = method;
				}
				return m_searchMethod.Value;
			} 
		}
		private DataSourceSearchOptions.SearchMethod? m_searchMethod;

		/// <summary>
		/// Call this after the billingcode settings change so the next read of SearchScope or
		/// SearchMethod reloads them.
		/// </summary>
		public void ResetSearchOptions()
		{
			m_searchScope = null;
			m_searchMethod = null;
		}

		/// <summary>
		/// Obtient le data source identifant pour les codes.
		/// </summary>
		public IDataSource GetCodesSource()
		{
			// This returns null when billing codes are disabled or no datasource id is set.
			string id = CodeEnabled ? m_config.GetString("billingcode/datasource", null) : null;
			if (id == null) return null;
			return Context.DataSources.GetDataSource(id, false);
		}

		/// <summary>
		/// Obtient les options de recherches fixis par l'instance pour les codes de refacturation.
		/// </summary>
		public DataSourceSearchOptions GetCodesOptions()
		{
			var options = new DataSourceSearchOptions()
			{
				StringComparison = StringComparison.InvariantCultureIgnoreCase,
				FilterScope = this.SearchScope,
				FilterMethod = this.SearchMethod,
			};

			DataSourceSearchOptions.SearchOrder sortOrder;
			// An orderby value that does not parse leaves OrderBy at whatever the options
			// constructor set.
			if (Enum.TryParse(m_config.GetString("billingcode/orderby", "None"), true, out sortOrder))
			{
				options.OrderBy = sortOrder;
			}

			return options;
		}

		/// <summary>
		/// Nombre maximum de codes de refacturation affichables sur l'écran d'accueil
		/// </summary>
		public int MaxCodesDisplayed
		{ get { return this.m_config.GetInt("billingcode/maxnumber", 20); } }

		#endregion

		#region Quotas...

		/// <summary>
		/// Activation ou désactivation de la fonction Quota.
		/// </summary>
		public virtual bool QuotaEnabled
		{ get { return this.m_config.GetBoolean("quota/@enabled", false); } }

		#endregion

		#region POD...

		/// <summary>
		/// Mode de redirection
		/// </summary>
		public RedirectionMode RedirectMode
		{
			get
			{
				RedirectionMode redirect;
				if(!Enum.TryParse<RedirectionMode>(this.m_config.GetString("pod/redirect", "NONE"), out redirect))
					return RedirectionMode.NONE;
				return redirect;
			}
		}
		
		/// <summary>
		/// Tous les jobs de l'utilisateur sont-ils débloqués lors de sa connexion ?
		/// </summary>
		public bool UnblockAllAtLogin
		{ get { return this.m_config.GetBoolean("pod/unblockatlogin", false); } }
		
		/// <summary>
		/// Colonne de tri pour les jobs
		/// </summary>
		public string SortKey
		{ get { return this.m_config.GetString("pod/sortkey", "-date"); } }

		/// <summary>
		/// Affichage des sommes monétaires
		/// </summary>
		public string MonetaryDisplay 
		{ get { return this.QuotaEnabled ? "PRICE" : this.m_config.GetString("pod/price-display", "NONE");} }

		/// <summary>
		/// Logo client affichable ?
		/// </summary>
		public bool CustomLogo
		{ get { return this.m_config.GetBoolean("pod/customlogo", false); } }

		/// <summary>
		/// Le répertoire à utiliser pour charger le logo personnalisé
		/// </summary>
		public string LogoPath
		{ get { return this.m_config.GetString("logo-path", ""); } }

		/// <summary>
		/// Le répertoire à utiliser pour charger les images personnalisées
		/// </summary>
		public string CustomImagesPath
		{ get { return this.m_config.GetString("customimagespath", null); } }

		/// <summary>
		/// Les jobs à afficher sont-ils cochés ou non?
		/// </summary>
		public bool AllDocumentChecked
		{ get { return this.ConfigNode.GetBoolean("pod/alldocschecked", true); } }

		/// <summary>
		/// Impression des documents couleurs autorisée ?
		/// </summary>
		public bool CanPrintColorDocuments
		{ get { return this.m_config.GetBoolean("pod/can-print-color", true); } }

		/// <summary>
		/// Impression des documents grands formats autorisée ?
		/// </summary>
		public bool CanPrintLargeDocuments
		{ get { return this.m_config.GetBoolean("pod/can-print-large", false); } }

		/// <summary>
		/// Accounting du travail activé ?
		/// </summary>
		public bool WesAccounting
		{ get { return this.m_config.GetBoolean("accounting/enabled", false); } }

		#endregion POD


		/// <summary>
		/// Indique la version de l'interface graphique
		/// </summary>
		public string UiVersion
		{ get { return this.m_config.GetString("instance-ui-version", "V2"); } }

		/// <summary>
		/// Vrai si c'est l'interface graphique V3, faux si c'est l'interface V2
		/// </summary>
		public bool IsUiV3
		{
			get 
			{ 
				// The UI version is read once and cached. The match is exact, so "v3" or any other
				// value gives V2.
				if (!this.m_isV3.HasValue)
				{
					// V2 par défaut pour compatibilité ascendante.
					this.m_isV3 = this.UiVersion == "V3";
				}
				return this.m_isV3.Value;
			}
		}
		private bool? m_isV3;

		/// <summary>
		/// The keyboard directory, card directory and billing-code source are collected so they are
		/// replicated with this instance. Names that resolve to no directory are skipped.
		/// </summary>
		public override List<IReplicableItem> ItemGetDependencies()
		{
			var items = new List<IReplicableItem>();

			if (!string.IsNullOrEmpty(this.KeyboardDomain))
			{
				var d = this.Context.Directories[this.KeyboardDomain];
				if (d != null) items.Add(new ReplicableUserDirectory(d));
			}

			if (!string.IsNullOrEmpty(this.CardDomain))
			{
				var d = this.Context.Directories[this.CardDomain];
				if (d != null) items.Add(new ReplicableUserDirectory(d));
			}

			var source = this.GetCodesSource();
			if (source != null) items.Add(source);

			return items;
		}

		/// <summary>
		/// Surcharger la devise à l'affichage ?
		/// </summary>
		public bool OverrideCurrencyUnit
		{ get { return this.m_config.GetBoolean("pod/override-currency", false); } }

		/// <summary>
		/// Code ISO 4217 de la devise à afficher dans le cas ou on souhaite surcharger la devise par défaut du serveur.
		/// Note : pas de fallback sur la devise serveur si c'est vide, donc l'appelant doit forcer le fallback lui-même ou utiliser Context.CurrencyUnit à la place.
		/// </summary>
		public string CurrencyUnit
		{
			get { return this.m_config.GetString("pod/currency-unit", null); }
		}

		/// <summary>
		/// Vrai si le module WES de scan est activé
		/// </summary>
		public bool IsWesScanEnabled
		{ get { return this.m_config.GetBoolean("scan/@enabled", false); } }

		/// <summary>
		/// Scan in instance. Must be override to set parameters specific on device.
		/// </summary>
		public virtual JsonObject DefaultScanValues => null;

		/// <summary>
		/// Obtient le statut d'un profil de scan pour l'instance
		/// </summary>
		public (bool Enabled, bool CanBeInherited, string postProcessorId) GetScanProfileStatus(ScanProfile profile, string culture)
		{
			Contract.NotNull(profile, nameof(profile));
			var cfg = this.m_config.GetConfigNode($"scan/scan-profiles/{profile.Id}");
			// A profile with no config node is enabled even when DisabledByDefault is set. Only an
			// existing node without an enabled attribute falls back to !DisabledByDefault.
			if (!cfg.Exists)
			{ // enabled by default
				return (true, true, null);
			}
			return
			(
				cfg.Node.GetAttributeBool("enabled", !profile.DisabledByDefault),
				cfg.Node.GetAttributeBool("can-be-inherited", true),
				cfg.Node.GetTag("postProcessorId")
			);
		}

		public string GetPostProcessorForProfile(string profileId)
		{
			Contract.NotNull(profileId, nameof(profileId));
			var cfg = this.m_config.GetConfigNode($"scan/scan-profiles/{profileId}");
			// This returns null both when the profile has no config node and when the node lacks a
			// postProcessorId tag.
			if (!cfg.Exists) return null;
			return cfg.Node.GetTag("postProcessorId");
		}

		/// <summary>
		/// Obtient la liste des destinations possibles pour un profil donné
		/// </summary>
		public (List<string> destinations, List<string> defaultDestinations) GetDestinationsForProfile((string profileId, string culture) getDestParams)
		{
			var destDataSource = this.Context.ScanDestinations.EnumDestinations();
			var ret = destDataSource.Select((d) => d.Id).ToList();

			// conf par profil
			var cfg = this.m_config.GetConfigNode($"scan/scan-profiles/{getDestParams.profileId}");
			// With no per-profile config, every destination is offered and the first one is the
			// default. If no destination exists, both lists are empty.
			if (!cfg.Exists)
			{
				// Is it even possiule ? no profile so no doc to scan
				// but we return a default list
				// the 1st destination as default
				return (ret, ret.Take(1).ToList());
			}

			var destinations = cfg.Node.SelectSingleNode("destinations");

			var defaultDest = new List<string>();
			if (destinations != null)
			{
				foreach (XmlNode node in destinations.ChildNodes)
				{
					string status = node.GetAttribute("status", "enabled");
					// Each child element's name is the destination id. Disabled ids are removed
					// ignoring case.
					string id = node.Name;
					if (status == "disabled")
					{
						destDataSource.RemoveAll(sd => string.Equals(sd.Id, id, StringComparison.OrdinalIgnoreCase));
						ret.RemoveAll(destId => string.Equals(destId, id, StringComparison.OrdinalIgnoreCase));
					}
					else if (status == "default")
					{
						// Default ids are taken as written in the config. They are not checked
						// against the remaining list and may repeat.
						defaultDest.Add(id);
					}
				}
			}

			// When no child is marked default, the first destination still enabled becomes the
			// default. If all were disabled, the default list stays empty.
			if (defaultDest.Count == 0)
			{ //aucune destination n'a été définie en défaut, on place la première de la liste par défaut.
				defaultDest.AddRange(ret.Take(1));
			}

			return (ret, defaultDest);
		}

		/// <summary>
		/// Informs that the instance must synchronize its admin scan profiles
		/// </summary>
		public Task SynchronizeScanAdminProfiles(CancellationToken ct)
		{
			// Nothing is synchronised when scan is off, when there are no user settings, or when
			// the instance type has no built-in profile list.
			if (!this.IsWesScanEnabled) return Task.CompletedTask;
			if (this.Context.UserSettings == null) return Task.CompletedTask;
			// The manager is built on the context's user settings. Only its profile store is used
			// here.
			var _profileManager = new ScanProfileManager(this.Context.UserSettings, this);
			var profiles = GetRenvoliaProfiles(this.Type.ToString(), this.Context.ConfigGeneral);
			if (profiles == null) return Task.CompletedTask;

            if(Sioux.IsInfo)
                Sioux.Info($"Instance[{Id}] synching {profiles.Count} scan profiles");
			// These profiles replace those stored as ByAdmin. The first argument passed is null.
			return _profileManager.ScanProfileStore.OverrideProfiles(null, profiles, ProfileType.ByAdmin, ct);
		}

		public static List<ScanProfile> GetRenvoliaProfiles(string instanceType, ConfigNode configGenerale)
		{
			// see server/runtime-old/data/config/general.xml
			//	 <scan-profile>
			//     <weshpoxpd override-path = "" />
			//     <weskmopenapi override-path = "" />
			//     <wessharpesf override-path = "" />
			string type = instanceType.ToLowerInvariant();
			string path = configGenerale.GetString("scan-profile/" + type + "/override-path");

			if(Sioux.IsDebug) Sioux.Debug("Reading scan profiles for " + instanceType + ", overridePath=" + path);
			switch (type)
			{
				case "weshpoxpd": return HPWesInstance.GetRenvoliaScanProfiles(path);
				case "weskmopenapi": return KMWesInstance.GetRenvoliaScanProfiles(path);
				case "weslexmarkesf":
				case "wessharpesf":
				case "westoshibaesf": return EsfWesInstance.GetRenvoliaScanProfiles(path);
				case "wessharposa": return OsaWesInstance.GetRenvoliaScanProfiles(path);
				case "wesxeroxeip": return EipWesInstance.GetRenvoliaScanProfiles(path);
				case "weskyocerahypas": return HyPASWesInstance.GetRenvoliaScanProfiles(path);
				// Types not listed here have no built-in scan profiles, and the caller treats null
				// as nothing to synchronise.
				default: return null;
			}
		}

		/// <summary>
		/// Permet de sauvegarder les paramètres d'affichage du scan (profil, destinations et paramètres) pour un utilisateur.
		/// </summary>
		public bool StoreUserScanDisplaySettings
		{ get { return this.m_config.GetBoolean("scan/display-settings/store-user-settings", true); } }

		/// <summary>
		/// Indique le tri par défault du panneau de selection des profiles dans la configuration.
		/// </summary>
		public ProfileSortOrder ScanProfilesDefaultSortOrder
		{ get { return m_config.GetEnum<ProfileSortOrder>("scan/display-settings/profiles-sort-order", ProfileSortOrder.ProfileType); } }

		/// <summary>
		/// Indique si, au démarrage du scan, le panneau de selection des profiles doit être openned ou non.
		/// </summary>
		public bool IsScanProfilePanelOpenned
		{ get { return m_config.GetBoolean("scan/display-settings/profile-panel-openned", true); } }

		/// <summary>
		/// This builds the default settings XML for a new instance. Known device types delegate to
		/// their own builder. The switch is case-sensitive, unlike GetRenvoliaProfiles.
		/// </summary>
		public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
		{
			switch(wesType)
			{
				case "WesLexmarkESF":
				case "WesKyoceraHyPAS":
				case "WesCanonMEAP":
					return WesJavaInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				case "WesSamsungXOA":
					return XoaWesInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				case "WesRicohNX":
					return RicohWesInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				case "WesRicohSop":
					// Ricoh SOP always gets the V3 UI and wesversion 4, whatever the caller
					// passes.
					return WesJavaInstance.GetInstanceDefinition(wesType, id, name, true, keybDomain, oem, 4);
				case "WesSharpOSA":
					return OsaWesInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				case "WesKMOpenAPI":
					return KMWesInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				case "WesHPOXPD":
					return HPWesInstance.GetInstanceDefinition(wesType, id, name, isUiV3, keybDomain, oem, version);
				default:
					var xml = new CrystalXmlBuilder();
					// The wesversion attribute written here is what the readers compare against 3
					// to choose between the V3 and V4 layouts.
					xml.BeginElementWithAttributes("instance", new { id = id, type = wesType, enabled = true, wesversion = version });

					xml.WriteField("instance-name", name, 2);
					xml.WriteField("lang-code", "AUTO", 2);
					xml.WriteField("instance-ui-version", (isUiV3 ? "V3" : "V2"), 2);
					xml.WriteField("from-wizard", true, 2);

					if (isUiV3)
					{	// V3
						xml.WriteField("button-color", "#FF9015", 2);
						xml.WriteField("customimagespath", string.Empty, 2);
					}

					xml.BeginElement("auth", 2);
					// WesElatec is created with keyboard login disabled.
					xml.BeginElementWithAttribute("keyb", "enabled", string.Equals("WesElatec", wesType, StringComparison.Ordinal) ? "false" : "true", 4);
					xml.WriteField("domain", keybDomain, 6);
					// The V4 layout writes the separate flags that AuthPUKEnabled,
					// AuthLoginPINEnabled and AuthLoginPwdEnabled read. LOGINPIN is on only for
					// the V3 UI.
					if (version > 3)
					{	// V4
						xml.WriteField("puk_enabled", true, 6);
						xml.WriteField("loginpin_enabled", isUiV3, 6);
						xml.WriteField("loginpwd_enabled", false, 6);
					}
					else
					{	// V3
						// The V3 layout uses the single mode string that KeyboardMode reads for
						// wesversion 3.
						xml.WriteField("mode", "PUK", 6);
					}
					xml.EndElement("keyb", 4);
					xml.BeginElementWithAttribute("card", "enabled", "true", 4);
					// The card directory is set to the literal "CARDS", not $DEFAULT$ or
					// $DEFAULTCARD$.
					xml.WriteField("domain", "CARDS", 6);
					if (version > 3)
					{	// V4
						xml.BeginElement("selfreg", 6);
						xml.WriteField("puk_enabled", true, 8);
						xml.WriteField("loginpin_enabled", isUiV3, 8);
						xml.WriteField("loginpwd_enabled", false, 8);
						xml.EndElement("selfreg", 6);
					}
					else
					{	// V3
						// In the V3 layout WesElatec gets no self-registration, and other types
						// get PUK.
						xml.WriteField("selfreg", string.Equals("WesElatec", wesType, StringComparison.Ordinal) ? "NONE" : "PUK", 6);
					}
					xml.EndElement("card", 4);
					xml.EndElement("auth", 2);

					xml.WriteElementWithFields("pod", new { sortkey = "date", price = "AUTOJOBS", alldocschecked = false }, 2);
					xml.WriteElementWithAttribute("billingcode", "enabled", false, 2);
					xml.WriteElementWithAttribute("quota", "enabled", false, 2);
					// server-ip matches the fallback branch of ServerAddress.
					xml.BeginElement("device", 2)
						.WriteField("address-type", "server-ip", 4)
						.EndElement("device", 2);
					xml.WriteElement("misc", 2);

					xml.EndElement("instance");

					return xml.ToString();
			}
		}

		#endregion
	}
}
