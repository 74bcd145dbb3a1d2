namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.Data.Common;
	using Renvolia.Collections.Generic;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary> Entité "MfpCounter" (Version 4.2)</summary>
	[Renvolia.Data.Entities.EntitySqlSchemaAttribute("mfpcounters", Version = 10, FieldPrefix = "uc", SerializedSchema = "ucUSER!|ucQUEUE!|#ucCOOKIE|@ucLASTCHECK|#ucCNT1|#ucCNT2|#ucCNT3|#ucCNT4|#ucCNT5|#ucCNT6|#ucCNT7|#ucCNT8|#ucCNT9|#ucCNTA")]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class MfpCounters42Table : EntityStore<MfpCounter42Entity>
	{

		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.User"/></summary>
		public const string ColumnNameForPropertyUser = "ucUSER";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.QueueId"/></summary>
		public const string ColumnNameForPropertyQueueId = "ucQUEUE";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Cookie"/></summary>
		public const string ColumnNameForPropertyCookie = "ucCOOKIE";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.LaskCheck"/></summary>
		public const string ColumnNameForPropertyLaskCheck = "ucLASTCHECK";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter1"/></summary>
		public const string ColumnNameForPropertyCounter1 = "ucCNT1";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter2"/></summary>
		public const string ColumnNameForPropertyCounter2 = "ucCNT2";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter3"/></summary>
		public const string ColumnNameForPropertyCounter3 = "ucCNT3";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter4"/></summary>
		public const string ColumnNameForPropertyCounter4 = "ucCNT4";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter5"/></summary>
		public const string ColumnNameForPropertyCounter5 = "ucCNT5";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter6"/></summary>
		public const string ColumnNameForPropertyCounter6 = "ucCNT6";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter7"/></summary>
		public const string ColumnNameForPropertyCounter7 = "ucCNT7";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter8"/></summary>
		public const string ColumnNameForPropertyCounter8 = "ucCNT8";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.Counter9"/></summary>
		public const string ColumnNameForPropertyCounter9 = "ucCNT9";
		/// <summary>Le nom de la colonne associée à la propriété <see cref="MfpCounter42Entity.CounterA"/></summary>
		public const string ColumnNameForPropertyCounterA = "ucCNTA";

		/// <summary>La liste des colonnes (doit être dans le même ordre que les propriétés de <see cref="EntityType.AttributesDefinition"/>)</summary>
		public static readonly string[] Columns = new string[] { "ucUSER", "ucQUEUE", "ucCOOKIE", "ucLASTCHECK", "ucCNT1", "ucCNT2", "ucCNT3", "ucCNT4", "ucCNT5", "ucCNT6", "ucCNT7", "ucCNT8", "ucCNT9", "ucCNTA" };

		public MfpCounters42Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal MfpCounters42Table(MfpCounters42Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, MfpCounter42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// SELECT * FROM MfpCounter WHERE User = #User# AND QueueId = #QueueId#
			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, true);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, MfpCounter42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// INSERT INTO MfpCounter (User, QueueId, Cookie, LaskCheck, Counter1, Counter2, Counter3, Counter4, Counter5, Counter6, Counter7, Counter8, Counter9, CounterA) VALUES(#User:64#, #QueueId:64#, #Cookie#, #LaskCheck#, #Counter1#, #Counter2#, #Counter3#, #Counter4#, #Counter5#, #Counter6#, #Counter7#, #Counter8#, #Counter9#, #CounterA#)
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

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, MfpCounter42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// DELETE FROM MfpCounter WHERE User = #User# AND QueueId = #QueueId#
			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, true);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, MfpCounter42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, MfpCounter42Entity entity, MfpCounter42Entity previousState)
		{
			Contract.NotNull(previousState);
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, MfpCounter42Entity entity, MfpCounter42Entity before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			// UPDATE MfpCounter SET Cookie = #Cookie#, LaskCheck = #LaskCheck#, Counter1 = #Counter1#, Counter2 = #Counter2#, Counter3 = #Counter3#, Counter4 = #Counter4#, Counter5 = #Counter5#, Counter6 = #Counter6#, Counter7 = #Counter7#, Counter8 = #Counter8#, Counter9 = #Counter9#, CounterA = #CounterA# WHERE User = #User# AND QueueId = #QueueId#
			var query = proxy.CreateUpdateQuery(this);

			bool bAll = (before == null);
			query.ValuesCountHint = 14;
			if (bAll || entity.Cookie != before.Cookie) { query.AddSetValue(ColumnNameForPropertyCookie, entity.Cookie); }
			if (bAll || entity.LaskCheck != before.LaskCheck) { query.AddSetValue(ColumnNameForPropertyLaskCheck, entity.LaskCheck); }
			if (bAll || entity.Counter1 != before.Counter1) { query.AddSetValue(ColumnNameForPropertyCounter1, entity.Counter1); }
			if (bAll || entity.Counter2 != before.Counter2) { query.AddSetValue(ColumnNameForPropertyCounter2, entity.Counter2); }
			if (bAll || entity.Counter3 != before.Counter3) { query.AddSetValue(ColumnNameForPropertyCounter3, entity.Counter3); }
			if (bAll || entity.Counter4 != before.Counter4) { query.AddSetValue(ColumnNameForPropertyCounter4, entity.Counter4); }
			if (bAll || entity.Counter5 != before.Counter5) { query.AddSetValue(ColumnNameForPropertyCounter5, entity.Counter5); }
			if (bAll || entity.Counter6 != before.Counter6) { query.AddSetValue(ColumnNameForPropertyCounter6, entity.Counter6); }
			if (bAll || entity.Counter7 != before.Counter7) { query.AddSetValue(ColumnNameForPropertyCounter7, entity.Counter7); }
			if (bAll || entity.Counter8 != before.Counter8) { query.AddSetValue(ColumnNameForPropertyCounter8, entity.Counter8); }
			if (bAll || entity.Counter9 != before.Counter9) { query.AddSetValue(ColumnNameForPropertyCounter9, entity.Counter9); }
			if (bAll || entity.CounterA != before.CounterA) { query.AddSetValue(ColumnNameForPropertyCounterA, entity.CounterA); }
			if (!query.HasValues)
			{ return null; /* nothing to update*/ }

			if ((object)before != null && entity.User != before.User)
				throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'User' has changed from '" + before.User + "' to '" + entity.User + "'!");
			query.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			if ((object)before != null && entity.QueueId != before.QueueId)
				throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'QueueId' has changed from '" + before.QueueId + "' to '" + entity.QueueId + "'!");
			query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, true);

			return query;
		}

		public override MfpCounter42Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static MfpCounter42Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader);

			if (reader.FieldCount != 14)
				throw new ArgumentException("Expecting 14 fields (got " + reader.FieldCount + "). Check that you are reading from a MfpCounter table, and that the Database version is correct", "reader");

			var e = new MfpCounter42Entity();
			e.User = SqlHelper.GetFieldString(reader, 0, null);
			e.QueueId = SqlHelper.GetFieldString(reader, 1, null);
			e.Cookie = SqlHelper.GetFieldLong(reader, 2, 0);
			e.LaskCheck = SqlHelper.GetFieldDate(reader, 3, DateTime.MinValue);
			e.Counter1 = SqlHelper.GetFieldInt(reader, 4, 0);
			e.Counter2 = SqlHelper.GetFieldInt(reader, 5, 0);
			e.Counter3 = SqlHelper.GetFieldInt(reader, 6, 0);
			e.Counter4 = SqlHelper.GetFieldInt(reader, 7, 0);
			e.Counter5 = SqlHelper.GetFieldInt(reader, 8, 0);
			e.Counter6 = SqlHelper.GetFieldInt(reader, 9, 0);
			e.Counter7 = SqlHelper.GetFieldInt(reader, 10, 0);
			e.Counter8 = SqlHelper.GetFieldInt(reader, 11, 0);
			e.Counter9 = SqlHelper.GetFieldInt(reader, 12, 0);
			e.CounterA = SqlHelper.GetFieldInt(reader, 13, 0);

			return e;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName);
			switch (columnName)
			{
				case "ucUSER": { return 0; }
				case "ucQUEUE": { return 1; }
				case "ucCOOKIE": { return 2; }
				case "ucLASTCHECK": { return 3; }
				case "ucCNT1": { return 4; }
				case "ucCNT2": { return 5; }
				case "ucCNT3": { return 6; }
				case "ucCNT4": { return 7; }
				case "ucCNT5": { return 8; }
				case "ucCNT6": { return 9; }
				case "ucCNT7": { return 10; }
				case "ucCNT8": { return 11; }
				case "ucCNT9": { return 12; }
				case "ucCNTA": { return 13; }
				default:
					throw new System.ArgumentException("The column '" + columnName + "' does not exist in entity MfpCounter", "columnName");
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");

			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			int index = MfpCounters42Type.Instance.GetAttributeIndex(attributeName);
			return Columns[index];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] names = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				int index = MfpCounters42Type.Instance.GetAttributeIndex(attributeNames[i]);
				names[i] = Columns[index];
			}
			return names;
		}
	}

	// Version actuelle du Modèle
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class MfpCounters42Type : EntityType<MfpCounter42Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition =
		{
			new EntityAttribute<string>(0, "User", EntityAttributeProperties.PrimaryKey, 64),
			new EntityAttribute<string>(1, "QueueId", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.SqlAnsiCharset, 64),
			new EntityAttribute<long>(2, "Cookie", EntityAttributeProperties.NotNullable, 8),
			new EntityAttribute<DateTime>(3, "LaskCheck", EntityAttributeProperties.NotNullable, 8),
			new EntityAttribute<Int32>(4, "Counter1", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(5, "Counter2", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(6, "Counter3", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(7, "Counter4", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(8, "Counter5", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(9, "Counter6", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(10, "Counter7", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(11, "Counter8", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(12, "Counter9", EntityAttributeProperties.NotNullable, 4),
			new EntityAttribute<Int32>(13, "CounterA", EntityAttributeProperties.NotNullable, 4)
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition =
		{
		};
		public static readonly MfpCounters42Type Instance = new MfpCounters42Type();

		private MfpCounters42Type()
			: base ("MfpCounters", "MfpCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes => AttributeNames.Instance;

		public RelationshipNames Relationships => RelationshipNames.Instance;

		public sealed class AttributeNames
		{
			public readonly static AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition User => MfpCounters42Type.AttributesDefinition[0];
			public IEntityAttributeDefinition QueueId => MfpCounters42Type.AttributesDefinition[1];
			public IEntityAttributeDefinition Cookie => MfpCounters42Type.AttributesDefinition[2];
			public IEntityAttributeDefinition LaskCheck => MfpCounters42Type.AttributesDefinition[3];
			public IEntityAttributeDefinition Counter1 => MfpCounters42Type.AttributesDefinition[4];
			public IEntityAttributeDefinition Counter2 => MfpCounters42Type.AttributesDefinition[5];
			public IEntityAttributeDefinition Counter3 => MfpCounters42Type.AttributesDefinition[6];
			public IEntityAttributeDefinition Counter4 => MfpCounters42Type.AttributesDefinition[7];
			public IEntityAttributeDefinition Counter5 => MfpCounters42Type.AttributesDefinition[8];
			public IEntityAttributeDefinition Counter6 => MfpCounters42Type.AttributesDefinition[9];
			public IEntityAttributeDefinition Counter7 => MfpCounters42Type.AttributesDefinition[10];
			public IEntityAttributeDefinition Counter8 => MfpCounters42Type.AttributesDefinition[11];
			public IEntityAttributeDefinition Counter9 => MfpCounters42Type.AttributesDefinition[12];
			public IEntityAttributeDefinition CounterA => MfpCounters42Type.AttributesDefinition[13];
		}

		public sealed class RelationshipNames
		{
			public readonly static RelationshipNames Instance = new RelationshipNames();
		}
	}
}
