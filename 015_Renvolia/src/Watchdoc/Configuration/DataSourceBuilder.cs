using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Configuration;
using System.Diagnostics;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Contient la liste des Sources de données (DataSource) de type "roadmap"</summary>
	public class DataSourcesBuilder : CollectionBuilderBase<DataSourceBuilder>
	{

		/// <summary>
		/// Items are keyed by data source Id.
		/// </summary>
		public const string TypeName = "datasources";

		protected override string GetItemKey(DataSourceBuilder item) => item.Id;

		#region IConfigurationBuilder...

		public override string GetTypeName() => TypeName;

		#endregion

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			// Data sources are written in the order of Items.Values.
			foreach (var dataSource in this.Items.Values)
			{
				dataSource.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		/// <summary>
		/// This collection has no settings of its own besides its items, so nothing extra goes to
		/// or comes from JSON.
		/// </summary>
		protected override void Serialize(JsonObject obj)
		{
		}

		protected override void Deserialize(JsonObject obj)
		{
		}

	}

	/// <summary>Définit une source de données contenant des codes</summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, DataSource={" + nameof(Type) + "}, Version={" + nameof(ItemVersion) + "}")]
	public abstract class DataSourceBuilder : IReplicableConfigurationBuilder
	{

		/// <summary>
		/// This base class holds the common replication fields, the validation and the outer
		/// datasource element. Subclasses write only their own body, through AppendXmlCore.
		/// </summary>
		public const string TypeName = "datasource";

		#region Properties...

		/// <summary>Type de la source de données</summary>
		public abstract string Type { get; }

		public string Id { get; set; }

		public string ItemGuid { get; set; }

		public bool ItemGlobal { get; set; }

		/// <summary>
		/// Versions start at 1. Validate rejects only negative values, so 0 passes.
		/// </summary>
		public long ItemVersion { get; set; } = 1L;

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		public string ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		/// <summary>Etiquette de cette source de donnée</summary>
		public string Name { get; set; }

		/// <summary>Description/Message de cette source de donnée</summary>
		public string Description { get; set; }

		#endregion

		#region Validation...

		/// <summary>Vérifie que cette instance est valide, et renvoie les erreurs de validation.</summary>
		/// <returns>Sequence vide si la validation a fonctionné, ou contenant au moins un message d'erreur si la validation a échoué</returns>
		public virtual IEnumerable<string> Validate()
		{
			// Errors are yielded lazily, one per failed rule. Id is always required, and ItemGuid
			// only for global items.
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";
		}

		/// <summary>Vérifie que cette instance est valide, sinon renvoie les messages d'erreur</summary>
		/// <param name="error">Contient les erreurs de validation, ou une chaîne vide</param>
		/// <returns>true si la validation a échoué et <paramref name="error"/> est renseigné.</returns>
		public bool TryValidate(out string error) {
			// Messages are joined with ";", for example "Id:missing;ItemVersion:negative". An
			// empty sequence gives an empty string, meaning valid.
			error = string.Join(";", this.Validate());
			return !string.IsNullOrEmpty(error);
		}

		#endregion

		#region IConfigurationBuilder...

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		#endregion

		#region Logging, Debugging...
		public override string ToString()
		{
			return "DataSource<" + this.Type + ">(Id=" + this.Id + ", Name='" + this.Name + "')";
		}
		#endregion

		#region XML Export...

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// TryValidate returns true when there are errors, so this throws on any error.
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " '" + this.Id + "' is not valid: " + error);
			}

			// The id, type and replication attributes must all come before EndAttributes. After
			// it, only child content can follow.
			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("type", this.Type);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			// Name and description are written even when unset, before the subtype body.
			builder.WriteField("datasource-name", this.Name);
			builder.WriteField("datasource-desc", this.Description);
			AppendXmlCore(builder);

			builder.EndElement(TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

		#endregion
	}

	/// <summary>Définit une source de données contenant des codes</summary>
	public abstract class DataSourceBuilder<TBuilder> : DataSourceBuilder
		where TBuilder : DataSourceBuilder<TBuilder>
	{

		#region Fluent API...

		/// <summary>
		/// The cast to TBuilder holds because each subclass passes itself as TBuilder through the
		/// self-referencing constraint.
		/// </summary>
		public TBuilder WithName(string name)
		{
			this.Name = name;
			return (TBuilder) this;
		}

		public TBuilder WithDescription(string desc)
		{
			this.Description = desc;
			return (TBuilder) this;
		}

		public TBuilder IsGlobal(bool global = true)
		{
			this.ItemGlobal = global;
			return (TBuilder) this;
		}

		#endregion

	}


	/// <summary>Source de données qui liste le contenu d'un fichier de codes</summary>
	public sealed class FileDataSourceBuilder : DataSourceBuilder<FileDataSourceBuilder>
	{

		#region DataSource...

		/// <inheritdoc />
		public override string Type => this.FileType.ToString().ToLower() + "file";

		/// <summary>Type de la source de données</summary>
		public DataSourceFileType FileType { get; set; }

		/// <summary>Chemin du fichier contenant les codes</summary>
		public string Path { get; set; }

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Type is FileType's name in lower case plus "file". For example, a member named Abc
			// gives "abcfile".
			builder.BeginElement("repository");
			builder.WriteField("path", this.Path);
			builder.EndElement("repository");
		}

		#endregion

		#region Fluent API...

		public FileDataSourceBuilder WithPath(string path)
		{
			this.Path = path;
			return this;
		}

		#endregion
	}

	/// <summary>Source de données qui applique une expression régulière sur le contenu d'un fichier de codes</summary>
	public sealed class RegexFormattedDataSourceBuilder : DataSourceBuilder<RegexFormattedDataSourceBuilder>
	{

		#region DataSource...

		/// <inheritdoc />
		public override string Type => "formatted";

		/// <summary>Type de formattage</summary>
		public DataSourceTextFormat TextFormat => DataSourceTextFormat.Regex;

		/// <summary>Expression régulière à appliquer sur le fichier</summary>
		public string Regex { get; set; }

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// This shares type "formatted" with FormattedDataSourceBuilder. Its text-format is
			// fixed to Regex, and it writes regex-pattern in place of the size bounds.
			builder.BeginElement("formatted");
			builder.WriteField("text-format", this.TextFormat.ToString());
			builder.WriteField("regex-pattern", this.Regex);
			builder.EndElement("formatted");
		}

		#endregion

		#region Fluent API...

		public RegexFormattedDataSourceBuilder WithRegex(string regularExpression)
		{
			this.Regex = regularExpression;
			return this;
		}

		#endregion
	}

	/// <summary>Source de données qui liste le contenu d'un fichier de codes</summary>
	public sealed class FormattedDataSourceBuilder : DataSourceBuilder<FormattedDataSourceBuilder>
	{

		#region DataSource...

		/// <inheritdoc />
		public override string Type => "formatted";

		/// <summary>Type de formattage</summary>
		public DataSourceTextFormat TextFormat { get; set; }

		/// <summary>Taille minimum des codes acceptés</summary>
		public int MinSize { get; set; }

		/// <summary>Taille maximum des codes acceptés</summary>
		public int MaxSize { get; set; }

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("formatted");
			builder.WriteField("text-format", this.TextFormat.ToString());
			// The size bounds are always written and stay 0 until WithFormat supplies them.
			builder.WriteField("min-size", this.MinSize);
			builder.WriteField("max-size", this.MaxSize);
			builder.EndElement("formatted");
		}

		#endregion

		#region Fluent API...

		/// <summary>
		/// A null size leaves the current value unchanged. For example, WithFormat(f, 4) after
		/// WithFormat(f, 2, 8) gives min 4 and max 8.
		/// </summary>
		public FormattedDataSourceBuilder WithFormat(DataSourceTextFormat format, int? minSize = null, int? maxSize = null)
		{
			this.TextFormat = format;
			if (minSize != null) this.MinSize = minSize.Value;
			if (maxSize != null) this.MaxSize = maxSize.Value;
			return this;
		}

		#endregion
	}

	/// <summary>Source de données qui liste les codes définis en dur dans la configuration</summary>
	public sealed class InMemoryDataSourceBuilder : DataSourceBuilder<InMemoryDataSourceBuilder>
	{
		#region DataSource...

		/// <inheritdoc />
		public override string Type => "xmlinline";

		#endregion

		/// <summary>Liste des codes</summary>
		public List<(string Value, string Label)> Codes = new ();

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("repository");
			builder.BeginElement("codes");

			// Codes are written in list order, with the value as an attribute and the label as
			// element text.
			foreach (var code in this.Codes)
			{
				builder.OpenElement("code");
				builder.WriteAttribute("value", code.Value);
				builder.EndAttributes();
				builder.Write(code.Label);
				builder.EndElement("code");
			}

			builder.EndElement("codes");
			builder.EndElement("repository");
		}

		#endregion

		#region Fluent API...

		/// <summary>
		/// Values are appended as given. A repeated value produces a second code element.
		/// </summary>
		public InMemoryDataSourceBuilder AddCode(string value, string label)
		{
			this.Codes.Add((value, label));
			return this;
		}

		#endregion
	}

	/// <summary>Source de données SQL qui lie chaque entrée à un département</summary>
	public sealed class SQLDataSourceBuilder : DataSourceBuilder<SQLDataSourceBuilder>
	{

		#region DataSource...

		/// <inheritdoc />
		public override string Type => "sql";

		/// <summary>Id vers une Base de Données existante ("Link=Id")</summary>
		public string DbLink { get; set; }

		/// <summary>Base de Données auquelle ont accède directement ("Self")</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; }

		#endregion

		/// <summary>Si true, la requête sera filtrée par l'utilisateur</summary>
		public bool CanFilterUser { get; set; }

		#region SQL Statement...

		/// <summary>Valeur du champ sélectionné ("IdDepartement")</summary>
		public string Value { get; set; }

		/// <summary>Label associé à la valeur sélectionnée ("Code||' - '||Libelle")</summary>
		public string Label { get; set; }

		/// <summary>[Optionnel] Clause FROM ("DEPARTEMENT INNER JOIN UTILISATEUR_DEPARTEMENT DEPT_USER ON (DEPT_USER.IDDEPARTEMENT = DEPARTEMENT.IDDEPARTEMENT)")</summary>
		public string From { get; set; }

		/// <summary>[Optionnel] Clause WHERE ("DESACTIVE = 0 AND IDTAGENCE IN (1,2,4)")</summary>
		public string Where { get; set; }

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("sql");

			// A non-empty DbLink takes precedence. Otherwise the inline Database is written, so
			// one of the two must be set by this point.
			if (!String.IsNullOrEmpty(this.DbLink))
			{
				builder.OpenElement("sourcedb").WriteAttribute("link", this.DbLink).EndElement();
			}
			else
			{
				// The inline connection is written under the element name "sourcedb".
				this.Database.AppendXml(builder, "sourcedb");
			}

			builder.WriteField("value", this.Value);
			builder.WriteField("label", this.Label);
			// from and where are written even when unset.
			builder.WriteField("from", From);
			builder.WriteField("where", Where);
			builder.WriteField("can-filter-user" , this.CanFilterUser);

			builder.EndElement("sql");
		}

		#endregion

		#region Fluent API...

		public SQLDataSourceBuilder WithSQLFields(string value, string label)
		{
			Contract.NotNullOrEmpty(value);
			Contract.NotNullOrEmpty(label);
			this.Value = value;
			this.Label = label;
			return this;
		}

		/// <summary>
		/// An empty where keeps the previous Where instead of clearing it.
		/// </summary>
		public SQLDataSourceBuilder WithSQLClauses(string from, string where = null)
		{
			Contract.NotNullOrEmpty(from);
			this.From = from;
			if (!String.IsNullOrEmpty(where)) this.Where = where;
			return this;
		}

		/// <summary>
		/// DbLink and Database are kept mutually exclusive. Each of these setters clears the other.
		/// </summary>
		public SQLDataSourceBuilder UseStatsDatabase()
		{
			this.DbLink = "stats";
			this.Database = null;
			return this;
		}

		public SQLDataSourceBuilder UseLinkedDatabase(string id)
		{
			this.DbLink = id;
			this.Database = null;
			return this;
		}

		public SQLDataSourceBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			Contract.NotNull(database);
			this.Database = database;
			this.DbLink = null;
			return this;
		}

		/// <summary>
		/// The action edits the existing inline database if there is one, so repeated calls
		/// accumulate. A new connection is created only when none is set.
		/// </summary>
		public SQLDataSourceBuilder WithDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			this.DbLink = null;
			return this;
		}

		public SQLDataSourceBuilder WithUserFilter(bool canFilterUser = true)
		{
			this.CanFilterUser = canFilterUser;
			return this;
		}

		#endregion
	}

	/// <summary>Source de données d'un filtre SQL hiérarchique</summary>
	public sealed class SQLHierarchicalDataSourceBuilder : DataSourceBuilder<SQLHierarchicalDataSourceBuilder>
	{
		#region DataSource...

		/// <inheritdoc />
		public override string Type => "sqlhierarchical";

		/// <summary>Id vers une Base de Données existante ("Link=Id")</summary>
		public string DbLink { get; set; }

		/// <summary>Base de Données auquelle on accède directement ("Self")</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; }

		/// <summary>Si true, la requête sera filtrée par l'utilisateur</summary>
		public bool CanFilterUser { get; set; }

		/// <summary>Type de sécurité</summary>
		public SecurityMode Security { get; set; } = SecurityMode.BlackList;

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("sql");

			// The same rule applies here: a non-empty DbLink wins, and otherwise Database must be
			// set.
			if (!String.IsNullOrEmpty(this.DbLink))
			{
				builder.OpenElement("sourcedb").WriteAttribute("link", this.DbLink).EndElement();
			}
			else
			{
				this.Database.AppendXml(builder, "sourcedb");
			}

			builder.WriteField("can-filter-user" , this.CanFilterUser);
			// Security defaults to BlackList and is written by its enum name.
			builder.WriteField("security-mode" , this.Security.ToString());

			builder.EndElement("sql");
		}

		#endregion

		#region Fluent API...

		public SQLHierarchicalDataSourceBuilder UseStatsDatabase()
		{
			this.DbLink = "stats";
			this.Database = null;
			return this;
		}

		public SQLHierarchicalDataSourceBuilder UseLinkedDatabase(string id)
		{
			this.DbLink = id;
			this.Database = null;
			return this;
		}

		public SQLHierarchicalDataSourceBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			Contract.NotNull(database);
			this.Database = database;
			this.DbLink = null;
			return this;
		}

		public SQLHierarchicalDataSourceBuilder WithDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			// This edits the current inline database rather than replacing it, and it drops any
			// link.
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			this.DbLink = null;
			return this;
		}

		public SQLHierarchicalDataSourceBuilder WithFilterUser(bool canFilterUser = true)
		{
			this.CanFilterUser = canFilterUser;
			return this;
		}

		public SQLHierarchicalDataSourceBuilder WithSecurity(SecurityMode securityMode)
		{
			this.Security = securityMode;
			return this;
		}

		#endregion
	}

	/// <summary>
	/// This type has no body of its own. Only the common datasource element with its name and
	/// description is written.
	/// </summary>
	public sealed class VirtualDataSourceBuilder : DataSourceBuilder<VirtualDataSourceBuilder>
	{
		#region DataSource...

		/// <inheritdoc />
		public override string Type => "virtual";

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
		}

		#endregion
	}
}
