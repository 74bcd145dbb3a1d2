#pragma warning disable CS1591
#pragma warning disable 1591
namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Linq.Expressions;
	using System.Runtime.CompilerServices;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	using DateTime = System.DateTime;
	using TimeSpan = System.TimeSpan;

	#region Entity MfpCounter41Entity

	/// <summary>Entity MfpCounter, mapped on table MfpCounters</summary>
	[System.Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("mfpcounters",
		Version=10,
		FieldPrefix="uc",
		SerializedSchema = "ucUSER!|ucQUEUE!|#ucCOOKIE|@ucLASTCHECK|#ucCNT1|#ucCNT2|#ucCNT3|#ucCNT4|#ucCNT5|#ucCNT6|#ucCNT7|#ucCNT8|#ucCNT9|#ucCNTA")]
	public sealed class MfpCounters41Table : EntityStore<MfpCounter41Entity>
	{
		/// <summary>Name of the column for property User</summary>
		public const string ColumnNameForPropertyUser = "ucUSER";
		/// <summary>Name of the column for property QueueId</summary>
		public const string ColumnNameForPropertyQueueId = "ucQUEUE";
		/// <summary>Name of the column for property Cookie</summary>
		public const string ColumnNameForPropertyCookie = "ucCOOKIE";
		/// <summary>Name of the column for property LaskCheck</summary>
		public const string ColumnNameForPropertyLaskCheck = "ucLASTCHECK";
		/// <summary>Name of the column for property Counter1</summary>
		public const string ColumnNameForPropertyCounter1 = "ucCNT1";
		/// <summary>Name of the column for property Counter2</summary>
		public const string ColumnNameForPropertyCounter2 = "ucCNT2";
		/// <summary>Name of the column for property Counter3</summary>
		public const string ColumnNameForPropertyCounter3 = "ucCNT3";
		/// <summary>Name of the column for property Counter4</summary>
		public const string ColumnNameForPropertyCounter4 = "ucCNT4";
		/// <summary>Name of the column for property Counter5</summary>
		public const string ColumnNameForPropertyCounter5 = "ucCNT5";
		/// <summary>Name of the column for property Counter6</summary>
		public const string ColumnNameForPropertyCounter6 = "ucCNT6";
		/// <summary>Name of the column for property Counter7</summary>
		public const string ColumnNameForPropertyCounter7 = "ucCNT7";
		/// <summary>Name of the column for property Counter8</summary>
		public const string ColumnNameForPropertyCounter8 = "ucCNT8";
		/// <summary>Name of the column for property Counter9</summary>
		public const string ColumnNameForPropertyCounter9 = "ucCNT9";
		/// <summary>Name of the column for property CounterA</summary>
		public const string ColumnNameForPropertyCounterA = "ucCNTA";

		public MfpCounters41Table(EntitySqlRepository repository) : base(repository)
		{
		}

		internal MfpCounters41Table(MfpCounters41Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}

		/// <summary>Build the Query to SELECT a single item</summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, MfpCounter41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyUser, entity.User);
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyQueueId, entity.QueueId, true);
			return query;
		}

		/// <summary>Build the Query to INSERT an item</summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, MfpCounter41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 14;
			query.AddValue(entity.User, 64);
			query.AddValueAscii(entity.QueueId, 64);
			query.AddValue(entity.Cookie);
			query.AddValueOrNULL(entity.LaskCheck, DateTime.MinValue);
			query.AddValue(entity.Counter1);
			query.AddValue(entity.Counter2);
			query.AddValue(entity.Counter3);
			query.AddValue(entity.Counter4);
			query.AddValue(entity.Counter5);
			query.AddValue(entity.Counter6);
			query.AddValue(entity.Counter7);
			query.AddValue(entity.Counter8);
			query.AddValue(entity.Counter9);
			query.AddValue(entity.CounterA);
			return query;
		}

		/// <summary>Build the Query to DELETE an item</summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, MfpCounter41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyUser, entity.User);
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyQueueId, entity.QueueId, true);
			return query;
		}

		/// <summary>Build the Query to UPDATE all the fields of an existing item</summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, MfpCounter41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Build the Query to UPDATE only the updated fields of an existing item</summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <param name="previousState"></param>
		/// <returns></returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, MfpCounter41Entity entity, MfpCounter41Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, MfpCounter41Entity entity, MfpCounter41Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool allFields = before == null;
			query.ValuesCountHint = 14;
			if (allFields || entity.Cookie != before.Cookie)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCookie, entity.Cookie);
			}
			if (allFields || entity.LaskCheck != before.LaskCheck)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyLaskCheck, entity.LaskCheck);
			}
			if (allFields || entity.Counter1 != before.Counter1)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter1, entity.Counter1);
			}
			if (allFields || entity.Counter2 != before.Counter2)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter2, entity.Counter2);
			}
			if (allFields || entity.Counter3 != before.Counter3)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter3, entity.Counter3);
			}
			if (allFields || entity.Counter4 != before.Counter4)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter4, entity.Counter4);
			}
			if (allFields || entity.Counter5 != before.Counter5)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter5, entity.Counter5);
			}
			if (allFields || entity.Counter6 != before.Counter6)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter6, entity.Counter6);
			}
			if (allFields || entity.Counter7 != before.Counter7)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter7, entity.Counter7);
			}
			if (allFields || entity.Counter8 != before.Counter8)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter8, entity.Counter8);
			}
			if (allFields || entity.Counter9 != before.Counter9)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounter9, entity.Counter9);
			}
			if (allFields || entity.CounterA != before.CounterA)
			{
				query.AddSetValue(MfpCounters41Table.ColumnNameForPropertyCounterA, entity.CounterA);
			}
			if (!query.HasValues) return null;
			// ensure that the primary keys have not changed
			if (before != null && entity.User != before.User)
			{
				throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'User' has changed from '" + before.User + "' to '" + entity.User+ "'!");
			}
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyUser, entity.User);
			if (before != null && entity.QueueId != before.QueueId)
			{
				throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'QueueId' has changed from '" + before.QueueId + "' to '" + entity.QueueId+ "'!");
			}
			query.AddWhereEQ(MfpCounters41Table.ColumnNameForPropertyQueueId, entity.QueueId, true);
			return query;
		}

		/// <summary>Load an instance of this entity from the current row of the reader</summary>
		/// <param name="reader">IDataReader containing the data of the item to load</param>
		/// <returns>Instance of MfpCounter, or null if the reader was empty</returns>
		public override MfpCounter41Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Load an instance of this entity from the current row of the reader</summary>
		/// <param name="reader">IDataReader containing the data of the item to load</param>
		/// <returns>Instance of MfpCounter, or null if the reader was empty</returns>
		public static MfpCounter41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 14)
				throw new ArgumentException("Expecting 14 fields (got " + reader.FieldCount + "). Check that you are reading from a MfpCounter table, and that the Database version is correct", nameof(reader));

			var instance = new MfpCounter41Entity();
			instance.User = SqlHelper.GetFieldString(reader, 0, null);
			instance.QueueId = SqlHelper.GetFieldString(reader, 1, null);
			instance.Cookie = SqlHelper.GetFieldLong(reader, 2, 0);
			instance.LaskCheck = SqlHelper.GetFieldDate(reader, 3, DateTime.MinValue);
			instance.Counter1 = SqlHelper.GetFieldInt(reader, 4, 0);
			instance.Counter2 = SqlHelper.GetFieldInt(reader, 5, 0);
			instance.Counter3 = SqlHelper.GetFieldInt(reader, 6, 0);
			instance.Counter4 = SqlHelper.GetFieldInt(reader, 7, 0);
			instance.Counter5 = SqlHelper.GetFieldInt(reader, 8, 0);
			instance.Counter6 = SqlHelper.GetFieldInt(reader, 9, 0);
			instance.Counter7 = SqlHelper.GetFieldInt(reader, 10, 0);
			instance.Counter8 = SqlHelper.GetFieldInt(reader, 11, 0);
			instance.Counter9 = SqlHelper.GetFieldInt(reader, 12, 0);
			instance.CounterA = SqlHelper.GetFieldInt(reader, 13, 0);
			return instance;
		}

		/// <summary>List of all the sql columns in this table</summary>
		public static readonly string[] Columns = new string[]
		{
			MfpCounters41Table.ColumnNameForPropertyUser,
			MfpCounters41Table.ColumnNameForPropertyQueueId,
			MfpCounters41Table.ColumnNameForPropertyCookie,
			MfpCounters41Table.ColumnNameForPropertyLaskCheck,
			MfpCounters41Table.ColumnNameForPropertyCounter1,
			MfpCounters41Table.ColumnNameForPropertyCounter2,
			MfpCounters41Table.ColumnNameForPropertyCounter3,
			MfpCounters41Table.ColumnNameForPropertyCounter4,
			MfpCounters41Table.ColumnNameForPropertyCounter5,
			MfpCounters41Table.ColumnNameForPropertyCounter6,
			MfpCounters41Table.ColumnNameForPropertyCounter7,
			MfpCounters41Table.ColumnNameForPropertyCounter8,
			MfpCounters41Table.ColumnNameForPropertyCounter9,
			MfpCounters41Table.ColumnNameForPropertyCounterA
		};

		/// <summary>Return the (relative) index of a column in the table</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Index of the column</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
			{
				case MfpCounters41Table.ColumnNameForPropertyUser: return 0;
				case MfpCounters41Table.ColumnNameForPropertyQueueId: return 1;
				case MfpCounters41Table.ColumnNameForPropertyCookie: return 2;
				case MfpCounters41Table.ColumnNameForPropertyLaskCheck: return 3;
				case MfpCounters41Table.ColumnNameForPropertyCounter1: return 4;
				case MfpCounters41Table.ColumnNameForPropertyCounter2: return 5;
				case MfpCounters41Table.ColumnNameForPropertyCounter3: return 6;
				case MfpCounters41Table.ColumnNameForPropertyCounter4: return 7;
				case MfpCounters41Table.ColumnNameForPropertyCounter5: return 8;
				case MfpCounters41Table.ColumnNameForPropertyCounter6: return 9;
				case MfpCounters41Table.ColumnNameForPropertyCounter7: return 10;
				case MfpCounters41Table.ColumnNameForPropertyCounter8: return 11;
				case MfpCounters41Table.ColumnNameForPropertyCounter9: return 12;
				case MfpCounters41Table.ColumnNameForPropertyCounterA: return 13;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity MfpCounter", nameof(columnName));
		}

		/// <summary>Return the (case sensitive) name of the Nth column of this table</summary>
		/// <param name="index">Index of the column (between 0 and NumberOfColumns)</param>
		/// <returns>Name of the column at the specified index</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= MfpCounters41Table.Columns.Length)
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return MfpCounters41Table.Columns[index];
		}

		/// <summary>Transform an attribute name into the associated table column names</summary>
		/// <param name="attributeName">Name of the attribute of this entity. This name is case sensitive</param>
		/// <returns>List of database columns associated with the attribute, or null if the attribute was not found</returns>
		/// <exception cref="ArgumentException">If the attribute name is unknown</exception>
		/// <remarks>This method can be used to translate a "WHERE Timestamp > @Timestamp" clause with "WHERE [TimeStamp] > @storageCode_Timestamp", allowing the caller to set sql parameters with code such as "cmd.Parameters.AddWithValue("@storageCode_Timestamp", user.Timestamp)". In this case, "TimeStamp" must be properly capitalized, on both the clause and the named parameter</remarks>
		public static string MapToColumn(string attributeName)
		{
			return MfpCounters41Table.Columns[MfpCounters41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Transform a list of attribute name into the associated table column names</summary>
		/// <param name="attributeNames">Names of the attributes of this entity. The names are case sensitive</param>
		/// <returns>List of database columns associated with the attribute names, in the same order (using the same index).</returns>
		/// <exception cref="ArgumentException">If an attribute name is unknown</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = MfpCounters41Table.Columns[MfpCounters41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}

	#endregion

	#region Type MfpCounters41Type

	/// <summary>Schema for table MfpCounters, containing entities MfpCounter</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class MfpCounters41Type : EntityType<MfpCounter41Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<string>(0, "User", EntityAttributeProperties.Id, 64),
			new EntityAttribute<string>(1, "QueueId", EntityAttributeProperties.Id | EntityAttributeProperties.IsAscii, 64),
			new EntityAttribute<long>(2, "Cookie", EntityAttributeProperties.IsNumeric, 8),
			new EntityAttribute<DateTime>(3, "LaskCheck", EntityAttributeProperties.IsNumeric, 8),
			new EntityAttribute<int>(4, "Counter1", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(5, "Counter2", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(6, "Counter3", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(7, "Counter4", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(8, "Counter5", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(9, "Counter6", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(10, "Counter7", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(11, "Counter8", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(12, "Counter9", EntityAttributeProperties.IsNumeric, 4),
			new EntityAttribute<int>(13, "CounterA", EntityAttributeProperties.IsNumeric, 4),
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		/// <summary>Require the instance of this Type class</summary>
		public static readonly MfpCounters41Type Instance = new MfpCounters41Type();

		/// <summary>Typed class containing all the attributes of this type</summary>
		public sealed class AttributeNames
		{
			public static readonly MfpCounters41Type.AttributeNames Instance = new MfpCounters41Type.AttributeNames();

			public  IEntityAttributeDefinition User { get { return AttributesDefinition[0]; } }
			public  IEntityAttributeDefinition QueueId { get { return AttributesDefinition[1]; } }
			public  IEntityAttributeDefinition Cookie { get { return AttributesDefinition[2]; } }
			public  IEntityAttributeDefinition LaskCheck { get { return AttributesDefinition[3]; } }
			public  IEntityAttributeDefinition Counter1 { get { return AttributesDefinition[4]; } }
			public  IEntityAttributeDefinition Counter2 { get { return AttributesDefinition[5]; } }
			public  IEntityAttributeDefinition Counter3 { get { return AttributesDefinition[6]; } }
			public  IEntityAttributeDefinition Counter4 { get { return AttributesDefinition[7]; } }
			public  IEntityAttributeDefinition Counter5 { get { return AttributesDefinition[8]; } }
			public  IEntityAttributeDefinition Counter6 { get { return AttributesDefinition[9]; } }
			public  IEntityAttributeDefinition Counter7 { get { return AttributesDefinition[10]; } }
			public  IEntityAttributeDefinition Counter8 { get { return AttributesDefinition[11]; } }
			public  IEntityAttributeDefinition Counter9 { get { return AttributesDefinition[12]; } }
			public  IEntityAttributeDefinition CounterA { get { return AttributesDefinition[13]; } }
		}

		/// <summary>Typed class containing all the relationships of this entity</summary>
		public sealed class RelationshipNames
		{
			public static readonly MfpCounters41Type.RelationshipNames Instance = new MfpCounters41Type.RelationshipNames();
		}

		private MfpCounters41Type()
			: base("MfpCounters", "MfpCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		/// <summary>Typed instance containing all the attributes of this type</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Typed instance containing all the relationships of this type</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
	}

	#endregion

}
#pragma warning restore 1591
