#pragma warning disable 162, 219, 414, 649, 1591, 1574

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Xml.Serialization;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;

	/// <summary>
	/// Entity class <c>Incident</c>.<br />
	/// Description : 
	/// </summary>
	[Serializable()]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incident60Entity : IdentityBasedEntityInfo, IEquatable<Incident60Entity>, IBinarySerializable
	{

		#region Fields and Properties

		/// <summary>3 : Code (int)</summary>
		public int Code;

		/// <summary>4 : DocId (long?)</summary>
		public long? DocId;

		/// <summary>5 : DateCreated (DateTime)</summary>
		public System.DateTime DateCreated;

		/// <summary>6 : Queue (string)</summary>
		public string Queue;

		/// <summary>7 : Error (string)</summary>
		public string Error;

		/// <summary>8 : Description (string)</summary>
		public string Description;

		/// <summary>9 : IsRefund (bool)</summary>
		public bool IsRefund;

		/// <summary>10 : IsDeleted (bool)</summary>
		public bool IsDeleted;

		/// <summary>11 : Type (int)</summary>
		public int Type;

		/// <summary>12 : User (string)</summary>
		public string User;

		/// <summary>13 : Title (string)</summary>
		public string Title;

		/// <summary>14 : Station (string)</summary>
		public string Station;

		/// <summary>16 : CacheYear (int)</summary>
		public int CacheYear;

		/// <summary>17 : CacheMonth (int)</summary>
		public int CacheMonth;

		/// <summary>18 : CacheDay (int)</summary>
		public int CacheDay;

		/// <summary>19 : CacheHour (int)</summary>
		public int CacheHour;

		/// <summary>20 : CacheDayOfWeek (int)</summary>
		public int CacheDayOfWeek;

		/// <summary>21 : CacheMinute (int)</summary>
		public int CacheMinute;

		/// <summary>22 : QueueGroup (string)</summary>
		public string QueueGroup;

		/// <summary>QueueSite (string)</summary>
		public string QueueSite;

		/// <summary>30 : DateResolved (DateTime?)</summary>
		public System.DateTime? DateResolved;

		/// <summary>31 : MovedFlag (int?)</summary>
		public int? MovedFlag;

		/// <summary>32 : SourceId (long?)</summary>
		public long? SourceId;

		#endregion

		/// <summary>Default constructor. Only use during deserialization</summary>
		public Incident60Entity()
		{
		}

		/// <summary>Copy constructor</summary>
		/// <param name="source">Entity being copied</param>
		public Incident60Entity(Incident60Entity source)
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

		/// <summary>Return the Metadata for this Entity type</summary>
		/// <returns>Definition of the Incident, or null if unknown</returns>
		public override IEntityType GetEntityType()
		{
			return Incidents60Type.Instance;
		}

		/// <summary>Return the Metadata for this Entity type</summary>
		[XmlIgnore()]
		public new Incidents60Type EntityType => Incidents60Type.Instance;

		/// <summary>Return the name of this Entity type</summary>
		/// <returns>"Incident"</returns>
		public override string GetEntityName()
		{
			return @"Incident";
		}

		/// <summary>Return the number of fields in this Entity type</summary>
		/// <returns>24</returns>
		public override int GetFieldsCount()
		{
			return 24;
		}

		/// <summary>Return the name of the field at a given index</summary>
		/// <returns>Name of the field at the specified index</returns>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			return Incidents60Type.AttributesDefinition[index].Name;
		}

		/// <summary>Return the System.Type of the field at a given index</summary>
		/// <returns>System.Type of the field at the specified index</returns>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			return Incidents60Type.AttributesDefinition[index].Type;
		}

		/// <summary>Return the value of the field with a given name</summary>
		/// <returns>Value of the field with the specified name</returns>
		public override object GetField(string field)
		{
			return this.GetField(Incidents60Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Return the value of the field at a given index</summary>
		/// <returns>Value of the field at the specified index</returns>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			switch(index)
			{
				case 0:
					return this.Id;
				case 1:
					return this.Code;
				case 2:
					return this.DocId;
				case 3:
					return this.DateCreated;
				case 4:
					return this.Queue;
				case 5:
					return this.Error;
				case 6:
					return this.Description;
				case 7:
					return this.IsRefund;
				case 8:
					return this.IsDeleted;
				case 9:
					return this.Type;
				case 10:
					return this.User;
				case 11:
					return this.Title;
				case 12:
					return this.Station;
				case 13:
					return this.CacheYear;
				case 14:
					return this.CacheMonth;
				case 15:
					return this.CacheDay;
				case 16:
					return this.CacheHour;
				case 17:
					return this.CacheDayOfWeek;
				case 18:
					return this.CacheMinute;
				case 19:
					return this.QueueGroup;
				case 20:
					return this.QueueSite;
				case 21:
					return this.DateResolved;
				case 22:
					return this.MovedFlag;
				case 23:
					return this.SourceId;

				default: throw new InvalidOperationException("Internal error for Incident60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Return the value of the field at a given index, converted to a string</summary>
		/// <returns>Value of the field at the specified index, converted to string (or null if empty)</returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			switch(index)
			{
				case 0:
					return this.Id == -1L ? null : this.Id.ToString(CultureInfo.InvariantCulture);
				case 1:
					return XmlEntitySerializer.ToString(this.Code);
				case 2:
					return (!this.DocId.HasValue || this.DocId.Value == -1L) ? null : this.DocId.Value.ToString(CultureInfo.InvariantCulture);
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
					return (!this.SourceId.HasValue || this.SourceId.Value == -1L) ? null : this.SourceId.Value.ToString(CultureInfo.InvariantCulture);

				default: throw new InvalidOperationException("Internal error for Incident60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Set the value of a field, by name</summary>
		/// <param name="field">Name of the field</param>
		/// <param name="value">New value. The object type must be compatible with the definition of the field, or a conversion error will be thrown</param>
		public override void SetField(string field, object value)
		{
			this.SetField(Incidents60Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Set the value of a field, by index</summary>
		/// <param name="index">Index of the field</param>
		/// <param name="value">New value. The object type must be compatible with the definition of the field, or a conversion error will be thrown</param>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			switch(index)
			{
				case 0:
					this.Id = (value == null) ? 0L : (long) value;
					break;
				case 1:
					this.Code = (value == null) ? 0 : (int) value;
					break;
				case 2:
					this.DocId = (long?) value;
					break;
				case 3:
					this.DateCreated = (value == null) ? DateTime.MinValue : (DateTime) value;
					break;
				case 4:
					this.Queue = (string) value;
					break;
				case 5:
					this.Error = (string) value;
					break;
				case 6:
					this.Description = (string) value;
					break;
				case 7:
					this.IsRefund = (value != null) && (bool) value;
					break;
				case 8:
					this.IsDeleted = (value != null) && (bool) value;
					break;
				case 9:
					this.Type = (value == null) ? 0 : (int) value;
					break;
				case 10:
					this.User = (string) value;
					break;
				case 11:
					this.Title = (string) value;
					break;
				case 12:
					this.Station = (string) value;
					break;
				case 13:
					this.CacheYear = (value == null) ? 0 : (int) value;
					break;
				case 14:
					this.CacheMonth = (value == null) ? 0 : (int) value;
					break;
				case 15:
					this.CacheDay = (value == null) ? 0 : (int) value;
					break;
				case 16:
					this.CacheHour = (value == null) ? 0 : (int) value;
					break;
				case 17:
					this.CacheDayOfWeek = (value == null) ? 0 : (int) value;
					break;
				case 18:
					this.CacheMinute = (value == null) ? 0 : (int) value;
					break;
				case 19:
					this.QueueGroup = (string) value;
					break;
				case 20:
					this.QueueSite = (string) value;
					break;
				case 21:
					this.DateResolved = (DateTime?) value;
					break;
				case 22:
					this.MovedFlag = (int?) value;
					break;
				case 23:
					this.SourceId = (long?) value;
					break;

				default: throw new InvalidOperationException("Internal error for Incident60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Set the value of a field from a string</summary>
		/// <param name="index">Index of the field</param>
		/// <param name="value">Value as a string (null = empty)</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 24) { throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 24 fields in entity Incident"); }

			if (value == null)
			{
				this.SetField(index, null);
				return;
			}

			switch(index)
			{
				case 0:
					this.Id = XmlEntitySerializer.ToLong(value);
					break;
				case 1:
					this.Code = XmlEntitySerializer.ToInt(value);
					break;
				case 2:
					this.DocId = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 3:
					this.DateCreated = XmlEntitySerializer.ToDateTime(value);
					break;
				case 4:
					this.Queue = value;
					break;
				case 5:
					this.Error = value;
					break;
				case 6:
					this.Description = value;
					break;
				case 7:
					this.IsRefund = XmlEntitySerializer.ToBool(value);
					break;
				case 8:
					this.IsDeleted = XmlEntitySerializer.ToBool(value);
					break;
				case 9:
					this.Type = XmlEntitySerializer.ToInt(value);
					break;
				case 10:
					this.User = value;
					break;
				case 11:
					this.Title = value;
					break;
				case 12:
					this.Station = value;
					break;
				case 13:
					this.CacheYear = XmlEntitySerializer.ToInt(value);
					break;
				case 14:
					this.CacheMonth = XmlEntitySerializer.ToInt(value);
					break;
				case 15:
					this.CacheDay = XmlEntitySerializer.ToInt(value);
					break;
				case 16:
					this.CacheHour = XmlEntitySerializer.ToInt(value);
					break;
				case 17:
					this.CacheDayOfWeek = XmlEntitySerializer.ToInt(value);
					break;
				case 18:
					this.CacheMinute = XmlEntitySerializer.ToInt(value);
					break;
				case 19:
					this.QueueGroup = value;
					break;
				case 20:
					this.QueueSite = value;
					break;
				case 21:
					this.DateResolved = XmlEntitySerializer.ToDateTimeNullable(value);
					break;
				case 22:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 23:
					this.SourceId = XmlEntitySerializer.ToLongNullable(value);
					break;

				default: throw new InvalidOperationException("Internal error for Incident60Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Create a copy of this Entity</summary>
		/// <returns>Copy of this entity</returns>
		/// <remarks>The copy is just a shallow clone, but changes to the clone will not affect the parent object</remarks>
		public override IEntityInfo Copy()
		{
			return new Incident60Entity(this);
		}

		/// <summary>Create a deep copy of this Entity</summary>
		/// <returns>Copy of this entity</returns>
		/// <remarks>The copy is a strict memberwise cloned, but changes to the clone will not affect the parent object</remarks>
		public Incident60Entity Duplicate()
		{
			return new Incident60Entity(this);
		}

		/// <summary>Check that all non-nullable fields actually have a value set</summary>
		/// <param name="fieldIndex">Receives the index of the <b>first</b> non-nullable field with a missing value</param>
		/// <returns>True if all fields have values for their constraints, else false</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// check Id
			if (this.Id < 0)
			{
				fieldIndex = 0;
				return false;
			}

			// check DateCreated
			if (this.DateCreated == DateTime.MinValue)
			{
				fieldIndex = 3;
				return false;
			}

			// check Error
			if (this.Error == null)
			{
				fieldIndex = 5;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#region Equals

		/// <summary>Check if this entity is equal to another entity of the same type</summary>
		/// <param name="other">Other instance of <see cref="Renvolia.Watchdoc.Statistics.Entities.V60.Incident60Entity">Incident</see></param>
		/// <returns>True if instances are equal, otherwise false.</returns>
		public bool Equals(Incident60Entity other)
		{
			if (ReferenceEquals(other, this)) return true;
			if (ReferenceEquals(other, null)) return false;

			return other.Id == this.Id
				&& other.Code == this.Code
				&& other.DocId == this.DocId
				&& other.DateCreated == this.DateCreated
				&& other.Queue == this.Queue
				&& other.Error == this.Error
				&& other.Description == this.Description
				&& other.IsRefund == this.IsRefund
				&& other.IsDeleted == this.IsDeleted
				&& other.Type == this.Type
				&& other.User == this.User
				&& other.Title == this.Title
				&& other.Station == this.Station
				&& other.CacheYear == this.CacheYear
				&& other.CacheMonth == this.CacheMonth
				&& other.CacheDay == this.CacheDay
				&& other.CacheHour == this.CacheHour
				&& other.CacheDayOfWeek == this.CacheDayOfWeek
				&& other.CacheMinute == this.CacheMinute
				&& other.QueueGroup == this.QueueGroup
				&& other.QueueSite == this.QueueSite
				&& other.DateResolved == this.DateResolved
				&& other.MovedFlag == this.MovedFlag
				&& other.SourceId == this.SourceId;
		}

		/// <summary>Check it this entity is equal to another entity</summary>
		/// <param name="info">Instance of <see cref="Renvolia.Watchdoc.Statistics.Entities.V60.Incident60Entity">Incident</see> whose content is to be checked</param>
		/// <returns>true if <paramref name="info"/> has the same type and the same content</returns>
		public override bool Equals(IEntityInfo info)
		{
			if(ReferenceEquals(info, this)) return true;
			var casted = info as Incident60Entity;
			if (!ReferenceEquals(casted, null)) return this.Equals(casted);
			return false;
		}

		/// <summary>Check it this object is an entity equal to this instance</summary>
		/// <param name="obj">Instance of <see cref="Renvolia.Watchdoc.Statistics.Entities.V60.Incident60Entity">Incident</see> whose content is to be checked</param>
		/// <returns>true if <paramref name="obj"/> has the same type and the same content</returns>
		public override bool Equals(object obj)
		{
			if(ReferenceEquals(obj, this)) return true;
			var casted = obj as Incident60Entity;
			if (!ReferenceEquals(casted, null)) return this.Equals(casted);
			return false;
		}

		/// <summary>Test if two Incidents are not null and equal</summary>
		/// <param name="a">First instance to compare (can be null)</param>
		/// <param name="b">Second instance to compare (can be null)</param>
		/// <returns>true if both instances are not null and equal, otherwise false.</returns>
		public static bool operator ==(Incident60Entity a, Incident60Entity b)
		{
			if (!ReferenceEquals(a, null)) return a.Equals(b);
			return ReferenceEquals(b, null);
		}

		/// <summary>Test if two Incidents are not equal or at least one them is null</summary>
		/// <param name="a">First instance to compare (can be null)</param>
		/// <param name="b">Second instance to compare (can be null)</param>
		/// <returns>true if instances are not equal or if one of them is null</returns>
		public static bool operator !=(Incident60Entity a, Incident60Entity b)
		{
			if (!ReferenceEquals(a, null)) return !a.Equals(b);
			return !ReferenceEquals(b, null);
		}

		#endregion

		#region Binary Serialization

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			switch(mode)
			{
				case BinarySerializationMode.Compact:
					this.SerializeToCompactBinary(writer);
					break;
				default:
					this.SerializeToFullBinary(writer);
					break;
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity(@"Incident", 24);
			switch(mode)
			{
				case BinarySerializationMode.Compact:
					this.DeserializeFromCompactBinary(reader);
					break;
				default:
					this.DeserializeFromFullBinary(reader);
					break;
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			// Incident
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
			// Incident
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
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			// Incident
			writer.BeginEntity(@"Incident", 24);
			writer.WriteField(Incidents60Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Incidents60Type.AttributesDefinition[1].Name, this.Code);
			writer.WriteField(Incidents60Type.AttributesDefinition[2].Name, this.DocId);
			writer.WriteField(Incidents60Type.AttributesDefinition[3].Name, this.DateCreated);
			writer.WriteField(Incidents60Type.AttributesDefinition[4].Name, this.Queue);
			writer.WriteField(Incidents60Type.AttributesDefinition[5].Name, this.Error);
			writer.WriteField(Incidents60Type.AttributesDefinition[6].Name, this.Description);
			writer.WriteField(Incidents60Type.AttributesDefinition[7].Name, this.IsRefund);
			writer.WriteField(Incidents60Type.AttributesDefinition[8].Name, this.IsDeleted);
			writer.WriteField(Incidents60Type.AttributesDefinition[9].Name, this.Type);
			writer.WriteField(Incidents60Type.AttributesDefinition[10].Name, this.User);
			writer.WriteField(Incidents60Type.AttributesDefinition[11].Name, this.Title);
			writer.WriteField(Incidents60Type.AttributesDefinition[12].Name, this.Station);
			writer.WriteField(Incidents60Type.AttributesDefinition[13].Name, this.CacheYear);
			writer.WriteField(Incidents60Type.AttributesDefinition[14].Name, this.CacheMonth);
			writer.WriteField(Incidents60Type.AttributesDefinition[15].Name, this.CacheDay);
			writer.WriteField(Incidents60Type.AttributesDefinition[16].Name, this.CacheHour);
			writer.WriteField(Incidents60Type.AttributesDefinition[17].Name, this.CacheDayOfWeek);
			writer.WriteField(Incidents60Type.AttributesDefinition[18].Name, this.CacheMinute);
			writer.WriteField(Incidents60Type.AttributesDefinition[19].Name, this.QueueGroup);
			writer.WriteField(Incidents60Type.AttributesDefinition[20].Name, this.QueueSite);
			writer.WriteField(Incidents60Type.AttributesDefinition[21].Name, this.DateResolved);
			writer.WriteField(Incidents60Type.AttributesDefinition[22].Name, this.MovedFlag);
			writer.WriteField(Incidents60Type.AttributesDefinition[23].Name, this.SourceId);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 24; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;

				var attrib = Incidents60Type.Instance[fieldName];
				if (attrib == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");

				switch (attrib.Index)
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

					default: throw new InvalidOperationException("Unknown field '" + attrib.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		/// <summary>Returns a string with the name and id of this entity</summary>
		public override string ToString()
		{
			return $"Incident:{this.Id.ToString(CultureInfo.InvariantCulture)}";
		}

	}
}
