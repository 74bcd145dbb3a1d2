using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class ServerCounter60Entity : TrackableEntityInfo, IEquatable<ServerCounter60Entity>, IBinarySerializable
	{

		public DateTime Date;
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
		public string WatchdocVersion;
		public int? NumQueues;
		public int? NumFIR;
		public int? NumFIL;
		public int? NumWES;
		public int? WatchdocLoadAverage;
		public int? SpoolerLoadAverage;
		public int? SQLLoadAverage;
		public int? LDAPLoadAverage;
		public int? PrintAPICalls;
		public long? PrintAPITotalSizeIn;
		public long? PrintAPITotalSizeOut;
		public int? PrintAPIDistinctUsers;
		public int? PrintAPIDistinctDevices;
		public int? PrintAPIClientsOutdated;
		public int? WesAuth;
		public string Extra1;
		public string Extra2;
		public float? Extra3;

		public ServerCounter60Entity()
		{
			;
		}

		public ServerCounter60Entity(ServerCounter60Entity source)
		{
			Contract.NotNull(source,nameof(source));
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
			this.WatchdocVersion = source.WatchdocVersion;
			this.NumQueues = source.NumQueues;
			this.NumFIR = source.NumFIR;
			this.NumFIL = source.NumFIL;
			this.NumWES = source.NumWES;
			this.WatchdocLoadAverage = source.WatchdocLoadAverage;
			this.SpoolerLoadAverage = source.SpoolerLoadAverage;
			this.SQLLoadAverage = source.SQLLoadAverage;
			this.LDAPLoadAverage = source.LDAPLoadAverage;
			this.PrintAPICalls = source.PrintAPICalls;
			this.PrintAPITotalSizeIn = source.PrintAPITotalSizeIn;
			this.PrintAPITotalSizeOut = source.PrintAPITotalSizeOut;
			this.PrintAPIDistinctUsers = source.PrintAPIDistinctUsers;
			this.PrintAPIDistinctDevices = source.PrintAPIDistinctDevices;
			this.PrintAPIClientsOutdated = source.PrintAPIClientsOutdated;
			this.WesAuth = source.WesAuth;
			this.Extra1 = source.Extra1;
			this.Extra2 = source.Extra2;
			this.Extra3 = source.Extra3;
		}

		/// <summary>Returns the type of this entity (REFLECTION)</summary>
		public override IEntityType GetEntityType()
		{
			return ServerCounters60Type.Instance;
		}

		/// <summary>Returns the type of this entity (REFLECTION)</summary>
		[XmlIgnore]
		public ServerCounters60Type EntityType
		{
			get { return ServerCounters60Type.Instance; }
		}

		/// <summary>Returns the name of this entity</summary>
		/// <remarks>This method will not hit the database</remarks>
		public override string GetEntityName()
		{
			return "ServerCounter";
		}

		/// <summary>Returns the number of fields or properties in this entity</summary>
		public override Int32 GetFieldsCount()
		{
			return 38;
		}

		/// <summary>Retrieves the name of a field by it's position in this entity</summary>
		/// <param name="index"></param>
		public override string GetFieldName(int index)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}
			return ServerCounters60Type.AttributesDefinition[index].Name;
		}

		/// <summary>Get the type of a field by it's position in this entity</summary>
		public override Type GetFieldType(int index)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}
			return ServerCounters60Type.AttributesDefinition[index].Type;
		}

		/// <summary>Returns the value of a field by it's name</summary>
		public override object GetField(string field)
		{
			return ((EntityInfo)this).GetField(ServerCounters60Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of a field by it's position in the entity</summary>
		public override object GetField(int index)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}
			switch (index)
			{
			case 0: { return this.Date; }
			case 1: { return this.Timeslot; }
			case 2: { return this.Level; }
			case 3: { return this.ServerId; }
			case 4: { return this.ServerMemory; }
			case 5: { return this.Uptime; }
			case 6: { return this.SqlQueries; }
			case 7: { return this.DocsSpooled; }
			case 8: { return this.PagesSpooled; }
			case 9: { return this.DocsPrinted; }
			case 10: { return this.PagesPrinted; }
			case 11: { return this.DocsDeleted; }
			case 12: { return this.PagesDeleted; }
			case 13: { return this.Stations; }
			case 14: { return this.SpoolFreeDisk; }
			case 15: { return this.FreeMemory; }
			case 16: { return this.LoadAverage; }
			case 17: { return this.QueuedJobs; }
			case 18: { return this.MovedFlag; }
			case 19: { return this.WatchdocVersion; }
			case 20: { return this.NumQueues; }
			case 21: { return this.NumFIR; }
			case 22: { return this.NumFIL; }
			case 23: { return this.NumWES; }
			case 24: { return this.WatchdocLoadAverage; }
			case 25: { return this.SpoolerLoadAverage; }
			case 26: { return this.SQLLoadAverage; }
			case 27: { return this.LDAPLoadAverage; }
			case 28: { return this.PrintAPICalls; }
			case 29: { return this.PrintAPITotalSizeIn; }
			case 30: { return this.PrintAPITotalSizeOut; }
			case 31: { return this.PrintAPIDistinctUsers; }
			case 32: { return this.PrintAPIDistinctDevices; }
			case 33: { return this.PrintAPIClientsOutdated; }
			case 34: { return this.WesAuth; }
			case 35: { return this.Extra1; }
			case 36: { return this.Extra2; }
			case 37: { return this.Extra3; }
			}
			throw new InvalidOperationException("Internal error for ServerCounter60Entity.GetField("+index.ToString()+")");
		}

		/// <summary>Returns the value of a field as a string</summary>
		/// <remarks>All values will be converted in an uniform and lossless string format. Note that this is not the same format used by ToString() !</remarks>
		public override string GetFieldAsString(int index)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}
			switch (index)
			{
			case 0: { return XmlEntitySerializer.ToString(this.Date); }
			case 1: { return XmlEntitySerializer.ToString(this.Timeslot); }
			case 2: { return XmlEntitySerializer.ToString(this.Level); }
			case 3: { return this.ServerId; }
			case 4: { return XmlEntitySerializer.ToString(this.ServerMemory); }
			case 5: { return XmlEntitySerializer.ToString(this.Uptime); }
			case 6: { return XmlEntitySerializer.ToString(this.SqlQueries); }
			case 7: { return XmlEntitySerializer.ToString(this.DocsSpooled); }
			case 8: { return XmlEntitySerializer.ToString(this.PagesSpooled); }
			case 9: { return XmlEntitySerializer.ToString(this.DocsPrinted); }
			case 10: { return XmlEntitySerializer.ToString(this.PagesPrinted); }
			case 11: { return XmlEntitySerializer.ToString(this.DocsDeleted); }
			case 12: { return XmlEntitySerializer.ToString(this.PagesDeleted); }
			case 13: { return XmlEntitySerializer.ToString(this.Stations); }
			case 14: { return XmlEntitySerializer.ToString(this.SpoolFreeDisk); }
			case 15: { return XmlEntitySerializer.ToString(this.FreeMemory); }
			case 16: { return XmlEntitySerializer.ToString(this.LoadAverage); }
			case 17: { return XmlEntitySerializer.ToString(this.QueuedJobs); }
			case 18: { return XmlEntitySerializer.ToString(this.MovedFlag); }
			case 19: { return this.WatchdocVersion; }
			case 20: { return XmlEntitySerializer.ToString(this.NumQueues); }
			case 21: { return XmlEntitySerializer.ToString(this.NumFIR); }
			case 22: { return XmlEntitySerializer.ToString(this.NumFIL); }
			case 23: { return XmlEntitySerializer.ToString(this.NumWES); }
			case 24: { return XmlEntitySerializer.ToString(this.WatchdocLoadAverage); }
			case 25: { return XmlEntitySerializer.ToString(this.SpoolerLoadAverage); }
			case 26: { return XmlEntitySerializer.ToString(this.SQLLoadAverage); }
			case 27: { return XmlEntitySerializer.ToString(this.LDAPLoadAverage); }
			case 28: { return XmlEntitySerializer.ToString(this.PrintAPICalls); }
			case 29: { return XmlEntitySerializer.ToString(this.PrintAPITotalSizeIn); }
			case 30: { return XmlEntitySerializer.ToString(this.PrintAPITotalSizeOut); }
			case 31: { return XmlEntitySerializer.ToString(this.PrintAPIDistinctUsers); }
			case 32: { return XmlEntitySerializer.ToString(this.PrintAPIDistinctDevices); }
			case 33: { return XmlEntitySerializer.ToString(this.PrintAPIClientsOutdated); }
			case 34: { return XmlEntitySerializer.ToString(this.WesAuth); }
			case 35: { return this.Extra1; }
			case 36: { return this.Extra2; }
			case 37: { return XmlEntitySerializer.ToString(this.Extra3); }
			}
			throw new InvalidOperationException("Internal error for ServerCounter60Entity.GetField("+index.ToString()+")");
		}

		/// <summary>Sets the value of a field by it's name</summary>
		public override void SetField(string field, object value)
		{
			((EntityInfo)this).SetField(ServerCounters60Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of a field by it's position in this entity</summary>
		public override void SetField(int index, object value)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}
			switch (index)
			{
			case 0: { this.Date = value == null ? DateTime.MinValue : (DateTime)value; break; }
			case 1: { this.Timeslot = value == null ? (long)0 : (long)value; break; }
			case 2: { this.Level = value == null ? 0 : (int)value; break; }
			case 3: { this.ServerId = (string)value; break; }
			case 4: { this.ServerMemory = value == null ? (long)0 : (long)value; break; }
			case 5: { this.Uptime = value == null ? 0 : (int)value; break; }
			case 6: { this.SqlQueries = value == null ? 0 : (int)value; break; }
			case 7: { this.DocsSpooled = value == null ? 0 : (int)value; break; }
			case 8: { this.PagesSpooled = value == null ? 0 : (int)value; break; }
			case 9: { this.DocsPrinted = value == null ? 0 : (int)value; break; }
			case 10: { this.PagesPrinted = value == null ? 0 : (int)value; break; }
			case 11: { this.DocsDeleted = value == null ? 0 : (int)value; break; }
			case 12: { this.PagesDeleted = value == null ? 0 : (int)value; break; }
			case 13: { this.Stations = value == null ? 0 : (int)value; break; }
			case 14: { this.SpoolFreeDisk = value == null ? (long)0 : (long)value; break; }
			case 15: { this.FreeMemory = value == null ? (long)0 : (long)value; break; }
			case 16: { this.LoadAverage = value == null ? 0 : (int)value; break; }
			case 17: { this.QueuedJobs = value == null ? 0 : (int)value; break; }
			case 18: { this.MovedFlag = (Int32?)value; break; }
			case 19: { this.WatchdocVersion = (string)value; break; }
			case 20: { this.NumQueues = (Int32?)value; break; }
			case 21: { this.NumFIR = (Int32?)value; break; }
			case 22: { this.NumFIL = (Int32?)value; break; }
			case 23: { this.NumWES = (Int32?)value; break; }
			case 24: { this.WatchdocLoadAverage = (Int32?)value; break; }
			case 25: { this.SpoolerLoadAverage = (Int32?)value; break; }
			case 26: { this.SQLLoadAverage = (Int32?)value; break; }
			case 27: { this.LDAPLoadAverage = (Int32?)value; break; }
			case 28: { this.PrintAPICalls = (Int32?)value; break; }
			case 29: { this.PrintAPITotalSizeIn = (Int64?)value; break; }
			case 30: { this.PrintAPITotalSizeOut = (Int64?)value; break; }
			case 31: { this.PrintAPIDistinctUsers = (Int32?)value; break; }
			case 32: { this.PrintAPIDistinctDevices = (Int32?)value; break; }
			case 33: { this.PrintAPIClientsOutdated = (Int32?)value; break; }
			case 34: { this.WesAuth = (Int32?)value; break; }
			case 35: { this.Extra1 = (string)value; break; }
			case 36: { this.Extra2 = (string)value; break; }
			case 37: { this.Extra3 = (Single?)value; break; }
			default: throw new InvalidOperationException("Internal error for ServerCounter60Entity.GetField("+index.ToString()+")");
			}
		}

		/// <summary>Sets the value of a field from a serialized string</summary>
		/// <remarks>The string MUST be in the same format as the one returned by GetFieldAsString()</remarks>
		public override void SetFieldFromString(int index, string value)
		{
			if ((index < 0) || (index >= 38))
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 38 fields in entity ServerCounter");
			}

			if (value == null)
			{ // NULL value
				((EntityInfo)this).SetField(index, null);
				return;
			}

			switch (index)
			{
			case 0: { this.Date = XmlEntitySerializer.ToDateTime(value); break; }
			case 1: { this.Timeslot = XmlEntitySerializer.ToLong(value); break; }
			case 2: { this.Level = XmlEntitySerializer.ToInt(value); break; }
			case 3: { this.ServerId = value; break; }
			case 4: { this.ServerMemory = XmlEntitySerializer.ToLong(value); break; }
			case 5: { this.Uptime = XmlEntitySerializer.ToInt(value); break; }
			case 6: { this.SqlQueries = XmlEntitySerializer.ToInt(value); break; }
			case 7: { this.DocsSpooled = XmlEntitySerializer.ToInt(value); break; }
			case 8: { this.PagesSpooled = XmlEntitySerializer.ToInt(value); break; }
			case 9: { this.DocsPrinted = XmlEntitySerializer.ToInt(value); break; }
			case 10: { this.PagesPrinted = XmlEntitySerializer.ToInt(value); break; }
			case 11: { this.DocsDeleted = XmlEntitySerializer.ToInt(value); break; }
			case 12: { this.PagesDeleted = XmlEntitySerializer.ToInt(value); break; }
			case 13: { this.Stations = XmlEntitySerializer.ToInt(value); break; }
			case 14: { this.SpoolFreeDisk = XmlEntitySerializer.ToLong(value); break; }
			case 15: { this.FreeMemory = XmlEntitySerializer.ToLong(value); break; }
			case 16: { this.LoadAverage = XmlEntitySerializer.ToInt(value); break; }
			case 17: { this.QueuedJobs = XmlEntitySerializer.ToInt(value); break; }
			case 18: { this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); break; }
			case 19: { this.WatchdocVersion = value; break; }
			case 20: { this.NumQueues = XmlEntitySerializer.ToIntNullable(value); break; }
			case 21: { this.NumFIR = XmlEntitySerializer.ToIntNullable(value); break; }
			case 22: { this.NumFIL = XmlEntitySerializer.ToIntNullable(value); break; }
			case 23: { this.NumWES = XmlEntitySerializer.ToIntNullable(value); break; }
			case 24: { this.WatchdocLoadAverage = XmlEntitySerializer.ToIntNullable(value); break; }
			case 25: { this.SpoolerLoadAverage = XmlEntitySerializer.ToIntNullable(value); break; }
			case 26: { this.SQLLoadAverage = XmlEntitySerializer.ToIntNullable(value); break; }
			case 27: { this.LDAPLoadAverage = XmlEntitySerializer.ToIntNullable(value); break; }
			case 28: { this.PrintAPICalls = XmlEntitySerializer.ToIntNullable(value); break; }
			case 29: { this.PrintAPITotalSizeIn = XmlEntitySerializer.ToLongNullable(value); break; }
			case 30: { this.PrintAPITotalSizeOut = XmlEntitySerializer.ToLongNullable(value); break; }
			case 31: { this.PrintAPIDistinctUsers = XmlEntitySerializer.ToIntNullable(value); break; }
			case 32: { this.PrintAPIDistinctDevices = XmlEntitySerializer.ToIntNullable(value); break; }
			case 33: { this.PrintAPIClientsOutdated = XmlEntitySerializer.ToIntNullable(value); break; }
			case 34: { this.WesAuth = XmlEntitySerializer.ToIntNullable(value); break; }
			case 35: { this.Extra1 = value; break; }
			case 36: { this.Extra2 = value; break; }
			case 37: { this.Extra3 = XmlEntitySerializer.ToFloatNullable(value); break; }
			default: throw new InvalidOperationException("Internal error for ServerCounter60Entity.SetFieldFromString("+index.ToString()+")");
			}
		}

		/// <summary>Copies this entity into a new instance</summary>
		/// <remarks>
		/// <para>This new instance will be disconnected from any database or transaction context.</para>
		/// </remarks>
		public override IEntityInfo Copy()
		{
			return new ServerCounter60Entity(this);
		}

		/// <summary>Copies this entity into a new instance</summary>
		/// <remarks>
		/// <para>This new instance will be disconnected from any database or transaction context.</para>
		/// <para>Some cached fields might be reset, and nested entities will also be cloned.</para>
		/// </remarks>
		public ServerCounter60Entity Duplicate()
		{
			return new ServerCounter60Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{

			if (info == null) return false;
            if (object.ReferenceEquals(this, info)) return true;

            var other = info as ServerCounter60Entity;
			if ((object)other == null) return false;

			if (this.Date != other.Date) return false;
			if (this.Timeslot != other.Timeslot) return false;
			if (this.Level != other.Level) return false;

            return true;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int h = 0;
				h ^= this.Date.GetHashCode();
				h ^= this.Timeslot.GetHashCode();
				h ^= this.Level.GetHashCode();
				return h;
			}
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Date == DateTime.MinValue)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.ServerId == null)
			{
				fieldIndex = 3;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		public bool Equals(ServerCounter60Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			return 
				((object)other != null)
				&& this.Date == other.Date
				&& this.Timeslot == other.Timeslot
				&& this.Level == other.Level
				&& this.ServerId == other.ServerId
				&& this.ServerMemory == other.ServerMemory
				&& this.Uptime == other.Uptime
				&& this.SqlQueries == other.SqlQueries
				&& this.DocsSpooled == other.DocsSpooled
				&& this.PagesSpooled == other.PagesSpooled
				&& this.DocsPrinted == other.DocsPrinted
				&& this.PagesPrinted == other.PagesPrinted
				&& this.DocsDeleted == other.DocsDeleted
				&& this.PagesDeleted == other.PagesDeleted
				&& this.Stations == other.Stations
				&& this.SpoolFreeDisk == other.SpoolFreeDisk
				&& this.FreeMemory == other.FreeMemory
				&& this.LoadAverage == other.LoadAverage
				&& this.QueuedJobs == other.QueuedJobs
				&& Nullable.Equals(this.MovedFlag, other.MovedFlag)
				&& this.WatchdocVersion == other.WatchdocVersion
				&& Nullable.Equals(this.NumQueues, other.NumQueues)
				&& Nullable.Equals(this.NumFIR, other.NumFIR)
				&& Nullable.Equals(this.NumFIL, other.NumFIL)
				&& Nullable.Equals(this.NumWES, other.NumWES)
				&& Nullable.Equals(this.WatchdocLoadAverage, other.WatchdocLoadAverage)
				&& Nullable.Equals(this.SpoolerLoadAverage, other.SpoolerLoadAverage)
				&& Nullable.Equals(this.SQLLoadAverage, other.SQLLoadAverage)
				&& Nullable.Equals(this.LDAPLoadAverage, other.LDAPLoadAverage)
				&& Nullable.Equals(this.PrintAPICalls, other.PrintAPICalls)
				&& Nullable.Equals(this.PrintAPITotalSizeIn, other.PrintAPITotalSizeIn)
				&& Nullable.Equals(this.PrintAPITotalSizeOut, other.PrintAPITotalSizeOut)
				&& Nullable.Equals(this.PrintAPIDistinctUsers, other.PrintAPIDistinctUsers)
				&& Nullable.Equals(this.PrintAPIDistinctDevices, other.PrintAPIDistinctDevices)
				&& Nullable.Equals(this.PrintAPIClientsOutdated, other.PrintAPIClientsOutdated)
				&& Nullable.Equals(this.WesAuth, other.WesAuth)
				&& this.Extra1 == other.Extra1
				&& this.Extra2 == other.Extra2
				&& this.Extra3 == other.Extra3
			;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			return Equals(info as ServerCounter60Entity);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			return Equals(obj as ServerCounter60Entity);
		}

		public static bool operator ==(ServerCounter60Entity a, ServerCounter60Entity b)
		{
			if ((object)a != null) return a.Equals(b);
			return (object)b == null;
		}

		public static bool operator !=(ServerCounter60Entity a, ServerCounter60Entity b)
		{
			if ((object)a != null) return !a.Equals(b);
			return (object)b != null;
		}

#region IBinarySerializable Members

		/// <summary>Serialize the content of this entity into a binary buffer</summary>
		/// <remarks>WARNING: This API is for internal use only and might change in a future version</remarks>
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

		/// <summary>Deserialize the content of this entity from a binary buffer</summary>
		/// <remarks>WARNING: This API is for internal use only and might change in a future version</remarks>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("ServerCounter", 38);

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
			writer.BeginEntity(38);

			// Date {System.DateTime}
			writer.Write(Date);
			// Timeslot {System.Int64}
			writer.Write(Timeslot);
			// Level {System.Int32}
			writer.Write(Level);
			// ServerId {System.String} #Key
			writer.Write(ServerId);
			// ServerMemory {System.Int64}
			writer.Write(ServerMemory);
			// Uptime {System.Int32}
			writer.Write(Uptime);
			// SqlQueries {System.Int32}
			writer.Write(SqlQueries);
			// DocsSpooled {System.Int32}
			writer.Write(DocsSpooled);
			// PagesSpooled {System.Int32}
			writer.Write(PagesSpooled);
			// DocsPrinted {System.Int32}
			writer.Write(DocsPrinted);
			// PagesPrinted {System.Int32}
			writer.Write(PagesPrinted);
			// DocsDeleted {System.Int32}
			writer.Write(DocsDeleted);
			// PagesDeleted {System.Int32}
			writer.Write(PagesDeleted);
			// Stations {System.Int32}
			writer.Write(Stations);
			// SpoolFreeDisk {System.Int64}
			writer.Write(SpoolFreeDisk);
			// FreeMemory {System.Int64}
			writer.Write(FreeMemory);
			// LoadAverage {System.Int32}
			writer.Write(LoadAverage);
			// QueuedJobs {System.Int32}
			writer.Write(QueuedJobs);
			// MovedFlag {System.Int32?}
			writer.Write(MovedFlag);
			// WatchdocVersion {System.String}
			writer.Write(WatchdocVersion);
			// NumQueues {System.Int32?}
			writer.Write(NumQueues);
			// NumFIR {System.Int32?}
			writer.Write(NumFIR);
			// NumFIL {System.Int32?}
			writer.Write(NumFIL);
			// NumWES {System.Int32?}
			writer.Write(NumWES);
			// WatchdocLoadAverage {System.Int32?}
			writer.Write(WatchdocLoadAverage);
			// SpoolerLoadAverage {System.Int32?}
			writer.Write(SpoolerLoadAverage);
			// SQLLoadAverage {System.Int32?}
			writer.Write(SQLLoadAverage);
			// LDAPLoadAverage {System.Int32?}
			writer.Write(LDAPLoadAverage);
			// PrintAPICalls {System.Int32?}
			writer.Write(PrintAPICalls);
			// PrintAPITotalSizeIn {System.Int64?}
			writer.Write(PrintAPITotalSizeIn);
			// PrintAPITotalSizeOut {System.Int64?}
			writer.Write(PrintAPITotalSizeOut);
			// PrintAPIDistinctUsers {System.Int32?}
			writer.Write(PrintAPIDistinctUsers);
			// PrintAPIDistinctDevices {System.Int32?}
			writer.Write(PrintAPIDistinctDevices);
			// PrintAPIClientsOutdated {System.Int32?}
			writer.Write(PrintAPIClientsOutdated);
			// WesAuth {System.Int32?}
			writer.Write(WesAuth);
			// Extra1 {System.String}
			writer.Write(Extra1);
			// Extra2 {System.String}
			writer.Write(Extra2);
			// Extra3 {System.Single?}
			writer.Write(Extra3);

			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			// Date {System.DateTime}
			Date = reader.ReadFieldDateTime();
			// Timeslot {System.Int64}
			Timeslot = reader.ReadFieldLong();
			// Level {System.Int32}
			Level = reader.ReadFieldInt();
			// ServerId {System.String} #Key
			ServerId = reader.ReadFieldString();
			// ServerMemory {System.Int64}
			ServerMemory = reader.ReadFieldLong();
			// Uptime {System.Int32}
			Uptime = reader.ReadFieldInt();
			// SqlQueries {System.Int32}
			SqlQueries = reader.ReadFieldInt();
			// DocsSpooled {System.Int32}
			DocsSpooled = reader.ReadFieldInt();
			// PagesSpooled {System.Int32}
			PagesSpooled = reader.ReadFieldInt();
			// DocsPrinted {System.Int32}
			DocsPrinted = reader.ReadFieldInt();
			// PagesPrinted {System.Int32}
			PagesPrinted = reader.ReadFieldInt();
			// DocsDeleted {System.Int32}
			DocsDeleted = reader.ReadFieldInt();
			// PagesDeleted {System.Int32}
			PagesDeleted = reader.ReadFieldInt();
			// Stations {System.Int32}
			Stations = reader.ReadFieldInt();
			// SpoolFreeDisk {System.Int64}
			SpoolFreeDisk = reader.ReadFieldLong();
			// FreeMemory {System.Int64}
			FreeMemory = reader.ReadFieldLong();
			// LoadAverage {System.Int32}
			LoadAverage = reader.ReadFieldInt();
			// QueuedJobs {System.Int32}
			QueuedJobs = reader.ReadFieldInt();
			// MovedFlag {System.Int32?}
			MovedFlag = reader.ReadFieldIntNullable();
			// WatchdocVersion {System.String}
			WatchdocVersion = reader.ReadFieldString();
			// NumQueues {System.Int32?}
			NumQueues = reader.ReadFieldIntNullable();
			// NumFIR {System.Int32?}
			NumFIR = reader.ReadFieldIntNullable();
			// NumFIL {System.Int32?}
			NumFIL = reader.ReadFieldIntNullable();
			// NumWES {System.Int32?}
			NumWES = reader.ReadFieldIntNullable();
			// WatchdocLoadAverage {System.Int32?}
			WatchdocLoadAverage = reader.ReadFieldIntNullable();
			// SpoolerLoadAverage {System.Int32?}
			SpoolerLoadAverage = reader.ReadFieldIntNullable();
			// SQLLoadAverage {System.Int32?}
			SQLLoadAverage = reader.ReadFieldIntNullable();
			// LDAPLoadAverage {System.Int32?}
			LDAPLoadAverage = reader.ReadFieldIntNullable();
			// PrintAPICalls {System.Int32?}
			PrintAPICalls = reader.ReadFieldIntNullable();
			// PrintAPITotalSizeIn {System.Int64?}
			PrintAPITotalSizeIn = reader.ReadFieldLongNullable();
			// PrintAPITotalSizeOut {System.Int64?}
			PrintAPITotalSizeOut = reader.ReadFieldLongNullable();
			// PrintAPIDistinctUsers {System.Int32?}
			PrintAPIDistinctUsers = reader.ReadFieldIntNullable();
			// PrintAPIDistinctDevices {System.Int32?}
			PrintAPIDistinctDevices = reader.ReadFieldIntNullable();
			// PrintAPIClientsOutdated {System.Int32?}
			PrintAPIClientsOutdated = reader.ReadFieldIntNullable();
			// WesAuth {System.Int32?}
			WesAuth = reader.ReadFieldIntNullable();
			// Extra1 {System.String}
			Extra1 = reader.ReadFieldString();
			// Extra2 {System.String}
			Extra2 = reader.ReadFieldString();
			// Extra3 {System.Single?}
			Extra3 = reader.ReadFieldFloatNullable();

			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("ServerCounter", 38);

			// Date {System.DateTime}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[0].Name, Date);
			// Timeslot {System.Int64}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[1].Name, Timeslot);
			// Level {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[2].Name, Level);
			// ServerId {System.String} #Key
			writer.WriteField(ServerCounters60Type.AttributesDefinition[3].Name, ServerId);
			// ServerMemory {System.Int64}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[4].Name, ServerMemory);
			// Uptime {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[5].Name, Uptime);
			// SqlQueries {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[6].Name, SqlQueries);
			// DocsSpooled {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[7].Name, DocsSpooled);
			// PagesSpooled {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[8].Name, PagesSpooled);
			// DocsPrinted {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[9].Name, DocsPrinted);
			// PagesPrinted {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[10].Name, PagesPrinted);
			// DocsDeleted {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[11].Name, DocsDeleted);
			// PagesDeleted {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[12].Name, PagesDeleted);
			// Stations {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[13].Name, Stations);
			// SpoolFreeDisk {System.Int64}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[14].Name, SpoolFreeDisk);
			// FreeMemory {System.Int64}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[15].Name, FreeMemory);
			// LoadAverage {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[16].Name, LoadAverage);
			// QueuedJobs {System.Int32}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[17].Name, QueuedJobs);
			// MovedFlag {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[18].Name, MovedFlag);
			// WatchdocVersion {System.String}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[19].Name, WatchdocVersion);
			// NumQueues {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[20].Name, NumQueues);
			// NumFIR {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[21].Name, NumFIR);
			// NumFIL {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[22].Name, NumFIL);
			// NumWES {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[23].Name, NumWES);
			// WatchdocLoadAverage {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[24].Name, WatchdocLoadAverage);
			// SpoolerLoadAverage {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[25].Name, SpoolerLoadAverage);
			// SQLLoadAverage {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[26].Name, SQLLoadAverage);
			// LDAPLoadAverage {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[27].Name, LDAPLoadAverage);
			// PrintAPICalls {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[28].Name, PrintAPICalls);
			// PrintAPITotalSizeIn {System.Int64?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[29].Name, PrintAPITotalSizeIn);
			// PrintAPITotalSizeOut {System.Int64?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[30].Name, PrintAPITotalSizeOut);
			// PrintAPIDistinctUsers {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[31].Name, PrintAPIDistinctUsers);
			// PrintAPIDistinctDevices {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[32].Name, PrintAPIDistinctDevices);
			// PrintAPIClientsOutdated {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[33].Name, PrintAPIClientsOutdated);
			// WesAuth {System.Int32?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[34].Name, WesAuth);
			// Extra1 {System.String}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[35].Name, Extra1);
			// Extra2 {System.String}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[36].Name, Extra2);
			// Extra3 {System.Single?}
			writer.WriteField(ServerCounters60Type.AttributesDefinition[37].Name, Extra3);

			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 38; i++)
			{
				string name;
				if ((name = reader.ReadNextFieldName()) == null)
				{ // abort
					return;
				}
				var attrib = ServerCounters60Type.Instance[name];
				if (attrib == null)
				{
						throw new InvalidOperationException("Unknown field '"+name+"'");
				}

				switch (attrib.Index)
				{
				case 0: { Date = reader.ReadFieldDateTime(); break; }
				case 1: { Timeslot = reader.ReadFieldLong(); break; }
				case 2: { Level = reader.ReadFieldInt(); break; }
				case 3: { ServerId = reader.ReadFieldString(); break; }
				case 4: { ServerMemory = reader.ReadFieldLong(); break; }
				case 5: { Uptime = reader.ReadFieldInt(); break; }
				case 6: { SqlQueries = reader.ReadFieldInt(); break; }
				case 7: { DocsSpooled = reader.ReadFieldInt(); break; }
				case 8: { PagesSpooled = reader.ReadFieldInt(); break; }
				case 9: { DocsPrinted = reader.ReadFieldInt(); break; }
				case 10: { PagesPrinted = reader.ReadFieldInt(); break; }
				case 11: { DocsDeleted = reader.ReadFieldInt(); break; }
				case 12: { PagesDeleted = reader.ReadFieldInt(); break; }
				case 13: { Stations = reader.ReadFieldInt(); break; }
				case 14: { SpoolFreeDisk = reader.ReadFieldLong(); break; }
				case 15: { FreeMemory = reader.ReadFieldLong(); break; }
				case 16: { LoadAverage = reader.ReadFieldInt(); break; }
				case 17: { QueuedJobs = reader.ReadFieldInt(); break; }
				case 18: { MovedFlag = reader.ReadFieldIntNullable(); break; }
				case 19: { WatchdocVersion = reader.ReadFieldString(); break; }
				case 20: { NumQueues = reader.ReadFieldIntNullable(); break; }
				case 21: { NumFIR = reader.ReadFieldIntNullable(); break; }
				case 22: { NumFIL = reader.ReadFieldIntNullable(); break; }
				case 23: { NumWES = reader.ReadFieldIntNullable(); break; }
				case 24: { WatchdocLoadAverage = reader.ReadFieldIntNullable(); break; }
				case 25: { SpoolerLoadAverage = reader.ReadFieldIntNullable(); break; }
				case 26: { SQLLoadAverage = reader.ReadFieldIntNullable(); break; }
				case 27: { LDAPLoadAverage = reader.ReadFieldIntNullable(); break; }
				case 28: { PrintAPICalls = reader.ReadFieldIntNullable(); break; }
				case 29: { PrintAPITotalSizeIn = reader.ReadFieldLongNullable(); break; }
				case 30: { PrintAPITotalSizeOut = reader.ReadFieldLongNullable(); break; }
				case 31: { PrintAPIDistinctUsers = reader.ReadFieldIntNullable(); break; }
				case 32: { PrintAPIDistinctDevices = reader.ReadFieldIntNullable(); break; }
				case 33: { PrintAPIClientsOutdated = reader.ReadFieldIntNullable(); break; }
				case 34: { WesAuth = reader.ReadFieldIntNullable(); break; }
				case 35: { Extra1 = reader.ReadFieldString(); break; }
				case 36: { Extra2 = reader.ReadFieldString(); break; }
				case 37: { Extra3 = reader.ReadFieldFloatNullable(); break; }
				default: { throw new InvalidOperationException("Unknown field '"+attrib.Name+"'"); }
				}
			}

			reader.CloseEntity();
		}

#endregion
#region ToString Overrides

		public override string ToString()
		{
			return "ServerCounter:H#" + this.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return Date.ToString() + ":" + Timeslot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
#endregion
	}
}
