using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	#region Entity Type...

	/// <summary>Type reference for the <see cref="BillingCodes60Entity">BillingCodes entity</see></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes60Type: EntityType<BillingCodes60Entity>
	{
		private BillingCodes60Type()
			: base("BillingCodes", "BillingCodes", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[18]
		{
			new EntityAttribute<string>(0, "Value", EntityAttributeProperties.PrimaryKey, 255),
			new EntityAttribute<string>(1, "Label", EntityAttributeProperties.None, 255),
			new EntityAttribute<bool>(2, "IsDeleted", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(3, "HasParentDeleted", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(4, "IsSelectable", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<int>(5, "Left", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<int>(6, "Right", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<int>(7, "Depth", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<string>(8, "Reserved1", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(9, "Reserved2", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(10, "Reserved3", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(11, "Reserved4", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(12, "Reserved5", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(13, "LoginCreation", EntityAttributeProperties.None, 255),
			new EntityAttribute<DateTime>(14, "DateCreation", EntityAttributeProperties.NotNull, 8),
			new EntityAttribute<string>(15, "LoginLastUpdate", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<DateTime?>(16, "DateLastUpdate", EntityAttributeProperties.NotNull | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<int?>(17, "MovedFlag", EntityAttributeProperties.NotNull | EntityAttributeProperties.Nullable, 4),
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Value { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition Label { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition IsDeleted { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition HasParentDeleted { get { return AttributesDefinition[3]; } }

			public IEntityAttributeDefinition IsSelectable { get { return AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Left { get { return AttributesDefinition[5]; } }

			public IEntityAttributeDefinition Right { get { return AttributesDefinition[6]; } }

			public IEntityAttributeDefinition Depth { get { return AttributesDefinition[7]; } }

			public IEntityAttributeDefinition Reserved1 { get { return AttributesDefinition[8]; } }

			public IEntityAttributeDefinition Reserved2 { get { return AttributesDefinition[9]; } }

			public IEntityAttributeDefinition Reserved3 { get { return AttributesDefinition[10]; } }

			public IEntityAttributeDefinition Reserved4 { get { return AttributesDefinition[11]; } }

			public IEntityAttributeDefinition Reserved5 { get { return AttributesDefinition[12]; } }

			public IEntityAttributeDefinition LoginCreation { get { return AttributesDefinition[13]; } }

			public IEntityAttributeDefinition DateCreation { get { return AttributesDefinition[14]; } }

			public IEntityAttributeDefinition LoginLastUpdate { get { return AttributesDefinition[15]; } }

			public IEntityAttributeDefinition DateLastUpdate { get { return AttributesDefinition[16]; } }

			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[17]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
		public static readonly BillingCodes60Type Instance = new BillingCodes60Type();
	}

	#endregion

	#region Entity Info...

	/// <summary>BillingCodes</summary>
	[Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes60Entity : TrackableEntityInfo, IEquatable<BillingCodes60Entity>, IBinarySerializable
	{
		public string Value;
		public string Label;
		public bool IsDeleted;
		public bool HasParentDeleted;
		public bool IsSelectable;
		public int Left;
		public int Right;
		public int Depth;
		public string Reserved1;
		public string Reserved2;
		public string Reserved3;
		public string Reserved4;
		public string Reserved5;
		public string LoginCreation;
		public DateTime DateCreation;
		public string LoginLastUpdate;
		public DateTime? DateLastUpdate;
		public int? MovedFlag;

		public BillingCodes60Entity()
		{
		}

		public BillingCodes60Entity(BillingCodes60Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.Value = source.Value;
			this.Label = source.Label;
			this.IsDeleted = source.IsDeleted;
			this.HasParentDeleted = source.HasParentDeleted;
			this.IsSelectable = source.IsSelectable;
			this.Left = source.Left;
			this.Right = source.Right;
			this.Depth = source.Depth;
			this.Reserved1 = source.Reserved1;
			this.Reserved2 = source.Reserved2;
			this.Reserved3 = source.Reserved3;
			this.Reserved4 = source.Reserved4;
			this.Reserved5 = source.Reserved5;
			this.LoginCreation = source.LoginCreation;
			this.DateCreation = source.DateCreation;
			this.LoginLastUpdate = source.LoginLastUpdate;
			this.DateLastUpdate = source.DateLastUpdate;
			this.MovedFlag = source.MovedFlag;
		}

		public override IEntityType GetEntityType()
		{
			return BillingCodes60Type.Instance;
		}

		[XmlIgnore]
		public BillingCodes60Type EntityType => BillingCodes60Type.Instance;

		public override string GetEntityName()
		{
			return "BillingCodes";
		}

		public override int GetFieldsCount()
		{
			return 18;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes60Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(BillingCodes60Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case 0:
					return this.Value;
				case 1:
					return this.Label;
				case 2:
					return this.IsDeleted;
				case 3:
					return this.HasParentDeleted;
				case 4:
					return this.IsSelectable;
				case 5:
					return this.Left;
				case 6:
					return this.Right;
				case 7:
					return this.Depth;
				case 8:
					return this.Reserved1;
				case 9:
					return this.Reserved2;
				case 10:
					return this.Reserved3;
				case 11:
					return this.Reserved4;
				case 12:
					return this.Reserved5;
				case 13:
					return this.LoginCreation;
				case 14:
					return this.DateCreation;
				case 15:
					return this.LoginLastUpdate;
				case 16:
					return this.DateLastUpdate;
				case 17:
					return this.MovedFlag;
				default:
					throw new InvalidOperationException("Internal error for BillingCodes60Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case 0:
					return this.Value;
				case 1:
					return this.Label;
				case 2:
					return XmlEntitySerializer.ToString(this.IsDeleted);
				case 3:
					return XmlEntitySerializer.ToString(this.HasParentDeleted);
				case 4:
					return XmlEntitySerializer.ToString(this.IsSelectable);
				case 5:
					return XmlEntitySerializer.ToString(this.Left);
				case 6:
					return XmlEntitySerializer.ToString(this.Right);
				case 7:
					return XmlEntitySerializer.ToString(this.Depth);
				case 8:
					return this.Reserved1;
				case 9:
					return this.Reserved2;
				case 10:
					return this.Reserved3;
				case 11:
					return this.Reserved4;
				case 12:
					return this.Reserved5;
				case 13:
					return this.LoginCreation;
				case 14:
					return XmlEntitySerializer.ToString(this.DateCreation);
				case 15:
					return this.LoginLastUpdate;
				case 16:
					return XmlEntitySerializer.ToString(this.DateLastUpdate);
				case 17:
					return XmlEntitySerializer.ToString(this.MovedFlag);
				default:
					throw new InvalidOperationException("Internal error for BillingCodes60Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(BillingCodes60Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case 0:
					this.Value = (string) value;
					break;
				case 1:
					this.Label = (string) value;
					break;
				case 2:
					this.IsDeleted = value != null && (bool) value;
					break;
				case 3:
					this.HasParentDeleted = value != null && (bool) value;
					break;
				case 4:
					this.IsSelectable = value != null && (bool) value;
					break;
				case 5:
					this.Left = value != null ? (int) value : 0;
					break;
				case 6:
					this.Right = value != null ? (int) value : 0;
					break;
				case 7:
					this.Depth = value != null ? (int) value : 0;
					break;
				case 8:
					this.Reserved1 = (string) value;
					break;
				case 9:
					this.Reserved2 = (string) value;
					break;
				case 10:
					this.Reserved3 = (string) value;
					break;
				case 11:
					this.Reserved4 = (string) value;
					break;
				case 12:
					this.Reserved5 = (string) value;
					break;
				case 13:
					this.LoginCreation = (string) value;
					break;
				case 14:
					this.DateCreation = value != null ? (DateTime) value : DateTime.MinValue;
					break;
				case 15:
					this.LoginLastUpdate = (string) value;
					break;
				case 16:
					this.DateLastUpdate = (DateTime?) value;
					break;
				case 17:
					this.MovedFlag = (int?) value;
					break;
				default:
					throw new InvalidOperationException("Internal error for BillingCodes60Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 18)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0:
					this.Value = value;
					return;
				case 1:
					this.Label = value;
					return;
				case 2:
					this.IsDeleted = XmlEntitySerializer.ToBool(value);
					return;
				case 3:
					this.HasParentDeleted = XmlEntitySerializer.ToBool(value);
					return;
				case 4:
					this.IsSelectable = XmlEntitySerializer.ToBool(value);
					return;
				case 5:
					this.Left = XmlEntitySerializer.ToInt(value);
					return;
				case 6:
					this.Right = XmlEntitySerializer.ToInt(value);
					return;
				case 7:
					this.Depth = XmlEntitySerializer.ToInt(value);
					return;
				case 8:
					this.Reserved1 = value;
					return;
				case 9:
					this.Reserved2 = value;
					return;
				case 10:
					this.Reserved3 = value;
					return;
				case 11:
					this.Reserved4 = value;
					return;
				case 12:
					this.Reserved5 = value;
					return;
				case 13:
					this.LoginCreation = value;
					return;
				case 14:
					this.DateCreation = XmlEntitySerializer.ToDateTime(value);
					return;
				case 15:
					this.LoginLastUpdate = value;
					return;
				case 16:
					this.DateLastUpdate = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				case 17:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					return;
				default:
					throw new InvalidOperationException("Internal error for BillingCodes60Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new BillingCodes60Entity(this);
		}

		public BillingCodes60Entity Duplicate()
		{
			return new BillingCodes60Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var obj = info as BillingCodes60Entity;
			if (object.ReferenceEquals(null, obj)) return false;
			return this.Value == obj.Value;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return this.Value == null ? 0 : this.Value.GetHashCode();
			}
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.Value))
			{
				fieldIndex = 0;
				return false;
			}
			if (this.Label == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.LoginCreation == null)
			{
				fieldIndex = 13;
				return false;
			}
			if (this.DateCreation == DateTime.MinValue)
			{
				fieldIndex = 14;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(BillingCodes60Entity other)
		{
			if (object.ReferenceEquals(other, this))
				return true;
			return !object.ReferenceEquals(null, other) && 
                 (this.Value == other.Value) &&
                 (this.Label == other.Label) &&
                 (this.IsDeleted == other.IsDeleted) &&
                 (this.HasParentDeleted == other.HasParentDeleted) &&
                 (this.IsSelectable == other.IsSelectable) &&
                 (this.Left == other.Left) &&
                 (this.Right == other.Right) &&
                 (this.Depth == other.Depth) &&
                 (this.Reserved1 == other.Reserved1) &&
                 (this.Reserved2 == other.Reserved2) &&
                 (this.Reserved3 == other.Reserved3) &&
                 (this.Reserved4 == other.Reserved4) &&
                 (this.Reserved5 == other.Reserved5) &&
                 (this.LoginCreation == other.LoginCreation) &&
                 (this.DateCreation == other.DateCreation) &&
                 (this.LoginLastUpdate == other.LoginLastUpdate) &&
                 (this.DateLastUpdate == other.DateLastUpdate || this.DateLastUpdate.HasValue && other.DateLastUpdate.HasValue && this.DateLastUpdate.GetValueOrDefault() == other.DateLastUpdate.GetValueOrDefault()) &&
                 (this.MovedFlag == other.MovedFlag || this.MovedFlag.HasValue && other.MovedFlag.HasValue && this.MovedFlag.GetValueOrDefault() == other.MovedFlag.GetValueOrDefault()) ;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var obj = info as BillingCodes60Entity;
			return !object.ReferenceEquals(null, obj) && Equals(obj);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var info = obj as BillingCodes60Entity;
			return !object.ReferenceEquals(null, info) && this.Equals(info);
		}

		public static bool operator ==(BillingCodes60Entity a, BillingCodes60Entity b)
		{
			return !object.ReferenceEquals(a, null) ? a.Equals(b) : object.ReferenceEquals(b, null);
		}

		public static bool operator !=(BillingCodes60Entity a, BillingCodes60Entity b)
		{
			return !object.ReferenceEquals(a, null) ? !a.Equals(b) : !object.ReferenceEquals(b, null);
		}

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
			var mode = reader.OpenEntity("BillingCodes", 18);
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
			writer.BeginEntity(18);
			writer.Write(this.Value);
			writer.Write(this.Label);
			writer.Write(this.IsDeleted);
			writer.Write(this.HasParentDeleted);
			writer.Write(this.IsSelectable);
			writer.Write(this.Left);
			writer.Write(this.Right);
			writer.Write(this.Depth);
			writer.Write(this.Reserved1);
			writer.Write(this.Reserved2);
			writer.Write(this.Reserved3);
			writer.Write(this.Reserved4);
			writer.Write(this.Reserved5);
			writer.Write(this.LoginCreation);
			writer.Write(this.DateCreation);
			writer.Write(this.LoginLastUpdate);
			writer.Write(this.DateLastUpdate);
			writer.Write(this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Value = reader.ReadFieldString();
			this.Label = reader.ReadFieldString();
			this.IsDeleted = reader.ReadFieldBoolean();
			this.HasParentDeleted = reader.ReadFieldBoolean();
			this.IsSelectable = reader.ReadFieldBoolean();
			this.Left = reader.ReadFieldInt();
			this.Right = reader.ReadFieldInt();
			this.Depth = reader.ReadFieldInt();
			this.Reserved1 = reader.ReadFieldString();
			this.Reserved2 = reader.ReadFieldString();
			this.Reserved3 = reader.ReadFieldString();
			this.Reserved4 = reader.ReadFieldString();
			this.Reserved5 = reader.ReadFieldString();
			this.LoginCreation = reader.ReadFieldString();
			this.DateCreation = reader.ReadFieldDateTime();
			this.LoginLastUpdate = reader.ReadFieldString();
			this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
			this.MovedFlag = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("BillingCodes", 18);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[0].Name, this.Value);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[1].Name, this.Label);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[2].Name, this.IsDeleted);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[3].Name, this.HasParentDeleted);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[4].Name, this.IsSelectable);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[5].Name, this.Left);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[6].Name, this.Right);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[7].Name, this.Depth);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[8].Name, this.Reserved1);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[9].Name, this.Reserved2);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[10].Name, this.Reserved3);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[11].Name, this.Reserved4);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[12].Name, this.Reserved5);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[13].Name, this.LoginCreation);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[14].Name, this.DateCreation);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[15].Name, this.LoginLastUpdate);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[16].Name, this.DateLastUpdate);
			writer.WriteField(BillingCodes60Type.AttributesDefinition[17].Name, this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i=0;i<18; i++)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				var attrDef = BillingCodes60Type.Instance[fieldName];
				if (attrDef == null)
					throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch(attrDef.Index)
				{
					case 0:
						this.Value = reader.ReadFieldString();
						break;
					case 1:
						this.Label = reader.ReadFieldString();
						break;
					case 2:
						this.IsDeleted = reader.ReadFieldBoolean();
						break;
					case 3:
						this.HasParentDeleted = reader.ReadFieldBoolean();
						break;
					case 4:
						this.IsSelectable = reader.ReadFieldBoolean();
						break;
					case 5:
						this.Left = reader.ReadFieldInt();
						break;
					case 6:
						this.Right = reader.ReadFieldInt();
						break;
					case 7:
						this.Depth = reader.ReadFieldInt();
						break;
					case 8:
						this.Reserved1 = reader.ReadFieldString();
						break;
					case 9:
						this.Reserved2 = reader.ReadFieldString();
						break;
					case 10:
						this.Reserved3 = reader.ReadFieldString();
						break;
					case 11:
						this.Reserved4 = reader.ReadFieldString();
						break;
					case 12:
						this.Reserved5 = reader.ReadFieldString();
						break;
					case 13:
						this.LoginCreation = reader.ReadFieldString();
						break;
					case 14:
						this.DateCreation = reader.ReadFieldDateTime();
						break;
					case 15:
						this.LoginLastUpdate = reader.ReadFieldString();
						break;
					case 16:
						this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
						break;
					case 17:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attrDef.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		public override string ToString()
		{
			unchecked
			{
				return "BillingCodes:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
			}
		}

		public override string GetTrackingId()
		{
			return this.Value;
		}
	}

	#endregion
}
