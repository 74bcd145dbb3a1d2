/*
 * Builds the "cluster" configuration element: an enabled flag, a storage kind, an optional SQL
 * connection section and a proxy section. The fluent methods keep these consistent with each
 * other. Attaching or configuring a database also enables the cluster and switches storage to SQL,
 * and Disable clears the database and turns off proxy logs. AppendXml writes the fields in a fixed
 * order and delegates the nested sections to their own builders.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class ClusterBuilder : IConfigurationBuilder
	{
		public const string TypeName = "cluster";
		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => ClusterBuilder.TypeName;
		
        public bool Enabled { get; set; }
        /// <summary>
        /// Written with ToString, so the XML holds the enum member name; for example,
        /// ClusterStorage.SQL becomes "SQL".
        /// </summary>
        public ClusterStorage Storage { get; set; }
        //if Storage == SQL
        public DatabaseConnectionSectionBuilder SQL { get; set; }

        /// <summary>
        /// AppendXml, WithProxyLogs and Disable dereference Proxy directly, so it must not be left
        /// null. Only ConfigureProxy replaces a null Proxy with a new instance.
        /// </summary>
        public ClusterProxyBuilder Proxy { get; set; } = new ClusterProxyBuilder();

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(TypeName);
            builder.WriteField("enabled", this.Enabled);
            builder.WriteField("storage", this.Storage.ToString());
            // The sql element is written only when a database builder is attached; the proxy
            // element is always written.
            this.SQL?.AppendXml(builder, "sql");
            this.Proxy.AppendXml(builder);
            builder.EndElement(TypeName);
        }

        public ClusterBuilder WithClusterStorage(ClusterStorage storage)
        {
            this.Storage = storage;
            return this;
        }

        public ClusterBuilder WithProxyLogs(bool enablelogs = true)
        {
            this.Proxy.EnableLogs = enablelogs;
            return this;
        }

        public ClusterBuilder ConfigureProxy(Action<ClusterProxyBuilder> configure)
        {
            Contract.NotNull(configure, nameof(configure));
            // Reuses the existing proxy builder when there is one, so repeated calls build on
            // earlier settings instead of starting over.
            var proxy = this.Proxy ?? new ClusterProxyBuilder();
            configure(proxy);
            this.Proxy = proxy;
            return this;
        }

        public ClusterBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			Contract.NotNull(database, nameof(database));
			this.Enabled = true;
			this.Storage = ClusterStorage.SQL;
			this.SQL = database;
			return this;
		}

		public ClusterBuilder ConfigureDatabase(Action<DatabaseConnectionSectionBuilder> configure)
        {
			this.Enabled = true;
			this.Storage = ClusterStorage.SQL;
            // Reuses the attached database builder if present, so calling this twice edits the
            // same connection section.
            var database = this.SQL ?? new DatabaseConnectionSectionBuilder();
            configure(database);
            this.SQL = database;
            return this;
        }

        /// <summary>
        /// Storage is not reset here, so AppendXml still writes the last storage value next to
        /// enabled=false.
        /// </summary>
        public ClusterBuilder Disable()
        {
            this.Enabled = false;
            this.SQL = null;
            this.Proxy.EnableLogs = false;
            return this;
        }
    }
}
