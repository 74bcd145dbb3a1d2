namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data.Common;

	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	using Renvolia.Diagnostics.Contracts;

	/// <summary>Define the table storing the entities of type <see cref="Incident41Entity"/></summary>
	/// <remarks>Warning: DO NOT USE DIRECTLY! This class can be modified or removed without warning</remarks>
	[Serializable]
	[global::System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("incidents", Version = 10, FieldPrefix = "inc", SerializedSchema = "#incID!|#incCODE|#incDOCUMENTID|@incDATE|incQUEUE|incERROR|incDESCRIPTION|?incREFUND|?incDELETED|#incTYPE|incUSER|incTITLE|incSTATION|#incCACHEYEAR|#incCACHEMONTH|#incCACHEDAY|#incCACHEHOUR|#incCACHEDAYOFWEEK|#incCACHEMINUTE|incQGROUP|incQSITE|@incDATERESOLVED")]
	public sealed class Incidents41Table : IdentityBasedEntityStore<Incident41Entity>
	{
		/// <summary>Creates a table that belongs to a repository.</summary>
		/// <param name="repository">The <see cref="EntitySqlRepository"/> that owns this instance.</param>
		public Incidents41Table(EntitySqlRepository repository)
			: base(repository, "incID")
		{ }

		/// <summary>Constructor for cloned instances.</summary>
		internal Incidents41Table(Incidents41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#region Query Generation...

		/// <summary>Returns a query that can be used to load a single <see cref="Incident41Entity"/>. This method does not actually query the database.</summary>
		/// <remarks>You can add more criteria to the query, but you must not change it's type, or else the result set will be mismatch</remarks>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Incident41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			// FromReader reads by position, so this relies on the table returning its columns in
			// the order of Columns. An added column fails the 22-field check, and a moved one is
			// read into the wrong property.
			var query = proxy.CreateSelectQuery("*", this); // all fields!
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		/// <summary>Returns a query that can be used to insert a single <see cref="Incident41Entity"/> into the table. This method does not actually query the database.</summary>
		/// <remarks>You can access the value generated for the identity field after execution of the query has completed</remarks>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Incident41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 22;
			// The AddValue calls below therefore supply no Id and must follow Columns from index 1
			// onward. Adding, dropping or reordering one shifts every later value into the wrong
			// column.
			query.FirstIsSeed = true; // ignore the identity field

			query.AddValue(entity.Code);
			query.AddValue(entity.DocId);
			// DateTime.MinValue is written as NULL, and FromReader turns a NULL incDATE back into
			// DateTime.MinValue, so an unset date survives a round trip.
			query.AddValueOrNULL(entity.DateCreated, DateTime.MinValue);
			// The string lengths match the sizes declared in Incidents41Type: 64 for the queue
			// fields, 255 for Error, User and Title, and 128 for Station. Description takes none.
			query.AddValueAscii(entity.Queue, 64);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Description);
			query.AddValue(entity.IsRefund);
			query.AddValue(entity.IsDeleted);
			query.AddValue(entity.Type);
			query.AddValue(entity.User, 255);
			query.AddValue(entity.Title, 255);
			query.AddValue(entity.Station, 128);
			query.AddValue(entity.CacheYear);
			query.AddValue(entity.CacheMonth);
			query.AddValue(entity.CacheDay);
			query.AddValue(entity.CacheHour);
			query.AddValue(entity.CacheDayOfWeek);
			query.AddValue(entity.CacheMinute);
			query.AddValueAscii(entity.QueueGroup, 64);
			query.AddValueAscii(entity.QueueSite, 64);
			// DateResolved is nullable, so it is passed through without a MinValue sentinel.
			query.AddValue(entity.DateResolved);

			return query;
		}

		/// <summary>Returns a query that can be used to insert a single <see cref="Incident41Entity"/> into the table. This method does not actually query the database.</summary>
		/// <remarks>You can only add more criteria to the query</remarks>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Incident41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 22;

			// Here the Id is supplied, so the columns are named explicitly. The AddField list and
			// the AddValue list below must stay in the same order, one value per field.
			query.AddField(ColumnNameForPropertyId);
			query.AddField(ColumnNameForPropertyCode);
			query.AddField(ColumnNameForPropertyDocId);
			query.AddField(ColumnNameForPropertyDateCreated);
			query.AddField(ColumnNameForPropertyQueue);
			query.AddField(ColumnNameForPropertyError);
			query.AddField(ColumnNameForPropertyDescription);
			query.AddField(ColumnNameForPropertyIsRefund);
			query.AddField(ColumnNameForPropertyIsDeleted);
			query.AddField(ColumnNameForPropertyType);
			query.AddField(ColumnNameForPropertyUser);
			query.AddField(ColumnNameForPropertyTitle);
			query.AddField(ColumnNameForPropertyStation);
			query.AddField(ColumnNameForPropertyCacheYear);
			query.AddField(ColumnNameForPropertyCacheMonth);
			query.AddField(ColumnNameForPropertyCacheDay);
			query.AddField(ColumnNameForPropertyCacheHour);
			query.AddField(ColumnNameForPropertyCacheDayOfWeek);
			query.AddField(ColumnNameForPropertyCacheMinute);
			query.AddField(ColumnNameForPropertyQueueGroup);
			query.AddField(ColumnNameForPropertyQueueSite);
			query.AddField(ColumnNameForPropertyDateResolved);

			// An Id of -1 is written as NULL. -1 is also what FromReader yields for a NULL incID.
			query.AddValueOrNULL(entity.Id, -1);
			query.AddValue(entity.Code);
			query.AddValue(entity.DocId);
			query.AddValueOrNULL(entity.DateCreated, DateTime.MinValue);
			query.AddValueAscii(entity.Queue, 64);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Description);
			query.AddValue(entity.IsRefund);
			query.AddValue(entity.IsDeleted);
			query.AddValue(entity.Type);
			query.AddValue(entity.User, 255);
			query.AddValue(entity.Title, 255);
			query.AddValue(entity.Station, 128);
			query.AddValue(entity.CacheYear);
			query.AddValue(entity.CacheMonth);
			query.AddValue(entity.CacheDay);
			query.AddValue(entity.CacheHour);
			query.AddValue(entity.CacheDayOfWeek);
			query.AddValue(entity.CacheMinute);
			query.AddValueAscii(entity.QueueGroup, 64);
			query.AddValueAscii(entity.QueueSite, 64);
			query.AddValue(entity.DateResolved);

			return query;
		}

		/// <summary>Returns a query that can be used to update a single <see cref="Incident41Entity"/> in the table. This method does not actually query the database.</summary>
		/// <remarks>You can only add more criteria to the query</remarks>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Incident41Entity entity)
		{
			// Passing null as the previous state puts every non-key column in the SET list.
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Returns a query that can be used to update the changed fields of a single <see cref="Incident41Entity"/> in the table. This method does not actually query the database.</summary>
		/// <remarks>You can only add more criteria to the query</remarks>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Incident41Entity entity, Incident41Entity previousState)
		{
			// CreateUpdateQuery would turn a null previous state into a full update, so it is
			// rejected here instead.
			Contract.NotNull(previousState, nameof(previousState));

			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Incident41Entity entity, Incident41Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			// A null before means a full update: every condition below is true and all 21 non-key
			// columns are set. The count hints only size the query.
			var createIfUnchanged = before == null;
			query.ValuesCountHint = createIfUnchanged ? 22 : 5;

			if (createIfUnchanged || entity.Code != before.Code)
			{
				query.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			}
			if (createIfUnchanged || entity.DocId != before.DocId)
			{
				query.AddSetValue(ColumnNameForPropertyDocId, entity.DocId);
			}
			if (createIfUnchanged || entity.DateCreated != before.DateCreated)
			{
				query.AddSetValue(ColumnNameForPropertyDateCreated, entity.DateCreated);
			}
			// Strings are compared with ordinal, case-sensitive !=, so a change of case alone
			// (e.g. "Q1" to "q1") is sent as an update.
			if (createIfUnchanged || entity.Queue != before.Queue)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
			}
			if (createIfUnchanged || entity.Error != before.Error)
			{
				query.AddSetValue(ColumnNameForPropertyError, entity.Error, 255);
			}
			if (createIfUnchanged || entity.Description != before.Description)
			{
				query.AddSetValue(ColumnNameForPropertyDescription, entity.Description);
			}
			if (createIfUnchanged || entity.IsRefund != before.IsRefund)
			{
				query.AddSetValue(ColumnNameForPropertyIsRefund, entity.IsRefund);
			}
			if (createIfUnchanged || entity.IsDeleted != before.IsDeleted)
			{
				query.AddSetValue(ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			}
			if (createIfUnchanged || entity.Type != before.Type)
			{
				query.AddSetValue(ColumnNameForPropertyType, entity.Type);
			}
			if (createIfUnchanged || entity.User != before.User)
			{
				query.AddSetValue(ColumnNameForPropertyUser, entity.User, 255);
			}
			if (createIfUnchanged || entity.Title != before.Title)
			{
				query.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
			}
			if (createIfUnchanged || entity.Station != before.Station)
			{
				query.AddSetValue(ColumnNameForPropertyStation, entity.Station, 128);
			}
			if (createIfUnchanged || entity.CacheYear != before.CacheYear)
			{
				query.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
			}
			if (createIfUnchanged || entity.CacheMonth != before.CacheMonth)
			{
				query.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			}
			if (createIfUnchanged || entity.CacheDay != before.CacheDay)
			{
				query.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
			}
			if (createIfUnchanged || entity.CacheHour != before.CacheHour)
			{
				query.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
			}
			if (createIfUnchanged || entity.CacheDayOfWeek != before.CacheDayOfWeek)
			{
				query.AddSetValue(ColumnNameForPropertyCacheDayOfWeek, entity.CacheDayOfWeek);
			}
			if (createIfUnchanged || entity.CacheMinute != before.CacheMinute)
			{
				query.AddSetValue(ColumnNameForPropertyCacheMinute, entity.CacheMinute);
			}
			if (createIfUnchanged || entity.QueueGroup != before.QueueGroup)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueueGroup, entity.QueueGroup, 64);
			}
			if (createIfUnchanged || entity.QueueSite != before.QueueSite)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueueSite, entity.QueueSite, 64);
			}
			if (createIfUnchanged || entity.DateResolved != before.DateResolved)
			{
				query.AddSetValue(ColumnNameForPropertyDateResolved, entity.DateResolved);
			}

			// Only reachable with a previous state, because with before null every column is
			// added. Callers must treat a null query as nothing to write.
			if (!query.HasValues)
			{ // no changes!
				return null;
			}

			// The Id check runs only after the no-change return, and Id is never compared above,
			// so an entity that differs from before only in its Id gets null back instead of this
			// exception.
			if (before != null && entity.Id != before.Id) throw new InvalidOperationException("Cannot update entity " + "Incident" + " because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			// The key is used only in the WHERE clause, never in SET.
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		#endregion

		/// <summary>Entity Column names</summary>
		public static readonly string[] Columns = new string[]
		{
			"incID",
			"incCODE",
			"incDOCUMENTID",
			"incDATE",
			"incQUEUE",
			"incERROR",
			"incDESCRIPTION",
			"incREFUND",
			"incDELETED",
			"incTYPE",
			"incUSER",
			"incTITLE",
			"incSTATION",
			"incCACHEYEAR",
			"incCACHEMONTH",
			"incCACHEDAY",
			"incCACHEHOUR",
			"incCACHEDAYOFWEEK",
			"incCACHEMINUTE",
			"incQGROUP",
			"incQSITE",
			"incDATERESOLVED",
		};

		/// <summary>
		/// Each constant must equal the entry of Columns at the index GetColumnIndex returns for
		/// it. The same order is used by SerializedSchema and Incidents41Type.AttributesDefinition.
		/// </summary>
		public const string ColumnNameForPropertyId = "incID"; // maps onto Id
		public const string ColumnNameForPropertyCode = "incCODE"; // maps onto Code
		public const string ColumnNameForPropertyDocId = "incDOCUMENTID"; // maps onto DocId
		public const string ColumnNameForPropertyDateCreated = "incDATE"; // maps onto DateCreated
		public const string ColumnNameForPropertyQueue = "incQUEUE"; // maps onto Queue
		public const string ColumnNameForPropertyError = "incERROR"; // maps onto Error
		public const string ColumnNameForPropertyDescription = "incDESCRIPTION"; // maps onto Description
		public const string ColumnNameForPropertyIsRefund = "incREFUND"; // maps onto IsRefund
		public const string ColumnNameForPropertyIsDeleted = "incDELETED"; // maps onto IsDeleted
		public const string ColumnNameForPropertyType = "incTYPE"; // maps onto Type
		public const string ColumnNameForPropertyUser = "incUSER"; // maps onto User
		public const string ColumnNameForPropertyTitle = "incTITLE"; // maps onto Title
		public const string ColumnNameForPropertyStation = "incSTATION"; // maps onto Station
		public const string ColumnNameForPropertyCacheYear = "incCACHEYEAR"; // maps onto CacheYear
		public const string ColumnNameForPropertyCacheMonth = "incCACHEMONTH"; // maps onto CacheMonth
		public const string ColumnNameForPropertyCacheDay = "incCACHEDAY"; // maps onto CacheDay
		public const string ColumnNameForPropertyCacheHour = "incCACHEHOUR"; // maps onto CacheHour
		public const string ColumnNameForPropertyCacheDayOfWeek = "incCACHEDAYOFWEEK"; // maps onto CacheDayOfWeek
		public const string ColumnNameForPropertyCacheMinute = "incCACHEMINUTE"; // maps onto CacheMinute
		public const string ColumnNameForPropertyQueueGroup = "incQGROUP"; // maps onto QueueGroup
		public const string ColumnNameForPropertyQueueSite = "incQSITE"; // maps onto QueueSite
		public const string ColumnNameForPropertyDateResolved = "incDATERESOLVED"; // maps onto DateResolved


		/// <summary>Loads a single Incident from a database reader</summary>
		/// <param name="reader">Reader positionned on a valid result</param>
		/// <returns>Entity loaded from the current row of the reader</returns>
		public override Incident41Entity LoadItem(DbDataReader reader)
		{
			return Incidents41Table.FromReader(reader);
		}

		/// <summary>Load an entity from a <see cref="DbDataReader"/> containing all the columns in the correct order</summary>
		/// <param name="reader">Reader that has been positionned on a valid record</param>
		/// <returns>New entity filled with the values from the current row of the reader</returns>
		public static Incident41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			// Only the count is checked, not names or types. Values are taken by ordinal, so the
			// row must follow the Columns order.
			if (reader.FieldCount != 22) throw new ArgumentException("Expecting 22 fields (got " + reader.FieldCount + "). Check that you are reading from a Incident table, and that the Database version is correct", nameof(reader));
			var entity = new Incident41Entity();
			// Defaults for NULL columns are -1 for the key, 0 for integers, false for flags, and
			// null for strings and nullable values.
			entity.Id = SqlHelper.GetFieldLong(reader, 0, (long) -1);
			entity.Code = SqlHelper.GetFieldInt(reader, 1, (int) 0);
			entity.DocId = SqlHelper.GetFieldLongNullable(reader, 2, (long? ) null);
			entity.DateCreated = SqlHelper.GetFieldDate(reader, 3, (DateTime) DateTime.MinValue);
			entity.Queue = SqlHelper.GetFieldString(reader, 4, (string) null);
			entity.Error = SqlHelper.GetFieldString(reader, 5, (string) null);
			entity.Description = SqlHelper.GetFieldString(reader, 6, (string) null);
			entity.IsRefund = SqlHelper.GetFieldBool(reader, 7, (bool) false);
			entity.IsDeleted = SqlHelper.GetFieldBool(reader, 8, (bool) false);
			entity.Type = SqlHelper.GetFieldInt(reader, 9, (int) 0);
			entity.User = SqlHelper.GetFieldString(reader, 10, (string) null);
			entity.Title = SqlHelper.GetFieldString(reader, 11, (string) null);
			entity.Station = SqlHelper.GetFieldString(reader, 12, (string) null);
			entity.CacheYear = SqlHelper.GetFieldInt(reader, 13, (int) 0);
			entity.CacheMonth = SqlHelper.GetFieldInt(reader, 14, (int) 0);
			entity.CacheDay = SqlHelper.GetFieldInt(reader, 15, (int) 0);
			entity.CacheHour = SqlHelper.GetFieldInt(reader, 16, (int) 0);
			entity.CacheDayOfWeek = SqlHelper.GetFieldInt(reader, 17, (int) 0);
			entity.CacheMinute = SqlHelper.GetFieldInt(reader, 18, (int) 0);
			entity.QueueGroup = SqlHelper.GetFieldString(reader, 19, (string) null);
			entity.QueueSite = SqlHelper.GetFieldString(reader, 20, (string) null);
			entity.DateResolved = SqlHelper.GetFieldDateNullable(reader, 21, (DateTime? ) null);
			return entity;
		}

		/// <summary>
		/// Returns the position of a column in Columns, which is also its ordinal in the rows read
		/// by FromReader.
		/// </summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			// A string switch matches exactly and case-sensitively, so "incid" or a name without
			// the "inc" prefix throws.
			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyCode: return 1;
				case ColumnNameForPropertyDocId: return 2;
				case ColumnNameForPropertyDateCreated: return 3;
				case ColumnNameForPropertyQueue: return 4;
				case ColumnNameForPropertyError: return 5;
				case ColumnNameForPropertyDescription: return 6;
				case ColumnNameForPropertyIsRefund: return 7;
				case ColumnNameForPropertyIsDeleted: return 8;
				case ColumnNameForPropertyType: return 9;
				case ColumnNameForPropertyUser: return 10;
				case ColumnNameForPropertyTitle: return 11;
				case ColumnNameForPropertyStation: return 12;
				case ColumnNameForPropertyCacheYear: return 13;
				case ColumnNameForPropertyCacheMonth: return 14;
				case ColumnNameForPropertyCacheDay: return 15;
				case ColumnNameForPropertyCacheHour: return 16;
				case ColumnNameForPropertyCacheDayOfWeek: return 17;
				case ColumnNameForPropertyCacheMinute: return 18;
				case ColumnNameForPropertyQueueGroup: return 19;
				case ColumnNameForPropertyQueueSite: return 20;
				case ColumnNameForPropertyDateResolved: return 21;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity " + "Incident", nameof(columnName));
			}
		}

		/// <summary>Return the column name (with prefix) for that index</summary>
		/// <param name="index">Zero based index of the column</param>
		/// <returns>Name of the column at that index (ex: "incID")</returns>
		/// <exception cref="ArgumentOutOfRangeException">If the index is less than zero, or greater than the number of columns</exception>
		public static string GetColumnName(int index)
		{
			// The valid range is 0 to 21. An index of 22 throws, as a negative index does.
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Return the column name (with prefix) for an attribute name</summary>
		/// <param name="attributeName">Attribute name</param>
		/// <returns>Name of the column mapped to that attribute (ex: "incID")</returns>
		/// <exception cref="ArgumentException">If the attribute name is null, empty, or not a valid attribute name</exception>
		public static string MapToColumn(string attributeName)
		{
			// The attribute index is used directly as an index into Columns, so both arrays must
			// share one order. For example, "Code" has index 1, which gives "incCODE".
			return Columns[Incidents41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Return the column names for multiple attribute names</summary>
		/// <param name="attributeNames">List of attribute names</param>
		/// <returns>Name of the column mapped to these attribute (ex: {"incID", "incCODE"})</returns>
		/// <exception cref="ArgumentException">If any of the attribute names is null, empty, or not a valid attribute name</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			// An empty list gives an empty array. Passing a null array throws
			// NullReferenceException here.
			var columns = new string[attributeNames.Length];
			for(int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Incidents41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}
}
