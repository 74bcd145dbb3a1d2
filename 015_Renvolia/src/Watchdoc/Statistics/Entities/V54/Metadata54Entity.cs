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
	public sealed partial class Metadata54Entity : TrackableEntityInfo, IEquatable<Metadata54Entity>, IBinarySerializable
	{
		public string Id;
		public string Value;

		public Metadata54Entity()
		{ // constructor
		}
		public Metadata54Entity(Metadata54Entity source)
		{	// initialize from an existing copy
			Contract.NotNull(source, "source");

			this.Id = source.Id;
			this.Value = source.Value;
		}

		public override IEntityType GetEntityType()
		{
			return Metadata54Type.Instance;
		}

		[XmlIgnore]
		public Metadata54Type EntityType
		{
			get { return Metadata54Type.Instance; }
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
		  return Metadata54Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
		  return Metadata54Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
		  return this.GetField(Metadata54Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
		  switch (index)
		  {
			  case 0:
				  return this.Id;
			  case 1:
				  return this.Value;
			default:
				throw new InvalidOperationException("Internal error for Metadata54Entity.GetField(" + index + ")");
		  }
		}

		public override string GetFieldAsString(int index)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
		  switch (index)
		  {
			  case 0:
				  return	this.Id;
			  case 1:
				  return	this.Value;
			default:
				throw new InvalidOperationException("Internal error for Metadata54Entity.GetField(" + index + ")");
		  }
		}

		public override void SetField(string field, object value)
		{
		  this.SetField(Metadata54Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
		  switch (index)
		  {
			  case 0:
				  this.Id = (string)value;
				  break;
			  case 1:
				  this.Value = (string)value;
				  break;
			default:
				throw new InvalidOperationException("Internal error for Metadata54Entity.GetField(" + index + ")");
		  }
		}

		public override void SetFieldFromString(int index, string value)
		{
		  if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Metadata");
		  if (value == null)
		  {
			  this.SetField(index, null);
			  return;
		  }

		  switch (index)
		  {
			  case 0:
				  this.Id = value;
				  break;
			  case 1:
				  this.Value = value;
				  break;
			default:
				throw new InvalidOperationException("Internal error for Metadata54Entity.SetFieldFromString(" + index + ")");
		  }
		}

		public override IEntityInfo Copy()
		{
			return new Metadata54Entity(this);
		}

		public Metadata54Entity Duplicate()
		{
			return new Metadata54Entity(this);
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
				hash ^= this.Id == null ? 0 : this.Id.GetHashCode();
				hash ^= this.Value == null ? 0 : this.Value.GetHashCode();
				return hash;
			}
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
      if (this.Id == null) { fieldIndex = 0; return false; }

			fieldIndex = -1; 
			return true;
		}

		public bool Equals(Metadata54Entity other)
		{
			return object.ReferenceEquals(other, this) || (object)other != null
				&& this.Id == other.Id
				&& this.Value == other.Value
				;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as Metadata54Entity;
			return (object)other != null && this.Equals(other);
		}

		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(obj, this) || (obj is Metadata54Entity) && this.Equals(obj as Metadata54Entity);
		}

		public static bool operator ==(Metadata54Entity a, Metadata54Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Metadata54Entity a, Metadata54Entity b)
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

			var mode = reader.OpenEntity("Metadata", 2);
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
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
		  writer.WriteField(Metadata54Type.AttributesDefinition[0].Name, this.Id);
		  writer.WriteField(Metadata54Type.AttributesDefinition[1].Name, this.Value);
		  writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
		  for (int i = 0; i < 2; i++)
		  {
		    var fieldName = reader.ReadNextFieldName();
		    if (fieldName == null) return;
		    var attribute = Metadata54Type.Instance[fieldName];
		    if (attribute == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");

		    switch (attribute.Index)
			  {
			  case 0:
				  this.Id = reader.ReadFieldString();
				  break;
			  case 1:
				  this.Value = reader.ReadFieldString();
				  break;
			    default:
				    throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
		    }
		  }
		  reader.CloseEntity();
		}

		public override string ToString()
		{ // H# = Hash Code
		  return "Metadata:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
		  return this.Id+":"+this.Value;
		}
	}
}
#pragma warning restore 1591
