using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using System.Xml.Serialization;

	#region Member41Entity
	/// <summary>
	/// Entity for table: MEMBER.
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable]
	public partial class Member41Entity : EntityInfo, IEquatable<Member41Entity>, IBinarySerializable
	{
		#region Fields...

		/// <summary>Property: "mbrDOC" of table "MEMBER" and entity "Member"</summary>
		public Int64 DocId;

		/// <summary>Property: "mbrROLE" of table "MEMBER" and entity "Member"</summary>
		public Int64 RoleId;

		#endregion

		#region Constructors...

		public Member41Entity() { }

		public Member41Entity(Member41Entity source)
		{
			Contract.NotNull(source, "source");

			DocId = source.DocId;
			RoleId = source.RoleId;
		}

		#endregion

		#region IEntityInfo Members...

		public override IEntityType GetEntityType()
		{
			return Members41Type.Instance;
		}

		[XmlIgnore]
		public Members41Type EntityType { get { return Members41Type.Instance; } }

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
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			return Members41Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			return Members41Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(Members41Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0:
					return DocId;
				case 1:
					return RoleId;
				default:
					throw new InvalidOperationException("Internal error for Member41Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0:
					return XmlEntitySerializer.ToString(DocId);
				case 1:
					return XmlEntitySerializer.ToString(RoleId);
				default:
					throw new InvalidOperationException("Internal error for Member41Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(Members41Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0:
					DocId = (value == null ? (Int64)0 : ((Int64) value));
					break;
				case 1:
					RoleId = (value == null ? (Int64)0 : ((Int64) value));
					break;
				default:
					throw new InvalidOperationException("Internal error for Member41Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			if (value == null) { SetField(index, null); return; }
			switch (index)
			{
				case 0:
					DocId = XmlEntitySerializer.ToLong(value);
					break;
				case 1:
					RoleId = XmlEntitySerializer.ToLong(value);
					break;
				default:
					throw new InvalidOperationException("Internal error for Member41Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new Member41Entity(this);
		}

		public Member41Entity Duplicate()
		{
			return new Member41Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region IEquatable interface

		public bool Equals(Member41Entity other)
		{
			if ((object)other == this)
				return true;

			if ((object)other == null)
				return false;

			return
				DocId == other.DocId &&
				RoleId == other.RoleId;
		}

		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == this) return true;
			var other = info as Member41Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(Object obj) 
		{ 
			if (obj == (object)this) return true;
			var other = obj as Member41Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator==(Member41Entity a, Member41Entity b) 
		{
			if ((object)a != null)
				return a.Equals(b);
			// a == null; ==> (a == null) => object.ReferenceEquals(a,null)
			return (object)b == null;
		}

		public static bool operator!=(Member41Entity a, Member41Entity b) 
		{
			if ((object)a != null)
				return !a.Equals(b);
			return (object)b != null;
		}

		#endregion

		#region Binary Serialization

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");

			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");

			var mode = reader.OpenEntity("Member", 2);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(2);
			writer.Write(DocId);
			writer.Write(RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			DocId = reader.ReadFieldLong();
			RoleId = reader.ReadFieldLong();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Member", 2);
			writer.WriteField(Members41Type.AttributesDefinition[0].Name, DocId);
			writer.WriteField(Members41Type.AttributesDefinition[1].Name, RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 2; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) break;
				var attrDef = Members41Type.Instance[name];
				if (attrDef == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attrDef.Index)
				{
					case 0:
						DocId = reader.ReadFieldLong();
						break;
					case 1:
						RoleId = reader.ReadFieldLong();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attrDef.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

	}
	#endregion

	#region Members41Table
	/// <summary>
	/// Store for table "MEMBER".
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable, EntitySqlSchema("members", Version = 10, FieldPrefix = "mbr", SerializedSchema = "#mbrDOC|#mbrROLE")]
	public sealed class Members41Table : EntityStore<Member41Entity>
	{
		public const string ColumnNameForPropertyDocId = "mbrDOC";
		public const string ColumnNameForPropertyRoleId = "mbrROLE";

		public Members41Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal Members41Table(Members41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#region Insert

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Member41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 2;
			q.AddValueOrNULL(entity.DocId, -1L);
			q.AddValueOrNULL(entity.RoleId, -1L);
			return q;
		}

		#endregion

		#region Delete

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Member41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			q.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return q;
		}

		#endregion

		#region Update

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Member41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Member41Entity entity, Member41Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Member41Entity entity, Member41Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);

			bool all = before == null;
			q.ValuesCountHint = 2;
			if (all || entity.DocId != before.DocId)
			{
				q.AddSetValueOrNULL("mbrDOC", entity.DocId, -1L);
			}

			if (all || entity.RoleId != before.RoleId)
			{
				q.AddSetValueOrNULL("mbrROLE", entity.RoleId, -1L);
			}

			if (!q.HasValues) return null;
			q.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			q.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return q;
		}
		#endregion

		#region Load
		public override Member41Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Member41Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 2) throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount + "). Check that you are reading from a Member table, and that the Database version is correct", "reader");

			var result = new Member41Entity();
			result.DocId = SqlHelper.GetFieldLong(reader, 0, -1L);
			result.RoleId = SqlHelper.GetFieldLong(reader, 1, -1L);
			return result;
		}

		#endregion

		#region Columns Information

		public static readonly string[] Columns = new string[]
		{
				"mbrDOC",
				"mbrROLE",
		};

		/// <summary>Get the column index by name</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch (columnName)
			{
				case "mbrDOC":
					return 0; 
				case "mbrROLE":
					return 1; 
				default:
					throw new ArgumentException("The column '" + columnName + "' does not exist in entity Member", "columnName");
			}
		}

		/// <summary>Get the column name by index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Get the column name associated with an attribute</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Members41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Get the column names associated with several attributes</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Members41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

	}
	#endregion

	#region Members41Type
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members41Type : EntityType<Member41Entity>
	{
		private Members41Type() : base("Members", "Member", AttributesDefinition, RelationshipsDefinition)
		{ }

		#region Attributes...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<Int64>(0, "DocId", (EntityAttributeProperties)8, 8),
			new EntityAttribute<Int64>(1, "RoleId", (EntityAttributeProperties)8, 8),
		};
		#endregion

		#region Relationships...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};
		#endregion

		// singleton
		public static readonly Members41Type Instance = new Members41Type();

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public sealed class AttributeNames
		{
			// singleton
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition DocId { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition RoleId { get { return AttributesDefinition[1]; } }
		}

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		public sealed class RelationshipNames
		{
			// singleton
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}
	#endregion

}
