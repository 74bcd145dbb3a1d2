/*
 * A configuration builder for a directory whose authority is SQLGUESTSAUTH. AppendXmlCore writes
 * an sqlgen element holding the database connection, the five queries, the optional PUK fields and
 * the PIN flag, and then writes request-cache after it. Fluent With methods fill these properties
 * and return the same instance for chaining. The PUK and PIN flags have internal setters, so
 * outside callers can only turn them on through WithPUKCode and WithPINCode.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Directories
{
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.Configuration;

	public sealed class SqlGuestDirectoryBuilder : DirectoryBuilder<SqlGuestDirectoryBuilder>
	{

		public override string Authority => "SQLGUESTSAUTH";
	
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
		public bool HasPinCode { get; internal set; }

		/// <summary />
		public bool CanGeneratePukCode { get; set; }

		/// <summary />
		public string UserByPukQuery { get; set; }

		/// <summary />
		public string PukCodeAlgo { get; set; }

		/// <summary>
		/// Created up front, so AppendXmlCore can call Database.AppendXml without a null check
		/// unless a caller replaces it with null.
		/// </summary>
		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{

			builder.BeginElement("sqlgen");
			Database.AppendXml(builder, "sql");
			builder.WriteField("query-user-exists", UserExistsQuery);
			builder.WriteField("query-user-infos", UserInfosQuery);
			builder.WriteField("query-user-groups", UserGroupsQuery);
			builder.WriteField("query-groups-list", GroupsListQuery);
			builder.WriteField("query-user-byemail", UsersByEmailQuery);

			// The PUK group is all or nothing. If HasPukCode is false, none of its four fields
			// appear in the output.
			if (HasPukCode)
			{ // sql pukcode
				builder.WriteField("sql-has-pukcode", HasPukCode);
				builder.WriteField("sql-generate-pukcode", CanGeneratePukCode);
				builder.WriteField("query-user-bypuk", UserByPukQuery);
				builder.WriteField("sql-pukcode-algo", PukCodeAlgo);
			}

			// Unlike the PUK fields, the PIN flag is written every time, as false when WithPINCode
			// was never called.
			builder.WriteField("sql-has-pincode", HasPinCode);

			builder.EndElement("sqlgen");
			
			// Written after sqlgen is closed, so request-cache sits beside sqlgen rather than
			// inside it.
			builder.WriteField("request-cache", RequestCache);
		}

		public SqlGuestDirectoryBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			Database = database;
			return this;
		}

		public SqlGuestDirectoryBuilder WithDatabase(System.Action<DatabaseConnectionSectionBuilder> configure)
		{
			// Creates a fresh section only when Database is null. Otherwise the configure callback
			// edits the existing section, keeping any values already set.
			var dbsectionbuilder = Database ?? new DatabaseConnectionSectionBuilder();
			configure(dbsectionbuilder);
			Database = dbsectionbuilder;
			return this;
		}

		/// <summary>
		/// Only non-empty arguments overwrite a query. For example, calling WithQueries(userExists:
		/// "a") and then WithQueries(userInfos: "b") keeps both values. An empty string can never
		/// clear a query that is already set.
		/// </summary>
		public SqlGuestDirectoryBuilder WithQueries(string userExists = null, string userInfos = null, string userGroups = null, string groupsList = null, string userByEmail = null)
		{
			if (!string.IsNullOrEmpty(userExists))
			{
				UserExistsQuery = userExists;
			}

			if (!string.IsNullOrEmpty(userInfos))
			{
				UserInfosQuery = userInfos;
			}			

			if (!string.IsNullOrEmpty(userGroups))
			{
				UserGroupsQuery = userGroups;
			}			

			if (!string.IsNullOrEmpty(groupsList))
			{
				GroupsListQuery = groupsList;
			}			

			if (!string.IsNullOrEmpty(userByEmail))
			{
				UsersByEmailQuery = userByEmail;
			}			

			return this;
		}

		public SqlGuestDirectoryBuilder WithRequestCache(bool requestCache = true)
		{
			RequestCache = requestCache;
			return this;
		}

		/// <summary>
		/// This is the public way to set HasPukCode, which makes AppendXmlCore write the PUK group.
		/// Passing a null or empty query or algorithm keeps the previous value.
		/// </summary>
		public SqlGuestDirectoryBuilder WithPUKCode(bool canGeneratePuk, string userByPuk = null, string pukAlgo = null)
		{
			HasPukCode = true;
			CanGeneratePukCode = canGeneratePuk;

			if (!string.IsNullOrEmpty(userByPuk))
			{
				UserByPukQuery = userByPuk;
			}

			if (!string.IsNullOrEmpty(pukAlgo))
			{
				PukCodeAlgo = pukAlgo;
			}

			return this;
		}

		/// <summary>
		/// Sets HasPinCode to true.
		/// </summary>
		public SqlGuestDirectoryBuilder WithPINCode(bool EnablePinCode = false)
		{
			HasPinCode = true;
			return this;
		}
	}
}
