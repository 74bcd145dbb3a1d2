namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.Globalization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary> Instance d'une entité "Member" (Version runtime 4.2)</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class Member42Entity : TrackableEntityInfo, IEquatable<Member42Entity>, IBinarySerializable
	{

		/// <summary>Identifiant du doc.</summary>
		public long DocId = -1;

		/// <summary>Identifiant du rôle.</summary>
		public long RoleId = -1;

		public Member42Entity()
		{
		}

		public Member42Entity(Member42Entity source)
		{
			Contract.NotNull(source);
			this.DocId = source.DocId;
			this.RoleId = source.RoleId;
		}

		public override IEntityType GetEntityType()
		{
			return Members42Type.Instance;
		}

		[System.Xml.Serialization.XmlIgnore]
		public Members42Type EntityType
		{
			get { return Members42Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "Member";
		}

		public override int GetFieldsCount()
		{
			return 2;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }
			return Members42Type.AttributesDefinition[index].Name;
		}

		public override System.Type GetFieldType(int index)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }
			return Members42Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(Members42Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }

			switch (index)
			{
				case 0: { return this.DocId; }
				case 1: { return this.RoleId; }
				default:
					throw new InvalidOperationException("Internal error for Member42Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }

			switch (index)
			{
				case 0: { return this.DocId != -1 ? this.DocId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null; }
				case 1: { return this.RoleId != -1 ? this.RoleId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null; }
				default:
					throw new InvalidOperationException("Internal error for Member42Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(Members42Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }

			switch (index)
			{
				case 0: { this.DocId = value == null ? 0L : ((long)(value)); return; }
				case 1: { this.RoleId = value == null ? 0L : ((long)(value)); return; }
				default:
					throw new InvalidOperationException("Internal error for Member42Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 2)
			{ throw new ArgumentOutOfRangeException("index", index, "There is only 2 fields in entity Member"); }
			if (value == null)
			{
				SetField(index, null);
				return;
			}

			switch (index)
			{
				case 0: { this.DocId = XmlEntitySerializer.ToLong(value); return; }
				case 1: { this.RoleId = XmlEntitySerializer.ToLong(value); return; }
				default:
					throw new InvalidOperationException("Internal error for Member42Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override Renvolia.Data.Entities.IEntityInfo Copy()
		{
			return new Member42Entity(this);
		}
		public Member42Entity Duplicate()
		{
			return new Member42Entity(this);
		}

		public override bool IsSame(Renvolia.Data.Entities.IEntityInfo info)
		{
			return Equals(info);
		}

		public override int GetHashCode()
		{
			int num = 0;
			num = num ^ this.DocId.GetHashCode();
			num = num ^ this.RoleId.GetHashCode();
			return num;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.DocId == 0L)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.RoleId == 0L)
			{
				fieldIndex = 1;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(Member42Entity other)
		{
			return (object)other == (object)this
				|| ((object)other != null
					&& this.DocId == other.DocId
					&& this.RoleId == other.RoleId
				);
		}

		public override bool Equals(Renvolia.Data.Entities.IEntityInfo info)
		{
			if ((object)info == (object)this)
			{ return true; }
			Member42Entity item = info as Member42Entity;
			return (object)item != null && Equals(item);
		}

		public override bool Equals(object obj)
		{
			if (obj == (object)this)
			{ return true; }
			Member42Entity item = obj as Member42Entity;
			return (object)item != null && Equals(item);
		}

		public static bool operator ==(Member42Entity a, Member42Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Member42Entity a, Member42Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		void Renvolia.Data.Entities.IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer);
			if (mode == BinarySerializationMode.Compact)
			{
				SerializeToCompactBinary(writer);
			}
			else
			{
				SerializeToFullBinary(writer);
			}
		}

		void Renvolia.Data.Entities.IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader);
			var mode = reader.OpenEntity("Member", 2);
			if (mode == BinarySerializationMode.Compact)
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
			writer.BeginEntity(2);
			writer.Write(this.DocId);
			writer.Write(this.RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.DocId = reader.ReadFieldLong();
			this.RoleId = reader.ReadFieldLong();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Member", 2);
			writer.WriteField(Members42Type.AttributesDefinition[0].Name, this.DocId);
			writer.WriteField(Members42Type.AttributesDefinition[1].Name, this.RoleId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int n = 0; n < 2; n++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null)
				{
					return;
				}
				var def = Members42Type.Instance[name];
				if (def == null)
				{
					throw new InvalidOperationException("Unknown field '" + name + "'");
				}
				switch (def.Index)
				{
					case 0: { this.DocId = reader.ReadFieldLong(); break; }
					case 1: { this.RoleId = reader.ReadFieldLong(); break; }
					default:
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		public override string ToString()
		{
			return "Member:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.DocId.ToString() + ":" + this.RoleId.ToString();
		}
	}
}
