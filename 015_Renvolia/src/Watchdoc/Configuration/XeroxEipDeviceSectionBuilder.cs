namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Section de configuration des Options générales d'un nouveau périphérique dans Watchdoc</summary>
	public sealed class XeroxEIPDeviceSectionBuilder : DeviceSectionBuilder<XeroxEIPDeviceSectionBuilder>
	{
		/// <summary>Login utilisé pour la communications avec le périphérique (défaut: admin)</summary>
		public string Login { get; set; } = "admin";

		/// <summary>Mot de passe utilisé pour la communication avec le périphérique (défaut: 1111)</summary>
		public string Password { get; set; } = "1111";

		/// <summary>Nom de communauté SNMP pour la lecture (défaut: public)</summary>
		public string ReadCommunity { get; set; } = "public";

		/// <summary>Nom de communauté SNMP pour l'écriture (défaut: private)</summary>
		public string WriteCommunity { get; set; } = "private";

		/// <summary>Si true, les communications HTTP sont faites via HTTPS</summary>
		public bool SecureHttp { get; set; }

		/// <summary>Si true, les communications SOAP sont faites via HTTPS</summary>
		public bool SecureSoap { get; set; }

		/// <summary>Si true, Watchdoc tentera de se connecter au périphérique avec les identifiants par défaut</summary>
		public bool DefaultCredentials { get; set; }

		/// <summary>Port de communication SOAP (défaut: 0)</summary>
		public int SoapPort { get; set; }

		/// <summary>Port de communication SNMP (défaut: 0)</summary>
		public int SnmpPort { get; set; }

		/// <summary>Options liées à la fonction de Lock Device</summary>
		public GenericDeviceLockingSectionBuilder Locking { get; set; } = new GenericDeviceLockingSectionBuilder();

		/// <summary>
		/// Fields are written in this fixed order: credentials, the two HTTPS switches, the ports,
		/// the SNMP communities, then the locking sub-section. The password and both SNMP
		/// communities carry type="password"; the login does not.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("login", this.Login);
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			builder.WriteField("ssl-webpages", this.SecureHttp);
			builder.WriteField("ssl-soap", this.SecureSoap);

			builder.WriteField("default-credentials", this.DefaultCredentials);
			builder.WriteField("soap-port", this.SoapPort);
			builder.WriteField("snmp-port", this.SnmpPort);

			builder.WriteFieldWithAttribute("read-community", "type", "password", this.ReadCommunity);
			builder.WriteFieldWithAttribute("write-community", "type", "password", this.WriteCommunity);

			// A null Locking leaves its sub-section out of the output entirely.
			this.Locking?.AppendXml(builder);
		}

		/// <summary>Définit les identifiants de sécurité utilisés par Watchdoc</summary>
		/// <param name="login">Identifant utilisé pour la communication des requêtes</param>
		/// <param name="password">Mot de passe utilisé pour la communication des requêtes</param>
		public XeroxEIPDeviceSectionBuilder WithLoginPwd(string login, string password)
		{
			this.Login = login;
			this.Password = password;

			return this;
		}

		/// <summary>Configures le Lock Device</summary>
		public XeroxEIPDeviceSectionBuilder ConfigureLocking(System.Action<GenericDeviceLockingSectionBuilder> configure)
		{
			// Reuses the current section so earlier settings survive, or starts a new one when
			// Locking is null. The result is only assigned after configure returns, so if the
			// callback throws, Locking keeps its previous value.
			var locking = this.Locking ?? new GenericDeviceLockingSectionBuilder();
			configure(locking);
			this.Locking = locking;
			return this;
		}

		/// <summary>Assigne les options du Lock Device</summary>
		public XeroxEIPDeviceSectionBuilder WithLocking(GenericDeviceLockingSectionBuilder locking)
		{
			// Null is refused here, so Locking can only become null through the property setter.
			Contract.NotNull(locking);
			this.Locking = locking;
			return this;
		}

	}

}
