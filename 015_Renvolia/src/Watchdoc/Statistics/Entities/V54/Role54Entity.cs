#pragma warning disable
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using System.Data.Common;

using Renvolia;
using Renvolia.IO;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System.CodeDom.Compiler;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	/// <summary>Implements the serialization of Role entities.</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class Role54Entity : IdentityBasedEntityInfo, IEquatable<Role54Entity>, IBinarySerializable
	{

		#region Public Fields...

		#region Filter...

		public string Filter;

		#endregion

		#region Name...

		public string Name;

		#endregion

		#region Description...

		public string Description;

		#endregion

		#endregion

		#region Constructors...

		public Role54Entity()
		{
		}

		public Role54Entity(Role54Entity source)
		{
			Contract.NotNull(source, nameof(source));

			this.Id = source.Id;

			this.Filter = source.Filter;

			this.Name = source.Name;

			this.Description = source.Description;
		}

		#endregion

		#region Entity Infos...

		public override IEntityType GetEntityType()
		{
			return Roles54Type.Instance;
		}

		[XmlIgnore]
		public new Roles54Type EntityType
		{
			get { return Roles54Type.Instance; }
		}

		#region Reflection...

		public override string GetEntityName()
		{
			return @"Role";
		}

		/// <summary>Returns the number of field of the Role entity type</summary>
		public override int GetFieldsCount()
		{
			return 4;
		}

		/// <summary>Returns the name of a field, given its index.</summary>
		/// <remarks>The order of the fields has the same order than they are declared in the entity.</remarks>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			return Roles54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Returns the type of a field, given its index.</summary>
		/// <remarks>The order of the fields has the same order than they are declared in the entity.</remarks>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			return Roles54Type.AttributesDefinition[index].Type;
		}

		#endregion

		#region Fields accessors...

		/// <summary>Returns the value of a field, given its name</summary>
		/// <param name="field"></param>
		/// <returns></returns>
		public override object GetField(string field)
		{
			return GetField(Roles54Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of a field, given its index</summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");

			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Filter;
				case 2: return this.Name;
				case 3: return this.Description;
				default: throw new InvalidOperationException("Internal error for Role54Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Retourne la valeur d'un champ s'il est non-null, ou null</summary>
		/// <param name="index"></param>
		/// <returns>null ou la valeur, en string</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index est en dehors de la portée des index possibles</exception>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");

			switch (index)
			{
				case 0:
				{
					if (this.Id != -1L) return this.Id.ToString(CultureInfo.InvariantCulture);
					return null;
				}
				case 1: { return this.Filter;  }
				case 2: { return this.Name;  }
				case 3: { return this.Description;  }
				default: throw new InvalidOperationException("Internal error for Role54Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Set the value of a field, given its name</summary>
		public override void SetField(string field, object value)
		{
			SetField(Roles54Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Set the value of a field, given its index</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");

			switch (index)
			{
				case 0: this.Id = value == null ? 0L : (long)value; break;
				case 1: this.Filter = (string)value; break;
				case 2: this.Name = (string)value; break;
				case 3: this.Description = (string)value; break;
				default: throw new InvalidOperationException("Internal error for Role54Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Set a field from a value in string form</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 4 fields in entity Role");
			if (value == null)
			{
				SetField(index, null);
				return;
			}

			switch (index)
			{
				case 0: { this.Id = XmlEntitySerializer.ToLong(value); break; }
				case 1: { this.Filter = value; break; }
				case 2: { this.Name = value; break; }
				case 3: { this.Description = value; break; }
				default: throw new InvalidOperationException("Internal error for Role54Entity.SetFieldFromString(" + index + ")");
			}
		}

		#endregion

		public override IEntityInfo Copy()
		{
			return new Role54Entity(this);
		}

		public Role54Entity Duplicate()
		{
			return new Role54Entity(this);
		} 

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0L)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.Filter == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.Name == null)
			{
				fieldIndex = 2;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#endregion

		#region Equals...

		public bool Equals(Role54Entity other)
		{
			return object.ReferenceEquals(other, this) || (
				(object)other != null
				&& this.Id == other.Id
				&& this.Filter == other.Filter
				&& this.Name == other.Name
				&& this.Description == other.Description

			);
		}

		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this)) return true;
			var other = info as Role54Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(Object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var other = obj as Role54Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator ==(Role54Entity a, Role54Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator !=(Role54Entity a, Role54Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		#endregion

		#region IBinarySerializable Members...

		/// <summary>Serializes this instance to a binary buffer.</summary>
		/// <param name="writer">Binary writer used to serialize the entity</param>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact) {
				SerializeToCompactBinary(writer);
			} else {
				SerializeToFullBinary(writer);
			}
		} 

		/// <summary>Deserialize an instance from a binary buffer.</summary>
		/// <param name="reader">Binary reader used to deserialize the entity</param>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("Role", 4);
			if (mode == BinarySerializationMode.Compact) {
				DeserializeFromCompactBinary(reader);
			} else {
				DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(4);
			writer.Write(this.Id);
			writer.Write(this.Filter);
			writer.Write(this.Name);
			writer.Write(this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Filter = reader.ReadFieldString();
			this.Name = reader.ReadFieldString();
			this.Description = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(@"Role", 4);
			writer.WriteField(Roles54Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Roles54Type.AttributesDefinition[1].Name, this.Filter);
			writer.WriteField(Roles54Type.AttributesDefinition[2].Name, this.Name);
			writer.WriteField(Roles54Type.AttributesDefinition[3].Name, this.Description);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 4; i++)
			{
				string field = reader.ReadNextFieldName();
				if (field == null)
				{
					return;
				}
				var attrib = Roles54Type.Instance[field];
				if (attrib == null)
				{
					throw new InvalidOperationException("Unknown field '" + field + "'");
				}

				switch (attrib.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Filter = reader.ReadFieldString(); break;
					case 2: this.Name = reader.ReadFieldString(); break;
					case 3: this.Description = reader.ReadFieldString(); break;
					default: throw new InvalidOperationException("Unknown field '" + attrib.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		#region ToString...

		public override string ToString()
		{
			return "Role:" + this.Id.ToString(CultureInfo.InvariantCulture) + "";
		}

		#endregion


	}

}
#pragma warning restore
