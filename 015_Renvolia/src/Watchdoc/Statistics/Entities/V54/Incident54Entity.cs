using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Data.Entities;
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incident54Entity : IdentityBasedEntityInfo, IEquatable<Incident54Entity>, IBinarySerializable
	{
		/// <summary>Incident error code</summary>
		public int Code;

		/// <summary>Incident document reference</summary>
		public long? DocId;

		/// <summary>Date of incident (UTC)</summary>
		public DateTime DateCreated;

		/// <summary>Name of the queue in which this spool was</summary>
		public string Queue;

		/// <summary>Error message</summary>
		public string Error;

		/// <summary>Extra information about error</summary>
		public string Description;

		/// <summary>True if document is a refund</summary>
		public bool IsRefund;

		/// <summary>True if document is deleted (but not purges)</summary>
		public bool IsDeleted;

		/// <summary>Type of the incident</summary>
		public int Type;

		/// <summary>Owner of the document</summary>
		public string User;

		/// <summary>Title of document</summary>
		public string Title;

		/// <summary>Name of the station that submitted the document</summary>
		public string Station;

		/// <summary>Date of incident (UTC) : Year</summary>
		public int CacheYear;

		/// <summary>Date of incident (UTC) : Month</summary>
		public int CacheMonth;

		/// <summary>Date of incident (UTC) : Day</summary>
		public int CacheDay;

		/// <summary>Date of incident (UTC) : Hour (0-23)</summary>
		public int CacheHour;

		/// <summary>Date of incident (UTC) : DayOfWeek</summary>
		public int CacheDayOfWeek;

		/// <summary>Date of incident (UTC) : Minutes</summary>
		public int CacheMinute;

		/// <summary>Cached version of the 'Group' property of the queue</summary>
		public string QueueGroup;

		/// <summary>Cached version of the 'Site' property of the queue</summary>
		public string QueueSite;

		/// <summary>Date of validation by operator</summary>
		public DateTime? DateResolved;

		/// <summary>Incident moved to another site flag (not implemented)</summary>
		public int? MovedFlag;

		/// <summary>Spool id of the original error</summary>
		public long? SourceId;

		public Incident54Entity()
		{
		}

		public Incident54Entity(Incident54Entity source)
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

		public override IEntityType GetEntityType()
		{
			return Incidents54Type.Instance;
		}

		[XmlIgnore]
		public Incidents54Type EntityType
		{
			get { return Incidents54Type.Instance; }
		}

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
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			return Incidents54Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			return Incidents54Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return this.GetField(Incidents54Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			switch(index)
			{
				case 0:
					return (object)this.Id;
				case 1:
					return (object)this.Code;
				case 2:
					return (object)this.DocId;
				case 3:
					return (object)this.DateCreated;
				case 4:
					return (object)this.Queue;
				case 5:
					return (object)this.Error;
				case 6:
					return (object)this.Description;
				case 7:
					return (object)this.IsRefund;
				case 8:
					return (object)this.IsDeleted;
				case 9:
					return (object)this.Type;
				case 10:
					return (object)this.User;
				case 11:
					return (object)this.Title;
				case 12:
					return (object)this.Station;
				case 13:
					return (object)this.CacheYear;
				case 14:
					return (object)this.CacheMonth;
				case 15:
					return (object)this.CacheDay;
				case 16:
					return (object)this.CacheHour;
				case 17:
					return (object)this.CacheDayOfWeek;
				case 18:
					return (object)this.CacheMinute;
				case 19:
					return (object)this.QueueGroup;
				case 20:
					return (object)this.QueueSite;
				case 21:
					return (object)this.DateResolved;
				case 22:
					return (object)this.MovedFlag;
				case 23:
					return (object)this.SourceId;
				default:
					throw new InvalidOperationException("Internal error for Incident54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			switch(index)
			{
				case 0:
					return this.Id == -1L ? default(string) : this.Id.ToString(CultureInfo.InvariantCulture);
				case 1:
					return XmlEntitySerializer.ToString(this.Code);
				case 2:
					return !(this.DocId != null && this.DocId.GetValueOrDefault() != (long)-1) ? default(string) : ((long)this.DocId).ToString(CultureInfo.InvariantCulture);
				case 3:
					return XmlEntitySerializer.ToString(this.DateCreated);
				case 4:
					return this.Queue;
				case 5:
					return this.Error;
				case 6:
					return this.Description;
				case 7:
					return XmlEntitySerializer.ToString(this.IsRefund);
				case 8:
					return XmlEntitySerializer.ToString(this.IsDeleted);
				case 9:
					return XmlEntitySerializer.ToString(this.Type);
				case 10:
					return this.User;
				case 11:
					return this.Title;
				case 12:
					return this.Station;
				case 13:
					return XmlEntitySerializer.ToString(this.CacheYear);
				case 14:
					return XmlEntitySerializer.ToString(this.CacheMonth);
				case 15:
					return XmlEntitySerializer.ToString(this.CacheDay);
				case 16:
					return XmlEntitySerializer.ToString(this.CacheHour);
				case 17:
					return XmlEntitySerializer.ToString(this.CacheDayOfWeek);
				case 18:
					return XmlEntitySerializer.ToString(this.CacheMinute);
				case 19:
					return this.QueueGroup;
				case 20:
					return this.QueueSite;
				case 21:
					return XmlEntitySerializer.ToString(this.DateResolved);
				case 22:
					return XmlEntitySerializer.ToString(this.MovedFlag);
				case 23:
					return !(this.SourceId != null && this.SourceId.GetValueOrDefault() != (long)-1) ? default(string) : ((long)this.SourceId).ToString(CultureInfo.InvariantCulture);
				default:
					throw new InvalidOperationException("Internal error for Incident54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			this.SetField(Incidents54Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			switch(index)
			{
				case 0:
					this.Id = value == null ? (long)0 : (long)value;
					return;
				case 1:
					this.Code = value == null ? (int)0 : (int)value;
					return;
				case 2:
					this.DocId = (long?)value;
					return;
				case 3:
					this.DateCreated = value == null ? DateTime.MinValue : (DateTime)value;
					return;
				case 4:
					this.Queue = (string)value;
					return;
				case 5:
					this.Error = (string)value;
					return;
				case 6:
					this.Description = (string)value;
					return;
				case 7:
					this.IsRefund = value == null ? false : (bool)value;
					return;
				case 8:
					this.IsDeleted = value == null ? false : (bool)value;
					return;
				case 9:
					this.Type = value == null ? (int)0 : (int)value;
					return;
				case 10:
					this.User = (string)value;
					return;
				case 11:
					this.Title = (string)value;
					return;
				case 12:
					this.Station = (string)value;
					return;
				case 13:
					this.CacheYear = value == null ? (int)0 : (int)value;
					return;
				case 14:
					this.CacheMonth = value == null ? (int)0 : (int)value;
					return;
				case 15:
					this.CacheDay = value == null ? (int)0 : (int)value;
					return;
				case 16:
					this.CacheHour = value == null ? (int)0 : (int)value;
					return;
				case 17:
					this.CacheDayOfWeek = value == null ? (int)0 : (int)value;
					return;
				case 18:
					this.CacheMinute = value == null ? (int)0 : (int)value;
					return;
				case 19:
					this.QueueGroup = (string)value;
					return;
				case 20:
					this.QueueSite = (string)value;
					return;
				case 21:
					this.DateResolved = (DateTime?)value;
					return;
				case 22:
					this.MovedFlag = (int?)value;
					return;
				case 23:
					this.SourceId = (long?)value;
					return;
				default:
					throw new InvalidOperationException("Internal error for Incident54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 24)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 24 fields in entity Incident");
			}
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0:
					this.Id = XmlEntitySerializer.ToLong(value);
					return;
				case 1:
					this.Code = XmlEntitySerializer.ToInt(value);
					return;
				case 2:
					this.DocId = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 3:
					this.DateCreated = XmlEntitySerializer.ToDateTime(value);
					return;
				case 4:
					this.Queue = value;
					return;
				case 5:
					this.Error = value;
					return;
				case 6:
					this.Description = value;
					return;
				case 7:
					this.IsRefund = XmlEntitySerializer.ToBool(value);
					return;
				case 8:
					this.IsDeleted = XmlEntitySerializer.ToBool(value);
					return;
				case 9:
					this.Type = XmlEntitySerializer.ToInt(value);
					return;
				case 10:
					this.User = value;
					return;
				case 11:
					this.Title = value;
					return;
				case 12:
					this.Station = value;
					return;
				case 13:
					this.CacheYear = XmlEntitySerializer.ToInt(value);
					return;
				case 14:
					this.CacheMonth = XmlEntitySerializer.ToInt(value);
					return;
				case 15:
					this.CacheDay = XmlEntitySerializer.ToInt(value);
					return;
				case 16:
					this.CacheHour = XmlEntitySerializer.ToInt(value);
					return;
				case 17:
					this.CacheDayOfWeek = XmlEntitySerializer.ToInt(value);
					return;
				case 18:
					this.CacheMinute = XmlEntitySerializer.ToInt(value);
					return;
				case 19:
					this.QueueGroup = value;
					return;
				case 20:
					this.QueueSite = value;
					return;
				case 21:
					this.DateResolved = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				case 22:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 23:
					this.SourceId = XmlEntitySerializer.ToLongNullable(value);
					return;
				default:
					throw new InvalidOperationException("Internal error for Incident54Entity.SetFieldFromString(" + index.ToString() + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new Incident54Entity(this);
		}

		public Incident54Entity Duplicate()
		{
			return new Incident54Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0L)
			{
				fieldIndex = (int)0;
				return false;
			}
			if (this.DateCreated == DateTime.MinValue)
			{
				fieldIndex = (int)3;
				return false;
			}
			if (this.Error == null)
			{
				fieldIndex = (int)5;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(Incident54Entity other)
		{
			if (object.ReferenceEquals((object)other, (object)this))
			{
				return true;
			}
			if ((object)other != null && this.Id == other.Id && this.Code == other.Code && this.DocId == other.DocId && this.DateCreated == other.DateCreated && this.Queue == other.Queue && this.Error == other.Error && this.Description == other.Description && this.IsRefund == other.IsRefund && this.IsDeleted == other.IsDeleted && this.Type == other.Type && this.User == other.User && this.Title == other.Title && this.Station == other.Station && this.CacheYear == other.CacheYear && this.CacheMonth == other.CacheMonth && this.CacheDay == other.CacheDay && this.CacheHour == other.CacheHour && this.CacheDayOfWeek == other.CacheDayOfWeek && this.CacheMinute == other.CacheMinute && this.QueueGroup == other.QueueGroup && this.QueueSite == other.QueueSite && this.DateResolved == other.DateResolved && this.MovedFlag == other.MovedFlag && this.SourceId == other.SourceId)
			{
				return true;
			}
			return false;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals((object)info, (object)this))
			{
				return true;
			}
			Incident54Entity other = info as Incident54Entity;
			return (object)other != null && this.Equals(other);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this))
			{
				return true;
			}
			Incident54Entity other = obj as Incident54Entity;
			return (object)other != null && this.Equals(other);
		}

		public static bool operator ==(Incident54Entity a, Incident54Entity b)
		{
			if ((object)a != null)
			{
				return a.Equals(b);
			}
			return (object)b == null ? true : false;
		}

		public static bool operator !=(Incident54Entity a, Incident54Entity b)
		{
			if ((object)a != null)
			{
				return !a.Equals(b);
			}
			return (object)b != null ? true : false;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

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
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity(GetEntityName(), 24);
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
			writer.BeginEntity(GetEntityName(), 24);

			writer.WriteField(Incidents54Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Incidents54Type.AttributesDefinition[1].Name, this.Code);
			writer.WriteField(Incidents54Type.AttributesDefinition[2].Name, this.DocId);
			writer.WriteField(Incidents54Type.AttributesDefinition[3].Name, this.DateCreated);
			writer.WriteField(Incidents54Type.AttributesDefinition[4].Name, this.Queue);
			writer.WriteField(Incidents54Type.AttributesDefinition[5].Name, this.Error);
			writer.WriteField(Incidents54Type.AttributesDefinition[6].Name, this.Description);
			writer.WriteField(Incidents54Type.AttributesDefinition[7].Name, this.IsRefund);
			writer.WriteField(Incidents54Type.AttributesDefinition[8].Name, this.IsDeleted);
			writer.WriteField(Incidents54Type.AttributesDefinition[9].Name, this.Type);
			writer.WriteField(Incidents54Type.AttributesDefinition[10].Name, this.User);
			writer.WriteField(Incidents54Type.AttributesDefinition[11].Name, this.Title);
			writer.WriteField(Incidents54Type.AttributesDefinition[12].Name, this.Station);
			writer.WriteField(Incidents54Type.AttributesDefinition[13].Name, this.CacheYear);
			writer.WriteField(Incidents54Type.AttributesDefinition[14].Name, this.CacheMonth);
			writer.WriteField(Incidents54Type.AttributesDefinition[15].Name, this.CacheDay);
			writer.WriteField(Incidents54Type.AttributesDefinition[16].Name, this.CacheHour);
			writer.WriteField(Incidents54Type.AttributesDefinition[17].Name, this.CacheDayOfWeek);
			writer.WriteField(Incidents54Type.AttributesDefinition[18].Name, this.CacheMinute);
			writer.WriteField(Incidents54Type.AttributesDefinition[19].Name, this.QueueGroup);
			writer.WriteField(Incidents54Type.AttributesDefinition[20].Name, this.QueueSite);
			writer.WriteField(Incidents54Type.AttributesDefinition[21].Name, this.DateResolved);
			writer.WriteField(Incidents54Type.AttributesDefinition[22].Name, this.MovedFlag);
			writer.WriteField(Incidents54Type.AttributesDefinition[23].Name, this.SourceId);

			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 24; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				IEntityAttributeDefinition attr = Incidents54Type.Instance[name];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(attr.Index)
				{
					case 0:
						this.Id = reader.ReadFieldLong();
						break;
					case 1:
						this.Code = reader.ReadFieldInt();
						break;
					case 2:
						this.DocId = reader.ReadFieldLongNullable();
						break;
					case 3:
						this.DateCreated = reader.ReadFieldDateTime();
						break;
					case 4:
						this.Queue = reader.ReadFieldString();
						break;
					case 5:
						this.Error = reader.ReadFieldString();
						break;
					case 6:
						this.Description = reader.ReadFieldString();
						break;
					case 7:
						this.IsRefund = reader.ReadFieldBoolean();
						break;
					case 8:
						this.IsDeleted = reader.ReadFieldBoolean();
						break;
					case 9:
						this.Type = reader.ReadFieldInt();
						break;
					case 10:
						this.User = reader.ReadFieldString();
						break;
					case 11:
						this.Title = reader.ReadFieldString();
						break;
					case 12:
						this.Station = reader.ReadFieldString();
						break;
					case 13:
						this.CacheYear = reader.ReadFieldInt();
						break;
					case 14:
						this.CacheMonth = reader.ReadFieldInt();
						break;
					case 15:
						this.CacheDay = reader.ReadFieldInt();
						break;
					case 16:
						this.CacheHour = reader.ReadFieldInt();
						break;
					case 17:
						this.CacheDayOfWeek = reader.ReadFieldInt();
						break;
					case 18:
						this.CacheMinute = reader.ReadFieldInt();
						break;
					case 19:
						this.QueueGroup = reader.ReadFieldString();
						break;
					case 20:
						this.QueueSite = reader.ReadFieldString();
						break;
					case 21:
						this.DateResolved = reader.ReadFieldDateTimeNullable();
						break;
					case 22:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					case 23:
						this.SourceId = reader.ReadFieldLongNullable();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}

			reader.CloseEntity();
		}

		public override string ToString()
		{
			return "Incident:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}

	}

	[EntitySqlSchema("members", Version = 10, FieldPrefix = "mbr", SerializedSchema = "#mbrDOC|#mbrROLE")]
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members54Table : EntityStore<Member54Entity>
	{
		/// <summary>SQL column name of property Member.DocId</summary>
		public const string ColumnNameForPropertyDocId = "mbrDOC";
		/// <summary>SQL column name of property Member.RoleId</summary>
		public const string ColumnNameForPropertyRoleId = "mbrROLE";

		public static readonly string[] Columns = { ColumnNameForPropertyDocId, ColumnNameForPropertyRoleId };

		public Members54Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal Members54Table(Members54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Member54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateInsertQuery(this);

			query.FieldsCountHint = 2;
			query.AddValueOrNULL(entity.DocId, -1L);
			query.AddValueOrNULL(entity.RoleId, -1L);
			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Member54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Member54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Member54Entity entity, Member54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Member54Entity entity, Member54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool all = before == null;
			query.ValuesCountHint = 2;

			if (all || entity.DocId != before.DocId) query.AddSetValueOrNULL(ColumnNameForPropertyDocId, entity.DocId, -1L);
			if (all || entity.RoleId != before.RoleId) query.AddSetValueOrNULL(ColumnNameForPropertyRoleId, entity.RoleId, -1L);

			// are there any modified fields ?
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return query.HasValues ? query : default(SqlUpdateQuery);
		}

		public override Member54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Member54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 2)
			{
				throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a Member table, and that the Database version is correct", nameof(reader));
			}
			var item = new Member54Entity();
			item.DocId = SqlHelper.GetFieldLong(reader, 0, -1);
			item.RoleId = SqlHelper.GetFieldLong(reader, 1, -1);
			return item;
		}

		/// <summary>Retourne l'index d'une colonne à partir de son nom</summary>
		/// <param name="columnName">Nom de la colonne à extaire (tel qu'il est déclarée dans la table)</param>
		/// <returns>Index du champ correspondant, ou -1 si le champ n'existe pas</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case ColumnNameForPropertyDocId:
					return 0;
				case ColumnNameForPropertyRoleId:
					return 1;
				default:
					throw new ArgumentException("The column '" + columnName + "' does not exist in entity Member", nameof(columnName));
			}
		}

		/// <summary>Return the name of the column at the specified index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Translate an attribute name into its corresponding SQL column name</summary>
		/// <param name="attributeName">Name of the property or relationship (ex: "Name")</param>
		/// <returns>Name of the column (ex: "WTHName")</returns>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Members54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Translate an array of attribute names into their corresponding SQL column names</summary>
		/// <param name="attributeNames">List of properties or relationships (ex: { "ID", "Code", "Name" })</param>
		/// <returns>Array of columns (ex: { "WTHID", "WTHCode", "WTHName" })</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Members54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members54Type : EntityType<Member54Entity>
	{

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition DocId
			{
				get { return AttributesDefinition[0]; }
			}

			public IEntityAttributeDefinition RoleId
			{
				get { return AttributesDefinition[1]; }
			}

		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>
			(
				name: "DocId",
				index: 0, 
				properties: EntityAttributeProperties.ColumnSerializer | EntityAttributeProperties.BinarySaving,
				maxLength: 8
			)


			,new EntityAttribute<long>
			(
				name: "RoleId",
				index: 1, 
				properties: EntityAttributeProperties.ColumnSerializer | EntityAttributeProperties.BinarySaving,
				maxLength: 8
			)

		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{

		};

		public static readonly Members54Type Instance = new Members54Type();

		private Members54Type()
			:
			base("Members", "Member", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

	}

}
