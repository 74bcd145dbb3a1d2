#pragma warning disable 0169
#pragma warning disable 0618

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using System.Security.Cryptography;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Data.Common;
	using Renvolia;
	using Renvolia.Collections;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Assembly = System.Reflection.Assembly;
	
	/// <summary>Strongly typed representation of the Member table</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable()]
	public sealed class Member60Entity : Renvolia.Data.Entities.TrackableEntityInfo, IEquatable<Member60Entity>, IBinarySerializable
	{
		#region Private Members...
		public Int64 DocId = (-1);
		public Int64 RoleId = (-1);
		#endregion
		#region Constructor...
		/// <summary>Constructeur par défaut</summary>
		public Member60Entity()
		{
		}
		/// <summary>Contructeur par copie d'une autre instance</summary>
		/// <param name="source">Instance à copier</param>
		public Member60Entity(Member60Entity source)
		{
			Contract.NotNull(source, "source");
			this.DocId = source.DocId;
			this.RoleId = source.RoleId;
		}
		#endregion
		public override IEntityType GetEntityType()
		{
			return Members60Type.Instance;
		}
		[System.Xml.Serialization.XmlIgnore]
		public Members60Type EntityType
		{
			get { return Members60Type.Instance; }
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
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			return Members60Type.AttributesDefinition[index].Name;
		}
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			return Members60Type.AttributesDefinition[index].Type;
		}
		public override object GetField(string field)
		{
			return GetField(Members60Type.Instance.GetAttributeIndex(field));
		}
		public override object GetField(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0: return this.DocId;
				case 1: return this.RoleId;
				default: throw new InvalidOperationException("Internal error for Member60Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Read the value of a column from the entity, and encode it as a string</summary>
		/// <param name="index">Index du champ demandé</param>
		/// <returns></returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0: return (this.DocId != (-1) ? this.DocId.ToString(CultureInfo.InvariantCulture) : (string)null);
				case 1: return (this.RoleId != (-1) ? this.RoleId.ToString(CultureInfo.InvariantCulture) : (string)null);
			    default: throw new InvalidOperationException("Internal error for Member60Entity.GetField(" + index + ")");
			}
		}
		public override void SetField(string field, object value)
		{
			SetField(Members60Type.Instance.GetAttributeIndex(field), value);
		}
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			switch (index)
			{
				case 0: this.DocId = value == null ? (Int64)0 : (Int64)value; break;
				case 1: this.RoleId = value == null ? (Int64)0 : (Int64)value; break;
				default: throw new InvalidOperationException("Internal error for Member60Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Initialise directement une valeur ŕ partir d'une chaîne de caračtěre</summary>
		/// <param name="index">Index du champ ŕ initialiser</param>
		/// <param name="value">Valeur du champ (sérialisée sous forme de string)</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.DocId = XmlEntitySerializer.ToLong(value); break;
				case 1: this.RoleId = XmlEntitySerializer.ToLong(value); break;
				default: throw new InvalidOperationException("Internal error for Member60Entity.SetFieldFromString(" + index + ")");
			}
		}
		public override IEntityInfo Copy()
		{
			return new Member60Entity(this);
		}
		public Member60Entity Duplicate()
		{
			return new Member60Entity(this);
		}
		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}
		#region HashCode...
		public override int GetHashCode()
		{
			int hash = 0;
			hash ^= this.DocId.GetHashCode();
			hash ^= this.RoleId.GetHashCode();
			return hash;
		}
		#endregion
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// Test l'égalité ŕ zéro de Nullables
			if (this.DocId == 0)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.RoleId == 0)
			{
				fieldIndex = 1;
				return false;
			}
			fieldIndex = -1;
			return true;
		}
		#region Equality Operators...
		public bool Equals(Member60Entity other)
		{
			return object.ReferenceEquals(other, this) ||
						 ((object)other != null &&
						  this.DocId == other.DocId &&
						  this.RoleId == other.RoleId
						 );
		}
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			Member60Entity m = info as Member60Entity;
			return ((object)m != null && Equals(m));
		}
		public override bool Equals(object obj)
		{
			if (obj == (object)this) return true;
			Member60Entity m = obj as Member60Entity;
			return ((object)m != null && Equals(m));
		}
		public static bool operator ==(Member60Entity a, Member60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);
			return a.Equals(b);
		}
		public static bool operator !=(Member60Entity a, Member60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return !object.ReferenceEquals(b, null);
			return !a.Equals(b);
		}
		#endregion
		#region Serialization...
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
			writer.WriteField(Members60Type.AttributesDefinition[0].Name, this.DocId);
			writer.WriteField(Members60Type.AttributesDefinition[1].Name, this.RoleId);
			writer.EndEntity();
		}
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 2; i++)
			{
				var field = reader.ReadNextFieldName();
				if (field == null) return; // end of structure
				var attribute = Members60Type.Instance[field];
				if (attribute == null) throw new InvalidOperationException("Unknown field '" + field + "'");
				switch (attribute.Index)
				{
					case 0: this.DocId = reader.ReadFieldLong(); break;
					case 1: this.RoleId = reader.ReadFieldLong(); break;
					default: throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion
		#region DebugView...
		/// <summary><see cref="M:Object.ToString"/></summary>
		/// <returns><see cref="M:Object.ToString"/></returns>
		public override string ToString()
		{
			return "Member:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}
		public override string GetTrackingId()
		{
			return this.DocId.ToString() + ":" + this.RoleId.ToString();
		}
		#endregion
	}
	/// <summary>Strongly typed entity store for the <b>Metadata</b> table</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable()]
	[Renvolia.Data.Entities.EntitySqlSchema("metadata", Version=10, FieldPrefix = "meta", SerializedSchema = "metaID|metaVALUE")]
	public sealed class Metadata60Table : EntityStore<Metadata60Entity>
	{
		#region Columns Definition...
		public const string ColumnNameForPropertyId /* Metadata60Type.Attributes.Id */ = "metaID";
		public const string ColumnNameForPropertyValue /* Metadata60Type.Attributes.Value */ = "metaVALUE";
		public readonly static string[] Columns = new[] { ColumnNameForPropertyId, ColumnNameForPropertyValue };
		#endregion
		/// <summary>Initialize une nouvelle instance de cette table</summary>
		/// <param name="repository">Repository contenant cette table</param>
		public Metadata60Table(EntitySqlRepository repository)
			: base(repository)
		{
		}
		/// <summary>Crée une copie de cette table dans un autre repository</summary>
		/// <param name="repository">Repository cible</param>
		internal Metadata60Table(Metadata60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}
		#region Query Generation...
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Metadata60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 2;
			q.AddValueAscii(entity.Id,128); // metaID
			q.AddValue(entity.Value,255); // metaVALUE
			return q;
		}
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Metadata60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var q = proxy.CreateDeleteQuery(this);
			// KEYS(1) - [metaID] = PRIMARY
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id, ascii: true);
			return q;
		}
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Metadata60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Metadata60Entity entity, Metadata60Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Metadata60Entity entity, Metadata60Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			var q = proxy.CreateUpdateQuery(this);
			bool full = (before == null);
			q.ValuesCountHint = 2;
			if (full || entity.Id != before.Id) q.AddSetValueAscii(Metadata60Table.ColumnNameForPropertyId, entity.Id, 128); // metaID
			if (full || entity.Value != before.Value) q.AddSetValue(Metadata60Table.ColumnNameForPropertyValue, entity.Value, 255); // metaVALUE
			if (!q.HasValues)
			{ // aucun champs n'est modifi‰: inutile d'appliquer la requ‰te !
				return null;
			}
			// KEYS(1) - [metaID] = PRIMARY
			q.AddWhereEQ(Metadata60Table.ColumnNameForPropertyId, entity.Id, ascii: true);
			return q;
		}
		#endregion
		public override Metadata60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}
		public static Metadata60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			// contient toutes les colonnes ?
			if (reader.FieldCount != 2) throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount + "). Check that you are reading from a Metadata table, and that the Database version is correct", "reader");
			var _tmpItem = new Metadata60Entity();
			_tmpItem.Id = SqlHelper.GetFieldString(reader, 0, null); // metaID
			_tmpItem.Value = SqlHelper.GetFieldString(reader, 1, null); // metaVALUE
			return _tmpItem;
		}
		public static int GetColumnIndex(string columnName)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(columnName, "columnName");
			switch (columnName)
			{
				case ColumnNameForPropertyId: return 0; // metaID
				case ColumnNameForPropertyValue: return 1; // metaVALUE
				default: throw new ArgumentException("The column '"+columnName+"' does not exist in entity Metadata", "columnName");
			}
		}
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}
		public static string MapToColumn(string attributeName)
		{
			return Columns[ Metadata60Type.Instance.GetAttributeIndex(attributeName) ];
		}
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var tmp = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				tmp[i] = Columns[Metadata60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return tmp;
		}
	}
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Metadata60Type : EntityType<Metadata60Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] 
		{ 
			new EntityAttribute<String>(0, "Id", EntityAttributeProperties.Field | EntityAttributeProperties.PrimaryKey, 128),
			new EntityAttribute<String>(1, "Value", EntityAttributeProperties.Table, 255),
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] 
		{ 
		};
		public static readonly Metadata60Type Instance = new Metadata60Type();
		
		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Value { get { return AttributesDefinition[1]; } }
			public static readonly AttributeNames Instance = new AttributeNames();
		}
		
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
		
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
		/// <summary>Table containing the Metadata objects</summary>
		private Metadata60Type()
			: base("Metadatas","Metadata", AttributesDefinition, RelationshipsDefinition)
		{
		}
	}
	/// <summary>Strongly typed representation of the Metadata table</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable()]
	public sealed class Metadata60Entity : Renvolia.Data.Entities.TrackableEntityInfo, IEquatable<Metadata60Entity>, IBinarySerializable
	{
		#region Private Members...
		public String Id;
		public String Value;
		#endregion
		#region Constructor...
		/// <summary>Constructeur par défaut</summary>
		public Metadata60Entity()
		{
		}
		/// <summary>Contructeur par copie d'une autre instance</summary>
		/// <param name="source">Instance à copier</param>
		public Metadata60Entity(Metadata60Entity source)
		{
			Contract.NotNull(source, "source");
			this.Id = source.Id;
			this.Value = source.Value;
		}
		#endregion
		public override IEntityType GetEntityType()
		{
			return Metadata60Type.Instance;
		}
		[System.Xml.Serialization.XmlIgnore]
		public Metadata60Type EntityType
		{
			get { return Metadata60Type.Instance; }
		}
		public override string GetEntityName()
		{
			return "Metadata";
		}
		public override int GetFieldsCount()
		{
			return 2;
		}
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			return Metadata60Type.AttributesDefinition[index].Name;
		}
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			return Metadata60Type.AttributesDefinition[index].Type;
		}
		public override object GetField(string field)
		{
			return GetField(Metadata60Type.Instance.GetAttributeIndex(field));
		}
		public override object GetField(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Value;
				default: throw new InvalidOperationException("Internal error for Metadata60Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Read the value of a column from the entity, and encode it as a string</summary>
		/// <param name="index">Index du champ demandé</param>
		/// <returns></returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Value;
			    default: throw new InvalidOperationException("Internal error for Metadata60Entity.GetField(" + index + ")");
			}
		}
		public override void SetField(string field, object value)
		{
			SetField(Metadata60Type.Instance.GetAttributeIndex(field), value);
		}
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			switch (index)
			{
				case 0: this.Id = (String)value; break;
				case 1: this.Value = (String)value; break;
				default: throw new InvalidOperationException("Internal error for Metadata60Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Initialise directement une valeur ŕ partir d'une chaîne de caračtěre</summary>
		/// <param name="index">Index du champ ŕ initialiser</param>
		/// <param name="value">Valeur du champ (sérialisée sous forme de string)</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.Id = value; break;
				case 1: this.Value = value; break;
				default: throw new InvalidOperationException("Internal error for Metadata60Entity.SetFieldFromString(" + index + ")");
			}
		}
		public override IEntityInfo Copy()
		{
			return new Metadata60Entity(this);
		}
		public Metadata60Entity Duplicate()
		{
			return new Metadata60Entity(this);
		}
		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}
		#region HashCode...
		public override int GetHashCode()
		{
			int hash = 0;
			hash ^= this.Id == null ? 0 : this.Id.GetHashCode();
			hash ^= this.Value == null ? 0 : this.Value.GetHashCode();
			return hash;
		}
		#endregion
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// Test l'égalité ŕ zéro de Nullables
			if (this.Id == null)
			{
				fieldIndex = 0;
				return false;
			}
			fieldIndex = -1;
			return true;
		}
		#region Equality Operators...
		public bool Equals(Metadata60Entity other)
		{
			return object.ReferenceEquals(other, this) ||
						 ((object)other != null &&
						  this.Id == other.Id &&
						  this.Value == other.Value
						 );
		}
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			Metadata60Entity m = info as Metadata60Entity;
			return ((object)m != null && Equals(m));
		}
		public override bool Equals(object obj)
		{
			if (obj == (object)this) return true;
			Metadata60Entity m = obj as Metadata60Entity;
			return ((object)m != null && Equals(m));
		}
		public static bool operator ==(Metadata60Entity a, Metadata60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);
			return a.Equals(b);
		}
		public static bool operator !=(Metadata60Entity a, Metadata60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return !object.ReferenceEquals(b, null);
			return !a.Equals(b);
		}
		#endregion
		#region Serialization...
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
			var mode = reader.OpenEntity("Metadata", 2);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(2);
			writer.Write(this.Id);
			writer.Write(this.Value);
			writer.EndEntity();
		}
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldString();
			this.Value = reader.ReadFieldString();
			reader.CloseEntity();
		}
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Metadata", 2);
			writer.WriteField(Metadata60Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Metadata60Type.AttributesDefinition[1].Name, this.Value);
			writer.EndEntity();
		}
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 2; i++)
			{
				var field = reader.ReadNextFieldName();
				if (field == null) return; // end of structure
				var attribute = Metadata60Type.Instance[field];
				if (attribute == null) throw new InvalidOperationException("Unknown field '" + field + "'");
				switch (attribute.Index)
				{
					case 0: this.Id = reader.ReadFieldString(); break;
					case 1: this.Value = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion
		#region DebugView...
		/// <summary><see cref="M:Object.ToString"/></summary>
		/// <returns><see cref="M:Object.ToString"/></returns>
		public override string ToString()
		{
			return "Metadata:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}
		public override string GetTrackingId()
		{
			return this.Id + ":" + this.Value;
		}
		#endregion
	}
}
