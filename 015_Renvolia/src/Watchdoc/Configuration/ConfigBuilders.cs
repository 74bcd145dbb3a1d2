/*
 * Static factories that return preconfigured builders for each section of a print-server
 * configuration: checkout and pricing, databases, data sources, directories, filters, roles,
 * groups, instances, notifications, pools, geo sites, queues, rules, users, Windows clients and
 * ACLs. Each nested static class gathers the factories for one section. Most methods fill one
 * builder through an object initializer and return it, while some chain fluent calls or reuse
 * sibling factories; for example, Checkout.Default adds Pricings.Free and Pricings.Accounting.
 * Built-in items carry fixed id, guid and often etag literals, so repeated calls give the same
 * identity, whereas Create-style methods draw fresh Guid values. Nothing is cached or shared, and
 * each call constructs new objects.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Security;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Filters;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Printing.Win32;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.Configuration;
	using Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Directories;
	using Renvolia.Watchdoc.SpoolMonitor.WES;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using DefaultValues = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DefaultValues;
	using NPOI.Util;

	/// <summary>
	/// Root container with no fields of its own. It only nests static classes, so callers reach a
	/// factory as ConfigBuilders.Section.Method() and can combine the results, as Checkout.Default
	/// does with Pricings.
	/// </summary>
	public static class ConfigBuilders
	{
		#region Checkout...

		/// <summary>Helpers pour construire des objets <see cref="CheckoutBuilder"/></summary>
		public static class Checkout
		{
			/// <summary>
			/// Builds the checkout section with a price factor of 1.0, two decimals for prices and
			/// four for costs, the euro sign as both units, and pricing debug off.
			/// </summary>
			public static CheckoutBuilder Default()
			{
				var builder = new CheckoutBuilder()
				{
					PriceFactor = 1.0,
					PricePrecision = 2,
					PriceUnit = "€",
					CostPrecision = 4,
					CostUnit = "€",
					PricingDebug = false,
				};
				// Registers the free pricing first and the accounting pricing second. Their ids
				// TARIF_GRATUIT and TARIF_ACCOUNTING, guids and etags are the fixed literals from
				// Pricings, while their modification stamps come from the clock at this call.
				builder.AddPricing(ConfigBuilders.Pricings.Free());
				builder.AddPricing(ConfigBuilders.Pricings.Accounting());
				return builder;
			}
		}

		#endregion

		#region Spooling events...

		/// <summary>
		/// Before and After differ only in IsBefore. Each returns a new empty section builder whose
		/// other settings are left at the builder's own defaults.
		/// </summary>
		public static class SpoolingEvents
		{
			/// <summary>Créer une section par défaut pour les traitements des fichiers BEFORE</summary>
			public static SpoolingEventSectionBuilder Before() => new SpoolingEventSectionBuilder() { IsBefore = true };

			/// <summary>Créer une section par défaut pour les traitements des fichiers AFTER</summary>
			public static SpoolingEventSectionBuilder After() => new SpoolingEventSectionBuilder() { IsBefore = false };
		}

		#endregion

		#region Group Checkout...

		/// <summary>Helpers pour construire des objets <see cref="QueueGroupCheckoutSectionBuilder"/></summary>
		public static class QueueGroupCheckout
		{
			/// <summary>
			/// Returns a builder with no values set here; every setting is left to the caller or to
			/// the builder's defaults.
			/// </summary>
			public static QueueGroupCheckoutSectionBuilder Create()
			{
				return new QueueGroupCheckoutSectionBuilder();
			}
		}

		#endregion

		#region General...

		/// <summary>Helpers pour construire des objets <see cref="GeneralBuilder"/></summary>
		public static class General
		{
			/// <summary>Créer une configuration minimale pour les tests WatchDoc</summary>
			public static GeneralBuilder Test()
			{
				// ServerVersion is read from AWDSpoolMonitor.ServerVersion when this runs. The
				// maintenance password is a fixed literal, and ImagesPath is a relative path three
				// directory levels up, so where it lands depends on how the consuming code
				// resolves it.
				var builder = new GeneralBuilder
				{
					ServerVersion = AWDSpoolMonitor.ServerVersion,
					FirstTime = false,
					MaintenancePassword = "changeme",
					MaintenanceLocalhostOnly = false,
					MaintenanceAllowAccount = false,
					AllowClientWebsite = true,
					ImagesPath = @"..\..\..\images\",
				};
				// The license is filled through a callback on the builder rather than through an
				// initializer property, and the callback only sets Key.
				builder.ConfigureLicense(lic =>
				{
					lic.Key = "<TEST_LICENSE_KEY>";
				});
				return builder;
			}

		}

		#endregion

		#region Database...

		/// <summary>Helpers pour construire des objets <see cref="DatabaseConnectionSectionBuilder"/></summary>
		public static class Databases
		{
			/// <summary>Créer une vrai configurée, mais désactivée</summary>
			public static DatabaseConnectionSectionBuilder None()
			{
				// DbmType, Server and Database are empty strings rather than null. Login,
				// Password, Path and Options are not assigned, so they keep whatever the builder
				// defaults them to.
				return new DatabaseConnectionSectionBuilder()
				{
					DbmType = "",
					Server = "",
					Database = ""
				};
			}

			/// <summary>Créer une configuration pour une base de données MS SQL Server</summary>
			/// <param name="server">Serveur de la DB (soit IP soit nom DNS)</param>
			/// <param name="database">Nom de la DB</param>
			/// <param name="login">Nom d'un compte ayant les droit sur cette DB</param>
			/// <param name="password">Mot de passe du compte</param>
			/// <param name="options">Options de connection (ex: "connection timeout=30;command timeout=30" )</param>
			public static DatabaseConnectionSectionBuilder MsSql(string server, string database, string login, string password, string options = null)
			{
				// DbmType MSSQL tags the dialect. Every argument is stored unchanged and
				// unchecked, so a null options stays null and an empty server stays empty.
				return new DatabaseConnectionSectionBuilder()
				{
					DbmType = "MSSQL",
					Server = server,
					Database = database,
					Login = login,
					Password = password,
					Options = options
				};
			}

			/// <summary>Créer une configuration pour une base de données PostgreSQL</summary>
			/// <param name="server">Serveur de la DB (soit IP soit nom DNS)</param>
			/// <param name="database">Nom de la DB</param>
			/// <param name="login">Nom d'un compte ayant les droit sur cette DB</param>
			/// <param name="password">Mot de passe du compte</param>
			/// <param name="options">Options de connection (ex: "connection timeout=30;command timeout=30" )</param>
			public static DatabaseConnectionSectionBuilder PostgreSql(string server, string database, string login, string password, string options = null)
			{
				// Same shape as MsSql; only the DbmType tag PGSQL tells the two results apart.
				return new DatabaseConnectionSectionBuilder()
				{
					DbmType = "PGSQL",
					Server = server,
					Database = database,
					Login = login,
					Password = password,
					Options = options
				};
			}

			/// <summary>Créer une configuration pour une base de données SQLite</summary>
			/// <param name="database">Nom de la DB</param>
			/// <param name="path">Dossier de la DB (par défaut: %data%)</param>
			/// <param name="options">Options de connection (ex: "connection timeout=30;command timeout=30" )</param>
			public static DatabaseConnectionSectionBuilder Sqlite(string database, string path = null, string options = null)
			{
				// No Server, Login or Password is set, because the database is located through
				// Path. A null path falls back to the literal %data%, so Sqlite("stats") yields
				// Database stats with Path %data%.
				return new DatabaseConnectionSectionBuilder()
				{
					DbmType = "SQLITE",
					Database = database,
					Path = path ?? "%data%",
					Options = options,
				};
			}
		}

		#endregion

		#region Data sources...

		/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
		public static class DataSources
		{
			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static VirtualDataSourceBuilder Virtual(string id, string name, string desc = null)
			{
				// Stores Id, Name and Description as given, with desc defaulting to null. Nothing
				// is validated here, so a null id reaches the builder unchanged.
				return new VirtualDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static RegexFormattedDataSourceBuilder Regex(string id, string name, string desc = null)
			{
				// Carries the same three identity fields as Virtual, on a regex-formatted source.
				// No pattern or field mapping is set here.
				return new RegexFormattedDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static FormattedDataSourceBuilder Formatted(string id, string name, string desc = null)
			{
				// Sets identity fields only on a formatted source. Any format details stay at the
				// builder's defaults until the caller sets them.
				return new FormattedDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static FileDataSourceBuilder CSV(string id, string name, string desc = null)
			{
				// CSV and XML both build a FileDataSourceBuilder and differ only in FileType. No
				// file path is set by either.
				return new FileDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc,
					FileType = DataSourceFileType.CSV
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static FileDataSourceBuilder XML(string id, string name, string desc = null)
			{
				// Identical to CSV except that FileType is XML.
				return new FileDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc,
					FileType = DataSourceFileType.XML,
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static SQLDataSourceBuilder SQL(string id, string name, string desc = null)
			{
				// Builds a SQL source with identity fields only and leaves DbLink unset, unlike
				// DefaultBillingCodes below.
				return new SQLDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc,
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="DataSourceSectionBuilder"/></summary>
			public static InMemoryDataSourceBuilder XmlInline(string id, string name, string desc = null)
			{
				// The type built is InMemoryDataSourceBuilder, whatever the method name says. No
				// content is supplied here.
				return new InMemoryDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>
			/// Builds a hierarchical SQL source with caller-supplied identity. DefaultBillingCodes
			/// builds the same type with fixed values.
			/// </summary>
			public static SQLHierarchicalDataSourceBuilder SQLHierarchical(string id, string name, string desc = null)
			{
				return new SQLHierarchicalDataSourceBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>Create the default billing code data source</summary>
			public static SQLHierarchicalDataSourceBuilder DefaultBillingCodes()
			{
				// The fixed id DS_BILLINGCODES is reused inside the WML keys for name and
				// description. DbLink is set to the literal stats, which no other factory here
				// sets.
				return new SQLHierarchicalDataSourceBuilder()
				{
					Id = "DS_BILLINGCODES",
					Name = "$WML{datasources/datasource/DS_BILLINGCODES/datasource-name}",
					Description = "$WML{datasources/datasource/DS_BILLINGCODES/datasource-desc}",
					DbLink = "stats"
				};
			}
		}

		#endregion

		#region Directory...

		/// <summary>Helpers pour construire des objets <see cref="DirectorySectionBuilder"/></summary>
		public static class Directories
		{
			/// <summary>Helpers pour construire des objets <see cref="XmlDirectorySectionBuilder"/></summary>
			public static XmlDirectoryBuilder XmlDirectory(string id, string path, string desc = null, bool allowPasswords = false, bool requestCache = true)
			{
				// allowPasswords defaults to false and requestCache to true, and path is stored as
				// RepositoryPath. Only Id and Description identify the directory, because no Name
				// is set.
				return new XmlDirectoryBuilder()
				{
					Id = id,
					Description = desc,
					RepositoryPath = path,
					AllowPasswords = allowPasswords,
					RequestCache = requestCache
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="SqlCardDirectorySectionBuilder"/></summary>
			public static SqlCardDirectoryBuilder SqlCardDirectory(string id, string aliasedDir, DatabaseConnectionSectionBuilder db, string desc = null)
			{
				// Stores aliasedDir and db as given, with no check that either is set.
				return new SqlCardDirectoryBuilder
				{
					Id = id,
					Description = desc,
					AliasedDirectory = aliasedDir,
					Database = db
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="SqlPukDirectorySectionBuilder"/></summary>
			public static SqlPukDirectoryBuilder SqlPukDirectory(string id, DatabaseConnectionSectionBuilder db, string desc = null, long? seed = null)
			{
				// A null seed stays null. Any other value is cast from long to uint, which in an
				// unchecked context keeps the low 32 bits, so 4294967297 becomes 1 and -1 becomes
				// 4294967295. In a checked context the same values throw OverflowException.
				return new SqlPukDirectoryBuilder
				{
					Id = id,
					Description = desc,
					Database = db,
					Seed = seed == null ? null : (uint)seed
				};
			  }

			/// <summary>Helpers pour construire des objets <see cref="MetaDirectorySectionBuilder"/></summary>
			public static MetaDirectoryBuilder MetaDirectory(string id, List<string> subDirectories, string desc = null)
			{
				// The initializer sets Id and Description first. WithSubDirectories then adds the
				// list, and its return value is what the caller receives.
				return new MetaDirectoryBuilder
				{
					Id = id,
					Description = desc
				}
				.WithSubDirectories(subDirectories);
			}

			/// <summary>Helpers pour construire des objets <see cref="AliasDirectorySectionBuilder"/></summary>
			public static AliasDirectoryBuilder AliasDirectory(string id, string desc = null)
			{
				// Sets Id and Description only; the aliased target is configured on the returned
				// builder.
				return new AliasDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="NullDirectorySectionBuilder"/></summary>
			public static NullDirectoryBuilder NullDirectory(string id, string desc = null)
			{
				// Sets Id and Description only; the null directory takes no further settings here.
				return new NullDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="MicrosoftLdapDirectorySectionBuilder"/></summary>
			public static MicrosoftLdapDirectoryBuilder LdapDirectory(string id, string desc = null)
			{
				// Sets Id and Description only; no server or credentials are set.
				return new MicrosoftLdapDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="SqlGenDirectorySectionBuilder"/></summary>
			public static SqlGenDirectoryBuilder SqlGenDirectory(string id, string desc = null)
			{
				// Follows the same two-field pattern as the directory factories above; it does not
				// link any database.
				return new SqlGenDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="SqlGuestDirectorySectionBuilder"/></summary>
			public static SqlGuestDirectoryBuilder SqlGuestDirectory(string id, string desc = null)
			{
				// Follows the same two-field pattern; no database is linked here, unlike
				// SqlCardDirectory.
				return new SqlGuestDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="SqlProxyDirectorySectionBuilder"/></summary>
			public static SqlProxyDirectoryBuilder SqlProxyDirectory(string id, string desc = null)
			{
				// Follows the same two-field pattern as SqlGuestDirectory.
				return new SqlProxyDirectoryBuilder
				{
					Id = id,
					Description = desc
				};
			}

			/// <summary>Helpers pour construire des objets <see cref="MicrosoftAzureDirectoryBuilder"/></summary>
			public static MicrosoftAzureDirectoryBuilder AzureDirectory(string id, string aliasedDir, DatabaseConnectionSectionBuilder db, string desc = null)
			{
				// Unlike the other directory factories, the tenant, client and secret values are
				// fixed literals rather than parameters. WindowsClientId is empty and HasPukCode
				// is forced true, so only id, desc, aliasedDir and db come from the caller.
				return new MicrosoftAzureDirectoryBuilder
				{
					Id = id,
					Description = desc,
					AliasedDirectory = aliasedDir,
					Database = db,

					TenantId = "<AZURE_TENANT_ID>",
					ClientId = "<AZURE_CLIENT_ID>",
					ClientSecret = "<AZURE_CLIENT_SECRET>",
					WindowsClientId = "",
					HasPukCode = true,
				};
			}

		}

 		#endregion

		#region Filters...

		/// <summary>Helpers pour construire des objets <see cref="FilterSectionBuilder"/></summary>
		public static class Filters
		{
			/// <summary>Créer un filtre basé sur des règles</summary>
			public static RuleBasedFilterBuilder Create(string id, string name, string desc = null, string guid = null, bool global = false)
			{
				// A null or empty guid is replaced by a new random Guid. The kept value then feeds
				// both ItemGuid and, when id is null, the generated Id.
				guid = !string.IsNullOrEmpty(guid) ? guid : Guid.NewGuid().ToString();
				// When id is null and guid is "ab12", the Id becomes FLT_AB12. An empty id is
				// kept, because ?? tests only null, whereas the guid check above also treats empty
				// as missing. Version starts at 1, the two modified stamps come from the clock in
				// local time and UTC, and the etag is a second, independent Guid.
				var builder = new RuleBasedFilterBuilder()
				{
					Id = (id ?? ("FLT_" + guid.ToUpperInvariant())),
					Name = name,
					Description = desc,

					// version default
					ItemGuid = guid,
					ItemVersion = 1,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = Guid.NewGuid().ToString(),
					ItemGlobal = global
				};

				return builder;
			}

		}

		#endregion

		#region Roles...

		/// <summary>Helpers pour construire des objets <see cref="RoleSectionBuilder"/></summary>
		public static class Roles
		{

			/// <summary>Créer une nouvelle régle</summary>
			public static RoleBuilder Create(string id, string name, string desc = null, string guid = null, bool global = false)
			{
				// Applies the same guid fallback as Filters.Create: a null or empty guid gets a
				// fresh random value before Id is derived.
				guid = !string.IsNullOrEmpty(guid) ? guid : Guid.NewGuid().ToString();
				// Mirrors Filters.Create with the prefix ROLE_. For example, a null id with guid
				// "ab12" gives ROLE_AB12. global defaults to false, and each call stamps the
				// current time and a new random etag.
				var builder = new RoleBuilder()
				{
					Id = (id ?? ("ROLE_" + guid.ToUpperInvariant())),
					Name = name,
					Description = desc,

					// version default
					ItemGuid = guid,
					ItemVersion = 1,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = Guid.NewGuid().ToString(),
					ItemGlobal = global
				};

				return builder;
			}

			/// <summary>Créer un nouveau rôle système (juste pour l'ID) </summary>
			public static RoleBuilder CreateSystem(string id)
			{
				// id must pass Contract.NotNullOrEmpty. Only Id is then set, with no guid,
				// version, name or timestamps.
				Contract.NotNullOrEmpty(id, nameof(id));

				var builder = new RoleBuilder()
				{
					Id = id
				};

				return builder;
			}

			/// <summary>
			/// Derives id, name, description and group from one upper-cased code. guid is stored
			/// without any check, and etag falls back to a new random Guid when null. The result is
			/// global and auto-synced.
			/// </summary>
			public static RoleBuilder CreateDefault(string role, string guid, string etag = null)
			{
				Contract.NotNullOrEmpty(role, nameof(role));

				// ID normalisé sous la forme ROLE_CODE
				string code = role.ToUpperInvariant();

				// For role "nocolor", code NOCOLOR gives Id ROLE_NOCOLOR, Name
				// $WML{filters/default-filters/filter/NOCOLOR-name} and group $NOCOLOR.
				// ROLE_NOCOLOR is the id that Acl.Profiles.QueueUsage conditions on. Hidden, Only
				// and AddGroups are applied in that order after the initializer, and the chain's
				// result is returned.
				var builder = new RoleBuilder()
				{
					Id = "ROLE_" + code,

					// version default
					ItemGuid = guid,
					ItemVersion = 1,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = etag ?? Guid.NewGuid().ToString(),
					ItemGlobal = true,
					ItemAutoSync = true,

					Name = "$WML{" + "filters/default-filters/filter/" + code + "-name}",
					Description = "$WML{" + "filters/default-filters/filter/" + code + "-desc}"
				}
				.Hidden()
				.Only()
				.AddGroups("$" + code);


				return builder;
			}

		}

		#endregion

		#region Domains...

		/// <summary>Helpers pour construire des objets <see cref="DomainInfoBuilder"/></summary>
		public static class Domains
		{
			/// <summary>
			/// name falls back to id, and description to the literal Test Domain. Only guid and
			/// version 1 are set, with no etag, timestamps or global flag.
			/// </summary>
			public static DomainInfoBuilder CreateDomainInfo(string id, string guid,  string name = null, string description = null)
			{
				var builder = new DomainInfoBuilder()
				{
					Id = id,
					Name = name ?? id,
					Description = description ?? "Test Domain", // best effort
					ItemGuid = guid,
					ItemVersion = 1
				};
				return builder;
			}
		}

		#endregion

		#region Scan destinations...

		/// <summary>Helpers pour construire des objets <see cref="ScanDestinationSectionBuilder"/></summary>
		public static class ScanDestinations
		{
			/// <summary>
			/// Texts are built from the id: id m1 gives the label Destination m1, the subject
			/// Subject of m1, the body Message body of m1 and the file name filename_m1. Recipients
			/// start as an editable $USER_MAIL entry.
			/// </summary>
			public static ScanDestinationBuilder CreateMail(string id)
			{
				// Each field takes a value from DefaultValues.Editable or DefaultValues.ReadOnly.
				// Here FromMe is editable false, AddMeInCopy is read-only false and the copy list
				// starts with no entries.
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Mail,
					Mail = new ScanDestinationMailBuilder()
					{
						AddMeInCopy = DefaultValues.ReadOnly.False,
						BodyMessage = DefaultValues.Editable.Text("Message body of " + id),
						CopyMails = new DefaultValueList(null, true),
						FileName = DefaultValues.Editable.Text("filename_" + id),
						FromMe = DefaultValues.Editable.False,
						MailObject = DefaultValues.Editable.Text("Subject of " + id),
						ToMails = new DefaultValueList(new List<DefaultValue>() { DefaultValues.Editable.Text("$USER_MAIL") }, true),
						FilesMaxSize = DefaultValues.ReadOnly.Zero
					}
				};
				return builder;
			}
			/// <summary>
			/// Fills Id, Label and the Mail type here, and keeps the caller's mail settings object
			/// as given. mail is not checked, so null is accepted.
			/// </summary>
			public static ScanDestinationBuilder CreateMail(string id, ScanDestinationMailBuilder mail)
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Mail,
					Mail = mail
				};
				return builder;
			}
			/// <summary>
			/// Differs from CreateMail in two fields. FromMe is editable true, and ToMails holds a
			/// read-only $USER_MAIL entry with the list flag false instead of true.
			/// </summary>
			public static ScanDestinationBuilder CreateMyMail(string id)
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.MyMail,
					Mail = new ScanDestinationMailBuilder()
					{
						FromMe = DefaultValues.Editable.True,
						ToMails= new DefaultValueList(new List<DefaultValue>() { DefaultValues.ReadOnly.Text("$USER_MAIL") }, false),
						CopyMails = new DefaultValueList(null, true),
						AddMeInCopy = DefaultValues.ReadOnly.False,
						MailObject = DefaultValues.Editable.Text("Subject of " + id),
						BodyMessage = DefaultValues.Editable.Text("Message body of " + id),
						FileName = DefaultValues.Editable.Text("filename_" + id),
						FilesMaxSize = DefaultValues.ReadOnly.Zero
					}
				};
				return builder;
			}
			/// <summary>
			/// Overload like the one above, with the MyMail destination type and the caller's
			/// settings object kept as given.
			/// </summary>
			public static ScanDestinationBuilder CreateMyMail(string id, ScanDestinationMailBuilder mail)
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.MyMail,
					Mail = mail
				};
				return builder;
			}
			/// <summary>
			/// Writer writer_default, target $HOME/$USER_NAME and subfolder /scan are read-only.
			/// Only the file name, filename_ plus the id, is editable. CreateSubfolderIfNotExists
			/// is read-only true and CreateTargetIfNotExists read-only false.
			/// </summary>
			public static ScanDestinationBuilder CreateFolder(string id)
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Folder,
					Folder = new ScanDestinationFolderBuilder()
					{
						WriterComponent = DefaultValues.ReadOnly.Text("writer_default"),
						Target = DefaultValues.ReadOnly.Text("$HOME/$USER_NAME"),
						Subfolder = DefaultValues.ReadOnly.Text("/scan"),
						FileName = DefaultValues.Editable.Text("filename_" + id),
						CreateSubfolderIfNotExists = DefaultValues.ReadOnly.True,
						CreateTargetIfNotExists = DefaultValues.ReadOnly.False,
						FilesMaxSize = DefaultValues.ReadOnly.Zero
					}
				};
				return builder;
			}
			/// <summary>
			/// Sets Folder from the argument without checking it and leaves Mail unset.
			/// </summary>
			public static ScanDestinationBuilder CreateFolder(string id, ScanDestinationFolderBuilder folder)
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = id,
					Label = "Destination " + id,
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Folder,
					Folder = folder
				};
				return builder;
			}
			/// <summary>
			/// Built-in mail destination with the fixed id mail_default, a WML label and a fixed
			/// guid, global and auto-synced. Settings come from DefaultMail, so each call gets its
			/// own settings object.
			/// </summary>
			public static ScanDestinationBuilder Mail()
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = "mail_default",
					Label = "$WML{scandestinations/mail/label}",
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Mail,

					// version default
					ItemGuid = "57415443-4844-4f43-0011-000000000001",
					ItemVersion = 1,
					ItemGlobal = true,
					ItemAutoSync = true,

					 Mail = DefaultMail()
				};

				return builder;
			}
			/// <summary>
			/// Built the same way as Mail() with the id mymail_default, the MyMail type and
			/// DefaultMyMail settings. No etag or timestamps are set by either.
			/// </summary>
			public static ScanDestinationBuilder MyMail()
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = "mymail_default",
					Label = "$WML{scandestinations/mymail/label}",
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.MyMail,

					// version default
					ItemGuid = "57415443-4844-4f43-0011-000000000002",
					ItemVersion = 1,
					ItemGlobal = true,
					ItemAutoSync = true,

					Mail = DefaultMyMail()
				};

				return builder;
			}
			/// <summary>
			/// Follows the same pattern as Mail() with the id folder_default and DefaultFolder
			/// settings, so Mail stays unset.
			/// </summary>
			public static ScanDestinationBuilder Folder()
			{
				var builder = new ScanDestinationBuilder()
				{
					Id = "folder_default",
					Label = "$WML{scandestinations/folder/label}",
					SelectedDestinationType = Renvolia.Watchdoc.SpoolMonitor.WES.Scan.DestinationType.Folder,

					// version default
					ItemGuid = "57415443-4844-4f43-0011-000000000003",
					ItemVersion = 1,
					ItemGlobal = true,
					ItemAutoSync = true,

					Folder = DefaultFolder()
				};

				return builder;
			}
			/// <summary>
			/// Holds the same values as CreateMail(id), except that subject, body and file name are
			/// $WML{scandestinations/mail/...} keys instead of texts built from an id.
			/// </summary>
			public static ScanDestinationMailBuilder DefaultMail()
			{
				return new ScanDestinationMailBuilder()
				{
					AddMeInCopy = DefaultValues.ReadOnly.False,
					BodyMessage = DefaultValues.Editable.Text("$WML{scandestinations/mail/bodymessage}"),
					CopyMails = new DefaultValueList(null, true),
					FileName = DefaultValues.Editable.Text("$WML{scandestinations/mail/filename}"),
					FromMe = DefaultValues.Editable.False,
					MailObject = DefaultValues.Editable.Text("$WML{scandestinations/mail/subject}"),
					ToMails = new DefaultValueList(new List<DefaultValue>() { DefaultValues.Editable.Text("$USER_MAIL") }, true),
					FilesMaxSize = DefaultValues.ReadOnly.Zero
				};
			}
			/// <summary>
			/// Holds the same values as CreateMyMail(id), with $WML{scandestinations/mymail/...}
			/// keys in place of the id-based texts.
			/// </summary>
			public static ScanDestinationMailBuilder DefaultMyMail()
			{
				return new ScanDestinationMailBuilder()
				{
					FromMe = DefaultValues.Editable.True,
					ToMails = new DefaultValueList(new List<DefaultValue>() { DefaultValues.ReadOnly.Text("$USER_MAIL") }, false),
					CopyMails = new DefaultValueList(null, true),
					AddMeInCopy = DefaultValues.ReadOnly.False,
					MailObject = DefaultValues.Editable.Text("$WML{scandestinations/mymail/subject}"),
					BodyMessage = DefaultValues.Editable.Text("$WML{scandestinations/mymail/bodymessage}"),
					FileName = DefaultValues.Editable.Text("$WML{scandestinations/mymail/filename}"),
					FilesMaxSize = DefaultValues.ReadOnly.Zero
				};
			}
			/// <summary>
			/// Matches CreateFolder(id) except that the target literal is $HOMEFOLDER/$USER_NAME
			/// and the file name is a WML key.
			/// </summary>
			public static ScanDestinationFolderBuilder DefaultFolder()
			{
				return new ScanDestinationFolderBuilder()
				{
					WriterComponent = DefaultValues.ReadOnly.Text("writer_default"),
					Target = DefaultValues.ReadOnly.Text("$HOMEFOLDER/$USER_NAME"),
					Subfolder = DefaultValues.ReadOnly.Text("/scan"),
					FileName = DefaultValues.Editable.Text("$WML{scandestinations/folder/filename}"),
					CreateSubfolderIfNotExists = DefaultValues.ReadOnly.True,
					CreateTargetIfNotExists = DefaultValues.ReadOnly.False,
					FilesMaxSize = DefaultValues.ReadOnly.Zero
				};
			}
		}

		#endregion

		#region Groups...

		/// <summary>Helpers pour construire des objets <see cref="GroupSectionBuilder"/></summary>
		public static class Groups
		{
			/// <summary>Créer un groupe de file</summary>
			public static QueueGroupBuilder Create(string id, string name, QueueType type, string desc = null, string guid = null, bool global = true)
			{
				// global defaults to true here, unlike Filters and Roles. A null or empty guid is
				// replaced by PrinterQueueGroup.CreateNewGuidFromGroupId(id) rather than a random
				// Guid. No version or timestamps are set.
				var builder = new QueueGroupBuilder()
				{
					Id = id,
					Name = name,
					Type = type,
					Description = desc,
					ItemGlobal = global,
					ItemGuid = !string.IsNullOrEmpty(guid) ? guid : PrinterQueueGroup.CreateNewGuidFromGroupId(id),
				};
				return builder;
			}

			/// <summary>Groupe par défaut</summary>
			public static QueueGroupBuilder Default()
			{
				// Id default is the group that Queues.Virtual and Queues.Physical use when no
				// group is passed. Type UseServer is used with a fixed guid and etag.
				var builder = new QueueGroupBuilder()
				{
					Id = "default",

					// version default
					ItemGuid = "57415443-4844-4f43-0004-000000000001",
					ItemVersion = 1,
					ItemEtag = "f6f6a715-e371-4082-93b0-067bcaf3bbee",
					ItemGlobal = true,
					ItemAutoSync = true,

					Type = QueueType.UseServer,
					Name = "$WML{queue-groups/group/default/group-name}",
					Description = "$WML{queue-groups/group/default/group-description}"
				};

				return builder;
			}

			/// <summary>Groupe remote</summary>
			public static QueueGroupBuilder Remote()
			{
				// Uses type Remote and the id remote, and sets no timeout, like Default.
				var builder = new QueueGroupBuilder()
				{
					Id = "remote",

					// version default
					ItemGuid = "57415443-4844-4f43-0004-000000000002",
					ItemVersion = 1,
					ItemEtag = "83b5cb02-b4eb-4c34-bdf2-7387bcea443c",
					ItemGlobal = true,
					ItemAutoSync = true,

					Type = QueueType.Remote,
					Name = "$WML{queue-groups/group/remote/group-name}",
					Description = "$WML{queue-groups/group/remote/group-description}"
				};

				return builder;
			}

			/// <summary>Groupe ticket de pool externe</summary>
			public static QueueGroupBuilder External()
			{
				// Id external is the group that Queues.Acme, Foo and Bar pass explicitly, with
				// type External.
				var builder = new QueueGroupBuilder()
				{
					Id = "external",

					// version default
					ItemGuid = "57415443-4844-4f43-0004-000000000003",
					ItemVersion = 1,
					ItemEtag = "eeb5181b-77da-478c-b192-17d842ab3dda",
					ItemGlobal = true,
					ItemAutoSync = true,

					Type = QueueType.External,
					Name = "$WML{queue-groups/group/external/group-name}",
					Description = "$WML{queue-groups/group/external/group-description}"
				};

				return builder;
			}

			/// <summary>Groupe de tickets virtuels</summary>
			public static QueueGroupBuilder Virtual()
			{
				// Adds a timeout of TimeSpan.FromHours(8) with TimeoutAction DELETE and
				// TimeoutAlertUser true. Default, Remote and External set none of these.
				var builder = new QueueGroupBuilder()
				{
					Id = "virtual",

					// version default
					ItemGuid = "57415443-4844-4f43-0004-000000000004",
					ItemVersion = 1,
					ItemEtag = "462a5bfc-0fba-4d92-a5ec-9fc380d6209a",
					ItemGlobal = true,
					ItemAutoSync = true,

					Type = QueueType.Virtual,
					Name = "$WML{queue-groups/group/virtual/group-name}",
					Description = "$WML{queue-groups/group/virtual/group-description}",

					TimeoutDelay = TimeSpan.FromHours(8),
					TimeoutAction = "DELETE",
					TimeoutAlertUser = true,
				};

				return builder;
			}

			/// <summary>Groupe de tickets universels</summary>
			public static QueueGroupBuilder Universal()
			{
				// Uses the same timeout settings as Virtual. Id universal is the default group of
				// Queues.Universal and the group that UniversalGlobal passes.
				var builder = new QueueGroupBuilder()
				{
					Id = "universal",

					// version default
					ItemGuid = "57415443-4844-4f43-0004-000000000005",
					ItemVersion = 1,
					ItemEtag = "38bc68ab-4523-4257-b60c-13e6a711fa95",
					ItemGlobal = true,
					ItemAutoSync = true,

					Type = QueueType.Universal,
					Name = "$WML{queue-groups/group/universal/group-name}",
					Description = "$WML{queue-groups/group/universal/group-description}",

					TimeoutDelay = TimeSpan.FromHours(8),
					TimeoutAction = "DELETE",
					TimeoutAlertUser = true,
				};

				return builder;
			}
		}

		#endregion

		#region Instance...
		/// <summary>Helpers pour construire des objets <see cref="InstanceSectionBuilder"/></summary>
		public static class Instances
		{
			/// <summary>
			/// Accounting false separates this instance from Accounting() below. Name and title are
			/// WML keys under instances/instance/default.
			/// </summary>
			public static WebInstanceBuilder Default()
			{
				var builder = new WebInstanceBuilder()
				{
					Id = "default",

					// version default
					ItemGuid = "57415443-4844-4f43-0005-000000000001",
					ItemVersion = 1,
					ItemEtag = "9336df7d-465c-4ec2-9d83-59d5a2cd88fa",
					ItemGlobal = true,
					ItemAutoSync = true,

					Accounting = false,
					Name = "$WML{instances/instance/default/instance-name}",
					Title = "$WML{instances/instance/default/title}"
				};

				return builder;
			}

			/// <summary>Web Instance de type Accounting Manager</summary>
			public static WebInstanceBuilder Accounting()
			{
				// Mirrors Default with Accounting true, the id accounting and its own fixed guid
				// and etag.
				var builder =  new WebInstanceBuilder()
				{
					Id = "accounting",

					// version default
					ItemGuid = "57415443-4844-4f43-0005-000000000002",
					ItemVersion = 1,
					ItemEtag = "a01a4978-8d20-49e0-bbc5-59310c4924c3",
					ItemGlobal = true,
					ItemAutoSync = true,

					Accounting = true,
					Name = "$WML{instances/instance/accounting/instance-name}",
					Title = "$WML{instances/instance/accounting/title}"
				};

				return builder;
			}

			/// <summary>
			/// name falls back to id. No title, guid or version is set.
			/// </summary>
			public static WebInstanceBuilder Web(string id, string name = null)
			{
				var builder = new WebInstanceBuilder()
				{
					Id = id,
					Name = name ?? id
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Canon MEAP</summary>
			public static WesCanonMEAPBuilder CanonMeap(string id, string name = null)
			{
				// The device-specific factories below share one pattern: Id as given, and when
				// name is null a fixed display label of their own. Nothing else is set.
				var builder = new WesCanonMEAPBuilder()
				{
					Id = id,
					Name = name ?? "WES Canon MEAP"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Oki OpenPlatform</summary>
			public static WesOkiOpenPlatformBuilder OkiOpenPlatform(string id, string name = null)
			{
				// Follows the same pattern; only the builder type and the fallback label change.
				var builder = new WesOkiOpenPlatformBuilder()
				{
					Id = id,
					Name = name ?? "WES Oki OP"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Toshiba OpenPlatform</summary>
			public static WesToshibaOPBuilder ToshibaOpenPlatform(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesToshibaOPBuilder()
				{
					Id = id,
					Name = name ?? "WES Tosh OP"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Lexmark Embedded Solution Framework</summary>
			public static WesLexmarkESFBuilder LexmarkEsf(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesLexmarkESFBuilder()
				{
					Id = id,
					Name = name ?? "WES Lexmark eSF"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Xerox Extensible Interface Platform</summary>
			public static WesXeroxEIPBuilder XeroxEip(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesXeroxEIPBuilder()
				{
					Id = id,
					Name = name ?? "WES Xerox EIP"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Sharp OfficeSuite Application</summary>
			public static WesSharpOSABuilder SharpOsa(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesSharpOSABuilder()
				{
					Id = id,
					Name = name ?? "WES Sharp OSA"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES CopiCode</summary>
			public static WesCopiCodeBuilder CopiCode(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesCopiCodeBuilder()
				{
					Id = id,
					Name = name ?? "WES Copi Code"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES CapService</summary>
			public static WesCapServiceBuilder CapService(string id, string name = null)
			{
				// Follows the same pattern, with an initializer written without parentheses.
				var builder = new WesCapServiceBuilder
				{
					Id = id,
					Name = name ?? "WES CapService"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES Ricoh NX</summary>
			public static WesRicohNXBuilder RicohNX(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesRicohNXBuilder
				{
					Id = id,
					Name = name ?? "WES Ricoh NX"
			};
				return builder;
			}

			/// <summary>Web Instance de type WES Konica Minolta OpenAPI</summary>
			public static WesKmOpenAPIBuilder KmOpenAPI(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesKmOpenAPIBuilder
				{
					Id = id,
					Name = name ?? "WES Konica Minolta OpenAPI"
				};
				return builder;
			}

			/// <summary>Web Instance de type WES HP OXPd</summary>
			public static WesHpOXPDBuilder HpOxpd(string id, string name = null)
			{
				// Follows the same pattern with its own fallback label.
				var builder = new WesHpOXPDBuilder
				{
					Id = id,
					Name = name ?? "WES HP OXPd"
				};
				return builder;
			}


			/// <summary>Web Instance de type WES Epson Hello</summary>
			public static WesEpsonHelloBuilder EpsonHello(string id, string name = null)
			{
				// Follows the same pattern; it is the last device-specific factory.
				var builder = new WesEpsonHelloBuilder
				{
					Id = id,
					Name = name ?? "WES Epson Hello"
				};
				return builder;
			}

		}
		#endregion

		#region Languages...

		/// <summary>Helpers pour construire des objets <see cref="LanguagesSectionBuilder"/></summary>
		public static class Languages
		{
			/// <summary>Créer une section vide (pas de script/sinon qui va être provisionné du produit)</summary>
			public static LanguagesBuilder Default()
			{
				// Returns an empty builder, adding no languages or scripts.
				var builder = new LanguagesBuilder();

				return builder;
			}
		}

		#endregion

		#region Notifications...

		/// <summary>Helpers pour construire des objets <see cref="NotificationsSectionBuilder"/></summary>
		public static class Notifications
		{
			/// <summary>Créer une section vide</summary>
			public static NotificationsBuilder Default()
			{
				// Builds, in order, the shared config, the event table, the mail templates and the
				// net-send templates. Events name templates only by id strings; for example,
				// $JOBERROR uses job-error, the same id later passed to Mails.Create and
				// NetSends.Create.
				var builder = new NotificationsBuilder();

				//overrides
				builder.WithConfig((config) =>
				{
					// Global mail sending starts off even though many mail events below are
					// enabled. The global switch and the per-event flags are separate settings.
					config.MailEnabled = false;
					// The subject prefix is the Oem.Watchdoc.Name value in square brackets
					// followed by a space, so a name X gives "[X] ".
					config.MailSubjectPrefix = "[" + Oem.Watchdoc.Name + "] ";
					config.MailSignatureAdmin = "$WML{notifications/mails/signature-admin}";
					config.MailSignatureUser = "$WML{notifications/mails/signature-user}";
					config.MailHtmlHeader = "$WML{notifications/mails/html-header}";
					config.NetSendEnabled = false;
					// The net-send service name reuses the same OEM name, and the default target
					// is localhost.
					config.NetSendServiceName = Oem.Watchdoc.Name;
					config.NetSendDefaultTarget = "localhost";
					// SMTP authentication and HTTPS links both start off.
					config.SmtpAuthEnabled = false;
					config.LinksAsHttps = false;
				});

				// events...
				builder.AddEvent("$SERVICESTART", ConfigBuilders.Notifications.Events.Mail.Create("service-start", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-start", false, "$ADMIN"));
				// Warning and error variants of service start enable both channels, unlike the
				// plain start event above.
				builder.AddEvent("$SERVICESTARTWARNING", ConfigBuilders.Notifications.Events.Mail.Create("service-start-warning", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-start-warning", true, "$ADMIN"));
				builder.AddEvent("$SERVICESTARTERROR", ConfigBuilders.Notifications.Events.Mail.Create("service-start-error", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-start-error", true, "$ADMIN"));
				builder.AddEvent("$SERVICEERROR", ConfigBuilders.Notifications.Events.Mail.Create("service-error", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-error", true, "$ADMIN"));
				builder.AddEvent("$SERVICESTOP", ConfigBuilders.Notifications.Events.Mail.Create("service-stop", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-stop", false, "$ADMIN"));
				builder.AddEvent("$SERVICESTOPERROR", ConfigBuilders.Notifications.Events.Mail.Create("service-stop-error", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-stop-error", true, "$ADMIN"));
				// A target can list several tokens separated by semicolons: the test event mails
				// $ADMIN;$REPLYTO while its net-send goes to $ADMIN only.
				builder.AddEvent("$SERVICETEST", ConfigBuilders.Notifications.Events.Mail.Create("service-test", true, "$ADMIN;$REPLYTO"), ConfigBuilders.Notifications.Events.NetSend.Create("service-test", true, "$ADMIN"));
				builder.AddEvent("$SERVICELICENSE", ConfigBuilders.Notifications.Events.Mail.Create("service-license", true, "$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("service-license", true, "$ADMIN"));
				// Job events target $USER. Of the job events, only the printing, printed and
				// infoprinted mails start disabled, while the infoprinted net-send is enabled.
				builder.AddEvent("$JOBSPOOLED", ConfigBuilders.Notifications.Events.Mail.Create("job-spooled", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-spooled", true, "$USER"));
				builder.AddEvent("$JOBPRINTING", ConfigBuilders.Notifications.Events.Mail.Create("job-printing", false, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-printing", false, "$USER"));
				builder.AddEvent("$JOBPRINTED", ConfigBuilders.Notifications.Events.Mail.Create("job-printed", false, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-printed", false, "$USER"));
				builder.AddEvent("$JOBINFOPRINTED", ConfigBuilders.Notifications.Events.Mail.Create("job-infoprinted", false, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-infoprinted", true, "$USER"));
				builder.AddEvent("$JOBREDIRECTED", ConfigBuilders.Notifications.Events.Mail.Create("job-redirected", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-redirected", true, "$USER"));
				builder.AddEvent("$JOBDELETED", ConfigBuilders.Notifications.Events.Mail.Create("job-deleted", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-deleted", true, "$USER"));
				builder.AddEvent("$JOBTIMEOUT", ConfigBuilders.Notifications.Events.Mail.Create("job-timeout", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-timeout", true, "$USER"));
				builder.AddEvent("$JOBOVERQUOTA", ConfigBuilders.Notifications.Events.Mail.Create("job-overquota", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-overquota", true, "$USER"));
				builder.AddEvent("$JOBERROR", ConfigBuilders.Notifications.Events.Mail.Create("job-error", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-error", true, "$USER"));
				builder.AddEvent("$JOBANALYSEERROR", ConfigBuilders.Notifications.Events.Mail.Create("job-analyse-error", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-analyse-error", true, "$USER"));
				builder.AddEvent("$JOBACCOUNTINGWARNING", ConfigBuilders.Notifications.Events.Mail.Create("job-accounting-warning", true, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("job-accounting-warning", true, "$USER"));
				// Accounting errors add $QUEUEQUOTA to $USER on both channels.
				builder.AddEvent("$JOBACCOUNTINGERROR", ConfigBuilders.Notifications.Events.Mail.Create("job-accounting-error", true, "$USER;$QUEUEQUOTA"), ConfigBuilders.Notifications.Events.NetSend.Create("job-accounting-error", true, "$USER;$QUEUEQUOTA"));
				// Printer events target $QUEUESUPPORT. The unreachable and warning net-sends start
				// disabled while their mails are enabled.
				builder.AddEvent("$PRINTERERROR", ConfigBuilders.Notifications.Events.Mail.Create("printer-error", true, "$QUEUESUPPORT"), ConfigBuilders.Notifications.Events.NetSend.Create("printer-error", true, "$QUEUESUPPORT"));
				builder.AddEvent("$PRINTERUNREACHABLE", ConfigBuilders.Notifications.Events.Mail.Create("printer-unreachable", true, "$QUEUESUPPORT"), ConfigBuilders.Notifications.Events.NetSend.Create("printer-unreachable", false, "$QUEUESUPPORT"));
				builder.AddEvent("$PRINTERWARNING", ConfigBuilders.Notifications.Events.Mail.Create("printer-warning", true, "$QUEUESUPPORT"), ConfigBuilders.Notifications.Events.NetSend.Create("printer-warning", false, "$QUEUESUPPORT"));
				// Queue-added notifies $QUEUEADMIN;$ADMIN, and removal notifies only $QUEUEADMIN.
				// All three queue events mail but do not net-send.
				builder.AddEvent("$QUEUEADDED", ConfigBuilders.Notifications.Events.Mail.Create("queue-added", true, "$QUEUEADMIN;$ADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("queue-added", false, "$QUEUEADMIN;$ADMIN"));
				builder.AddEvent("$QUEUEREMOVED", ConfigBuilders.Notifications.Events.Mail.Create("queue-removed", true, "$QUEUEADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("queue-removed", false, "$QUEUEADMIN"));
				builder.AddEvent("$REMOTEQUEUECHANGED", ConfigBuilders.Notifications.Events.Mail.Create("remotequeue-changed", true, "$QUEUEADMIN"), ConfigBuilders.Notifications.Events.NetSend.Create("remotequeue-changed", false, "$QUEUEADMIN"));
				// Both user events start disabled on both channels.
				builder.AddEvent("$USERSELFREGISTERED", ConfigBuilders.Notifications.Events.Mail.Create("user-selfregistered", false, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("user-selfregistered", false, "$USER"));
				builder.AddEvent("$USERCARDLESS", ConfigBuilders.Notifications.Events.Mail.Create("user-cardless", false, "$USER"), ConfigBuilders.Notifications.Events.NetSend.Create("user-cardless", false, "$USER"));

				// Mails...
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-start", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-start-warning", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-start-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-stop", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-stop-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-test", "normal"));

				// Job templates use high priority for redirect, overquota, errors and accounting,
				// and low for routine progress. job-spooled alone is normal.
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-spooled", "normal"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-printing", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-printed", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-infoprinted", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-redirected", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-deleted", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-timeout", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-overquota", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-analyse-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-accounting-warning", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("job-accounting-error", "high"));
				// Printer error and unreachable are high priority, and printer warning is normal.
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("printer-error", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("printer-unreachable", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("printer-warning", "normal"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("queue-added", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("queue-removed", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("remotequeue-changed", "low"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("service-license", "high"));
				builder.AddMail(ConfigBuilders.Notifications.Mails.Create("user-selfregistered", "low"));

				//note: pour l'instant les NetSend sont quasiment équivalentes aux Mails, d'où les mêmes ID...

				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-start"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-start-warning"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-start-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-stop"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-stop-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-test"));

				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-spooled"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-printing"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-printed"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-infoprinted"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-redirected"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-deleted"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-timeout"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-overquota"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-analyse-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-accounting-warning"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("job-accounting-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("printer-error"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("printer-unreachable"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("printer-warning"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("queue-added"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("queue-removed"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("remotequeue-changed"));
				builder.AddNetSend(ConfigBuilders.Notifications.NetSends.Create("service-license"));

				return builder;
			}

			/// <summary>Créer des notifications pour le systéme, mais désactivée</summary>
			public static NotificationsBuilder Disabled()
			{
				// Starts from a full Default builder, so every event, mail and net-send stays
				// registered. It then turns off the section flag, both channel switches, the
				// custom process switch that Default never sets, and each event through
				// DisableAllEvents.
				var builder = Default();
				
				// disable globally...
				builder.Enabled = false;
				builder.Config.MailEnabled = false;
				builder.Config.NetSendEnabled = false;
				builder.Config.CustomProcessEnabled = false;
				builder.DisableAllEvents();

				return builder;
			}

			/// <summary>
			/// Event factories: a bare NotificationEventBuilder by id, plus the mail and net-send
			/// sections that Default passes to AddEvent.
			/// </summary>
			public static class Events
			{
				/// <summary>Créer une définition de notification par défaut</summary>
				public static NotificationEventBuilder Create(string id)
				{
					// Sets only Id, leaving channels to be attached by the caller.
					return new NotificationEventBuilder()
					{
						Id = id,
					};
				}

				public static class Mail
				{
					/// <summary>Créer une définition de notification Mail par défaut</summary>
					public static MailEventSectionBuilder Create(string id, bool enabled, string target)
					{
						// id and target both go through Contract.NotNullOrEmpty before anything is
						// built. enabled is stored without any check.
						Contract.NotNullOrEmpty(id, nameof(id));
						Contract.NotNullOrEmpty(target, nameof(target));

						return new MailEventSectionBuilder()
						{
							Id = id,
							Enabled = enabled,
							Target = target,
						};
					}
				}

				public static class NetSend
				{
					/// <summary>Créer une définition de notification NetSend par défaut</summary>
					public static NetSendEventSectionBuilder Create(string id, bool enabled, string target)
					{
						// Applies the same two checks as the mail variant, and the fields are
						// identical apart from the builder type.
						Contract.NotNullOrEmpty(id, nameof(id));
						Contract.NotNullOrEmpty(target, nameof(target));

						return new NetSendEventSectionBuilder()
						{
							Id = id,
							Enabled = enabled,
							Target = target,
						};
					}
				}
			}



			/// <summary>
			/// Two overloads: one derives WML keys from the id, and one stores literal texts.
			/// </summary>
			public static class Mails
			{
				/// <summary>Créer une définition de notification Mail par défaut</summary>
				public static NotificationMailBuilder Create(string id, string priority)
				{
					// For id job-error, Name becomes $WML{notifications/mails/job-error/name}, and
					// Subject and Body use /subject and /body. priority is stored unchecked.
					return new NotificationMailBuilder()
					{
						Id = id,
						Name = "$WML{notifications/mails/" + id + "/name}",
						Subject = "$WML{notifications/mails/" + id + "/subject}",
						Body = "$WML{notifications/mails/" + id + "/body}",
						Priority = priority
					};
				}

				/// <summary>Créer une définition de notification Mail par défaut</summary>
				public static NotificationMailBuilder Create(string id, string name, string subject, string body, string priority)
				{
					// Stores name, subject and body as given, with no key building.
					return new NotificationMailBuilder()
					{
						Id = id,
						Name = name,
						Subject = subject,
						Body = body,
						Priority = priority
					};
				}
			}

			public static class NetSends
			{
				/// <summary>Créer une définition de notification NetSend par défaut</summary>
				public static NotificationNetSendBuilder Create(string id)
				{
					// For id service-start, Name becomes
					// $WML{notifications/netsend/service-start/name} and Message uses /message.
					return new NotificationNetSendBuilder()
					{
						Id = id,
						Name = "$WML{notifications/netsend/" + id + "/name}",
						Message = "$WML{notifications/netsend/" + id + "/message}"
					};
				}

				/// <summary>Créer une définition de notification NetSend par défaut</summary>
				public static NotificationNetSendBuilder Create(string id, string name, string message)
				{
					// Stores the literal name and message without checking them.
					return new NotificationNetSendBuilder()
					{
						Id = id,
						Name = name,
						Message = message
					};
				}
			}

		}
		#endregion

		#region Pmv Codes...

		/// <summary>Helpers pour construire des objets <see cref="PmvSectionBuilder"/></summary>
		public static class PmvCodes
		{
			/// <summary>
			/// id and name go through Contract.NotNullOrEmpty, while desc may stay null.
			/// </summary>
			public static PmvCodeBuilder Create(string id, string name, string desc = null)
			{
				Contract.NotNullOrEmpty(id, nameof(id));
				Contract.NotNullOrEmpty(name, nameof(name));

				return new PmvCodeBuilder
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}
		}

		#endregion

		#region Pmv Rules...

		/// <summary>Helpers pour construire des objets <see cref="PmvSectionBuilder"/></summary>
		public static class PmvRules
		{
			/// <summary>
			/// IsAccounting false is the only difference from Quota, which runs the same checks and
			/// sets the same fields.
			/// </summary>
			public static PmvRuleBuilder Debit(string id, string name, string desc = null)
			{
				Contract.NotNullOrEmpty(id, nameof(id));
				Contract.NotNullOrEmpty(name, nameof(name));

				return new PmvRuleBuilder
				{
					Id = id,
					Name = name,
					Description = desc,
					IsAccounting = false
				};
			}

			/// <summary>
			/// Identical to Debit except that IsAccounting is true.
			/// </summary>
			public static PmvRuleBuilder Quota(string id, string name, string desc = null)
			{
				Contract.NotNullOrEmpty(id, nameof(id));
				Contract.NotNullOrEmpty(name, nameof(name));

				return new PmvRuleBuilder
				{
					Id = id,
					Name = name,
					Description = desc,
					IsAccounting = true
				};
			}
		}

		#endregion

		#region Pools...

		/// <summary>Helpers pour construire des objets <see cref="PoolSectionBuilder"/></summary>
		public static class Pools
		{
			/// <summary>Créer un pool partagé utilisable par tout le monde</summary>
			public static JobPoolBuilder Create(string id, string name, string description = null)
			{
				// name falls back to KTL.FullNamize(id). No guid, version or global flag is set.
				var builder = new JobPoolBuilder()
				{
					Id = id,
					Name = name ?? KTL.FullNamize(id),
					Description = description,
				};
				return builder;
			}

			/// <summary>Pool par défaut utilisable que par le site local</summary>
			public static JobPoolBuilder Local()
			{
				// ItemGlobal false and the absence of ItemAutoSync are the differences from
				// Global, besides id, guid, etag and name. The modified stamps come from the clock
				// at this call.
				var builder = new JobPoolBuilder()
				{
					Id = "local",

					// version default
					ItemGuid = "57415443-4844-4f43-0008-000000000001",
					ItemVersion = 1,
					ItemGlobal = false,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = "77744611-cd26-4005-9a54-66d29ae29fd2",

					Name = "Local Job Pool",
					Description = null,
				};

				return builder;
			}

			/// <summary>Pool par défaut utilisable par tout le monde</summary>
			public static JobPoolBuilder Global()
			{
				// Id global is the pool that Queues.UniversalGlobal attaches through
				// WithJobTicketPool.
				var builder = new JobPoolBuilder()
				{
					Id = "global",
					ItemGuid = "57415443-4844-4f43-0008-000000000002",
					ItemVersion = 1,
					ItemGlobal = true,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = "22ec4cda-7bd7-4090-b4ff-5fd5ba2de00c",
					Name = "Global Job Pool",
					Description = null,
					ItemAutoSync = true
				};

				return builder;
			}

		}

		#endregion

		#region Preview

		public static class Preview
		{
			/// <summary>
			/// Builds the preview section and its cache in one expression; the cache values are
			/// applied through the WithCache callback before the builder is returned.
			/// </summary>
			public static PreviewBuilder Default()
			{
				// Thumbnails are 96 by 135 and large previews 480 by 679, both at ULTRAHIGH
				// quality. ThumbnailAhead and LargeAhead are true, AheadFirst and AheadAll false,
				// and AheadDPI is 75.
				var builder = new PreviewBuilder()
				{
					Enabled = true,
					Format = "PNG",
					ThumbnailWidth = 96,
					ThumbnailHeight = 135,
					ThumbnailQuality = "ULTRAHIGH",
					ThumbnailAhead = true,
					LargeWidth = 480,
					LargeHeight = 679,
					LargeQuality = "ULTRAHIGH",
					LargeAhead = true,
					BrowseQuality = "ULTRAHIGH",
					ReviewQuality = "ULTRAHIGH",
					AheadFirst = false,
					AheadAll = false,
					AheadDPI = 75
				}
				.WithCache((cache) =>
			   {
				   // The cache path is the relative .\cache\, and MaxSize 102400 is paired with
				   // MaxSizeUnit K. DeleteOnStartup is true, while DeleteOnStop and DeletePeriodic
				   // are false.
				   cache.Enabled = true;
				   cache.Path = @".\cache\";
				   cache.MaxSize = 102400;
				   cache.MaxSizeUnit = "K";
				   cache.DeleteOnStartup = true;
				   cache.DeleteOnStop = false;
				   cache.DeletePeriodic = false;
			   });
				return builder;
			}
		}

		#endregion

		#region GeoSites...

		/// <summary>Helpers pour construire des objets <see cref="GeoSiteSectionBuilder"/></summary>
		public static class GeoSites
		{
			/// <summary>
			/// Id is lower-cased, so "Paris" and "paris" end up as the same id, while Parent is
			/// kept as passed. A null id throws NullReferenceException at ToLowerInvariant.
			/// allowDevices and userSelectable stay null unless given.
			/// </summary>
			public static GeoSiteBuilder GeoSite(string parent, string id, string name, string label = null, string desc = null, GeoSiteType type = GeoSiteType.Unknown, bool? allowDevices = default, bool? userSelectable = default)
			{
				var builder = new GeoSiteBuilder()
				{
					Id = id.ToLowerInvariant(),
					Parent = parent,
					Name = name,
					Label = label,
					Description = desc,
					Type = type,
					AllowDevices = allowDevices,
					UserSelectable = userSelectable
				};
				return builder;
			}

			/// <summary>
			/// Root has the id / and a null parent. World, Unknown and Cloud name / as their
			/// Parent, and Queues.Virtual and Queues.Universal default their GeoSite to / as well.
			/// </summary>
			public static GeoSiteBuilder Root()
			{
				var builder = new GeoSiteBuilder()
				{
					Id = "/",
					Type = GeoSiteType.Root,
					Parent = null,
					Name = "$WML{geosites/geosite/root/name}",
					Description = "$WML{geosites/geosite/root/desc}",

					// version default
					ItemGuid = "57415443-4844-4f43-0009-000000000001",
					ItemVersion = 1,
					ItemEtag = "fa0127b6-3b45-4128-ab81-5edcd9c52af7",
					ItemGlobal = true,
					ItemAutoSync = true
				};

				return builder;
			}

			/// <summary>
			/// Built-in ids that start with $ are set directly, so they bypass the lower-casing in
			/// GeoSite. Parent is /.
			/// </summary>
			public static GeoSiteBuilder World()
			{
				var builder = new GeoSiteBuilder()
				{
					Id = "$world",
					Type = GeoSiteType.World,
					Parent = "/",
					Name = "$WML{geosites/geosite/world/name}",
					Description = "$WML{geosites/geosite/world/desc}",

					// version default
					ItemGuid = "57415443-4844-4f43-0009-000000000004",
					ItemVersion = 1,
					ItemEtag = "0e1c2149-8caa-4164-b651-089eb6023952",
					ItemGlobal = true,
					ItemAutoSync = true
				};

				return builder;
			}

			/// <summary>
			/// Follows the same pattern as World, with the type Unknown and its own fixed guid and
			/// etag.
			/// </summary>
			public static GeoSiteBuilder Unknown()
			{
				var builder = new GeoSiteBuilder()
				{
					Id = "$unknown",
					Type = GeoSiteType.Unknown,
					Parent = "/",
					Name = "$WML{geosites/geosite/unknown/name}",
					Description = "$WML{geosites/geosite/unknown/desc}",

					// version default
					ItemGuid = "57415443-4844-4f43-0009-000000000002",
					ItemVersion = 1,
					ItemEtag = "ddd0ec7d-f01a-4a6f-a463-d9057eb2dfc8",
					ItemGlobal = true,
					ItemAutoSync = true
				};

				return builder;
			}

			/// <summary>
			/// Follows the same pattern, with the type Cloud and its own fixed guid and etag.
			/// </summary>
			public static GeoSiteBuilder Cloud()
			{
				var builder = new GeoSiteBuilder()
				{
					Id = "$cloud",
					Type = GeoSiteType.Cloud,
					Parent = "/",
					Name = "$WML{geosites/geosite/cloud/name}",
					Description = "$WML{geosites/geosite/cloud/desc}",

					// version default
					ItemGuid = "57415443-4844-4f43-0009-000000000003",
					ItemVersion = 1,
					ItemEtag = "74da5ec2-e1a5-42c0-bc4b-2ff4c7111564",
					ItemGlobal = true,
					ItemAutoSync = true
				};

				return builder;
			}

			/// <summary>
			/// These wrappers pass their GeoSiteType to GeoSite and leave allowDevices and
			/// userSelectable null.
			/// </summary>
			public static GeoSiteBuilder WorldPart(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.WorldPart);
			}

			/// <summary>
			/// CountryCode is set after GeoSite returns and is stored as given, not lower-cased
			/// like the id.
			/// </summary>
			public static GeoSiteBuilder Country(string parent, string id, string name, string countryCode, string label = null, string desc = null)
			{
				var geosite = GeoSite(parent, id, name, label, desc, GeoSiteType.Country);
				geosite.CountryCode = countryCode;
				return geosite;
			}

			public static GeoSiteBuilder CountryPart(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.CountryPart);
			}

			public static GeoSiteBuilder City(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.City);
			}

			public static GeoSiteBuilder CityPart(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.CityPart);
			}

			/// <summary>
			/// Only Site and SitePart pass true for both allowDevices and userSelectable.
			/// </summary>
			public static GeoSiteBuilder Site(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.Site, allowDevices: true, userSelectable: true);
			}
			public static GeoSiteBuilder SitePart(string parent, string id, string name, string label = null, string desc = null)
			{
				return GeoSite(parent, id, name, label, desc, GeoSiteType.SitePart, allowDevices: true, userSelectable: true);
			}

			/// <summary>
			/// Each country factory passes a lower-case id and a separate country code, and the
			/// caller supplies the parent.
			/// </summary>
			public static class Countries
			{
				public static GeoSiteBuilder France(string parent)
				{
					return Country(parent, "fr", "France", "fr", desc: "Vive la France!");
				}

				public static GeoSiteBuilder Belgium(string parent)
				{
					return Country(parent, "be", "Belgium", "be");
				}

				public static GeoSiteBuilder Germany(string parent)
				{
					return Country(parent, "de", "Germany", "de");
				}

				public static GeoSiteBuilder UnitedKingdom(string parent)
				{
					// The id and the code differ here: the id uk pairs with the code gb.
					return Country(parent, "uk", "United Kingdom", "gb", desc: "God Save The Queen^HKing!");
				}

				public static GeoSiteBuilder USA(string parent)
				{
					// The id usa pairs with the two-letter code us.
					return Country(parent, "usa", "United States of America", "us", desc: "Freedom Fries!");
				}

				public static GeoSiteBuilder Ukraine(string parent)
				{
					return Country(parent, "ua", "Ukraine", "ua", desc: "Sláva Ukrayíni!");
				}
			}
		}


		#endregion

		#region Pricings...

		/// <summary>Helpers pour construire des objets <see cref="PricingSectionBuilder"/></summary>
		public static class Pricings
		{

			/// <summary>
			/// Sets identity fields only, leaving costs for WithCost or the initializer of the
			/// caller.
			/// </summary>
			public static ComplexPricingBuilder Complex(string id, string name, string desc = null)
			{
				return new ComplexPricingBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>
			/// OperationCost, BaseCost and BaseColorCost are all zero, and ColorAware is false. The
			/// guid and etag are fixed, while the modified stamps follow the clock.
			/// </summary>
			public static ComplexPricingBuilder Free()
			{
				var builder = new ComplexPricingBuilder()
				{
					Id = "TARIF_GRATUIT",

					// version default
					ItemGuid = "57415443-4844-4f43-0001-000000000001",
					ItemVersion = 1,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = "4c92ee03-7269-48a2-ad60-9b6206a83fd5",
					ItemAutoSync = true,
					ItemGlobal = true,

					//default
					Name = "Gratuit",
					Description = "Impressions gratuites",
					OperationCost = 0.0,
					ColorAware = false,
					BaseCost = 0,
					BaseColorCost = 0
				};

				return builder;
			}

			/// <summary>
			/// Matches Free except that BaseCost and BaseColorCost are 1, along with its own id,
			/// guid, etag and texts.
			/// </summary>
			public static ComplexPricingBuilder Accounting()
			{
				var builder = new ComplexPricingBuilder()
				{
					Id = "TARIF_ACCOUNTING",

					// version default
					ItemGuid = "57415443-4844-4f43-0001-000000000002",
					ItemVersion = 1,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = "d86a988a-4cab-4b69-bc4e-91b905b48e2d",
					ItemAutoSync = true,
					ItemGlobal = true,

					// default
					Name = "Accounting simple",
					Description = "Une unité par pages",
					OperationCost = 0.0,
					ColorAware = false,
					BaseCost = 1,
					BaseColorCost = 1
				};

				return builder;
			}

			/// <summary>
			/// Sets identity fields only on a simple pricing.
			/// </summary>
			public static SimplePricingBuilder Simple(string id, string name, string desc = null)
			{
				return new SimplePricingBuilder()
				{
					Id = id,
					Name = name,
					Description = desc
				};
			}

			/// <summary>Pricing simple dans l'ancien format "1,5,2,10", en format texte "1,5,2,10" (utilisé pour les tests)</summary>
			public static SimplePricingBuilder TarifSimple()
			{
				// WithReplication sets the guid, global flag, version, etag and auto-sync in one
				// call. WithCost receives the four numbers of the description text as doubles in
				// the same order, and WithFeatures is called with three nulls.
				var builder = Simple("TARIF_SIMPLE", "Tarif 0", "1,5,2,10")
					.WithReplication(
						guid: "a4960302-8a38-43e0-9448-e3b0658d27d2",
						global: true,
						version: 1,
						etag: "c65f0afa-c44c-418e-bd8e-c22e7d8b033d",
						autoSync: true)
					.WithCost(1d, 5d, 2d, 10d)
					.WithFeatures(null, null, null);
				return builder;
			}

			/// <summary>Pricing simple dans l'ancien format "1,5,2,10", avec des coûts décimaux "0.01,0.05,0.02,0.10" (utilisé pour les tests)</summary>
			public static SimplePricingBuilder TarifSimpleDecimal()
			{
				// Follows the same chain as TarifSimple. The d literals are doubles, so 0.01 and
				// 0.10 are stored as the nearest binary values rather than exact decimals.
				var builder = Simple("TARIF_SIMPLE_DECIMAL", "Tarif 0 décimal", "0.01,0.05,0.02,0.10")
					.WithReplication(
						guid: "37bb8eb7-6de9-4c1f-b94a-caca9223a717",
						global: true,
						version: 1,
						etag: "ecced863-52fa-49b1-ae94-c7d7e477ce42",
						autoSync: true)
					.WithCost(0.01d, 0.05d, 0.02d, 0.10d)
					.WithFeatures(null, null, null);
				return builder;
			}

			/// <summary>Pricing complexe en format WML "4.1,0.5,0,0,2.2,2.21,0,0.5:0,0,0.6" (utilisé pour les tests)</summary>
			public static ComplexPricingBuilder TarifComplex()
			{
				// WithCost receives 1.0, 5, null, 50 and true, followed by WithOperationCost(0).
				// The description string is the same 1,5,2,10 text as TarifSimple.
				var builder = Complex("TARIF_COMPLEX", "Tarif complex", "1,5,2,10")
					.WithReplication(
						guid: "4e4c3e39-ef53-4dce-a084-073ca3efc4e7",
						global: true,
						version: 1,
						etag: "975f6d44-73c7-4438-83d5-4313995cefb6",
						autoSync: true)
					.WithCost(1.0, 5, null, 50, true)
					.WithOperationCost(0);
				return builder;
			}
		}

		#endregion

		#region Queues...

		public static class Queues
		{
			/// <summary>Créer un queue virtuelle</summary>
			public static VirtualQueueBuilder Virtual(string id, string name, string group = "default", string model = null, string driver = null, string geoSite = null, string driverVersion = null)
			{
				// When both are null, model becomes ACME 9000 DTC and driver becomes ACME 9000 DTC
				// PCL6. A driver alone also becomes the model, while a model "M" alone gives the
				// driver "M PCL6".
				model ??= driver ?? "ACME 9000 DTC";
				driver ??= model + " PCL6";
				// The vendor is taken from the final driver string through
				// Win32Spool.GuessPrinterBrand, so it must run after both fallbacks.
				string brand = Win32Spool.GuessPrinterBrand(driver);
				// geoSite falls back to the root /.
				geoSite ??= "/";

				// Shared is set to the display name, and Type is always Virtual regardless of the
				// group passed.
				var builder = new VirtualQueueBuilder()
				{
					Id = id,
					Name = name,
					Type = QueueType.Virtual,
					Group = group,
					Shared = name,
					Vendor = brand,
					Model = model,
					Driver = driver,
					DriverVersion = driverVersion,
					GeoSite = geoSite
				};
				return builder;
			}

			/// <summary>
			/// Shares the model and driver fallbacks of Virtual. Unlike Virtual, geoSite is not
			/// defaulted, type falls back to UseGroup and kind falls back to mfp.
			/// </summary>
			public static PhysicalQueueBuilder Physical(string id, string name, string group = "default", QueueType? type = null, string model = null, string driver = null, string ipAddress = null, string geoSite = null, string driverVersion = null, string kind = null)
			{
				model ??= driver ?? "ACME 9000 DTC";
				driver ??= model + " PCL6";
				string brand = Win32Spool.GuessPrinterBrand(driver);

				// Shadow is the name plus " Shadow", so File Acme gives File Acme Shadow.
				// DriverVersion is stored even when null.
				var builder = new PhysicalQueueBuilder()
				{
					Id = id,
					Name = name,
					Group = group,
					Type = type ?? QueueType.UseGroup,
					Shared = name,
					Shadow = name + " Shadow",
					Vendor = brand,
					Model = model,
					Driver = driver,
					DriverVersion = driverVersion,
					GeoSite = geoSite,
					Kind = kind ?? "mfp",
				};
				// Adds a tag only for the kinds mfp and plotter. The constant pattern compares
				// strings exactly and case-sensitively, so "MFP" or "printer" adds no tag.
				if (builder.Kind is "mfp" or "plotter")
				{
					builder.Tags.Add(builder.Kind);
				}

				// The address is applied only when given, and the builder returned by WithAddress
				// replaces the local one.
				if (ipAddress != null)
				{
					builder = builder.WithAddress(ipAddress);
				}
				return builder;
			}

			/// <summary>Créer une queue universelle (pour les fichiers déposés par FTP,...)</summary>
			public static UniversalQueueBuilder Universal(string id, string name, string group = "universal")
			{
				// GeoSite is always / here, and the group defaults to universal, matching
				// Groups.Universal.
				var builder = new UniversalQueueBuilder()
				{
					Id = id,
					Name = name,
					Type = QueueType.Universal,
					Group = group,
					GeoSite = "/"
				};
				return builder;
			}

			/// <summary>Queue pour les spools déposés aussi bien par les imprimantes (WPRN) que les postes (Windows, Mac, Linux)</summary>
			public static UniversalQueueBuilder UniversalGlobal()
			{
				// Chains the description, a fixed replication identity, the global job-ticket
				// pool, the platform tag !WIN32 and the root geo site onto a Universal queue in
				// group universal.
				var builder = Universal("UNIVERSAL.GLOBAL", "$WML/queues/queue/UNIVERSAL.GLOBAL/queue-name", "universal")
				.WithDescription("$WML/queues/queue/UNIVERSAL.GLOBAL/queue-description")
				.WithReplication("57415443-4844-4f43-0007-000000000001", global: true, version: 1, etag: "ce14d886-6fe5-41a2-a3d5-aba507604035", autoSync: true)
				.WithJobTicketPool("global")
				.WithPlatformTags("!WIN32")
				.WithGeosite("/");


				return builder;
			}

			/// <summary>Créer une queue pour imprimer sur l'imprimante "Acme" en France</summary>
			public static PhysicalQueueBuilder Acme()
			{
				// Acme, Foo and Bar differ only in id and name. Each goes to group external with
				// the type UseGroup, and the model string passed here also produces the driver
				// "europe/fr/paris PCL6".
				return Physical("TEST.ACME", "File Acme", "external", type: QueueType.UseGroup, model: "europe/fr/paris");
			}

			/// <summary>Créer une queue pour imprimer sur l'imprimante "Foo" en France</summary>
			public static PhysicalQueueBuilder Foo()
			{
				return Physical("TEST.FOO", "File Foo", "external", QueueType.UseGroup, model: "europe/fr/paris");
			}

			/// <summary>Créer une queue pour imprimer sur l'imprimante "Bar" en France</summary>
			public static PhysicalQueueBuilder Bar()
			{
				return Physical("TEST.BAR", "File Bar", "external", QueueType.UseGroup, model: "europe/fr/paris");
			}
		}

		#endregion

		#region Rules...

		/// <summary>Helpers pour construire des objets <see cref="RuleSectionBuilder"/></summary>
		public static class Rules
		{
			/// <summary>Créer une règle qui s'applique systématiquement</summary>
			/// <param name="action">Type d'action de cette conditions</param>
			public static Rule Create(RuleAction action)
			{
				// Sets only Action, leaving the parameter empty. The job-type helpers below use
				// this overload.
				return new Rule()
				{
					Action = action
				};
			}

			/// <summary>Créer une règle qui s'applique aussi la correspond à una ou plusieurs conditions</summary>
			/// <param name="action">Type d'action de cette conditions</param>
			/// <param name="param">Paramètre optionnel (ex: la valeur à comparer)</param>
			public static Rule Create(RuleAction action, string param)
			{
				// The string overload carries values such as account names, group names, filter
				// ids, role ids and paper formats.
				return new Rule(action, param);
			}


			/// <summary>Créer une règle qui s'applique aussi la correspond à una ou plusieurs conditions</summary>
			/// <param name="action">Type d'action de cette conditions</param>
			/// <param name="param">Paramètre optionnel (ex: la valeur à comparer)</param>
			public static Rule Create(RuleAction action, long param)
			{
				// The long overload carries counts and sizes.
				return new Rule(action, param);
			}

			/// <summary>Créer une règle qui s'applique si l'utilisateur correspond au compte spécifié</summary>
			public static Rule UserNameIs(string account)
			{
				// Each helper below maps to one RuleAction and forwards its argument unchanged.
				return Create(RuleAction.userNameIs, account);
			}

			/// <summary>Créer une règle qui s'applique si l'utilisateur est dans le groupe spécifié</summary>
			public static Rule UserIsMemberOf(string group)
			{
				return Create(RuleAction.userIsMemberOf, group);
			}

			/// <summary>Créer une règle qui s'applique si l'utilisateur a une carte de login</summary>
			public static Rule UserHasCard(string group)
			{
				// The argument is forwarded as the string parameter of userHasCard.
				return Create(RuleAction.userHasCard, group);
			}

			/// <summary>Créer une règle qui s'applique si l'utilisateur na'pas de carte de login</summary>
			public static Rule UserHasNoCard(string group)
			{
				// The argument is forwarded as the string parameter of userHasNoCard.
				return Create(RuleAction.userHasNoCard, group);
			}

			/// <summary>Créer une règle qui s'applique si les spools correspondent au filtre spécifié</summary>
			public static Rule FilterMatch(string filterId)
			{
				return Create(RuleAction.filterMatch, filterId);
			}

			/// <summary>Créer une règle qui s'applique à tous les utilisateurs possédant le rôle spécifié</summary>
			public static Rule UserIsRole(string roleId)
			{
				// The role id is passed as the string parameter, for example an id built by
				// Roles.CreateDefault such as ROLE_NOCOLOR.
				return Create(RuleAction.userIsRole, roleId);
			}

			/// <summary>Créer une règle qui s'applique aux spools couleurs</summary>
			public static Rule JobIsColor()
			{
				return Create(RuleAction.jobIsColor);
			}

			/// <summary>Créer une règle qui s'applique aux spools recto/verso</summary>
			public static Rule JobIsDuplex()
			{
				return Create(RuleAction.jobIsDuplex);
			}

			/// <summary>Créer une règle qui s'applique aux spools en impression</summary>
			public static Rule JobIsPrint()
			{
				return Create(RuleAction.jobIsPrint);
			}

			/// <summary>Créer une règle qui s'applique aux spools en copie</summary>
			public static Rule JobIsCopy()
			{
				return Create(RuleAction.jobIsCopy);
			}

			/// <summary>Créer une règle qui s'applique aux spools en numérisation</summary>
			public static Rule JobIsScan()
			{
				return Create(RuleAction.jobIsScan);
			}

			/// <summary>Créer une règle qui s'applique aux fax</summary>
			public static Rule JobIsFax()
			{
				return Create(RuleAction.jobIsFax);
			}

			/// <summary>Créer une règle qui s'applique aux spool ayant plus de N pages</summary>
			public static Rule PagesHigherThan(int pages)
			{
				// int pages binds to the long overload through implicit widening, because no int
				// overload exists.
				return Create(RuleAction.pagesHigherThan, pages);
			}

			/// <summary>Créer une règle qui s'applique aux spool ayant plus de N pages couleurs</summary>
			public static Rule ColorPagesHigherThan(int pages)
			{
				// Uses the same widening of int to long as PagesHigherThan.
				return Create(RuleAction.colorPagesHigherThan, pages);
			}

			/// <summary>Créer une règle qui s'applique aux spool qui a un format de papier plus grand que le format spécifié</summary>
			public static Rule PaperSizeBigger(string format)
			{
				return Create(RuleAction.paperSizeBigger, format);
			}

			/// <summary>Créer une règle qui s'applique aux spool qui a un format de papier plus petit que le format spécifié</summary>
			public static Rule PaperSizeSmaller(string format)
			{
				return Create(RuleAction.paperSizeSmaller, format);
			}

			/// <summary>Créer une règle qui s'applique aux spool dont la taille est plus grande que le nombre d'octects spécifiés</summary>
			public static Rule SpoolSizeOver(long size)
			{
				// The action used is jobSizeOver.
				return Create(RuleAction.jobSizeOver, size);
			}
		}

		#endregion

		#region Users...

		/// <summary>Helpers pour construire des objets <see cref="UserSectionBuilder"/></summary>
		public static class Users
		{
			/// <summary>Créer un utilisateur</summary>
			public static Token Create(string domain, string login, string fullName, string station = null, string email = null, string[] groups = null, string code = null, string culture = null)
			{
				// The culture falls back to fr-FR, and it is the only value passed to
				// Token.Create; every other field is assigned afterwards.
				var user = Token.Create(culture: culture ?? "fr-FR");
				// The domain is upper-cased, and a null domain throws NullReferenceException here.
				user.Domain = domain.ToUpperInvariant();
				user.Name = login;
				// An empty or null fullName becomes "John " followed by KTL.FullNamize(login).
				user.FullName = string.IsNullOrEmpty(fullName) ? "John " + KTL.FullNamize(login) : fullName;
				// With domain "acme" and login "jdoe", Domain is ACME and Account is ACME\jdoe.
				// The login keeps its case.
				user.Account = user.Domain + "\\" + user.Name;
				// An empty or null station falls back to Environment.MachineName, so the value
				// depends on the host that runs the code.
				user.Station = string.IsNullOrEmpty(station) ? Environment.MachineName : station;
				// An empty email is stored as null, so later code sees no empty-string addresses.
				user.EMail = string.IsNullOrEmpty(email) ? null : email;
				user.IsAnonymous = false;
				// groups and code are stored as given, and both may be null.
				user.Groups = groups;
				user.Code = code;
				return user;
			}
			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Dupond()
			{
				// The preset users share the domain DOMACME and differ in login, full name and
				// culture. This one alone has an email, and its station falls back to the machine
				// name.
				return Create(domain: "DOMACME", login: "dupond", fullName: "Super Dupond", station: null, email: "dupond.dupont@mail.example", culture: "fr-FR");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Durand()
			{
				return Create(domain: "DOMACME", login: "durand", fullName: "Jean-Phillipe Durand", culture: "fr-FR");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Smith()
			{
				// The remaining presets use en-US, while only the first two use fr-FR.
				return Create(domain: "DOMACME", login: "smith", fullName: "John Smith", culture: "en-US");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Alice()
			{
				return Create(domain: "DOMACME", login: "alice", fullName: "Alice", culture: "en-US");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Bob()
			{
				return Create(domain: "DOMACME", login: "bob", fullName: "Bob", culture: "en-US");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Charlie()
			{
				return Create(domain: "DOMACME", login: "charlie", fullName: "Charlie", culture: "en-US");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token Coyote()
			{
				return Create(domain: "DOMACME", login: "coyote", fullName: "Wile E. Coyote", culture: "en-US");
			}

			/// <summary>Utilisateur pour les recherches et tests généraux (croit dans le groupe par défaut)</summary>
			public static Token RoadRunner()
			{
				// The login is bipbip, so any lookup of this user must use bipbip.
				return Create(domain: "DOMACME", login: "bipbip", fullName: "Road Runner", culture: "en-US");
			}

		}

		#endregion

		#region Windows Clients...

		/// <summary>Helpers pour construire des objets <see cref="WindowsClientConfigurationBuilder"/></summary>
		public static class WindowsClient
		{

			/// <summary>Create the default WindowsClient configuration</summary>
			public static WindowsClientConfigurationBuilder Default()
			{
				// Id and Name are both default, with ItemGlobal and ItemAutoSync true and a fixed
				// guid and etag. The modified stamps come from the clock at this call.
				var builder = new WindowsClientConfigurationBuilder
				{
					Id = "default",

					Name = "default",

					// version default
					ItemGuid = "57415443-4844-4f43-0012-000000000001",
					ItemVersion = 1,
					ItemGlobal = true,
					ItemModified = DateTime.Now,
					ItemModifiedUtc = DateTime.UtcNow,
					ItemEtag = "22ec4cda-7bd7-4090-b4ff-5fd5ba2de00c",

					Description = null,
					ItemAutoSync = true
				};

				return builder;
			}
		}

		#endregion

		#region Acl...

		/// <summary>Helpers pour construire des objets <see cref="AclSectionBuilder"/></summary>
		public static class Acl
		{
			#region Profiles...

			/// <summary>Helpers pour construire des objets <see cref="AclProfileSectionBuilder"/></summary>
			public static class Profiles
			{
				/// <summary>Créer un nouveau profil ACL</summary>
				public static AclProfileBuilder Create(string id)
				{
					// id must pass Contract.NotNullOrEmpty, and nothing else is set.
					Contract.NotNullOrEmpty(id, nameof(id));

					return new AclProfileBuilder
					{
						Id = id,
					};
				}


				/// <summary>Profile ACL pour administrer la configuration</summary>
				public static AclProfileBuilder ServerWebAdmin()
				{
					// Links to the template PT_WEB_ADMIN and adds one $YES condition with fifteen
					// deny values, the same count as the rights declared in Templates.WebAdmin.
					var builder = new AclProfileBuilder
					{
						Id = "PR_SRV_WEB_ADMIN",

						// version default
						ItemGuid = "57415443-4844-4f43-0003-000000000001",
						ItemVersion = 1,
						ItemModified = DateTime.Now,
						ItemModifiedUtc = DateTime.UtcNow,
						ItemEtag = "d198133c-9b2d-45cb-9d28-336ce77bbf34",
						ItemGlobal = true,
						ItemAutoSync = true
					}
					.WithTemplate("PT_WEB_ADMIN", "Server Web Admin")
					.WithWebCondition("$YES", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny", "deny");

					return builder;
				}

				///<summary>Profile ACL pour utiliser les queues/pools</summary>
				public static AclProfileBuilder QueueUsage()
				{
					// Links to PT_QUEUE_USAGE. Each role condition places a single deny at the
					// position of the matching right in Templates.QueueUsage order: ROLE_NOCOLOR
					// denies the second value, color, and ROLE_NOCOPY the sixth, copy. The closing
					// $YES allows the first twelve values and denies the thirteenth, admin.
					var builder = new AclProfileBuilder
					{
						Id = "PR_SRV_QUEUE_USAGE",

						// version default
						ItemGuid = "57415443-4844-4f43-0003-000000000002",
						ItemVersion = 1,
						ItemModified = DateTime.Now,
						ItemModifiedUtc = DateTime.UtcNow,
						ItemEtag = "55336633-5c42-49dc-b1f2-d1de9e558d78",
						ItemGlobal = true,
						ItemAutoSync = true
					}
					.WithTemplate("PT_QUEUE_USAGE", "Server Queue Usage")
					.WithQueueCondition("ROLE_NOCOLOR", null, "deny", null, null, null, null, null, null, null, null, null, null, null)
					.WithQueueCondition("ROLE_NOPRINT", null, null, "deny", null, null, null, null, null, null, null, null, null, null)
					.WithQueueCondition("ROLE_NOUSBPRINT", null, null, null, "deny", null, null, null, null, null, null, null, null, null)
					.WithQueueCondition("ROLE_NOCOPY", null, null, null, null, null, "deny", null, null, null, null, null, null, null)
					.WithQueueCondition("ROLE_NOSCAN", null, null, null, null, null, null, "deny", null, null, null, null, null, null)
					.WithQueueCondition("ROLE_NOUSBSCAN", null, null, null, null, null, null, null, "deny", null, null, null, null, null)
					.WithQueueCondition("ROLE_NOEMAILSCAN", null, null, null, null, null, null, null, null, "deny", null, null, null, null)
					.WithQueueCondition("ROLE_NOFOLDERSCAN", null, null, null, null, null, null, null, null, null, "deny", null, null, null)
					.WithQueueCondition("ROLE_NOFTPSCAN", null, null, null, null, null, null, null, null, null, null, "deny", null, null)
					.WithQueueCondition("ROLE_NOFAX", null, null, null, null, null, null, null, null, null, null, null, "deny", null)
					.WithQueueCondition("$YES", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow", "deny"); //final rule : deny !

					return builder;
				}

			}

			#endregion

			#region Templates...

			/// <summary>Helpers pour construire des objets <see cref="AclSectionBuilder"/></summary>
			public static class Templates
			{
				/// <summary>Template ACL pour administrer la configuration</summary> 
				public static AclTemplateBuilder WebAdmin()
				{
					// Declares fifteen rights, each with false as its second argument, grouped
					// under global, queues, jobs, pmv and config.
					var builder = new AclTemplateBuilder
					{
						Id = "PT_WEB_ADMIN",

						// version default
						ItemGuid = "57415443-4844-4f43-0002-000000000001",
						ItemVersion = 1,
						ItemModified = DateTime.Now,
						ItemModifiedUtc = DateTime.UtcNow,
						ItemEtag = "261d70ef-2bb6-4b29-99f9-285f14767b1d",
						ItemGlobal = true,
						ItemAutoSync = true
					}
					.WithRight("access", false, "global")
					.WithRight("admin", false, "global")
					.WithRight("queue-view", false, "queues")
					.WithRight("queue-manage", false, "queues")
					.WithRight("queue-edit", false, "queues")
					.WithRight("queue-delete", false, "queues")
					.WithRight("jobs-view", false, "jobs")
					.WithRight("jobs-manage", false, "jobs")
					.WithRight("jobs-preview", false, "jobs")
					.WithRight("pmv-view", false, "pmv")
					.WithRight("pmv-manage", false, "pmv")
					.WithRight("pmv-edit", false, "pmv")
					.WithRight("filter-edit", false, "config")
					.WithRight("pricing-edit", false, "config")
					.WithRight("user-edit", false, "config");

					return builder;
				}

				/// <summary>Template ACL pour utiliser les queues/pools</summary> 
				public static AclTemplateBuilder QueueUsage()
				{
					// Declares thirteen rights. Their order is the order that Profiles.QueueUsage
					// conditions follow, and they are split between generic and mfp.
					var builder = new AclTemplateBuilder
					{
						Id = "PT_QUEUE_USAGE",

						// version default
						ItemGuid = "57415443-4844-4f43-0002-000000000002",
						ItemVersion = 1,
						ItemModified = DateTime.Now,
						ItemModifiedUtc = DateTime.UtcNow,
						ItemEtag = "c894f07a-db64-4f91-a35c-a481912c95a7",
						ItemGlobal = true,
						ItemAutoSync = true
					}
					.WithRight("access", false, "generic")
					.WithRight("color", false, "generic")
					.WithRight("print", false, "generic")
					.WithRight("printfromusb", false, "generic")
					.WithRight("large", false, "generic")
					.WithRight("copy", false, "mfp")
					.WithRight("scan", false, "mfp")
					.WithRight("scan2usb", false, "generic")
					.WithRight("scan2email", false, "mfp")
					.WithRight("scan2smb", false, "mfp")
					.WithRight("scan2ftp", false, "mfp")
					.WithRight("fax", false, "mfp")
					.WithRight("admin", false, "mfp");

					return builder;
				}

			}

			#endregion

		}

		#endregion

	}
}
