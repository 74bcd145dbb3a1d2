/*
 * A configuration builder for a directory whose authority is AZUREADAUTH. Its settable properties
 * are turned into an XML fragment by AppendXmlCore, which is the hook the DirectoryBuilder base
 * calls. AppendXmlCore writes three sections in a fixed order: an ldap section, an azure section
 * with the tenant and its three client applications, and an sqlgen section. The sqlgen section is
 * laid out the same way as in SqlGuestDirectoryBuilder. The fluent With and Configure methods
 * return the same instance, so calls can be chained. The breaker methods all work on one shared
 * Breaker object.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Directories
{
	using System.Collections.Generic;

	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.Configuration;

	public sealed class MicrosoftAzureDirectoryBuilder : DirectoryBuilder<MicrosoftAzureDirectoryBuilder>
	{

		public override string Authority => "AZUREADAUTH";

		/// <summary>
		/// Starts as true, so ldap-has-pukcode and ldap-has-pincode are written as true unless a
		/// caller turns them off.
		/// </summary>
		public bool LdapHasPukCode { get; set; } = true;

		public bool LdapHasPinCode { get; set; } = true;

		/// <summary>
		/// Starts as an empty list rather than null, so the Count check in AppendXmlCore never
		/// meets null unless a caller assigns null.
		/// </summary>
		public List<string> LdapSearchAttributes { get; set; } = new List<string>();

		/// <summary />
		public string TenantId { get; set; }

		/// <summary>Azure daemon client id</summary>
		public string ClientId { get; set; }

		/// <summary>Azure daemon client secret</summary>
		public string ClientSecret { get; set; }

		/// <summary>Azure windows client id</summary>
		public string WindowsClientId { get; set; }

		/// <summary>Azure windows client display label</summary>
		public string WindowsClientLabel { get; set; }

		/// <summary>Azure Web client display label</summary>
		public string WebClientLabel { get; set; }

		/// <summary>Azure Web client id</summary>
		public string WebClientId { get; set; }

		/// <summary>Azure Web client secret</summary>
		public string WebClientSecret { get; set; }

		/// <summary />
		public string LdapUidAttribute { get; set; }

		
		/// <summary />
		public string UserExistsQuery { get; set; }

		/// <summary />
		public string UserInfosQuery { get; set; }

		/// <summary />
		public string UserGroupsQuery { get; set; }

		/// <summary />
		public string GroupsListQuery { get; set; }

		/// <summary />
		public string UsersByEmailQuery { get; set; }
		
		/// <summary />
		public bool RequestCache { get; set; }
		
		/// <summary />
		public bool HasPukCode { get; internal set; }
		
		/// <summary />
		public bool CanGeneratePukCode { get; set; }

		/// <summary />
		public string UserByPukQuery { get; set; }

		/// <summary />
		public string PukCodeAlgo { get; set; }

		public string AliasedDirectory { get; set; }
		
		public DirectoryBreakerSectionBuilder Breaker { get; set; } = new DirectoryBreakerSectionBuilder();

		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();


		public MicrosoftAzureDirectoryBuilder WithAzureServer()
		{
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("ldap");
			builder.WriteField("ldap-has-pukcode", LdapHasPukCode);
			builder.WriteField("ldap-has-pincode", LdapHasPinCode);
			builder.WriteField("ldap-uid-attribute", LdapUidAttribute);

			// The search attributes are written as one pipe-joined field. For example, ["mail",
			// "cn"] becomes "mail|cn". The field is left out entirely when the list is empty.
			if (LdapSearchAttributes.Count > 0)
			{
				builder.WriteField("ldap-search-attribute", string.Join("|", LdapSearchAttributes));
			}

			builder.EndElement("ldap");

			builder.BeginElement("azure");
			builder.WriteField("tenant-id", TenantId);
			builder.BeginElement("applications");

			builder.BeginElement("daemon");
			builder.WriteField("client-id", ClientId);
			// The daemon secret carries a type="password" attribute, while the windows client has
			// no secret field at all.
			builder.WriteFieldWithAttribute("client-secret", "type", "password", ClientSecret);
			builder.EndElement("daemon");

			builder.BeginElement("win-cli");
			builder.WriteField("directory-label", WindowsClientLabel);
			builder.WriteField("client-id", WindowsClientId);
			builder.EndElement("win-cli");

			builder.BeginElement("web-cli");
			builder.WriteField("directory-label", WebClientLabel);
			builder.WriteField("client-id", WebClientId);
			builder.WriteFieldWithAttribute("client-secret", "type", "password", WebClientSecret);
			builder.EndElement("web-cli");

			builder.EndElement("applications");
			builder.EndElement("azure");

			builder.BeginElement("sqlgen");
			// The connection settings are delegated to the Database section builder under the name
			// "sql", so they sit inside sqlgen ahead of the query fields.
			Database.AppendXml(builder, "sql");
			builder.WriteField("query-user-exists", UserExistsQuery);
			builder.WriteField("query-user-infos", UserInfosQuery);
			builder.WriteField("query-user-groups", UserGroupsQuery);
			builder.WriteField("query-groups-list", GroupsListQuery);
			builder.WriteField("query-user-byemail", UsersByEmailQuery);

			// HasPukCode has an internal setter, so outside code cannot set it. The four PUK
			// fields are written only when code in this assembly has switched it on.
			if (HasPukCode)
			{ // sql pukcode
				builder.WriteField("sql-has-pukcode", HasPukCode);
				builder.WriteField("sql-generate-pukcode", CanGeneratePukCode);
				builder.WriteField("query-user-bypuk", UserByPukQuery);
				builder.WriteField("sql-pukcode-algo", PukCodeAlgo);
			}


			builder.EndElement("sqlgen");
		}

		/// <summary>
		/// Reuses the current Breaker, or a new one if it is null, and lets the caller change it in
		/// place. It then stores the result back, so a later WithBreaker call sees the same
		/// instance.
		/// </summary>
		public MicrosoftAzureDirectoryBuilder ConfigureBreaker(System.Action<DirectoryBreakerSectionBuilder> configure)
		{
			var dblesectionbuilder = Breaker ?? new DirectoryBreakerSectionBuilder();
			configure(dblesectionbuilder);
			Breaker = dblesectionbuilder;
			return this;
		}

		/// <summary>
		/// Changes the existing Breaker in place and forces Enabled to true. Breaker must not be
		/// null here, unlike in ConfigureBreaker.
		/// </summary>
		public MicrosoftAzureDirectoryBuilder WithBreaker(int maxErrors, int maxDuration, int maxRequests, int retryDelay)
		{
			Breaker.Enabled = true;
			Breaker.MaxErrors = maxErrors;
			Breaker.MaxDuration = maxDuration;
			Breaker.MaxRequests = maxRequests;
			Breaker.RetryDelay = retryDelay;
			return this;
		}

		/// <summary>
		/// Replaces the whole Breaker object, so any earlier settings made through the other two
		/// methods are dropped.
		/// </summary>
		public MicrosoftAzureDirectoryBuilder WithBreaker(DirectoryBreakerSectionBuilder breaker)
		{
			Breaker = breaker;
			return this;
		}
	}
}
