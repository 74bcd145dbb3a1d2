using System;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System.Globalization;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
   [Serializable]
   [System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
   public sealed class BillingCodesExceptions54Entity : TrackableEntityInfo, IEquatable<BillingCodesExceptions54Entity>, IBinarySerializable
   {
      public string ObjectName;
      public string BillingCode;
      public int ObjectType;
      public bool IsAllowed;

      #region Entity Methods...

      public BillingCodesExceptions54Entity()
      {
      }

      public BillingCodesExceptions54Entity(BillingCodesExceptions54Entity source)
      {
         Contract.NotNull(source, "source");

         this.ObjectName = source.ObjectName;
         this.BillingCode = source.BillingCode;
         this.ObjectType = source.ObjectType;
         this.IsAllowed = source.IsAllowed;
      }

      public override IEntityType GetEntityType()
      {
         return BillingCodesExceptions54Type.Instance;
      }

      [XmlIgnore]
      public new BillingCodesExceptions54Type EntityType
      {
         get { return BillingCodesExceptions54Type.Instance; }
      }

      public override string GetEntityName()
      {
         return "BillingCodesExceptions";
      }

      public override int GetFieldsCount()
      {
         return 4;
      }

      public override string GetFieldName(int index)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
         return BillingCodesExceptions54Type.AttributesDefinition[index].Name;
      }

      public override Type GetFieldType(int index)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
         return BillingCodesExceptions54Type.AttributesDefinition[index].Type;
      }

      public override object GetField(string field)
      {
         return this.GetField(BillingCodesExceptions54Type.Instance.GetAttributeIndex(field));
      }

      public override object GetField(int index)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");

         switch (index)
         {
            case 0: return this.ObjectName;
            case 1: return this.BillingCode;
            case 2: return this.ObjectType;
            case 3: return this.IsAllowed;
         }

         throw new InvalidOperationException("Internal error for BillingCodesExceptions54Entity.GetField(" + index + ")");
      }

      public override string GetFieldAsString(int index)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");

         switch (index)
         {
            case 0: return this.ObjectName;
            case 1: return this.BillingCode;
            case 2: return XmlEntitySerializer.ToString(this.ObjectType);
            case 3: return XmlEntitySerializer.ToString(this.IsAllowed);
         }

         throw new InvalidOperationException("Internal error for BillingCodesExceptions54Entity.GetField(" + index + ")");
      }

      public override void SetField(string field, object value)
      {
         this.SetField(BillingCodesExceptions54Type.Instance.GetAttributeIndex(field), value);
      }

      public override void SetField(int index, object value)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");

         switch (index)
         {
            case 0: { this.ObjectName = (string) value; return; }
            case 1: { this.BillingCode = (string) value; return; }
            case 2: { this.ObjectType = value == null ? 0 : (int) value; return; }
            case 3: { this.IsAllowed = value != null && ((bool) value); return; }
         }

         throw new InvalidOperationException("Internal error for BillingCodesExceptions54Entity.GetField(" + index + ")");
      }

      public override void SetFieldFromString(int index, string value)
      {
         if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");

         if (value == null)
         {
            this.SetField(index, null);
            return;
         }

         switch (index)
         {
            case 0: { this.ObjectName = value; return; }
            case 1: { this.BillingCode = value; return; }
            case 2: { this.ObjectType = XmlEntitySerializer.ToInt(value); return; }
            case 3: { this.IsAllowed = XmlEntitySerializer.ToBool(value); return; }
         }

         throw new InvalidOperationException("Internal error for BillingCodesExceptions54Entity.SetFieldFromString(" + index + ")");
      }

      public override IEntityInfo Copy()
      {
         return new BillingCodesExceptions54Entity(this);
      }

      public new BillingCodesExceptions54Entity Duplicate()
      {
         return new BillingCodesExceptions54Entity(this);
      }

      public override bool IsSame(IEntityInfo info)
      {
         if (info == null) return false;
         if ((object) this == (object) info) return true;

         BillingCodesExceptions54Entity other = info as BillingCodesExceptions54Entity;
         if ((object) other == null) return false;

         if (this.ObjectName != other.ObjectName) return false;
         if (this.BillingCode != other.BillingCode) return false;
         if (this.ObjectType != other.ObjectType) return false;
         return true;
      }

      public override int GetHashCode()
      {
         int hash = 0;
         hash ^= (ObjectName == null ? 0 : ObjectName.GetHashCode());
         hash ^= (BillingCode == null ? 0 : BillingCode.GetHashCode());
         hash ^= (ObjectType.GetHashCode());
         return hash;
      }

      protected override bool CheckNotNullConstraints(out int fieldIndex)
      {
         if (string.IsNullOrEmpty(ObjectName)) { fieldIndex = 0; return false; }
         if (string.IsNullOrEmpty(BillingCode)) { fieldIndex = 1; return false; }

         fieldIndex = -1;
         return true;
      }

      #endregion

      public bool Equals(BillingCodesExceptions54Entity other)
      {
         return (object) other == (object) this || ((object) other != null
            && this.ObjectName == other.ObjectName
            && this.BillingCode == other.BillingCode
            && this.ObjectType == other.ObjectType
            && this.IsAllowed == other.IsAllowed
         );

      }

      public override bool Equals(IEntityInfo info)
      {
         if ((object) info == (object) this) return true;
         BillingCodesExceptions54Entity other = info as BillingCodesExceptions54Entity;
         return (object) other != null && Equals(other);
      }

      public override bool Equals(object obj)
      {
         if (obj == (object) this) return true;
         BillingCodesExceptions54Entity other = obj as BillingCodesExceptions54Entity;
         return (object) other != null && Equals(other);
      }

      public static bool operator ==(BillingCodesExceptions54Entity a, BillingCodesExceptions54Entity b)
      {
         return (object) a != null ? a.Equals(b) : (object) b == null;
      }
      public static bool operator !=(BillingCodesExceptions54Entity a, BillingCodesExceptions54Entity b)
      {
         return (object) a != null ? !a.Equals(b) : (object) b != null;
      }

      void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
      {
         Contract.NotNull(writer, "writer");

         switch(mode)
         {
            case BinarySerializationMode.Compact:
            {
               this.SerializeToCompactBinary(writer);
               break;
            }
            default:
            {
               this.SerializeToFullBinary(writer);
               break;
            }
         }
      }

      void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
      {
         Contract.NotNull(reader, "reader");
         var mode = reader.OpenEntity("BillingCodesExceptions", 4);
         switch(mode)
         {
            case BinarySerializationMode.Compact:
            {
               this.DeserializeFromCompactBinary(reader);
               break;
            }
            default:
            {
               this.DeserializeFromFullBinary(reader);
               break;
            }
         }
      }

      private void SerializeToCompactBinary(BinarySerializationWriter writer)
      {
         writer.BeginEntity(4);
         writer.Write(this.ObjectName);
         writer.Write(this.BillingCode);
         writer.Write(this.ObjectType);
         writer.Write(this.IsAllowed);
         writer.EndEntity();
      }

      private void DeserializeFromCompactBinary(BinarySerializationReader reader)
      {
         this.ObjectName = reader.ReadFieldString();
         this.BillingCode = reader.ReadFieldString();
         this.ObjectType = reader.ReadFieldInt();
         this.IsAllowed = reader.ReadFieldBoolean();
         reader.CloseEntity();
      }

      private void SerializeToFullBinary(BinarySerializationWriter writer)
      {
         writer.BeginEntity("BillingCodesExceptions", 4);
         writer.WriteField(BillingCodesExceptions54Type.AttributesDefinition[0].Name, this.ObjectName);
         writer.WriteField(BillingCodesExceptions54Type.AttributesDefinition[1].Name, this.BillingCode);
         writer.WriteField(BillingCodesExceptions54Type.AttributesDefinition[2].Name, this.ObjectType);
         writer.WriteField(BillingCodesExceptions54Type.AttributesDefinition[3].Name, this.IsAllowed);
         writer.EndEntity();
      }

      private void DeserializeFromFullBinary(BinarySerializationReader reader)
      {
         for(int i = 0; i < 4; i++)
         {
            string field = reader.ReadNextFieldName();
            if (field == null) return;
            IEntityAttributeDefinition attribute = BillingCodesExceptions54Type.Instance[field];
            if (attribute == null) throw new InvalidOperationException("Unknown field '" + field + "'");
            switch (attribute.Index)
            {
               case 0: { this.ObjectName = reader.ReadFieldString(); break; }
               case 1: { this.BillingCode = reader.ReadFieldString(); break; }
               case 2: { this.ObjectType = reader.ReadFieldInt(); break; }
               case 3: { this.IsAllowed = reader.ReadFieldBoolean(); break; }
               default: throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
            }
         }
         reader.CloseEntity();
      }

      public override string ToString()
      {
         return "BillingCodesExceptions:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
      }
      public override string GetTrackingId()
      {
         return ObjectName + ":" + BillingCode + ":" + ObjectType.ToString(CultureInfo.InvariantCulture);
      }
   }
}
