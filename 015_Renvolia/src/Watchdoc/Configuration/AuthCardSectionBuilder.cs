namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration des modes d'authentification par carte V2</summary>
	public abstract class AuthCardSectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthCardSectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-card";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si champs carte seront utilisés pour l'authentification</summary>
		/// <remarks>Correspond à l'attribut 'enabled' dans la section 'card'</remarks>
		public bool Enabled { get; set; } = true;

		/// <summary>Domaine utilisé pour l'authentification par carte</summary>
		/// <remarks>Correspond au champ 'domain' dans la section 'card'</remarks>
		public string Domain { get; set; } = "$USEKEYBOARD$";

		/// <summary>Format carte pour l'authentification</summary>
		/// <remarks>Correspond au champ 'format' dans la section 'card'</remarks>
		public string Format { get; set; }

		/// <summary>Mode d'auto-enregistrement des utilisateurs par carte</summary>
		/// <remarks>Correspond au champ 'selfreg' dans la section 'card'</remarks>
		public AuthMode SelfReg { get; set; }

		/// <summary>Si true, active la notification lorsqu'un utilisateur est auto-enregistré avec la carte</summary>
		/// <remarks>Correspond au champ 'selfreg-notification' dans la section 'card'</remarks>
		public bool SelfRegNotifications { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Card is enabled by default. The enabled flag goes out as an attribute of "card", and
			// the child fields follow in a fixed order: domain, format, selfreg,
			// selfreg-notification, then subclass fields.
			builder.BeginElementWithAttribute("card", "enabled", this.Enabled);

			builder.WriteFieldMaybe("domain", this.Domain);
			builder.WriteFieldMaybe("format", this.Format);
			builder.WriteFieldMaybe("selfreg", this.SelfReg.ToString());
			builder.WriteFieldMaybe("selfreg-notification", this.SelfRegNotifications);

			// used by inherited classes
			this.AppendXmlCore(builder);
			builder.EndElement("card");
		}

		/// <summary>Enable MODE authentication with PUK values</summary>
		public TBuilder UsePuk(string domain, string format = null)
		{
			return this.Enable(domain, AuthMode.PUK, format);

		}

		/// <summary>Enable MODE authentication with LOGINPWD values</summary>
		public TBuilder UseLoginPwd(string domain, string format = null)
		{
			return this.Enable(domain, AuthMode.LOGINPWD, format);
		}

		/// <summary>
		/// Shared by UsePuk and UseLoginPwd. It always enables the card and overwrites domain,
		/// self-registration mode and format together. Domain is stored as given, without the
		/// emptiness check that WithoutSelfReg applies.
		/// </summary>
		private TBuilder Enable(string domain, AuthMode selfReg, string format = null)
		{
			this.Enabled = true;
			this.Domain = domain;
			this.SelfReg = selfReg;
			this.Format = format;
			return (TBuilder) (object) this;
		}

		/// <summary>Indique si une notification sera envoyée lors de l'auto-enregistrement via la carte</summary>
		public TBuilder UseSelfRegNotification(bool notify)
		{
			this.SelfRegNotifications = notify;
			return (TBuilder) (object) this;
		}

		/// <summary>Utilise uniquement des comptes pré-enregistrés dans Watchdoc</summary>
		public TBuilder WithoutSelfReg(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.Domain = domain;
			this.SelfReg = AuthMode.NONE;
			return (TBuilder) (object) this;
		}

		/// <summary>Active l'authentification par carte</summary>
		public TBuilder Enable()
		{
			this.Enabled = true;
			return (TBuilder) (object) this;
		}

		/// <summary>Desactive l'authentification par carte</summary>
		public TBuilder Disable()
		{
			this.Enabled = false;
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

	}

	/// <summary>Section de configuration d'authentification par carte V2 générique</summary>
	public sealed class GenericAuthCardSectionBuilder : AuthCardSectionBuilder<GenericAuthCardSectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

}
