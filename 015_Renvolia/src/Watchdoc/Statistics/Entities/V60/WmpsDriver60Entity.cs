using System;
using System.Globalization;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;


namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	/// <summary>Instance d'entité représentant un nouveau driver d'imprimante</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsDriver60Entity : TrackableEntityInfo, IEquatable<WmpsDriver60Entity>, IBinarySerializable
	{
		public int DriverId;
		public string VendorId;
		public string WesId;
		public int SecurityType;
		public string Label;
		public string Quality;
		public bool IsColor;
		public bool IsDuplex;
		public string InfPathV3;
		public string InfPathV4;
		public bool IsWatchdoc;
		public bool IsRaw;
		public WmpsDriver60Entity()
		{
		}

		public WmpsDriver60Entity(WmpsDriver60Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.DriverId = source.DriverId;
			this.VendorId = source.VendorId;
			this.WesId = source.WesId;
			this.SecurityType = source.SecurityType;
			this.Label = source.Label;
			this.Quality = source.Quality;
			this.IsColor = source.IsColor;
			this.IsDuplex = source.IsDuplex;
			this.InfPathV3 = source.InfPathV3;
			this.InfPathV4 = source.InfPathV4;
			this.IsWatchdoc = source.IsWatchdoc;
			this.IsRaw = source.IsRaw;
		}

		public override IEntityType GetEntityType()
		{ 
			return WmpsDriver60Type.Instance;
		}

		[XmlIgnore]
		public WmpsDriver60Type EntityType
		{
			get
			{
				return WmpsDriver60Type.Instance;
			}
		}

		public override string GetEntityName()
		{
			return "WmpsDriver";
		}

		public override int GetFieldsCount()
		{
			return 12;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			return WmpsDriver60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			return WmpsDriver60Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return this.GetField(WmpsDriver60Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				case 0: return this.DriverId;
				case 1: return this.VendorId;
				case 2: return this.WesId;
				case 3: return this.SecurityType;
				case 4: return this.Label;
				case 5: return this.Quality;
				case 6: return this.IsColor;
				case 7: return this.IsDuplex;
				case 8: return this.InfPathV3;
				case 9: return this.InfPathV4;
				case 10: return this.IsWatchdoc;
				case 11: return this.IsRaw;
			}
			throw new InvalidOperationException("Internal error for WmpsDriver60Entity.GetField(" + index + ")");
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				case 0: return XmlEntitySerializer.ToString(this.DriverId);
				case 1: return this.VendorId;
				case 2: return this.WesId;
				case 3: return XmlEntitySerializer.ToString(this.SecurityType);
				case 4: return this.Label;
				case 5: return this.Quality;
				case 6: return XmlEntitySerializer.ToString(this.IsColor);
				case 7: return XmlEntitySerializer.ToString(this.IsDuplex);
				case 8: return this.InfPathV3;
				case 9: return this.InfPathV4;
				case 10: return XmlEntitySerializer.ToString(this.IsWatchdoc);
				case 11: return XmlEntitySerializer.ToString(this.IsRaw);
			}
			throw new InvalidOperationException("Internal error for WmpsDriver60Entity.GetField(" + index + ")");
		}

		public override void SetField(string field, object value)
		{
			this.SetField(WmpsDriver60Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				case 0: this.DriverId = value == null ? default(int) : (int)value; return;
				case 1: this.VendorId = (string)value; return;
				case 2: this.WesId = (string)value; return;
				case 3: this.SecurityType = value == null ? default(int) : (int)value; return;
				case 4: this.Label = (string)value; return;
				case 5: this.Quality = (string)value; return;
				case 6: this.IsColor = value != null && (bool)value; return;
				case 7: this.IsDuplex = value != null && (bool)value; return;
				case 8: this.InfPathV3 = (string)value; return;
				case 9: this.InfPathV4 = (string)value; return;
				case 10: this.IsWatchdoc = value != null && (bool)value; return;
				case 11: this.IsRaw = value != null && (bool)value; return;
			}
			throw new InvalidOperationException("Internal error for WmpsDriver60Entity.GetField(" + index + ")");
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 12) throw new ArgumentOutOfRangeException("index", index, "There is only 12 fields in entity WmpsDriver");
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.DriverId = XmlEntitySerializer.ToInt(value); return;
				case 1: this.VendorId = value; return;
				case 2: this.WesId = value; return;
				case 3: this.SecurityType = XmlEntitySerializer.ToInt(value); return;
				case 4: this.Label = value; return;
				case 5: this.Quality = value; return;
				case 6: this.IsColor = XmlEntitySerializer.ToBool(value); return;
				case 7: this.IsDuplex = XmlEntitySerializer.ToBool(value); return;
				case 8: this.InfPathV3 = value; return;
				case 9: this.InfPathV4 = value; return;
				case 10: this.IsWatchdoc = XmlEntitySerializer.ToBool(value); return;
				case 11: this.IsRaw = XmlEntitySerializer.ToBool(value); return;
			}
			throw new InvalidOperationException("Internal error for WmpsDriver60Entity.SetFieldFromString(" + index + ")");
		}

		public override IEntityInfo Copy()
		{
			return new WmpsDriver60Entity(this);
		}

		public new WmpsDriver60Entity Duplicate()
		{
			return new WmpsDriver60Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}

		public override int GetHashCode()
		{
			int result = 0;
			result ^= this.DriverId.GetHashCode();
			result ^= this.VendorId == null ? 0 : this.VendorId.GetHashCode();
			result ^= this.WesId == null ? 0 : this.WesId.GetHashCode();
			result ^= this.SecurityType.GetHashCode();
			result ^= this.Label == null ? 0 : this.Label.GetHashCode();
			result ^= this.Quality == null ? 0 : this.Quality.GetHashCode();
			result ^= this.IsColor.GetHashCode();
			result ^= this.IsDuplex.GetHashCode();
			result ^= this.InfPathV3 == null ? 0 : this.InfPathV3.GetHashCode();
			result ^= this.InfPathV4 == null ? 0 : this.InfPathV4.GetHashCode();
			result ^= this.IsWatchdoc.GetHashCode();
			result ^= this.IsRaw.GetHashCode();
			return result;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.VendorId == null) { fieldIndex = 1; return false; }
			if (this.WesId == null) { fieldIndex = 2; return false; }
			if (this.Quality == null) { fieldIndex = 5; return false; }
			if (this.InfPathV3 == null) { fieldIndex = 8; return false; }
			if (this.InfPathV4 == null) { fieldIndex = 9; return false; }
			fieldIndex = -1;
			return true;
		}

		public bool Equals(WmpsDriver60Entity other)
		{
			return
				object.ReferenceEquals(other, this) ||
					(
						(object)other != null &&
							this.DriverId == other.DriverId &&
							this.VendorId == other.VendorId &&
							this.WesId == other.WesId &&
							this.SecurityType == other.SecurityType &&
							this.Label == other.Label &&
							this.Quality == other.Quality &&
							this.IsColor == other.IsColor &&
							this.IsDuplex == other.IsDuplex &&
							this.InfPathV3 == other.InfPathV3 &&
							this.InfPathV4 == other.InfPathV4 &&
							this.IsWatchdoc == other.IsWatchdoc &&
							this.IsRaw == other.IsRaw
					);
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this))
			{
				return true;
			}
			WmpsDriver60Entity other = info as WmpsDriver60Entity;
			return (object)other != null && this.Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (obj == (object)this)
			{
				return true;
			}
			WmpsDriver60Entity other = obj as WmpsDriver60Entity;
			return (object)other != null && this.Equals(other);
		}

		public static bool operator ==(WmpsDriver60Entity a, WmpsDriver60Entity b)
		{
			return (object)a != null ? a.Equals(b) : ((object)b == null);
		}

		public static bool operator !=(WmpsDriver60Entity a, WmpsDriver60Entity b)
		{
			return (object)a != null ? !a.Equals(b) : ((object)b != null);
		}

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
			var mode = reader.OpenEntity("WmpsDriver", 12);
			if (mode == BinarySerializationMode.Compact)
			{
				this.DeserializeFromCompactBinary(reader);
			}
			else
			{
				this.DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(12);
			writer.Write(this.DriverId);
			writer.Write(this.VendorId);
			writer.Write(this.WesId);
			writer.Write(this.SecurityType);
			writer.Write(this.Label);
			writer.Write(this.Quality);
			writer.Write(this.IsColor);
			writer.Write(this.IsDuplex);
			writer.Write(this.InfPathV3);
			writer.Write(this.InfPathV4);
			writer.Write(this.IsWatchdoc);
			writer.Write(this.IsRaw);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.DriverId = reader.ReadFieldInt();
			this.VendorId = reader.ReadFieldString();
			this.WesId = reader.ReadFieldString();
			this.SecurityType = reader.ReadFieldInt();
			this.Label = reader.ReadFieldString();
			this.Quality = reader.ReadFieldString();
			this.IsColor = reader.ReadFieldBoolean();
			this.IsDuplex = reader.ReadFieldBoolean();
			this.InfPathV3 = reader.ReadFieldString();
			this.InfPathV4 = reader.ReadFieldString();
			this.IsWatchdoc = reader.ReadFieldBoolean();
			this.IsRaw = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("WmpsDriver", 12);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[0].Name, this.DriverId);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[1].Name, this.VendorId);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[2].Name, this.WesId);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[3].Name, this.SecurityType);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[4].Name, this.Label);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[5].Name, this.Quality);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[6].Name, this.IsColor);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[7].Name, this.IsDuplex);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[8].Name, this.InfPathV3);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[9].Name, this.InfPathV4);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[10].Name, this.IsWatchdoc);
			writer.WriteField(WmpsDriver60Type.AttributesDefinition[11].Name, this.IsRaw);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 12; ++i)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null)
				{
					return;
				}
				var attrib = WmpsDriver60Type.Instance[fieldName];
				if (attrib == null)
				{
					throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				}
				switch (attrib.Index)
				{
					case 0:
					{
						this.DriverId = reader.ReadFieldInt();
						break;
					}
					case 1:
					{
						this.VendorId = reader.ReadFieldString();
						break;
					}
					case 2:
					{
						this.WesId = reader.ReadFieldString();
						break;
					}
					case 3:
					{
						this.SecurityType = reader.ReadFieldInt();
						break;
					}
					case 4:
					{
						this.Label = reader.ReadFieldString();
						break;
					}
					case 5:
					{
						this.Quality = reader.ReadFieldString();
						break;
					}
					case 6:
					{
						this.IsColor = reader.ReadFieldBoolean();
						break;
					}
					case 7:
					{
						this.IsDuplex = reader.ReadFieldBoolean();
						break;
					}
					case 8:
					{
						this.InfPathV3 = reader.ReadFieldString();
						break;
					}
					case 9:
					{
						this.InfPathV4 = reader.ReadFieldString();
						break;
					}
					case 10:
					{
						this.IsWatchdoc = reader.ReadFieldBoolean();
						break;
					}
					case 11:
					{
						this.IsRaw = reader.ReadFieldBoolean();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + attrib.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}

		/// <summary>Format la chaîne de description de l'entité</summary>
		public override string ToString()
		{
			return "WmpsDriver:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.DriverId.ToString(CultureInfo.InvariantCulture) + ":" + this.VendorId + ":" + this.WesId + ":" + this.SecurityType.ToString(CultureInfo.InvariantCulture) + ":" + this.Label + ":" + this.Quality + ":" + this.IsColor.ToString() + ":" + this.IsDuplex.ToString() + ":" + this.InfPathV3 + ":" + this.InfPathV4 + ":" + this.IsWatchdoc.ToString() + ":" + this.IsRaw.ToString();
		}
	}
}
