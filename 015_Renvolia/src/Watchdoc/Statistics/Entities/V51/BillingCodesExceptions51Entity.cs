using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodesExceptions51Type : EntityType<BillingCodesExceptions51Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] 
		{ 
			new EntityAttribute<string>(0, "ObjectName", EntityAttributeProperties.PrimaryKey, 128),
			new EntityAttribute<string>(1, "BillingCode", EntityAttributeProperties.PrimaryKey, 0xff),
			new EntityAttribute<int>(2, "ObjectType", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<bool>(3, "IsAllowed", EntityAttributeProperties.NotNull, 1)
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] { };

		public static readonly BillingCodesExceptions51Type Instance = new BillingCodesExceptions51Type();

		private BillingCodesExceptions51Type()
			: base("BillingCodesExceptions", "BillingCodesExceptions", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition ObjectName { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition BillingCode { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition ObjectType { get { return AttributesDefinition[2]; } }

		    public IEntityAttributeDefinition IsAllowed { get { return AttributesDefinition[3]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodesExceptions51Entity : TrackableEntityInfo, IEquatable<BillingCodesExceptions51Entity>, IBinarySerializable
	{
		#region Fields

		public string ObjectName;
		public string BillingCode;
		public int ObjectType;
		public bool IsAllowed;

		#endregion

		#region Constructors

		public BillingCodesExceptions51Entity()
		{
		}

		/// <summary>
		/// Initializes a new BillingCodesExceptions51Entity object.
		/// </summary>
		/// <param name="source">Source object from which to copy values</param>
		public BillingCodesExceptions51Entity(BillingCodesExceptions51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			this.ObjectName = source.ObjectName;
			this.BillingCode = source.BillingCode;
			this.ObjectType = source.ObjectType;
            this.IsAllowed = source.IsAllowed;
		}

		#endregion

		#region Entity Type Methods

		/// <summary>
		/// Gets the entity type that describe this type of entities (equivalent to BillingCodesExceptions51Type.Instance)
		/// </summary>
		public override IEntityType GetEntityType()
		{
			return BillingCodesExceptions51Type.Instance;
		}

		/// <summary>
		/// Gets the entity type that describe this type of entities (equivalent to BillingCodesExceptions51Type.Instance)
		/// </summary>
		[XmlIgnore]
		public BillingCodesExceptions51Type EntityType
		{
			get { return BillingCodesExceptions51Type.Instance; }
		}

		/// <summary>
		/// Gets the name of the type of BillingCodesExceptions51Entity ("BillingCodesExceptions")
		/// </summary>
		public override string GetEntityName()
		{
			return "BillingCodesExceptions";
		}

		/// <summary>
		/// Gets the number of fields in this type of BillingCodesExceptions51Entity entities (4)
		/// </summary>
		public override int GetFieldsCount()
		{
			return 4;
		}

		/// <summary>
		/// Gets the name of the field at index <param name="index"></param> in this <see cref="BillingCodesExceptions51Entity" /> entity.
		/// </summary>
		/// <returns>"ObjectName" if <param name="index"></param> is 0, "BillingCode" if <param name="index"></param> is 1, "ObjectType" if <param name="index"></param> is 2 or "IsAllowed" if <param name="index"></param> is 3</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <param name="index"></param> is outside the valid range [0-3].</exception>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			return BillingCodesExceptions51Type.AttributesDefinition[index].Name;
		}

		/// <summary>
		/// Gets the type of the field at index <param name="index"></param> in this BillingCodesExceptions51Entity entity.
		/// </summary>
		/// <returns>typeof(<see cref="System.String"/>) if <param name="index"></param> is 0, typeof(<see cref="System.String"/>) if <param name="index"></param> is 1, typeof(<see cref="System.Int32"/>) if <param name="index"></param> is 2 or typeof(<see cref="System.Boolean"/>) if <param name="index"></param> is 3</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <param name="index"></param> is outside the valid range [0-3].</exception>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			return BillingCodesExceptions51Type.AttributesDefinition[index].Type;
		}

		/// <summary>Gets the value of this object by field name.</summary>
		public override object GetField(string field)
		{
			return GetField(BillingCodesExceptions51Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>
		/// Gets the value of the field at index <param name="index"></param> in this BillingCodesExceptions51Entity entity.
		/// </summary>
		/// <returns>Value of the field</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <param name="index"></param> is outside the valid range [0-3].</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			switch (index)
			{
				case 0:
					return this.ObjectName;
				case 1:
					return this.BillingCode;
				case 2:
					return this.ObjectType;
				case 3:
					return this.IsAllowed;
				default:
					throw new InvalidOperationException("Internal error for BillingCodesExceptions51Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			switch (index)
			{
				case 0:
					return this.ObjectName;
				case 1:
					return this.BillingCode;
				case 2:
					return XmlEntitySerializer.ToString(this.ObjectType);
				case 3:
					return XmlEntitySerializer.ToString(this.IsAllowed);
				default:
					throw new InvalidOperationException("Internal error for BillingCodesExceptions51Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(BillingCodesExceptions51Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>
		/// Sets the value of the field at index <param name="index"></param> in this BillingCodesExceptions51Entity entity.
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If <param name="index"></param> is outside the valid range [0-3].</exception>
		/// <exception cref="System.InvalidCastException">If value is not null and the value type is not compatible with the target field.</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			switch (index)
			{
				case 0:
					this.ObjectName = (string)value;
					break;
				case 1:
					this.BillingCode = (string)value;
					break;
				case 2:
					this.ObjectType = value == null ? 0 : (int)value;
					break;
				case 3:
			        this.IsAllowed = value != null && (bool) value;
			        break;
				default:
					throw new InvalidOperationException("Internal error for BillingCodesExceptions51Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity BillingCodesExceptions");
			if (value == null) { SetField(index, null); return; }
			switch (index)
			{
				case 0:
					this.ObjectName = value;
					break;
				case 1:
					this.BillingCode = value;
					break;
				case 2:
					this.ObjectType = XmlEntitySerializer.ToInt(value);
					break;
				case 3:
					this.IsAllowed = XmlEntitySerializer.ToBool(value);
					break;
				default:
					throw new InvalidOperationException("Internal error for BillingCodesExceptions51Entity.SetFieldFromString(" + index + ")");
			}
		}

		#endregion

		#region Equality Methods

		/// <summary>
		/// Creates an independent deep copy of this entity
		/// </summary>
		/// <returns>Entity containing the same values that the source entity. All value types are copied by value, but references are still shared with the source entity.</returns>
		public override IEntityInfo Copy()
		{
			return new BillingCodesExceptions51Entity(this);
		}

		/// <summary>
		/// Create an independent deep copy of this entity
		/// </summary>
		/// <returns>Entity containing the same values that the source entity. All value types are copied by value, but references are still shared with the source entity.</returns>
		public BillingCodesExceptions51Entity Duplicate()
		{
			return new BillingCodesExceptions51Entity(this);
		}

		/// <summary>Determines whether an other entity has the same identity as this entity (using only their primary keys)</summary>
		public override bool IsSame(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, null)) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var other = info as BillingCodesExceptions51Entity;
			if (object.ReferenceEquals(other, null)) return false;

			// Compare primary keys

			if (this.ObjectName != other.ObjectName) return false;
			if (this.BillingCode != other.BillingCode) return false;
			if (this.ObjectType != other.ObjectType) return false;

			return true;
		}

		/// <summary>Gets the computed hash code of this entity.</summary>
		public override int GetHashCode()
		{
			int hash = 0;

			// Compose hashcode with primary keys

			hash ^= this.ObjectName == null ? 0 : this.ObjectName.GetHashCode();
			hash ^= this.BillingCode == null ? 0 : this.BillingCode.GetHashCode();
			hash ^= this.ObjectType.GetHashCode();

			return hash;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.ObjectName)) { fieldIndex = 0; return false; }
			if (string.IsNullOrEmpty(this.BillingCode)) { fieldIndex = 1; return false; }
			fieldIndex = -1;
			return true;
		}

		/// <summary>
		/// Determines whether an other BillingCodesExceptions51Entity entity has the same values than this instance
		/// </summary>
		/// <param name="other">Other BillingCodesExceptions51Entity</param>
		/// <returns>True if all fields of both entities are equal</returns>
		public bool Equals(BillingCodesExceptions51Entity other)
		{
			return object.ReferenceEquals(other, this) || !object.ReferenceEquals(other, null) && this.ObjectName == other.ObjectName && this.BillingCode == other.BillingCode && this.ObjectType == other.ObjectType && this.IsAllowed == other.IsAllowed;
		}

		/// <summary>
		/// Determines whether an other entity has the same values than this BillingCodesExceptions51Entity instance
		/// </summary>
		/// <param name="info">Entity to compare with</param>
		/// <returns>True if the other entity is a BillingCodesExceptions51Entity and all the fields hold the same value</returns>
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as BillingCodesExceptions51Entity;
			return !object.ReferenceEquals(other, null) && this.Equals(other);
		}

		/// <summary>
		/// Determines whether an other object has the same values than this BillingCodesExceptions51Entity instance
		/// </summary>
		/// <param name="obj">Other object to compare with</param>
		/// <returns>True if the other object is a BillingCodesExceptions51Entity and all the fields hold the same value</returns>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var other = obj as BillingCodesExceptions51Entity;
			return !object.ReferenceEquals(other, null) && this.Equals(other);
		}

		/// <summary>
		/// Determines whether two BillingCodesExceptions51Entity entities have the same value
		/// </summary>
		/// <param name="a">First BillingCodesExceptions51Entity to compare (or null)</param>
		/// <param name="b">Second BillingCodesExceptions51Entity to comapre (or null)</param>
		/// <returns>True if both entities have the same values, of if both are null, otherwise false.</returns>
		public static bool operator ==(BillingCodesExceptions51Entity a, BillingCodesExceptions51Entity b) { return !object.ReferenceEquals(a, null) ? a.Equals(b) : object.ReferenceEquals(b, null); }

		/// <summary>
		/// Determines whether two BillingCodesExceptions51Entity entities have different values
		/// </summary>
		/// <param name="a">First BillingCodesExceptions51Entity to compare (or null)</param>
		/// <param name="b">Second BillingCodesExceptions51Entity to comapre (or null)</param>
		/// <returns>False if both entities have the same values or if both are null, otherwise true.</returns>
		public static bool operator !=(BillingCodesExceptions51Entity a, BillingCodesExceptions51Entity b) { return !object.ReferenceEquals(a, null) ? !a.Equals(b) : !object.ReferenceEquals(b, null); }

		#endregion

		#region Binary Serialization

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("BillingCodesExceptions", 4);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(4);
			writer.Write(this.ObjectName);
			writer.Write(this.BillingCode);
			writer.Write(this.ObjectType);
			writer.Write(this.IsAllowed);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.ObjectName = reader.ReadFieldString();
			this.BillingCode = reader.ReadFieldString();
			this.ObjectType = reader.ReadFieldInt();
			this.IsAllowed = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("BillingCodesExceptions", 4);
			writer.WriteField(BillingCodesExceptions51Type.AttributesDefinition[0].Name, this.ObjectName);
			writer.WriteField(BillingCodesExceptions51Type.AttributesDefinition[1].Name, this.BillingCode);
			writer.WriteField(BillingCodesExceptions51Type.AttributesDefinition[2].Name, this.ObjectType);
			writer.WriteField(BillingCodesExceptions51Type.AttributesDefinition[3].Name, this.IsAllowed);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 4; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;

				var attr = BillingCodesExceptions51Type.Instance[fieldName];
				if (attr == null)
					throw new InvalidOperationException("Unknown field '" + fieldName + "'");

				switch (attr.Index)
				{
					case 0:
						this.ObjectName = reader.ReadFieldString();
						break;
					case 1:
						this.BillingCode = reader.ReadFieldString();
						break;
					case 2:
						this.ObjectType = reader.ReadFieldInt();
						break;
					case 3:
						this.IsAllowed = reader.ReadFieldBoolean();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "BillingCodesExceptions:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		#region Tracking

		public override string GetTrackingId()
		{
			return this.ObjectName + ":" + this.BillingCode + ":" + this.ObjectType.ToString(CultureInfo.InvariantCulture);
		}

		#endregion

	}
}
