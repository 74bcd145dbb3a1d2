namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration des modes d'authentification par clavier V2</summary>
	public abstract class AuthKeyboardV2SectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthKeyboardV2SectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-keyboard";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si le champs clavier sera utilisé pour l'authentification</summary>
		/// <remarks>Correspond à l'attribut 'enabled' dans la section 'keyb'</remarks>
		public bool Enabled { get; set; }

		/// <summary>Domaine utilisé pour l'authentification par clavier</summary>
		/// <remarks>Correspond au champ 'domain' dans la section 'keyb'</remarks>
		public string Domain { get; set; }

		/// <summary>Mode d'authentification par clavier</summary>
		/// <remarks>Correspond au champ 'mode' dans la section 'keyb'</remarks>
		public AuthMode Mode { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Fields follow a fixed order: domain, mode, then subclass fields. Domain goes through
			// WriteFieldRequired, while the card sections use WriteFieldMaybe for it.
			builder.BeginElementWithAttribute("keyb", "enabled", this.Enabled);

			builder.WriteFieldRequired("domain", this.Domain);
			builder.WriteField("mode", this.Mode.ToString());

			// used by inherited classes
			this.AppendXmlCore(builder);
			builder.EndElement("keyb");
		}

		/// <summary>Enable MODE authentication with PUK values</summary>
		public TBuilder UsePuk(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.Mode = AuthMode.PUK;
			this.Domain = domain;
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with LOGINPIN values</summary>
		public TBuilder UseLoginPin(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.Mode = AuthMode.LOGINPIN;
			this.Domain = domain;
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with LOGINPWD values</summary>
		public TBuilder UseLoginPwd(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.Mode = AuthMode.LOGINPWD;
			this.Domain = domain;
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with LOGIN values</summary>
		public TBuilder UseLogin(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.Mode = AuthMode.LOGIN;
			this.Domain = domain;
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with SECRET values</summary>
		public TBuilder UseSecret()
		{
			this.Enabled = true;
			this.Mode = AuthMode.SECRET;
			return (TBuilder) (object) this;
		}

		/// <summary>Active ou desactive l'authentification par clavier</summary>
		/// <param name="enabled">Nouvelle valeur du mode d'activation</param>
		/// <returns>Le générateur de section de configuration courant</returns>
		public TBuilder Enable(bool enabled = true)
		{
			this.Enabled = enabled;
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

	/// <summary>Base pour les sections de configuration des modes d'authentification par clavier V3</summary>
	public abstract class AuthKeyboardV3SectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthKeyboardV3SectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-keyboard-v3";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si l'authentification par clavier est activé</summary>
		/// <remarks>Correspond à l'attribut 'enabled' dans la section 'keyb'</remarks>
		public bool Enabled { get; set; } = true;

		/// <summary>Domaine utilisé pour l'authentification par clavier</summary>
		/// <remarks>Correspond au champ 'domain' dans la section 'keyb'</remarks>
		public string Domain { get; set; }

		/// <summary>Première famille d'Auth: PUK</summary>
		public bool PukEnabled { get; set; } = true;

		/// <summary>Deuxième famille d'Auth: LOGINPIN</summary>
		public bool LoginPinEnabled { get; set; } = true;

		/// <summary>Troisème famille d'Auth: LOGINPWD</summary>
		public bool LoginPwdEnabled { get; set; }
		
		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElementWithAttribute("keyb", "enabled", this.Enabled);

			builder.WriteFieldRequired("domain", this.Domain);
			
			// The three family flags replace the single V2 mode and are always written, including
			// the false ones.
			builder.WriteField("puk_enabled", this.PukEnabled);
			builder.WriteField("loginpin_enabled", this.LoginPinEnabled);
			builder.WriteField("loginpwd_enabled", this.LoginPwdEnabled);
			
			// used by inherited classes
			this.AppendXmlCore(builder);
			builder.EndElement("keyb");
		}

		/// <summary>Enable MODE authentication with PUK values</summary>
		public TBuilder UsePuk(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.PukEnabled = true;
			
			this.Domain = domain;
			
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with LOGINPIN values</summary>
		public TBuilder UseLoginPin(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.LoginPinEnabled = true;
			
			this.Domain = domain;
			
			return (TBuilder) (object) this;
		}

		/// <summary>Enable MODE authentication with LOGINPWD values</summary>
		public TBuilder UseLoginPwd(string domain)
		{
			Contract.NotNullOrEmpty(domain);

			this.Enabled = true;
			this.LoginPwdEnabled = true;
			
			this.Domain = domain;
			
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

	/// <summary>Section de configuration d'authentification par clavier V2 générique</summary>
	public sealed class GenericAuthKeyboardV2SectionBuilder : AuthKeyboardV2SectionBuilder<GenericAuthKeyboardV2SectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

	/// <summary>Section de configuration d'authentification par clavier V3 générique</summary>
	public sealed class GenericAuthKeyboardV3SectionBuilder : AuthKeyboardV3SectionBuilder<GenericAuthKeyboardV3SectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

}
