#pragma warning disable 1591 // 1591 warnings on missing doc comments
// ReSharper disable RedundantNameQualifier

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.CodeDom.Compiler;
	using Renvolia.Diagnostics.Contracts;

	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	[Serializable]
	public sealed partial class Member54Entity : TrackableEntityInfo, IEquatable<Member54Entity>, IBinarySerializable
	{
		public long DocId = -1;
		public long RoleId = -1;

		public Member54Entity()
		{ // constructor
		}
		public Member54Entity(Member54Entity source)
		{	// initialize from an existing copy
			Contract.NotNull(source, "source");

			this.DocId = source.DocId;
			this.RoleId = source.RoleId;
		}

		public override IEntityType GetEntityType()
		{
			return Members54Type.Instance;
		}

		[XmlIgnore]
		public Members54Type EntityType
		{
			get { return Members54Type.Instance; }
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
		  return Members54Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
		  return Members54Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
		  return this.GetField(Members54Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
		  switch (index)
		  {
			  case 0:
				  return this.DocId;
			  case 1:
				  return this.RoleId;
			default:
				throw new InvalidOperationException("Internal error for Member54Entity.GetField(" + index + ")");
		  }
		}

		public override string GetFieldAsString(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
		  switch (index)
		  {
			  case 0:
				  return this.DocId == -1 ? null : this.DocId.ToString(CultureInfo.InvariantCulture);
			  case 1:
				  return this.RoleId == -1 ? null : this.RoleId.ToString(CultureInfo.InvariantCulture);
			default:
				throw new InvalidOperationException("Internal error for Member54Entity.GetField(" + index + ")");
		  }
		}

		public override void SetField(string field, object value)
		{
		  this.SetField(Members54Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
		  switch (index)
		  {
			  case 0:
				  this.DocId = value == null ? 0 : (long)value;
				  break;
			  case 1:
				  this.RoleId = value == null ? 0 : (long)value;
				  break;
			default:
				throw new InvalidOperationException("Internal error for Member54Entity.GetField(" + index + ")");
		  }
		}

		public override void SetFieldFromString(int index, string value)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member");
		  if (value == null)
		  {
			  this.SetField(index, null);
			  return;
		  }

		  switch (index)
		  {
			  case 0:
				  this.DocId = XmlEntitySerializer.ToLong(value);
				  break;
			  case 1:
				  this.RoleId = XmlEntitySerializer.ToLong(value);
				  break;
			default:
				throw new InvalidOperationException("Internal error for Member54Entity.SetFieldFromString(" + index + ")");
		  }
		}

		public override IEntityInfo Copy()
		{
			return new Member54Entity(this);
		}

		public Member54Entity Duplicate()
		{
			return new Member54Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			return Equals(info);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 0;
				hash ^= this.DocId.GetHashCode();
				hash ^= this.RoleId.GetHashCode();
				return hash;
			}
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
		  if (this.DocId == 0) { fieldIndex = 0; return false; }
		  if (this.RoleId == 0) { fieldIndex = 1; return false; }

			fieldIndex = -1; 
			return true;
		}

		public bool Equals(Member54Entity other)
		{
			return object.ReferenceEquals(other, this) || (object)other != null
				&& this.DocId == other.DocId
				&& this.RoleId == other.RoleId
				;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as Member54Entity;
			return (object)other != null && this.Equals(other);
		}

		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(obj, this) || (obj is Member54Entity) && this.Equals(obj as Member54Entity);
		}

		public static bool operator ==(Member54Entity a, Member54Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Member54Entity a, Member54Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");

			if (mode == BinarySerializationMode.Compact)
				this.SerializeToCompactBinary(writer);
			else
				this.SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");

			var mode = reader.OpenEntity("Member", 2);
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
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
		  writer.WriteField(Members54Type.AttributesDefinition[0].Name, this.DocId);
		  writer.WriteField(Members54Type.AttributesDefinition[1].Name, this.RoleId);
		  writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
		  for (int i = 0; i < 2; i++)
		  {
		    var fieldName = reader.ReadNextFieldName();
		    if (fieldName == null) return;
		    var attribute = Members54Type.Instance[fieldName];
		    if (attribute == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");

		    switch (attribute.Index)
			  {
			  case 0:
				  this.DocId = reader.ReadFieldLong();
				  break;
			  case 1:
				  this.RoleId = reader.ReadFieldLong();
				  break;
			    default:
				    throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
		    }
		  }
		  reader.CloseEntity();
		}

		public override string ToString()
		{ // H# = Hash Code
		  return "Member:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
		  return this.DocId.ToString()+":"+this.RoleId.ToString();
		}
	}
}
#pragma warning restore 1591
