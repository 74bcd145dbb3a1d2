namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Using Directives...

	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;

	using Renvolia.Collections.Generic;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	#endregion

	/// <summary>Schema for entity <see cref="Incident51Entity">Incident</see></summary>
	/// <remarks>
	/// <para>Default Table Name: '<see cref="T:Renvolia.Watchdoc.Statistics.Entities.V51.Incidents51Table">incidents</see>'</para>
	/// <para><c>Incident</c> entity: no description</para>
	/// </remarks>
	[System.Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Renvolia.Data.Entities.EntitySqlSchema("incidents", Version = 10, FieldPrefix = "inc", SerializedSchema = "#incID!|#incCODE|#incDOCUMENTID|@incDATE|incQUEUE|incERROR|incDESCRIPTION|?incREFUND|?incDELETED|#incTYPE|incUSER|incTITLE|incSTATION|#incCACHEYEAR|#incCACHEMONTH|#incCACHEDAY|#incCACHEHOUR|#incCACHEDAYOFWEEK|#incCACHEMINUTE|incQGROUP|incQSITE|@incDATERESOLVED|#incMOVED|#incSOURCEID")]
	public sealed class Incidents51Table : Renvolia.Data.Entities.IdentityBasedEntityStore<Incident51Entity>
	{
		/// <inheritdoc />
		public Incidents51Table(Renvolia.Data.Entities.EntitySqlRepository repository)
			: base(repository, Incidents51Table.ColumnNameForPropertyId)
		{ }

		/// <inheritdoc />
		internal Incidents51Table(Incidents51Table source, Renvolia.Data.Entities.EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#region Metadata...

		/// <summary>Column name for attribute <see cref="Incident51Entity.Id"/></summary>
		public const string ColumnNameForPropertyId = "incID";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Code"/></summary>
		public const string ColumnNameForPropertyCode = "incCODE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.DocId"/></summary>
		public const string ColumnNameForPropertyDocId = "incDOCUMENTID";

		/// <summary>Column name for attribute <see cref="Incident51Entity.DateCreated"/></summary>
		public const string ColumnNameForPropertyDateCreated = "incDATE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Queue"/></summary>
		public const string ColumnNameForPropertyQueue = "incQUEUE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Error"/></summary>
		public const string ColumnNameForPropertyError = "incERROR";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Description"/></summary>
		public const string ColumnNameForPropertyDescription = "incDESCRIPTION";

		/// <summary>Column name for attribute <see cref="Incident51Entity.IsRefund"/></summary>
		public const string ColumnNameForPropertyIsRefund = "incREFUND";

		/// <summary>Column name for attribute <see cref="Incident51Entity.IsDeleted"/></summary>
		public const string ColumnNameForPropertyIsDeleted = "incDELETED";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Type"/></summary>
		public const string ColumnNameForPropertyType = "incTYPE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.User"/></summary>
		public const string ColumnNameForPropertyUser = "incUSER";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Title"/></summary>
		public const string ColumnNameForPropertyTitle = "incTITLE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.Station"/></summary>
		public const string ColumnNameForPropertyStation = "incSTATION";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheYear"/></summary>
		public const string ColumnNameForPropertyCacheYear = "incCACHEYEAR";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheMonth"/></summary>
		public const string ColumnNameForPropertyCacheMonth = "incCACHEMONTH";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheDay"/></summary>
		public const string ColumnNameForPropertyCacheDay = "incCACHEDAY";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheHour"/></summary>
		public const string ColumnNameForPropertyCacheHour = "incCACHEHOUR";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheDayOfWeek"/></summary>
		public const string ColumnNameForPropertyCacheDayOfWeek = "incCACHEDAYOFWEEK";

		/// <summary>Column name for attribute <see cref="Incident51Entity.CacheMinute"/></summary>
		public const string ColumnNameForPropertyCacheMinute = "incCACHEMINUTE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.QueueGroup"/></summary>
		public const string ColumnNameForPropertyQueueGroup = "incQGROUP";

		/// <summary>Column name for attribute <see cref="Incident51Entity.QueueSite"/></summary>
		public const string ColumnNameForPropertyQueueSite = "incQSITE";

		/// <summary>Column name for attribute <see cref="Incident51Entity.DateResolved"/></summary>
		public const string ColumnNameForPropertyDateResolved = "incDATERESOLVED";

		/// <summary>Column name for attribute <see cref="Incident51Entity.MovedFlag"/></summary>
		public const string ColumnNameForPropertyMovedFlag = "incMOVED";

		/// <summary>Column name for attribute <see cref="Incident51Entity.SourceId"/></summary>
		public const string ColumnNameForPropertySourceId = "incSOURCEID";

		/// <summary>Columns of <see cref="Incident51Entity">Incident</see></summary>
		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyId,
			ColumnNameForPropertyCode,
			ColumnNameForPropertyDocId,
			ColumnNameForPropertyDateCreated,
			ColumnNameForPropertyQueue,
			ColumnNameForPropertyError,
			ColumnNameForPropertyDescription,
			ColumnNameForPropertyIsRefund,
			ColumnNameForPropertyIsDeleted,
			ColumnNameForPropertyType,
			ColumnNameForPropertyUser,
			ColumnNameForPropertyTitle,
			ColumnNameForPropertyStation,
			ColumnNameForPropertyCacheYear,
			ColumnNameForPropertyCacheMonth,
			ColumnNameForPropertyCacheDay,
			ColumnNameForPropertyCacheHour,
			ColumnNameForPropertyCacheDayOfWeek,
			ColumnNameForPropertyCacheMinute,
			ColumnNameForPropertyQueueGroup,
			ColumnNameForPropertyQueueSite,
			ColumnNameForPropertyDateResolved,
			ColumnNameForPropertyMovedFlag,
			ColumnNameForPropertySourceId
		};

		/// <summary>Map the name of an attribute back to it's index</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Column index in <see cref="Renvolia.Watchdoc.Statistics.Entities.V51.Incidents51Table.Columns">Columns[]</see></returns>
		/// <exception cref="System.ArgumentException">If the name of the column is not recognized for this entity</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName);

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
				case ColumnNameForPropertyMovedFlag: return 22;
				case ColumnNameForPropertySourceId: return 23;
				default: throw new System.ArgumentException("The column '" + columnName + "' does not exist in entity Incident", "columnName");
			}
		}

		/// <summary>Map the index of an attribute back to the name of the column</summary>
		/// <param name="index">Index of the column in <see cref="Renvolia.Watchdoc.Statistics.Entities.V51.Incidents51Table.Columns">Columns[]</see></param>
		/// <returns>Name of the column</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Incidents51Table.Columns.Length) throw new System.ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Return the name of the column mapped to the specified property</summary>
		/// <param name="attributeName">Name of the attribute to lookup</param>
		/// <returns>Name of the column that the attribute is mapped too.</returns>
		public static string MapToColumn(string attributeName)
		{
			return Incidents51Table.Columns[Incidents51Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Return the list of columns out of a list of attributes</summary>
		/// <param name="attributeNames">List of attributes that need to be mapped.</param>
		/// <returns>List of matching column names, in the same order as <paramref name="attributeNames"/></returns>
		/// <remarks>
		/// <para>The list of attributes do NOT have to be in the same order as the columns list</para>
		/// </remarks>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for(int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Incidents51Table.Columns[Incidents51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion

		/// <summary>Return a query to fetch an entity from this table, given its id</summary>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Incident51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// Select * from incidents Where incID=@id

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(Incidents51Table.ColumnNameForPropertyId, entity.Id);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Incident51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			const bool seed = true;

			// Insert into incidents(incCODE, incDOCUMENTID, incDATE, incQUEUE, incERROR, incDESCRIPTION, incREFUND, incDELETED, incTYPE, incUSER, incTITLE, incSTATION, incCACHEYEAR, incCACHEMONTH, incCACHEDAY, incCACHEHOUR, incCACHEDAYOFWEEK, incCACHEMINUTE, incQGROUP, incQSITE, incDATERESOLVED, incMOVED, incSOURCEID)

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 24;
			query.FirstIsSeed = seed;

			query.AddValue(entity.Code);
			query.AddValue(entity.DocId);
			query.AddValueOrNULL(entity.DateCreated, System.DateTime.MinValue);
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
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Incident51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// Insert into incidents (incID, incCODE, incDOCUMENTID, incDATE, incQUEUE, incERROR, incDESCRIPTION, incREFUND, incDELETED, incTYPE, incUSER, incTITLE, incSTATION, incCACHEYEAR, incCACHEMONTH, incCACHEDAY, incCACHEHOUR, incCACHEDAYOFWEEK, incCACHEMINUTE, incQGROUP, incQSITE, incDATERESOLVED, incMOVED, incSOURCEID)

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 24;
			query.AddField(Incidents51Table.ColumnNameForPropertyId);
			query.AddField(Incidents51Table.ColumnNameForPropertyCode);
			query.AddField(Incidents51Table.ColumnNameForPropertyDocId);
			query.AddField(Incidents51Table.ColumnNameForPropertyDateCreated);
			query.AddField(Incidents51Table.ColumnNameForPropertyQueue);
			query.AddField(Incidents51Table.ColumnNameForPropertyError);
			query.AddField(Incidents51Table.ColumnNameForPropertyDescription);
			query.AddField(Incidents51Table.ColumnNameForPropertyIsRefund);
			query.AddField(Incidents51Table.ColumnNameForPropertyIsDeleted);
			query.AddField(Incidents51Table.ColumnNameForPropertyType);
			query.AddField(Incidents51Table.ColumnNameForPropertyUser);
			query.AddField(Incidents51Table.ColumnNameForPropertyTitle);
			query.AddField(Incidents51Table.ColumnNameForPropertyStation);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheYear);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheMonth);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheDay);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheHour);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheDayOfWeek);
			query.AddField(Incidents51Table.ColumnNameForPropertyCacheMinute);
			query.AddField(Incidents51Table.ColumnNameForPropertyQueueGroup);
			query.AddField(Incidents51Table.ColumnNameForPropertyQueueSite);
			query.AddField(Incidents51Table.ColumnNameForPropertyDateResolved);
			query.AddField(Incidents51Table.ColumnNameForPropertyMovedFlag);
			query.AddField(Incidents51Table.ColumnNameForPropertySourceId);
			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValue(entity.Code);
			query.AddValue(entity.DocId);
			query.AddValueOrNULL(entity.DateCreated, System.DateTime.MinValue);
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
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);

			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Incident51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Incident51Entity entity, Incident51Entity previousState)
		{
			Contract.NotNull(previousState);
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Incident51Entity entity, Incident51Entity before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			bool all = before == null;

			var query = proxy.CreateUpdateQuery(this);
			query.ValuesCountHint = all ? 24 : 6;

			// Update incidents Set incCODE=@code, incDOCUMENTID=@docId, incDATE=@date, incQUEUE=@queue, incERROR=@error, incDESCRIPTION=@description, incREFUND=@refund, incDELETED=@deleted, incTYPE=@type, incUSER=@user, incTITLE=@title, incSTATION=@station, incCACHEYEAR=@year, incCACHEMONTH=@month, incCACHEDAY=@day, incCACHEHOUR=@hour, incCACHEDAYOFWEEK=@dayOfWeek, incCACHEMINUTE=@minute, incQGROUP=@queueGroup, incQSITE=@queueSite, incDATERESOLVED=@dateResolved, incMOVED=@movedFlag, incSOURCEID=@sourceId
			// Where incID=@id;

			if (all || entity.Code != before.Code) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCode, entity.Code);
			if (all || entity.DocId != before.DocId) query.AddSetValue(Incidents51Table.ColumnNameForPropertyDocId, entity.DocId);
			if (all || entity.DateCreated != before.DateCreated) query.AddSetValue(Incidents51Table.ColumnNameForPropertyDateCreated, entity.DateCreated);
			if (all || entity.Queue != before.Queue) query.AddSetValueAscii(Incidents51Table.ColumnNameForPropertyQueue, entity.Queue, 64);
			if (all || entity.Error != before.Error) query.AddSetValue(Incidents51Table.ColumnNameForPropertyError, entity.Error, 255);
			if (all || entity.Description != before.Description) query.AddSetValue(Incidents51Table.ColumnNameForPropertyDescription, entity.Description);
			if (all || entity.IsRefund != before.IsRefund) query.AddSetValue(Incidents51Table.ColumnNameForPropertyIsRefund, entity.IsRefund);
			if (all || entity.IsDeleted != before.IsDeleted) query.AddSetValue(Incidents51Table.ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			if (all || entity.Type != before.Type) query.AddSetValue(Incidents51Table.ColumnNameForPropertyType, entity.Type);
			if (all || entity.User != before.User) query.AddSetValue(Incidents51Table.ColumnNameForPropertyUser, entity.User, 255);
			if (all || entity.Title != before.Title) query.AddSetValue(Incidents51Table.ColumnNameForPropertyTitle, entity.Title, 255);
			if (all || entity.Station != before.Station) query.AddSetValue(Incidents51Table.ColumnNameForPropertyStation, entity.Station, 128);
			if (all || entity.CacheYear != before.CacheYear) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheYear, entity.CacheYear);
			if (all || entity.CacheMonth != before.CacheMonth) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			if (all || entity.CacheDay != before.CacheDay) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheDay, entity.CacheDay);
			if (all || entity.CacheHour != before.CacheHour) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheHour, entity.CacheHour);
			if (all || entity.CacheDayOfWeek != before.CacheDayOfWeek) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheDayOfWeek, entity.CacheDayOfWeek);
			if (all || entity.CacheMinute != before.CacheMinute) query.AddSetValue(Incidents51Table.ColumnNameForPropertyCacheMinute, entity.CacheMinute);
			if (all || entity.QueueGroup != before.QueueGroup) query.AddSetValueAscii(Incidents51Table.ColumnNameForPropertyQueueGroup, entity.QueueGroup, 64);
			if (all || entity.QueueSite != before.QueueSite) query.AddSetValueAscii(Incidents51Table.ColumnNameForPropertyQueueSite, entity.QueueSite, 64);
			if (all || entity.DateResolved != before.DateResolved) query.AddSetValue(Incidents51Table.ColumnNameForPropertyDateResolved, entity.DateResolved);
			if (all || entity.MovedFlag != before.MovedFlag) query.AddSetValue(Incidents51Table.ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (all || entity.SourceId != before.SourceId) query.AddSetValue(Incidents51Table.ColumnNameForPropertySourceId, entity.SourceId);

			if (!query.HasValues) return null; // no change ?

			if (before != null && entity.Id != before.Id) throw new System.InvalidOperationException("Cannot update entity Incident because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			query.AddWhereEQ(Incidents51Table.ColumnNameForPropertyId, entity.Id);

			return query;
		}

		public override Incident51Entity LoadItem(DbDataReader reader)
		{
			return Incidents51Table.FromReader(reader);
		}

		/// <summary>Convert a <see cref="DbDataReader"/> into an instance of the entity type <see cref="Incident51Entity"/></summary>
		/// <param name="reader">Data Reader that should be on a valid row. The method WILL NOT call Read() on the reader before trying to fetch it's contents!</param>
		/// <returns>Instance of type <see cref="Incident51Entity"/> matching the current row in the <paramref name="reader"/></returns>
		public static Incident51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader);
			if (reader.FieldCount != 24) throw new System.ArgumentException("Expecting 24 fields (got " + reader.FieldCount + "). Check that you are reading from a Incident table, and that the Database version is correct", nameof(reader));

			var obj = new Incident51Entity();
			obj.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			obj.Code = SqlHelper.GetFieldInt(reader, 1, 0);
			obj.DocId = SqlHelper.GetFieldLongNullable(reader, 2, default);
			obj.DateCreated = SqlHelper.GetFieldDate(reader, 3, System.DateTime.MinValue);
			obj.Queue = SqlHelper.GetFieldString(reader, 4, default(string));
			obj.Error = SqlHelper.GetFieldString(reader, 5, default(string));
			obj.Description = SqlHelper.GetFieldString(reader, 6, default(string));
			obj.IsRefund = SqlHelper.GetFieldBool(reader, 7, false);
			obj.IsDeleted = SqlHelper.GetFieldBool(reader, 8, false);
			obj.Type = SqlHelper.GetFieldInt(reader, 9, 0);
			obj.User = SqlHelper.GetFieldString(reader, 10, default(string));
			obj.Title = SqlHelper.GetFieldString(reader, 11, default(string));
			obj.Station = SqlHelper.GetFieldString(reader, 12, default(string));
			obj.CacheYear = SqlHelper.GetFieldInt(reader, 13, 0);
			obj.CacheMonth = SqlHelper.GetFieldInt(reader, 14, 0);
			obj.CacheDay = SqlHelper.GetFieldInt(reader, 15, 0);
			obj.CacheHour = SqlHelper.GetFieldInt(reader, 16, 0);
			obj.CacheDayOfWeek = SqlHelper.GetFieldInt(reader, 17, 0);
			obj.CacheMinute = SqlHelper.GetFieldInt(reader, 18, 0);
			obj.QueueGroup = SqlHelper.GetFieldString(reader, 19, default(string));
			obj.QueueSite = SqlHelper.GetFieldString(reader, 20, default(string));
			obj.DateResolved = SqlHelper.GetFieldDateNullable(reader, 21, default);
			obj.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 22, default);
			obj.SourceId = SqlHelper.GetFieldLongNullable(reader, 23, default);
			return obj;
		}

	}

}
