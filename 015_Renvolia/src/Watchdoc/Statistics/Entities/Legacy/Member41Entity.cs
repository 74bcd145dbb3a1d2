#pragma warning disable 1591
namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.Xml.Serialization;
	using System.Globalization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	#region Class Member41Entity

	/// <summary>Entity Member, mapped on table Members, for Statistics 4.1</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Member41Entity : TrackableEntityInfo, IEquatable<Member41Entity>, IBinarySerializable
	{

		/// <summary>Document du membre/fonction</summary>
		public long DocId = -1;

		/// <summary>Identity/Role du membre/fonction</summary>
		public long RoleId = -1;

		/// <summary>Empty Constructor for Member</summary>
		public Member41Entity()
		{
		}

		/// <summary>Copy constructor for Member</summary>
		public Member41Entity(Member41Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.DocId = source.DocId;
			this.RoleId = source.RoleId;
		}

		/// <summary>Return the Member41Entity type</summary>
		public override IEntityType GetEntityType()
		{
			return Members41Type.Instance;
		}

		/// <summary>Return the Member41Entity type</summary>
		[XmlIgnore]
		public Members41Type EntityType
		{
			get { return Members41Type.Instance; }
		}

		/// <summary>Return the name of this Members</summary>
		public override string GetEntityName() { 
			return "Member";
		}

		/// <summary>Return number of fields for this table</summary>
		public override int GetFieldsCount() { 
			return 2;
		}

		/// <summary>Return the name of a field of this table</summary>
		public override string GetFieldName(int index) {
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			return Members41Type.AttributesDefinition[index].Name;
		}

		/// <summary>Return the type of a particular field</summary>
		public override Type GetFieldType(int index) { 
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			return Members41Type.AttributesDefinition[index].Type;
		}

		/// <summary>Return the value of a field using its name</summary>
		public override object GetField(string field) 
		{
			return GetField(Members41Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Return the value of a field using its index</summary>
		public override object GetField(int index) 
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			switch (index)
			{
			case 0:
				return DocId;
			case 1:
				return RoleId;
			default:
				throw new InvalidOperationException("Internal error for Member41Entity.GetField("+index+")");
			}
		}

		/// <summary>Return the value of a field using its index, converted to a string</summary>
		/// <remarks>Returns null if the value was not set</remarks>
		public override string GetFieldAsString(int index) 
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			switch (index)
			{
			case 0:
				if (DocId != -1)
					return DocId.ToString(CultureInfo.InvariantCulture);
				break;
			case 1:
				if (RoleId != -1)
					return RoleId.ToString(CultureInfo.InvariantCulture);
				break;
			default:
				throw new InvalidOperationException("Internal error for Member41Entity.GetField("+index+")");
			}
			// return entity default value as null string
			return null;
		}

		/// <summary>Set the value of a field using its name</summary>
		public override void SetField(string field, object value) 
		{
			SetField(Members41Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Set the value of a field using its index</summary>
		public override void SetField(int index, object value) 
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			switch (index)
			{
			case 0:
				DocId = value == null ? 0L : (long)value;
				break;
			case 1:
				RoleId = value == null ? 0L : (long)value;
				break;
			default:
				throw new InvalidOperationException("Internal error for Member41Entity.GetField("+index+")");
			}
		}

		/// <summary>Set the value of a field using its index, from its text representation</summary>
		/// <remarks>If the string is null, then the entity's default value is set</remarks>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 2) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 2 fields in entity Member");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
			case 0:
				DocId = XmlEntitySerializer.ToLong(value);
				break;
			case 1:
				RoleId = XmlEntitySerializer.ToLong(value);
				break;
			default:
				throw new InvalidOperationException("Internal error for Member41Entity.SetFieldFromString("+index+")");
			}
		}

		/// <summary>Return a copy of this instance</summary>
		public override IEntityInfo Copy()
		{
			return new Member41Entity(this);
		}

		/// <summary>Return a copy of this instance in a strongly-typed form</summary>
		public Member41Entity Duplicate()
		{
			return new Member41Entity(this);
		}

		/// <summary>Check if this instance has the same values that another instance</summary>
		public override Boolean IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}

		/// <summary>Get a Hashcar for this entity</summary>
		/// <returns>Hashcode for this instance</returns>
		public override Int32 GetHashCode()
		{
			Int32 hash = 0;
			hash ^= this.DocId.GetHashCode();
			hash ^= this.RoleId.GetHashCode();
			return hash;
		}

		/// <summary>Check which fields that have a not-null constraint is null</summary>
		/// <param name="fieldIndex">Index of first field that violates the not null constraint</param>
		/// <returns>True if all fields with a not-null constraint are set, false if at least one field is null</returns>
		protected override Boolean CheckNotNullConstraints(out Int32 fieldIndex)
		{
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

		#region IEquatable<T>

		/// <summary>Check if this instance has the same values that another instance</summary>
		public bool Equals(Member41Entity other)
		{
			return
				((object)other == (object)this) ||
				((object)other != null && this.DocId == other.DocId && this.RoleId == other.RoleId);
		}

		public override Boolean Equals(IEntityInfo info)
		{
			if ((object)info == (object)this) return true;
			var other = info as Member41Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(Object obj)
		{
			if (obj == (object)this) return true;
			var other = obj as Member41Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator ==(Member41Entity a, Member41Entity b)
		{
			if ((object)a != null) return a.Equals(b);
			return (object)b == null;
		}

		public static bool operator !=(Member41Entity a, Member41Entity b)
		{
			if ((object)a != null) return !a.Equals(b);
			return (object)b != null;
		}

		#endregion

		#region Serialisation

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

			BinarySerializationMode mode = reader.OpenEntity("Member", 2);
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
			writer.WriteField(Members41Type.AttributesDefinition[0].Name, this.DocId);
			writer.WriteField(Members41Type.AttributesDefinition[1].Name, this.RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 2; i++)
			{
				String fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;

				var attrDef = Members41Type.Instance[fieldName];
				if (attrDef == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");

				switch(attrDef.Index)
				{
				case 0:
					this.DocId = reader.ReadFieldLong();
					break;
				case 1:
					this.RoleId = reader.ReadFieldLong();
					break;
				default:
					throw new InvalidOperationException("Unknown field '" + attrDef.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion

		#region ToString

		/// <summary>Return the string representation of this instance</summary>
		public override String ToString()
		{
			return "Member:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		#endregion

		/// <summary>Return the TrackingId of this entity : a string containing the primary key values</summary>
		public override string GetTrackingId()
		{
			return this.DocId.ToString() + ":" + this.RoleId.ToString();
		}
	}

	#endregion

}
#pragma warning restore 1591
