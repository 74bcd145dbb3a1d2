namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;
	using System.Drawing.Design;
	using System.Globalization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>The MFP Counter entity</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class MfpCounter60Entity : TrackableEntityInfo, IEquatable<MfpCounter60Entity>, IBinarySerializable
	{

		#region Private Members...

		/// <summary>User name</summary>
		public String User;
		/// <summary>ID of the queue</summary>
		public String QueueId;
		/// <summary>Value of the system counter</summary>
		public Int64 Cookie;
		/// <summary>Last time the counters were checked</summary>
		public DateTime LaskCheck;
		/// <summary>First counter</summary>
		public Int32 Counter1;
		/// <summary>Second counter</summary>
		public Int32 Counter2;
		/// <summary>Third counter</summary>
		public Int32 Counter3;
		/// <summary>Fourth counter</summary>
		public Int32 Counter4;
		/// <summary>Fifth counter</summary>
		public Int32 Counter5;
		/// <summary>Sixth counter</summary>
		public Int32 Counter6;
		/// <summary>Seventh counter</summary>
		public Int32 Counter7;
		/// <summary>Eigth counter</summary>
		public Int32 Counter8;
		/// <summary>Ninth counter</summary>
		public Int32 Counter9;
		/// <summary>Tenth counter</summary>
		public Int32 CounterA;
		#endregion

		#region Constructors...

		/// <summary>Default Constructor</summary>
		public MfpCounter60Entity() { }

		/// <summary>Copy constructor</summary>
		/// <param name="source">Source entity info</param>
		public MfpCounter60Entity(MfpCounter60Entity source)
		{
			// Strings are immutable, so sharing them keeps the copy independent. Every other field
			// is a value type and is copied outright.
			Contract.NotNull(source, "source");
			this.User = source.User;
			this.QueueId = source.QueueId;
			this.Cookie = source.Cookie;
			this.LaskCheck = source.LaskCheck;
			this.Counter1 = source.Counter1;
			this.Counter2 = source.Counter2;
			this.Counter3 = source.Counter3;
			this.Counter4 = source.Counter4;
			this.Counter5 = source.Counter5;
			this.Counter6 = source.Counter6;
			this.Counter7 = source.Counter7;
			this.Counter8 = source.Counter8;
			this.Counter9 = source.Counter9;
			this.CounterA = source.CounterA;
		}

		#endregion

		#region EntityInfo Members...

		/// <summary>Gets the IEntityType related to this entity</summary>
		/// <returns>IEntityType for this entity</returns>
		/// <example>return MfpCounters60Type.Instance;</example>
		public override IEntityType GetEntityType()
		{
			return MfpCounters60Type.Instance; 
		}

		/// <summary>Gets the MfpCounters60Type related to this entity</summary>
		[XmlIgnore]
		public MfpCounters60Type EntityType
		{
			get { return MfpCounters60Type.Instance; }
		}

		/// <summary>Gets entity name, as typed in XML schema</summary>
		/// <returns>MfpCounter</returns>
		/// <example>return "MfpCounter";</example>
		public override string GetEntityName()
		{
			return "MfpCounter"; 
		}

		/// <summary>Gets the number of fields in this entity</summary>
		public override int GetFieldsCount()
		{
			// The literal 14 is repeated in every index check, in the binary writers and in
			// OpenEntity. It must stay equal to the length of
			// MfpCounters60Type.AttributesDefinition.
			return 14; 
		}

		/// <summary>Gets the name of a field by index</summary>
		/// <param name="index">index of the field to get</param>
		/// <returns>Name of the #index field</returns>
		/// <exception cref="ArgumentOutOfRangeException">If index is either less than 0, or greater or equal to the total number of fields in this entity.</exception>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters60Type.AttributesDefinition[index].Name;
		}

		/// <summary>Gets the type of a field, by index.</summary>
		/// <param name="index">index of the field</param>
		/// <returns>Type of content of the #index field</returns>
		/// <exception cref="ArgumentOutOfRangeException">If index is either less than 0, or greater or equal to the total number of fields in this entity.</exception>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters60Type.AttributesDefinition[index].Type;
		}

		/// <summary>Gets the value of a field, by its name.</summary>
		/// <param name="field">ame of the field to get</param>
		/// <returns>Content of the field.field</returns>
		public override object GetField(string field)
		{
			// The name is resolved to an index by MfpCounters60Type. The range check in
			// GetField(int) then applies to whatever index comes back.
			return this.GetField(MfpCounters60Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Gets the value of a field, by its index</summary>
		/// <param name="index">index of the field to get</param>
		/// <returns>Content of the #index field</returns>
		/// <exception cref="ArgumentOutOfRangeException">If index is either less than 0, or greater or equal to the total number of fields in this entity.</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			// The case numbers follow the AttributesDefinition order used by GetFieldName and
			// GetFieldType. Index 2 is Cookie and index 3 is LaskCheck.
			switch (index)
			{
				case 0:
					return this.User; 
				case 1:
					return this.QueueId; 
				case 2:
					return this.Cookie; 
				case 3:
					return this.LaskCheck; 
				case 4:
					return this.Counter1; 
				case 5:
					return this.Counter2; 
				case 6:
					return this.Counter3; 
				case 7:
					return this.Counter4; 
				case 8:
					return this.Counter5; 
				case 9:
					return this.Counter6; 
				case 10:
					return this.Counter7; 
				case 11:
					return this.Counter8; 
				case 12:
					return this.Counter9; 
				case 13:
					return this.CounterA; 
				default:
					throw new InvalidOperationException("Internal error for MfpCounter60Entity.GetField(" + index.ToString() + ")");
			}
		}

		/// <summary>Gets the value of a fields as a string, by its index.</summary>
		/// <param name="index">index of the field</param>
		/// <returns>Value of the field, formatted as a string</returns>
		/// <remarks>This is mostly for debugging</remarks>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			switch (index)
			{
				case 0:
					// Strings are returned as stored and may be null. The other fields use the
					// same formatting XmlEntitySerializer applies when writing XML.
					return this.User; 
				case 1:
					return this.QueueId; 
				case 2:
					return XmlEntitySerializer.ToString(this.Cookie); 
				case 3:
					return XmlEntitySerializer.ToString(this.LaskCheck); 
				case 4:
					return XmlEntitySerializer.ToString(this.Counter1); 
				case 5:
					return XmlEntitySerializer.ToString(this.Counter2); 
				case 6:
					return XmlEntitySerializer.ToString(this.Counter3); 
				case 7:
					return XmlEntitySerializer.ToString(this.Counter4); 
				case 8:
					return XmlEntitySerializer.ToString(this.Counter5); 
				case 9:
					return XmlEntitySerializer.ToString(this.Counter6); 
				case 10:
					return XmlEntitySerializer.ToString(this.Counter7); 
				case 11:
					return XmlEntitySerializer.ToString(this.Counter8); 
				case 12:
					return XmlEntitySerializer.ToString(this.Counter9); 
				case 13:
					return XmlEntitySerializer.ToString(this.CounterA); 
				default:
					throw new InvalidOperationException("Internal error for MfpCounter60Entity.GetField(" + index.ToString() + ")");
			}
		}

		/// <summary>Sets the value of a field, by its name.</summary>
		/// <param name="field">ame of the field to set</param>
		/// <param name="value">New value for the field (can be null to clear the value)</param>
		public override void SetField(string field, object value)
		{
			// The name is resolved to an index by MfpCounters60Type. The range check in
			// SetField(int, object) then applies to whatever index comes back.
			this.SetField(MfpCounters60Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of a field, by its index</summary>
		/// <param name="index">index of the field to set</param>
		/// <param name="value">New value for the #index field</param>
		/// <exception cref="ArgumentOutOfRangeException">If index is either less than 0, or greater or equal to the total number of fields in this entity.</exception>
		/// <exception cref="ArgumentNullException">If the field cannot accepts a null value.</exception>
		/// <exception cref="ArgumentException">If the value does not match the type of the field.</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			switch (index)
			{
				case 0:
					this.User = (String)value; 
					break; 
				case 1:
					this.QueueId = (String)value; 
					break; 
				case 2:
					// Null resets value-type fields to 0, 0L or DateTime.MinValue. A non-null
					// value must be boxed as the exact field type: a boxed Int32 passed for Cookie
					// fails the unboxing cast.
					this.Cookie = value == null ? 0L : (Int64)value; 
					break; 
				case 3:
					// MinValue is the stored form of "no value". CheckNotNullConstraints rejects
					// it, so a null set here leaves the entity invalid until LaskCheck is set
					// again.
					this.LaskCheck = value == null ? DateTime.MinValue : (DateTime)value; 
					break; 
				case 4:
					this.Counter1 = value == null ? 0 : (Int32)value; 
					break; 
				case 5:
					this.Counter2 = value == null ? 0 : (Int32)value; 
					break; 
				case 6:
					this.Counter3 = value == null ? 0 : (Int32)value; 
					break; 
				case 7:
					this.Counter4 = value == null ? 0 : (Int32)value; 
					break; 
				case 8:
					this.Counter5 = value == null ? 0 : (Int32)value; 
					break; 
				case 9:
					this.Counter6 = value == null ? 0 : (Int32)value; 
					break; 
				case 10:
					this.Counter7 = value == null ? 0 : (Int32)value; 
					break; 
				case 11:
					this.Counter8 = value == null ? 0 : (Int32)value; 
					break; 
				case 12:
					this.Counter9 = value == null ? 0 : (Int32)value; 
					break; 
				case 13:
					this.CounterA = value == null ? 0 : (Int32)value; 
					break; 
				default:
					throw new InvalidOperationException("Internal error for MfpCounter60Entity.GetField(" + index.ToString() + ")");
			}
		}

		/// <summary>Sets the value of a field, by its index, using a string representation of the value.</summary>
		/// <param name="index">index of the field to get</param>
		/// <param name="value">String representation of the value</param>
		/// <remarks>This is used when loading an entity from XML</remarks>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			// A null string clears the field through SetField, so the null rules stay in one
			// place. String fields become null and the others fall back to their defaults.
			if (value == null) { this.SetField(index, null); return; }
			switch (index)
			{
				case 0:
					this.User = value; 
					break; 
				case 1:
					this.QueueId = value; 
					break; 
				case 2:
					this.Cookie = XmlEntitySerializer.ToLong(value); 
					break; 
				case 3:
					this.LaskCheck = XmlEntitySerializer.ToDateTime(value); 
					break; 
				case 4:
					this.Counter1 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 5:
					this.Counter2 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 6:
					this.Counter3 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 7:
					this.Counter4 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 8:
					this.Counter5 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 9:
					this.Counter6 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 10:
					this.Counter7 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 11:
					this.Counter8 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 12:
					this.Counter9 = XmlEntitySerializer.ToInt(value); 
					break; 
				case 13:
					this.CounterA = XmlEntitySerializer.ToInt(value); 
					break; 
				default:
					throw new InvalidOperationException("Internal error for MfpCounter60Entity.SetFieldFromString(" + index.ToString() + ")");
			}
		}

		/// <summary>Creates a copy of the entity</summary>
		/// <returns>New EntityInfo of the same type</returns>
		/// <example>return new MfpCounter60Entity(this); </example>
		public override IEntityInfo Copy()
		{
			return new MfpCounter60Entity(this); 
		}

		/// <summary>Create a copy of the entity</summary>
		/// <returns>New instance of MfpCounter entity</returns>
		/// <example>return new MfpCounter60Entity(this);</example>
		public MfpCounter60Entity Duplicate()
		{
			return new MfpCounter60Entity(this); 
		}

		/// <summary>Determines if an entity represents the same row than this instance.</summary>
		/// <param name="info">Entity to compare with this instance</param>
		/// <returns>True if both entities represents the same row in the datastore</returns>
		public override bool IsSame(IEntityInfo info)
		{
			// Identity is the pair User and QueueId only. Two entities with different counters,
			// Cookie or LaskCheck still count as the same row.
			if (info == null) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var typed = info as MfpCounter60Entity;
			if (typed == null) return false;
			if (this.User != typed.User) return false;
			if (this.QueueId != typed.QueueId) return false;
			return true;
		}

		/// <summary> 
		/// Serves as a hash function for this instance. 
		/// </summary> 
		/// <returns> 
		/// A hash code for the current object. 
		/// </returns>
		public override int GetHashCode()
		{
			// This calculates a very specific hash code, that is by design very different of the one normally used
			// we need the hashcode to match the value returned by .Equals(...): this method checks that the primary
			// keys match, which means that 2 entities can .Equals two identical primary keys, but different content.
			// we need a hashcode that depends only on the primary keys and discard everything else ...

			var hash = 0;
			// The hash uses only User and QueueId. Entities that are IsSame, or fully Equal,
			// therefore always share a hash. Entities that differ only in counters share one too.
			hash ^= this.User == null ? 0 : this.User.GetHashCode();
			hash ^= this.QueueId == null ? 0 : this.QueueId.GetHashCode();
			return hash;
		}

		/// <summary>Checks NotNull constraints</summary>
		/// <param name="fieldIndex">[OUT] Index of the field that has a problem (-1 if everything is OK)</param>
		/// <returns>True if everything is OK, false if any NOT NULL constraint failed</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// Checks run in index order, so only the first failing field is reported. Empty
			// strings fail like null. Cookie and the counters are never checked, because 0 is a
			// valid value for them.
			if (string.IsNullOrEmpty(this.User)) { fieldIndex = 0; return false; }
			if (string.IsNullOrEmpty(this.QueueId)) { fieldIndex = 1; return false; }
			// A LaskCheck left at DateTime.MinValue is treated as missing.
			if ((this.LaskCheck) == DateTime.MinValue) { fieldIndex = 3; return false; }
			fieldIndex = -1;
			return true;
		}
		#endregion

		#region IEquatable<MfpCounter60Entity>

		/// <summary>Determines whether the specified System.Object is equal to the current System.Object.</summary>
		/// <param name="other">The System.Object to compare with the current System.Object.</param>
		/// <returns> 
		/// true if the specified System.Object is equal to the current System.Object; otherwise, false.
		/// </returns>
		public bool Equals(MfpCounter60Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if (object.ReferenceEquals(other, null)) return false;
			// Unlike IsSame, this compares every field, so two records of the same row with
			// different counters are not Equal. DateTime equality compares ticks only, so
			// LaskCheck values with different Kind but equal ticks are equal.
			return this.User == other.User
				&& this.QueueId == other.QueueId
				&& this.Cookie == other.Cookie
				&& this.LaskCheck == other.LaskCheck
				&& this.Counter1 == other.Counter1
				&& this.Counter2 == other.Counter2
				&& this.Counter3 == other.Counter3
				&& this.Counter4 == other.Counter4
				&& this.Counter5 == other.Counter5
				&& this.Counter6 == other.Counter6
				&& this.Counter7 == other.Counter7
				&& this.Counter8 == other.Counter8
				&& this.Counter9 == other.Counter9
				&& this.CounterA == other.CounterA
				;
		}

		/// <summary>Determines whether the specified System.Object is equal to the current System.Object.</summary>
		/// <param name="info">The System.Object to compare with the current System.Object.</param>
		/// <returns>true if the specified System.Object is equal to the current System.Object; otherwise, false.</returns> 
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			// The class is sealed, so this cast accepts only exact MfpCounter60Entity instances.
			// Any other entity type is unequal.
			var typed = info as MfpCounter60Entity;
			return typed != null && this.Equals(typed);
		}

		/// <summary>Determines whether the specified System.Object is equal to the current System.Object.</summary>
		/// <param name="obj">The System.Object to compare with the current System.Object.</param>
		/// <returns>true if the specified System.Object is equal to the current System.Object; otherwise, false.</returns> 
		public override bool Equals(Object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var info = obj as MfpCounter60Entity;
			return info != null && this.Equals(info);
		}

		/// <summary>Indicates whether two entities are equal.</summary>
		public static bool operator ==(MfpCounter60Entity a, MfpCounter60Entity b)
		{
			// Two null references compare equal, and a null compared with a non-null entity is
			// unequal.
			if (!object.ReferenceEquals(a, null))
				return a.Equals(b);
			return object.ReferenceEquals(b, null);
		}

		/// <summary>Indicates whether two entities are not equal.</summary>
		public static bool operator !=(MfpCounter60Entity a, MfpCounter60Entity b)
		{
			if (!object.ReferenceEquals(a, null))
				return !a.Equals(b);
			return !object.ReferenceEquals(b, null);
		}

		#endregion

		#region IBinarySerializable Members...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");
			if (mode == BinarySerializationMode.Compact)
			{
				this.SerializeToCompactBinary(writer);
			}
			else
			{
				this.SerializeToFullBinary(writer);
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");
			// The mode comes from the stream rather than from the caller, so the reader follows
			// whichever form the writer chose. The field count of 14 must match what the writers
			// declare.
			var mode = reader.OpenEntity("MfpCounter", 14);
			if (mode == BinarySerializationMode.Compact)
			{
				this.DeserializeFromCompactBinary(reader);
			}
			else
			{
				this.DeserializeFromFullBinary(reader);
			}
		}

		/// <summary>
		/// Compact form writes no field names, so readers match values purely by position. This
		/// order must stay identical to DeserializeFromCompactBinary and to the attribute indexes
		/// 0..13, or stored data will load into the wrong fields.
		/// </summary>
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(14);
			writer.Write(this.User);
			writer.Write(this.QueueId);
			writer.Write(this.Cookie);
			writer.Write(this.LaskCheck);
			writer.Write(this.Counter1);
			writer.Write(this.Counter2);
			writer.Write(this.Counter3);
			writer.Write(this.Counter4);
			writer.Write(this.Counter5);
			writer.Write(this.Counter6);
			writer.Write(this.Counter7);
			writer.Write(this.Counter8);
			writer.Write(this.Counter9);
			writer.Write(this.CounterA);
			writer.EndEntity();
		}

		/// <summary>
		/// Reads must follow the exact order and types written by SerializeToCompactBinary. For
		/// example, Cookie is read as a long, and reading it as an int would shift every later
		/// field.
		/// </summary>
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.User = reader.ReadFieldString();
			this.QueueId = reader.ReadFieldString();
			this.Cookie = reader.ReadFieldLong();
			this.LaskCheck = reader.ReadFieldDateTime();
			this.Counter1 = reader.ReadFieldInt();
			this.Counter2 = reader.ReadFieldInt();
			this.Counter3 = reader.ReadFieldInt();
			this.Counter4 = reader.ReadFieldInt();
			this.Counter5 = reader.ReadFieldInt();
			this.Counter6 = reader.ReadFieldInt();
			this.Counter7 = reader.ReadFieldInt();
			this.Counter8 = reader.ReadFieldInt();
			this.Counter9 = reader.ReadFieldInt();
			this.CounterA = reader.ReadFieldInt();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("MfpCounter", 14);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[0].Name, this.User);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[1].Name, this.QueueId);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[2].Name, this.Cookie);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[3].Name, this.LaskCheck);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[4].Name, this.Counter1);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[5].Name, this.Counter2);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[6].Name, this.Counter3);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[7].Name, this.Counter4);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[8].Name, this.Counter5);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[9].Name, this.Counter6);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[10].Name, this.Counter7);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[11].Name, this.Counter8);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[12].Name, this.Counter9);
			writer.WriteField(MfpCounters60Type.AttributesDefinition[13].Name, this.CounterA);
			writer.EndEntity();
		}

		/// <summary>
		/// Each value is preceded by its name and matched through MfpCounters60Type, so fields may
		/// arrive in any order. At most 14 names are read.
		/// </summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 14; ++i)
			{
				string fieldName = reader.ReadNextFieldName();
				// A null name ends reading early. Fields not yet reached keep the values they had
				// before deserialization began.
				if (fieldName == null) return;
				var def = MfpCounters60Type.Instance[fieldName];
				// A name that is not defined on MfpCounters60Type throws, so a stream carrying an
				// extra field cannot be read into this entity.
				if (def == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch (def.Index)
				{
					case 0:
						this.User = reader.ReadFieldString();
						break;
					case 1:
						this.QueueId = reader.ReadFieldString();
						break;
					case 2:
						this.Cookie = reader.ReadFieldLong();
						break;
					case 3:
						this.LaskCheck = reader.ReadFieldDateTime();
						break;
					case 4:
						this.Counter1 = reader.ReadFieldInt();
						break;
					case 5:
						this.Counter2 = reader.ReadFieldInt();
						break;
					case 6:
						this.Counter3 = reader.ReadFieldInt();
						break;
					case 7:
						this.Counter4 = reader.ReadFieldInt();
						break;
					case 8:
						this.Counter5 = reader.ReadFieldInt();
						break;
					case 9:
						this.Counter6 = reader.ReadFieldInt();
						break;
					case 10:
						this.Counter7 = reader.ReadFieldInt();
						break;
					case 11:
						this.Counter8 = reader.ReadFieldInt();
						break;
					case 12:
						this.Counter9 = reader.ReadFieldInt();
						break;
					case 13:
						this.CounterA = reader.ReadFieldInt();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		#region System.Object...

		/// <summary>Returns a succinct description of this instance.</summary>
		/// <returns>The type name of this entity, with the hashcode of the object</returns>
		public override string ToString()
		{
			// The text depends only on the hash of User and QueueId. Two records for the same user
			// and queue print the same string even when their counters differ.
			return "MfpCounter:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		#endregion

		public override string GetTrackingId()
		{
			// The key fields are joined with a colon, for example User "alice" and QueueId "q1"
			// give "alice:q1". A null part concatenates as empty text, so a null User gives ":q1".
			return this.User + ":" + this.QueueId;
		}
	} // class MfpCounter60Entity
} // namespace Renvolia.Watchdoc.Statistics.Entities.V60
