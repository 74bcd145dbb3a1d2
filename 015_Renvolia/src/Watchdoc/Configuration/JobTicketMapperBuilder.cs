/*
 * Builds the job-ticket "mapper" element, with its enabled state carried as an attribute, a store
 * kind and an optional SQL connection section. UseSql and UseInjectedMapper turn the mapper on and
 * choose the store in one call.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class JobTicketMapperBuilder : IConfigurationBuilder
	{
		public const string TypeName = "mapper";
		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool                        Enabled { get; set; }
		/// <summary>
		/// Expected values are the STORE_* constants below. The setter does not check the value,
		/// and AppendXml writes it as is.
		/// </summary>
		public string                      Store   { get; set; } // SQL or MEMORY or INJECT
		/// <summary>
		/// Written as a nested sql element only when non-null, whatever the store kind.
		/// </summary>
		public DatabaseConnectionSectionBuilder Sql { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// <mapper enabled="true">
			builder.BeginElementWithAttribute(TypeName, "enabled", this.Enabled);
			
			// <store> SQL | MEMORY | INJECT</store>
			builder.WriteField("store", this.Store);
			
			// <sql>...</sql>
			this.Sql?.AppendXml(builder, "sql");

			// </mapper>
			builder.EndElement(TypeName);
		}
		
		
		// methods utilitaires
		public const string STORE_SQL      = "SQL";
		public const string STORE_MEMORY   = "MEMORY";
		public const string STORE_INJECTED = "INJECT";

		/// <summary>
		/// Sets the flag, the store and the connection together. A null sql is accepted and simply
		/// omits the sql element.
		/// </summary>
		public JobTicketMapperBuilder UseSql(DatabaseConnectionSectionBuilder sql)
		{
			this.Enabled = true;
			this.Store   = STORE_SQL;
			this.Sql     = sql;
			return this;
		}

		/// <summary>
		/// Leaves Sql untouched, so a connection attached earlier is still serialized alongside the
		/// INJECT store.
		/// </summary>
		public JobTicketMapperBuilder UseInjectedMapper()
		{
			this.Enabled = true;
			this.Store   = STORE_INJECTED;
			return this;
		}
	}
}
