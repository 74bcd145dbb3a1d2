namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using Renvolia;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using System.CodeDom.Compiler;
	
	[Serializable()]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Location60Entity : StringBasedEntityInfo, IEquatable<Location60Entity>, IBinarySerializable
	{
		#region Public Fields...
		
		public string ParentId;
		
		public string Type;
		
		public string SubType;
		
		public string Name;
		
		public string Label;
		
		public string Description;
		
		public int Version;
		
		public DateTime? LastModified;
		
		public int Depth;
		
		public int Devices;
		
		public int DevicesNode;
		
		public int Servers;
		
		public int ServersNode;
		
		public bool Selectable;
		
		public bool Physical;
		
		public string ZoneId;
		
		public string CountryCode;
		
		public string CountryId;
		
		public string CityId;
		
		public string SiteId;
		#endregion
		#region Constructors...
		
		public Location60Entity()
		{
		}
		
		/// <summary>Clone Constructor</summary>
		public Location60Entity(Location60Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.Id = source.Id;
			this.ParentId = source.ParentId;
			this.Type = source.Type;
			this.SubType = source.SubType;
			this.Name = source.Name;
			this.Label = source.Label;
			this.Description = source.Description;
			this.Version = source.Version;
			this.LastModified = source.LastModified;
			this.Depth = source.Depth;
			this.Devices = source.Devices;
			this.DevicesNode = source.DevicesNode;
			this.Servers = source.Servers;
			this.ServersNode = source.ServersNode;
			this.Selectable = source.Selectable;
			this.Physical = source.Physical;
			this.ZoneId = source.ZoneId;
			this.CountryCode = source.CountryCode;
			this.CountryId = source.CountryId;
			this.CityId = source.CityId;
			this.SiteId = source.SiteId;
		}
		#endregion
		#region Public Methods (from EntityInfo)...
		
		public override IEntityType GetEntityType()
		{
			return Locations60Type.Instance;
		}
		#region Public Properties...
		[System.Xml.Serialization.XmlIgnore]
		public Locations60Type EntityType
		{
			get
			{
				return Locations60Type.Instance;
			}
		}
		#endregion
		public override string GetEntityName()
		{
			return "Locations";
		}
		
		public override int GetFieldsCount()
		{
			return 21;
		}
		
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			return Locations60Type.AttributesDefinition[index].Name;
		}
		
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			return Locations60Type.AttributesDefinition[index].Type;
		}
		
		public override object GetField(string field)
		{
			return GetField(Locations60Type.Instance.GetAttributeIndex(field));
		}
		
		public override object GetField(int index)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			switch(index)
			{
				case 0:
					return this.Id;
				case 1:
					return this.ParentId;
				case 2:
					return this.Type;
				case 3:
					return this.SubType;
				case 4:
					return this.Name;
				case 5:
					return this.Label;
				case 6:
					return this.Description;
				case 7:
					return this.Version;
				case 8:
					return this.LastModified;
				case 9:
					return this.Depth;
				case 10:
					return this.Devices;
				case 11:
					return this.DevicesNode;
				case 12:
					return this.Servers;
				case 13:
					return this.ServersNode;
				case 14:
					return this.Selectable;
				case 15:
					return this.Physical;
				case 16:
					return this.ZoneId;
				case 17:
					return this.CountryCode;
				case 18:
					return this.CountryId;
				case 19:
					return this.CityId;
				case 20:
					return this.SiteId;
			}
			throw new InvalidOperationException("Internal error for Location60Entity.GetField(" + index + ")");
		}
		
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			switch(index)
			{
				case 0:
					return this.Id;
				case 1:
					return this.ParentId;
				case 2:
					return this.Type;
				case 3:
					return this.SubType;
				case 4:
					return this.Name;
				case 5:
					return this.Label;
				case 6:
					return this.Description;
				case 7:
					return XmlEntitySerializer.ToString(this.Version);
				case 8:
					return XmlEntitySerializer.ToString(this.LastModified);
				case 9:
					return XmlEntitySerializer.ToString(this.Depth);
				case 10:
					return XmlEntitySerializer.ToString(this.Devices);
				case 11:
					return XmlEntitySerializer.ToString(this.DevicesNode);
				case 12:
					return XmlEntitySerializer.ToString(this.Servers);
				case 13:
					return XmlEntitySerializer.ToString(this.ServersNode);
				case 14:
					return XmlEntitySerializer.ToString(this.Selectable);
				case 15:
					return XmlEntitySerializer.ToString(this.Physical);
				case 16:
					return this.ZoneId;
				case 17:
					return this.CountryCode;
				case 18:
					return this.CountryId;
				case 19:
					return this.CityId;
				case 20:
					return this.SiteId;
			}
			throw new InvalidOperationException("Internal error for Location60Entity.GetField(" + index + ")");
		}
		
		public override void SetField(string field, object value)
		{
			SetField(Locations60Type.Instance.GetAttributeIndex(field), value);
		}
		
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			switch(index)
			{
				case 0:
					this.Id = (string) value; return;
				case 1:
					this.ParentId = (string) value; return;
				case 2:
					this.Type = (string) value; return;
				case 3:
					this.SubType = (string) value; return;
				case 4:
					this.Name = (string) value; return;
				case 5:
					this.Label = (string) value; return;
				case 6:
					this.Description = (string) value; return;
				case 7:
					this.Version = (value == null ? 0 : (int)value); return;
				case 8:
					this.LastModified = (DateTime?) value; return;
				case 9:
					this.Depth = (value == null ? 0 : (int)value); return;
				case 10:
					this.Devices = (value == null ? 0 : (int)value); return;
				case 11:
					this.DevicesNode = (value == null ? 0 : (int)value); return;
				case 12:
					this.Servers = (value == null ? 0 : (int)value); return;
				case 13:
					this.ServersNode = (value == null ? 0 : (int)value); return;
				case 14:
					this.Selectable = (value != null && (bool) value); return;
				case 15:
					this.Physical = (value != null && (bool) value); return;
				case 16:
					this.ZoneId = (string) value; return;
				case 17:
					this.CountryCode = (string) value; return;
				case 18:
					this.CountryId = (string) value; return;
				case 19:
					this.CityId = (string) value; return;
				case 20:
					this.SiteId = (string) value; return;
			}
			throw new InvalidOperationException("Internal error for Location60Entity.GetField(" + index + ")");
		}
		
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 21) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 21 fields in entity Locations");
			if (value == null) { SetField(index, null); return; }
			switch(index)
			{
				case 0:
					this.Id = value; return;
				case 1:
					this.ParentId = value; return;
				case 2:
					this.Type = value; return;
				case 3:
					this.SubType = value; return;
				case 4:
					this.Name = value; return;
				case 5:
					this.Label = value; return;
				case 6:
					this.Description = value; return;
				case 7:
					this.Version = XmlEntitySerializer.ToInt(value); return;
				case 8:
					this.LastModified = XmlEntitySerializer.ToDateTimeNullable(value); return;
				case 9:
					this.Depth = XmlEntitySerializer.ToInt(value); return;
				case 10:
					this.Devices = XmlEntitySerializer.ToInt(value); return;
				case 11:
					this.DevicesNode = XmlEntitySerializer.ToInt(value); return;
				case 12:
					this.Servers = XmlEntitySerializer.ToInt(value); return;
				case 13:
					this.ServersNode = XmlEntitySerializer.ToInt(value); return;
				case 14:
					this.Selectable = XmlEntitySerializer.ToBool(value); return;
				case 15:
					this.Physical = XmlEntitySerializer.ToBool(value); return;
				case 16:
					this.ZoneId = value; return;
				case 17:
					this.CountryCode = value; return;
				case 18:
					this.CountryId = value; return;
				case 19:
					this.CityId = value; return;
				case 20:
					this.SiteId = value; return;
			}
			throw new InvalidOperationException("Internal error for Location60Entity.SetFieldFromString(" + index + ")");
		}
		#endregion
		#region Public Methods (from IEntityInfo)
		
		public override IEntityInfo Copy()
		{
			return new Location60Entity(this);
		}
		#endregion
		#region Public Methods (construction, duplication)
		
		public Location60Entity Duplicate()
		{
			return new Location60Entity(this);
		}
		#endregion
		#region Protected Methods (for EntityInfo)...
		
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.Id)) { fieldIndex = 0; return false; }
			if (this.Type == null) { fieldIndex = 2; return false; }
			if (this.Name == null) { fieldIndex = 4; return false; }
			fieldIndex = -1;
			return true;
		}
		#endregion
		#region Equality...
		
		public bool Equals(Location60Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if (object.ReferenceEquals(other, null)) return false;
			return Equals(this.Id, other.Id)
			    && Equals(this.ParentId, other.ParentId)
			    && Equals(this.Type, other.Type)
			    && Equals(this.SubType, other.SubType)
			    && Equals(this.Name, other.Name)
			    && Equals(this.Label, other.Label)
			    && Equals(this.Description, other.Description)
			    && Equals(this.Version, other.Version)
			    && Equals(this.LastModified, other.LastModified)
			    && Equals(this.Depth, other.Depth)
			    && Equals(this.Devices, other.Devices)
			    && Equals(this.DevicesNode, other.DevicesNode)
			    && Equals(this.Servers, other.Servers)
			    && Equals(this.ServersNode, other.ServersNode)
			    && Equals(this.Selectable, other.Selectable)
			    && Equals(this.Physical, other.Physical)
			    && Equals(this.ZoneId, other.ZoneId)
			    && Equals(this.CountryCode, other.CountryCode)
			    && Equals(this.CountryId, other.CountryId)
			    && Equals(this.CityId, other.CityId)
			    && Equals(this.SiteId, other.SiteId);
		}
		
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			Location60Entity other = info as Location60Entity;
			if (object.ReferenceEquals(other, null)) return false;
			return Equals(other);
		}
		
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			Location60Entity other = obj as Location60Entity;
			if (object.ReferenceEquals(other, null)) return false;
			return Equals(other);
		}
		
		public static bool operator ==(Location60Entity a, Location60Entity b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}
		
		public static bool operator !=(Location60Entity a, Location60Entity b)
		{
			return (object)a == null ? (object)b != null : !a.Equals(b);
		}
		#endregion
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
			
			var mode = reader.OpenEntity("Locations", 21);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}
		#region Private Methods...
		
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(21);
			writer.Write(this.Id);
			writer.Write(this.ParentId);
			writer.Write(this.Type);
			writer.Write(this.SubType);
			writer.Write(this.Name);
			writer.Write(this.Label);
			writer.Write(this.Description);
			writer.Write(this.Version);
			writer.Write(this.LastModified);
			writer.Write(this.Depth);
			writer.Write(this.Devices);
			writer.Write(this.DevicesNode);
			writer.Write(this.Servers);
			writer.Write(this.ServersNode);
			writer.Write(this.Selectable);
			writer.Write(this.Physical);
			writer.Write(this.ZoneId);
			writer.Write(this.CountryCode);
			writer.Write(this.CountryId);
			writer.Write(this.CityId);
			writer.Write(this.SiteId);
			writer.EndEntity();
		}
		
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldString();
			this.ParentId = reader.ReadFieldString();
			this.Type = reader.ReadFieldString();
			this.SubType = reader.ReadFieldString();
			this.Name = reader.ReadFieldString();
			this.Label = reader.ReadFieldString();
			this.Description = reader.ReadFieldString();
			this.Version = reader.ReadFieldInt();
			this.LastModified = reader.ReadFieldDateTimeNullable();
			this.Depth = reader.ReadFieldInt();
			this.Devices = reader.ReadFieldInt();
			this.DevicesNode = reader.ReadFieldInt();
			this.Servers = reader.ReadFieldInt();
			this.ServersNode = reader.ReadFieldInt();
			this.Selectable = reader.ReadFieldBoolean();
			this.Physical = reader.ReadFieldBoolean();
			this.ZoneId = reader.ReadFieldString();
			this.CountryCode = reader.ReadFieldString();
			this.CountryId = reader.ReadFieldString();
			this.CityId = reader.ReadFieldString();
			this.SiteId = reader.ReadFieldString();
			reader.CloseEntity();
		}
		
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Locations", 21);
			writer.WriteField(Locations60Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Locations60Type.AttributesDefinition[1].Name, this.ParentId);
			writer.WriteField(Locations60Type.AttributesDefinition[2].Name, this.Type);
			writer.WriteField(Locations60Type.AttributesDefinition[3].Name, this.SubType);
			writer.WriteField(Locations60Type.AttributesDefinition[4].Name, this.Name);
			writer.WriteField(Locations60Type.AttributesDefinition[5].Name, this.Label);
			writer.WriteField(Locations60Type.AttributesDefinition[6].Name, this.Description);
			writer.WriteField(Locations60Type.AttributesDefinition[7].Name, this.Version);
			writer.WriteField(Locations60Type.AttributesDefinition[8].Name, this.LastModified);
			writer.WriteField(Locations60Type.AttributesDefinition[9].Name, this.Depth);
			writer.WriteField(Locations60Type.AttributesDefinition[10].Name, this.Devices);
			writer.WriteField(Locations60Type.AttributesDefinition[11].Name, this.DevicesNode);
			writer.WriteField(Locations60Type.AttributesDefinition[12].Name, this.Servers);
			writer.WriteField(Locations60Type.AttributesDefinition[13].Name, this.ServersNode);
			writer.WriteField(Locations60Type.AttributesDefinition[14].Name, this.Selectable);
			writer.WriteField(Locations60Type.AttributesDefinition[15].Name, this.Physical);
			writer.WriteField(Locations60Type.AttributesDefinition[16].Name, this.ZoneId);
			writer.WriteField(Locations60Type.AttributesDefinition[17].Name, this.CountryCode);
			writer.WriteField(Locations60Type.AttributesDefinition[18].Name, this.CountryId);
			writer.WriteField(Locations60Type.AttributesDefinition[19].Name, this.CityId);
			writer.WriteField(Locations60Type.AttributesDefinition[20].Name, this.SiteId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 21; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				var attrib = Locations60Type.Instance[fieldName];
				if (attrib == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch(attrib.Index)
				{
					case 0:
						this.Id = reader.ReadFieldString();
						break;
					case 1:
						this.ParentId = reader.ReadFieldString();
						break;
					case 2:
						this.Type = reader.ReadFieldString();
						break;
					case 3:
						this.SubType = reader.ReadFieldString();
						break;
					case 4:
						this.Name = reader.ReadFieldString();
						break;
					case 5:
						this.Label = reader.ReadFieldString();
						break;
					case 6:
						this.Description = reader.ReadFieldString();
						break;
					case 7:
						this.Version = reader.ReadFieldInt();
						break;
					case 8:
						this.LastModified = reader.ReadFieldDateTimeNullable();
						break;
					case 9:
						this.Depth = reader.ReadFieldInt();
						break;
					case 10:
						this.Devices = reader.ReadFieldInt();
						break;
					case 11:
						this.DevicesNode = reader.ReadFieldInt();
						break;
					case 12:
						this.Servers = reader.ReadFieldInt();
						break;
					case 13:
						this.ServersNode = reader.ReadFieldInt();
						break;
					case 14:
						this.Selectable = reader.ReadFieldBoolean();
						break;
					case 15:
						this.Physical = reader.ReadFieldBoolean();
						break;
					case 16:
						this.ZoneId = reader.ReadFieldString();
						break;
					case 17:
						this.CountryCode = reader.ReadFieldString();
						break;
					case 18:
						this.CountryId = reader.ReadFieldString();
						break;
					case 19:
						this.CityId = reader.ReadFieldString();
						break;
					case 20:
						this.SiteId = reader.ReadFieldString();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attrib.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		
		public override string ToString()
		{
			return "Locations:" + this.Id;
		}
		#endregion
	}
}
