namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class MfpCounter51Entity : TrackableEntityInfo, IEquatable<MfpCounter51Entity>, IBinarySerializable
	{

		#region DataSource [MfpCounters]

		    public String User;
		    public String QueueId;
		    public Int64 Cookie;
		    public DateTime LaskCheck;
		    public Int32 Counter1;
		    public Int32 Counter2;
		    public Int32 Counter3;
		    public Int32 Counter4;
		    public Int32 Counter5;
		    public Int32 Counter6;
		    public Int32 Counter7;
		    public Int32 Counter8;
		    public Int32 Counter9;
		    public Int32 CounterA;
		#endregion

		#region Constructors...

		public MfpCounter51Entity()
		{
		}

		public MfpCounter51Entity(MfpCounter51Entity source)
		{
			Contract.NotNull(source, nameof(source));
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

		#region EntityInfo Overrides

		public override IEntityType GetEntityType()
		{
			return MfpCounters51Type.Instance;
		}

		[System.Xml.Serialization.XmlIgnore]
		public MfpCounters51Type EntityType
		{
			get { return MfpCounters51Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "MfpCounter";
		}

		public override int GetFieldsCount()
		{
			return 14;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters51Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			return MfpCounters51Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(MfpCounters51Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			switch(index)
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
			}
			throw new InvalidOperationException($"Internal error for MfpCounter51Entity.GetField({index})");
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			switch(index)
			{
				case 0:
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
			}
			throw new InvalidOperationException($"Internal error for MfpCounter51Entity.GetField({index})");
		}

		public override void SetField(string field, object value)
		{
			SetField(MfpCounters51Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			switch(index)
			{
				case 0:
					this.User = (String)value;
					return;
				case 1:
					this.QueueId = (String)value;
					return;
				case 2:
					this.Cookie = value == null ? 0L : (Int64)value;
					return;
				case 3:
					this.LaskCheck = value == null ? DateTime.MinValue : (DateTime)value;
					return;
				case 4:
					this.Counter1 = value == null ? 0 : (Int32)value;
					return;
				case 5:
					this.Counter2 = value == null ? 0 : (Int32)value;
					return;
				case 6:
					this.Counter3 = value == null ? 0 : (Int32)value;
					return;
				case 7:
					this.Counter4 = value == null ? 0 : (Int32)value;
					return;
				case 8:
					this.Counter5 = value == null ? 0 : (Int32)value;
					return;
				case 9:
					this.Counter6 = value == null ? 0 : (Int32)value;
					return;
				case 10:
					this.Counter7 = value == null ? 0 : (Int32)value;
					return;
				case 11:
					this.Counter8 = value == null ? 0 : (Int32)value;
					return;
				case 12:
					this.Counter9 = value == null ? 0 : (Int32)value;
					return;
				case 13:
					this.CounterA = value == null ? 0 : (Int32)value;
					return;
			}
			throw new InvalidOperationException($"Internal error for MfpCounter51Entity.GetField({index})");
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 14) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 14 fields in entity MfpCounter");
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0:
					this.User = value;
					return;
				case 1:
					this.QueueId = value;
					return;
				case 2:
					this.Cookie = XmlEntitySerializer.ToLong(value);
					return;
				case 3:
					this.LaskCheck = XmlEntitySerializer.ToDateTime(value);
					return;
				case 4:
					this.Counter1 = XmlEntitySerializer.ToInt(value);
					return;
				case 5:
					this.Counter2 = XmlEntitySerializer.ToInt(value);
					return;
				case 6:
					this.Counter3 = XmlEntitySerializer.ToInt(value);
					return;
				case 7:
					this.Counter4 = XmlEntitySerializer.ToInt(value);
					return;
				case 8:
					this.Counter5 = XmlEntitySerializer.ToInt(value);
					return;
				case 9:
					this.Counter6 = XmlEntitySerializer.ToInt(value);
					return;
				case 10:
					this.Counter7 = XmlEntitySerializer.ToInt(value);
					return;
				case 11:
					this.Counter8 = XmlEntitySerializer.ToInt(value);
					return;
				case 12:
					this.Counter9 = XmlEntitySerializer.ToInt(value);
					return;
				case 13:
					this.CounterA = XmlEntitySerializer.ToInt(value);
					return;
			}
			throw new InvalidOperationException($"Internal error for MfpCounter51Entity.SetFieldFromString({index})");
		}

		public override IEntityInfo Copy()
		{
			return new MfpCounter51Entity(this);
		}

		public MfpCounter51Entity Duplicate()
		{
			return new MfpCounter51Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (this == info) return true;
			var another = info as MfpCounter51Entity;
			if (another == null) return false;
			if (this.User != another.User) return false;
			if (this.QueueId != another.QueueId) return false;
			return true;
		}

		public override int GetHashCode()
		{
			int hash = 0;
			hash ^= this.User == null ? 0 : this.User.GetHashCode();
			hash ^= this.QueueId == null ? 0 : this.QueueId.GetHashCode();
			return hash;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.User)) { fieldIndex = 0; return false; }
			if (string.IsNullOrEmpty(this.QueueId)) { fieldIndex = 1; return false; }
			if (this.LaskCheck == DateTime.MinValue) { fieldIndex = 3; return false; }
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region IEquatable<MfpCounter51Entity> Members

		public bool Equals(MfpCounter51Entity other)
		{
			return object.ReferenceEquals(other, this) || (!object.ReferenceEquals(other, null)
				&& this.User == other.User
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
			);
		}

		public override bool Equals(IEntityInfo info)
		{
			if (info == this) return true;
			var tInfo = info as MfpCounter51Entity;
			return !object.ReferenceEquals(tInfo, null) && Equals(tInfo);
		}

		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			var tObj = obj as MfpCounter51Entity;
			return !object.ReferenceEquals(tObj, null) && Equals(tObj);
		}

		public static bool operator ==(MfpCounter51Entity a, MfpCounter51Entity b)
		{
			return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(MfpCounter51Entity a, MfpCounter51Entity b)
		{
			return object.ReferenceEquals(a, null) ? !object.ReferenceEquals(b, null) : !a.Equals(b);
		}
		#endregion

		#region IBinarySerializable Members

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
			var mode = reader.OpenEntity("MfpCounter", 14);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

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
			writer.WriteField(MfpCounters51Type.AttributesDefinition[0].Name, this.User);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[1].Name, this.QueueId);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[2].Name, this.Cookie);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[3].Name, this.LaskCheck);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[4].Name, this.Counter1);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[5].Name, this.Counter2);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[6].Name, this.Counter3);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[7].Name, this.Counter4);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[8].Name, this.Counter5);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[9].Name, this.Counter6);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[10].Name, this.Counter7);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[11].Name, this.Counter8);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[12].Name, this.Counter9);
			writer.WriteField(MfpCounters51Type.AttributesDefinition[13].Name, this.CounterA);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 14; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null)
					return;
				IEntityAttributeDefinition schema = MfpCounters51Type.Instance[name];
				if (schema == null)
					throw new InvalidOperationException($"Unknown field '{name}'");
				switch(schema.Index)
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
						throw new InvalidOperationException($"Unknown field '{schema.Name}'");
				}
			}
			reader.CloseEntity();
		}

		public override string ToString() => $"MfpCounter:H#{this.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture)}";

		#endregion

		#region TrackableEntityInfo Overrides

		public override string GetTrackingId()
		{
			return $"{User}:{QueueId}";
		}

		#endregion
	}
}
