using System;
using System.Data;
using Renvolia.Data;
using System.Data.Common;
using Renvolia.Data.Entities;

using Renvolia.Diagnostics.Contracts;
using System.Xml.Serialization;
using System.Globalization;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;


#pragma warning disable RS1024 // Symbols should be compared for equality

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>
	/// Represents an entity of type 'Incident'.
	/// </summary>
	[Serializable]
	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incident51Entity : IdentityBasedEntityInfo, IEquatable<Incident51Entity>, IBinarySerializable
	{

		#region Definition...

		//
		// Attributes
		//
		//		-Id [key]
		//		-Code [value]
		//		-DocId [value][nullable]
		//		-DateCreated [value]
		//		-Queue [value]
		//		-Error [value]
		//		-Description [value]
		//		-IsRefund [value]
		//		-IsDeleted [value]
		//		-Type [value]
		//		-User [value]
		//		-Title [value]
		//		-Station [value]
		//		-CacheYear [value]
		//		-CacheMonth [value]
		//		-CacheDay [value]
		//		-CacheHour [value]
		//		-CacheDayOfWeek [value]
		//		-CacheMinute [value]
		//		-QueueGroup [value]
		//		-QueueSite [value]
		//		-DateResolved [value][nullable]
		//		-MovedFlag [value][nullable]
		//		-SourceId [value][nullable]
		//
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

		/// <summary>Create a new empty 'Incident' entity</summary>
		public Incident51Entity()
		{
		}

		/// <summary>Create a copy of an existing 'Incident' entity</summary>
		/// <param name="source"></param>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null.</exception>
		public Incident51Entity(Incident51Entity source)
		{
			Contract.NotNull(source, nameof(source)); //NOTE: all entities can be copied

			// Id
			Id = source.Id;

			// Code
			Code = source.Code;

			// DocId
			DocId = source.DocId;

			// DateCreated
			DateCreated = source.DateCreated;

			// Queue
			Queue = source.Queue;

			// Error
			Error = source.Error;

			// Description
			Description = source.Description;

			// IsRefund
			IsRefund = source.IsRefund;

			// IsDeleted
			IsDeleted = source.IsDeleted;

			// Type
			Type = source.Type;

			// User
			User = source.User;

			// Title
			Title = source.Title;

			// Station
			Station = source.Station;

			// CacheYear
			CacheYear = source.CacheYear;

			// CacheMonth
			CacheMonth = source.CacheMonth;

			// CacheDay
			CacheDay = source.CacheDay;

			// CacheHour
			CacheHour = source.CacheHour;

			// CacheDayOfWeek
			CacheDayOfWeek = source.CacheDayOfWeek;

			// CacheMinute
			CacheMinute = source.CacheMinute;

			// QueueGroup
			QueueGroup = source.QueueGroup;

			// QueueSite
			QueueSite = source.QueueSite;

			// DateResolved
			DateResolved = source.DateResolved;

			// MovedFlag
			MovedFlag = source.MovedFlag;

			// SourceId
			SourceId = source.SourceId;
		}

		/// <inheritdoc />
		public override IEntityType GetEntityType()
		{
			return Incidents51Type.Instance;
		}

		/// <summary>Type of entity 'Incident'</summary>
		[XmlIgnore]
		public Incidents51Type EntityType
		{
			get { return Incidents51Type.Instance; }
		}

		/// <inheritdoc />
		public override string GetEntityName()
		{
			return "Incident";
		}

		/// <inheritdoc />
		public override int GetFieldsCount()
		{
			return 24;
		}


		/// <inheritdoc />
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			return Incidents51Type.AttributesDefinition[index].Name;
		}

		/// <inheritdoc />
		public override System.Type GetFieldType(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			return Incidents51Type.AttributesDefinition[index].Type;
		}

		/// <inheritdoc />
		public override object GetField(string field)
		{
			return this.GetField(Incidents51Type.Instance.GetAttributeIndex(field));
		}


		/// <inheritdoc />
		public override object GetField(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: { // Id
					return Id;
				}
				case 1: { // Code
					return Code;
				}
				case 2: { // DocId
					return DocId;
				}
				case 3: { // DateCreated
					return DateCreated;
				}
				case 4: { // Queue
					return Queue;
				}
				case 5: { // Error
					return Error;
				}
				case 6: { // Description
					return Description;
				}
				case 7: { // IsRefund
					return IsRefund;
				}
				case 8: { // IsDeleted
					return IsDeleted;
				}
				case 9: { // Type
					return Type;
				}
				case 10: { // User
					return User;
				}
				case 11: { // Title
					return Title;
				}
				case 12: { // Station
					return Station;
				}
				case 13: { // CacheYear
					return CacheYear;
				}
				case 14: { // CacheMonth
					return CacheMonth;
				}
				case 15: { // CacheDay
					return CacheDay;
				}
				case 16: { // CacheHour
					return CacheHour;
				}
				case 17: { // CacheDayOfWeek
					return CacheDayOfWeek;
				}
				case 18: { // CacheMinute
					return CacheMinute;
				}
				case 19: { // QueueGroup
					return QueueGroup;
				}
				case 20: { // QueueSite
					return QueueSite;
				}
				case 21: { // DateResolved
					return DateResolved;
				}
				case 22: { // MovedFlag
					return MovedFlag;
				}
				case 23: { // SourceId
					return SourceId;
				}
				default: throw new InvalidOperationException("Internal error for Incident51Entity.GetField(" + index + ")");
			}
		}


		/// <inheritdoc />
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: { // Id
					return (Id != -1L ? Id.ToString(CultureInfo.InvariantCulture) : null);
				}
				case 1: { // Code
					return XmlEntitySerializer.ToString(Code);
				}
				case 2: { // DocId
					if (!DocId.HasValue || DocId.Value == -1L) return null;
					return DocId.Value.ToString(CultureInfo.InvariantCulture);
				}
				case 3: { // DateCreated
					return XmlEntitySerializer.ToString(DateCreated);
				}
				case 4: { // Queue
					return Queue;
				}
				case 5: { // Error
					return Error;
				}
				case 6: { // Description
					return Description;
				}
				case 7: { // IsRefund
					return XmlEntitySerializer.ToString(IsRefund);
				}
				case 8: { // IsDeleted
					return XmlEntitySerializer.ToString(IsDeleted);
				}
				case 9: { // Type
					return XmlEntitySerializer.ToString(Type);
				}
				case 10: { // User
					return User;
				}
				case 11: { // Title
					return Title;
				}
				case 12: { // Station
					return Station;
				}
				case 13: { // CacheYear
					return XmlEntitySerializer.ToString(CacheYear);
				}
				case 14: { // CacheMonth
					return XmlEntitySerializer.ToString(CacheMonth);
				}
				case 15: { // CacheDay
					return XmlEntitySerializer.ToString(CacheDay);
				}
				case 16: { // CacheHour
					return XmlEntitySerializer.ToString(CacheHour);
				}
				case 17: { // CacheDayOfWeek
					return XmlEntitySerializer.ToString(CacheDayOfWeek);
				}
				case 18: { // CacheMinute
					return XmlEntitySerializer.ToString(CacheMinute);
				}
				case 19: { // QueueGroup
					return QueueGroup;
				}
				case 20: { // QueueSite
					return QueueSite;
				}
				case 21: { // DateResolved
					return XmlEntitySerializer.ToString(DateResolved);
				}
				case 22: { // MovedFlag
					return XmlEntitySerializer.ToString(MovedFlag);
				}
				case 23: { // SourceId
					if (!SourceId.HasValue || SourceId.Value == -1L) return null;
					return SourceId.Value.ToString(CultureInfo.InvariantCulture);
				}
				default: throw new InvalidOperationException("Internal error for Incident51Entity.GetField(" + index + ")");
			}
		}


		/// <inheritdoc />
		public override void SetField(string field, object value)
		{
			this.SetField(Incidents51Type.Instance.GetAttributeIndex(field), value);
		}


		/// <inheritdoc />
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			switch(index)
			{
				case 0: { // Id
					Id = (value == null) ? (long) 0L : (long) value;
					return;
				}
				case 1: { // Code
					Code = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 2: { // DocId
					DocId = (long?) value;
					return;
				}
				case 3: { // DateCreated
					DateCreated = (value == null) ? (DateTime) DateTime.MinValue : (DateTime) value;
					return;
				}
				case 4: { // Queue
					Queue = (string) value;
					return;
				}
				case 5: { // Error
					Error = (string) value;
					return;
				}
				case 6: { // Description
					Description = (string) value;
					return;
				}
				case 7: { // IsRefund
					IsRefund = value != null && (bool) value;
					return;
				}
				case 8: { // IsDeleted
					IsDeleted = value != null && (bool) value;
					return;
				}
				case 9: { // Type
					Type = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 10: { // User
					User = (string) value;
					return;
				}
				case 11: { // Title
					Title = (string) value;
					return;
				}
				case 12: { // Station
					Station = (string) value;
					return;
				}
				case 13: { // CacheYear
					CacheYear = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 14: { // CacheMonth
					CacheMonth = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 15: { // CacheDay
					CacheDay = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 16: { // CacheHour
					CacheHour = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 17: { // CacheDayOfWeek
					CacheDayOfWeek = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 18: { // CacheMinute
					CacheMinute = (value == null) ? (int) 0 : (int) value;
					return;
				}
				case 19: { // QueueGroup
					QueueGroup = (string) value;
					return;
				}
				case 20: { // QueueSite
					QueueSite = (string) value;
					return;
				}
				case 21: { // DateResolved
					DateResolved = (DateTime?) value;
					return;
				}
				case 22: { // MovedFlag
					MovedFlag = (int?) value;
					return;
				}
				case 23: { // SourceId
					SourceId = (long?) value;
					return;
				}
				default: throw new InvalidOperationException("Internal error for Incident51Entity.GetField(" + index + ")");
			}
		}


		/// <inheritdoc />
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 24) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident");
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0: { // Id
					Id = XmlEntitySerializer.ToLong(value);
					return;
				}
				case 1: { // Code
					Code = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 2: { // DocId
					DocId = XmlEntitySerializer.ToLongNullable(value);
					return;
				}
				case 3: { // DateCreated
					DateCreated = XmlEntitySerializer.ToDateTime(value);
					return;
				}
				case 4: { // Queue
					Queue = (string) value;
					return;
				}
				case 5: { // Error
					Error = (string) value;
					return;
				}
				case 6: { // Description
					Description = (string) value;
					return;
				}
				case 7: { // IsRefund
					IsRefund = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 8: { // IsDeleted
					IsDeleted = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 9: { // Type
					Type = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 10: { // User
					User = (string) value;
					return;
				}
				case 11: { // Title
					Title = (string) value;
					return;
				}
				case 12: { // Station
					Station = (string) value;
					return;
				}
				case 13: { // CacheYear
					CacheYear = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 14: { // CacheMonth
					CacheMonth = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 15: { // CacheDay
					CacheDay = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 16: { // CacheHour
					CacheHour = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 17: { // CacheDayOfWeek
					CacheDayOfWeek = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 18: { // CacheMinute
					CacheMinute = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 19: { // QueueGroup
					QueueGroup = (string) value;
					return;
				}
				case 20: { // QueueSite
					QueueSite = (string) value;
					return;
				}
				case 21: { // DateResolved
					DateResolved = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				}
				case 22: { // MovedFlag
					MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					return;
				}
				case 23: { // SourceId
					SourceId = XmlEntitySerializer.ToLongNullable(value);
					return;
				}
				default: throw new InvalidOperationException("Internal error for Incident51Entity.SetFieldFromString(" + index + ")");
			}
		}

		#endregion

		/// <inheritdoc />
		public override IEntityInfo Copy()
		{
			return new Incident51Entity(this);
		}

		/// <summary>Cree une copie de cette entité</summary>
		public Incident51Entity Duplicate()
		{
			return new Incident51Entity(this);
		}

		#region CheckConstraints...

		/// <inheritdoc />
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if ((this.Id < 0)) { fieldIndex = 0; return false; }
			if ((this.DateCreated == DateTime.MinValue)) { fieldIndex = 3; return false; }
			if ((this.Error == null)) { fieldIndex = 5; return false; }
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region IEquatable<Incident51Entity>...

		/// <summary>Indicates whether this instance is equal to another instance.</summary>
		/// <param name="other">An object to compare with this instance.</param>
		/// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
		public bool Equals(Incident51Entity other)
		{
			// same reference ?
			if (object.ReferenceEquals(other, this)) return true;

			return !object.ReferenceEquals(other, null) &&
					this.Id == other.Id &&
					this.Code == other.Code &&
					this.DocId == other.DocId &&
					this.DateCreated == other.DateCreated &&
					this.Queue == other.Queue &&
					this.Error == other.Error &&
					this.Description == other.Description &&
					this.IsRefund == other.IsRefund &&
					this.IsDeleted == other.IsDeleted &&
					this.Type == other.Type &&
					this.User == other.User &&
					this.Title == other.Title &&
					this.Station == other.Station &&
					this.CacheYear == other.CacheYear &&
					this.CacheMonth == other.CacheMonth &&
					this.CacheDay == other.CacheDay &&
					this.CacheHour == other.CacheHour &&
					this.CacheDayOfWeek == other.CacheDayOfWeek &&
					this.CacheMinute == other.CacheMinute &&
					this.QueueGroup == other.QueueGroup &&
					this.QueueSite == other.QueueSite &&
					this.DateResolved == other.DateResolved &&
					this.MovedFlag == other.MovedFlag &&
					this.SourceId == other.SourceId;

		}

		/// <inheritdoc />
		public override bool Equals(IEntityInfo info)
		{
			// same reference ?
			if (object.ReferenceEquals(info, this)) return true;

			// same type ?
			return info is Incident51Entity && this.Equals((Incident51Entity)info);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			// same reference ?
			if (object.ReferenceEquals(obj, this)) return true;

			// same type ?
			return obj is Incident51Entity && this.Equals((Incident51Entity)obj);
		}

		/// <summary>Indicates whether two instances are equal</summary>
		public static bool operator ==(Incident51Entity a, Incident51Entity b)
		{
			if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);
			return a.Equals(b);
		}

		/// <summary>Indicates whether two instances differ</summary>
		public static bool operator !=(Incident51Entity a, Incident51Entity b)
		{
			if (object.ReferenceEquals(a, null)) return !object.ReferenceEquals(b, null);
			return !a.Equals(b);
		}

		#endregion

		#region Serialization...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact)
			{ // ultra-compact version, for load balancing

				this.SerializeToCompactBinary(writer);
			}
			else
			{ // full, with type info
				this.SerializeToFullBinary(writer);
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			// read the marker
			var mode = reader.OpenEntity("Incident", 24);
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
		}

		/// <summary>Write the fields in a compact binary buffer, for fast serialization</summary>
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

		/// <summary>Read the fields from a compact binary buffer, for fast deserialization</summary>
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			// we *assume* that all the fields are present, and that they are in the correct order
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

		/// <summary>Write the fields in a full binary buffer, with field names, for interoperability scenarios</summary>
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Incident", 24);
			writer.WriteField(Incidents51Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Incidents51Type.AttributesDefinition[1].Name, this.Code);
			writer.WriteField(Incidents51Type.AttributesDefinition[2].Name, this.DocId);
			writer.WriteField(Incidents51Type.AttributesDefinition[3].Name, this.DateCreated);
			writer.WriteField(Incidents51Type.AttributesDefinition[4].Name, this.Queue);
			writer.WriteField(Incidents51Type.AttributesDefinition[5].Name, this.Error);
			writer.WriteField(Incidents51Type.AttributesDefinition[6].Name, this.Description);
			writer.WriteField(Incidents51Type.AttributesDefinition[7].Name, this.IsRefund);
			writer.WriteField(Incidents51Type.AttributesDefinition[8].Name, this.IsDeleted);
			writer.WriteField(Incidents51Type.AttributesDefinition[9].Name, this.Type);
			writer.WriteField(Incidents51Type.AttributesDefinition[10].Name, this.User);
			writer.WriteField(Incidents51Type.AttributesDefinition[11].Name, this.Title);
			writer.WriteField(Incidents51Type.AttributesDefinition[12].Name, this.Station);
			writer.WriteField(Incidents51Type.AttributesDefinition[13].Name, this.CacheYear);
			writer.WriteField(Incidents51Type.AttributesDefinition[14].Name, this.CacheMonth);
			writer.WriteField(Incidents51Type.AttributesDefinition[15].Name, this.CacheDay);
			writer.WriteField(Incidents51Type.AttributesDefinition[16].Name, this.CacheHour);
			writer.WriteField(Incidents51Type.AttributesDefinition[17].Name, this.CacheDayOfWeek);
			writer.WriteField(Incidents51Type.AttributesDefinition[18].Name, this.CacheMinute);
			writer.WriteField(Incidents51Type.AttributesDefinition[19].Name, this.QueueGroup);
			writer.WriteField(Incidents51Type.AttributesDefinition[20].Name, this.QueueSite);
			writer.WriteField(Incidents51Type.AttributesDefinition[21].Name, this.DateResolved);
			writer.WriteField(Incidents51Type.AttributesDefinition[22].Name, this.MovedFlag);
			writer.WriteField(Incidents51Type.AttributesDefinition[23].Name, this.SourceId);
			writer.EndEntity();
		}
		/// <summary>Read the fields from a full binary buffer, parsing field names, for interoperability scenarios</summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 24; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;

				var def = Incidents51Type.Instance[name];
				if (def == null)
				{
					throw new InvalidOperationException("Unknown field '" + name + "'");
				}
				switch (def.Index)
				{
					case 0: // Id
					{
						this.Id = reader.ReadFieldLong();
						break;
					}
					case 1: // Code
					{
						this.Code = reader.ReadFieldInt();
						break;
					}
					case 2: // DocId
					{
						this.DocId = reader.ReadFieldLongNullable();
						break;
					}
					case 3: // DateCreated
					{
						this.DateCreated = reader.ReadFieldDateTime();
						break;
					}
					case 4: // Queue
					{
						this.Queue = reader.ReadFieldString();
						break;
					}
					case 5: // Error
					{
						this.Error = reader.ReadFieldString();
						break;
					}
					case 6: // Description
					{
						this.Description = reader.ReadFieldString();
						break;
					}
					case 7: // IsRefund
					{
						this.IsRefund = reader.ReadFieldBoolean();
						break;
					}
					case 8: // IsDeleted
					{
						this.IsDeleted = reader.ReadFieldBoolean();
						break;
					}
					case 9: // Type
					{
						this.Type = reader.ReadFieldInt();
						break;
					}
					case 10: // User
					{
						this.User = reader.ReadFieldString();
						break;
					}
					case 11: // Title
					{
						this.Title = reader.ReadFieldString();
						break;
					}
					case 12: // Station
					{
						this.Station = reader.ReadFieldString();
						break;
					}
					case 13: // CacheYear
					{
						this.CacheYear = reader.ReadFieldInt();
						break;
					}
					case 14: // CacheMonth
					{
						this.CacheMonth = reader.ReadFieldInt();
						break;
					}
					case 15: // CacheDay
					{
						this.CacheDay = reader.ReadFieldInt();
						break;
					}
					case 16: // CacheHour
					{
						this.CacheHour = reader.ReadFieldInt();
						break;
					}
					case 17: // CacheDayOfWeek
					{
						this.CacheDayOfWeek = reader.ReadFieldInt();
						break;
					}
					case 18: // CacheMinute
					{
						this.CacheMinute = reader.ReadFieldInt();
						break;
					}
					case 19: // QueueGroup
					{
						this.QueueGroup = reader.ReadFieldString();
						break;
					}
					case 20: // QueueSite
					{
						this.QueueSite = reader.ReadFieldString();
						break;
					}
					case 21: // DateResolved
					{
						this.DateResolved = reader.ReadFieldDateTimeNullable();
						break;
					}
					case 22: // MovedFlag
					{
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					}
					case 23: // SourceId
					{
						this.SourceId = reader.ReadFieldLongNullable();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");
					}
				}
			}
			//ran out of field
			reader.CloseEntity();
		}

		#endregion

		#region System.Object Members...

		/// <summary>Return a string representation of this entity</summary>
		public override string ToString()
		{
			return "Incident" + ":" + Id.ToString(CultureInfo.InvariantCulture);
		}

		#endregion
	}
}
