// This file has been automatically generated

#pragma warning disable 618
#pragma warning disable 1591
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
    using System;
    using Renvolia.Data.Entities;
    using Renvolia.Diagnostics.Contracts;
    using System.CodeDom.Compiler;
    using System.ComponentModel;

    [Serializable]
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class WmpsQueue54Entity : TrackableEntityInfo, IEquatable<WmpsQueue54Entity>, IBinarySerializable
    {
        #region Fields

        public Guid QueueId;

        public int ModelId;

        public int DriverId;

        public string VendorId;

        public string WatchdocQueueId;

        public string WesId;

        public int StatusId;

        public string ServerId;

        public string ServerFqdn;

        public string Name;

        public string Fqdn;

        public string IpAddress;

        public string Location;

        public string Comment;

        public string PortName;

        public string QueueName;

        public string PrintingMode;

        public string Quality;

        public bool IsColor;

        public bool IsDuplex;

        public int SecurityMode;

        public bool IsSync;

        public DateTime CreationDate;

        public Guid CreationOperation;

        public DateTime ModificationDate;

        public Guid ModificationOperation;

        public DateTime MoveDate;

        public Guid MoveOperation;

        public DateTime SynchronisationDate;

        public Guid SynchronisationOperation;

        public DateTime DeletionDate;

        public Guid DeletionOperation;

        #endregion

        #region Constructors

        public WmpsQueue54Entity()
        {
        }

        public WmpsQueue54Entity(WmpsQueue54Entity source)
        {
            Contract.NotNull(source, nameof(source));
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

        #endregion

        #region EntityInfo Members

        /// <see cref="EntityInfo.GetEntityType" />
        public override IEntityType GetEntityType()
            => WmpsQueue54Type.Instance;

        /// <see cref="EntityInfo.EntityType" />
        [System.Xml.Serialization.XmlIgnore]
        public new WmpsQueue54Type EntityType => WmpsQueue54Type.Instance;

        /// <see cref="EntityInfo.GetEntityName" />
        public override string GetEntityName()
            => "WmpsQueue";

        /// <see cref="EntityInfo.GetFieldsCount" />
        public override int GetFieldsCount()
            => 32;

        /// <see cref="EntityInfo.GetFieldName" />
        public override string GetFieldName(int index)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");
            return WmpsQueue54Type.AttributesDefinition[index].Name;
        }

        /// <see cref="EntityInfo.GetFieldType" />
        public override Type GetFieldType(int index)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");
            return WmpsQueue54Type.AttributesDefinition[index].Type;
        }

        /// <see cref="EntityInfo.GetField(string)" />
        public override object GetField(string field)
            => GetField(WmpsQueue54Type.Instance.GetAttributeIndex(field));

        /// <see cref="EntityInfo.GetField(int)" />
        public override object GetField(int index)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

            switch (index)
            {
                case 0: return this.QueueId;
                case 1: return this.ModelId;
                case 2: return this.DriverId;
                case 3: return this.VendorId;
                case 4: return this.WatchdocQueueId;
                case 5: return this.WesId;
                case 6: return this.StatusId;
                case 7: return this.ServerId;
                case 8: return this.ServerFqdn;
                case 9: return this.Name;
                case 10: return this.Fqdn;
                case 11: return this.IpAddress;
                case 12: return this.Location;
                case 13: return this.Comment;
                case 14: return this.PortName;
                case 15: return this.QueueName;
                case 16: return this.PrintingMode;
                case 17: return this.Quality;
                case 18: return this.IsColor;
                case 19: return this.IsDuplex;
                case 20: return this.SecurityMode;
                case 21: return this.IsSync;
                case 22: return this.CreationDate;
                case 23: return this.CreationOperation;
                case 24: return this.ModificationDate;
                case 25: return this.ModificationOperation;
                case 26: return this.MoveDate;
                case 27: return this.MoveOperation;
                case 28: return this.SynchronisationDate;
                case 29: return this.SynchronisationOperation;
                case 30: return this.DeletionDate;
                case 31: return this.DeletionOperation;
                default: throw new InvalidOperationException("Internal error for WmpsQueue54Entity.GetField(" + index + ")");
            }
        }

        /// <see cref="EntityInfo.GetFieldAsString(int)" />
        public override string GetFieldAsString(int index)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

            switch (index)
            {
                case 0: return XmlEntitySerializer.ToString(this.QueueId);
                case 1: return XmlEntitySerializer.ToString(this.ModelId);
                case 2: return XmlEntitySerializer.ToString(this.DriverId);
                case 3: return this.VendorId;
                case 4: return this.WatchdocQueueId;
                case 5: return this.WesId;
                case 6: return XmlEntitySerializer.ToString(this.StatusId);
                case 7: return this.ServerId;
                case 8: return this.ServerFqdn;
                case 9: return this.Name;
                case 10: return this.Fqdn;
                case 11: return this.IpAddress;
                case 12: return this.Location;
                case 13: return this.Comment;
                case 14: return this.PortName;
                case 15: return this.QueueName;
                case 16: return this.PrintingMode;
                case 17: return this.Quality;
                case 18: return XmlEntitySerializer.ToString(this.IsColor);
                case 19: return XmlEntitySerializer.ToString(this.IsDuplex);
                case 20: return XmlEntitySerializer.ToString(this.SecurityMode);
                case 21: return XmlEntitySerializer.ToString(this.IsSync);
                case 22: return XmlEntitySerializer.ToString(this.CreationDate);
                case 23: return XmlEntitySerializer.ToString(this.CreationOperation);
                case 24: return XmlEntitySerializer.ToString(this.ModificationDate);
                case 25: return XmlEntitySerializer.ToString(this.ModificationOperation);
                case 26: return XmlEntitySerializer.ToString(this.MoveDate);
                case 27: return XmlEntitySerializer.ToString(this.MoveOperation);
                case 28: return XmlEntitySerializer.ToString(this.SynchronisationDate);
                case 29: return XmlEntitySerializer.ToString(this.SynchronisationOperation);
                case 30: return XmlEntitySerializer.ToString(this.DeletionDate);
                case 31: return XmlEntitySerializer.ToString(this.DeletionOperation);
                default: throw new InvalidOperationException("Internal error for WmpsQueue54Entity.GetField(" + index + ")");
            }
        }

        /// <see cref="EntityInfo.SetField(string,object)" />
        public override void SetField(string field, object value)
            => SetField(WmpsQueue54Type.Instance.GetAttributeIndex(field), value);

        /// <see cref="EntityInfo.SetField(int,object)" />
        public override void SetField(int index, object value)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

            switch (index)
            {
                case 0: this.QueueId = value == null ? Guid.Empty : (Guid)value;break;
                case 1: this.ModelId = value == null ? 0 : (int)value;break;
                case 2: this.DriverId = value == null ? 0 : (int)value;break;
                case 3: this.VendorId = (string)value;break;
                case 4: this.WatchdocQueueId = (string)value;break;
                case 5: this.WesId = (string)value;break;
                case 6: this.StatusId = value == null ? 0 : (int)value;break;
                case 7: this.ServerId = (string)value;break;
                case 8: this.ServerFqdn = (string)value;break;
                case 9: this.Name = (string)value;break;
                case 10: this.Fqdn = (string)value;break;
                case 11: this.IpAddress = (string)value;break;
                case 12: this.Location = (string)value;break;
                case 13: this.Comment = (string)value;break;
                case 14: this.PortName = (string)value;break;
                case 15: this.QueueName = (string)value;break;
                case 16: this.PrintingMode = (string)value;break;
                case 17: this.Quality = (string)value;break;
                case 18: this.IsColor = value != null && (bool)value;break;
                case 19: this.IsDuplex = value != null && (bool)value;break;
                case 20: this.SecurityMode = value == null ? 0 : (int)value;break;
                case 21: this.IsSync = value != null && (bool)value;break;
                case 22: this.CreationDate = value == null ? DateTime.MinValue : (DateTime)value;break;
                case 23: this.CreationOperation = value == null ? Guid.Empty : (Guid)value;break;
                case 24: this.ModificationDate = value == null ? DateTime.MinValue : (DateTime)value;break;
                case 25: this.ModificationOperation = value == null ? Guid.Empty : (Guid)value;break;
                case 26: this.MoveDate = value == null ? DateTime.MinValue : (DateTime)value;break;
                case 27: this.MoveOperation = value == null ? Guid.Empty : (Guid)value;break;
                case 28: this.SynchronisationDate = value == null ? DateTime.MinValue : (DateTime)value;break;
                case 29: this.SynchronisationOperation = value == null ? Guid.Empty : (Guid)value;break;
                case 30: this.DeletionDate = value == null ? DateTime.MinValue : (DateTime)value;break;
                case 31: this.DeletionOperation = value == null ? Guid.Empty : (Guid)value;break;
                default: throw new InvalidOperationException("Internal error for WmpsQueue54Entity.GetField(" + index + ")");
            }
        }

        /// <see cref="EntityInfo.SetFieldFromString(int, string)" />
        public override void SetFieldFromString(int index, string value)
        {
            if (index < 0 || index >= 32)
                throw new ArgumentOutOfRangeException("index", index, "There is only 32 fields in entity WmpsQueue");

            if (value == null)
            {
                SetField(index, null);
                return;
            }
            switch (index)
            {
                case 0: this.QueueId = XmlEntitySerializer.ToGuid(value);break;
                case 1: this.ModelId = XmlEntitySerializer.ToInt(value);break;
                case 2: this.DriverId = XmlEntitySerializer.ToInt(value);break;
                case 3: this.VendorId = value;break;
                case 4: this.WatchdocQueueId = value;break;
                case 5: this.WesId = value;break;
                case 6: this.StatusId = XmlEntitySerializer.ToInt(value);break;
                case 7: this.ServerId = value;break;
                case 8: this.ServerFqdn = value;break;
                case 9: this.Name = value;break;
                case 10: this.Fqdn = value;break;
                case 11: this.IpAddress = value;break;
                case 12: this.Location = value;break;
                case 13: this.Comment = value;break;
                case 14: this.PortName = value;break;
                case 15: this.QueueName = value;break;
                case 16: this.PrintingMode = value;break;
                case 17: this.Quality = value;break;
                case 18: this.IsColor = XmlEntitySerializer.ToBool(value);break;
                case 19: this.IsDuplex = XmlEntitySerializer.ToBool(value);break;
                case 20: this.SecurityMode = XmlEntitySerializer.ToInt(value);break;
                case 21: this.IsSync = XmlEntitySerializer.ToBool(value);break;
                case 22: this.CreationDate = XmlEntitySerializer.ToDateTime(value);break;
                case 23: this.CreationOperation = XmlEntitySerializer.ToGuid(value);break;
                case 24: this.ModificationDate = XmlEntitySerializer.ToDateTime(value);break;
                case 25: this.ModificationOperation = XmlEntitySerializer.ToGuid(value);break;
                case 26: this.MoveDate = XmlEntitySerializer.ToDateTime(value);break;
                case 27: this.MoveOperation = XmlEntitySerializer.ToGuid(value);break;
                case 28: this.SynchronisationDate = XmlEntitySerializer.ToDateTime(value);break;
                case 29: this.SynchronisationOperation = XmlEntitySerializer.ToGuid(value);break;
                case 30: this.DeletionDate = XmlEntitySerializer.ToDateTime(value);break;
                case 31: this.DeletionOperation = XmlEntitySerializer.ToGuid(value);break;
                default: throw new InvalidOperationException("Internal error for WmpsQueue54Entity.SetFieldFromString(" + index + ")");
            }
        }

        /// <see cref="EntityInfo.Copy()" />
        public override IEntityInfo Copy()
            => new WmpsQueue54Entity(this);

        /// <summary>Returns a duplicate of this entity</summary>
        public WmpsQueue54Entity Duplicate()
            => new WmpsQueue54Entity(this);

        /// <summary>Returns True if this instance is identical to another instance</summary>
        public override bool IsSame(IEntityInfo info)
            => this.Equals(info);

        /// <see cref="EntityInfo.GetHashCode()" />
        public override int GetHashCode()
        {
            int h = 0;

            h ^= this.QueueId.GetHashCode();

            h ^= this.ModelId.GetHashCode();

            h ^= this.DriverId.GetHashCode();

            h ^= this.VendorId == null ? 0 : this.VendorId.GetHashCode();

            h ^= this.WatchdocQueueId == null ? 0 : this.WatchdocQueueId.GetHashCode();

            h ^= this.WesId == null ? 0 : this.WesId.GetHashCode();

            h ^= this.StatusId.GetHashCode();

            h ^= this.ServerId == null ? 0 : this.ServerId.GetHashCode();

            h ^= this.ServerFqdn == null ? 0 : this.ServerFqdn.GetHashCode();

            h ^= this.Name == null ? 0 : this.Name.GetHashCode();

            h ^= this.Fqdn == null ? 0 : this.Fqdn.GetHashCode();

            h ^= this.IpAddress == null ? 0 : this.IpAddress.GetHashCode();

            h ^= this.Location == null ? 0 : this.Location.GetHashCode();

            h ^= this.Comment == null ? 0 : this.Comment.GetHashCode();

            h ^= this.PortName == null ? 0 : this.PortName.GetHashCode();

            h ^= this.QueueName == null ? 0 : this.QueueName.GetHashCode();

            h ^= this.PrintingMode == null ? 0 : this.PrintingMode.GetHashCode();

            h ^= this.Quality == null ? 0 : this.Quality.GetHashCode();

            h ^= this.IsColor.GetHashCode();

            h ^= this.IsDuplex.GetHashCode();

            h ^= this.SecurityMode.GetHashCode();

            h ^= this.IsSync.GetHashCode();

            h ^= this.CreationDate.GetHashCode();
            h ^= this.CreationOperation.GetHashCode();

            h ^= this.ModificationDate.GetHashCode();
            h ^= this.ModificationOperation.GetHashCode();

            h ^= this.MoveDate.GetHashCode();
            h ^= this.MoveOperation.GetHashCode();

            h ^= this.SynchronisationDate.GetHashCode();
            h ^= this.SynchronisationOperation.GetHashCode();

            h ^= this.DeletionDate.GetHashCode();
            h ^= this.DeletionOperation.GetHashCode();

            return h;
        }

        /// <summary>Check that all the non-null constraints are satisfied</summary>
        protected override bool CheckNotNullConstraints(out int fieldIndex)
        {

            if (this.QueueId == Guid.Empty)
            {
                fieldIndex = 0;
                return false;
            }

            if (this.VendorId == null)
            {
                fieldIndex = 3;
                return false;
            }

            if (this.WesId == null)
            {
                fieldIndex = 5;
                return false;
            }

            if (this.ServerId == null)
            {
                fieldIndex = 7;
                return false;
            }

            if (this.ServerFqdn == null)
            {
                fieldIndex = 8;
                return false;
            }

            if (this.Fqdn == null)
            {
                fieldIndex = 10;
                return false;
            }

            if (this.IpAddress == null)
            {
                fieldIndex = 11;
                return false;
            }

            if (this.Location == null)
            {
                fieldIndex = 12;
                return false;
            }

            if (this.Comment == null)
            {
                fieldIndex = 13;
                return false;
            }

            if (this.PortName == null)
            {
                fieldIndex = 14;
                return false;
            }

            if (this.QueueName == null)
            {
                fieldIndex = 15;
                return false;
            }

            if (this.PrintingMode == null)
            {
                fieldIndex = 16;
                return false;
            }

            if (this.Quality == null)
            {
                fieldIndex = 17;
                return false;
            }

            if (this.CreationDate == DateTime.MinValue)
            {
                fieldIndex = 22;
                return false;
            }

            if (this.CreationOperation == Guid.Empty)
            {
                fieldIndex = 23;
                return false;
            }

            if (this.ModificationDate == DateTime.MinValue)
            {
                fieldIndex = 24;
                return false;
            }

            if (this.ModificationOperation == Guid.Empty)
            {
                fieldIndex = 25;
                return false;
            }

            if (this.MoveDate == DateTime.MinValue)
            {
                fieldIndex = 26;
                return false;
            }

            if (this.MoveOperation == Guid.Empty)
            {
                fieldIndex = 27;
                return false;
            }

            if (this.SynchronisationDate == DateTime.MinValue)
            {
                fieldIndex = 28;
                return false;
            }

            if (this.SynchronisationOperation == Guid.Empty)
            {
                fieldIndex = 29;
                return false;
            }

            if (this.DeletionDate == DateTime.MinValue)
            {
                fieldIndex = 30;
                return false;
            }

            if (this.DeletionOperation == Guid.Empty)
            {
                fieldIndex = 31;
                return false;
            }

            fieldIndex = -1;
            return true;
        }
        #endregion

        #region Helper Methods

        /// <summary>Tests an instance of WmpsQueue54Entity for equality</summary>
        public bool Equals(WmpsQueue54Entity other)
        {
            return
              ReferenceEquals(other, this) || (
              (ReferenceEquals(other, null) == false)
              &&
              ((((((((((((((((((((((((((((((((this.QueueId == other.QueueId)
              && (this.ModelId == other.ModelId)) && (this.DriverId == other.DriverId))
              && (this.VendorId == other.VendorId)) && (this.WatchdocQueueId == other.WatchdocQueueId)) && (this.WesId == other.WesId))
              && (this.StatusId == other.StatusId)) && (this.ServerId == other.ServerId)) && (this.ServerFqdn == other.ServerFqdn))
              && (this.Name == other.Name)) && (this.Fqdn == other.Fqdn)) && (this.IpAddress == other.IpAddress))
              && (this.Location == other.Location)) && (this.Comment == other.Comment)) && (this.PortName == other.PortName))
              && (this.QueueName == other.QueueName)) && (this.PrintingMode == other.PrintingMode)) && (this.Quality == other.Quality))
              && (this.IsColor == other.IsColor)) && (this.IsDuplex == other.IsDuplex)) && (this.SecurityMode == other.SecurityMode))
              && (this.IsSync == other.IsSync)) && (this.CreationDate == other.CreationDate)) && (this.CreationOperation == other.CreationOperation))
              && (this.ModificationDate == other.ModificationDate)) && (this.ModificationOperation == other.ModificationOperation))
              && (this.MoveDate == other.MoveDate)) && (this.MoveOperation == other.MoveOperation)) && (this.SynchronisationDate == other.SynchronisationDate))
              && (this.SynchronisationOperation == other.SynchronisationOperation)) && (this.DeletionDate == other.DeletionDate))
              && (this.DeletionOperation == other.DeletionOperation)));
        }

        /// <summary>Tests an IEntityInfo for equality</summary>
        public override bool Equals(IEntityInfo info)
        {
            if (ReferenceEquals(info, this))
                return true;
            WmpsQueue54Entity casted = info as WmpsQueue54Entity;
            if (!ReferenceEquals(casted, null))
                return Equals(casted);
            return false;
        }

        /// <summary>Tests an object for equality</summary>
        public override bool Equals(object obj)
        {
            if (obj == (object)this)
                return true;
            WmpsQueue54Entity casted = obj as WmpsQueue54Entity;
            if (!ReferenceEquals(casted, null))
                return Equals(casted);
            return false;
        }

        /// <summary>Tests two instances of WmpsQueue54Entity for equality</summary>
        public static bool operator ==(WmpsQueue54Entity a, WmpsQueue54Entity b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        /// <summary>Tests two instances of WmpsQueue54Entity for in-equality</summary>
        public static bool operator !=(WmpsQueue54Entity a, WmpsQueue54Entity b)
        {
            return ReferenceEquals(a, null) ? !ReferenceEquals(b, null) : !a.Equals(b);
        }

        #endregion

        #region IBinarySerializable Members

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
            BinarySerializationMode mode = reader.OpenEntity("WmpsQueue", 32);
            if (mode == BinarySerializationMode.Compact)
                this.DeserializeFromCompactBinary(reader);
            else
                this.DeserializeFromFullBinary(reader);
        }

        private void SerializeToCompactBinary(BinarySerializationWriter writer)
        {
            writer.BeginEntity(32);

            writer.Write(this.QueueId);

            writer.Write(this.ModelId);

            writer.Write(this.DriverId);

            writer.Write(this.VendorId);

            writer.Write(this.WatchdocQueueId);

            writer.Write(this.WesId);

            writer.Write(this.StatusId);

            writer.Write(this.ServerId);

            writer.Write(this.ServerFqdn);

            writer.Write(this.Name);

            writer.Write(this.Fqdn);

            writer.Write(this.IpAddress);

            writer.Write(this.Location);

            writer.Write(this.Comment);

            writer.Write(this.PortName);

            writer.Write(this.QueueName);

            writer.Write(this.PrintingMode);

            writer.Write(this.Quality);

            writer.Write(this.IsColor);

            writer.Write(this.IsDuplex);

            writer.Write(this.SecurityMode);

            writer.Write(this.IsSync);

            writer.Write(this.CreationDate);
            writer.Write(this.CreationOperation);

            writer.Write(this.ModificationDate);
            writer.Write(this.ModificationOperation);

            writer.Write(this.MoveDate);
            writer.Write(this.MoveOperation);

            writer.Write(this.SynchronisationDate);
            writer.Write(this.SynchronisationOperation);

            writer.Write(this.DeletionDate);
            writer.Write(this.DeletionOperation);

            writer.EndEntity();
        }

        private void DeserializeFromCompactBinary(BinarySerializationReader reader)
        {

            QueueId = (Guid)reader.ReadFieldGuid();

            ModelId = (Int32)reader.ReadFieldInt();

            DriverId = (Int32)reader.ReadFieldInt();

            VendorId = (String)reader.ReadFieldString();

            WatchdocQueueId = (String)reader.ReadFieldString();

            WesId = (String)reader.ReadFieldString();

            StatusId = (Int32)reader.ReadFieldInt();

            ServerId = (String)reader.ReadFieldString();

            ServerFqdn = (String)reader.ReadFieldString();

            Name = (String)reader.ReadFieldString();

            Fqdn = (String)reader.ReadFieldString();

            IpAddress = (String)reader.ReadFieldString();

            Location = (String)reader.ReadFieldString();

            Comment = (String)reader.ReadFieldString();

            PortName = (String)reader.ReadFieldString();

            QueueName = (String)reader.ReadFieldString();

            PrintingMode = (String)reader.ReadFieldString();

            Quality = (String)reader.ReadFieldString();

            IsColor = (Boolean)reader.ReadFieldBoolean();

            IsDuplex = (Boolean)reader.ReadFieldBoolean();

            SecurityMode = (Int32)reader.ReadFieldInt();

            IsSync = (Boolean)reader.ReadFieldBoolean();

            CreationDate = (DateTime)reader.ReadFieldDateTime();
            CreationOperation = (Guid)reader.ReadFieldGuid();

            ModificationDate = (DateTime)reader.ReadFieldDateTime();
            ModificationOperation = (Guid)reader.ReadFieldGuid();

            MoveDate = (DateTime)reader.ReadFieldDateTime();
            MoveOperation = (Guid)reader.ReadFieldGuid();

            SynchronisationDate = (DateTime)reader.ReadFieldDateTime();
            SynchronisationOperation = (Guid)reader.ReadFieldGuid();

            DeletionDate = (DateTime)reader.ReadFieldDateTime();
            DeletionOperation = (Guid)reader.ReadFieldGuid();

            reader.CloseEntity();
        }

        private void SerializeToFullBinary(BinarySerializationWriter writer)
        {
            writer.BeginEntity("WmpsQueue", 32);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[0].Name, this.QueueId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[1].Name, this.ModelId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[2].Name, this.DriverId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[3].Name, this.VendorId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[4].Name, this.WatchdocQueueId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[5].Name, this.WesId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[6].Name, this.StatusId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[7].Name, this.ServerId);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[8].Name, this.ServerFqdn);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[9].Name, this.Name);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[10].Name, this.Fqdn);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[11].Name, this.IpAddress);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[12].Name, this.Location);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[13].Name, this.Comment);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[14].Name, this.PortName);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[15].Name, this.QueueName);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[16].Name, this.PrintingMode);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[17].Name, this.Quality);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[18].Name, this.IsColor);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[19].Name, this.IsDuplex);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[20].Name, this.SecurityMode);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[21].Name, this.IsSync);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[22].Name, this.CreationDate);
            writer.WriteField(WmpsQueue54Type.AttributesDefinition[23].Name, this.CreationOperation);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[24].Name, this.ModificationDate);
            writer.WriteField(WmpsQueue54Type.AttributesDefinition[25].Name, this.ModificationOperation);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[26].Name, this.MoveDate);
            writer.WriteField(WmpsQueue54Type.AttributesDefinition[27].Name, this.MoveOperation);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[28].Name, this.SynchronisationDate);
            writer.WriteField(WmpsQueue54Type.AttributesDefinition[29].Name, this.SynchronisationOperation);

            writer.WriteField(WmpsQueue54Type.AttributesDefinition[30].Name, this.DeletionDate);
            writer.WriteField(WmpsQueue54Type.AttributesDefinition[31].Name, this.DeletionOperation);

            writer.EndEntity();
        }

        private void DeserializeFromFullBinary(BinarySerializationReader reader)
        {
            for (int i = 0; i < 32; i++)
            {
                string fieldName = reader.ReadNextFieldName();
                if (fieldName == null)
                    return;
                IEntityAttributeDefinition field = WmpsQueue54Type.Instance[fieldName];
                if (field == null)
                    throw new InvalidOperationException("Unknown field '" + fieldName + "'");
                switch (field.Index)
                {
                    case 0:
                        this.QueueId = (Guid)reader.ReadFieldGuid();
                        break;
                    case 1:
                        this.ModelId = (Int32)reader.ReadFieldInt();
                        break;
                    case 2:
                        this.DriverId = (Int32)reader.ReadFieldInt();
                        break;
                    case 3:
                        this.VendorId = (String)reader.ReadFieldString();
                        break;
                    case 4:
                        this.WatchdocQueueId = (String)reader.ReadFieldString();
                        break;
                    case 5:
                        this.WesId = (String)reader.ReadFieldString();
                        break;
                    case 6:
                        this.StatusId = (Int32)reader.ReadFieldInt();
                        break;
                    case 7:
                        this.ServerId = (String)reader.ReadFieldString();
                        break;
                    case 8:
                        this.ServerFqdn = (String)reader.ReadFieldString();
                        break;
                    case 9:
                        this.Name = (String)reader.ReadFieldString();
                        break;
                    case 10:
                        this.Fqdn = (String)reader.ReadFieldString();
                        break;
                    case 11:
                        this.IpAddress = (String)reader.ReadFieldString();
                        break;
                    case 12:
                        this.Location = (String)reader.ReadFieldString();
                        break;
                    case 13:
                        this.Comment = (String)reader.ReadFieldString();
                        break;
                    case 14:
                        this.PortName = (String)reader.ReadFieldString();
                        break;
                    case 15:
                        this.QueueName = (String)reader.ReadFieldString();
                        break;
                    case 16:
                        this.PrintingMode = (String)reader.ReadFieldString();
                        break;
                    case 17:
                        this.Quality = (String)reader.ReadFieldString();
                        break;
                    case 18:
                        this.IsColor = (Boolean)reader.ReadFieldBoolean();
                        break;
                    case 19:
                        this.IsDuplex = (Boolean)reader.ReadFieldBoolean();
                        break;
                    case 20:
                        this.SecurityMode = (Int32)reader.ReadFieldInt();
                        break;
                    case 21:
                        this.IsSync = (Boolean)reader.ReadFieldBoolean();
                        break;
                    case 22:
                        this.CreationDate = (DateTime)reader.ReadFieldDateTime();
                        break;
                    case 23:
                        this.CreationOperation = (Guid)reader.ReadFieldGuid();
                        break;
                    case 24:
                        this.ModificationDate = (DateTime)reader.ReadFieldDateTime();
                        break;
                    case 25:
                        this.ModificationOperation = (Guid)reader.ReadFieldGuid();
                        break;
                    case 26:
                        this.MoveDate = (DateTime)reader.ReadFieldDateTime();
                        break;
                    case 27:
                        this.MoveOperation = (Guid)reader.ReadFieldGuid();
                        break;
                    case 28:
                        this.SynchronisationDate = (DateTime)reader.ReadFieldDateTime();
                        break;
                    case 29:
                        this.SynchronisationOperation = (Guid)reader.ReadFieldGuid();
                        break;
                    case 30:
                        this.DeletionDate = (DateTime)reader.ReadFieldDateTime();
                        break;
                    case 31:
                        this.DeletionOperation = (Guid)reader.ReadFieldGuid();
                        break;
                    default:
                        throw new InvalidOperationException("Unknown field '" + field.Name + "'");
                }
            }
            reader.CloseEntity();
        }

        #endregion

        #region Debugging

        /// <summary>Print the entity as a string</summary>
        public override string ToString()
        {
            return "WmpsQueue:H#" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <see cref="EntityInfo.GetTrackingId"/>
        public override string GetTrackingId()
        {
            return this.QueueId.ToString()
            + ":" + this.ModelId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + this.DriverId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + this.VendorId
            + ":" + this.WatchdocQueueId
            + ":" + this.WesId
            + ":" + this.StatusId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + this.ServerId
            + ":" + this.ServerFqdn
            + ":" + this.Name
            + ":" + this.Fqdn
            + ":" + this.IpAddress
            + ":" + this.Location
            + ":" + this.Comment
            + ":" + this.PortName
            + ":" + this.QueueName
            + ":" + this.PrintingMode
            + ":" + this.Quality
            + ":" + this.IsColor.ToString()
            + ":" + this.IsDuplex.ToString()
            + ":" + this.SecurityMode.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + this.IsSync.ToString()
            + ":" + this.CreationDate.ToString()
            + ":" + this.CreationOperation.ToString()
            + ":" + this.ModificationDate.ToString()
            + ":" + this.ModificationOperation.ToString()
            + ":" + this.MoveDate.ToString()
            + ":" + this.MoveOperation.ToString()
            + ":" + this.SynchronisationDate.ToString()
            + ":" + this.SynchronisationOperation.ToString()
            + ":" + this.DeletionDate.ToString()
            + ":" + this.DeletionOperation.ToString();
        }

        #endregion
    }
}
#pragma warning restore 1591
#pragma warning restore 618
