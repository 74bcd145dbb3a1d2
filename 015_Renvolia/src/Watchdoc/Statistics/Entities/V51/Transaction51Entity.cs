using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

using Renvolia.Diagnostics.Contracts;

using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
    #region TransactionEntity

    /// <summary>Class Transaction</summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable]
    public sealed class Transaction51Entity : IdentityBasedEntityInfo, IEquatable<Transaction51Entity>, IBinarySerializable
    {

        public String Domain;
        public String User;
        public String From;
        public String CardId;
        public Double Cost;
        public Double Before;
        public Double After;
        public String To;
        public DateTime Date;
        public Int32 Code;
        public String Ip;
        public String Agent;
        public Int64? Canceled;
        public Boolean IsBroken;
        public String Error;
        public Int64? Linked;
        public String FullName;
        public Int32? MovedFlag;
        public Int64? SourceId;

        public Transaction51Entity()
        {
        }

        public Transaction51Entity(Transaction51Entity source)
        {
            Contract.NotNull(source, "source");
            Id = source.Id;
            Domain = source.Domain;
            User = source.User;
            From = source.From;
            CardId = source.CardId;
            Cost = source.Cost;
            Before = source.Before;
            After = source.After;
            To = source.To;
            Date = source.Date;
            Code = source.Code;
            Ip = source.Ip;
            Agent = source.Agent;
            Canceled = source.Canceled;
            IsBroken = source.IsBroken;
            Error = source.Error;
            Linked = source.Linked;
            FullName = source.FullName;
            MovedFlag = source.MovedFlag;
            SourceId = source.SourceId;
        }

        /// <summary>Retourne la défintion des champs de cette entité</summary>
        public override IEntityType GetEntityType()
        {
            return Transactions51Type.Instance;
        }

        /// <summary>Retourne le Type de cette entité</summary>
        [XmlIgnore]
        public Transactions51Type EntityType { get { return Transactions51Type.Instance; } }

        /// <summary>Retourne le Nom de l'entité</summary>
        public override string GetEntityName()
        {
            return "Transaction";
        }

        /// <summary>Retourne le nombre de champs</summary>
        public override Int32 GetFieldsCount()
        {
            return 20;
        }

        /// <summary>Retourne le nom du ième champs</summary>
        public override string GetFieldName(int index)
        {
            if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException("index", index, "There is only 20 fields in entity Transaction");
            return Transactions51Type.AttributesDefinition[index].Name;
        }

        /// <summary>Retourne le type du ième champs</summary>
        public override Type GetFieldType(int index)
        {
            if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException("index", index, "There is only 20 fields in entity Transaction");
            return Transactions51Type.AttributesDefinition[index].Type;
        }

        /// <summary>Retourne la valeur du champs d'un entité</summary>
        public override object GetField(string field)
        {
            return GetField(Transactions51Type.Instance.GetAttributeIndex(field));
        }

        /// <summary>Retourne la valeur du champs d'un entité</summary>
        public override object GetField(int index)
        {
            switch (index)
            {
                case 0: return this.Id;
                case 1: return this.Domain;
                case 2: return this.User;
                case 3: return this.From;
                case 4: return this.CardId;
                case 5: return this.Cost;
                case 6: return this.Before;
                case 7: return this.After;
                case 8: return this.To;
                case 9: return this.Date;
                case 10: return this.Code;
                case 11: return this.Ip;
                case 12: return this.Agent;
                case 13: return this.Canceled;
                case 14: return this.IsBroken;
                case 15: return this.Error;
                case 16: return this.Linked;
                case 17: return this.FullName;
                case 18: return this.MovedFlag;
                case 19: return this.SourceId;
                default: throw new InvalidOperationException("Internal error for Transaction51Entity.GetField(" + index + ")");
            }
        }

        /// <summary>Retourne la valeur du champs d'un entité, sous forme de string</summary>
        public override string GetFieldAsString(int index)
        {
            switch (index)
            {
                case 0: return (this.Id == -1L ? null : this.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                case 1: return this.Domain;
                case 2: return this.User;
                case 3: return this.From;
                case 4: return this.CardId;
                case 5: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Cost);
                case 6: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Before);
                case 7: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.After);
                case 8: return this.To;
                case 9: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Date);
                case 10: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Code);
                case 11: return this.Ip;
                case 12: return this.Agent;
                case 13: return (this.Canceled == null || this.Canceled.Value == -1L ? null : this.Canceled.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                case 14: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.IsBroken);
                case 15: return this.Error;
                case 16: return (this.Linked == null || this.Linked.Value == -1L ? null : this.Linked.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                case 17: return this.FullName;
                case 18: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.MovedFlag);
                case 19: return (this.SourceId == null || this.SourceId.Value == -1L ? null : this.SourceId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                default: throw new InvalidOperationException("Internal error for Transaction51Entity.GetField(" + index + ")");
            }
        }

        /// <summary>Modifie ou initialise la valeur du champs d'un entité</summary>
        public override void SetField(string field, object value)
        {
            SetField(Transactions51Type.Instance.GetAttributeIndex(field), value);
        }

        /// <summary>Modifie ou initialise la valeur du champs d'un entité</summary>
        public override void SetField(int index, object value)
        {
            switch (index)
            {
                case 0: this.Id = (value == null ? 0 : (Int64)value); break;
                case 1: this.Domain = (String)value; break;
                case 2: this.User = (String)value; break;
                case 3: this.From = (String)value; break;
                case 4: this.CardId = (String)value; break;
                case 5: this.Cost = (value == null ? 0 : (Double)value); break;
                case 6: this.Before = (value == null ? 0 : (Double)value); break;
                case 7: this.After = (value == null ? 0 : (Double)value); break;
                case 8: this.To = (String)value; break;
                case 9: this.Date = (value == null ? DateTime.MinValue : (DateTime)value); break;
                case 10: this.Code = (value == null ? 0 : (Int32)value); break;
                case 11: this.Ip = (String)value; break;
                case 12: this.Agent = (String)value; break;
                case 13: this.Canceled = (Int64?)value; break;
                case 14: this.IsBroken = (value == null ? false : (Boolean)value); break;
                case 15: this.Error = (String)value; break;
                case 16: this.Linked = (Int64?)value; break;
                case 17: this.FullName = (String)value; break;
                case 18: this.MovedFlag = (Int32?)value; break;
                case 19: this.SourceId = (Int64?)value; break;
                default: throw new InvalidOperationException("Internal error for Transaction51Entity.GetField(" + index + ")");
            }
        }

        /// <summary>Modifie ou initialise la valeur du champs d'un entité, à partir d'une string</summary>
        public override void SetFieldFromString(int index, string value)
        {
            if (null == value)
            {
                SetField(index, null);
                return;
            }
            switch (index)
            {
                case 0: this.Id = Renvolia.Data.Entities.XmlEntitySerializer.ToLong(value); break;
                case 1: this.Domain = (String)value; break;
                case 2: this.User = (String)value; break;
                case 3: this.From = (String)value; break;
                case 4: this.CardId = (String)value; break;
                case 5: this.Cost = Renvolia.Data.Entities.XmlEntitySerializer.ToDouble(value); break;
                case 6: this.Before = Renvolia.Data.Entities.XmlEntitySerializer.ToDouble(value); break;
                case 7: this.After = Renvolia.Data.Entities.XmlEntitySerializer.ToDouble(value); break;
                case 8: this.To = (String)value; break;
                case 9: this.Date = Renvolia.Data.Entities.XmlEntitySerializer.ToDateTime(value); break;
                case 10: this.Code = Renvolia.Data.Entities.XmlEntitySerializer.ToInt(value); break;
                case 11: this.Ip = (String)value; break;
                case 12: this.Agent = (String)value; break;
                case 13: this.Canceled = Renvolia.Data.Entities.XmlEntitySerializer.ToLongNullable(value); break;
                case 14: this.IsBroken = Renvolia.Data.Entities.XmlEntitySerializer.ToBool(value); break;
                case 15: this.Error = (String)value; break;
                case 16: this.Linked = Renvolia.Data.Entities.XmlEntitySerializer.ToLongNullable(value); break;
                case 17: this.FullName = (String)value; break;
                case 18: this.MovedFlag = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value); break;
                case 19: this.SourceId = Renvolia.Data.Entities.XmlEntitySerializer.ToLongNullable(value); break;
                default: throw new InvalidOperationException("Internal error for Transaction51Entity.SetFieldFromString(" + index + ")");
            }
        }


        /// <summary>Retourne une copie de cette entité</summary>
        public override IEntityInfo Copy()
        {
            return new Transaction51Entity(this);
        }

        /// <summary>Retourne une copie fortement typée de cette entité</summary>
        public Transaction51Entity Duplicate()
        {
            return new Transaction51Entity(this);
        }

        protected override Boolean CheckNotNullConstraints(out int fieldIndex)
        {
            if (this.Id < 0)
            {
                fieldIndex = (int)Transactions51Type.Index.Id;
                return false;
            }
            if (this.Domain == null)
            {
                fieldIndex = (int)Transactions51Type.Index.Domain;
                return false;
            }
            if (this.User == null)
            {
                fieldIndex = (int)Transactions51Type.Index.User;
                return false;
            }
            if (this.From == null)
            {
                fieldIndex = (int)Transactions51Type.Index.From;
                return false;
            }
            if (this.CardId == null)
            {
                fieldIndex = (int)Transactions51Type.Index.CardId;
                return false;
            }
            if (double.IsNaN(this.Cost))
            {
                fieldIndex = (int)Transactions51Type.Index.Cost;
                return false;
            }
            if (double.IsNaN(this.Before))
            {
                fieldIndex = (int)Transactions51Type.Index.Before;
                return false;
            }
            if (double.IsNaN(this.After))
            {
                fieldIndex = (int)Transactions51Type.Index.After;
                return false;
            }
            if (this.To == null)
            {
                fieldIndex = (int)Transactions51Type.Index.To;
                return false;
            }
            if (this.Date == DateTime.MinValue)
            {
                fieldIndex = (int)Transactions51Type.Index.Date;
                return false;
            }
            if (this.Ip == null)
            {
                fieldIndex = (int)Transactions51Type.Index.Ip;
                return false;
            }
            if (this.Agent == null)
            {
                fieldIndex = (int)Transactions51Type.Index.Agent;
                return false;
            }
            if (this.Error == null)
            {
                fieldIndex = (int)Transactions51Type.Index.Error;
                return false;
            }
            if (this.FullName == null)
            {
                fieldIndex = (int)Transactions51Type.Index.FullName;
                return false;
            }
            fieldIndex = -1;
            return true;
        }


        #region Equality Members

        /// <summary>Check if this entity is equal to another instance.</summary>
        /// <param name="other">Other instance</param>
        /// <returns>true if all fields are equal, otherwise false.</returns>
        public bool Equals(Transaction51Entity other)
        {
            if ((object)other == (object)this) return true;
            return null != (object)other
                && this.Id == other.Id
                && this.Domain == other.Domain
                && this.User == other.User
                && this.From == other.From
                && this.CardId == other.CardId
                && this.Cost == other.Cost
                && this.Before == other.Before
                && this.After == other.After
                && this.To == other.To
                && this.Date == other.Date
                && this.Code == other.Code
                && this.Ip == other.Ip
                && this.Agent == other.Agent
                && this.Canceled == other.Canceled
                && this.IsBroken == other.IsBroken
                && this.Error == other.Error
                && this.Linked == other.Linked
                && this.FullName == other.FullName
                && this.MovedFlag == other.MovedFlag
                && this.SourceId == other.SourceId
			;
        }

        /// <summary>Check if this entity is equal to another instance.</summary>
        /// <param name="info">Other instance</param>
        /// <returns>true if all fields are equal, otherwise false.</returns>
        public override bool Equals(IEntityInfo info)
        {
            if ((object)info == (object)this) return true;
            var other = info as Transaction51Entity;
            return null != (object)other && Equals(other);
        }

        /// <summary>Check if this entity is equal to another instance.</summary>
        /// <param name="obj">Other instance</param>
        /// <returns>true if all fields are equal, otherwise false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == (object)this) return true;
            var other = obj as Transaction51Entity;
            return null != (object)other && Equals(other);
        }

        public static bool operator ==(Transaction51Entity a, Transaction51Entity b)
        {
            return null != (object)a ? a.Equals(b) : (null == (object)b);
        }

        public static bool operator !=(Transaction51Entity a, Transaction51Entity b)
        {
            return null != (object)a ? !a.Equals(b) : (null != (object)b);
        }

        #endregion

        void IBinarySerializable.SerializeToBinary(Renvolia.Data.Entities.BinarySerializationWriter writer, BinarySerializationMode mode)
        {
            Contract.NotNull(writer, "writer");
            if (mode == BinarySerializationMode.Compact)
                SerializeToCompactBinary(writer);
            else
                SerializeToFullBinary(writer);
        }

        void IBinarySerializable.DeserializeFromBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
        {
            Contract.NotNull(reader, "reader");
            var mode = reader.OpenEntity("Transaction", 20);
            if (mode == BinarySerializationMode.Compact)
                DeserializeFromCompactBinary(reader);
            else
                DeserializeFromFullBinary(reader);
        }

        private void SerializeToCompactBinary(BinarySerializationWriter writer)
        {
            writer.BeginEntity(20);
            writer.Write(Id);
            writer.Write(Domain);
            writer.Write(User);
            writer.Write(From);
            writer.Write(CardId);
            writer.Write(Cost);
            writer.Write(Before);
            writer.Write(After);
            writer.Write(To);
            writer.Write(Date);
            writer.Write(Code);
            writer.Write(Ip);
            writer.Write(Agent);
            writer.Write(Canceled);
            writer.Write(IsBroken);
            writer.Write(Error);
            writer.Write(Linked);
            writer.Write(FullName);
            writer.Write(MovedFlag);
            writer.Write(SourceId);
            writer.EndEntity();
        }

        private void DeserializeFromCompactBinary(BinarySerializationReader reader)
        {
            Id = reader.ReadFieldLong();
            Domain = reader.ReadFieldString();
            User = reader.ReadFieldString();
            From = reader.ReadFieldString();
            CardId = reader.ReadFieldString();
            Cost = reader.ReadFieldDouble();
            Before = reader.ReadFieldDouble();
            After = reader.ReadFieldDouble();
            To = reader.ReadFieldString();
            Date = reader.ReadFieldDateTime();
            Code = reader.ReadFieldInt();
            Ip = reader.ReadFieldString();
            Agent = reader.ReadFieldString();
            Canceled = reader.ReadFieldLongNullable();
            IsBroken = reader.ReadFieldBoolean();
            Error = reader.ReadFieldString();
            Linked = reader.ReadFieldLongNullable();
            FullName = reader.ReadFieldString();
            MovedFlag = reader.ReadFieldIntNullable();
            SourceId = reader.ReadFieldLongNullable();
            reader.CloseEntity();
        }

        private void SerializeToFullBinary(BinarySerializationWriter writer)
        {
            writer.BeginEntity("Transaction", 20);
            writer.WriteField(Transactions51Type.AttributesDefinition[0].Name, Id);
            writer.WriteField(Transactions51Type.AttributesDefinition[1].Name, Domain);
            writer.WriteField(Transactions51Type.AttributesDefinition[2].Name, User);
            writer.WriteField(Transactions51Type.AttributesDefinition[3].Name, From);
            writer.WriteField(Transactions51Type.AttributesDefinition[4].Name, CardId);
            writer.WriteField(Transactions51Type.AttributesDefinition[5].Name, Cost);
            writer.WriteField(Transactions51Type.AttributesDefinition[6].Name, Before);
            writer.WriteField(Transactions51Type.AttributesDefinition[7].Name, After);
            writer.WriteField(Transactions51Type.AttributesDefinition[8].Name, To);
            writer.WriteField(Transactions51Type.AttributesDefinition[9].Name, Date);
            writer.WriteField(Transactions51Type.AttributesDefinition[10].Name, Code);
            writer.WriteField(Transactions51Type.AttributesDefinition[11].Name, Ip);
            writer.WriteField(Transactions51Type.AttributesDefinition[12].Name, Agent);
            writer.WriteField(Transactions51Type.AttributesDefinition[13].Name, Canceled);
            writer.WriteField(Transactions51Type.AttributesDefinition[14].Name, IsBroken);
            writer.WriteField(Transactions51Type.AttributesDefinition[15].Name, Error);
            writer.WriteField(Transactions51Type.AttributesDefinition[16].Name, Linked);
            writer.WriteField(Transactions51Type.AttributesDefinition[17].Name, FullName);
            writer.WriteField(Transactions51Type.AttributesDefinition[18].Name, MovedFlag);
            writer.WriteField(Transactions51Type.AttributesDefinition[19].Name, SourceId);
            writer.EndEntity();
        }

        private void DeserializeFromFullBinary(BinarySerializationReader reader)
        {
            for (int i = 0 ; i < 20; i++)
            {
                string name = reader.ReadNextFieldName();
                if (name == null) break; // EndEntity

                var fd = Transactions51Type.Instance[name];
                if (fd == null) throw new InvalidOperationException($"Unknown field '{name}'");

                switch (fd.Index)
                {
                    case 0: Id = reader.ReadFieldLong(); break;
                    case 1: Domain = reader.ReadFieldString(); break;
                    case 2: User = reader.ReadFieldString(); break;
                    case 3: From = reader.ReadFieldString(); break;
                    case 4: CardId = reader.ReadFieldString(); break;
                    case 5: Cost = reader.ReadFieldDouble(); break;
                    case 6: Before = reader.ReadFieldDouble(); break;
                    case 7: After = reader.ReadFieldDouble(); break;
                    case 8: To = reader.ReadFieldString(); break;
                    case 9: Date = reader.ReadFieldDateTime(); break;
                    case 10: Code = reader.ReadFieldInt(); break;
                    case 11: Ip = reader.ReadFieldString(); break;
                    case 12: Agent = reader.ReadFieldString(); break;
                    case 13: Canceled = reader.ReadFieldLongNullable(); break;
                    case 14: IsBroken = reader.ReadFieldBoolean(); break;
                    case 15: Error = reader.ReadFieldString(); break;
                    case 16: Linked = reader.ReadFieldLongNullable(); break;
                    case 17: FullName = reader.ReadFieldString(); break;
                    case 18: MovedFlag = reader.ReadFieldIntNullable(); break;
                    case 19: SourceId = reader.ReadFieldLongNullable(); break;
                    default: throw new InvalidOperationException($"Unknown field '{fd.Name}'");
                }
            }
            reader.CloseEntity();
        }

        /// <summary>Return the string representation of this instance.</summary>
        public override string ToString()
        {
            return "Transaction:" + Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    #endregion

}
