#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Xml.Serialization;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.CodeDom.Compiler;
	using System.Runtime.CompilerServices;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;

	[Serializable]
	/// <summary>
	/// Represents an instance of the WmpsQueue entity
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public sealed class WmpsQueue60Entity : TrackableEntityInfo, IEquatable<WmpsQueue60Entity>, IBinarySerializable
	{
		/// <summary>Can not be null</summary>
		public System.Guid QueueId;	// key (32)

		public int ModelId;	// (32)

		public int DriverId;	// (32)

		/// <summary>Can not be null</summary>
		public string VendorId;	// (64)

		public string WatchdocQueueId;	// (40)

		/// <summary>Can not be null</summary>
		public string WesId;	// (64)

		public int StatusId;	// (32)

		/// <summary>Can not be null</summary>
		public string ServerId;	// (64)

		/// <summary>Can not be null</summary>
		public string ServerFqdn;	// (256)

		public string Name;	// (64)

		/// <summary>Can not be null</summary>
		public string Fqdn;	// (256)

		/// <summary>Can not be null</summary>
		public string IpAddress;	// (128)

		/// <summary>Can not be null</summary>
		public string Location;	// (512)

		/// <summary>Can not be null</summary>
		public string Comment;	// (256)

		/// <summary>Can not be null</summary>
		public string PortName;	// (128)

		/// <summary>Can not be null</summary>
		public string QueueName;	// (128)

		/// <summary>Can not be null</summary>
		public string PrintingMode;	// (32)

		/// <summary>Can not be null</summary>
		public string Quality;	// (128)

		public bool IsColor;	// (8)

		public bool IsDuplex;	// (8)

		public int SecurityMode;	// (32)

		public bool IsSync;	// (8)

		/// <summary>Can not be null</summary>
		public System.DateTime CreationDate;

		/// <summary>Can not be null</summary>
		public System.Guid CreationOperation;

		/// <summary>Can not be null</summary>
		public System.DateTime ModificationDate;

		/// <summary>Can not be null</summary>
		public System.Guid ModificationOperation;

		/// <summary>Can not be null</summary>
		public System.DateTime MoveDate;

		/// <summary>Can not be null</summary>
		public System.Guid MoveOperation;

		/// <summary>Can not be null</summary>
		public System.DateTime SynchronisationDate;

		/// <summary>Can not be null</summary>
		public System.Guid SynchronisationOperation;

		/// <summary>Can not be null</summary>
		public System.DateTime DeletionDate;

		/// <summary>Can not be null</summary>
		public System.Guid DeletionOperation;


		public WmpsQueue60Entity()
		{
		}

		public WmpsQueue60Entity(WmpsQueue60Entity source)
		{
			Contract.NotNull(source, "source");
			QueueId = source.QueueId;
			ModelId = source.ModelId;
			DriverId = source.DriverId;
			VendorId = source.VendorId;
			WatchdocQueueId = source.WatchdocQueueId;
			WesId = source.WesId;
			StatusId = source.StatusId;
			ServerId = source.ServerId;
			ServerFqdn = source.ServerFqdn;
			Name = source.Name;
			Fqdn = source.Fqdn;
			IpAddress = source.IpAddress;
			Location = source.Location;
			Comment = source.Comment;
			PortName = source.PortName;
			QueueName = source.QueueName;
			PrintingMode = source.PrintingMode;
			Quality = source.Quality;
			IsColor = source.IsColor;
			IsDuplex = source.IsDuplex;
			SecurityMode = source.SecurityMode;
			IsSync = source.IsSync;
			CreationDate = source.CreationDate;
			CreationOperation = source.CreationOperation;
			ModificationDate = source.ModificationDate;
			ModificationOperation = source.ModificationOperation;
			MoveDate = source.MoveDate;
			MoveOperation = source.MoveOperation;
			SynchronisationDate = source.SynchronisationDate;
			SynchronisationOperation = source.SynchronisationOperation;
			DeletionDate = source.DeletionDate;
			DeletionOperation = source.DeletionOperation;
		}

		public override IEntityType GetEntityType()
		{
			return WmpsQueue60Type.Instance;
		}

		[XmlIgnore]
		public new WmpsQueue60Type EntityType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return WmpsQueue60Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "WmpsQueue";
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override int GetFieldsCount()
		{
			return 32;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");
			return WmpsQueue60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");
			return WmpsQueue60Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(WmpsQueue60Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

			switch (index)
			{
				case 0: return QueueId;
				case 1: return ModelId;
				case 2: return DriverId;
				case 3: return VendorId;
				case 4: return WatchdocQueueId;
				case 5: return WesId;
				case 6: return StatusId;
				case 7: return ServerId;
				case 8: return ServerFqdn;
				case 9: return Name;
				case 10: return Fqdn;
				case 11: return IpAddress;
				case 12: return Location;
				case 13: return Comment;
				case 14: return PortName;
				case 15: return QueueName;
				case 16: return PrintingMode;
				case 17: return Quality;
				case 18: return IsColor;
				case 19: return IsDuplex;
				case 20: return SecurityMode;
				case 21: return IsSync;
				case 22: return CreationDate;
				case 23: return CreationOperation;
				case 24: return ModificationDate;
				case 25: return ModificationOperation;
				case 26: return MoveDate;
				case 27: return MoveOperation;
				case 28: return SynchronisationDate;
				case 29: return SynchronisationOperation;
				case 30: return DeletionDate;
				case 31: return DeletionOperation;
				default:
					throw new InvalidOperationException("Internal error for WmpsQueue60Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

			switch (index)
			{
				case 0: return XmlEntitySerializer.ToString(QueueId);
				case 1: return XmlEntitySerializer.ToString(ModelId);
				case 2: return XmlEntitySerializer.ToString(DriverId);
				case 3: return VendorId;
				case 4: return WatchdocQueueId;
				case 5: return WesId;
				case 6: return XmlEntitySerializer.ToString(StatusId);
				case 7: return ServerId;
				case 8: return ServerFqdn;
				case 9: return Name;
				case 10: return Fqdn;
				case 11: return IpAddress;
				case 12: return Location;
				case 13: return Comment;
				case 14: return PortName;
				case 15: return QueueName;
				case 16: return PrintingMode;
				case 17: return Quality;
				case 18: return XmlEntitySerializer.ToString(IsColor);
				case 19: return XmlEntitySerializer.ToString(IsDuplex);
				case 20: return XmlEntitySerializer.ToString(SecurityMode);
				case 21: return XmlEntitySerializer.ToString(IsSync);
				case 22: return XmlEntitySerializer.ToString(CreationDate);
				case 23: return XmlEntitySerializer.ToString(CreationOperation);
				case 24: return XmlEntitySerializer.ToString(ModificationDate);
				case 25: return XmlEntitySerializer.ToString(ModificationOperation);
				case 26: return XmlEntitySerializer.ToString(MoveDate);
				case 27: return XmlEntitySerializer.ToString(MoveOperation);
				case 28: return XmlEntitySerializer.ToString(SynchronisationDate);
				case 29: return XmlEntitySerializer.ToString(SynchronisationOperation);
				case 30: return XmlEntitySerializer.ToString(DeletionDate);
				case 31: return XmlEntitySerializer.ToString(DeletionOperation);
				default:
					throw new InvalidOperationException("Internal error for WmpsQueue60Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(WmpsQueue60Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

			switch (index)
			{
				case 0: QueueId = value == null ? System.Guid.Empty : (System.Guid)value; break;
				case 1: ModelId = value == null ? 0 : (int)value; break;
				case 2: DriverId = value == null ? 0 : (int)value; break;
				case 3: VendorId = (string)value; break;
				case 4: WatchdocQueueId = (string)value; break;
				case 5: WesId = (string)value; break;
				case 6: StatusId = value == null ? 0 : (int)value; break;
				case 7: ServerId = (string)value; break;
				case 8: ServerFqdn = (string)value; break;
				case 9: Name = (string)value; break;
				case 10: Fqdn = (string)value; break;
				case 11: IpAddress = (string)value; break;
				case 12: Location = (string)value; break;
				case 13: Comment = (string)value; break;
				case 14: PortName = (string)value; break;
				case 15: QueueName = (string)value; break;
				case 16: PrintingMode = (string)value; break;
				case 17: Quality = (string)value; break;
				case 18: IsColor = value != null && (bool)value; break;
				case 19: IsDuplex = value != null && (bool)value; break;
				case 20: SecurityMode = value == null ? 0 : (int)value; break;
				case 21: IsSync = value != null && (bool)value; break;
				case 22: CreationDate = value == null ? DateTime.MinValue : (System.DateTime)value; break;
				case 23: CreationOperation = value == null ? System.Guid.Empty : (System.Guid)value; break;
				case 24: ModificationDate = value == null ? DateTime.MinValue : (System.DateTime)value; break;
				case 25: ModificationOperation = value == null ? System.Guid.Empty : (System.Guid)value; break;
				case 26: MoveDate = value == null ? DateTime.MinValue : (System.DateTime)value; break;
				case 27: MoveOperation = value == null ? System.Guid.Empty : (System.Guid)value; break;
				case 28: SynchronisationDate = value == null ? DateTime.MinValue : (System.DateTime)value; break;
				case 29: SynchronisationOperation = value == null ? System.Guid.Empty : (System.Guid)value; break;
				case 30: DeletionDate = value == null ? DateTime.MinValue : (System.DateTime)value; break;
				case 31: DeletionOperation = value == null ? System.Guid.Empty : (System.Guid)value; break;
				default:
					throw new InvalidOperationException("Internal error for WmpsQueue60Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 32) throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

			if (value == null)
			{
				SetField(index, null);
				return;
			}

			switch (index)
			{
				case 0: QueueId = XmlEntitySerializer.ToGuid(value); break;
				case 1: ModelId = XmlEntitySerializer.ToInt(value); break;
				case 2: DriverId = XmlEntitySerializer.ToInt(value); break;
				case 3: VendorId = value; break;
				case 4: WatchdocQueueId = value; break;
				case 5: WesId = value; break;
				case 6: StatusId = XmlEntitySerializer.ToInt(value); break;
				case 7: ServerId = value; break;
				case 8: ServerFqdn = value; break;
				case 9: Name = value; break;
				case 10: Fqdn = value; break;
				case 11: IpAddress = value; break;
				case 12: Location = value; break;
				case 13: Comment = value; break;
				case 14: PortName = value; break;
				case 15: QueueName = value; break;
				case 16: PrintingMode = value; break;
				case 17: Quality = value; break;
				case 18: IsColor = XmlEntitySerializer.ToBool(value); break;
				case 19: IsDuplex = XmlEntitySerializer.ToBool(value); break;
				case 20: SecurityMode = XmlEntitySerializer.ToInt(value); break;
				case 21: IsSync = XmlEntitySerializer.ToBool(value); break;
				case 22: CreationDate = XmlEntitySerializer.ToDateTime(value); break;
				case 23: CreationOperation = XmlEntitySerializer.ToGuid(value); break;
				case 24: ModificationDate = XmlEntitySerializer.ToDateTime(value); break;
				case 25: ModificationOperation = XmlEntitySerializer.ToGuid(value); break;
				case 26: MoveDate = XmlEntitySerializer.ToDateTime(value); break;
				case 27: MoveOperation = XmlEntitySerializer.ToGuid(value); break;
				case 28: SynchronisationDate = XmlEntitySerializer.ToDateTime(value); break;
				case 29: SynchronisationOperation = XmlEntitySerializer.ToGuid(value); break;
				case 30: DeletionDate = XmlEntitySerializer.ToDateTime(value); break;
				case 31: DeletionOperation = XmlEntitySerializer.ToGuid(value); break;
				default:
					throw new InvalidOperationException("Internal error for WmpsQueue60Entity.SetFieldFromString(" + index.ToString() + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new WmpsQueue60Entity(this);
		}

		public WmpsQueue60Entity Duplicate()
		{
			return new WmpsQueue60Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			return this.Equals(info);
		}

		public override int GetHashCode()
		{
			int h = 0;

			#region Fields Hashes

			h ^= QueueId.GetHashCode();
			h ^= ModelId.GetHashCode();
			h ^= DriverId.GetHashCode();
			h ^= VendorId == null ? 0 : VendorId.GetHashCode();
			h ^= WatchdocQueueId == null ? 0 : WatchdocQueueId.GetHashCode();
			h ^= WesId == null ? 0 : WesId.GetHashCode();
			h ^= StatusId.GetHashCode();
			h ^= ServerId == null ? 0 : ServerId.GetHashCode();
			h ^= ServerFqdn == null ? 0 : ServerFqdn.GetHashCode();
			h ^= Name == null ? 0 : Name.GetHashCode();
			h ^= Fqdn == null ? 0 : Fqdn.GetHashCode();
			h ^= IpAddress == null ? 0 : IpAddress.GetHashCode();
			h ^= Location == null ? 0 : Location.GetHashCode();
			h ^= Comment == null ? 0 : Comment.GetHashCode();
			h ^= PortName == null ? 0 : PortName.GetHashCode();
			h ^= QueueName == null ? 0 : QueueName.GetHashCode();
			h ^= PrintingMode == null ? 0 : PrintingMode.GetHashCode();
			h ^= Quality == null ? 0 : Quality.GetHashCode();
			h ^= IsColor.GetHashCode();
			h ^= IsDuplex.GetHashCode();
			h ^= SecurityMode.GetHashCode();
			h ^= IsSync.GetHashCode();
			h ^= CreationDate.GetHashCode();
			h ^= CreationOperation.GetHashCode();
			h ^= ModificationDate.GetHashCode();
			h ^= ModificationOperation.GetHashCode();
			h ^= MoveDate.GetHashCode();
			h ^= MoveOperation.GetHashCode();
			h ^= SynchronisationDate.GetHashCode();
			h ^= SynchronisationOperation.GetHashCode();
			h ^= DeletionDate.GetHashCode();
			h ^= DeletionOperation.GetHashCode();

			#endregion
			return h;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (QueueId == System.Guid.Empty)
			{
				fieldIndex = 0;
				return false;
			}
			if (VendorId == null)
			{
				fieldIndex = 3;
				return false;
			}
			if (WesId == null)
			{
				fieldIndex = 5;
				return false;
			}
			if (ServerId == null)
			{
				fieldIndex = 7;
				return false;
			}
			if (ServerFqdn == null)
			{
				fieldIndex = 8;
				return false;
			}
			if (Fqdn == null)
			{
				fieldIndex = 10;
				return false;
			}
			if (IpAddress == null)
			{
				fieldIndex = 11;
				return false;
			}
			if (Location == null)
			{
				fieldIndex = 12;
				return false;
			}
			if (Comment == null)
			{
				fieldIndex = 13;
				return false;
			}
			if (PortName == null)
			{
				fieldIndex = 14;
				return false;
			}
			if (QueueName == null)
			{
				fieldIndex = 15;
				return false;
			}
			if (PrintingMode == null)
			{
				fieldIndex = 16;
				return false;
			}
			if (Quality == null)
			{
				fieldIndex = 17;
				return false;
			}
			if (CreationDate == DateTime.MinValue)
			{
				fieldIndex = 22;
				return false;
			}
			if (CreationOperation == System.Guid.Empty)
			{
				fieldIndex = 23;
				return false;
			}
			if (ModificationDate == DateTime.MinValue)
			{
				fieldIndex = 24;
				return false;
			}
			if (ModificationOperation == System.Guid.Empty)
			{
				fieldIndex = 25;
				return false;
			}
			if (MoveDate == DateTime.MinValue)
			{
				fieldIndex = 26;
				return false;
			}
			if (MoveOperation == System.Guid.Empty)
			{
				fieldIndex = 27;
				return false;
			}
			if (SynchronisationDate == DateTime.MinValue)
			{
				fieldIndex = 28;
				return false;
			}
			if (SynchronisationOperation == System.Guid.Empty)
			{
				fieldIndex = 29;
				return false;
			}
			if (DeletionDate == DateTime.MinValue)
			{
				fieldIndex = 30;
				return false;
			}
			if (DeletionOperation == System.Guid.Empty)
			{
				fieldIndex = 31;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(WmpsQueue60Entity other)
		{
			if ((object)other == null)
			{
      			return false;
			}
			if ((object)other == (object)this)
			{
				return true;
			}

			#region Fields Equals

			return QueueId == other.QueueId && ModelId == other.ModelId && DriverId == other.DriverId && VendorId == other.VendorId && WatchdocQueueId == other.WatchdocQueueId && WesId == other.WesId && StatusId == other.StatusId && ServerId == other.ServerId && ServerFqdn == other.ServerFqdn && Name == other.Name && Fqdn == other.Fqdn && IpAddress == other.IpAddress && Location == other.Location && Comment == other.Comment && PortName == other.PortName && QueueName == other.QueueName && PrintingMode == other.PrintingMode && Quality == other.Quality && IsColor == other.IsColor && IsDuplex == other.IsDuplex && SecurityMode == other.SecurityMode && IsSync == other.IsSync && CreationDate == other.CreationDate && CreationOperation == other.CreationOperation && ModificationDate == other.ModificationDate && ModificationOperation == other.ModificationOperation && MoveDate == other.MoveDate && MoveOperation == other.MoveOperation && SynchronisationDate == other.SynchronisationDate && SynchronisationOperation == other.SynchronisationOperation && DeletionDate == other.DeletionDate && DeletionOperation == other.DeletionOperation;
			#endregion
		}

		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == (object)this)
			{
				return true;
			}
			if ((object)info == null)
			{
				return false;
			}
			var e = info as WmpsQueue60Entity;
			return (object)e != null && Equals(e);
		}

		public override bool Equals(object obj)
		{
			if (obj == (object)this)
			{
				return true;
			}
			if ((object)obj == null)
			{
				return false;
			}
			var e = (obj as WmpsQueue60Entity);
			return (object)e != null && Equals(e);
		}

		public static bool operator ==(WmpsQueue60Entity a, WmpsQueue60Entity b)
		{
			if ((object)a != null) return a.Equals(b);
			return ((object)b == null);
		}

		public static bool operator !=(WmpsQueue60Entity a, WmpsQueue60Entity b)
		{
			if ((object)a != null) return !a.Equals(b);
			return ((object)b != null);
		}


		#region Binary Serialization...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");
			if (mode == BinarySerializationMode.Internal)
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
			Contract.NotNull(reader, "reader");
			var mode = reader.OpenEntity("WmpsQueue", 32);
			if (mode == BinarySerializationMode.Internal)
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
			writer.BeginEntity(32);
			writer.Write(QueueId);
			
			writer.Write(ModelId);
			
			writer.Write(DriverId);
			
			writer.Write(VendorId);
			
			writer.Write(WatchdocQueueId);
			
			writer.Write(WesId);
			
			writer.Write(StatusId);
			
			writer.Write(ServerId);
			
			writer.Write(ServerFqdn);
			
			writer.Write(Name);
			
			writer.Write(Fqdn);
			
			writer.Write(IpAddress);
			
			writer.Write(Location);
			
			writer.Write(Comment);
			
			writer.Write(PortName);
			
			writer.Write(QueueName);
			
			writer.Write(PrintingMode);
			
			writer.Write(Quality);
			
			writer.Write(IsColor);
			
			writer.Write(IsDuplex);
			
			writer.Write(SecurityMode);
			
			writer.Write(IsSync);
			
			writer.Write(CreationDate);
			
			writer.Write(CreationOperation);
			
			writer.Write(ModificationDate);
			
			writer.Write(ModificationOperation);
			
			writer.Write(MoveDate);
			
			writer.Write(MoveOperation);
			
			writer.Write(SynchronisationDate);
			
			writer.Write(SynchronisationOperation);
			
			writer.Write(DeletionDate);
			
			writer.Write(DeletionOperation);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			// Fields...
			QueueId = reader.ReadFieldGuid();
			ModelId = reader.ReadFieldInt();
			DriverId = reader.ReadFieldInt();
			VendorId = reader.ReadFieldString();
			WatchdocQueueId = reader.ReadFieldString();
			WesId = reader.ReadFieldString();
			StatusId = reader.ReadFieldInt();
			ServerId = reader.ReadFieldString();
			ServerFqdn = reader.ReadFieldString();
			Name = reader.ReadFieldString();
			Fqdn = reader.ReadFieldString();
			IpAddress = reader.ReadFieldString();
			Location = reader.ReadFieldString();
			Comment = reader.ReadFieldString();
			PortName = reader.ReadFieldString();
			QueueName = reader.ReadFieldString();
			PrintingMode = reader.ReadFieldString();
			Quality = reader.ReadFieldString();
			IsColor = reader.ReadFieldBoolean();
			IsDuplex = reader.ReadFieldBoolean();
			SecurityMode = reader.ReadFieldInt();
			IsSync = reader.ReadFieldBoolean();
			CreationDate = reader.ReadFieldDateTime();
			CreationOperation = reader.ReadFieldGuid();
			ModificationDate = reader.ReadFieldDateTime();
			ModificationOperation = reader.ReadFieldGuid();
			MoveDate = reader.ReadFieldDateTime();
			MoveOperation = reader.ReadFieldGuid();
			SynchronisationDate = reader.ReadFieldDateTime();
			SynchronisationOperation = reader.ReadFieldGuid();
			DeletionDate = reader.ReadFieldDateTime();
			DeletionOperation = reader.ReadFieldGuid();

			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("WmpsQueue", 32);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[0].Name, QueueId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[1].Name, ModelId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[2].Name, DriverId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[3].Name, VendorId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[4].Name, WatchdocQueueId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[5].Name, WesId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[6].Name, StatusId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[7].Name, ServerId);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[8].Name, ServerFqdn);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[9].Name, Name);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[10].Name, Fqdn);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[11].Name, IpAddress);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[12].Name, Location);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[13].Name, Comment);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[14].Name, PortName);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[15].Name, QueueName);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[16].Name, PrintingMode);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[17].Name, Quality);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[18].Name, IsColor);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[19].Name, IsDuplex);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[20].Name, SecurityMode);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[21].Name, IsSync);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[22].Name, CreationDate);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[23].Name, CreationOperation);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[24].Name, ModificationDate);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[25].Name, ModificationOperation);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[26].Name, MoveDate);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[27].Name, MoveOperation);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[28].Name, SynchronisationDate);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[29].Name, SynchronisationOperation);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[30].Name, DeletionDate);
			writer.WriteField(WmpsQueue60Type.AttributesDefinition[31].Name, DeletionOperation);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 32; i++)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;

				var fieldDef = WmpsQueue60Type.Instance[fieldName];
				if (fieldDef == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch (fieldDef.Index)
				{
					case 0: QueueId = reader.ReadFieldGuid(); break;
					case 1: ModelId = reader.ReadFieldInt(); break;
					case 2: DriverId = reader.ReadFieldInt(); break;
					case 3: VendorId = reader.ReadFieldString(); break;
					case 4: WatchdocQueueId = reader.ReadFieldString(); break;
					case 5: WesId = reader.ReadFieldString(); break;
					case 6: StatusId = reader.ReadFieldInt(); break;
					case 7: ServerId = reader.ReadFieldString(); break;
					case 8: ServerFqdn = reader.ReadFieldString(); break;
					case 9: Name = reader.ReadFieldString(); break;
					case 10: Fqdn = reader.ReadFieldString(); break;
					case 11: IpAddress = reader.ReadFieldString(); break;
					case 12: Location = reader.ReadFieldString(); break;
					case 13: Comment = reader.ReadFieldString(); break;
					case 14: PortName = reader.ReadFieldString(); break;
					case 15: QueueName = reader.ReadFieldString(); break;
					case 16: PrintingMode = reader.ReadFieldString(); break;
					case 17: Quality = reader.ReadFieldString(); break;
					case 18: IsColor = reader.ReadFieldBoolean(); break;
					case 19: IsDuplex = reader.ReadFieldBoolean(); break;
					case 20: SecurityMode = reader.ReadFieldInt(); break;
					case 21: IsSync = reader.ReadFieldBoolean(); break;
					case 22: CreationDate = reader.ReadFieldDateTime(); break;
					case 23: CreationOperation = reader.ReadFieldGuid(); break;
					case 24: ModificationDate = reader.ReadFieldDateTime(); break;
					case 25: ModificationOperation = reader.ReadFieldGuid(); break;
					case 26: MoveDate = reader.ReadFieldDateTime(); break;
					case 27: MoveOperation = reader.ReadFieldGuid(); break;
					case 28: SynchronisationDate = reader.ReadFieldDateTime(); break;
					case 29: SynchronisationOperation = reader.ReadFieldGuid(); break;
					case 30: DeletionDate = reader.ReadFieldDateTime(); break;
					case 31: DeletionOperation = reader.ReadFieldGuid(); break;
					default: throw new InvalidOperationException("Unknown field '" + fieldDef.Name + "'");
				}
			}

			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "WmpsQueue:H#" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			#region Id String
			return "" + QueueId.ToString() + ":" + ModelId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + DriverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + VendorId + ":" + WatchdocQueueId + ":" + WesId + ":" + StatusId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + ServerId + ":" + ServerFqdn + ":" + Name + ":" + Fqdn + ":" + IpAddress + ":" + Location + ":" + Comment + ":" + PortName + ":" + QueueName + ":" + PrintingMode + ":" + Quality + ":" + IsColor + ":" + IsDuplex + ":" + SecurityMode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + IsSync + ":" + CreationDate + ":" + CreationOperation + ":" + ModificationDate + ":" + ModificationOperation + ":" + MoveDate + ":" + MoveOperation + ":" + SynchronisationDate + ":" + SynchronisationOperation + ":" + DeletionDate + ":" + DeletionOperation + "";
			#endregion
		}
	}
}
#pragma warning restore 1591
