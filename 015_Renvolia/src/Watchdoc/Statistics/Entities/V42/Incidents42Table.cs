using System;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Data.Common;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	#region Entity Schema

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	[EntitySqlSchema("incidents", Version=10, FieldPrefix="inc", SerializedSchema = "#incID!|#incCODE|#incDOCUMENTID|@incDATE|incQUEUE|incERROR|incDESCRIPTION|?incREFUND|?incDELETED|#incTYPE|incUSER|incTITLE|incSTATION|#incCACHEYEAR|#incCACHEMONTH|#incCACHEDAY|#incCACHEHOUR|#incCACHEDAYOFWEEK|#incCACHEMINUTE|incQGROUP|incQSITE|@incDATERESOLVED|#incMOVED|#incSOURCEID")]
	public sealed class Incidents42Table : IdentityBasedEntityStore<Incident42Entity>
	{
		#region Columns...

		public const string ColumnNameForPropertyId = "incID";
		public const string ColumnNameForPropertyCode = "incCODE";
		public const string ColumnNameForPropertyDocId = "incDOCUMENTID";
		public const string ColumnNameForPropertyDateCreated = "incDATE";
		public const string ColumnNameForPropertyQueue = "incQUEUE";
		public const string ColumnNameForPropertyError = "incERROR";
		public const string ColumnNameForPropertyDescription = "incDESCRIPTION";
		public const string ColumnNameForPropertyIsRefund = "incREFUND";
		public const string ColumnNameForPropertyIsDeleted = "incDELETED";
		public const string ColumnNameForPropertyType = "incTYPE";
		public const string ColumnNameForPropertyUser = "incUSER";
		public const string ColumnNameForPropertyTitle = "incTITLE";
		public const string ColumnNameForPropertyStation = "incSTATION";
		public const string ColumnNameForPropertyCacheYear = "incCACHEYEAR";
		public const string ColumnNameForPropertyCacheMonth = "incCACHEMONTH";
		public const string ColumnNameForPropertyCacheDay = "incCACHEDAY";
		public const string ColumnNameForPropertyCacheHour = "incCACHEHOUR";
		public const string ColumnNameForPropertyCacheDayOfWeek = "incCACHEDAYOFWEEK";
		public const string ColumnNameForPropertyCacheMinute = "incCACHEMINUTE";
		public const string ColumnNameForPropertyQueueGroup = "incQGROUP";
		public const string ColumnNameForPropertyQueueSite = "incQSITE";
		public const string ColumnNameForPropertyDateResolved = "incDATERESOLVED";
		public const string ColumnNameForPropertyMovedFlag = "incMOVED";
		public const string ColumnNameForPropertySourceId = "incSOURCEID";

		public static readonly string[] Columns = new [] { "incID", "incCODE", "incDOCUMENTID", "incDATE", "incQUEUE", "incERROR", "incDESCRIPTION", "incREFUND", "incDELETED", "incTYPE", "incUSER", "incTITLE", "incSTATION", "incCACHEYEAR", "incCACHEMONTH", "incCACHEDAY", "incCACHEHOUR", "incCACHEDAYOFWEEK", "incCACHEMINUTE", "incQGROUP", "incQSITE", "incDATERESOLVED", "incMOVED", "incSOURCEID" };

		#endregion

		public Incidents42Table(EntitySqlRepository repository)
			: base(repository, "incID")
		{ }

		internal Incidents42Table(Incidents42Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Incident42Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			SqlSelectQuery query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ("incID", entity.Id);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Incident42Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 24;
			query.FirstIsSeed = true;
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
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;

		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Incident42Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 24;
			query.AddField("incID");
			query.AddField("incCODE");
			query.AddField("incDOCUMENTID");
			query.AddField("incDATE");
			query.AddField("incQUEUE");
			query.AddField("incERROR");
			query.AddField("incDESCRIPTION");
			query.AddField("incREFUND");
			query.AddField("incDELETED");
			query.AddField("incTYPE");
			query.AddField("incUSER");
			query.AddField("incTITLE");
			query.AddField("incSTATION");
			query.AddField("incCACHEYEAR");
			query.AddField("incCACHEMONTH");
			query.AddField("incCACHEDAY");
			query.AddField("incCACHEHOUR");
			query.AddField("incCACHEDAYOFWEEK");
			query.AddField("incCACHEMINUTE");
			query.AddField("incQGROUP");
			query.AddField("incQSITE");
			query.AddField("incDATERESOLVED");
			query.AddField("incMOVED");
			query.AddField("incSOURCEID");
			query.AddValueOrNULL(entity.Id, -1L);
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
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Incident42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Incident42Entity entity, Incident42Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Incident42Entity entity, Incident42Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var query = proxy.CreateUpdateQuery(this);

			bool allFields = before == null;

			query.ValuesCountHint = allFields ? 24 : 6;
			if (allFields || entity.Code != before.Code)
			{
				query.AddSetValue("incCODE", entity.Code);
			}
			if (allFields || entity.DocId != before.DocId)
			{
				query.AddSetValue("incDOCUMENTID", entity.DocId);
			}
			if (allFields || entity.DateCreated != before.DateCreated)
			{
				query.AddSetValue("incDATE", entity.DateCreated);
			}
			if (allFields || entity.Queue != before.Queue)
			{
				query.AddSetValueAscii("incQUEUE", entity.Queue, 64);
			}
			if (allFields || entity.Error != before.Error)
			{
				query.AddSetValue("incERROR", entity.Error, 255);
			}
			if (allFields || entity.Description != before.Description)
			{
				query.AddSetValue("incDESCRIPTION", entity.Description);
			}
			if (allFields || entity.IsRefund != before.IsRefund)
			{
				query.AddSetValue("incREFUND", entity.IsRefund);
			}
			if (allFields || entity.IsDeleted != before.IsDeleted)
			{
				query.AddSetValue("incDELETED", entity.IsDeleted);
			}
			if (allFields || entity.Type != before.Type)
			{
				query.AddSetValue("incTYPE", entity.Type);
			}
			if (allFields || entity.User != before.User)
			{
				query.AddSetValue("incUSER", entity.User, 255);
			}
			if (allFields || entity.Title != before.Title)
			{
				query.AddSetValue("incTITLE", entity.Title, 255);
			}
			if (allFields || entity.Station != before.Station)
			{
				query.AddSetValue("incSTATION", entity.Station, 128);
			}
			if (allFields || entity.CacheYear != before.CacheYear)
			{
				query.AddSetValue("incCACHEYEAR", entity.CacheYear);
			}
			if (allFields || entity.CacheMonth != before.CacheMonth)
			{
				query.AddSetValue("incCACHEMONTH", entity.CacheMonth);
			}
			if (allFields || entity.CacheDay != before.CacheDay)
			{
				query.AddSetValue("incCACHEDAY", entity.CacheDay);
			}
			if (allFields || entity.CacheHour != before.CacheHour)
			{
				query.AddSetValue("incCACHEHOUR", entity.CacheHour);
			}
			if (allFields || entity.CacheDayOfWeek != before.CacheDayOfWeek)
			{
				query.AddSetValue("incCACHEDAYOFWEEK", entity.CacheDayOfWeek);
			}
			if (allFields || entity.CacheMinute != before.CacheMinute)
			{
				query.AddSetValue("incCACHEMINUTE", entity.CacheMinute);
			}
			if (allFields || entity.QueueGroup != before.QueueGroup)
			{
				query.AddSetValueAscii("incQGROUP", entity.QueueGroup, 64);
			}
			if (allFields || entity.QueueSite != before.QueueSite)
			{
				query.AddSetValueAscii("incQSITE", entity.QueueSite, 64);
			}
			if (allFields || entity.DateResolved != before.DateResolved)
			{
				query.AddSetValue("incDATERESOLVED", entity.DateResolved);
			}
			if (allFields || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue("incMOVED", entity.MovedFlag);
			}
			if (allFields || entity.SourceId != before.SourceId)
			{
				query.AddSetValue("incSOURCEID", entity.SourceId);
			}
			if (!query.HasValues)
				return null; // the entity did not change server side

			if (before != null && entity.Id != before.Id)
				throw new InvalidOperationException("Cannot update entity Incident because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			query.AddWhereEQ("incID", entity.Id);
			return query;
		}

		public override Incident42Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Incident42Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 24)
				throw new ArgumentException("Expecting 24 fields (got " + reader.FieldCount + "). Check that you are reading from a "+ "Incident" + " table, and that the Database version is correct", "reader");
			var entity = new Incident42Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			entity.Code = SqlHelper.GetFieldInt(reader, 1);
			entity.DocId = SqlHelper.GetFieldLongNullable(reader, 2);
			entity.DateCreated = SqlHelper.GetFieldDate(reader, 3);
			entity.Queue = SqlHelper.GetFieldString(reader, 4);
			entity.Error = SqlHelper.GetFieldString(reader, 5);
			entity.Description = SqlHelper.GetFieldString(reader, 6);
			entity.IsRefund = SqlHelper.GetFieldBool(reader, 7);
			entity.IsDeleted = SqlHelper.GetFieldBool(reader, 8);
			entity.Type = SqlHelper.GetFieldInt(reader, 9);
			entity.User = SqlHelper.GetFieldString(reader, 10);
			entity.Title = SqlHelper.GetFieldString(reader, 11);
			entity.Station = SqlHelper.GetFieldString(reader, 12);
			entity.CacheYear = SqlHelper.GetFieldInt(reader, 13);
			entity.CacheMonth = SqlHelper.GetFieldInt(reader, 14);
			entity.CacheDay = SqlHelper.GetFieldInt(reader, 15);
			entity.CacheHour = SqlHelper.GetFieldInt(reader, 16);
			entity.CacheDayOfWeek = SqlHelper.GetFieldInt(reader, 17);
			entity.CacheMinute = SqlHelper.GetFieldInt(reader, 18);
			entity.QueueGroup = SqlHelper.GetFieldString(reader, 19);
			entity.QueueSite = SqlHelper.GetFieldString(reader, 20);
			entity.DateResolved = SqlHelper.GetFieldDateNullable(reader, 21);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 22);
			entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 23);
			return entity;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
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
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Incident", "columnName");
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
			{
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			}
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[Incidents42Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var names = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				names[i] = Columns[Incidents42Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return names;
		}

	}

	#endregion

	#region Entity Metadata

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incidents42Type : EntityType<Incident42Entity>
	{

		private Incidents42Type()
			: base("Incidents", "Incident", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Code { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition DocId { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition DateCreated { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Queue { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Error { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition Description { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition IsRefund { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition IsDeleted { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Type { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition User { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition Title { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Station { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition CacheYear { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition CacheMonth { get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition CacheDay { get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition CacheHour { get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition CacheDayOfWeek { get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition CacheMinute { get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition QueueGroup { get { return AttributesDefinition[19]; } }
			public IEntityAttributeDefinition QueueSite { get { return AttributesDefinition[20]; } }
			public IEntityAttributeDefinition DateResolved { get { return AttributesDefinition[21]; } }
			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[22]; } }
			public IEntityAttributeDefinition SourceId { get { return AttributesDefinition[23]; } }
		}
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
			{
				// 0 
				new EntityAttribute<System.Int64>(0, "Id", EntityAttributeProperties.IsReadOnly | EntityAttributeProperties.IsMandatory, 8),
				// 1 
				new EntityAttribute<System.Int32>(1, "Code", EntityAttributeProperties.IsMandatory, 4),
				// 2 
				new EntityAttribute<System.Int64?>(2, "DocId", EntityAttributeProperties.IsNullable | EntityAttributeProperties.IsMandatory, 8),
				// 3 
				new EntityAttribute<System.DateTime>(3, "DateCreated", EntityAttributeProperties.IsMandatory, 8),
				// 4 
				new EntityAttribute<System.String>(4, "Queue", EntityAttributeProperties.IsMandatory | EntityAttributeProperties.IsAscii, 64),
				// 5 
				new EntityAttribute<System.String>(5, "Error", EntityAttributeProperties.None, 255),
				// 6 
				new EntityAttribute<System.String>(6, "Description", EntityAttributeProperties.IsNullable, 0),
				// 7 
				new EntityAttribute<System.Boolean>(7, "IsRefund", EntityAttributeProperties.IsMandatory, 1),
				// 8 
				new EntityAttribute<System.Boolean>(8, "IsDeleted", EntityAttributeProperties.IsMandatory, 1),
				// 9 
				new EntityAttribute<System.Int32>(9, "Type", EntityAttributeProperties.IsMandatory, 4),
				// 10 
				new EntityAttribute<System.String>(10, "User", EntityAttributeProperties.IsNullable, 255),
				// 11 
				new EntityAttribute<System.String>(11, "Title", EntityAttributeProperties.IsNullable, 255),
				// 12 
				new EntityAttribute<System.String>(12, "Station", EntityAttributeProperties.IsNullable, 128),
				// 13 
				new EntityAttribute<System.Int32>(13, "CacheYear", EntityAttributeProperties.IsMandatory, 4),
				// 14 
				new EntityAttribute<System.Int32>(14, "CacheMonth", EntityAttributeProperties.IsMandatory, 4),
				// 15 
				new EntityAttribute<System.Int32>(15, "CacheDay", EntityAttributeProperties.IsMandatory, 4),
				// 16 
				new EntityAttribute<System.Int32>(16, "CacheHour", EntityAttributeProperties.IsMandatory, 4),
				// 17 
				new EntityAttribute<System.Int32>(17, "CacheDayOfWeek", EntityAttributeProperties.IsMandatory, 4),
				// 18 
				new EntityAttribute<System.Int32>(18, "CacheMinute", EntityAttributeProperties.IsMandatory, 4),
				// 19 
				new EntityAttribute<System.String>(19, "QueueGroup", EntityAttributeProperties.IsMandatory | EntityAttributeProperties.IsAscii, 64),
				// 20 
				new EntityAttribute<System.String>(20, "QueueSite", EntityAttributeProperties.IsMandatory | EntityAttributeProperties.IsAscii, 64),
				// 21 
				new EntityAttribute<System.DateTime?>(21, "DateResolved", EntityAttributeProperties.IsNullable | EntityAttributeProperties.IsMandatory, 8),
				// 22 
				new EntityAttribute<System.Int32?>(22, "MovedFlag", EntityAttributeProperties.IsNullable | EntityAttributeProperties.IsMandatory, 4),
				// 23 
				new EntityAttribute<System.Int64?>(23, "SourceId", EntityAttributeProperties.IsNullable | EntityAttributeProperties.IsMandatory, 8)
			};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
			{
			};

		public static readonly Incidents42Type Instance = new Incidents42Type();
	}

	#endregion
}
