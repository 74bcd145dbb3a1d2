using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Data.Entities;
using System.Xml;
using System.Xml.Serialization;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Table/Type definition...

	/// <summary>
	/// Holds informations about Table [BillingCodes]
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class BillingCodes51Entity : TrackableEntityInfo, IEquatable<BillingCodes51Entity>, IBinarySerializable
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

		public BillingCodes51Entity()
		{
		}

		public BillingCodes51Entity(BillingCodes51Entity source)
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

		#region IEntityInfo Members

		public override IEntityType GetEntityType()
		{
			return BillingCodes51Type.Instance;
		}

		/// <summary>Returns the type of this entity</summary>
		[System.Xml.Serialization.XmlIgnore]
		public BillingCodes51Type EntityType => BillingCodes51Type.Instance;


		/// <summary>Return the name of the Entity.</summary>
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
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes51Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes51Type.AttributesDefinition[index].Type;
		}

		/// <summary>Return the value of a field using its name.</summary>
		public override object GetField(string field)
		{
			return this.GetField(BillingCodes51Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Return the value of a field using its index. This method returns the field untyped; consider using typed fields instead.</summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case BillingCodes51Type.AttributeIndices.ValueIndex:
					return this.Value;
				case BillingCodes51Type.AttributeIndices.LabelIndex:
					return this.Label;
				case BillingCodes51Type.AttributeIndices.IsDeletedIndex:
					return this.IsDeleted;
				case BillingCodes51Type.AttributeIndices.HasParentDeletedIndex:
					return this.HasParentDeleted;
				case BillingCodes51Type.AttributeIndices.IsSelectableIndex:
					return this.IsSelectable;
				case BillingCodes51Type.AttributeIndices.LeftIndex:
					return this.Left;
				case BillingCodes51Type.AttributeIndices.RightIndex:
					return this.Right;
				case BillingCodes51Type.AttributeIndices.DepthIndex:
					return this.Depth;
				case BillingCodes51Type.AttributeIndices.Reserved1Index:
					return this.Reserved1;
				case BillingCodes51Type.AttributeIndices.Reserved2Index:
					return this.Reserved2;
				case BillingCodes51Type.AttributeIndices.Reserved3Index:
					return this.Reserved3;
				case BillingCodes51Type.AttributeIndices.Reserved4Index:
					return this.Reserved4;
				case BillingCodes51Type.AttributeIndices.Reserved5Index:
					return this.Reserved5;
				case BillingCodes51Type.AttributeIndices.LoginCreationIndex:
					return this.LoginCreation;
				case BillingCodes51Type.AttributeIndices.DateCreationIndex:
					return this.DateCreation;
				case BillingCodes51Type.AttributeIndices.LoginLastUpdateIndex:
					return this.LoginLastUpdate;
				case BillingCodes51Type.AttributeIndices.DateLastUpdateIndex:
					return this.DateLastUpdate;
				case BillingCodes51Type.AttributeIndices.MovedFlagIndex:
					return this.MovedFlag;
				default:
					throw new InvalidOperationException("Internal error for BillingCodes51Entity.GetField("+index+")");
			}
		}

		/// <summary>Return the value of a field using its index, as formatted though the specific entity serializer</summary>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case BillingCodes51Type.AttributeIndices.ValueIndex:
				{
					return this.Value;
				}
				case BillingCodes51Type.AttributeIndices.LabelIndex:
				{
					return this.Label;
				}
				case BillingCodes51Type.AttributeIndices.IsDeletedIndex:
				{
					return XmlEntitySerializer.ToString(this.IsDeleted);
				}
				case BillingCodes51Type.AttributeIndices.HasParentDeletedIndex:
				{
					return XmlEntitySerializer.ToString(this.HasParentDeleted);
				}
				case BillingCodes51Type.AttributeIndices.IsSelectableIndex:
				{
					return XmlEntitySerializer.ToString(this.IsSelectable);
				}
				case BillingCodes51Type.AttributeIndices.LeftIndex:
				{
					return XmlEntitySerializer.ToString(this.Left);
				}
				case BillingCodes51Type.AttributeIndices.RightIndex:
				{
					return XmlEntitySerializer.ToString(this.Right);
				}
				case BillingCodes51Type.AttributeIndices.DepthIndex:
				{
					return XmlEntitySerializer.ToString(this.Depth);
				}
				case BillingCodes51Type.AttributeIndices.Reserved1Index:
				{
					return this.Reserved1;
				}
				case BillingCodes51Type.AttributeIndices.Reserved2Index:
				{
					return this.Reserved2;
				}
				case BillingCodes51Type.AttributeIndices.Reserved3Index:
				{
					return this.Reserved3;
				}
				case BillingCodes51Type.AttributeIndices.Reserved4Index:
				{
					return this.Reserved4;
				}
				case BillingCodes51Type.AttributeIndices.Reserved5Index:
				{
					return this.Reserved5;
				}
				case BillingCodes51Type.AttributeIndices.LoginCreationIndex:
				{
					return this.LoginCreation;
				}
				case BillingCodes51Type.AttributeIndices.DateCreationIndex:
				{
					return XmlEntitySerializer.ToString(this.DateCreation);
				}
				case BillingCodes51Type.AttributeIndices.LoginLastUpdateIndex:
				{
					return this.LoginLastUpdate;
				}
				case BillingCodes51Type.AttributeIndices.DateLastUpdateIndex:
				{
					return XmlEntitySerializer.ToString(this.DateLastUpdate);
				}
				case BillingCodes51Type.AttributeIndices.MovedFlagIndex:
				{
					return XmlEntitySerializer.ToString(this.MovedFlag);
				}
				default:
					throw new InvalidOperationException("Internal error for BillingCodes51Entity.GetField("+index+")");
			}
		}

		/// <summary>Changes the value of a field using its name. This method does not validate the value, and an invalid value will make this entity instance unusable.</summary>
		public override void SetField(string field, object value)
		{
			this.SetField(BillingCodes51Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Changes the value of a field using its index. This method does not validate the value, and an invalid value will make this entity instance unusable.</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			switch(index)
			{
				case BillingCodes51Type.AttributeIndices.ValueIndex:
					this.Value = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.LabelIndex:
					this.Label = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.IsDeletedIndex:
					this.IsDeleted = value != null && (bool)value;
					return;
				case BillingCodes51Type.AttributeIndices.HasParentDeletedIndex:
					this.HasParentDeleted = value != null && (bool)value;
					return;
				case BillingCodes51Type.AttributeIndices.IsSelectableIndex:
					this.IsSelectable = value != null && (bool)value;
					return;
				case BillingCodes51Type.AttributeIndices.LeftIndex:
					this.Left = value == null ? 0 : (int)value;
					return;
				case BillingCodes51Type.AttributeIndices.RightIndex:
					this.Right = value == null ? 0 : (int)value;
					return;
				case BillingCodes51Type.AttributeIndices.DepthIndex:
					this.Depth = value == null ? 0 : (int)value;
					return;
				case BillingCodes51Type.AttributeIndices.Reserved1Index:
					this.Reserved1 = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.Reserved2Index:
					this.Reserved2 = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.Reserved3Index:
					this.Reserved3 = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.Reserved4Index:
					this.Reserved4 = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.Reserved5Index:
					this.Reserved5 = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.LoginCreationIndex:
					this.LoginCreation = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.DateCreationIndex:
					this.DateCreation = value == null ? DateTime.MinValue : (DateTime)value;
					return;
				case BillingCodes51Type.AttributeIndices.LoginLastUpdateIndex:
					this.LoginLastUpdate = (string)value;
					return;
				case BillingCodes51Type.AttributeIndices.DateLastUpdateIndex:
					this.DateLastUpdate = (DateTime?)value;
					return;
				case BillingCodes51Type.AttributeIndices.MovedFlagIndex:
					this.MovedFlag = (Int32?)value;
					return;
				default:
					throw new InvalidOperationException("Internal error for BillingCodes51Entity.GetField("+index+")");
			}
		}

		/// <summary>Changes the value of a field using its index and a string. This method uses the specific entity serializer to convert the string into the value of the field</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity BillingCodes");
			if (value == null)
			{
				// Null string means null value => use the same logic
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case BillingCodes51Type.AttributeIndices.ValueIndex:
				{
					this.Value = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.LabelIndex:
				{
					this.Label = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.IsDeletedIndex:
				{
					this.IsDeleted = XmlEntitySerializer.ToBool(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.HasParentDeletedIndex:
				{
					this.HasParentDeleted = XmlEntitySerializer.ToBool(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.IsSelectableIndex:
				{
					this.IsSelectable = XmlEntitySerializer.ToBool(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.LeftIndex:
				{
					this.Left = XmlEntitySerializer.ToInt(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.RightIndex:
				{
					this.Right = XmlEntitySerializer.ToInt(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.DepthIndex:
				{
					this.Depth = XmlEntitySerializer.ToInt(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.Reserved1Index:
				{
					this.Reserved1 = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.Reserved2Index:
				{
					this.Reserved2 = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.Reserved3Index:
				{
					this.Reserved3 = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.Reserved4Index:
				{
					this.Reserved4 = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.Reserved5Index:
				{
					this.Reserved5 = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.LoginCreationIndex:
				{
					this.LoginCreation = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.DateCreationIndex:
				{
					this.DateCreation = XmlEntitySerializer.ToDateTime(value)!;
					break;
				}
				case BillingCodes51Type.AttributeIndices.LoginLastUpdateIndex:
				{
					this.LoginLastUpdate = value;
					break;
				}
				case BillingCodes51Type.AttributeIndices.DateLastUpdateIndex:
				{
					this.DateLastUpdate = XmlEntitySerializer.ToDateTimeNullable(value);
					break;
				}
				case BillingCodes51Type.AttributeIndices.MovedFlagIndex:
				{
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				default:
					throw new InvalidOperationException("Internal error for BillingCodes51Entity.SetFieldFromString("+index+")");
			}
		}

		/// <summary>Creates a deep clone of this entity (that can be the dangerous owner of its data)</summary>
		public override IEntityInfo Copy()
		{
			return new BillingCodes51Entity(this);
		}

		public BillingCodes51Entity Duplicate()
		{
			return new BillingCodes51Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (ReferenceEquals(this, info)) return true;
			if (info is not BillingCodes51Entity other) return false;

			return Value == other.Value;
		}

		public override int GetHashCode()
		{
			return Value != null ? Value.GetHashCode() : 0;
		}

		/// <summary>Check if all non-nullable fields are indeed not null</summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.Value))
			{
				fieldIndex = BillingCodes51Type.AttributeIndices.ValueIndex;
				return false;
			}
			if (this.Label == null)
			{
				fieldIndex = BillingCodes51Type.AttributeIndices.LabelIndex;
				return false;
			}
			if (this.LoginCreation == null)
			{
				fieldIndex = BillingCodes51Type.AttributeIndices.LoginCreationIndex;
				return false;
			}
			if (this.DateCreation == DateTime.MinValue)
			{
				fieldIndex = BillingCodes51Type.AttributeIndices.DateCreationIndex;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(BillingCodes51Entity other)
		{
			if (!ReferenceEquals(other, this))
			{
				if (ReferenceEquals(other, null)
					|| this.Value != other.Value
					|| this.Label != other.Label
					|| this.IsDeleted != other.IsDeleted
					|| this.HasParentDeleted != other.HasParentDeleted
					|| this.IsSelectable != other.IsSelectable
					|| this.Left != other.Left
					|| this.Right != other.Right
					|| this.Depth != other.Depth
					|| this.Reserved1 != other.Reserved1
					|| this.Reserved2 != other.Reserved2
					|| this.Reserved3 != other.Reserved3
					|| this.Reserved4 != other.Reserved4
					|| this.Reserved5 != other.Reserved5
					|| this.LoginCreation != other.LoginCreation
					|| this.DateCreation != other.DateCreation
					|| this.LoginLastUpdate != other.LoginLastUpdate
					|| this.DateLastUpdate != other.DateLastUpdate
					|| this.MovedFlag != other.MovedFlag)
					return false;
			}
			return true;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this))
				return true;
			if (info is not BillingCodes51Entity other)
				return false;
			return Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this))
				return true;
			if (obj is not BillingCodes51Entity other)
				return false;
			return Equals(other);
		}

		public static bool operator ==(BillingCodes51Entity a, BillingCodes51Entity b)
		{
			if (a is not null)
				return a.Equals(b);
			return ReferenceEquals(b, null);
		}

		public static bool operator !=(BillingCodes51Entity a, BillingCodes51Entity b)
		{
			if (a is not null)
				return !a.Equals(b);
			return !ReferenceEquals(b, null);
		}

		#endregion

		#region Binary Serialization...

		// Implementation of IBinarySerializable

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.FastCompact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var modeUsed = reader.OpenEntity("BillingCodes", 18);
			if (modeUsed == BinarySerializationMode.FastCompact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		/// <summary>Fast and compact serialization (no tags, no support for polymorphism or schema updates)</summary>
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{

			writer.BeginEntity(18);

			/*0*/ writer.Write(this.Value);
			/*1*/ writer.Write(this.Label);
			/*2*/ writer.Write(this.IsDeleted);
			/*3*/ writer.Write(this.HasParentDeleted);
			/*4*/ writer.Write(this.IsSelectable);
			/*5*/ writer.Write(this.Left);
			/*6*/ writer.Write(this.Right);
			/*7*/ writer.Write(this.Depth);
			/*8*/ writer.Write(this.Reserved1);
			/*9*/ writer.Write(this.Reserved2);
			/*10*/ writer.Write(this.Reserved3);
			/*11*/ writer.Write(this.Reserved4);
			/*12*/ writer.Write(this.Reserved5);
			/*13*/ writer.Write(this.LoginCreation);
			/*14*/ writer.Write(this.DateCreation);
			/*15*/ writer.Write(this.LoginLastUpdate);
			/*16*/ writer.Write(this.DateLastUpdate);
			/*17*/ writer.Write(this.MovedFlag);

			writer.EndEntity();
		}

		/// <summary>Fast and compact serialization (no tags, no support for polymorphism or schema updates)</summary>
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			/*0*/ this.Value = reader.ReadFieldString();
			/*1*/ this.Label = reader.ReadFieldString()!;
			/*2*/ this.IsDeleted = reader.ReadFieldBoolean();
			/*3*/ this.HasParentDeleted = reader.ReadFieldBoolean();
			/*4*/ this.IsSelectable = reader.ReadFieldBoolean();
			/*5*/ this.Left = reader.ReadFieldInt();
			/*6*/ this.Right = reader.ReadFieldInt();
			/*7*/ this.Depth = reader.ReadFieldInt();
			/*8*/ this.Reserved1 = reader.ReadFieldString();
			/*9*/ this.Reserved2 = reader.ReadFieldString();
			/*10*/ this.Reserved3 = reader.ReadFieldString();
			/*11*/ this.Reserved4 = reader.ReadFieldString();
			/*12*/ this.Reserved5 = reader.ReadFieldString();
			/*13*/ this.LoginCreation = reader.ReadFieldString()!;
			/*14*/ this.DateCreation = reader.ReadFieldDateTime()!;
			/*15*/ this.LoginLastUpdate = reader.ReadFieldString();
			/*16*/ this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
			/*17*/ this.MovedFlag = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		/// <summary>Tagged serialization (support for polymorphism and schema updates)</summary>
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("BillingCodes", 18);

			writer.WriteField(BillingCodes51Type.AttributesDefinition[0].Name, this.Value);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[1].Name, this.Label);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[2].Name, this.IsDeleted);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[3].Name, this.HasParentDeleted);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[4].Name, this.IsSelectable);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[5].Name, this.Left);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[6].Name, this.Right);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[7].Name, this.Depth);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[8].Name, this.Reserved1);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[9].Name, this.Reserved2);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[10].Name, this.Reserved3);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[11].Name, this.Reserved4);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[12].Name, this.Reserved5);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[13].Name, this.LoginCreation);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[14].Name, this.DateCreation);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[15].Name, this.LoginLastUpdate);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[16].Name, this.DateLastUpdate);
			writer.WriteField(BillingCodes51Type.AttributesDefinition[17].Name, this.MovedFlag);

			writer.EndEntity();
		}

		/// <summary>Tagged serialization (support for polymorphism and schema updates)</summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i=0; i < 18; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) return;

				var attr = BillingCodes51Type.Instance[name];
				if (attr == null)
					throw new InvalidOperationException("Unknown field '" + name + "'");

				switch(attr.Index)
				{

					case BillingCodes51Type.AttributeIndices.ValueIndex:
						this.Value = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.LabelIndex:
						this.Label = reader.ReadFieldString()!;
						break;

					case BillingCodes51Type.AttributeIndices.IsDeletedIndex:
						this.IsDeleted = reader.ReadFieldBoolean();
						break;

					case BillingCodes51Type.AttributeIndices.HasParentDeletedIndex:
						this.HasParentDeleted = reader.ReadFieldBoolean();
						break;

					case BillingCodes51Type.AttributeIndices.IsSelectableIndex:
						this.IsSelectable = reader.ReadFieldBoolean();
						break;

					case BillingCodes51Type.AttributeIndices.LeftIndex:
						this.Left = reader.ReadFieldInt();
						break;

					case BillingCodes51Type.AttributeIndices.RightIndex:
						this.Right = reader.ReadFieldInt();
						break;

					case BillingCodes51Type.AttributeIndices.DepthIndex:
						this.Depth = reader.ReadFieldInt();
						break;

					case BillingCodes51Type.AttributeIndices.Reserved1Index:
						this.Reserved1 = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.Reserved2Index:
						this.Reserved2 = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.Reserved3Index:
						this.Reserved3 = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.Reserved4Index:
						this.Reserved4 = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.Reserved5Index:
						this.Reserved5 = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.LoginCreationIndex:
						this.LoginCreation = reader.ReadFieldString()!;
						break;

					case BillingCodes51Type.AttributeIndices.DateCreationIndex:
						this.DateCreation = reader.ReadFieldDateTime()!;
						break;

					case BillingCodes51Type.AttributeIndices.LoginLastUpdateIndex:
						this.LoginLastUpdate = reader.ReadFieldString();
						break;

					case BillingCodes51Type.AttributeIndices.DateLastUpdateIndex:
						this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
						break;

					case BillingCodes51Type.AttributeIndices.MovedFlagIndex:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;

					default:
						throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion

		/// <summary>Returns a string representation of this object, for debugging purpose</summary>
		public override string ToString()
		{
			return "BillingCodes:H#" + this.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return Value;
		}
	}

	#endregion
}
#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
