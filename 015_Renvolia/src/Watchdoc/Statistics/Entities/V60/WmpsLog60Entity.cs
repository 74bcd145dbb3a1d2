using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;

using Renvolia.Serialization;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

using Renvolia.Collections.Generic;

#pragma warning disable CS0169 // The private field is never used
#pragma warning disable CS0168 // The variable is declared but never used


namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	#region class WmpsLog60Entity

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsLog60Entity : TrackableEntityInfo, IEquatable<WmpsLog60Entity>, IBinarySerializable
	{
		public int LogId;
		public Guid OperationId;
		public DateTime Date;
		public int MessageTypeId;
		public string Message;
		public string Source;

		public WmpsLog60Entity()
		{
		}

		public WmpsLog60Entity(WmpsLog60Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.LogId = source.LogId;
			this.OperationId = source.OperationId;
			this.Date = source.Date;
			this.MessageTypeId = source.MessageTypeId;
			this.Message = source.Message;
			this.Source = source.Source;
		}
			
		public override IEntityType GetEntityType()
		{
			return WmpsLog60Type.Instance;
		}
		
		[XmlIgnore]
		public WmpsLog60Type EntityType
		{
			get { return WmpsLog60Type.Instance; }
		}
		
		public override string GetEntityName()
		{
			return "WmpsLog";
		}
	
		public override int GetFieldsCount()
		{
			return 6;
		}
	
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			return WmpsLog60Type.AttributesDefinition[index].Name;
		}
			
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			return WmpsLog60Type.AttributesDefinition[index].Type;
		}
		
		public override object GetField(string field)
		{
			return GetField(WmpsLog60Type.Instance.GetAttributeIndex(field));
		}
			
		public override object GetField(int index)	
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			switch(index)
			{
				case 0: return LogId;
				case 1: return OperationId;
				case 2: return Date;
				case 3: return MessageTypeId;
				case 4: return Message;
				case 5: return Source;
				default: throw new InvalidOperationException("Internal error for WmpsLog60Entity.GetField(" + index + ")");
			}
		}
		
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			switch(index)
			{
				case 0: 
					return XmlEntitySerializer.ToString(LogId);
				case 1: 
					return XmlEntitySerializer.ToString(OperationId);
				case 2: 
					return XmlEntitySerializer.ToString(Date);
				case 3: 
					return XmlEntitySerializer.ToString(MessageTypeId);
				case 4: return Message;
				case 5: return Source;
				default: throw new InvalidOperationException("Internal error for WmpsLog60Entity.GetField(" + index + ")");
			}
		}
		
		public override void SetField(string field, object value)
		{
			SetField(WmpsLog60Type.Instance.GetAttributeIndex(field), value);
		}
			
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			switch(index)
			{
				case 0: LogId = value == null ? default(int) : (int)value; break;
				case 1: OperationId = value == null ? default(Guid) : (Guid)value; break;
				case 2: Date = value == null ? default(DateTime) : (DateTime)value; break;
				case 3: MessageTypeId = value == null ? default(int) : (int)value; break;
				case 4: Message = (string)value; break;
				case 5: Source = (string)value; break;
				default: throw new InvalidOperationException("Internal error for WmpsLog60Entity.GetField(" + index + ")");
			}
		}
		
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 6) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 6 fields in entity WmpsLog");
			if (value == null) { SetField(index, null); return; }
			switch(index)
			{
				case 0: LogId = XmlEntitySerializer.ToInt(value); break;
				case 1: OperationId = XmlEntitySerializer.ToGuid(value); break;
				case 2: Date = XmlEntitySerializer.ToDateTime(value); break;
				case 3: MessageTypeId = XmlEntitySerializer.ToInt(value); break;
				case 4: Message = value; break;
				case 5: Source = value; break;
        default: throw new InvalidOperationException("Internal error for WmpsLog60Entity.SetFieldFromString(" + index + ")");
			}
		}
		
		public override IEntityInfo Copy()
		{
			return new WmpsLog60Entity(this);
		}
	
		public WmpsLog60Entity Duplicate()
		{
			return new WmpsLog60Entity(this);
		}
	
		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}
	
		public override int GetHashCode()
		{
      int hashcode = 0;
			hashcode = hashcode ^ this.LogId.GetHashCode();
			hashcode = hashcode ^ this.OperationId.GetHashCode();
			hashcode = hashcode ^ this.Date.GetHashCode();
			hashcode = hashcode ^ this.MessageTypeId.GetHashCode();
			hashcode = hashcode ^ (this.Message != null ? this.Message.GetHashCode() : 0);
			hashcode = hashcode ^ (this.Source != null ? this.Source.GetHashCode() : 0);
			return hashcode;
		}
		
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.OperationId == Guid.Empty) { fieldIndex = 1; return false; }
			if (this.Date == DateTime.MinValue) { fieldIndex = 2; return false; }
			if (this.Message == null) { fieldIndex = 4; return false; }
			if (this.Source == null) { fieldIndex = 5; return false; }
			fieldIndex = -1; return true;
		}
		
		public bool Equals(WmpsLog60Entity other)
		{
			return 
				Object.ReferenceEquals(other, this) || 
				((object) other != null &&
					this.LogId == other.LogId &&
					this.OperationId == other.OperationId &&
					this.Date == other.Date &&
					this.MessageTypeId == other.MessageTypeId &&
					this.Message == other.Message &&
					this.Source == other.Source
				);
		}
		
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this))
			{
				return true;
			}
			WmpsLog60Entity temp = info as WmpsLog60Entity;
			return (object) temp != null && this.Equals(temp);
		}
		
		public override bool Equals(object obj)
		{
			if (obj == this)
			{
				return true;
			}
			WmpsLog60Entity temp = obj as WmpsLog60Entity;
			return (object) temp != null && this.Equals(temp);
		}
		
		public static bool operator==(WmpsLog60Entity a, WmpsLog60Entity b)
		{
			return (object) a != null ? a.Equals(b) : (object) b == null;
		}
		
		public static bool operator!=(WmpsLog60Entity a, WmpsLog60Entity b)
		{
			return (object) a != null ? !a.Equals(b) : (object) b != null;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(writer, nameof(writer));

			switch (mode)
			{
				case BinarySerializationMode.Compact:
				{
					this.SerializeToCompactBinary(writer);
					break;
				}
				case BinarySerializationMode.Full:
				default:
				{
					this.SerializeToFullBinary(writer);
					break;
				}
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("WmpsLog", 6);
			switch (mode)
			{
				case BinarySerializationMode.Compact:
				{
					this.DeserializeFromCompactBinary(reader);
					break;
				}
				case BinarySerializationMode.Full:
				default:
				{
					this.DeserializeFromFullBinary(reader);
					break;
				}
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(6);
			writer.Write(this.LogId);
			writer.Write(this.OperationId);
			writer.Write(this.Date);
			writer.Write(this.MessageTypeId);
			writer.Write(this.Message);
			writer.Write(this.Source);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.LogId = reader.ReadFieldInt();
			this.OperationId = reader.ReadFieldGuid();
			this.Date = reader.ReadFieldDateTime();
			this.MessageTypeId = reader.ReadFieldInt();
			this.Message = reader.ReadFieldString();
			this.Source = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("WmpsLog", 6);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[0].Name, this.LogId);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[1].Name, this.OperationId);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[2].Name, this.Date);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[3].Name, this.MessageTypeId);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[4].Name, this.Message);
			writer.WriteField(WmpsLog60Type.AttributesDefinition[5].Name, this.Source);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 6; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) return;
				var attr = WmpsLog60Type.Instance[name];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attr.Index)
				{
					case 0:
					{
						this.LogId = reader.ReadFieldInt();
						break;
					}
					case 1:
					{
						this.OperationId = reader.ReadFieldGuid();
						break;
					}
					case 2:
					{
						this.Date = reader.ReadFieldDateTime();
						break;
					}
					case 3:
					{
						this.MessageTypeId = reader.ReadFieldInt();
						break;
					}
					case 4:
					{
						this.Message = reader.ReadFieldString();
						break;
					}
					case 5:
					{
						this.Source = reader.ReadFieldString();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}
		
		public override string ToString()
		{
			return "WmpsLog:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.LogId.ToString((IFormatProvider)System.Globalization.CultureInfo.InvariantCulture) + ":" + this.OperationId.ToString() + ":" + this.Date.ToString() + ":" + this.MessageTypeId.ToString((IFormatProvider)System.Globalization.CultureInfo.InvariantCulture) + ":" + this.Message + ":" + this.Source;
		}

	}

	#endregion

}
