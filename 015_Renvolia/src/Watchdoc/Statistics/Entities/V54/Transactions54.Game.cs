using System;
using System.CodeDom.Compiler;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	#region Table Type...

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions54Type : EntityType<Transaction54Entity>
	{
		private Transactions54Type() : base("Transactions", "Transaction", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
		public sealed class AttributeNames
		{
			public readonly static AttributeNames Instance = new AttributeNames();
			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Domain { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition User { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition From { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition CardId { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Cost { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition Before { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition After { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition To { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Date { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition Code { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition Ip { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Agent { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Canceled { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition IsBroken { get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition Error { get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition Linked { get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition FullName { get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition SourceId { get { return AttributesDefinition[19]; } }
		}

		[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
		public sealed class RelationshipNames
		{
			public readonly static RelationshipNames Instance = new RelationshipNames();
		}

		internal readonly static IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.ValueType | EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<string>(1, "Domain", EntityAttributeProperties.Ascii, 64),
			new EntityAttribute<string>(2, "User", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(3, "From", EntityAttributeProperties.Ascii, 16),
			new EntityAttribute<string>(4, "CardId", EntityAttributeProperties.None, 255),
			new EntityAttribute<double>(5, "Cost", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<double>(6, "Before", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<double>(7, "After", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(8, "To", EntityAttributeProperties.Ascii, 64),
			new EntityAttribute<DateTime>(9, "Date", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<int>(10, "Code", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(11, "Ip", EntityAttributeProperties.Ascii, 16),
			new EntityAttribute<string>(12, "Agent", EntityAttributeProperties.Ascii, 255),
			new EntityAttribute<long?>(13, "Canceled", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<bool>(14, "IsBroken", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<string>(15, "Error", EntityAttributeProperties.None, 255),
			new EntityAttribute<long?>(16, "Linked", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<string>(17, "FullName", EntityAttributeProperties.None, 255),
			new EntityAttribute<int?>(18, "MovedFlag", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<long?>(19, "SourceId", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
		};

		internal readonly static IEntityRelationship[] RelationshipsDefinition = System.Array.Empty<IEntityRelationship>();

		public static readonly Transactions54Type Instance = new Transactions54Type();

	}

	#endregion

}
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	#region Table Store...

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("transactions", Version = 10, FieldPrefix = "tr", SerializedSchema = "#trID!|trDOMAIN|trUSER|trFROM|trCARDID|%trCOST|%trBEFORE|%trAFTER|trTO|@trDATE|#trCODE|trIP|trAGENT|#trCANCELED|?trBROKEN|trERROR|#trLINKED|trFULLNAME|#trMOVED|#trSOURCEID")]
	[Serializable()]
	public sealed class Transactions54Table : IdentityBasedEntityStore<Transaction54Entity>
	{
		public const string ColumnNameForPropertyId = "trID";
		public const string ColumnNameForPropertyDomain = "trDOMAIN";
		public const string ColumnNameForPropertyUser = "trUSER";
		public const string ColumnNameForPropertyFrom = "trFROM";
		public const string ColumnNameForPropertyCardId = "trCARDID";
		public const string ColumnNameForPropertyCost = "trCOST";
		public const string ColumnNameForPropertyBefore = "trBEFORE";
		public const string ColumnNameForPropertyAfter = "trAFTER";
		public const string ColumnNameForPropertyTo = "trTO";
		public const string ColumnNameForPropertyDate = "trDATE";
		public const string ColumnNameForPropertyCode = "trCODE";
		public const string ColumnNameForPropertyIp = "trIP";
		public const string ColumnNameForPropertyAgent = "trAGENT";
		public const string ColumnNameForPropertyCanceled = "trCANCELED";
		public const string ColumnNameForPropertyIsBroken = "trBROKEN";
		public const string ColumnNameForPropertyError = "trERROR";
		public const string ColumnNameForPropertyLinked = "trLINKED";
		public const string ColumnNameForPropertyFullName = "trFULLNAME";
		public const string ColumnNameForPropertyMovedFlag = "trMOVED";
		public const string ColumnNameForPropertySourceId = "trSOURCEID";

		public readonly static string[] Columns = new string[] { ColumnNameForPropertyId, ColumnNameForPropertyDomain, ColumnNameForPropertyUser, ColumnNameForPropertyFrom, ColumnNameForPropertyCardId, ColumnNameForPropertyCost, ColumnNameForPropertyBefore, ColumnNameForPropertyAfter, ColumnNameForPropertyTo, ColumnNameForPropertyDate, ColumnNameForPropertyCode, ColumnNameForPropertyIp, ColumnNameForPropertyAgent, ColumnNameForPropertyCanceled, ColumnNameForPropertyIsBroken, ColumnNameForPropertyError, ColumnNameForPropertyLinked, ColumnNameForPropertyFullName, ColumnNameForPropertyMovedFlag, ColumnNameForPropertySourceId };

		public Transactions54Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		internal Transactions54Table(Transactions54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Transaction54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Transaction54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;
			query.FirstIsSeed = true;
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, default(DateTime));
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Transaction54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;
			query.AddField(ColumnNameForPropertyId);
			query.AddField(ColumnNameForPropertyDomain);
			query.AddField(ColumnNameForPropertyUser);
			query.AddField(ColumnNameForPropertyFrom);
			query.AddField(ColumnNameForPropertyCardId);
			query.AddField(ColumnNameForPropertyCost);
			query.AddField(ColumnNameForPropertyBefore);
			query.AddField(ColumnNameForPropertyAfter);
			query.AddField(ColumnNameForPropertyTo);
			query.AddField(ColumnNameForPropertyDate);
			query.AddField(ColumnNameForPropertyCode);
			query.AddField(ColumnNameForPropertyIp);
			query.AddField(ColumnNameForPropertyAgent);
			query.AddField(ColumnNameForPropertyCanceled);
			query.AddField(ColumnNameForPropertyIsBroken);
			query.AddField(ColumnNameForPropertyError);
			query.AddField(ColumnNameForPropertyLinked);
			query.AddField(ColumnNameForPropertyFullName);
			query.AddField(ColumnNameForPropertyMovedFlag);
			query.AddField(ColumnNameForPropertySourceId);
			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, default(DateTime));
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Transaction54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, before: null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Transaction54Entity entity, Transaction54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, before: previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Transaction54Entity entity, Transaction54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateUpdateQuery(this);
			bool all = before == null;
			query.ValuesCountHint = all ? 20 : 5;
			if (all || entity.Domain != before.Domain)
			{
				query.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			}
			if (all || entity.User != before.User)
			{
				query.AddSetValue(ColumnNameForPropertyUser, entity.User, 255);
			}
			if (all || entity.From != before.From)
			{
				query.AddSetValueAscii(ColumnNameForPropertyFrom, entity.From, 16);
			}
			if (all || entity.CardId != before.CardId)
			{
				query.AddSetValue(ColumnNameForPropertyCardId, entity.CardId, 255);
			}
			if (all || entity.Cost != before.Cost)
			{
				query.AddSetValue(ColumnNameForPropertyCost, entity.Cost);
			}
			if (all || entity.Before != before.Before)
			{
				query.AddSetValue(ColumnNameForPropertyBefore, entity.Before);
			}
			if (all || entity.After != before.After)
			{
				query.AddSetValue(ColumnNameForPropertyAfter, entity.After);
			}
			if (all || entity.To != before.To)
			{
				query.AddSetValueAscii(ColumnNameForPropertyTo, entity.To, 64);
			}
			if (all || entity.Date != before.Date)
			{
				query.AddSetValue(ColumnNameForPropertyDate, entity.Date);
			}
			if (all || entity.Code != before.Code)
			{
				query.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			}
			if (all || entity.Ip != before.Ip)
			{
				query.AddSetValueAscii(ColumnNameForPropertyIp, entity.Ip, 16);
			}
			if (all || entity.Agent != before.Agent)
			{
				query.AddSetValueAscii(ColumnNameForPropertyAgent, entity.Agent, 255);
			}
			if (all || entity.Canceled != before.Canceled)
			{
				query.AddSetValue(ColumnNameForPropertyCanceled, entity.Canceled);
			}
			if (all || entity.IsBroken != before.IsBroken)
			{
				query.AddSetValue(ColumnNameForPropertyIsBroken, entity.IsBroken);
			}
			if (all || entity.Error != before.Error)
			{
				query.AddSetValue(ColumnNameForPropertyError, entity.Error, 255);
			}
			if (all || entity.Linked != before.Linked)
			{
				query.AddSetValue(ColumnNameForPropertyLinked, entity.Linked);
			}
			if (all || entity.FullName != before.FullName)
			{
				query.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 255);
			}
			if (all || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (all || entity.SourceId != before.SourceId)
			{
				query.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);
			}

			if (!query.HasValues) return null;

			if (before != null && entity.Id != before.Id)
				throw new InvalidOperationException("Cannot update entity Transaction because primary key 'Id' has changed from '" + before.Id.ToString() + "' to '" + entity.Id.ToString() + "'!");

			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		public override Transaction54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Transaction54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 20)
				throw new ArgumentException("Expecting 20 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a Transaction table, and that the Database version is correct", nameof(reader));

			var entity = new Transaction54Entity();
			entity.Id = reader.GetFieldLong(0, -1);
			entity.Domain = reader.GetFieldString(1);
			entity.User = reader.GetFieldString(2);
			entity.From = reader.GetFieldString(3);
			entity.CardId = reader.GetFieldString(4);
			entity.Cost = reader.GetFieldDouble(5);
			entity.Before = reader.GetFieldDouble(6);
			entity.After = reader.GetFieldDouble(7);
			entity.To = reader.GetFieldString(8);
			entity.Date = reader.GetFieldDate(9);
			entity.Code = reader.GetFieldInt(10);
			entity.Ip = reader.GetFieldString(11);
			entity.Agent = reader.GetFieldString(12);
			entity.Canceled = reader.GetFieldLongNullable(13);
			entity.IsBroken = reader.GetFieldBool(14);
			entity.Error = reader.GetFieldString(15);
			entity.Linked = reader.GetFieldLongNullable(16);
			entity.FullName = reader.GetFieldString(17);
			entity.MovedFlag = reader.GetFieldIntNullable(18);
			entity.SourceId = reader.GetFieldLongNullable(19);
			return entity;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyDomain: return 1;
				case ColumnNameForPropertyUser: return 2;
				case ColumnNameForPropertyFrom: return 3;
				case ColumnNameForPropertyCardId: return 4;
				case ColumnNameForPropertyCost: return 5;
				case ColumnNameForPropertyBefore: return 6;
				case ColumnNameForPropertyAfter: return 7;
				case ColumnNameForPropertyTo: return 8;
				case ColumnNameForPropertyDate: return 9;
				case ColumnNameForPropertyCode: return 10;
				case ColumnNameForPropertyIp: return 11;
				case ColumnNameForPropertyAgent: return 12;
				case ColumnNameForPropertyCanceled: return 13;
				case ColumnNameForPropertyIsBroken: return 14;
				case ColumnNameForPropertyError: return 15;
				case ColumnNameForPropertyLinked: return 16;
				case ColumnNameForPropertyFullName: return 17;
				case ColumnNameForPropertyMovedFlag: return 18;
				case ColumnNameForPropertySourceId: return 19;
				default : throw new ArgumentException("The column '" + columnName + "' does not exist in entity Transaction", nameof(columnName));
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[Transactions54Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for(int i=0;i<attributeNames.Length;i++)
			{
				columns[i] = Columns[Transactions54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}

	#endregion

}
