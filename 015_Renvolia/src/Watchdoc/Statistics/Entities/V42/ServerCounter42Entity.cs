#pragma warning disable 219, 162

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using System.Xml;
	using Renvolia.Data.Entities;
	using System.Globalization;

	#region ServerCounters42Entity

	/// <summary>Database entity "ServerCounter"<para>[GENERATED - See schema 'Counters42' from namespace 'Renvolia.Watchdoc.Statistics']</para></summary>
	/// <remarks>WARNING!!! DO NOT MODIFY!!! This file has been entirely generated from an XSD schema and will be overwritten as soon as this schema is changed!</remarks>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[global::System.Serializable()]
	public sealed class ServerCounter42Entity : Renvolia.Data.Entities.TrackableEntityInfo, IEquatable<ServerCounter42Entity>, Renvolia.Data.Entities.IBinarySerializable
	{

		//BEGIN: Tableau des champs de la classe
		public global::System.DateTime Date;
		public long Timeslot;
		public int Level;
		public string ServerId;
		public long ServerMemory;
		public int Uptime;
		public int SqlQueries;
		public int DocsSpooled;
		public int PagesSpooled;
		public int DocsPrinted;
		public int PagesPrinted;
		public int DocsDeleted;
		public int PagesDeleted;
		public int Stations;
		public long SpoolFreeDisk;
		public long FreeMemory;
		public int LoadAverage;
		public int QueuedJobs;
		public int? MovedFlag;
		//END: Tableau des champs de la classe
		
		#region Constructeurs, Destructeurs...

		/// <summary>Default constructor</summary>
		public ServerCounter42Entity()
		{
		}

		/// <summary>Copy Constructor</summary>
		/// <param name="source">Original instance</param>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null.</exception>
		public ServerCounter42Entity(ServerCounter42Entity source)
		{
			// Every field is copied by assignment. They are all value types or strings, so the
			// copy shares no mutable state with the source.
			Contract.NotNull(source, nameof(source));
			this.Date = source.Date;
			this.Timeslot = source.Timeslot;
			this.Level = source.Level;
			this.ServerId = source.ServerId;
			this.ServerMemory = source.ServerMemory;
			this.Uptime = source.Uptime;
			this.SqlQueries = source.SqlQueries;
			this.DocsSpooled = source.DocsSpooled;
			this.PagesSpooled = source.PagesSpooled;
			this.DocsPrinted = source.DocsPrinted;
			this.PagesPrinted = source.PagesPrinted;
			this.DocsDeleted = source.DocsDeleted;
			this.PagesDeleted = source.PagesDeleted;
			this.Stations = source.Stations;
			this.SpoolFreeDisk = source.SpoolFreeDisk;
			this.FreeMemory = source.FreeMemory;
			this.LoadAverage = source.LoadAverage;
			this.QueuedJobs = source.QueuedJobs;
			this.MovedFlag = source.MovedFlag;
		}
		#endregion

		#region Revision...

		/// <summary>Return the <see cref="IEntityType">Entity Type</see> of the this <see cref="T:IEntityInfo"/>.</summary>
		/// <returns>The EntityType descriptor of this <see cref="T:IEntityInfo"/> instance</returns>
		public override Renvolia.Data.Entities.IEntityType GetEntityType()
		{
			return ServerCounters42Type.Instance;
		}

		/// <summary>Entity <see cref="IEntityType">Type Descriptor</see></summary>
		[global::System.Xml.Serialization.XmlIgnore]
		public ServerCounters42Type EntityType => ServerCounters42Type.Instance;

		/// <summary>Returns the name of this entity ("ServerCounter")</summary>
		/// <returns>Database name of this entity</returns>
		public override string GetEntityName()
		{
			return "ServerCounter";
		}

		/// <summary>Returns the number of fields contained in this entity (19)</summary>
		/// <returns>Total number of fields in entity ServerCounter</returns>
		public override int GetFieldsCount()
		{
			return 19;
		}

		/// <summary>Returns the name of a specific field of entity ServerCounter</summary>
		/// <param name="index">Index of the field (from 0 to 18)</param>
		/// <returns>Name of the field at position <paramref name="index" /></returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is less than 0 or greater or equal to 19</exception>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
			return ServerCounters42Type.AttributesDefinition[index].Name;
		}

		/// <summary>Returns the type of a specific field of entity ServerCounter</summary>
		/// <param name="index">Index of the field (from 0 to 18)</param>
		/// <returns>Static type of the field at position <paramref name="index" /></returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index" /> is less than 0 or greater or equal to 19</exception>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
			return ServerCounters42Type.AttributesDefinition[index].Type;
		}

		/// <summary>Returns the value of the field at a specific index</summary>
		/// <param name="field">Name of the field to look up</param>
		public override object GetField(string field)
		{
			return this.GetField(ServerCounters42Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of the field at a specific index</summary>
		/// <param name="index">Index of the field (from 0 to 18)</param>
		public override object GetField(int index)
		{
			// Indices 0 to 18 follow the field declaration order, Date first and MovedFlag last.
			// The same numbering is used by GetFieldAsString, SetField, SetFieldFromString, the
			// full binary reader and ServerCounters42Type.AttributesDefinition, so adding or
			// moving a field means changing all of them together.
			switch(index)
			{
				case 0: return this.Date;
				case 1: return this.Timeslot;
				case 2: return this.Level;
				case 3: return this.ServerId;
				case 4: return this.ServerMemory;
				case 5: return this.Uptime;
				case 6: return this.SqlQueries;
				case 7: return this.DocsSpooled;
				case 8: return this.PagesSpooled;
				case 9: return this.DocsPrinted;
				case 10: return this.PagesPrinted;
				case 11: return this.DocsDeleted;
				case 12: return this.PagesDeleted;
				case 13: return this.Stations;
				case 14: return this.SpoolFreeDisk;
				case 15: return this.FreeMemory;
				case 16: return this.LoadAverage;
				case 17: return this.QueuedJobs;
				case 18: return this.MovedFlag;
				default:
					// The cases cover every index from 0 to 18, so only an out-of-range index
					// reaches this branch.
					if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
					throw new System.InvalidOperationException("Internal error for ServerCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Reads the value of a specific field from an entity, converted as a string using the XmlEntitySerializer methods</summary>
		/// <param name="index">Index of the field (see the XXXIndex constants)</param>
		/// <returns>Serialized value of the field, or null if the field contains an empty or NULL value</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is less than 0 or greater or equal to 19</exception>
		public override string GetFieldAsString(int index)
		{
			switch(index)
			{
				case 0: return XmlEntitySerializer.ToString(this.Date);
				case 1: return XmlEntitySerializer.ToString(this.Timeslot);
				case 2: return XmlEntitySerializer.ToString(this.Level);
				// ServerId is returned as it is, so a null ServerId gives null and is not passed
				// through XmlEntitySerializer.
				case 3: return this.ServerId;
				case 4: return XmlEntitySerializer.ToString(this.ServerMemory);
				case 5: return XmlEntitySerializer.ToString(this.Uptime);
				case 6: return XmlEntitySerializer.ToString(this.SqlQueries);
				case 7: return XmlEntitySerializer.ToString(this.DocsSpooled);
				case 8: return XmlEntitySerializer.ToString(this.PagesSpooled);
				case 9: return XmlEntitySerializer.ToString(this.DocsPrinted);
				case 10: return XmlEntitySerializer.ToString(this.PagesPrinted);
				case 11: return XmlEntitySerializer.ToString(this.DocsDeleted);
				case 12: return XmlEntitySerializer.ToString(this.PagesDeleted);
				case 13: return XmlEntitySerializer.ToString(this.Stations);
				case 14: return XmlEntitySerializer.ToString(this.SpoolFreeDisk);
				case 15: return XmlEntitySerializer.ToString(this.FreeMemory);
				case 16: return XmlEntitySerializer.ToString(this.LoadAverage);
				case 17: return XmlEntitySerializer.ToString(this.QueuedJobs);
				case 18: return XmlEntitySerializer.ToString(this.MovedFlag);
				default:
					if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
					throw new System.InvalidOperationException("Internal error for ServerCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Sets the value of a specific field of this entity</summary>
		/// <param name="field">Name of the field to change (case-sensitive)</param>
		/// <param name="value">Value that should be set in the field (can be null)</param>
		public override void SetField(string field, object value)
		{
			SetField(ServerCounters42Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of a specific field of this entity</summary>
		/// <param name="index">Index of the field to change (from 0 to 18)</param>
		/// <param name="value">Value that should be set in the field (can be null)</param>
		public override void SetField(int index, object value)
		{
			switch(index)
			{
				// A null value resets a value-type field to its default: DateTime.MinValue for
				// Date and 0 for the counters. A boxed value has to be of the field's exact type,
				// because unboxing does not convert. A boxed int given for Timeslot, which is a
				// long, throws InvalidCastException.
				case 0: { this.Date = value == null ? System.DateTime.MinValue : (System.DateTime)value; return; }
				case 1: { this.Timeslot = value == null ? 0 : (long)value; return; }
				case 2: { this.Level = value == null ? 0 : (int)value; return; }
				case 3: { this.ServerId = (string)value; return; }
				case 4: { this.ServerMemory = value == null ? 0 : (long)value; return; }
				case 5: { this.Uptime = value == null ? 0 : (int)value; return; }
				case 6: { this.SqlQueries = value == null ? 0 : (int)value; return; }
				case 7: { this.DocsSpooled = value == null ? 0 : (int)value; return; }
				case 8: { this.PagesSpooled = value == null ? 0 : (int)value; return; }
				case 9: { this.DocsPrinted = value == null ? 0 : (int)value; return; }
				case 10: { this.PagesPrinted = value == null ? 0 : (int)value; return; }
				case 11: { this.DocsDeleted = value == null ? 0 : (int)value; return; }
				case 12: { this.PagesDeleted = value == null ? 0 : (int)value; return; }
				case 13: { this.Stations = value == null ? 0 : (int)value; return; }
				case 14: { this.SpoolFreeDisk = value == null ? 0 : (long)value; return; }
				case 15: { this.FreeMemory = value == null ? 0 : (long)value; return; }
				case 16: { this.LoadAverage = value == null ? 0 : (int)value; return; }
				case 17: { this.QueuedJobs = value == null ? 0 : (int)value; return; }
				// MovedFlag is the only nullable counter, so null is stored as null here and not
				// turned into 0.
				case 18: { this.MovedFlag = (int?)value; return; }
				default:
					if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
					throw new System.InvalidOperationException("Internal error for ServerCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Changes the value of a specific field from an entity, replacing the current value with the a new one, parsed from a string using the XmlEntitySerializer methods</summary>
		/// <param name="index">Index of the field that must be modified</param>
		/// <param name="value">Serialized value of the new field value, or null</param>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is less than 0 or greater or equal to 19</exception>
		public override void SetFieldFromString(int index, string value)
		{
			// The range is checked before the null shortcut, so an out-of-range index fails even
			// when value is null.
			if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");

			if (value == null)
			{ //set as null
				// Null goes through SetField, so it follows the same defaults there: MinValue, 0,
				// or null for ServerId and MovedFlag.
				SetField(index, null);
				return;
			}

			switch(index)
			{
				case 0: { this.Date = XmlEntitySerializer.ToDateTime(value); return; }
				case 1: { this.Timeslot = XmlEntitySerializer.ToLong(value); return; }
				case 2: { this.Level = XmlEntitySerializer.ToInt(value); return; }
				case 3: { this.ServerId = value; return; }
				case 4: { this.ServerMemory = XmlEntitySerializer.ToLong(value); return; }
				case 5: { this.Uptime = XmlEntitySerializer.ToInt(value); return; }
				case 6: { this.SqlQueries = XmlEntitySerializer.ToInt(value); return; }
				case 7: { this.DocsSpooled = XmlEntitySerializer.ToInt(value); return; }
				case 8: { this.PagesSpooled = XmlEntitySerializer.ToInt(value); return; }
				case 9: { this.DocsPrinted = XmlEntitySerializer.ToInt(value); return; }
				case 10: { this.PagesPrinted = XmlEntitySerializer.ToInt(value); return; }
				case 11: { this.DocsDeleted = XmlEntitySerializer.ToInt(value); return; }
				case 12: { this.PagesDeleted = XmlEntitySerializer.ToInt(value); return; }
				case 13: { this.Stations = XmlEntitySerializer.ToInt(value); return; }
				case 14: { this.SpoolFreeDisk = XmlEntitySerializer.ToLong(value); return; }
				case 15: { this.FreeMemory = XmlEntitySerializer.ToLong(value); return; }
				case 16: { this.LoadAverage = XmlEntitySerializer.ToInt(value); return; }
				case 17: { this.QueuedJobs = XmlEntitySerializer.ToInt(value); return; }
				case 18: { this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); return; }
				default: 
					if (index < 0 || index >= 19) throw new System.ArgumentOutOfRangeException("index", index, "There is only 19 fields in entity ServerCounter");
					throw new System.InvalidOperationException("Internal error for ServerCounter42Entity.SetFieldFromString(" + index + ")");
			}
		}
		#endregion

		#region Parent Entities...

		#endregion

		#region Child Entities...

		#endregion

		/// <summary>Gets a copy of this entity</summary>
		/// <returns>Duplicate instance</returns>
		public override Renvolia.Data.Entities.IEntityInfo Copy()
		{
			// Copy and Duplicate build the same copy. Copy returns it as IEntityInfo, and
			// Duplicate returns it as the concrete type.
			return new ServerCounter42Entity(this);
		}

		/// <summary>Creates a copy of this entity</summary>
		/// <returns>Duplicate instance</returns>
		public ServerCounter42Entity Duplicate()
		{
			return new ServerCounter42Entity(this);
		}

		/// <summary>Compares two entity instances and return true if they share the same primary key</summary>
		/// <param name="info">Other instance</param>
		/// <returns>true if it is the same entity, but with different values. false if they are different entities.</returns>
		public override bool IsSame(Renvolia.Data.Entities.IEntityInfo info)
		{
			// Only Date, Timeslot and Level are compared, as the primary key. Two rows for the
			// same slot and level can be the same entity while Equals returns false because their
			// counters differ.
			if (info == null) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var obj = info as ServerCounter42Entity;
			if ((object) obj == null) return false;

			if (this.Date != obj.Date) return false;
			if (this.Timeslot != obj.Timeslot) return false;
			if (this.Level != obj.Level) return false;

			return true;
		}

		/// <summary>Returns an evenly distributed HashCode value</summary>
		/// <returns>Hash of the values contained in this entity</returns>
		public override int GetHashCode()
		{
			// The hash covers only the three key fields. Equals compares those fields too, so
			// equal entities always hash alike. XOR lets equal parts cancel: Timeslot 5 and Level
			// 5 both hash to 5, and together they add 0, leaving only Date's hash.
			int hash = 0;
			hash ^= Date.GetHashCode();
			hash ^= Timeslot.GetHashCode();
			hash ^= Level.GetHashCode();
			return hash;
		}

		/// <summary>Checks that "not null" constraints are respected for this entity</summary>
		/// <param name="fieldIndex">Receives the index of the field that violates "not null" constraint</param>
		/// <returns>true if all NOT NULL key constraints are satisfied.</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// VALIDATE: Date must not be null
			if ((this.Date == default(global::System.DateTime))) 
			{
				// Date counts as missing when it equals default(DateTime). That is the same value
				// SetField stores for a null Date, so clearing Date makes this check fail. Date is
				// checked before ServerId, so index 0 is reported when both are missing.
				fieldIndex = 0;
				return false;
			}
			// VALIDATE: ServerId must not be null
			if (this.ServerId == null) 
			{
				fieldIndex = 3;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		public bool Equals(ServerCounter42Entity other)
		{
			// Every field is compared, including ServerId, using string value equality and
			// nullable equality for MovedFlag. This is stricter than IsSame.
			if (object.ReferenceEquals(other, this)) return true;
			if ((object) other == null) return false;
			return 
				this.Date == other.Date &&
				this.Timeslot == other.Timeslot &&
				this.Level == other.Level &&
				this.ServerId == other.ServerId &&
				this.ServerMemory == other.ServerMemory &&
				this.Uptime == other.Uptime &&
				this.SqlQueries == other.SqlQueries &&
				this.DocsSpooled == other.DocsSpooled &&
				this.PagesSpooled == other.PagesSpooled &&
				this.DocsPrinted == other.DocsPrinted &&
				this.PagesPrinted == other.PagesPrinted &&
				this.DocsDeleted == other.DocsDeleted &&
				this.PagesDeleted == other.PagesDeleted &&
				this.Stations == other.Stations &&
				this.SpoolFreeDisk == other.SpoolFreeDisk &&
				this.FreeMemory == other.FreeMemory &&
				this.LoadAverage == other.LoadAverage &&
				this.QueuedJobs == other.QueuedJobs &&
				this.MovedFlag == other.MovedFlag;
		}

		public override bool Equals(Renvolia.Data.Entities.IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var obj = info as ServerCounter42Entity;
			return (object) obj != null && Equals(obj);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var other = obj as ServerCounter42Entity;
			return (object) other != null && Equals(other);
		}

		public static bool operator == (ServerCounter42Entity a, ServerCounter42Entity b)
		{
			// Two null references are equal. A null on only one side is never equal.
			return (object) a != null ? a.Equals(b) : (object) b == null;
		}

		public static bool operator != (ServerCounter42Entity a, ServerCounter42Entity b)
		{
			return (object) a != null ? !a.Equals(b) : (object)b != null;
		}

		void Renvolia.Data.Entities.IBinarySerializable.SerializeToBinary(Renvolia.Data.Entities.BinarySerializationWriter writer, Renvolia.Data.Entities.BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == Renvolia.Data.Entities.BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void Renvolia.Data.Entities.IBinarySerializable.DeserializeFromBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			// The mode is read from the stream, not taken from the caller, so a reader handles
			// data written in either mode.
			var mode = reader.OpenEntity(this.GetEntityName(), this.GetFieldsCount());
			if (mode == Renvolia.Data.Entities.BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(Renvolia.Data.Entities.BinarySerializationWriter writer)
		{
			// The compact form writes values without names, so they are identified only by
			// position. This order must stay the same as the reads in
			// DeserializeFromCompactBinary, and the count here must stay equal to GetFieldsCount.
			writer.BeginEntity(19);
			writer.Write(this.Date);
			writer.Write(this.Timeslot);
			writer.Write(this.Level);
			writer.Write(this.ServerId);
			writer.Write(this.ServerMemory);
			writer.Write(this.Uptime);
			writer.Write(this.SqlQueries);
			writer.Write(this.DocsSpooled);
			writer.Write(this.PagesSpooled);
			writer.Write(this.DocsPrinted);
			writer.Write(this.PagesPrinted);
			writer.Write(this.DocsDeleted);
			writer.Write(this.PagesDeleted);
			writer.Write(this.Stations);
			writer.Write(this.SpoolFreeDisk);
			writer.Write(this.FreeMemory);
			writer.Write(this.LoadAverage);
			writer.Write(this.QueuedJobs);
			writer.Write(this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
		{
			// The reads follow the write order in SerializeToCompactBinary exactly. Moving one
			// line shifts every later field onto the wrong value.
			this.Date = reader.ReadFieldDateTime();
			this.Timeslot = reader.ReadFieldLong();
			this.Level = reader.ReadFieldInt();
			this.ServerId = reader.ReadFieldString();
			this.ServerMemory = reader.ReadFieldLong();
			this.Uptime = reader.ReadFieldInt();
			this.SqlQueries = reader.ReadFieldInt();
			this.DocsSpooled = reader.ReadFieldInt();
			this.PagesSpooled = reader.ReadFieldInt();
			this.DocsPrinted = reader.ReadFieldInt();
			this.PagesPrinted = reader.ReadFieldInt();
			this.DocsDeleted = reader.ReadFieldInt();
			this.PagesDeleted = reader.ReadFieldInt();
			this.Stations = reader.ReadFieldInt();
			this.SpoolFreeDisk = reader.ReadFieldLong();
			this.FreeMemory = reader.ReadFieldLong();
			this.LoadAverage = reader.ReadFieldInt();
			this.QueuedJobs = reader.ReadFieldInt();
			this.MovedFlag = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(Renvolia.Data.Entities.BinarySerializationWriter writer)
		{
			// Each value is written with its field name, so the reader can match fields by name in
			// any order.
			writer.BeginEntity(this.GetEntityName(), 19);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[0].Name, this.Date);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[1].Name, this.Timeslot);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[2].Name, this.Level);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[3].Name, this.ServerId);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[4].Name, this.ServerMemory);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[5].Name, this.Uptime);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[6].Name, this.SqlQueries);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[7].Name, this.DocsSpooled);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[8].Name, this.PagesSpooled);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[9].Name, this.DocsPrinted);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[10].Name, this.PagesPrinted);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[11].Name, this.DocsDeleted);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[12].Name, this.PagesDeleted);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[13].Name, this.Stations);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[14].Name, this.SpoolFreeDisk);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[15].Name, this.FreeMemory);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[16].Name, this.LoadAverage);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[17].Name, this.QueuedJobs);
			writer.WriteField(ServerCounters42Type.AttributesDefinition[18].Name, this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
		{
			// There are at most 19 reads, one for each field. A null name ends the loop early, and
			// any field not in the stream keeps its current value.
			for (int i = 0; i < 19; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				var def = ServerCounters42Type.Instance[name];
				// An unknown field name throws instead of being skipped, so data carrying extra
				// fields cannot be read into this entity.
				if (def == null) throw new InvalidOperationException("Unknown field '" + name + "'");

				switch (def.Index)
				{
					case 0: { this.Date = reader.ReadFieldDateTime(); break; }
					case 1: { this.Timeslot = reader.ReadFieldLong(); break; }
					case 2: { this.Level = reader.ReadFieldInt(); break; }
					case 3: { this.ServerId = reader.ReadFieldString(); break; }
					case 4: { this.ServerMemory = reader.ReadFieldLong(); break; }
					case 5: { this.Uptime = reader.ReadFieldInt(); break; }
					case 6: { this.SqlQueries = reader.ReadFieldInt(); break; }
					case 7: { this.DocsSpooled = reader.ReadFieldInt(); break; }
					case 8: { this.PagesSpooled = reader.ReadFieldInt(); break; }
					case 9: { this.DocsPrinted = reader.ReadFieldInt(); break; }
					case 10: { this.PagesPrinted = reader.ReadFieldInt(); break; }
					case 11: { this.DocsDeleted = reader.ReadFieldInt(); break; }
					case 12: { this.PagesDeleted = reader.ReadFieldInt(); break; }
					case 13: { this.Stations = reader.ReadFieldInt(); break; }
					case 14: { this.SpoolFreeDisk = reader.ReadFieldLong(); break; }
					case 15: { this.FreeMemory = reader.ReadFieldLong(); break; }
					case 16: { this.LoadAverage = reader.ReadFieldInt(); break; }
					case 17: { this.QueuedJobs = reader.ReadFieldInt(); break; }
					case 18: { this.MovedFlag = reader.ReadFieldIntNullable(); break; }
					default: throw new InvalidOperationException("Unknown field '" + def.Name + "'");
				}
			}

			reader.CloseEntity();
		}

		public override string ToString()
		{
			// The text is based on the key-only hash, so different entities with the same Date,
			// Timeslot and Level print the same.
			return "ServerCounter:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			// Timeslot and Level use the invariant culture, but Date is concatenated with its
			// default ToString, which uses the current culture. The same entity can therefore get
			// different tracking ids on machines with different culture settings.
			return this.Date + ":" + Timeslot.ToString(CultureInfo.InvariantCulture) + ":" + Level.ToString(CultureInfo.InvariantCulture);
		}

	}
	#endregion

}
#pragma warning restore 219, 162
