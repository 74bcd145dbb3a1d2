using System;
using Renvolia.Serialization.Xml;


namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Directory whose users and groups come entirely from SQL queries.
	/// </summary>
	public sealed class SqlGenDirectoryBuilder : DirectoryBuilder<SqlGenDirectoryBuilder>
	{
		public override string Authority => "SQLGENAUTH";

		/// <summary>SGBDD connection details</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();

		/// <summary>Request used to check if a user exists</summary>
		public string UserExistsQuery { get; set; }
		/// <summary>Request used to get info about a user</summary>
		public string UserInfosQuery { get; set; }
		/// <summary>Request to return the list of all groups a user belongs to</summary>
		public string UserGroupsQuery { get; set; }
		/// <summary>Request to return the list of all groups</summary>
		public string GroupsListQuery { get; set; }
		/// <summary>Request to find users by email</summary>
		public string UsersByEmailQuery { get; set; }
		public bool RequestCache { get; set; }


		/// <summary>Puk-code support enabled</summary>
		public bool HasPukCode { get; internal set; }
		/// <summary>Allow generation of a new puk code</summary>
		public bool CanGeneratePukCode { get; set; }

		/// <summary>Request to get infos about a user from a puk-code</summary>
		public string UserByPukQuery { get; set; }
		/// <summary>Algorithm used to hash puk codes</summary>
		public string PukCodeAlgo { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("sqlgen");
			Database.AppendXml(builder, "sql");

			builder.WriteField("query-user-exists", this.UserExistsQuery);
			builder.WriteField("query-user-infos", this.UserInfosQuery);
			builder.WriteField("query-user-groups", this.UserGroupsQuery);
			builder.WriteField("query-groups-list", this.GroupsListQuery);
			builder.WriteField("query-user-byemail", this.UsersByEmailQuery);

			// PUK fields are written only after WithPUKCode has run, since HasPukCode has no
			// public setter.
			if (HasPukCode)
			{
				builder.WriteField("sql-has-pukcode", this.HasPukCode);
				builder.WriteField("sql-generate-pukcode", this.CanGeneratePukCode);
				builder.WriteField("query-user-bypuk", this.UserByPukQuery);
				builder.WriteField("sql-pukcode-algo", this.PukCodeAlgo);
			}

			builder.EndElement("sqlgen");

			// Written after sqlgen closes, as a sibling rather than inside it.
			builder.WriteField("request-cache", this.RequestCache);
		}

		public SqlGenDirectoryBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			this.Database = database;
			return this;
		}

		/// <summary>
		/// A null Database is replaced by a new one before configure runs, so the callback never
		/// receives null.
		/// </summary>
		public SqlGenDirectoryBuilder WithDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			return this;
		}
		
		/// <summary>
		/// Null or empty arguments keep the current query, so a query cannot be cleared here. Set
		/// the property instead.
		/// </summary>
		public SqlGenDirectoryBuilder WithQueries(string userExists = null, string userInfos = null, string userGroups = null, string groupsList = null, string userByEmail = null)
		{
			if (!String.IsNullOrEmpty(userExists)) this.UserExistsQuery = userExists;
			if (!String.IsNullOrEmpty(userInfos)) this.UserInfosQuery = userInfos;
			if (!String.IsNullOrEmpty(userGroups)) this.UserGroupsQuery = userGroups;
			if (!String.IsNullOrEmpty(groupsList)) this.GroupsListQuery = groupsList;
			if (!String.IsNullOrEmpty(userByEmail)) this.UsersByEmailQuery = userByEmail;

			return this;
		}

		public SqlGenDirectoryBuilder WithRequestCache(bool requestCache = true)
		{
			this.RequestCache = requestCache;
			return this;
		}

		/// <summary>
		/// Turns PUK support on, and nothing in this class turns it off again. A null or empty
		/// query or algorithm keeps its previous value.
		/// </summary>
		public SqlGenDirectoryBuilder WithPUKCode(bool canGeneratePuk, string userByPuk = null, string pukAlgo = null)
		{
			this.HasPukCode = true;
			this.CanGeneratePukCode = canGeneratePuk;
			if (!String.IsNullOrEmpty(userByPuk)) this.UserByPukQuery = userByPuk;
			if (!String.IsNullOrEmpty(pukAlgo)) this.PukCodeAlgo = pukAlgo;
			return this;
		}
	}
}
