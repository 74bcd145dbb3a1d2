namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.Web;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.ComponentModel;
	using System.CodeDom.Compiler;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using Renvolia.Data;
	using Renvolia.Collections;
	using Renvolia.Collections.Generic;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics.Contracts;

	#region Entities ...

	/// <summary>Providers for the Roles41 entity table</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("roles", Version=10, FieldPrefix="role", SerializedSchema="#roleID!|roleFILTER|roleNAME|roleDESC")]
	[Serializable]
	public sealed class Roles41Table : IdentityBasedEntityStore<Role41Entity>
	{

		public const string ColumnNameForPropertyId = "roleID";
		public const string ColumnNameForPropertyFilter = "roleFILTER";
		public const string ColumnNameForPropertyName = "roleNAME";
		public const string ColumnNameForPropertyDescription = "roleDESC";

		public static readonly string[] Columns = new[] { "roleID", "roleFILTER", "roleNAME", "roleDESC" };

		public Roles41Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{
		}

		internal Roles41Table(Roles41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#region Queries

		/// <summary>Creates the query for loading the entity</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to select (only its Primary Key used)</param>
		/// <returns>Query that will select the entity from the database</returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Role41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return q;
		}

		/// <summary>Create a query that will insert into the database a new entity</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to insert</param>
		/// <returns>Insertion query ready to be executed</returns>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Role41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 4;
			q.FirstIsSeed = true;
			q.AddValue(entity.Filter, 128);
			q.AddValue(entity.Name, 128);
			q.AddValue(entity.Description, 255);
			return q;
		}

		/// <summary>Create a query that will insert in the database a new entity, using the Identity value as its primary key</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to insert</param>
		/// <returns>Insertion query ready to be executed</returns>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Role41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 4;
			q.AddField(Roles41Table.ColumnNameForPropertyId);
			q.AddField(Roles41Table.ColumnNameForPropertyFilter);
			q.AddField(Roles41Table.ColumnNameForPropertyName);
			q.AddField(Roles41Table.ColumnNameForPropertyDescription);
			q.AddValueOrNULL(entity.Id, ((long)-1));
			q.AddValue(entity.Filter, 128);
			q.AddValue(entity.Name, 128);
			q.AddValue(entity.Description, 255);
			return q;
		}

		/// <summary>Create a query that will update the Role41 entity</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to update</param>
		/// <returns>Update query ready to be executed</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Role41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create a query that will update only the changed attributes of the Role41 entity</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to update</param>
		/// <param name="previousState">Clone of the entity BEFORE any change was applied. Will not be modified!</param>
		/// <returns>Update query ready to be executed</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Role41Entity entity, Role41Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Create a query that will update the Role41 entity</summary>
		/// <param name="proxy">Active proxy instance</param>
		/// <param name="entity">Entity to update</param>
		/// <param name="before">Entity state BEFORE the update is applied (will not be modified!), or null if should not be used</param>
		/// <returns>Update query ready to be executed</returns>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Role41Entity entity, Role41Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);
			bool all = ((object)before == null);
			q.ValuesCountHint = 4;
			if(all || entity.Filter != before.Filter)
				q.AddSetValue(ColumnNameForPropertyFilter, entity.Filter, 128);
			if(all || entity.Name != before.Name)
				q.AddSetValue(ColumnNameForPropertyName, entity.Name, 128);
			if(all || entity.Description != before.Description)
				q.AddSetValue(ColumnNameForPropertyDescription, entity.Description, 255);
			if(!q.HasValues)
				return null;

			if((object)before != null && entity.Id != before.Id)
				throw new System.InvalidOperationException("Cannot update entity Role because primary key 'Id' has changed from '"+ before.Id + "' to '" + entity.Id + "'!");
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return q;
		}

		#endregion

		#region LoadItem

		public override Role41Entity LoadItem(DbDataReader reader)
		{
			return Roles41Table.FromReader(reader);
		}

		public static Role41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if(reader.FieldCount != 4)
				throw new ArgumentException("Expecting 4 fields (got "+ reader.FieldCount + "). Check that you are reading from a Role table, and that the Database version is correct", "reader");

			return new Role41Entity
			{
				Id = SqlHelper.GetFieldLong(reader, 0, -1),
				Filter = SqlHelper.GetFieldString(reader, 1, null),
				Name = SqlHelper.GetFieldString(reader, 2, null),
				Description = SqlHelper.GetFieldString(reader, 3, null),
			};
		}
		#endregion

		#region Helpers

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyFilter: return 1;
				case ColumnNameForPropertyName: return 2;
				case ColumnNameForPropertyDescription: return 3;
				default: throw new ArgumentException("The column '"+ columnName + "' does not exist in entity Role", "columnName");
			}
		}

		public static string GetColumnName(int index)
		{
			if(index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Roles41Table.Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Roles41Table.Columns[Roles41Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] values = new string[attributeNames.Length];
			for(int i=0;i<attributeNames.Length;i++)
			{
				values[i] = Roles41Table.Columns[Roles41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return values;
		}
		#endregion
	}
	#endregion

	#region Entity Type ...

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	sealed public class Roles41Type : EntityType<Role41Entity>
	{
		// singleton!
		private Roles41Type()
			: base("Roles", "Role", AttributesDefinition, RelationshipsDefinition)
		{
		}

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = 
		{
			new EntityAttribute<long>(index: 0, name: "Id", properties: EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.InsertDenied, maxLength: 8),
			new EntityAttribute<string>(index: 1, name: "Filter", properties: EntityAttributeProperties.None, maxLength: 128),
			new EntityAttribute<string>(index: 2, name: "Name", properties: EntityAttributeProperties.None, maxLength: 128),
			new EntityAttribute<string>(index: 3, name: "Description", properties: EntityAttributeProperties.Nullable, maxLength: 255),
		};

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id
			{
				get { return Roles41Type.AttributesDefinition[0]; }
			}

			public IEntityAttributeDefinition Filter
			{
				get { return Roles41Type.AttributesDefinition[1]; }
			}

			public IEntityAttributeDefinition Name
			{
				get { return Roles41Type.AttributesDefinition[2]; }
			}

			public IEntityAttributeDefinition Description
			{
				get { return Roles41Type.AttributesDefinition[3]; }
			}

		}

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition =
		{
		};

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		public static readonly Roles41Type Instance = new Roles41Type();

	}

	#endregion

	#region Entity Classes ...

	/// <summary>Role41 Model</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class Role41Entity : IdentityBasedEntityInfo, IEquatable<Role41Entity>, IBinarySerializable
	{
		#region Public Fields

		public String Filter;

		public String Name;

		public String Description;

		#endregion

		#region Constructor ..

		public Role41Entity()
		{ 
		}

		public Role41Entity(Role41Entity source)
		{
			Contract.NotNull(source, "source");

			this.Id = source.Id;
			this.Filter = source.Filter;
			this.Name = source.Name;
			this.Description = source.Description;
		}

		#endregion

		/// <summary>Returns the EntityType singleton for the Role41 entity type</summary>
		public override IEntityType GetEntityType()
		{
			return Roles41Type.Instance;
		}

		/// <summary>Returns the EntityType singleton for the Role41 entity</summary>
		[XmlIgnore]
		public Roles41Type EntityType
		{
			get { return Roles41Type.Instance; }
		}
		/// <summary>Returns the name of the entity (Role41)</summary>
		/// <returns>"Role"</returns>
		public override string GetEntityName()
		{
			return "Role";
		}
		/// <summary>Returns the number of fields in the entity</summary>
		/// <returns>4</returns>
		public override int GetFieldsCount()
		{
			return 4;
		}

		public override string GetFieldName(int index)
		{
			if(index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles41Type.AttributesDefinition[index].Name;
		}
		public override Type GetFieldType(int index)
		{
			if(index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");
			return Roles41Type.AttributesDefinition[index].Type;
		}
		/// <summary>Gets the value of a specifed field. Casts to the appropriate type (which may result in overflow or loss of precision)</summary>
		/// <param name="field">The name of the requested field.</param>
		/// <returns>The value of the field, if its is not null, or an exception will be thrown. See notes.</returns>
		public override object GetField(string field)
		{
			return this.GetField(Roles41Type.Instance.GetAttributeIndex(field));
		}
		/// <summary>Gets the value of a specifed field. Casts to the appropriate type (which may result in overflow or loss of precision)</summary>
		/// <param name="index">The index of the requested field.</param>
		/// <returns>The value of the field, if its is not null, or an exception will be thrown. See notes.</returns>
		public override object GetField(int index)
		{
			if(index < 0 || index >= 4)
				throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");

			switch(index)
			{
				case 0: return this.Id;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role41Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Gets the value of a specified field, as a string</summary>
		/// <param name="index">Index of the field requested.</param>
		/// <returns>The string representation of the value of the selected field: Null fields are mapped to Null, everything is invarient-formated.</returns>
		public override string GetFieldAsString(int index)
		{
			if(index < 0 || index >= 4)
				throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");

			switch(index)
			{
				case 0: return (this.Id != -1) ? this.Id.ToString(NumberFormatInfo.InvariantInfo) : null;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role41Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			this.SetField(Roles41Type.Instance.GetAttributeIndex(field), value);
		}
		/// <summary>Sets the value of the field at the index</summary>
		/// <param name="index">Index of the field to modify.</param>
		/// <param name="value">New value of the field (or null to reset it). Note that the type is not checked but an exception will be thrown when writing the object in the DB.</param>
		public override void SetField(int index, object value)
		{
			if(index < 0 || index >= 4)
				throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");

			switch(index)
			{
				case 0: this.Id = value != null ? (long)value : default(long); break;
				case 1: this.Filter = (string)value; break;
				case 2: this.Name = (string)value; break;
				case 3: this.Description = (string)value; break;
				default: throw new InvalidOperationException("Internal error for Role41Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Sets the value of a specified field from an invariant-formated string</summary>
		/// <param name="index">Index of the field requested.</param>
		/// <param name="value">The string representation of the value of the selected field: a null string will be mapped to null, everything is invarient-formated.</param>
		public override void SetFieldFromString(int index, string value)
		{
			if(index < 0 || index >= 4)
				throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity Role");

			if(value == null)
			{ 
				this.SetField(index, null);
				return;
			}

			switch(index)
			{
				case 0: this.Id = (long) Renvolia.Data.Entities.XmlEntitySerializer.ToLong(value); break; 
				case 1: this.Filter = value; break; 
				case 2: this.Name = value; break; 
				case 3: this.Description = value; break; 
 				default: throw new InvalidOperationException("Internal error for Role41Entity.SetFieldFromString(" + index + ")");
			}
		}
		/// <summary>Create a copy of the the Role41 entity</summary>
		/// <returns>Clone of the entity, so that all fields are equal</returns>
		public override IEntityInfo Copy()
		{
			return new Role41Entity(this);
		}
		/// <summary>Create a strongly-typed duplicate of the entity</summary>
		/// <returns>Clone of the entity, so that all fields are equal</returns>
		public Role41Entity Duplicate()
		{
			return new Role41Entity(this);
		}
		/// <summary>Checks that all columns that should not be null are not null.</summary>
		/// <param name="fieldIndex">Index of the first invalid field, or -1 if the entity is valid</param>
		/// <returns>True if entity is valid, false otherwise</returns>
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

		public bool Equals(Role41Entity other)
		{
			return ReferenceEquals(other, this) // same reference (works even if both are null)
				|| ((object)other != null
				 && this.Id == other.Id
				 && this.Filter == other.Filter
				 && this.Name == other.Name
				 && this.Description == other.Description
				);
		}
		
		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this)) return true;
			var other = info as Role41Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this)) return true;
			var other = obj as Role41Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator ==(Role41Entity a, Role41Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Role41Entity a, Role41Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");
			if(mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");
			BinarySerializationMode mode = reader.OpenEntity("Role", 4);
			if(mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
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
				writer.WriteField(Roles41Type.AttributesDefinition[0].Name, this.Id);
				writer.WriteField(Roles41Type.AttributesDefinition[1].Name, this.Filter);
				writer.WriteField(Roles41Type.AttributesDefinition[2].Name, this.Name);
				writer.WriteField(Roles41Type.AttributesDefinition[3].Name, this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			// we may receive the fields in any order ...
			for(int _i=0; _i<4;_i++)
			{
				string name = reader.ReadNextFieldName();
				if(name == null) break;
				IEntityAttributeDefinition def = Roles41Type.Instance[name];
				if(def == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(def.Index)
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

		public override String ToString()
		{
			return "Role:" + this.Id.ToString(NumberFormatInfo.InvariantInfo);
		}
	}
	#endregion
}
