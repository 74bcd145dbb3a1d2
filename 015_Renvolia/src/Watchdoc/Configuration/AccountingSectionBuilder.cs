namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration accounting</summary>
	public abstract class AccountingSectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AccountingSectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "accounting";
		/// <summary>
		/// The item key is the type name, so every instance of any accounting builder reports the
		/// same key.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si le compte est activé</summary>
		public bool Enabled { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// "enabled" is always the first child, ahead of any field a subclass adds in
			// AppendXmlCore.
			builder.BeginElement(TypeName);
			builder.WriteField("enabled", this.Enabled);

			this.AppendXmlCore(builder);

			builder.EndElement(TypeName);
		}

		/// <summary>Configure le mode d'activation</summary>
		/// <param name="enabled">Nouvelle valeur du mode d'activation</param>
		public TBuilder Enable(bool enabled = true)
		{
			this.Enabled = enabled;
			// The cast goes through object because C# will not convert a base-class reference
			// straight to a type parameter. The self-referencing constraint makes it valid when a
			// subclass names itself as TBuilder.
			return (TBuilder)(object)this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

	}

	/// <summary>Section de configuration accounting générique</summary>
	public sealed class GenericAccountingSectionBuilder : AccountingSectionBuilder<GenericAccountingSectionBuilder>
	{
		/// <summary>
		/// Adds nothing, so the section holds only "enabled".
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

	/// <summary>Mode de tenue de compte</summary>
	public sealed class AccountingMode
	{

		/// <summary>Suit les événements du périphérique</summary>
		public static readonly AccountingMode Events = new AccountingMode("EVENTS");

		/// <summary>Récupère les Travaux depuis le journal du périphérique</summary>
		public static readonly AccountingMode JobLog = new AccountingMode("JOBLOG");

		/// <summary>Constructeur</summary>
		private AccountingMode(string value)
		{
			this.Value = value;
		}

		/// <summary>Valeur de l'attribut</summary>
		public string Value { get; private set; }

		/// <summary>Conversion implicite en string</summary>
		public static implicit operator string(AccountingMode mode)
		{
			// A null mode converts to the JOBLOG value, so JobLog is the effective default.
			return mode?.Value ?? JobLog.Value;
		}

	}
}
