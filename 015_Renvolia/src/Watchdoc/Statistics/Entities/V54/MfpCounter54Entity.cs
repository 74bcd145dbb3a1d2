namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Data;
	using System.Globalization;
	using System.Security.Cryptography;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	[System.Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class MfpCounter54Entity : TrackableEntityInfo, IEquatable<MfpCounter54Entity>, IBinarySerializable
	{ // MfpCounter

		public string User;
		public string QueueId;
		public long Cookie;
		public DateTime LaskCheck;
		public int Counter1;
		public int Counter2;
		public int Counter3;
		public int Counter4;
		public int Counter5;
		public int Counter6;
		public int Counter7;
		public int Counter8;
		public int Counter9;
		public int CounterA;

		/// <summary>Construit une nouvelle instance de l'entité MfpCounterEntity</summary>
		public MfpCounter54Entity()
		{
			
		}

		/// <summary>Construit une nouvelle instance de l'entité MfpCounterEntity à partir d'une instance existante</summary>
		public MfpCounter54Entity(MfpCounter54Entity source)
		{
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
		
		/// <summary>Retourne la définition de ce type d'entité</summary>
		public override IEntityType GetEntityType()
		{ 
			return MfpCounters54Type.Instance;
		}
		
		/// <summary>Retourne la définition de ce type d'entité</summary>
		[XmlIgnore]
		public MfpCounters54Type EntityType
		{
			get { return MfpCounters54Type.Instance; }
		}
		
		/// <summary>Retourne le nom de l'entité</summary>
		public override string GetEntityName()
		{
			return "MfpCounter";
		}
		
		/// <summary>Retourne le nombre de champs dans l'entité</summary>
		public override int GetFieldsCount()
		{
			return 14;
		}
		
		/// <summary>Retourne le nom du ième champ de l'entité</summary>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			return MfpCounters54Type.AttributesDefinition[index].Name;
		}
		
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			return MfpCounters54Type.AttributesDefinition[index].Type;
		}
		
		/// <summary>Retourne la valeur d'un champ de l'entité (boxed)</summary>
		public override object GetField(string field)
		{
			return this.GetField(MfpCounters54Type.Instance.GetAttributeIndex(field));
		}
		
		/// <summary>Retourne la valeur d'un champ de l'entité (boxed)</summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			switch(index)
			{
				case 0: return this.User;
				case 1: return this.QueueId;
				case 2: return this.Cookie;
				case 3: return this.LaskCheck;
				case 4: return this.Counter1;
				case 5: return this.Counter2;
				case 6: return this.Counter3;
				case 7: return this.Counter4;
				case 8: return this.Counter5;
				case 9: return this.Counter6;
				case 10: return this.Counter7;
				case 11: return this.Counter8;
				case 12: return this.Counter9;
				case 13: return this.CounterA;
				default:
					throw new InvalidOperationException("Internal error for MfpCounter54Entity.GetField(" + index + ")");

			}
		}
		
		/// <summary>Retourne la valeur d'un champ de l'entité (string)</summary>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			switch(index)
			{
				case 0: return this.User;
				case 1: return this.QueueId;
				case 2: return XmlEntitySerializer.ToString(this.Cookie);
				case 3: return XmlEntitySerializer.ToString(this.LaskCheck);
				case 4: return XmlEntitySerializer.ToString(this.Counter1);
				case 5: return XmlEntitySerializer.ToString(this.Counter2);
				case 6: return XmlEntitySerializer.ToString(this.Counter3);
				case 7: return XmlEntitySerializer.ToString(this.Counter4);
				case 8: return XmlEntitySerializer.ToString(this.Counter5);
				case 9: return XmlEntitySerializer.ToString(this.Counter6);
				case 10: return XmlEntitySerializer.ToString(this.Counter7);
				case 11: return XmlEntitySerializer.ToString(this.Counter8);
				case 12: return XmlEntitySerializer.ToString(this.Counter9);
				case 13: return XmlEntitySerializer.ToString(this.CounterA);
				default:
					throw new InvalidOperationException("Internal error for MfpCounter54Entity.GetField(" + index + ")");

			}
		}
		
		/// <summary>Modifie la valeur d'un champ de l'entité</summary>
		public override void SetField(string field, object value)
		{
			this.SetField(MfpCounters54Type.Instance.GetAttributeIndex(field), value);
		}
		
		/// <summary>Modifie la valeur d'un champ de l'entité</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			switch(index)
			{
				case 0: this.User = (String) value; break;
				case 1: this.QueueId = (String) value; break;
				case 2: this.Cookie = (value == null ? 0 : (long) value); break;
				case 3: this.LaskCheck = (value == null ? DateTime.MinValue : (DateTime) value); break;
				case 4: this.Counter1 = (value == null ? 0 : (int) value); break;
				case 5: this.Counter2 = (value == null ? 0 : (int) value); break;
				case 6: this.Counter3 = (value == null ? 0 : (int) value); break;
				case 7: this.Counter4 = (value == null ? 0 : (int) value); break;
				case 8: this.Counter5 = (value == null ? 0 : (int) value); break;
				case 9: this.Counter6 = (value == null ? 0 : (int) value); break;
				case 10: this.Counter7 = (value == null ? 0 : (int) value); break;
				case 11: this.Counter8 = (value == null ? 0 : (int) value); break;
				case 12: this.Counter9 = (value == null ? 0 : (int) value); break;
				case 13: this.CounterA = (value == null ? 0 : (int) value); break;
				default:
					throw new InvalidOperationException("Internal error for MfpCounter54Entity.GetField(" + index + ")");

			}
		}
		
		/// <summary>Modifie la valeur d'un champ de l'entité à partir d'une string (pour binding depuis XML)</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 14)
				throw new ArgumentOutOfRangeException("index", index, String.Format("There is only {0} fields in entity MfpCounter", 14));
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0: this.User = value; break;
				case 1: this.QueueId = value; break;
				case 2: this.Cookie = XmlEntitySerializer.ToLong(value); break;
				case 3: this.LaskCheck = XmlEntitySerializer.ToDateTime(value); break;
				case 4: this.Counter1 = XmlEntitySerializer.ToInt(value); break;
				case 5: this.Counter2 = XmlEntitySerializer.ToInt(value); break;
				case 6: this.Counter3 = XmlEntitySerializer.ToInt(value); break;
				case 7: this.Counter4 = XmlEntitySerializer.ToInt(value); break;
				case 8: this.Counter5 = XmlEntitySerializer.ToInt(value); break;
				case 9: this.Counter6 = XmlEntitySerializer.ToInt(value); break;
				case 10: this.Counter7 = XmlEntitySerializer.ToInt(value); break;
				case 11: this.Counter8 = XmlEntitySerializer.ToInt(value); break;
				case 12: this.Counter9 = XmlEntitySerializer.ToInt(value); break;
				case 13: this.CounterA = XmlEntitySerializer.ToInt(value); break;
				default:
					throw new InvalidOperationException("Internal error for MfpCounter54Entity.SetFieldFromString(" + index + ")");

			}
		}
		
		
		/// <summary>Crée une copie conforme de cette instance</summary>
		public override IEntityInfo Copy()
		{
			return new MfpCounter54Entity(this);
		}
		
		/// <summary>Retourne une copie conforme de cette instance</summary>
		public MfpCounter54Entity Duplicate()
		{
			return new MfpCounter54Entity(this);
		}
		
		/// <summary>Retourne true si <paramref name="info"/> identifie la même entité que cette instance</summary>
		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (ReferenceEquals(this, info)) return true;
			var other = info as MfpCounter54Entity;
			if (other == (MfpCounter54Entity) null) return false;
			if (this.User != other.User) return false;
			if (this.QueueId != other.QueueId) return false;
			return true;
		}
		
		/// <summary>Retourne la valeur du hash code de cette instance</summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 0;
				hash ^= this.User == null ? 0 : this.User.GetHashCode();
				hash ^= this.QueueId == null ? 0 : this.QueueId.GetHashCode();
				return hash;
			}
		}
		
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.User == null || this.User.Length == 0)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.QueueId == null || this.QueueId.Length == 0)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.LaskCheck == System.DateTime.MinValue)
			{
				fieldIndex = 3;
				return false;
			}
			fieldIndex = -1;
			return true;
		}
		
		/// <summary>Retourne true si l'instance en paramètre a les mêmes valeurs que cette instance</summary>
		public bool Equals(MfpCounter54Entity other)
		{
			if (ReferenceEquals(this, other)) return true;
			if ((object) other == null) return false;
			if (this.User != other.User) return false;
			if (this.QueueId != other.QueueId) return false;
			if (this.Cookie != other.Cookie) return false;
			if (this.LaskCheck != other.LaskCheck) return false;
			if (this.Counter1 != other.Counter1) return false;
			if (this.Counter2 != other.Counter2) return false;
			if (this.Counter3 != other.Counter3) return false;
			if (this.Counter4 != other.Counter4) return false;
			if (this.Counter5 != other.Counter5) return false;
			if (this.Counter6 != other.Counter6) return false;
			if (this.Counter7 != other.Counter7) return false;
			if (this.Counter8 != other.Counter8) return false;
			if (this.Counter9 != other.Counter9) return false;
			return this.CounterA == other.CounterA;
		}

		/// <summary>Retourne true si l'instance en paramètre a les mêmes valeurs que cette instance</summary>
		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this)) return true;
			var other = info as MfpCounter54Entity;
			if ((object) other == null) return false;
			return Equals(other);
		}
		
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this)) return true;
			var other = obj as MfpCounter54Entity;
			if ((object) other == null) return false;
			return Equals(other);
		}
		
		public static bool operator ==(MfpCounter54Entity a, MfpCounter54Entity b)
		{
			return (object) a != null ? a.Equals(b) : (object) b == null;
		}

		public static bool operator !=(MfpCounter54Entity a, MfpCounter54Entity b)
		{
			return (object) a != null ? !a.Equals(b) : (object) b != null;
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
			writer.WriteField(MfpCounters54Type.AttributesDefinition[0].Name, this.User);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[1].Name, this.QueueId);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[2].Name, this.Cookie);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[3].Name, this.LaskCheck);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[4].Name, this.Counter1);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[5].Name, this.Counter2);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[6].Name, this.Counter3);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[7].Name, this.Counter4);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[8].Name, this.Counter5);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[9].Name, this.Counter6);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[10].Name, this.Counter7);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[11].Name, this.Counter8);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[12].Name, this.Counter9);
			writer.WriteField(MfpCounters54Type.AttributesDefinition[13].Name, this.CounterA);

			writer.EndEntity();
		}
		
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 14; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null)
					return;
				var def = MfpCounters54Type.Instance[name];
				if (def == null)
					throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(def.Index)
				{
					case 0: this.User = reader.ReadFieldString(); break;
					case 1: this.QueueId = reader.ReadFieldString(); break;
					case 2: this.Cookie = reader.ReadFieldLong(); break;
					case 3: this.LaskCheck = reader.ReadFieldDateTime(); break;
					case 4: this.Counter1 = reader.ReadFieldInt(); break;
					case 5: this.Counter2 = reader.ReadFieldInt(); break;
					case 6: this.Counter3 = reader.ReadFieldInt(); break;
					case 7: this.Counter4 = reader.ReadFieldInt(); break;
					case 8: this.Counter5 = reader.ReadFieldInt(); break;
					case 9: this.Counter6 = reader.ReadFieldInt(); break;
					case 10: this.Counter7 = reader.ReadFieldInt(); break;
					case 11: this.Counter8 = reader.ReadFieldInt(); break;
					case 12: this.Counter9 = reader.ReadFieldInt(); break;
					case 13: this.CounterA = reader.ReadFieldInt(); break;
					default:
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");

				}
			}
			reader.CloseEntity();
		}
		
		public override string ToString()
		{
			return "MfpCounter:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.User + ":" + this.QueueId;
		}
	} // MfpCounter54Entity
}
