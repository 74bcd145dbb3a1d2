namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration des modes d'authentification par carte V3</summary>
	public abstract class AuthCardV3SectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthCardV3SectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-card-v3";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si l'authentification par carte est activé</summary>
		/// <remarks>Correspond à l'attribut 'enabled' dans la section 'card'</remarks>
		public bool Enabled { get; set; } = true;

		/// <summary>Domaine utilisé pour l'authentification par carte</summary>
		/// <remarks>Correspond au champ 'domain' dans la section 'card'</remarks>
		public string Domain { get; set; } = "$USEKEYBOARD$";

		/// <summary>Format carte pour l'authentification</summary>
		/// <remarks>Correspond au champ 'format' dans la section 'card'</remarks>
		public string Format { get; set; }

		/// <summary>Contôle sur l'auto-enregistrement des utilisateurs par carte</summary>
		public AuthCardV3SelfRegSectionBuilder SelfReg { get; set; } = new AuthCardV3SelfRegSectionBuilder();

		/// <summary>Si true, active la notification lorsqu'un utilisateur est auto-enregistré avec la carte</summary>
		/// <remarks>Correspond au champ 'selfreg-notification' dans la section 'card'</remarks>
		public bool SelfRegNotifications { get; set; }
		
		/// <summary>
		/// Self-registration is written as a nested "selfreg" element between "format" and
		/// "selfreg-notification", replacing the single selfreg field of the V2 card section.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElementWithAttribute("card", "enabled", this.Enabled);

			builder.WriteFieldMaybe("domain", this.Domain);
			builder.WriteFieldMaybe("format", this.Format);

			this.SelfReg.AppendXml(builder);
			
			builder.WriteFieldMaybe("selfreg-notification", this.SelfRegNotifications);

			// used by inherited classes
			this.AppendXmlCore(builder);
			builder.EndElement("card");
		}

		/// <summary>Enable MODE authentication with PUK values</summary>
		public TBuilder UsePuk(string domain, string format = null)
		{
			// Self-registration flags are switched before Enable, which only touches Enabled,
			// Domain and Format, so the two steps do not overlap.
			this.SelfReg.UsePuk();
			
			return this.Enable(domain, format);
		}

		/// <summary>Enable MODE authentication with LOGINPIN values</summary>
		public TBuilder UseLoginPin(string domain, string format = null)
		{
			this.SelfReg.UseLoginPin();
			return this.Enable(domain, format);
		}

		/// <summary>Enable MODE authentication with LOGINPWD values</summary>
		public TBuilder UseLoginPwd(string domain, string format = null)
		{
			this.SelfReg.UseLoginPwd();
			return this.Enable(domain, format);
		}
		
		/// <summary>Enable MODE authentication with multiple values</summary>
		public TBuilder UseMultipleAuth(string domain, string format = null, bool? puk = null, bool? loginpin = null, bool? loginpwd = null)
		{
			this.SelfReg.WithSelfReg(puk, loginpin, loginpwd);
			return this.Enable(domain, format);
		}
		
		/// <summary>
		/// Turns every self-registration family off and sets the domain. Enabled and Format are
		/// left unchanged, and SelfReg is created first when it is null.
		/// </summary>
		public TBuilder WithoutSelfReg(string domain)
		{
			this.Domain = domain;
			
			var selfReg = this.SelfReg ?? new AuthCardV3SelfRegSectionBuilder();
			
			selfReg.None();
			
			this.SelfReg = selfReg;
			
			return (TBuilder) (object) this;
		}

		/// <summary>
		/// Format defaults to null and is always overwritten, so an omitted format clears the
		/// previous one.
		/// </summary>
		private TBuilder Enable(string domain, string format = null)
		{
			this.Enabled = true;
			this.Domain = domain;
			this.Format = format;
			return (TBuilder) (object) this;
		}

		/// <summary>Indique si une notification sera envoyée lors de l'auto-enregistrement via la carte</summary>
		public TBuilder UseSelfRegNotification(bool notify)
		{
			this.SelfRegNotifications = notify;
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

	}

	/// <summary>
	/// Holds the three self-registration families. A fresh instance has PUK and LOGINPIN on and
	/// LOGINPWD off.
	/// </summary>
	public sealed class AuthCardV3SelfRegSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-card-v3-selfreg";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool PukEnabled { get; set; } = true;
		
		public bool LoginPinEnabled { get; set; } = true;

		public bool LoginPwdEnabled { get; set; }
		
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("selfreg");
			
			// All three flags are always written, including the false ones.
			builder.WriteField("puk_enabled", this.PukEnabled);
			builder.WriteField("loginpin_enabled", this.LoginPinEnabled);
			builder.WriteField("loginpwd_enabled", this.LoginPwdEnabled);
			
			builder.EndElement("selfreg");
		}
		
		/// <summary>Enable MODE authentication with PUK values</summary>
		public AuthCardV3SelfRegSectionBuilder UsePuk()
		{
			this.PukEnabled = true;
			this.LoginPinEnabled = false;
			this.LoginPwdEnabled = false;
			
			return this;
		}

		/// <summary>Enable MODE authentication with LOGINPIN values</summary>
		public AuthCardV3SelfRegSectionBuilder UseLoginPin()
		{
			this.PukEnabled = false;
			this.LoginPinEnabled = true;
			this.LoginPwdEnabled = false;
			
			return this;
		}
		
		/// <summary>Enable MODE authentication with LOGINPWD values</summary>
		public AuthCardV3SelfRegSectionBuilder UseLoginPwd()
		{
			this.PukEnabled = false;
			this.LoginPinEnabled = false;
			this.LoginPwdEnabled = true;
			
			return this;
		}

		/// <summary>
		/// All three families off: only accounts already known can log in with a card.
		/// </summary>
		public AuthCardV3SelfRegSectionBuilder None()
		{
			this.PukEnabled = false;
			this.LoginPinEnabled = false;
			this.LoginPwdEnabled = false;
			
			return this;
		}
		
		/// <summary>
		/// Unlike the Use methods, this changes only the flags passed as non-null, so several
		/// families can stay on together.
		/// </summary>
		public AuthCardV3SelfRegSectionBuilder WithSelfReg(bool? puk = null, bool? loginpin = null, bool? loginpwd = null)
		{
			if (puk != null)
			{
				this.PukEnabled = puk.Value;
			}

			if (loginpin != null)
			{
				this.LoginPinEnabled = loginpin.Value;
			}

			if (loginpwd != null)
			{
				this.LoginPwdEnabled = loginpwd.Value;
			}
			
			return this;
		}
	}

	/// <summary>Section de configuration d'authentification par carte V3 générique</summary>
	public sealed class GenericAuthCardV3SectionBuilder : AuthCardV3SectionBuilder<GenericAuthCardV3SectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

}
