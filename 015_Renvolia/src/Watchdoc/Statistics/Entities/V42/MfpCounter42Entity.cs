/*
 * Holds one record keyed by a user and a queue id, with a long cookie, a timestamp and ten int
 * counters. A generic entity layer reaches these values through a fixed 14-slot index: 0 User, 1
 * QueueId, 2 Cookie, 3 LaskCheck, 4 to 12 Counter1 to Counter9, and 13 CounterA. The indexed
 * getters and setters, the string conversions and the compact binary format all rely on that
 * order, and field names are read from MfpCounters42Type.AttributesDefinition at the same index.
 * Tracking identity and IsSame use only User and QueueId, while Equals compares all 14 values.
 * Binary serialization writes either a positional compact form or a named full form, depending on
 * the mode.
 */
using System;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	/// <summary />
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class MfpCounter42Entity : TrackableEntityInfo, IEquatable<MfpCounter42Entity>, IBinarySerializable
	{
		/// <summary>User</summary>
		public global::System.String User;
		/// <summary>QueueId</summary>
		public global::System.String QueueId;
		/// <summary>Cookie</summary>
		public long Cookie;
		/// <summary>LaskCheck</summary>
		public global::System.DateTime LaskCheck;
		/// <summary>Counter1</summary>
		public global::System.Int32 Counter1;
		/// <summary>Counter2</summary>
		public global::System.Int32 Counter2;
		/// <summary>Counter3</summary>
		public global::System.Int32 Counter3;
		/// <summary>Counter4</summary>
		public global::System.Int32 Counter4;
		/// <summary>Counter5</summary>
		public global::System.Int32 Counter5;
		/// <summary>Counter6</summary>
		public global::System.Int32 Counter6;
		/// <summary>Counter7</summary>
		public global::System.Int32 Counter7;
		/// <summary>Counter8</summary>
		public global::System.Int32 Counter8;
		/// <summary>Counter9</summary>
		public global::System.Int32 Counter9;
		/// <summary>CounterA</summary>
		public global::System.Int32 CounterA;

		/// <summary>Create a new empty instance</summary>
		public MfpCounter42Entity()
		{
		}

		/// <summary>Copy constructor</summary>
		public MfpCounter42Entity(MfpCounter42Entity source)
		{
			// Rejects a null source, then copies every field one by one. The two strings share
			// their references, which is harmless because strings are immutable.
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

		/// <summary />
		public override IEntityType GetEntityType()
		{
			// Returns the shared singleton descriptor, so every instance reports the same type
			// object.
			return MfpCounters42Type.Instance;
		}

		/// <summary />
		[XmlIgnore()]
		public MfpCounters42Type EntityType
		{
			get
			{
				return MfpCounters42Type.Instance;
			}
		}

		/// <summary />
		public override string GetEntityName()
		{
			return "MfpCounter";
		}

		/// <summary />
		public override int GetFieldsCount()
		{
			// The literal 14 is repeated in every range check, in BeginEntity and OpenEntity, and
			// in the full-deserialize loop, so adding a field means updating each of them along
			// with the switches.
			return 14;
		}
		/// <summary />
		public override string GetFieldName(int index)
		{
			// Valid indexes are 0 to 13. For example, index 14 or -1 throws before
			// AttributesDefinition is touched.
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters42Type.AttributesDefinition[index].Name;
		}
		/// <summary />
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters42Type.AttributesDefinition[index].Type;
		}

		/// <summary />
		public override object GetField(string field)
		{
			// The type descriptor turns the name into an index, which then passes through the same
			// range check in the int overload.
			return this.GetField(MfpCounters42Type.Instance.GetAttributeIndex(field));
		}

		/// <summary />
		public override object GetField(int index)
		{
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			// Value-type fields come back boxed: Cookie as long, LaskCheck as DateTime and the
			// counters as Int32.
			switch (index)
			{
				case 0:
				{
					 return this.User; 
				}
				case 1:
				{
					 return this.QueueId; 
				}
				case 2:
				{
					 return this.Cookie; 
				}
				case 3:
				{
					 return this.LaskCheck; 
				}
				case 4:
				{
					 return this.Counter1; 
				}
				case 5:
				{
					 return this.Counter2; 
				}
				case 6:
				{
					 return this.Counter3; 
				}
				case 7:
				{
					 return this.Counter4; 
				}
				case 8:
				{
					 return this.Counter5; 
				}
				case 9:
				{
					 return this.Counter6; 
				}
				case 10:
				{
					 return this.Counter7; 
				}
				case 11:
				{
					 return this.Counter8; 
				}
				case 12:
				{
					 return this.Counter9; 
				}
				case 13:
				{
					 return this.CounterA; 
				}
				default:
				{
					 // This branch cannot be reached once the range check has passed, because
					 // every index from 0 to 13 has a case.
					 throw new InvalidOperationException("Internal error for MfpCounter42Entity.GetField(" + index + ")"); 
				}
			}
		}
		/// <summary />
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			switch (index)
			{
				case 0:
					// Strings are returned unchanged and may be null. Every other field is
					// formatted through XmlEntitySerializer, so SetFieldFromString can read the
					// text back with the matching To methods.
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
					throw new InvalidOperationException("Internal error for MfpCounter42Entity.GetField(" + index + ")"); 
			}
		}

		/// <summary />
		public override void SetField(string field, object value)
		{
			this.SetField(MfpCounters42Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary />
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			switch (index)
			{
				case 0:
				{
					// A null value is stored as null. Any non-string value fails the cast with
					// InvalidCastException.
					this.User = (global::System.String) value;
					break;
				}
				case 1:
				{
					this.QueueId = (global::System.String) value;
					break;
				}
				case 2:
				{
					// Null becomes 0. Otherwise the box must hold exactly a long, because unboxing
					// a boxed int as long throws InvalidCastException: SetField(2, 5) fails, while
					// SetField(2, 5L) works.
					this.Cookie = value == null ? (long) 0 : (long) value;
					break;
				}
				case 3:
				{
					// Null maps to DateTime.MinValue, which CheckNotNullConstraints treats as a
					// missing LaskCheck.
					this.LaskCheck = value == null ? global::System.DateTime.MinValue : (global::System.DateTime) value;
					break;
				}
				case 4:
				{
					// The same rule applies to every counter: null gives 0, and the box must hold
					// an Int32.
					this.Counter1 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 5:
				{
					this.Counter2 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 6:
				{
					this.Counter3 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 7:
				{
					this.Counter4 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 8:
				{
					this.Counter5 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 9:
				{
					this.Counter6 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 10:
				{
					this.Counter7 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 11:
				{
					this.Counter8 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 12:
				{
					this.Counter9 = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				case 13:
				{
					this.CounterA = value == null ? 0 : (global::System.Int32) value;
					break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for MfpCounter42Entity.GetField(" + index + ")"); 
				}
			}
		}

		/// <summary />
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >=  14 )
				throw new ArgumentOutOfRangeException("index", index, "There is only 14 fields in entity MfpCounter");
			// A null string is passed to SetField, so text input gets the same defaults as object
			// input: null for the strings, 0 for the numbers and DateTime.MinValue for LaskCheck.
			if (value == null)
			{
				this.SetField(index, (object) null);
				return;
			}
			switch (index)
			{
				case 0:
				{
					this.User = (global::System.String) value;
					break;
				}
				case 1:
				{
					this.QueueId = (global::System.String) value;
					break;
				}
				case 2:
				{
					// Parsing goes through XmlEntitySerializer, the inverse of the formatting in
					// GetFieldAsString.
					this.Cookie = XmlEntitySerializer.ToLong(value);
					break;
				}
				case 3:
				{
					this.LaskCheck = XmlEntitySerializer.ToDateTime(value);
					break;
				}
				case 4:
				{
					this.Counter1 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 5:
				{
					this.Counter2 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 6:
				{
					this.Counter3 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 7:
				{
					this.Counter4 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 8:
				{
					this.Counter5 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 9:
				{
					this.Counter6 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 10:
				{
					this.Counter7 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 11:
				{
					this.Counter8 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 12:
				{
					this.Counter9 = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 13:
				{
					this.CounterA = XmlEntitySerializer.ToInt(value);
					break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for MfpCounter42Entity.SetFieldFromString(" + index + ")"); 
				}
			}
		}

		/// <summary />
		public override IEntityInfo Copy()
		{
			// Copy and Duplicate both run the copy constructor. Copy returns the interface type
			// and Duplicate returns the concrete type.
			return new MfpCounter42Entity(this);
		}

		/// <summary />
		public MfpCounter42Entity Duplicate()
		{
			return new MfpCounter42Entity(this);
		}

		/// <summary />
		public override bool IsSame(IEntityInfo info)
		{
			// A null argument is never the same record.
			if (info == null) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var i = info as MfpCounter42Entity;
			// Any other entity type is never the same record.
			if (object.ReferenceEquals(i, null)) return false;


			// Only the key fields are compared. Two records for user "u" and queue "q" count as
			// the same even if Cookie, LaskCheck or any counter differs.
			if (User != i.User) return false;
			if (QueueId != i.QueueId) return false;
			return true;
		}
		/// <summary />
		public override int GetHashCode()
		{
			// XORs the hash codes of the two key fields and skips nulls, so both keys null gives
			// 0. The counters take no part, which keeps the hash unchanged as counters are
			// updated.
			int hc = 0;

			if (null != this.User) hc = hc ^ this.User.GetHashCode();
			if (null != this.QueueId) hc = hc ^ this.QueueId.GetHashCode();
			return hc;
		}

		/// <summary />
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// guard user-defined NotNull constraints
			if (string.IsNullOrEmpty(this.User)) { fieldIndex = 0; return false; }
			// Checks run in index order 0, 1, 3 and report the first failure. Empty strings fail
			// like null ones. Cookie and the counters are never checked.
			if (string.IsNullOrEmpty(this.QueueId)) { fieldIndex = 1; return false; }
			// DateTime.MinValue is what SetField stores for a null LaskCheck, so it stands for an
			// unset value here.
			if (this.LaskCheck == DateTime.MinValue) { fieldIndex = 3; return false; }

			// -1 means no field failed.
			fieldIndex = -1;
			return true;
		}

		/// <summary />
		public bool Equals(MfpCounter42Entity other)
		{
			// Unlike IsSame, this compares all 14 values. Two records with the same keys but a
			// different Counter5 are not equal.
			return object.ReferenceEquals(other, this)
				|| (!object.ReferenceEquals(other, null)
				&& User == other.User
				&& QueueId == other.QueueId
				&& Cookie == other.Cookie
				&& LaskCheck == other.LaskCheck
				&& Counter1 == other.Counter1
				&& Counter2 == other.Counter2
				&& Counter3 == other.Counter3
				&& Counter4 == other.Counter4
				&& Counter5 == other.Counter5
				&& Counter6 == other.Counter6
				&& Counter7 == other.Counter7
				&& Counter8 == other.Counter8
				&& Counter9 == other.Counter9
				&& CounterA == other.CounterA
				);
		}

		/// <summary />
		public override bool Equals(IEntityInfo info)
		{
			// as yields null for any other entity type, and the typed Equals then returns false.
			return object.ReferenceEquals(info, this) || Equals(info as MfpCounter42Entity);
		}

		/// <summary />
		public override bool Equals(object obj)
		{
			// Gives object.Equals the same full-value behaviour as the typed overload.
			return object.ReferenceEquals(obj, this) || Equals(obj as MfpCounter42Entity);
		}

		/// <summary />
		public static bool operator==(MfpCounter42Entity a, MfpCounter42Entity b)
		{
			// Both operands null compares equal. A null left operand with a non-null right one is
			// unequal, and a.Equals is never called on null.
			return !object.ReferenceEquals(a, null) ? a.Equals(b) : object.ReferenceEquals(b, null);
		}

		/// <summary />
		public static bool operator!=(MfpCounter42Entity a, MfpCounter42Entity b)
		{
			return !object.ReferenceEquals(a, null) ? !a.Equals(b) : !object.ReferenceEquals(b, null);
		}

		/// <summary>
		/// Explicit interface implementation, so callers must go through an IBinarySerializable
		/// reference.
		/// </summary>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");

			// Any mode other than Compact takes the full, named path.
			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");

			// The stream decides the mode through OpenEntity, not the caller. That lets one reader
			// method handle data written either way.
			var mode = reader.OpenEntity("MfpCounter", 14);

			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			// The compact form writes bare values with no names, so write order is the only field
			// map. DeserializeFromCompactBinary must read the same fields in this same order.
			writer.BeginEntity(14);
			writer.Write(User);
			writer.Write(QueueId);
			writer.Write(Cookie);
			writer.Write(LaskCheck);
			writer.Write(Counter1);
			writer.Write(Counter2);
			writer.Write(Counter3);
			writer.Write(Counter4);
			writer.Write(Counter5);
			writer.Write(Counter6);
			writer.Write(Counter7);
			writer.Write(Counter8);
			writer.Write(Counter9);
			writer.Write(CounterA);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			// Each read mirrors the write above. Reordering or inserting a field on only one side
			// would shift every later value.
			User = reader.ReadFieldString();
			QueueId = reader.ReadFieldString();
			Cookie = reader.ReadFieldLong();
			LaskCheck = reader.ReadFieldDateTime();
			Counter1 = reader.ReadFieldInt();
			Counter2 = reader.ReadFieldInt();
			Counter3 = reader.ReadFieldInt();
			Counter4 = reader.ReadFieldInt();
			Counter5 = reader.ReadFieldInt();
			Counter6 = reader.ReadFieldInt();
			Counter7 = reader.ReadFieldInt();
			Counter8 = reader.ReadFieldInt();
			Counter9 = reader.ReadFieldInt();
			CounterA = reader.ReadFieldInt();
			// Closes the entity that OpenEntity opened in DeserializeFromBinary.
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			// The full form stores each value with its attribute name, so
			// DeserializeFromFullBinary can match fields by name rather than by position.
			writer.BeginEntity("MfpCounter", 14);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[0].Name, User);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[1].Name, QueueId);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[2].Name, Cookie);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[3].Name, LaskCheck);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[4].Name, Counter1);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[5].Name, Counter2);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[6].Name, Counter3);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[7].Name, Counter4);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[8].Name, Counter5);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[9].Name, Counter6);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[10].Name, Counter7);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[11].Name, Counter8);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[12].Name, Counter9);
			writer.WriteField(MfpCounters42Type.AttributesDefinition[13].Name, CounterA);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			// The loop allows at most 14 fields, which may arrive in any order. Fields missing
			// from the stream keep whatever value this instance already holds.
			for (int i = 0; i < 14; i++)
			{
				var name = reader.ReadNextFieldName();
				// Reading stops as soon as the reader reports no further field name.
				if (name == null) return;

				var field = MfpCounters42Type.Instance[name];
				// A name the type descriptor does not know throws rather than being skipped.
				if (field == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (field.Index)
				{
					case 0:
					{
						this.User = reader.ReadFieldString();
						break;
					}
					case 1:
					{
						this.QueueId = reader.ReadFieldString();
						break;
					}
					case 2:
					{
						this.Cookie = reader.ReadFieldLong();
						break;
					}
					case 3:
					{
						this.LaskCheck = reader.ReadFieldDateTime();
						break;
					}
					case 4:
					{
						this.Counter1 = reader.ReadFieldInt();
						break;
					}
					case 5:
					{
						this.Counter2 = reader.ReadFieldInt();
						break;
					}
					case 6:
					{
						this.Counter3 = reader.ReadFieldInt();
						break;
					}
					case 7:
					{
						this.Counter4 = reader.ReadFieldInt();
						break;
					}
					case 8:
					{
						this.Counter5 = reader.ReadFieldInt();
						break;
					}
					case 9:
					{
						this.Counter6 = reader.ReadFieldInt();
						break;
					}
					case 10:
					{
						this.Counter7 = reader.ReadFieldInt();
						break;
					}
					case 11:
					{
						this.Counter8 = reader.ReadFieldInt();
						break;
					}
					case 12:
					{
						this.Counter9 = reader.ReadFieldInt();
						break;
					}
					case 13:
					{
						this.CounterA = reader.ReadFieldInt();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + field.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}

		/// <summary />
		public override string ToString()
		{
			// Shows the key-based hash rather than the values. Records with equal User and QueueId
			// therefore print the same text.
			return "MfpCounter:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}
		/// <summary />
		public override string GetTrackingId()
		{
			// Builds the key as "User:QueueId", for example "u1:q7". A null part concatenates as
			// empty, so a null User gives ":q7".
			return this.User + ":" + this.QueueId;
		}
	}
}
