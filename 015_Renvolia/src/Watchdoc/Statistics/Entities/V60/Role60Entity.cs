namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Linq;
	using System.Net.Http.Headers;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Xml.Serialization;
	using System.Data;
	using System.Data.Common;
	using System.CodeDom.Compiler;
	using System.Globalization;

	using Renvolia;
	using Renvolia.Collections.Caching;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;

#if DEBUG
	/// <summary>Table that stores Roles (Version 6.0) instances</summary>
#endif
	[EntitySqlSchema("roles", Version=10, FieldPrefix="role", SerializedSchema="#roleID!|roleFILTER|roleNAME|roleDESC")]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class Roles60Table : IdentityBasedEntityStore<Role60Entity>
	{
		public const string ColumnNameForPropertyId = "roleID";
		public const string ColumnNameForPropertyFilter = "roleFILTER";
		public const string ColumnNameForPropertyName = "roleNAME";
		public const string ColumnNameForPropertyDescription = "roleDESC";

		public Roles60Table(EntitySqlRepository repository) : base(repository, "roleID")
		{
		}

		internal Roles60Table(Roles60Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Role60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Role60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.FirstIsSeed = true;
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);
			return query;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Role60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.AddField(ColumnNameForPropertyId);
			query.AddField(ColumnNameForPropertyFilter);
			query.AddField(ColumnNameForPropertyName);
			query.AddField(ColumnNameForPropertyDescription);
			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Role60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Role60Entity entity, Role60Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Role60Entity entity, Role60Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);

			bool fullUpdate = before == null;
			query.ValuesCountHint = 4;
			if (fullUpdate || entity.Filter != before.Filter)
			{
				query.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 128);
			}
			if (fullUpdate || entity.Name != before.Name)
			{
				query.AddSetValue(ColumnNameForPropertyName, entity.Name, 128);
			}
			if (fullUpdate || entity.Description != before.Description)
			{
				query.AddSetValue(ColumnNameForPropertyDescription, entity.Description, 255);
			}

			if (!query.HasValues)
			{
				return null;
			}

			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException("Cannot update entity Role because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}

			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		public override Role60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Role60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 4) throw new ArgumentException("Expecting 4 fields (got " + reader.FieldCount + "). Check that you are reading from a Role table, and that the Database version is correct", "reader");

			Role60Entity value = new Role60Entity();
			value.Id = SqlHelper.GetFieldLong(reader, 0, -1);
			value.Filter = SqlHelper.GetFieldString(reader, 1);
			value.Name = SqlHelper.GetFieldString(reader, 2);
			value.Description = SqlHelper.GetFieldString(reader, 3);
			return value;
		}

		/// <summary>Columns of the DataTable that contains all the role entities</summary>
		public static readonly string[] Columns = new string[] { "roleID", "roleFILTER", "roleNAME", "roleDESC" };

		/// <summary>Returns the index of a Role column</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyFilter: return 1;
				case ColumnNameForPropertyName: return 2;
				case ColumnNameForPropertyDescription: return 3;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Role", "columnName");
			}
		}

		/// <summary>Returns the name of the column that contains the Role's field at the specified index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Returns the name of the column in the DataTable associated with the specified entity attribute</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Roles60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns the name of the column in the DataTable, for each of the entity attributes listed as parameter</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] list = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				list[i] = Columns[Roles60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return list;
		}
	}

#if DEBUG
	/// <summary>Meta-Type for the Roles (Version 6.0) entity type</summary>
#endif
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Roles60Type : EntityType<Role60Entity>
	{

		#region Constructor...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
			{
				new EntityAttribute<long>(0, "Id", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.NotNull | EntityAttributeProperties.ReadOnly, 8),
				new EntityAttribute<string>(1, "Filter", EntityAttributeProperties.NotNull | EntityAttributeProperties.TextAscii, 128),
				new EntityAttribute<string>(2, "Name", EntityAttributeProperties.NotNull, 128),
				new EntityAttribute<string>(3, "Description", EntityAttributeProperties.Nullable, 255),
			};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
			{
			};

		private Roles60Type() : base("Roles", "Role", AttributesDefinition, RelationshipsDefinition)
		{
		}

		#endregion

		public static readonly Roles60Type Instance = new Roles60Type();

		#region Attributes...

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		public sealed class AttributeNames
		{

			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id
			{
				get { return Roles60Type.AttributesDefinition[0]; }
			}

			public IEntityAttributeDefinition Filter
			{
				get { return Roles60Type.AttributesDefinition[1]; }
			}

			public IEntityAttributeDefinition Name
			{
				get { return Roles60Type.AttributesDefinition[2]; }
			}

			public IEntityAttributeDefinition Description
			{
				get { return Roles60Type.AttributesDefinition[3]; }
			}
		}

		#endregion

		#region Relationships...

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		#endregion

	}

#if DEBUG
	/// <summary>Entity that represents a role (Version 6.0)</summary>
#endif
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Role60Entity : IdentityBasedEntityInfo, IEquatable<Role60Entity>, IBinarySerializable
	{

		#region Public Fields...

		/// <summary>Filter of the role (Max Length: 128)</summary>
		public string Filter;

		/// <summary>Name of the role (Max Length: 128)</summary>
		public string Name;

		/// <summary>Description of the role (null allowed) (Max Length: 255)</summary>
		public string Description;

		#endregion

		#region Constructors...

		/// <summary>Empty constructor</summary>
		public Role60Entity()
		{
		}

		/// <summary>Copy constructor</summary>
		/// <param name="source">Instance to copy</param>
		public Role60Entity(Role60Entity source)
		{
			Contract.NotNull(source, "source");

			this.Id = source.Id;
			this.Filter = source.Filter;
			this.Name = source.Name;
			this.Description = source.Description;
		}

		#endregion

		#region Public Methods...

		/// <summary>Returns the type information of this Entity</summary>
		public override IEntityType GetEntityType()
		{
			return Roles60Type.Instance;
		}

		/// <summary>Returns the type information of this Entity</summary>
		[XmlIgnore]
		public Roles60Type EntityType
		{
			get { return Roles60Type.Instance; }
		}

		/// <summary>Returns the name of this Entity</summary>
		public override string GetEntityName()
		{
			return "Role";
		}

		/// <summary>Returns the number of fields that compose the Role entity</summary>
		public override int GetFieldsCount()
		{
			return 4;
		}

		/// <summary>Returns the name of the field at the specified index (by order of declaration)</summary>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles60Type.AttributesDefinition[index].Name;
		}

		/// <summary>Returns the .NET type of the field at the specified index (by order of declaration)</summary>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles60Type.AttributesDefinition[index].Type;
		}

		/// <summary>Returns the value of a field of the Role entity, by name</summary>
		public override object GetField(string field)
		{
			return GetField(Roles60Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of the field at the specified index of the Role entity</summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch(index)
			{
				case 0: return this.Id;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Returns the literal representation of the value of a field of the Role entity</summary>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch(index)
			{
				case 0: return (this.Id == ~0L ? null : this.Id.ToString(CultureInfo.InvariantCulture));
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Changes the value of a field of the Role entity, by name</summary>
		public override void SetField(string field, object value)
		{
			SetField(Roles60Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Changes the value of the field at the specified index of the Role entity</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch(index)
			{
				case 0: this.Id = value == null ? 0L : (long)value; break;
				case 1: this.Filter = (string)value; break;
				case 2: this.Name = (string)value; break;
				case 3: this.Description = (string)value; break;
				default: throw new InvalidOperationException("Internal error for Role60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Changes the literal representation of the value of the field at the specified index of the Role entity</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;
				case 1: this.Filter = value; break;
				case 2: this.Name = value; break;
				case 3: this.Description = value; break;
				default: throw new InvalidOperationException("Internal error for Role60Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Creates a copy of this Role entity</summary>
		public override IEntityInfo Copy()
		{
			return new Role60Entity(this);
		}

		/// <summary>Creates a copy of this Role entity</summary>
		public Role60Entity Duplicate()
		{
			return new Role60Entity(this);
		}

		/// <summary>Checks that no non-nullable field has null values</summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.Filter == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.Name == null)
			{
				fieldIndex = 2;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		/// <summary>Determines whether two Role entities have the same values</summary>
		public bool Equals(Role60Entity other)
		{
			return (object)this == (object)other ? true : (object)other != null && (this.Id == other.Id && this.Filter == other.Filter && this.Name == other.Name && this.Description == other.Description);
		}

		/// <summary>Determines whether two Role entities have the same values</summary>
		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == (object)this) return true;
			var e = info as Role60Entity;
			return (object)e != null && Equals(e);
		}

		/// <summary>Determines whether two Role entities have the same values</summary>
		public override bool Equals(object obj)
		{
			if (obj == (object)this) return true;
			var e = obj as Role60Entity;
			return (object)e != null && Equals(e);
		}

		/// <summary>Determines whether two Role entities have the same values</summary>
		public static bool operator ==(Role60Entity a, Role60Entity b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}

		/// <summary>Determines whether two Role entities have the different values</summary>
		public static bool operator !=(Role60Entity a, Role60Entity b)
		{
			return (object)a == null ? (object)b != null : !a.Equals(b);
		}

		#endregion

		#region IBinarySerializable Members...

		/// <summary>Serializes this entity into a binary stream</summary>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");

			if (mode == BinarySerializationMode.Compact)
			{
				SerializeToCompactBinary(writer);
			}
			else
			{
				SerializeToFullBinary(writer);
			}
		}

		/// <summary>Deserializes this entity from a binary stream</summary>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");

			BinarySerializationMode mode = reader.OpenEntity("Role", 4);
			if (mode == BinarySerializationMode.Compact)
			{
				DeserializeFromCompactBinary(reader);
			}
			else
			{
				DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(4);
			writer.Write(this.Id);
			writer.Write(this.Filter);
			writer.Write(this.Name);
			writer.Write(this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Filter = reader.ReadFieldString();
			this.Name = reader.ReadFieldString();
			this.Description = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Role", 4);
			writer.WriteField(Roles60Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Roles60Type.AttributesDefinition[1].Name, this.Filter);
			writer.WriteField(Roles60Type.AttributesDefinition[2].Name, this.Name);
			writer.WriteField(Roles60Type.AttributesDefinition[3].Name, this.Description);
			writer.EndEntity();
		}
	
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 4; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				IEntityAttributeDefinition attribute = Roles60Type.Instance[fieldName];
				if (attribute == null)
				{
					throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				}
				switch(attribute.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Filter = reader.ReadFieldString(); break;
					case 2: this.Name = reader.ReadFieldString(); break;
					case 3: this.Description = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "Role:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}
	}

}
