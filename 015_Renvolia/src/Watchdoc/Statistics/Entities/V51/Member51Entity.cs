using System;
using System.Data.Common;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml.Serialization;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Data.Entities;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Records...

	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Member51Entity : TrackableEntityInfo, IEquatable<Member51Entity>, IBinarySerializable
	{

		#region Private Members...

		public long DocId = -1L;
		public long RoleId = -1L;

		#endregion
		#region Constructors...

		public Member51Entity()
		{
		}
		
		public Member51Entity(Member51Entity source)
		{
			Contract.NotNull(source, "source");
			this.DocId = source.DocId;
			this.RoleId = source.RoleId;
		}

		#endregion
		#region Tracking of Properties Modifications...

		public override IEntityType GetEntityType()
		{
			return Members51Type.Instance;
		}
		
		
		[XmlIgnore]
		public Members51Type EntityType
		{
			get
			{
				return Members51Type.Instance;
			}
		}

		public override string GetEntityName()
		{
			return "Member";
		}

		public override int GetFieldsCount()
		{
			return 2;
		}

		public override string GetFieldName(int index)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			return Members51Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			return Members51Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return this.GetField(Members51Type.Instance.GetAttributeIndex(field));
		}
		
		public override object GetField(int index)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			switch(index)
			{
				case 0:
				{
					return this.DocId;
				}
				case 1:
				{
					return this.RoleId;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for Member51Entity.GetField(" + index + ")");
				}
			}
		}

		public override string GetFieldAsString(int index)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			switch(index)
			{
				case 0:
				{
					return (this.DocId != -1) ? this.DocId.ToString(CultureInfo.InvariantCulture) : null;
				}
				case 1:
				{
					return (this.RoleId != -1) ? this.RoleId.ToString(CultureInfo.InvariantCulture) : null;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for Member51Entity.GetField(" + index + ")");
				}
			}
		}

		public override void SetField(string field, object value)
		{
			this.SetField(Members51Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			switch(index)
			{
				case 0:
				{
					this.DocId = (value == null) ? 0L : ((long)value);
					break;
				}
				case 1:
				{
					this.RoleId = (value == null) ? 0L : ((long)value);
					break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for Member51Entity.GetField(" + index + ")");
				}
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if(index < 0 || index >= 2)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			}
			if(value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0:
				{
					this.DocId = XmlEntitySerializer.ToLong(value);
					break;
				}
				case 1:
				{
					this.RoleId = XmlEntitySerializer.ToLong(value);
					break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for Member51Entity.SetFieldFromString(" + index + ")");
				}
			}
		}

		public override IEntityInfo Copy()
		{
			return new Member51Entity(this);
		}
		public Member51Entity Duplicate()
		{
			return new Member51Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}

		public override int GetHashCode()
		{
			int h = 0;
	h ^= this.DocId.GetHashCode();
	h ^= this.RoleId.GetHashCode();
			return h;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if(this.DocId == 0L)
			{
				fieldIndex = 0;
				return false;
			}
			if(this.RoleId == 0L)
			{
				fieldIndex = 1;
				return false;
			}
		
			//OK
			fieldIndex = -1;
			return true;
		}

		public bool Equals(Member51Entity other)
		{
			return (object)other == (object)this || ((object)other != null
				 && this.DocId == other.DocId 
				 && this.RoleId == other.RoleId);
		}

		public override bool Equals(IEntityInfo info)
		{
			return ((object)info == (object)this) || (info as Member51Entity != null && Equals(info as Member51Entity));
		}

		public override bool Equals(object obj)
		{
			return ((object)obj == (object)this) || (obj as Member51Entity != null && Equals(obj as Member51Entity));
		}

		public static bool operator ==(Member51Entity a, Member51Entity b)
		{
			if((object)a != null)
				return a.Equals(b);
			return (object)b == null;
		}

		public static bool operator !=(Member51Entity a, Member51Entity b)
		{
			if((object)a != null)
				return !a.Equals(b);
			return (object)b != null;
		}

		#endregion
		#region Binary Serialization...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");
			if(mode == BinarySerializationMode.Compact)
			{
				this.SerializeToCompactBinary(writer);
			}
			else
			{
				this.SerializeToFullBinary(writer);
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");
			BinarySerializationMode mode = reader.OpenEntity("Member", 2);
			if(mode == BinarySerializationMode.Compact)
			{
				this.DeserializeFromCompactBinary(reader);
			}
			else
			{
				this.DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(2);
			writer.Write(this.DocId);
			writer.Write(this.RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.DocId = reader.ReadFieldLong();
			this.RoleId = reader.ReadFieldLong();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Member", 2);
			writer.WriteField(Members51Type.AttributesDefinition[0].Name, this.DocId);
			writer.WriteField(Members51Type.AttributesDefinition[1].Name, this.RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 2; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if(fieldName == null) return; //End of entity
				IEntityAttributeDefinition def = Members51Type.Instance[fieldName];
				if(def == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch(def.Index)
				{
					case 0:
					{
						this.DocId = reader.ReadFieldLong();
						break;
					}
					case 1:
					{
						this.RoleId = reader.ReadFieldLong();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}

		#endregion
		#region ToString...

		public override string ToString()
		{
			return "Member:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return DocId.ToString() + ":" + RoleId.ToString();
		}
		
		#endregion
	}


	#endregion

	#region Tables...

	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("mfpcounters", Version=10, FieldPrefix="uc", SerializedSchema="ucUSER!|ucQUEUE!|#ucCOOKIE|@ucLASTCHECK|#ucCNT1|#ucCNT2|#ucCNT3|#ucCNT4|#ucCNT5|#ucCNT6|#ucCNT7|#ucCNT8|#ucCNT9|#ucCNTA")]
	public sealed class MfpCounters51Table : EntityStore<MfpCounter51Entity>
	{
		#region Constructors...

		public MfpCounters51Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal MfpCounters51Table(MfpCounters51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region Columns...

		public const string ColumnNameForPropertyUser = "ucUSER";
		public const string ColumnNameForPropertyQueueId = "ucQUEUE";
		public const string ColumnNameForPropertyCookie = "ucCOOKIE";
		public const string ColumnNameForPropertyLaskCheck = "ucLASTCHECK";
		public const string ColumnNameForPropertyCounter1 = "ucCNT1";
		public const string ColumnNameForPropertyCounter2 = "ucCNT2";
		public const string ColumnNameForPropertyCounter3 = "ucCNT3";
		public const string ColumnNameForPropertyCounter4 = "ucCNT4";
		public const string ColumnNameForPropertyCounter5 = "ucCNT5";
		public const string ColumnNameForPropertyCounter6 = "ucCNT6";
		public const string ColumnNameForPropertyCounter7 = "ucCNT7";
		public const string ColumnNameForPropertyCounter8 = "ucCNT8";
		public const string ColumnNameForPropertyCounter9 = "ucCNT9";
		public const string ColumnNameForPropertyCounterA = "ucCNTA";

		public static readonly string[] Columns = new string[14] { "ucUSER", "ucQUEUE", "ucCOOKIE", "ucLASTCHECK", "ucCNT1", "ucCNT2", "ucCNT3", "ucCNT4", "ucCNT5", "ucCNT6", "ucCNT7", "ucCNT8", "ucCNT9", "ucCNTA" };

		#endregion

		#region [Select] Queries ...

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, MfpCounter51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ignoreCase: true);
			return q;
		}

		#endregion

		#region [Insert] Queries ...

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, MfpCounter51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 14;
			q.AddValue(entity.User, 64);
			q.AddValueAscii(entity.QueueId, 64);
			q.AddValue(entity.Cookie);
			q.AddValueOrNULL(entity.LaskCheck, DateTime.MinValue);
			q.AddValue(entity.Counter1);
			q.AddValue(entity.Counter2);
			q.AddValue(entity.Counter3);
			q.AddValue(entity.Counter4);
			q.AddValue(entity.Counter5);
			q.AddValue(entity.Counter6);
			q.AddValue(entity.Counter7);
			q.AddValue(entity.Counter8);
			q.AddValue(entity.Counter9);
			q.AddValue(entity.CounterA);
			return q;
		}

		#endregion

		#region [Delete] Queries ...

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, MfpCounter51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ignoreCase: true);
			return q;
		}

		#endregion

		#region [Update] Queries ...

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, MfpCounter51Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, MfpCounter51Entity entity, MfpCounter51Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, MfpCounter51Entity entity, MfpCounter51Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);
			bool isFullUpdate = before == null;
			q.ValuesCountHint = 14;

			if(isFullUpdate || entity.Cookie != before.Cookie)
			{
				q.AddSetValue(ColumnNameForPropertyCookie, entity.Cookie);
			}
			if(isFullUpdate || entity.LaskCheck != before.LaskCheck)
			{
				q.AddSetValue(ColumnNameForPropertyLaskCheck, entity.LaskCheck);
			}
			if(isFullUpdate || entity.Counter1 != before.Counter1)
			{
				q.AddSetValue(ColumnNameForPropertyCounter1, entity.Counter1);
			}
			if(isFullUpdate || entity.Counter2 != before.Counter2)
			{
				q.AddSetValue(ColumnNameForPropertyCounter2, entity.Counter2);
			}
			if(isFullUpdate || entity.Counter3 != before.Counter3)
			{
				q.AddSetValue(ColumnNameForPropertyCounter3, entity.Counter3);
			}
			if(isFullUpdate || entity.Counter4 != before.Counter4)
			{
				q.AddSetValue(ColumnNameForPropertyCounter4, entity.Counter4);
			}
			if(isFullUpdate || entity.Counter5 != before.Counter5)
			{
				q.AddSetValue(ColumnNameForPropertyCounter5, entity.Counter5);
			}
			if(isFullUpdate || entity.Counter6 != before.Counter6)
			{
				q.AddSetValue(ColumnNameForPropertyCounter6, entity.Counter6);
			}
			if(isFullUpdate || entity.Counter7 != before.Counter7)
			{
				q.AddSetValue(ColumnNameForPropertyCounter7, entity.Counter7);
			}
			if(isFullUpdate || entity.Counter8 != before.Counter8)
			{
				q.AddSetValue(ColumnNameForPropertyCounter8, entity.Counter8);
			}
			if(isFullUpdate || entity.Counter9 != before.Counter9)
			{
				q.AddSetValue(ColumnNameForPropertyCounter9, entity.Counter9);
			}
			if(isFullUpdate || entity.CounterA != before.CounterA)
			{
				q.AddSetValue(ColumnNameForPropertyCounterA, entity.CounterA);
			}
			if(!q.HasValues)
			{
				return null;
			}
			
			if(before != null && entity.User != before.User) throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'User' has changed from '" + before.User + "' to '" + entity.User + "'!");
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			if(before != null && entity.QueueId != before.QueueId) throw new InvalidOperationException("Cannot update entity MfpCounter because primary key 'QueueId' has changed from '" + before.QueueId + "' to '" + entity.QueueId + "'!");
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ignoreCase: true);
			return q;
		}

		#endregion

		#region LoadFromReader...

		public override MfpCounter51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static MfpCounter51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if(reader.FieldCount != 14) throw new ArgumentException("Expecting 14 fields (got " + reader.FieldCount + "). Check that you are reading from a MfpCounter table, and that the Database version is correct", "reader");

			var item = new MfpCounter51Entity();

			item.User = SqlHelper.GetFieldString(reader, 0, null);
			item.QueueId = SqlHelper.GetFieldString(reader, 1, null);
			item.Cookie = SqlHelper.GetFieldLong(reader, 2, 0L);
			item.LaskCheck = SqlHelper.GetFieldDate(reader, 3, DateTime.MinValue);
			item.Counter1 = SqlHelper.GetFieldInt(reader, 4, 0);
			item.Counter2 = SqlHelper.GetFieldInt(reader, 5, 0);
			item.Counter3 = SqlHelper.GetFieldInt(reader, 6, 0);
			item.Counter4 = SqlHelper.GetFieldInt(reader, 7, 0);
			item.Counter5 = SqlHelper.GetFieldInt(reader, 8, 0);
			item.Counter6 = SqlHelper.GetFieldInt(reader, 9, 0);
			item.Counter7 = SqlHelper.GetFieldInt(reader, 10, 0);
			item.Counter8 = SqlHelper.GetFieldInt(reader, 11, 0);
			item.Counter9 = SqlHelper.GetFieldInt(reader, 12, 0);
			item.CounterA = SqlHelper.GetFieldInt(reader, 13, 0);

			return item;
		}

		#endregion

#region Helpers ...

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch (columnName) {
				case ColumnNameForPropertyUser: return 0;
				case ColumnNameForPropertyQueueId: return 1;
				case ColumnNameForPropertyCookie: return 2;
				case ColumnNameForPropertyLaskCheck: return 3;
				case ColumnNameForPropertyCounter1: return 4;
				case ColumnNameForPropertyCounter2: return 5;
				case ColumnNameForPropertyCounter3: return 6;
				case ColumnNameForPropertyCounter4: return 7;
				case ColumnNameForPropertyCounter5: return 8;
				case ColumnNameForPropertyCounter6: return 9;
				case ColumnNameForPropertyCounter7: return 10;
				case ColumnNameForPropertyCounter8: return 11;
				case ColumnNameForPropertyCounter9: return 12;
				case ColumnNameForPropertyCounterA: return 13;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity MfpCounter", "columnName");
		}

		public static string GetColumnName(int index)
		{
			if(index < 0 || index >= Columns.Length)
			{
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			}
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[MfpCounters51Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for(int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[MfpCounters51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

	}

	#endregion

	#region Metadata...

	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class MfpCounters51Type : EntityType<MfpCounter51Entity>
	{
		private MfpCounters51Type()
			: base("MfpCounters", "MfpCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition User { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition QueueId { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition Cookie { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition LaskCheck { get { return AttributesDefinition[3]; } }

			public IEntityAttributeDefinition Counter1 { get { return AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Counter2 { get { return AttributesDefinition[5]; } }

			public IEntityAttributeDefinition Counter3 { get { return AttributesDefinition[6]; } }

			public IEntityAttributeDefinition Counter4 { get { return AttributesDefinition[7]; } }

			public IEntityAttributeDefinition Counter5 { get { return AttributesDefinition[8]; } }

			public IEntityAttributeDefinition Counter6 { get { return AttributesDefinition[9]; } }

			public IEntityAttributeDefinition Counter7 { get { return AttributesDefinition[10]; } }

			public IEntityAttributeDefinition Counter8 { get { return AttributesDefinition[11]; } }

			public IEntityAttributeDefinition Counter9 { get { return AttributesDefinition[12]; } }

			public IEntityAttributeDefinition CounterA { get { return AttributesDefinition[13]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}


		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
			new EntityAttribute<string>(0, "User", EntityAttributeProperties.PrimaryKey, 64),
			new EntityAttribute<string>(1, "QueueId", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.Ascii, 64),
			new EntityAttribute<long>(2, "Cookie", EntityAttributeProperties.DenyNull, 8),
			new EntityAttribute<DateTime>(3, "LaskCheck", EntityAttributeProperties.DenyNull, 8),
			new EntityAttribute<int>(4, "Counter1", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(5, "Counter2", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(6, "Counter3", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(7, "Counter4", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(8, "Counter5", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(9, "Counter6", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(10, "Counter7", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(11, "Counter8", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(12, "Counter9", EntityAttributeProperties.DenyNull, 4),
			new EntityAttribute<int>(13, "CounterA", EntityAttributeProperties.DenyNull, 4)
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] {};

		public static readonly MfpCounters51Type Instance = new MfpCounters51Type();
	}
	#endregion

}
