using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using System.Xml.Serialization;

	#region Incident41Entity
	/// <summary>
	/// Entity for table: INCIDENTS.
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable]
	public sealed class Incident41Entity : IdentityBasedEntityInfo, IEquatable<Incident41Entity>, IBinarySerializable
	{
		#region Fields...

		/// <summary>Property: "FieldCode" of table "INCIDENTS" and entity "Incident"</summary>
		public int Code;

		/// <summary>Property: "DOCID" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Int64? DocId;

		/// <summary>Property: "DateCreated" of table "INCIDENTS" and entity "Incident"</summary>
		public System.DateTime DateCreated;

		/// <summary>Property: "Queue" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String Queue;

		/// <summary>Property: "Error" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String Error;

		/// <summary>Property: "Description" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String Description;

		/// <summary>Property: "IsRefund" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Boolean IsRefund;

		/// <summary>Property: "IsDeleted" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Boolean IsDeleted;

		/// <summary>Property: "Type" of table "INCIDENTS" and entity "Incident"</summary>
		public int Type;

		/// <summary>Property: "User" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String User;

		/// <summary>Property: "Title" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String Title;

		/// <summary>Property: "Station" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String Station;

		/// <summary>Property: "CacheYear" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Int32 CacheYear;

		/// <summary>Property: "CacheMonth" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Int32 CacheMonth;

		/// <summary>Property: "CacheDay" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Int32 CacheDay;

		/// <summary>Property: "CacheHour" of table "INCIDENTS" and entity "Incident"</summary>
		public System.Int32 CacheHour;

		/// <summary>Property: "CacheDayOfWeek" of table "INCIDENTS" and entity "Incident"</summary>
		public int CacheDayOfWeek;

		/// <summary>Property: "CacheMinute" of table "INCIDENTS" and entity "Incident"</summary>
		public int CacheMinute;

		/// <summary>Property: "QueueGroup" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String QueueGroup;

		/// <summary>Property: "QueueSite" of table "INCIDENTS" and entity "Incident"</summary>
		public System.String QueueSite;

		/// <summary>Property: "DateResolved" of table "INCIDENTS" and entity "Incident"</summary>
		public System.DateTime? DateResolved;

		#endregion

		#region Constructors...

		public Incident41Entity() { }

		public Incident41Entity(Incident41Entity source)
		{
			Contract.NotNull(source, "source");

			Id = source.Id;
			Code = source.Code;
			DocId = source.DocId;
			DateCreated = source.DateCreated;
			Queue = source.Queue;
			Error = source.Error;
			Description = source.Description;
			IsRefund = source.IsRefund;
			IsDeleted = source.IsDeleted;
			Type = source.Type;
			User = source.User;
			Title = source.Title;
			Station = source.Station;
			CacheYear = source.CacheYear;
			CacheMonth = source.CacheMonth;
			CacheDay = source.CacheDay;
			CacheHour = source.CacheHour;
			CacheDayOfWeek = source.CacheDayOfWeek;
			CacheMinute = source.CacheMinute;
			QueueGroup = source.QueueGroup;
			QueueSite = source.QueueSite;
			DateResolved = source.DateResolved;
		}

		#endregion

		#region IEntityInfo Members...

		public override IEntityType GetEntityType()
		{
			return Incidents41Type.Instance;
		}

		[XmlIgnore]
		public Incidents41Type EntityType { get { return Incidents41Type.Instance; } }

		public override string GetEntityName()
		{
			return "Incident";
		}

		public override int GetFieldsCount()
		{
			return 22;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			return Incidents41Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			return Incidents41Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(Incidents41Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			switch (index)
			{
				case 0:
					return Id;
				case 1:
					return Code;
				case 2:
					return DocId;
				case 3:
					return DateCreated;
				case 4:
					return Queue;
				case 5:
					return Error;
				case 6:
					return Description;
				case 7:
					return IsRefund;
				case 8:
					return IsDeleted;
				case 9:
					return Type;
				case 10:
					return User;
				case 11:
					return Title;
				case 12:
					return Station;
				case 13:
					return CacheYear;
				case 14:
					return CacheMonth;
				case 15:
					return CacheDay;
				case 16:
					return CacheHour;
				case 17:
					return CacheDayOfWeek;
				case 18:
					return CacheMinute;
				case 19:
					return QueueGroup;
				case 20:
					return QueueSite;
				case 21:
					return DateResolved;
				default:
					throw new InvalidOperationException("Internal error for Incident41Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			switch (index)
			{
				case 0:
					if (Id != -1) return Id.ToString(CultureInfo.InvariantCulture);
					return null;
				case 1:
					return XmlEntitySerializer.ToString(Code);
				case 2:
					if (!DocId.HasValue || DocId.Value == -1) return null;
					return (((long)DocId.Value)).ToString(CultureInfo.InvariantCulture);
				case 3:
					return XmlEntitySerializer.ToString(DateCreated);
				case 4:
					return Queue;
				case 5:
					return Error;
				case 6:
					return Description;
				case 7:
					return XmlEntitySerializer.ToString(IsRefund);
				case 8:
					return XmlEntitySerializer.ToString(IsDeleted);
				case 9:
					return XmlEntitySerializer.ToString(Type);
				case 10:
					return User;
				case 11:
					return Title;
				case 12:
					return Station;
				case 13:
					return XmlEntitySerializer.ToString(CacheYear);
				case 14:
					return XmlEntitySerializer.ToString(CacheMonth);
				case 15:
					return XmlEntitySerializer.ToString(CacheDay);
				case 16:
					return XmlEntitySerializer.ToString(CacheHour);
				case 17:
					return XmlEntitySerializer.ToString(CacheDayOfWeek);
				case 18:
					return XmlEntitySerializer.ToString(CacheMinute);
				case 19:
					return QueueGroup;
				case 20:
					return QueueSite;
				case 21:
					return XmlEntitySerializer.ToString(DateResolved);
				default:
					throw new InvalidOperationException("Internal error for Incident41Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(Incidents41Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			switch (index)
			{
				case 0:
					Id = (value == null ? (Int64)0 : ((Int64) value));
					break;
				case 1:
					Code = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 2:
					DocId = (System.Nullable<Int64>)value;
					break;
				case 3:
					DateCreated = (value == null ? DateTime.MinValue : ((DateTime) value));
					break;
				case 4:
					Queue = (String)value;
					break;
				case 5:
					Error = (String)value;
					break;
				case 6:
					Description = (String)value;
					break;
				case 7:
					IsRefund = value != null && ((System.Boolean) value);
					break;
				case 8:
					IsDeleted = value != null && ((System.Boolean) value);
					break;
				case 9:
					Type = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 10:
					User = (String)value;
					break;
				case 11:
					Title = (String)value;
					break;
				case 12:
					Station = (String)value;
					break;
				case 13:
					CacheYear = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 14:
					CacheMonth = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 15:
					CacheDay = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 16:
					CacheHour = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 17:
					CacheDayOfWeek = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 18:
					CacheMinute = (value == null ? (Int32)0 : ((Int32) value));
					break;
				case 19:
					QueueGroup = (String)value;
					break;
				case 20:
					QueueSite = (String)value;
					break;
				case 21:
					DateResolved = (System.DateTime?)value;
					break;
				default:
					throw new InvalidOperationException("Internal error for Incident41Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 22) throw new ArgumentOutOfRangeException("index", index, "There is only 22 fields in entity Incident");
			if (value == null) { SetField(index, null); return; }
			switch (index)
			{
				case 0:
					Id = XmlEntitySerializer.ToLong(value);
					break;
				case 1:
					Code = XmlEntitySerializer.ToInt(value);
					break;
				case 2:
					DocId = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 3:
					DateCreated = XmlEntitySerializer.ToDateTime(value);
					break;
				case 4:
					Queue = value;
					break;
				case 5:
					Error = value;
					break;
				case 6:
					Description = value;
					break;
				case 7:
					IsRefund = XmlEntitySerializer.ToBool(value);
					break;
				case 8:
					IsDeleted = XmlEntitySerializer.ToBool(value);
					break;
				case 9:
					Type = XmlEntitySerializer.ToInt(value);
					break;
				case 10:
					User = value;
					break;
				case 11:
					Title = value;
					break;
				case 12:
					Station = value;
					break;
				case 13:
					CacheYear = XmlEntitySerializer.ToInt(value);
					break;
				case 14:
					CacheMonth = XmlEntitySerializer.ToInt(value);
					break;
				case 15:
					CacheDay = XmlEntitySerializer.ToInt(value);
					break;
				case 16:
					CacheHour = XmlEntitySerializer.ToInt(value);
					break;
				case 17:
					CacheDayOfWeek = XmlEntitySerializer.ToInt(value);
					break;
				case 18:
					CacheMinute = XmlEntitySerializer.ToInt(value);
					break;
				case 19:
					QueueGroup = value;
					break;
				case 20:
					QueueSite = value;
					break;
				case 21:
					DateResolved = XmlEntitySerializer.ToDateTimeNullable(value);
					break;
				default:
					throw new InvalidOperationException("Internal error for Incident41Entity.SetFieldFromString(" + index + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new Incident41Entity(this);
		}

		public Incident41Entity Duplicate()
		{
			return new Incident41Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (Id < 0)
			{
				fieldIndex = 0;
				return false;
			}
			if (DateCreated == DateTime.MinValue)
			{
				fieldIndex = 3;
				return false;
			}
			if (Error == null)
			{
				fieldIndex = 5;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region IEquatable interface

		public bool Equals(Incident41Entity other)
		{
			if ((object)other == this)
				return true;

			if ((object)other == null)
				return false;

			return
				Id == other.Id &&
				Code == other.Code &&
				DocId == other.DocId &&
				DateCreated == other.DateCreated &&
				Queue == other.Queue &&
				Error == other.Error &&
				Description == other.Description &&
				IsRefund == other.IsRefund &&
				IsDeleted == other.IsDeleted &&
				Type == other.Type &&
				User == other.User &&
				Title == other.Title &&
				Station == other.Station &&
				CacheYear == other.CacheYear &&
				CacheMonth == other.CacheMonth &&
				CacheDay == other.CacheDay &&
				CacheHour == other.CacheHour &&
				CacheDayOfWeek == other.CacheDayOfWeek &&
				CacheMinute == other.CacheMinute &&
				QueueGroup == other.QueueGroup &&
				QueueSite == other.QueueSite &&
				DateResolved == other.DateResolved;
		}

		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == this) return true;
			var other = info as Incident41Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(Object obj) 
		{ 
			if (obj == (object)this) return true;
			var other = obj as Incident41Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator==(Incident41Entity a, Incident41Entity b) 
		{
			if ((object)a != null)
				return a.Equals(b);
			// a == null; ==> (a == null) => object.ReferenceEquals(a,null)
			return (object)b == null;
		}

		public static bool operator!=(Incident41Entity a, Incident41Entity b) 
		{
			if ((object)a != null)
				return !a.Equals(b);
			return (object)b != null;
		}

		#endregion

		#region Binary Serialization

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, "writer");

			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, "reader");

			var mode = reader.OpenEntity("Incident", 22);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(22);
			writer.Write(Id);
			writer.Write(Code);
			writer.Write(DocId);
			writer.Write(DateCreated);
			writer.Write(Queue);
			writer.Write(Error);
			writer.Write(Description);
			writer.Write(IsRefund);
			writer.Write(IsDeleted);
			writer.Write(Type);
			writer.Write(User);
			writer.Write(Title);
			writer.Write(Station);
			writer.Write(CacheYear);
			writer.Write(CacheMonth);
			writer.Write(CacheDay);
			writer.Write(CacheHour);
			writer.Write(CacheDayOfWeek);
			writer.Write(CacheMinute);
			writer.Write(QueueGroup);
			writer.Write(QueueSite);
			writer.Write(DateResolved);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			Id = reader.ReadFieldLong();
			Code = reader.ReadFieldInt();
			DocId = reader.ReadFieldLongNullable();
			DateCreated = reader.ReadFieldDateTime();
			Queue = reader.ReadFieldString();
			Error = reader.ReadFieldString();
			Description = reader.ReadFieldString();
			IsRefund = reader.ReadFieldBoolean();
			IsDeleted = reader.ReadFieldBoolean();
			Type = reader.ReadFieldInt();
			User = reader.ReadFieldString();
			Title = reader.ReadFieldString();
			Station = reader.ReadFieldString();
			CacheYear = reader.ReadFieldInt();
			CacheMonth = reader.ReadFieldInt();
			CacheDay = reader.ReadFieldInt();
			CacheHour = reader.ReadFieldInt();
			CacheDayOfWeek = reader.ReadFieldInt();
			CacheMinute = reader.ReadFieldInt();
			QueueGroup = reader.ReadFieldString();
			QueueSite = reader.ReadFieldString();
			DateResolved = reader.ReadFieldDateTimeNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Incident", 22);
			writer.WriteField(Incidents41Type.AttributesDefinition[0].Name, Id);
			writer.WriteField(Incidents41Type.AttributesDefinition[1].Name, Code);
			writer.WriteField(Incidents41Type.AttributesDefinition[2].Name, DocId);
			writer.WriteField(Incidents41Type.AttributesDefinition[3].Name, DateCreated);
			writer.WriteField(Incidents41Type.AttributesDefinition[4].Name, Queue);
			writer.WriteField(Incidents41Type.AttributesDefinition[5].Name, Error);
			writer.WriteField(Incidents41Type.AttributesDefinition[6].Name, Description);
			writer.WriteField(Incidents41Type.AttributesDefinition[7].Name, IsRefund);
			writer.WriteField(Incidents41Type.AttributesDefinition[8].Name, IsDeleted);
			writer.WriteField(Incidents41Type.AttributesDefinition[9].Name, Type);
			writer.WriteField(Incidents41Type.AttributesDefinition[10].Name, User);
			writer.WriteField(Incidents41Type.AttributesDefinition[11].Name, Title);
			writer.WriteField(Incidents41Type.AttributesDefinition[12].Name, Station);
			writer.WriteField(Incidents41Type.AttributesDefinition[13].Name, CacheYear);
			writer.WriteField(Incidents41Type.AttributesDefinition[14].Name, CacheMonth);
			writer.WriteField(Incidents41Type.AttributesDefinition[15].Name, CacheDay);
			writer.WriteField(Incidents41Type.AttributesDefinition[16].Name, CacheHour);
			writer.WriteField(Incidents41Type.AttributesDefinition[17].Name, CacheDayOfWeek);
			writer.WriteField(Incidents41Type.AttributesDefinition[18].Name, CacheMinute);
			writer.WriteField(Incidents41Type.AttributesDefinition[19].Name, QueueGroup);
			writer.WriteField(Incidents41Type.AttributesDefinition[20].Name, QueueSite);
			writer.WriteField(Incidents41Type.AttributesDefinition[21].Name, DateResolved);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 22; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) return;
				var attrDef = Incidents41Type.Instance[name];
				if (attrDef == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attrDef.Index)
				{
					case 0:
						Id = reader.ReadFieldLong();
						break;
					case 1:
						Code = reader.ReadFieldInt();
						break;
					case 2:
						DocId = reader.ReadFieldLongNullable();
						break;
					case 3:
						DateCreated = reader.ReadFieldDateTime();
						break;
					case 4:
						Queue = reader.ReadFieldString();
						break;
					case 5:
						Error = reader.ReadFieldString();
						break;
					case 6:
						Description = reader.ReadFieldString();
						break;
					case 7:
						IsRefund = reader.ReadFieldBoolean();
						break;
					case 8:
						IsDeleted = reader.ReadFieldBoolean();
						break;
					case 9:
						Type = reader.ReadFieldInt();
						break;
					case 10:
						User = reader.ReadFieldString();
						break;
					case 11:
						Title = reader.ReadFieldString();
						break;
					case 12:
						Station = reader.ReadFieldString();
						break;
					case 13:
						CacheYear = reader.ReadFieldInt();
						break;
					case 14:
						CacheMonth = reader.ReadFieldInt();
						break;
					case 15:
						CacheDay = reader.ReadFieldInt();
						break;
					case 16:
						CacheHour = reader.ReadFieldInt();
						break;
					case 17:
						CacheDayOfWeek = reader.ReadFieldInt();
						break;
					case 18:
						CacheMinute = reader.ReadFieldInt();
						break;
					case 19:
						QueueGroup = reader.ReadFieldString();
						break;
					case 20:
						QueueSite = reader.ReadFieldString();
						break;
					case 21:
						DateResolved = reader.ReadFieldDateTimeNullable();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + attrDef.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "Incident:" + Id.ToString(CultureInfo.InvariantCulture);
		}
	}
	#endregion

	#region Incidents41Table
	/// <summary>
	/// Store for table "INCIDENTS".
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), Serializable, EntitySqlSchema("incidents", Version = 13, FieldPrefix = "fieldIncident", SerializedSchema = "#FieldCodeSCALAR#DOCIDI8#FieldDateCreatedSCALAR#FieldQueueSCALAR#FieldErrorSCALAR#FieldDescriptionSCALAR#IsRefundSCALAR#IsDeletedSCALAR#TypeSCALAR#UserSCALAR#TitleSCALAR#StationSCALAR#CacheYearSCALAR#CacheMonthSCALAR#CacheDaySCALAR#CacheHourSCALAR#CacheDayOfWeekSCALAR#CacheMinuteSCALAR#QueueGroupSCALAR#QueueSiteSCALAR#DateResolvedSCALAR")]
	public sealed class Incidents41Table : EntityStore<Incident41Entity>
	{
		public Incidents41Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal Incidents41Table(Incidents41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#region Insert

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Incident41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 14;
			q.AddValueOrNULL(entity.Code, 0);
			q.AddValue(entity.DocId);
			q.AddValueOrNULL(entity.DateCreated, DateTime.MinValue);
			q.AddValueOrNULL(entity.Queue, null);
			q.AddValueOrNULL(entity.Error, null);
			q.AddValueOrNULL(entity.Description, null);
			q.AddValueOrNULL(entity.IsRefund, false);
			q.AddValueOrNULL(entity.IsDeleted, false);
			q.AddValueOrNULL(entity.Type, 0);
			q.AddValueOrNULL(entity.User, null);
			q.AddValueOrNULL(entity.Title, null);
			q.AddValueOrNULL(entity.Station, null);
			q.AddValueOrNULL(entity.QueueGroup, null);
			q.AddValueOrNULL(entity.QueueSite, null);
			q.AddValue(entity.DateResolved);
			return q;
		}

		#endregion

		#region Delete

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Incident41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			return proxy.CreateDeleteQuery(this);
		}

		#endregion

		#region Update

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Incident41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Incident41Entity entity, Incident41Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Incident41Entity entity, Incident41Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);

			bool all = before == null;
			q.ValuesCountHint = 14;
			if (all || entity.Code != before.Code)
			{
				q.AddSetValueOrNULL("fieldIncidentCode", entity.Code, 0);
			}

			if (all || entity.DocId != before.DocId)
			{
				q.AddSetValue("fieldIncidentDOCID", entity.DocId);
			}

			if (all || entity.DateCreated != before.DateCreated)
			{
				q.AddSetValueOrNULL("fieldIncidentDateCreated", entity.DateCreated, DateTime.MinValue);
			}

			if (all || entity.Queue != before.Queue)
			{
				q.AddSetValueOrNULL("fieldIncidentQueue", entity.Queue, null);
			}

			if (all || entity.Error != before.Error)
			{
				q.AddSetValueOrNULL("fieldIncidentError", entity.Error, null);
			}

			if (all || entity.Description != before.Description)
			{
				q.AddSetValueOrNULL("fieldIncidentDescription", entity.Description, null);
			}

			if (all || entity.IsRefund != before.IsRefund)
			{
				q.AddSetValueOrNULL("fieldIncidentIsRefund", entity.IsRefund, false);
			}

			if (all || entity.IsDeleted != before.IsDeleted)
			{
				q.AddSetValueOrNULL("fieldIncidentIsDeleted", entity.IsDeleted, false);
			}

			if (all || entity.Type != before.Type)
			{
				q.AddSetValueOrNULL("fieldIncidentType", entity.Type, 0);
			}

			if (all || entity.User != before.User)
			{
				q.AddSetValueOrNULL("fieldIncidentUser", entity.User, null);
			}

			if (all || entity.Title != before.Title)
			{
				q.AddSetValueOrNULL("fieldIncidentTitle", entity.Title, null);
			}

			if (all || entity.Station != before.Station)
			{
				q.AddSetValueOrNULL("fieldIncidentStation", entity.Station, null);
			}

			if (all || entity.QueueGroup != before.QueueGroup)
			{
				q.AddSetValueOrNULL("fieldIncidentQueueGroup", entity.QueueGroup, null);
			}

			if (all || entity.QueueSite != before.QueueSite)
			{
				q.AddSetValueOrNULL("fieldIncidentQueueSite", entity.QueueSite, null);
			}

			if (all || entity.DateResolved != before.DateResolved)
			{
				q.AddSetValue("fieldIncidentDateResolved", entity.DateResolved);
			}

			if (!q.HasValues) return null;
			return q;
		}
		#endregion

		#region Load
		public override Incident41Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Incident41Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 14) throw new ArgumentException("Expecting 14 fields (got " + reader.FieldCount + "). Check that you are reading from a Incident table, and that the Database version is correct", "reader");

			var result = new Incident41Entity();
			result.Code = SqlHelper.GetFieldInt(reader, 0, 0);
			result.DocId = SqlHelper.GetFieldLong(reader, 1, -1L);
			result.DateCreated = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue);
			result.Queue = SqlHelper.GetFieldString(reader, 3, null);
			result.Error = SqlHelper.GetFieldString(reader, 4, null);
			result.Description = SqlHelper.GetFieldString(reader, 5, null);
			result.IsRefund = SqlHelper.GetFieldBool(reader, 6, false);
			result.IsDeleted = SqlHelper.GetFieldBool(reader, 7, false);
			result.Type = SqlHelper.GetFieldInt(reader, 8, 0);
			result.User = SqlHelper.GetFieldString(reader, 9, null);
			result.Title = SqlHelper.GetFieldString(reader, 10, null);
			result.Station = SqlHelper.GetFieldString(reader, 11, null);
			result.QueueGroup = SqlHelper.GetFieldString(reader, 12, null);
			result.QueueSite = SqlHelper.GetFieldString(reader, 13, null);
			return result;
		}

		#endregion
	}
	#endregion

	#region Incidents41Type
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed partial class Incidents41Type : EntityType<Incident41Entity>
	{
		private Incidents41Type() : base("Incidents", "Incident", AttributesDefinition, RelationshipsDefinition)
		{ }

		#region Attributes...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<Int64>(0, "Id", (EntityAttributeProperties)10, 8),
			new EntityAttribute<int>(1, "Code", (EntityAttributeProperties)0),
			new EntityAttribute<Int64>(2, "DocId", (EntityAttributeProperties)8, 8),
			new EntityAttribute<DateTime>(3, "DateCreated", (EntityAttributeProperties)0),
			new EntityAttribute<String>(4, "Queue", (EntityAttributeProperties)8, 0),
			new EntityAttribute<String>(5, "Error", (EntityAttributeProperties)8, 0),
			new EntityAttribute<String>(6, "Description", (EntityAttributeProperties)8, 0),
			new EntityAttribute<Boolean>(7, "IsRefund", (EntityAttributeProperties)0),
			new EntityAttribute<Boolean>(8, "IsDeleted", (EntityAttributeProperties)0),
			new EntityAttribute<int>(9, "Type", (EntityAttributeProperties)0),
			new EntityAttribute<String>(10, "User", (EntityAttributeProperties)8, 0),
			new EntityAttribute<String>(11, "Title", (EntityAttributeProperties)8, 0),
			new EntityAttribute<String>(12, "Station", (EntityAttributeProperties)8, 0),
			new EntityAttribute<int>(13, "CacheYear", (EntityAttributeProperties)0),
			new EntityAttribute<int>(14, "CacheMonth", (EntityAttributeProperties)0),
			new EntityAttribute<int>(15, "CacheDay", (EntityAttributeProperties)0),
			new EntityAttribute<int>(16, "CacheHour", (EntityAttributeProperties)0),
			new EntityAttribute<int>(17, "CacheDayOfWeek", (EntityAttributeProperties)0),
			new EntityAttribute<int>(18, "CacheMinute", (EntityAttributeProperties)0),
			new EntityAttribute<String>(19, "QueueGroup", (EntityAttributeProperties)8, 0),
			new EntityAttribute<String>(20, "QueueSite", (EntityAttributeProperties)8, 0),
			new EntityAttribute<DateTime?>(21, "DateResolved", (EntityAttributeProperties)0),
		};
		#endregion

		#region Relationships...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};
		#endregion

		// singleton
		public static readonly Incidents41Type Instance = new Incidents41Type();
	}
	#endregion

}
