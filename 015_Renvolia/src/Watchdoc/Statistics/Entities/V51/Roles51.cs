using System;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System.Linq;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Globalization;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Store...

	//<summary>ATTENTION: Changes to this file may cause incorrect behavior and will be lost at next generation</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("roles", Version = 10, FieldPrefix = "role", SerializedSchema = "#roleID!|roleFILTER|roleNAME|roleDESC")]
	public sealed class Roles51Table : IdentityBasedEntityStore<Role51Entity>
	{
		public const string ColumnNameForPropertyId = "roleID";
		public const string ColumnNameForPropertyFilter = "roleFILTER";
		public const string ColumnNameForPropertyName = "roleNAME";
		public const string ColumnNameForPropertyDescription = "roleDESC";

		/// <summary>Build the definition for Roles</summary>
		public Roles51Table(EntitySqlRepository repository)
			: base(repository, "roleID")
		{
		}

		/// <summary>Clone an existing Roles accessor (in a new Unit of Work)</summary>
		/// <remarks>Should only be used via TableSet.__Clone()</remarks>
		internal Roles51Table(Roles51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		/// <summary>Get an SQL query to select a specific entity based on its keys</summary>
		/// <param name="proxy">Factory of new SQL queries, wrapping a valid DB connection</param>
		/// <param name="entity">Entity to load from the database</param>
		/// <returns>SQL Query that, when executed, will load the corresponding entity</returns>
		/// <example>SELECT * FROM "Roles" WHERE "roleID" = :p1</example>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Role51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		/// <summary>Get an SQL query to insert a new entity</summary>
		/// <param name="proxy">Factory of new SQL queries, wrapping a valid DB connection</param>
		/// <param name="entity">Entity to add to the database</param>
		/// <returns>SQL Query that, when executed, will insert the entity into the database</returns>
		/// <example>INSERT INTO "Roles" ("roleFILTER", "roleNAME", "roleDESC") VALUES (:p1, :p2, :p3)</example>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Role51Entity entity)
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

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Role51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.AddField(ColumnNameForPropertyId);
			query.AddField(ColumnNameForPropertyFilter);
			query.AddField(ColumnNameForPropertyName);
			query.AddField(ColumnNameForPropertyDescription);
			query.AddValueOrNULL(entity.Id, -1);
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);
			return query;
		}

		/// <summary>Get an SQL query that update an existing entity, assuming all fiels have been modified</summary>
		/// <param name="proxy">Factory of new SQL queries, wrapping a valid DB connection</param>
		/// <param name="entity">Entity to update in the database</param>
		/// <returns>SQL Query that, when executed, with update all the attributes of the entity in the database</returns>
		/// <example>UPDATE "roles" SET "roleFILTER" = :p1, "roleNAME" = :p2, "roleDESC" = :p3 WHERE "roleID" = :id</example>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Role51Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Get an SQL query that update an existing entity, but only if the attributes have changed</summary>
		/// <param name="proxy">Factory of new SQL queries, wrapping a valid DB connection</param>
		/// <param name="entity">Entity to update in the database</param>
		/// <param name="previousState">Previous instance of the entity, to compare against</param>
		/// <returns>SQL Query that, when executed, will update the modified attributes of the entity in the database, or null is no attribute has changed.</returns>
		/// <example>UPDATE "roles" SET "roleFILTER" = :p1, "roleNAME" = :p2, "roleDESC" = :p3 WHERE "roleID" = :id</example>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Role51Entity entity, Role51Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Role51Entity entity, Role51Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool modifiesAllFields = before == null;
			query.ValuesCountHint = 4;
			if (modifiesAllFields || entity.Filter != before.Filter) query.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 128);
			if (modifiesAllFields || entity.Name != before.Name) query.AddSetValue(ColumnNameForPropertyName, entity.Name, 128);
			if (modifiesAllFields || entity.Description != before.Description) query.AddSetValue(ColumnNameForPropertyDescription, entity.Description, 255);
			if (!query.HasValues) return null;

			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException("Cannot update entity Role because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		public override Role51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Role51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			Role51Entity entity;
			if (reader.FieldCount != 4)
			{
				throw new ArgumentException("Expecting 4 fields (got " + reader.FieldCount + "). Check that you are reading from a Role table, and that the Database version is correct", nameof(reader));
			}
			entity = new Role51Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1);
			entity.Filter = SqlHelper.GetFieldString(reader, 1, null);
			entity.Name = SqlHelper.GetFieldString(reader, 2, null);
			entity.Description = SqlHelper.GetFieldString(reader, 3, null);
			return entity;
		}

		/// <summary>Returns the index of the column that is bound to a property in the entity type <b>Role</b></summary>
		/// <param name="columnName">Column name (ex: SOME_COLUMN)</param>
		/// <returns>Zero-based index of the column (ex: 0 is the first)</returns>
		/// <exception cref="System.ArgumentException">If no column with this name was found in <see cref="Columns" /></exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case ColumnNameForPropertyId:
					return 0;
				case ColumnNameForPropertyFilter:
					return 1;
				case ColumnNameForPropertyName:
					return 2;
				case ColumnNameForPropertyDescription:
					return 3;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Role", nameof(columnName));
		}

		/// <summary>Returns the name of the column that stores the property at the specified position in the entity's fields list</summary>
		/// <param name="index">Zero-based index of the field (0 is the first field in the list)</param>
		/// <returns>Name of the column (SOME_COLUMN for example)</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index">index</paramref> is lesser than 0 or greater or equal to 4, the number of fields in the <b>Role</b> entity type.</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		public static readonly string[] Columns = new string[4]
		{
			ColumnNameForPropertyId,
			ColumnNameForPropertyFilter,
			ColumnNameForPropertyName,
			ColumnNameForPropertyDescription
		};

		/// <summary>Map the name of an attribute to the corresponding column name</summary>
		/// <param name="attributeName">Name of the entity's attribute</param>
		/// <returns>Name of the corresponding column name</returns>
		/// <exception cref="System.ArgumentException">If no attribute with this name was found on the <i>Roles51Type</i> entity type</exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Roles51Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Map several attribute names to the corresponding column names</summary>
		/// <param name="attributeNames">Names of the entity's attributes</param>
		/// <returns>Array of same length as <paramref name="attributeNames">attributeNames</paramref> that contains the name of the corresponding columns.</returns>
		/// <exception cref="System.ArgumentException">If no attribute with this name was found on the <i>Roles51Type</i> entity type</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Roles51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}

	#endregion

	#region Entity type...

	//<summary>ATTENTION: Changes to this file may cause incorrect behavior and will be lost at next generation</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Roles51Type : EntityType<Role51Entity>
	{/// <summary>Define the attribute of the entity type <b>Role</b></summary>
	internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.Mutable | EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<string>(1, "Filter", EntityAttributeProperties.Ascii, 128),
			new EntityAttribute<string>(2, "Name", EntityAttributeProperties.None, 128),
			new EntityAttribute<string>(3, "Description", EntityAttributeProperties.Nullable, 255),
		};
	internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		private Roles51Type()
			: base("Roles", "Role", AttributesDefinition, RelationshipsDefinition)
		{
		}

		/// <summary>Instance of type metadata for entity type <b>Role</b></summary>
		public static readonly Roles51Type Instance = new Roles51Type();

		public AttributeNames Attributes { get { return Roles51Type.AttributeNames.Instance; } }

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Filter { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition Name { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition Description { get { return AttributesDefinition[3]; } }
		}

		public RelationshipNames Relationships { get { return Roles51Type.RelationshipNames.Instance; } }

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}

	#endregion

	#region Entity Info...

	//<summary>ATTENTION: Changes to this file may cause incorrect behavior and will be lost at next generation</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Role51Entity : IdentityBasedEntityInfo, IEquatable<Role51Entity>, IBinarySerializable
	{
		public string Filter;
		public string Name;
		public string Description;

		public Role51Entity()
		{
		}

		public Role51Entity(Role51Entity source)
		{
			Contract.NotNull(source, "source");
			this.Id = source.Id;
			this.Filter = source.Filter;
			this.Name = source.Name;
			this.Description = source.Description;
		}

		/// <summary>Returns the metadata that describes the type of this entity.</summary>
		/// <returns>Instance of the <see cref="Roles51Type"/> class</returns>
		public override IEntityType GetEntityType()
		{
			return Roles51Type.Instance;
		}

		[XmlIgnore]
		public new Roles51Type EntityType
		{
			get { return Roles51Type.Instance; }
		}

		/// <summary>Returns the name of the bound Entity Type metadata class</summary>
		public override string GetEntityName()
		{
			return "Role";
		}

		/// <summary>Gets the number of non-relationship fields on this entity</summary>
		/// <returns>4, the number of attributes on type <b>Role</b></returns>
		public override int GetFieldsCount()
		{
			return 4;
		}

		/// <summary>Returns the name of at the specified index</summary>
		/// <param name="index">Index of the attribute, between 0 and GetFieldsCount() - 1</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is lesser than 0 or greater or equal to 4</exception>
		/// <returns>Attribute name</returns>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles51Type.AttributesDefinition[index].Name;
		}

		/// <summary>Returns the type of the attribute at the specified index</summary>
		/// <param name="index">Index of the attribute, between 0 and GetFieldsCount() - 1</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is lesser than 0 or greater or equal to 4</exception>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles51Type.AttributesDefinition[index].Type;
		}

		/// <summary>Returns the value of the attribute with the specified name</summary>
		/// <exception cref="System.IndexOutOfRangeException">If <paramref name="field"/> is not the name of an non-relationship attribute of this entity</exception>
		public override object GetField(string field)
		{
			return this.GetField(Roles51Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of the attribute at the specified index</summary>
		/// <param name="index">Index of the attribute, between 0 and GetFieldsCount() - 1</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is lesser than 0 or greater or equal to 4</exception>
		/// <exception cref="System.InvalidOperationException">Internal Error</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role51Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Get a string representation of the value of the specified attribute</summary>
		/// <param name="index">Index of the attribute, between 0 and GetFieldsCount() - 1</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is lesser than 0 or greater or equal to 4</exception>
		/// <exception cref="System.InvalidOperationException">Internal Error</exception>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: return this.Id != -1 ? this.Id.ToString(CultureInfo.InvariantCulture) : null;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role51Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Changes the value of the attribute with the specified name</summary>
		/// <exception cref="System.IndexOutOfRangeException">If <paramref name="field"/> is not the name of an non-relationship attribute of this entity</exception>
		public override void SetField(string field, object value)
		{
			this.SetField(Roles51Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Changes the value of the attribute at the specified index</summary>
		/// <param name="index">Index of the attribute to change, between 0 and GetFieldsCount() - 1</param>
		/// <param name="value">New value of the attribute</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is lesser than 0 or greater or equal to 4</exception>
		/// <exception cref="System.InvalidOperationException">Internal Error</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			switch (index)
			{
				case 0: this.Id = value == null ? 0L : (long)value; break;
				case 1: this.Filter = (string)value; break;
				case 2: this.Name = (string)value; break;
				case 3: this.Description = (string)value; break;
				default: throw new InvalidOperationException("Internal error for Role51Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Sets the value of an attribute from a string representation of its value.</summary>
		/// <param name="index">Index of the attribute, between 0 and GetFieldsCount() - 1</param>
		/// <param name="value">String representation of the value</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is lesser than 0 or greater or equal to 4</exception>
		/// <exception cref="System.InvalidOperationException">Internal Error</exception>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			if (value == null) { this.SetField(index, null); return; }
			switch (index)
			{
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;
				case 1: this.Filter = value; break;
				case 2: this.Name = value; break;
				case 3: this.Description = value; break;
				default: throw new InvalidOperationException("Internal error for Role51Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new Role51Entity(this);
		}

		public Role51Entity Duplicate()
		{
			return new Role51Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0L) { fieldIndex = 0; return false; }
			if (this.Filter == null) { fieldIndex = 1; return false; }
			if (this.Name == null) { fieldIndex = 2; return false; }
			fieldIndex = -1;
			return true;
		}

		#region IEquatable<Role51>...

		public bool Equals(Role51Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if (object.ReferenceEquals(other, null)) return false;
			return this.Id == other.Id && this.Filter == other.Filter && this.Name == other.Name && this.Description == other.Description;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var typed = info as Role51Entity;
			return (object)typed != null && Equals(typed);
		}

		public override bool Equals(object obj)
		{
			if (obj == (object)this) return true;
			var typed = obj as Role51Entity;
			return (object)typed != null && Equals(typed);
		}

		public static bool operator ==(Role51Entity a, Role51Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Role51Entity a, Role51Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		#endregion

		#region IBinarySerializable...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
				this.SerializeToCompactBinary(writer);
			else
				this.SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			var mode = reader.OpenEntity("Role", 4);
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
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
			writer.WriteField(Roles51Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Roles51Type.AttributesDefinition[1].Name, this.Filter);
			writer.WriteField(Roles51Type.AttributesDefinition[2].Name, this.Name);
			writer.WriteField(Roles51Type.AttributesDefinition[3].Name, this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 4; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) return;
				var attr = Roles51Type.Instance[name];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attr.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Filter = reader.ReadFieldString(); break;
					case 2: this.Name = reader.ReadFieldString(); break;
					case 3: this.Description = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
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

	#endregion
}
