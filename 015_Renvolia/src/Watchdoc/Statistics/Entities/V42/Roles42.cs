namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	#pragma warning disable 612

	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	// ReSharper disable RedundantDefaultMemberInitializer

	/// <summary>Represents an er instance for the table 'Roles'</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("roles", Version = 10, FieldPrefix = "role", SerializedSchema = "#roleID!|roleFILTER|roleNAME|roleDESC")]
	public sealed class Roles42Table : IdentityBasedEntityStore<Role42Entity>
	{

		#region Constructors...

		public Roles42Table(EntitySqlRepository repository) : base(repository, ColumnNameForPropertyId)
		{ }

		/// <summary>Clone constructor, to be used by <see cref="EntitySqlRepository"/></summary>
		internal Roles42Table(Roles42Table source, EntitySqlRepository repository) : base(source, repository)
		{ }
		#endregion

		// SELECT SQL Members

		#region GetSelectOneQuery...

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Role42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(Roles42Table.ColumnNameForPropertyId, entity.Id);
			return query;
		}

		#endregion

		// INSERT SQL Members

		#region GetInsertQuery

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Role42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.FirstIsSeed = true;
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);
			return query;
		}
		#endregion

		#region GetInsertWithIdentityQuery

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Role42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.AddField(Roles42Table.ColumnNameForPropertyId);
			query.AddField(Roles42Table.ColumnNameForPropertyFilter);
			query.AddField(Roles42Table.ColumnNameForPropertyName);
			query.AddField(Roles42Table.ColumnNameForPropertyDescription);
			query.AddValueOrNULL(entity.Id, -1);
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);
			return query;
		}
		#endregion

		// UPDATE SQL Members

		#region GetUpdateAllFieldsQuery

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Role42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}
		#endregion

		#region GetUpdateModifiedFieldsQuery

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Role42Entity entity, Role42Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}
		#endregion

		#region CreateUpdateQuery

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Role42Entity entity, Role42Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			bool full = (before == null);

			query.ValuesCountHint = 4;
			if (full || entity.Filter != before.Filter) query.AddSetValueAscii(Roles42Table.ColumnNameForPropertyFilter, entity.Filter, 128);
			if (full || entity.Name != before.Name) query.AddSetValue(Roles42Table.ColumnNameForPropertyName, entity.Name, 128);
			if (full || entity.Description != before.Description) query.AddSetValue(Roles42Table.ColumnNameForPropertyDescription, entity.Description, 255);
			if (!query.HasValues)
			{ // no changes !
				return null;
			}

			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException("Cannot update entity Role because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}
			query.AddWhereEQ(Roles42Table.ColumnNameForPropertyId, entity.Id);
			return query;
		}

		#endregion

		// ENTITY LOAD

		#region LoadItem

		public override Role42Entity LoadItem(DbDataReader reader)
		{
			return Roles42Table.FromReader(reader);
		}

		#endregion

		// ENTITY BUILDER

		#region FromReader

		/// <summary>Parse a DbDataReader to extract a new instance of a Role42Entity</summary>
		public static Role42Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 4) throw new ArgumentException("Expecting 4 fields (got " + reader.FieldCount + "). Check that you are reading from a Role table, and that the Database version is correct", nameof(reader));

			var item = new Role42Entity();
			item.Id = reader.GetFieldLong(0, -1);
			item.Filter = reader.GetFieldString(1, null);
			item.Name = reader.GetFieldString(2, null);
			item.Description = reader.GetFieldString(3, null);
			return item;
		}
		#endregion

		#region Columns...

		/// <summary>Array of all overriden column names</summary>
		public static readonly string[] Columns = new string[] {
			Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyId,
			Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyFilter,
			Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyName,
			Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyDescription,
		};

		/// <summary>Column name for property 'Id'</summary>
		public const string ColumnNameForPropertyId = "roleID";

		/// <summary>Column name for property 'Filter'</summary>
		public const string ColumnNameForPropertyFilter = "roleFILTER";

		/// <summary>Column name for property 'Name'</summary>
		public const string ColumnNameForPropertyName = "roleNAME";

		/// <summary>Column name for property 'Description'</summary>
		public const string ColumnNameForPropertyDescription = "roleDESC";

		/// <summary>Returns the zero-based index of a column, given its name</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyId: return 0;
				case Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyFilter: return 1;
				case Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyName: return 2;
				case Renvolia.Watchdoc.Statistics.Entities.V42.Roles42Table.ColumnNameForPropertyDescription: return 3;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Role", nameof(columnName));
		}

		/// <summary>Returns the name of a column, given its zero-based index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}
		#endregion

		#region MapToColumn...

		public static string MapToColumn(string attributeName)
		{
			return Columns[Roles42Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Roles42Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion

	}

}
namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using Renvolia.Data.Entities;
	using System.CodeDom.Compiler;
	using ArrayList = System.Collections.ArrayList;

	/// <summary>Type describing the database entity 'Role'</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Roles42Type : EntityType<Role42Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<Int64>(0, "Id", EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<String>(1, "Filter", EntityAttributeProperties.Ascii | EntityAttributeProperties.Mandatory | EntityAttributeProperties.DatabaseDefaultValue, 128),
			new EntityAttribute<String>(2, "Name", EntityAttributeProperties.Mandatory, 128),
			new EntityAttribute<String>(3, "Description", EntityAttributeProperties.AllowNull, 255),
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		/// <summary>Singleton instance of this type</summary>
		public static readonly Roles42Type Instance = new Roles42Type();

		private Roles42Type()
		: base("Roles", "Role", AttributesDefinition, RelationshipsDefinition)
		{
		}

		/// <summary>[Advanced] Directly access the names and metadata of every attributes</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>[Advanced] Directly access the names and metadata of every relationships</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		/// <summary>Access metadata about every attributes of the entity 'Role'</summary>
		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition Filter { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition Name { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition Description { get { return AttributesDefinition[3]; } }
		}

		/// <summary>Access metadata about every relationships of the entity 'Role'</summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

	}
}
namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using System.Xml.Serialization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	// ReSharper disable CheckNamespace
	// ReSharper disable InconsistentNaming
	// ReSharper disable UnusedMember.Global
	// ReSharper disable NotResolvedInText
	// ReSharper disable RedundantDefaultMemberInitializer

	/// <summary>Instance of the entity 'Role'</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Role42Entity : IdentityBasedEntityInfo, IEquatable<Role42Entity>, IBinarySerializable
	{
		#region Public Members...

		/// <summary>Access the introspection infos about this entity type</summary>
		[XmlIgnore]
		public Roles42Type EntityType { [DebuggerStepThrough] get { return Roles42Type.Instance; } }

		#endregion Public Members...

		#region Attributes...

		/// <summary>Database column 'roleFILTER'. Is Mandatory. Has Database Default Value</summary>
		public string Filter = null;

		/// <summary>Database column 'roleNAME'. Is Mandatory</summary>
		public string Name = null;

		/// <summary>Database column 'roleDESC'. Is Nullable</summary>
		public string Description = null;

		#endregion Attributes...

		#region Constructors...

		public Role42Entity()
		{ }

		public Role42Entity(Role42Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.Id = source.Id;
			this.Filter = source.Filter;
			this.Name = source.Name;
			this.Description = source.Description;
		}
		#endregion

		#region Base Class Overrides...

		#region GetEntityType...

		public override IEntityType GetEntityType()
		{
			return Roles42Type.Instance;
		}
		#endregion

		#region GetEntityName...

		public override string GetEntityName()
		{
			return "Role";
		}
		#endregion

		#region GetFieldsCount...

		public override int GetFieldsCount()
		{
			return 4;
		}
		#endregion

		#region GetFieldName...

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			return Roles42Type.AttributesDefinition[index].Name;
		}

		#endregion

		#region GetFieldType...

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			return Roles42Type.AttributesDefinition[index].Type;
		}
		#endregion

		#region GetField...

		public override object GetField(string field)
		{
			return GetField(Roles42Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role42Entity.GetField(" + index + ")");
			}
		}
		#endregion

		#region GetFieldAsString

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: return this.Id != -1 ? this.Id.ToString(CultureInfo.InvariantCulture) : null;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role42Entity.GetField(" + index + ")");
			}
		}
		#endregion

		#region SetField...

		public override void SetField(string field, object value)
		{
			SetField(Roles42Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: this.Id = value == null ? 0 : ((long)value); break;
				case 1: this.Filter = (string)value; break;
				case 2: this.Name = (string)value; break;
				case 3: this.Description = (string)value; break;
				default: throw new InvalidOperationException("Internal error for Role42Entity.GetField(" + index + ")");
			}
		}
		#endregion

		#region SetFieldFromString

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.Id = Renvolia.Data.Entities.XmlEntitySerializer.ToLong(value); break;
				case 1: this.Filter = value; break;
				case 2: this.Name = value; break;
				case 3: this.Description = value; break;
				default: throw new InvalidOperationException("Internal error for Role42Entity.SetFieldFromString(" + index + ")");
			}
		}
		#endregion

		#region Copy...

		public override IEntityInfo Copy()
		{
			return new Role42Entity(this);
		}
		#endregion

		#region Duplicate...

		/// <summary>Returns a copy of this entity</summary>
		public Role42Entity Duplicate()
		{
			return new Role42Entity(this);
		}
		#endregion

		#region CheckNotNullConstraints...

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (Id < 0) { fieldIndex = 0; return false; }
			if (Filter == null) { fieldIndex = 1; return false; }
			if (Name == null) { fieldIndex = 2; return false; }
			fieldIndex = -1;
			return true;
		}
		#endregion

		#region Equals...

		public bool Equals(Role42Entity other)
		{
			return object.ReferenceEquals(other, this) || ((object)other != null
				 && Id == other.Id
				 && Filter == other.Filter
				 && Name == other.Name
				 && Description == other.Description
			);
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as Role42Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var other = obj as Role42Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator==(Role42Entity a, Role42Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator!=(Role42Entity a, Role42Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}
		#endregion

		#region Binary Serialization...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact)
			{
				SerializeToCompactBinary(writer);
			}
			else
			{
				SerializeToFullBinary(writer);
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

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
			writer.WriteField(Roles42Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Roles42Type.AttributesDefinition[1].Name, this.Filter);
			writer.WriteField(Roles42Type.AttributesDefinition[2].Name, this.Name);
			writer.WriteField(Roles42Type.AttributesDefinition[3].Name, this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 4; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null)
				{
					return;
				}
				IEntityAttributeDefinition def = Roles42Type.Instance[name];
				if (def == null)
				{
					throw new InvalidOperationException("Unknown field '" + name + "'");
				}
				switch (def.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Filter = reader.ReadFieldString(); break;
					case 2: this.Name = reader.ReadFieldString(); break;
					case 3: this.Description = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + def.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion

		/// <summary>Returns a string that represents the current object.</summary>
		public override string ToString()
		{
			return string.Concat("Role:", this.Id.ToString(CultureInfo.InvariantCulture));
		}
		#endregion
	}
}
