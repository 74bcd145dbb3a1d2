/*
 * Holds the settings of one database connection and writes them as an XML section under an element
 * name chosen by the caller. SQL data-source builders call AppendXml with "sourcedb" when they
 * have no link id. Values are set directly or through the chained setters, each of which returns
 * the same instance. The two timeouts are written only when they differ from their defaults.
 */
using System;
using Renvolia.Serialization.Xml;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{
	public class DatabaseConnectionSectionBuilder
	{
		// builder to generate the database config section

		public const int DEFAULT_CONNECTION_TIMEOUT = 5;
		public const int DEFAULT_COMMAND_TIMEOUT = 60;
		public const string DEFAULT_DATA_PATH = "%data%";

		#region Properties...

		/// <summary>
		/// Starts empty until MsSql, PostgreSql or Sqlite sets "MSSQL", "PGSQL" or "SQLITE". It is
		/// still written as an empty dbmtype field if none of them is called.
		/// </summary>
		public string DbmType { get; set; } = "";

		public string Server { get; set; }

		public string Instance { get; set; }

		public int? Port { get; set; }

		public string Database { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		public string Path { get; set; }

		public int ConnectionTimeout { get; set; } = DEFAULT_CONNECTION_TIMEOUT; // Secs

		public int CommandTimeout { get; set; } = DEFAULT_COMMAND_TIMEOUT;

		public string Options { get; set; }

		#endregion

		#region Public Methods...

		/// <summary>
		/// Always returns true, so the exception in AppendXml is never thrown.
		/// </summary>
		public bool Validate()
		{
			return true;
		}

		public void AppendXml(CrystalXmlBuilder builder, string root)
		{
			if (!this.Validate())
			{
				throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " is not valid!");
			}

			builder.BeginElement(root);
			builder.WriteField("dbmtype", this.DbmType);
			builder.WriteFieldMaybe("server", this.Server);
			builder.WriteFieldMaybe("port", this.Port);
			builder.WriteFieldMaybe("instance", this.Instance);
			builder.WriteField("database", this.Database);
			builder.WriteFieldMaybe("login", this.Login);
			// The password goes out only when it is non-empty, as a field tagged with
			// type="password".
			if (!String.IsNullOrEmpty(this.Password))
			{
				builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			}
			builder.WriteFieldMaybe("path", this.Path);
			// Example: a ConnectionTimeout of 5 writes no cnxtimeout field, while 10 writes
			// cnxtimeout 10. CommandTimeout works the same way against 60.
			builder.WriteFieldWhen(this.ConnectionTimeout != DEFAULT_CONNECTION_TIMEOUT, "cnxtimeout", this.ConnectionTimeout);
			builder.WriteFieldWhen(this.CommandTimeout != DEFAULT_COMMAND_TIMEOUT, "cmdtimeout", this.CommandTimeout);
			// Only null skips the options element; an empty string still writes it, holding an
			// empty stats-options field.
			if (this.Options != null)
			{
				builder.BeginElement("options");
				builder.WriteField("stats-options", this.Options);
				builder.EndElement("options");
			}
			builder.EndElement(root);
		}

		#endregion

		#region Fluent API...

		public DatabaseConnectionSectionBuilder MsSql()
		{
			this.DbmType = "MSSQL";
			return this;
		}

		public DatabaseConnectionSectionBuilder PostgreSql()
		{
			this.DbmType = "PGSQL";
			return this;
		}

		public DatabaseConnectionSectionBuilder Sqlite()
		{
			this.DbmType = "SQLITE";
			return this;
		}

		/// <summary>
		/// Omitting port sets Port back to null, which clears any port set earlier.
		/// </summary>
		public DatabaseConnectionSectionBuilder WithServer(string server, int? port = null)
		{
			this.Server = server;
			this.Port = port;
			return this;
		}

		public DatabaseConnectionSectionBuilder WithCredentials(string login, string password)
		{
			this.Login = login;
			this.Password = password;
			return this;
		}

		public DatabaseConnectionSectionBuilder WithPath(string path)
		{
			this.Path = path;
			return this;
		}

		public DatabaseConnectionSectionBuilder WithDatabase(string database)
		{
			Contract.NotNullOrEmpty(database);
			this.Database = database;
			return this;
		}

		public DatabaseConnectionSectionBuilder WithOptions(string options)
		{
			this.Options = options;
			return this;
		}

		#endregion
	}
}
