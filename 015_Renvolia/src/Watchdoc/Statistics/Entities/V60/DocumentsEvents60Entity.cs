using System;
using System.Data;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.CodeDom.Compiler;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;


#region Entity Class: DocumentsEvents60Entity

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentsEvents60Entity : TrackableEntityInfo, IEquatable<DocumentsEvents60Entity>, IBinarySerializable
	{
		#region Constructors

		public DocumentsEvents60Entity()
		{
		}

		public DocumentsEvents60Entity(DocumentsEvents60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			DocumentID = source.DocumentID;
			EvenType = source.EvenType;
			EventDate = source.EventDate;
			Filter = source.Filter;
			Savings = source.Savings;
			MovedFlag = source.MovedFlag;
			WatchdocObjectID = source.WatchdocObjectID;
			Origin = source.Origin;
			Field = source.Field;
			Value = source.Value;
			Previous = source.Previous;
			Flag = source.Flag;
			Amount = source.Amount;
			Text = source.Text;
			Extra = source.Extra;
		}

		#endregion

		#region Public Tools...

		public override IEntityType GetEntityType()
		{
			return DocumentsEvents60Type.Instance;
		}

		/// <summary>Returns the meta-type of the current entity.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public DocumentsEvents60Type EntityType
		{
			get { return DocumentsEvents60Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "DocumentsEvents";
		}

		public override int GetFieldsCount()
		{
			return 15;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			return DocumentsEvents60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			return DocumentsEvents60Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(DocumentsEvents60Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			switch (index)
			{
				case 0: return DocumentID;
				case 1: return EvenType;
				case 2: return EventDate;
				case 3: return Filter;
				case 4: return Savings;
				case 5: return MovedFlag;
				case 6: return WatchdocObjectID;
				case 7: return Origin;
				case 8: return Field;
				case 9: return Value;
				case 10: return Previous;
				case 11: return Flag;
				case 12: return Amount;
				case 13: return Text;
				case 14: return Extra;
				default: throw new InvalidOperationException("Internal error for DocumentsEvents60Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			switch (index)
			{
				case 0: return XmlEntitySerializer.ToString(DocumentID);
				case 1: return XmlEntitySerializer.ToString(EvenType);
				case 2: return XmlEntitySerializer.ToString(EventDate);
				case 3: return Filter ;
				case 4: return XmlEntitySerializer.ToString(Savings);
				case 5: return XmlEntitySerializer.ToString(MovedFlag);
				case 6: return WatchdocObjectID ;
				case 7: return Origin ;
				case 8: return XmlEntitySerializer.ToString(Field);
				case 9: return XmlEntitySerializer.ToString(Value);
				case 10: return XmlEntitySerializer.ToString(Previous);
				case 11: return XmlEntitySerializer.ToString(Flag);
				case 12: return XmlEntitySerializer.ToString(Amount);
				case 13: return Text ;
				case 14: return Extra ;
				default: throw new InvalidOperationException("Internal error for DocumentsEvents60Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(DocumentsEvents60Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			switch (index)
			{
				case 0: DocumentID = value == null ? default(long) : (long)value; break;
				case 1: EvenType = value == null ? default(int) : (int)value; break;
				case 2: EventDate = value == null ? System.DateTime.MinValue : (System.DateTime)value; break;
				case 3: Filter = (string)value; break;
				case 4: Savings = (float?)value; break;
				case 5: MovedFlag = (int?)value; break;
				case 6: WatchdocObjectID = (string)value; break;
				case 7: Origin = (string)value; break;
				case 8: Field = (int?)value; break;
				case 9: Value = (int?)value; break;
				case 10: Previous = (int?)value; break;
				case 11: Flag = (int?)value; break;
				case 12: Amount = (float?)value; break;
				case 13: Text = (string)value; break;
				case 14: Extra = (string)value; break;
				default: throw new InvalidOperationException("Internal error for DocumentsEvents60Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index>=15) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 15 fields in entity DocumentsEvents");
			if (value == null) { SetField(index, null); return; }
			switch (index)
			{
				case 0: DocumentID = XmlEntitySerializer.ToLong(value); break;
				case 1: EvenType = XmlEntitySerializer.ToInt(value); break;
				case 2: EventDate = XmlEntitySerializer.ToDateTime(value); break;
				case 3: Filter = value; break;
				case 4: Savings = XmlEntitySerializer.ToFloatNullable(value); break;
				case 5: MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;
				case 6: WatchdocObjectID = value; break;
				case 7: Origin = value; break;
				case 8: Field = XmlEntitySerializer.ToIntNullable(value); break;
				case 9: Value = XmlEntitySerializer.ToIntNullable(value); break;
				case 10: Previous = XmlEntitySerializer.ToIntNullable(value); break;
				case 11: Flag = XmlEntitySerializer.ToIntNullable(value); break;
				case 12: Amount = XmlEntitySerializer.ToFloatNullable(value); break;
				case 13: Text = value; break;
				case 14: Extra = value; break;
				default: throw new InvalidOperationException("Internal error for DocumentsEvents60Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new DocumentsEvents60Entity(this);
		}

		public DocumentsEvents60Entity Duplicate()
		{
			return new DocumentsEvents60Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			return Equals(info);
		}

		#endregion Public Tools...

		#region Equals, GetHashCode and operators...

		public override int GetHashCode()
		{
			int hc = 0;
			hc ^= this.DocumentID.GetHashCode();
			hc ^= this.EvenType.GetHashCode();
			hc ^= this.EventDate.GetHashCode();
			if (Filter != null) hc ^= this.Filter.GetHashCode();
			hc ^= this.Savings.GetHashCode();
			hc ^= this.MovedFlag.GetHashCode();
			if (WatchdocObjectID != null) hc ^= this.WatchdocObjectID.GetHashCode();
			if (Origin != null) hc ^= this.Origin.GetHashCode();
			hc ^= this.Field.GetHashCode();
			hc ^= this.Value.GetHashCode();
			hc ^= this.Previous.GetHashCode();
			hc ^= this.Flag.GetHashCode();
			hc ^= this.Amount.GetHashCode();
			if (Text != null) hc ^= this.Text.GetHashCode();
			if (Extra != null) hc ^= this.Extra.GetHashCode();
			return hc;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (EventDate == System.DateTime.MinValue)
			{
				fieldIndex = 2;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(DocumentsEvents60Entity other)
		{
			if (ReferenceEquals(other, this)) return true;

			return other is not null
				&& this.DocumentID == other.DocumentID
				 && this.EvenType == other.EvenType
				 && this.EventDate == other.EventDate
				 && this.Filter == other.Filter
				 && this.Savings == other.Savings
				 && this.MovedFlag == other.MovedFlag
				 && this.WatchdocObjectID == other.WatchdocObjectID
				 && this.Origin == other.Origin
				 && this.Field == other.Field
				 && this.Value == other.Value
				 && this.Previous == other.Previous
				 && this.Flag == other.Flag
				 && this.Amount == other.Amount
				 && this.Text == other.Text
				 && this.Extra == other.Extra;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (info == this) return true;
			var other = info as DocumentsEvents60Entity;
			return other != null && Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			var other = obj as DocumentsEvents60Entity;
			return other != null && Equals(other);
		}

		public static bool operator ==(DocumentsEvents60Entity a, DocumentsEvents60Entity b)
		{
			if (a is not null) return a.Equals(b);
			return b is null;
		}

		public static bool operator !=(DocumentsEvents60Entity a, DocumentsEvents60Entity b)
		{
			if (a is not null) return !a.Equals(b);
			return b is not null;
		}

		#endregion Equals, GetHashCode and operators...

		#region Implementation of IBinarySerializable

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
			var mode = reader.OpenEntity("DocumentsEvents", 15);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(15);
			writer.Write(this.DocumentID);
			writer.Write(this.EvenType);
			writer.Write(this.EventDate);
			writer.Write(this.Filter);
			writer.Write(this.Savings);
			writer.Write(this.MovedFlag);
			writer.Write(this.WatchdocObjectID);
			writer.Write(this.Origin);
			writer.Write(this.Field);
			writer.Write(this.Value);
			writer.Write(this.Previous);
			writer.Write(this.Flag);
			writer.Write(this.Amount);
			writer.Write(this.Text);
			writer.Write(this.Extra);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			DocumentID = reader.ReadFieldLong();
			EvenType = reader.ReadFieldInt();
			EventDate = reader.ReadFieldDateTime();
			Filter = reader.ReadFieldString();
			Savings = reader.ReadFieldFloatNullable();
			MovedFlag = reader.ReadFieldIntNullable();
			WatchdocObjectID = reader.ReadFieldString();
			Origin = reader.ReadFieldString();
			Field = reader.ReadFieldIntNullable();
			Value = reader.ReadFieldIntNullable();
			Previous = reader.ReadFieldIntNullable();
			Flag = reader.ReadFieldIntNullable();
			Amount = reader.ReadFieldFloatNullable();
			Text = reader.ReadFieldString();
			Extra = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("DocumentsEvents", 15);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[0].Name, this.DocumentID);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[1].Name, this.EvenType);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[2].Name, this.EventDate);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[3].Name, this.Filter);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[4].Name, this.Savings);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[5].Name, this.MovedFlag);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[6].Name, this.WatchdocObjectID);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[7].Name, this.Origin);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[8].Name, this.Field);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[9].Name, this.Value);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[10].Name, this.Previous);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[11].Name, this.Flag);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[12].Name, this.Amount);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[13].Name, this.Text);
			writer.WriteField(DocumentsEvents60Type.AttributesDefinition[14].Name, this.Extra);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i=0; i<15; i++) {
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null)
					return;
				var definition = DocumentsEvents60Type.Instance[fieldName];
				if (definition == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch (definition.Index)
				{
					case 0: DocumentID = reader.ReadFieldLong(); break;
					case 1: EvenType = reader.ReadFieldInt(); break;
					case 2: EventDate = reader.ReadFieldDateTime(); break;
					case 3: Filter = reader.ReadFieldString(); break;
					case 4: Savings = reader.ReadFieldFloatNullable(); break;
					case 5: MovedFlag = reader.ReadFieldIntNullable(); break;
					case 6: WatchdocObjectID = reader.ReadFieldString(); break;
					case 7: Origin = reader.ReadFieldString(); break;
					case 8: Field = reader.ReadFieldIntNullable(); break;
					case 9: Value = reader.ReadFieldIntNullable(); break;
					case 10: Previous = reader.ReadFieldIntNullable(); break;
					case 11: Flag = reader.ReadFieldIntNullable(); break;
					case 12: Amount = reader.ReadFieldFloatNullable(); break;
					case 13: Text = reader.ReadFieldString(); break;
					case 14: Extra = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + definition.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion Implementation of IBinarySerializable

		public override string ToString()
		{
			return "DocumentsEvents:H#" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return DocumentID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + EvenType.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + EventDate.ToString() + ":" + Filter + ":" + (Savings.HasValue ? Savings.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + (MovedFlag.HasValue ? MovedFlag.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + WatchdocObjectID + ":" + Origin + ":" + (Field.HasValue ? Field.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + (Value.HasValue ? Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + (Previous.HasValue ? Previous.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + (Flag.HasValue ? Flag.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + (Amount.HasValue ? Amount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + ":" + Text + ":" + Extra;
		}

		public long DocumentID;
		public int EvenType;
		public System.DateTime EventDate;
		public string Filter;
		public float? Savings;
		public int? MovedFlag;
		public string WatchdocObjectID;
		public string Origin;
		public int? Field;
		public int? Value;
		public int? Previous;
		public int? Flag;
		public float? Amount;
		public string Text;
		public string Extra;
	}
}

#endregion
