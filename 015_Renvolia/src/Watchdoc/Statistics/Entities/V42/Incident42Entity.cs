using System;
using System.Xml.Serialization;
using System.Globalization;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;

using Renvolia.Data.Entities;
using Renvolia;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	#pragma warning disable 1591

#region Entity class...
	/// <summary>Entité <see cref="Incident42Entity">Incident</see></summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable]
	public sealed class Incident42Entity : IdentityBasedEntityInfo, IEquatable<Incident42Entity>, IBinarySerializable
	{

		#region Fields...

		public int Code;
		public long? DocId;
		public DateTime DateCreated;
		public string Queue;
		public string Error;
		public string Description;
		public bool IsRefund;
		public bool IsDeleted;
		public int Type;
		public string User;
		public string Title;
		public string Station;
		public int CacheYear;
		public int CacheMonth;
		public int CacheDay;
		public int CacheHour;
		public int CacheDayOfWeek;
		public int CacheMinute;
		public string QueueGroup;
		public string QueueSite;
		public DateTime? DateResolved;
		public int? MovedFlag;
		public long? SourceId;

		#endregion

		#region Constructors...

		public Incident42Entity()
		{ }

		public Incident42Entity(Incident42Entity source)
		{
			Contract.NotNull(source, nameof(source));
			this.Id = source.Id;
			this.Code = source.Code;
			this.DocId = source.DocId;
			this.DateCreated = source.DateCreated;
			this.Queue = source.Queue;
			this.Error = source.Error;
			this.Description = source.Description;
			this.IsRefund = source.IsRefund;
			this.IsDeleted = source.IsDeleted;
			this.Type = source.Type;
			this.User = source.User;
			this.Title = source.Title;
			this.Station = source.Station;
			this.CacheYear = source.CacheYear;
			this.CacheMonth = source.CacheMonth;
			this.CacheDay = source.CacheDay;
			this.CacheHour = source.CacheHour;
			this.CacheDayOfWeek = source.CacheDayOfWeek;
			this.CacheMinute = source.CacheMinute;
			this.QueueGroup = source.QueueGroup;
			this.QueueSite = source.QueueSite;
			this.DateResolved = source.DateResolved;
			this.MovedFlag = source.MovedFlag;
			this.SourceId = source.SourceId;
		}

		#endregion

		#region EntityInfo Methods...

		public override IEntityType GetEntityType()
		{
			return Incidents42Type.Instance;
		}

		[XmlIgnore]
		public Incidents42Type EntityType => Incidents42Type.Instance;

		public override string GetEntityName()
		{
			return "Incident";
		}

		public override int GetFieldsCount()
		{
			return 24;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			return Incidents42Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			return Incidents42Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(Incidents42Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: return this.Id;
				case 1: return this.Code;
				case 2: return this.DocId;
				case 3: return this.DateCreated;
				case 4: return this.Queue;
				case 5: return this.Error;
				case 6: return this.Description;
				case 7: return this.IsRefund;
				case 8: return this.IsDeleted;
				case 9: return this.Type;
				case 10: return this.User;
				case 11: return this.Title;
				case 12: return this.Station;
				case 13: return this.CacheYear;
				case 14: return this.CacheMonth;
				case 15: return this.CacheDay;
				case 16: return this.CacheHour;
				case 17: return this.CacheDayOfWeek;
				case 18: return this.CacheMinute;
				case 19: return this.QueueGroup;
				case 20: return this.QueueSite;
				case 21: return this.DateResolved;
				case 22: return this.MovedFlag;
				case 23: return this.SourceId;
			}
			throw new InvalidOperationException("Internal error for Incident42Entity.GetField(" + index + ")");
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: return this.Id != -1 ? this.Id.ToString(CultureInfo.InvariantCulture) : null;
				case 1: return XmlEntitySerializer.ToString(this.Code);
				case 2: return (this.DocId.HasValue && this.DocId.Value != -1) ? this.DocId.Value.ToString(CultureInfo.InvariantCulture) : null;
				case 3: return XmlEntitySerializer.ToString(this.DateCreated);
				case 4: return this.Queue;
				case 5: return this.Error;
				case 6: return this.Description;
				case 7: return XmlEntitySerializer.ToString(this.IsRefund);
				case 8: return XmlEntitySerializer.ToString(this.IsDeleted);
				case 9: return XmlEntitySerializer.ToString(this.Type);
				case 10: return this.User;
				case 11: return this.Title;
				case 12: return this.Station;
				case 13: return XmlEntitySerializer.ToString(this.CacheYear);
				case 14: return XmlEntitySerializer.ToString(this.CacheMonth);
				case 15: return XmlEntitySerializer.ToString(this.CacheDay);
				case 16: return XmlEntitySerializer.ToString(this.CacheHour);
				case 17: return XmlEntitySerializer.ToString(this.CacheDayOfWeek);
				case 18: return XmlEntitySerializer.ToString(this.CacheMinute);
				case 19: return this.QueueGroup;
				case 20: return this.QueueSite;
				case 21: return XmlEntitySerializer.ToString(this.DateResolved);
				case 22: return XmlEntitySerializer.ToString(this.MovedFlag);
				case 23: return (this.SourceId.HasValue && this.SourceId.Value != -1) ? this.SourceId.Value.ToString(CultureInfo.InvariantCulture) : null;
			}
			throw new InvalidOperationException("Internal error for Incident42Entity.GetField(" + index + ")");
		}

		public override void SetField(string field, object value)
		{
			SetField(Incidents42Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: this.Id = value == null ? default(long) : (long) value; break;
				case 1: this.Code = value == null ? default(int) : (int) value; break;
				case 2: this.DocId = (long?) value; break;
				case 3: this.DateCreated = value == null ? default(DateTime) : (DateTime) value; break;
				case 4: this.Queue = (string) value; break;
				case 5: this.Error = (string) value; break;
				case 6: this.Description = (string) value; break;
				case 7: this.IsRefund = value != null && (bool) value; break;
				case 8: this.IsDeleted = value != null && (bool) value; break;
				case 9: this.Type = value == null ? default(int) : (int) value; break;
				case 10: this.User = (string) value; break;
				case 11: this.Title = (string) value; break;
				case 12: this.Station = (string) value; break;
				case 13: this.CacheYear = value == null ? default(int) : (int) value; break;
				case 14: this.CacheMonth = value == null ? default(int) : (int) value; break;
				case 15: this.CacheDay = value == null ? default(int) : (int) value; break;
				case 16: this.CacheHour = value == null ? default(int) : (int) value; break;
				case 17: this.CacheDayOfWeek = value == null ? default(int) : (int) value; break;
				case 18: this.CacheMinute = value == null ? default(int) : (int) value; break;
				case 19: this.QueueGroup = (string) value; break;
				case 20: this.QueueSite = (string) value; break;
				case 21: this.DateResolved = (DateTime?) value; break;
				case 22: this.MovedFlag = (int?) value; break;
				case 23: this.SourceId = (long?) value; break;
				default: throw new InvalidOperationException("Internal error for Incident42Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			if (value == null) { SetField(index, null); return; }
			switch(index)
			{
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;
				case 1: this.Code = XmlEntitySerializer.ToInt(value); break;
				case 2: this.DocId = XmlEntitySerializer.ToLongNullable(value); break;
				case 3: this.DateCreated = XmlEntitySerializer.ToDateTime(value); break;
				case 4: this.Queue = value; break;
				case 5: this.Error = value; break;
				case 6: this.Description = value; break;
				case 7: this.IsRefund = XmlEntitySerializer.ToBool(value); break;
				case 8: this.IsDeleted = XmlEntitySerializer.ToBool(value); break;
				case 9: this.Type = XmlEntitySerializer.ToInt(value); break;
				case 10: this.User = value; break;
				case 11: this.Title = value; break;
				case 12: this.Station = value; break;
				case 13: this.CacheYear = XmlEntitySerializer.ToInt(value); break;
				case 14: this.CacheMonth = XmlEntitySerializer.ToInt(value); break;
				case 15: this.CacheDay = XmlEntitySerializer.ToInt(value); break;
				case 16: this.CacheHour = XmlEntitySerializer.ToInt(value); break;
				case 17: this.CacheDayOfWeek = XmlEntitySerializer.ToInt(value); break;
				case 18: this.CacheMinute = XmlEntitySerializer.ToInt(value); break;
				case 19: this.QueueGroup = value; break;
				case 20: this.QueueSite = value; break;
				case 21: this.DateResolved = XmlEntitySerializer.ToDateTimeNullable(value); break;
				case 22: this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;
				case 23: this.SourceId = XmlEntitySerializer.ToLongNullable(value); break;
				default: throw new InvalidOperationException("Internal error for Incident42Entity.SetFieldFromString(" + index + ")");
			}
		}

		#endregion

		#region EntityBase Methods

		public override IEntityInfo Copy()
		{
			return new Incident42Entity(this);
		}

		/// <summary>Créer une copie de cette entité</summary>
		public Incident42Entity Duplicate()
		{
			return new Incident42Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0L) { fieldIndex = 0; return false; }
			if (this.DateCreated == DateTime.MinValue) { fieldIndex = 3; return false; }
			if (this.Error == null) { fieldIndex = 5; return false; }
			fieldIndex = -1;
			return true;
		}

		#endregion
		#region IEquatable<Incident42Entity>...

		public bool Equals(Incident42Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			return (other != null
				&& this.Id == other.Id
				&& this.Code == other.Code
				&& this.DocId == other.DocId
				&& this.DateCreated == other.DateCreated
				&& this.Queue == other.Queue
				&& this.Error == other.Error
				&& this.Description == other.Description
				&& this.IsRefund == other.IsRefund
				&& this.IsDeleted == other.IsDeleted
				&& this.Type == other.Type
				&& this.User == other.User
				&& this.Title == other.Title
				&& this.Station == other.Station
				&& this.CacheYear == other.CacheYear
				&& this.CacheMonth == other.CacheMonth
				&& this.CacheDay == other.CacheDay
				&& this.CacheHour == other.CacheHour
				&& this.CacheDayOfWeek == other.CacheDayOfWeek
				&& this.CacheMinute == other.CacheMinute
				&& this.QueueGroup == other.QueueGroup
				&& this.QueueSite == other.QueueSite
				&& this.DateResolved == other.DateResolved
				&& this.MovedFlag == other.MovedFlag
				&& this.SourceId == other.SourceId
			);
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			return (info is Incident42Entity) && this.Equals((Incident42Entity) info);
		}

		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			return (obj is Incident42Entity) && this.Equals((Incident42Entity) obj);
		}

		public static bool operator ==(Incident42Entity a, Incident42Entity b)
		{
			if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(Incident42Entity a, Incident42Entity b)
		{
			if (ReferenceEquals(a, null)) return !ReferenceEquals(b, null);
			return !a.Equals(b);
		}

		#endregion

		#region IBinarySerializable...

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
			BinarySerializationMode mode = reader.OpenEntity("Incident", 24);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(24);
			writer.Write(this.Id);
			writer.Write(this.Code);
			writer.Write(this.DocId);
			writer.Write(this.DateCreated);
			writer.Write(this.Queue);
			writer.Write(this.Error);
			writer.Write(this.Description);
			writer.Write(this.IsRefund);
			writer.Write(this.IsDeleted);
			writer.Write(this.Type);
			writer.Write(this.User);
			writer.Write(this.Title);
			writer.Write(this.Station);
			writer.Write(this.CacheYear);
			writer.Write(this.CacheMonth);
			writer.Write(this.CacheDay);
			writer.Write(this.CacheHour);
			writer.Write(this.CacheDayOfWeek);
			writer.Write(this.CacheMinute);
			writer.Write(this.QueueGroup);
			writer.Write(this.QueueSite);
			writer.Write(this.DateResolved);
			writer.Write(this.MovedFlag);
			writer.Write(this.SourceId);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Code = reader.ReadFieldInt();
			this.DocId = reader.ReadFieldLongNullable();
			this.DateCreated = reader.ReadFieldDateTime();
			this.Queue = reader.ReadFieldString();
			this.Error = reader.ReadFieldString();
			this.Description = reader.ReadFieldString();
			this.IsRefund = reader.ReadFieldBoolean();
			this.IsDeleted = reader.ReadFieldBoolean();
			this.Type = reader.ReadFieldInt();
			this.User = reader.ReadFieldString();
			this.Title = reader.ReadFieldString();
			this.Station = reader.ReadFieldString();
			this.CacheYear = reader.ReadFieldInt();
			this.CacheMonth = reader.ReadFieldInt();
			this.CacheDay = reader.ReadFieldInt();
			this.CacheHour = reader.ReadFieldInt();
			this.CacheDayOfWeek = reader.ReadFieldInt();
			this.CacheMinute = reader.ReadFieldInt();
			this.QueueGroup = reader.ReadFieldString();
			this.QueueSite = reader.ReadFieldString();
			this.DateResolved = reader.ReadFieldDateTimeNullable();
			this.MovedFlag = reader.ReadFieldIntNullable();
			this.SourceId = reader.ReadFieldLongNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Incident", 24);
			writer.WriteField(Incidents42Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Incidents42Type.AttributesDefinition[1].Name, this.Code);
			writer.WriteField(Incidents42Type.AttributesDefinition[2].Name, this.DocId);
			writer.WriteField(Incidents42Type.AttributesDefinition[3].Name, this.DateCreated);
			writer.WriteField(Incidents42Type.AttributesDefinition[4].Name, this.Queue);
			writer.WriteField(Incidents42Type.AttributesDefinition[5].Name, this.Error);
			writer.WriteField(Incidents42Type.AttributesDefinition[6].Name, this.Description);
			writer.WriteField(Incidents42Type.AttributesDefinition[7].Name, this.IsRefund);
			writer.WriteField(Incidents42Type.AttributesDefinition[8].Name, this.IsDeleted);
			writer.WriteField(Incidents42Type.AttributesDefinition[9].Name, this.Type);
			writer.WriteField(Incidents42Type.AttributesDefinition[10].Name, this.User);
			writer.WriteField(Incidents42Type.AttributesDefinition[11].Name, this.Title);
			writer.WriteField(Incidents42Type.AttributesDefinition[12].Name, this.Station);
			writer.WriteField(Incidents42Type.AttributesDefinition[13].Name, this.CacheYear);
			writer.WriteField(Incidents42Type.AttributesDefinition[14].Name, this.CacheMonth);
			writer.WriteField(Incidents42Type.AttributesDefinition[15].Name, this.CacheDay);
			writer.WriteField(Incidents42Type.AttributesDefinition[16].Name, this.CacheHour);
			writer.WriteField(Incidents42Type.AttributesDefinition[17].Name, this.CacheDayOfWeek);
			writer.WriteField(Incidents42Type.AttributesDefinition[18].Name, this.CacheMinute);
			writer.WriteField(Incidents42Type.AttributesDefinition[19].Name, this.QueueGroup);
			writer.WriteField(Incidents42Type.AttributesDefinition[20].Name, this.QueueSite);
			writer.WriteField(Incidents42Type.AttributesDefinition[21].Name, this.DateResolved);
			writer.WriteField(Incidents42Type.AttributesDefinition[22].Name, this.MovedFlag);
			writer.WriteField(Incidents42Type.AttributesDefinition[23].Name, this.SourceId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 24; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				IEntityAttributeDefinition attr = Incidents42Type.Instance[name];
				if (attr == null)
					throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(attr.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Code = reader.ReadFieldInt(); break;
					case 2: this.DocId = reader.ReadFieldLongNullable(); break;
					case 3: this.DateCreated = reader.ReadFieldDateTime(); break;
					case 4: this.Queue = reader.ReadFieldString(); break;
					case 5: this.Error = reader.ReadFieldString(); break;
					case 6: this.Description = reader.ReadFieldString(); break;
					case 7: this.IsRefund = reader.ReadFieldBoolean(); break;
					case 8: this.IsDeleted = reader.ReadFieldBoolean(); break;
					case 9: this.Type = reader.ReadFieldInt(); break;
					case 10: this.User = reader.ReadFieldString(); break;
					case 11: this.Title = reader.ReadFieldString(); break;
					case 12: this.Station = reader.ReadFieldString(); break;
					case 13: this.CacheYear = reader.ReadFieldInt(); break;
					case 14: this.CacheMonth = reader.ReadFieldInt(); break;
					case 15: this.CacheDay = reader.ReadFieldInt(); break;
					case 16: this.CacheHour = reader.ReadFieldInt(); break;
					case 17: this.CacheDayOfWeek = reader.ReadFieldInt(); break;
					case 18: this.CacheMinute = reader.ReadFieldInt(); break;
					case 19: this.QueueGroup = reader.ReadFieldString(); break;
					case 20: this.QueueSite = reader.ReadFieldString(); break;
					case 21: this.DateResolved = reader.ReadFieldDateTimeNullable(); break;
					case 22: this.MovedFlag = reader.ReadFieldIntNullable(); break;
					case 23: this.SourceId = reader.ReadFieldLongNullable(); break;
					default: throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		#region ToString()...

		public override string ToString()
		{
			return "Incident:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}

		#endregion

	}
#endregion

#region Store class...

	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[System.Serializable]
	[EntitySqlSchema("members", Version = 10, FieldPrefix = "mbr", SerializedSchema = "#mbrDOC|#mbrROLE")]
	public sealed class Members42Table : EntityStore<Member42Entity>
	{

		#region Constructors...

		public Members42Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal Members42Table(Members42Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region Virtual methods implementation...

		public override Renvolia.Data.SqlInsertQuery GetInsertQuery(SqlProxy proxy, Member42Entity entity) 
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 2;
			query.AddValueOrNULL(entity.DocId, -1L);
			query.AddValueOrNULL(entity.RoleId, -1L);
			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Member42Entity entity) 
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Member42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Member42Entity entity, Member42Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Member42Entity entity, Member42Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool insert = before == default(Member42Entity);
			query.ValuesCountHint = 2;
			if (insert || entity.DocId != before.DocId) query.AddSetValueOrNULL(ColumnNameForPropertyDocId, entity.DocId, -1L);
			if (insert || entity.RoleId != before.RoleId) query.AddSetValueOrNULL(ColumnNameForPropertyRoleId, entity.RoleId, -1L);
			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return query;
		}

		public override Member42Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		#endregion

		#region Metadata...

		/// <summary>Colonnes SQL de la table</summary>
		public static readonly string[] Columns = new string[] { "mbrDOC", "mbrROLE" };
		public const string ColumnNameForPropertyDocId = "mbrDOC";
		public const string ColumnNameForPropertyRoleId = "mbrROLE";

		#endregion

		#region Helper Methods...

		#region FromReader(...)

		public static Member42Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 2) throw new ArgumentException($"Expecting 2 fields (got {reader.FieldCount}). Check that you are reading from a Member table, and that the Database version is correct", nameof(reader));
			var entity = new Member42Entity();
			entity.DocId = SqlHelper.GetFieldLong(reader, 0, -1);
			entity.RoleId = SqlHelper.GetFieldLong(reader, 1, -1);
			return entity;
		}
		#endregion

		#region GetColumnIndex(...)

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch(columnName)
			{
				case ColumnNameForPropertyDocId: return 0;
				case ColumnNameForPropertyRoleId: return 1;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Member", nameof(columnName));
			}
		}
		#endregion

		#region GetColumnName(...)

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		#endregion

		#region MapToColumn(...)

		public static string MapToColumn(string attributeName)
		{
			return Columns[Members42Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Members42Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

		#endregion
	}

#endregion

#region Type class...

	/// <summary>Informations sur les Members en base 42</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members42Type : EntityType<Member42Entity>
	{
		private Members42Type()
			: base("Members", "Member", AttributesDefinition, RelationshipsDefinition)
		{ }

		// Names

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition DocId => AttributesDefinition[0];
			public IEntityAttributeDefinition RoleId => AttributesDefinition[1];
		}

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
			new EntityAttribute<long>(0, "DocId", EntityAttributeProperties.Strict | EntityAttributeProperties.Nullable, 8)
			, new EntityAttribute<long>(1, "RoleId", EntityAttributeProperties.Strict | EntityAttributeProperties.Nullable, 8)
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		public static readonly Members42Type Instance = new Members42Type();
	}

	#pragma warning restore 1591
#endregion
}
