using System;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class ServerCounter51Entity : TrackableEntityInfo, IEquatable<ServerCounter51Entity>, IBinarySerializable
	{

		#region Fields...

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

		#endregion

		/// <summary>Creates a new instance of the 'ServerCounter' Entity</summary>
		/// <returns>New empty instance of the 'ServerCounter'</returns>
		public ServerCounter51Entity() { }

		/// <summary>Creates a new instance of the 'ServerCounter' Entity as a duplicate of '<paramref name="source" />'</summary>
		/// <param name="source">Instance being duplicated</param>
		/// <returns>New instance of the 'ServerCounter'</returns>
		public ServerCounter51Entity(ServerCounter51Entity source)
		{
			Contract.NotNull(source, "source");
			Date = source.Date;
			Timeslot = source.Timeslot;
			Level = source.Level;
			ServerId = source.ServerId;
			ServerMemory = source.ServerMemory;
			Uptime = source.Uptime;
			SqlQueries = source.SqlQueries;
			DocsSpooled = source.DocsSpooled;
			PagesSpooled = source.PagesSpooled;
			DocsPrinted = source.DocsPrinted;
			PagesPrinted = source.PagesPrinted;
			DocsDeleted = source.DocsDeleted;
			PagesDeleted = source.PagesDeleted;
			Stations = source.Stations;
			SpoolFreeDisk = source.SpoolFreeDisk;
			FreeMemory = source.FreeMemory;
			LoadAverage = source.LoadAverage;
			QueuedJobs = source.QueuedJobs;
			MovedFlag = source.MovedFlag;
			WatchdocVersion = source.WatchdocVersion;
			NumQueues = source.NumQueues;
			NumFIR = source.NumFIR;
			NumFIL = source.NumFIL;
			NumWES = source.NumWES;
			WatchdocLoadAverage = source.WatchdocLoadAverage;
			SpoolerLoadAverage = source.SpoolerLoadAverage;
			SQLLoadAverage = source.SQLLoadAverage;
			LDAPLoadAverage = source.LDAPLoadAverage;
		}

		#region Metadata...

		/// <summary><see cref="Renvolia.Data.Entities.IEntityInfo.GetEntityType()" /></summary>
		public override IEntityType GetEntityType()
		{
			return ServerCounters51Type.Instance;
		}

		/// <summary>Returns the CLR Type for this instance</summary>
		[XmlIgnore]
		public ServerCounters51Type EntityType { get { return ServerCounters51Type.Instance; } }

		/// <summary>Name of the corresponding Entity 'ServerCounter'</summary>
		public override string GetEntityName()
		{
			return "ServerCounter";
		}

		/// <summary>Number of fields defined in this instance</summary>
		/// <remarks>Will always return the total number of fields defined in 'ServerCounters51'</remarks>
		public override int GetFieldsCount()
		{
			return 28;
		}

		/// <summary>Returns the name of the field <paramref name="index" /></summary>		
		/// <param name="index">Index between 0 and <code>ServerCounter51Entity.GetFieldsCount() - 1</code>).</param>
		/// <returns>String containing the name of the field</returns>
		/// <remarks>
		/// <para>You can use this method to enumerate all the fields, from 0 to FieldsCount-1.</para>
		/// <para>Calling <code>GetFieldName(i)</code> is equivalent to calling <code>ServerCounters51Type.AttributesDefinition[i].Name</code> with bound checking.</para>
		/// </remarks>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			return ServerCounters51Type.AttributesDefinition[index].Name;
		}

		/// <summary>Returns the type of the field <paramref name="index" /></summary>
		/// <param name="index">Index between 0 and <code>ServerCounter51Entity.GetFieldsCount() - 1</code>).</param>
		/// <remarks>
		/// <para>You can use this method to enumerate all the fields, from 0 to FieldsCount-1.</para>
		/// <para>Calling <code>GetFieldType(i)</code> is equivalent to calling <code>ServerCounters51Type.AttributesDefinition[i].Type</code> with bound checking.</para>
		/// </remarks>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			return ServerCounters51Type.AttributesDefinition[index].Type;
		}

		#endregion

		#region GetField...

		/// <summary>Returns the value of the field '<paramref name="field" />'</summary>
		/// <param name="field">Name of the field to return</param>
		/// <returns>Value of the field (which can be <c>null</c>), or throws if <paramref name="field" /> is not a valid field in this Entity type</returns>
		public override object GetField(string field)
		{
			return GetField(ServerCounters51Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Returns the value of the field with index <paramref name="index" /></summary>		
		/// <param name="index">Index comprised between 0 and <code>ServerCounter51Entity.GetFieldsCount() - 1</code>.</param>
		/// <returns>Value of the field (which can be <c>null</c>), or throws if <paramref name="index" /> is not in the correct range</returns>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			switch (index)
			{
				case 0:
				{
					return Date;
				}
				case 1:
				{
					return Timeslot;
				}
				case 2:
				{
					return Level;
				}
				case 3:
				{
					return ServerId;
				}
				case 4:
				{
					return ServerMemory;
				}
				case 5:
				{
					return Uptime;
				}
				case 6:
				{
					return SqlQueries;
				}
				case 7:
				{
					return DocsSpooled;
				}
				case 8:
				{
					return PagesSpooled;
				}
				case 9:
				{
					return DocsPrinted;
				}
				case 10:
				{
					return PagesPrinted;
				}
				case 11:
				{
					return DocsDeleted;
				}
				case 12:
				{
					return PagesDeleted;
				}
				case 13:
				{
					return Stations;
				}
				case 14:
				{
					return SpoolFreeDisk;
				}
				case 15:
				{
					return FreeMemory;
				}
				case 16:
				{
					return LoadAverage;
				}
				case 17:
				{
					return QueuedJobs;
				}
				case 18:
				{
					return MovedFlag;
				}
				case 19:
				{
					return WatchdocVersion;
				}
				case 20:
				{
					return NumQueues;
				}
				case 21:
				{
					return NumFIR;
				}
				case 22:
				{
					return NumFIL;
				}
				case 23:
				{
					return NumWES;
				}
				case 24:
				{
					return WatchdocLoadAverage;
				}
				case 25:
				{
					return SpoolerLoadAverage;
				}
				case 26:
				{
					return SQLLoadAverage;
				}
				case 27:
				{
					return LDAPLoadAverage;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for ServerCounter51Entity.GetField(" + index + ")");
				}
			}
		}

		/// <summary>Return the value of the field at <paramref name="index" /> converted to a <see cref="String" /></summary>
		/// <param name="index">Index of the field to retrieve</param>
		/// <returns>Value of the field, convertedas a string, or <c>null</c> if it is null</returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			switch (index)
			{
				case 0:
				{
					return XmlEntitySerializer.ToString(Date);
				}
				case 1:
				{
					return XmlEntitySerializer.ToString(Timeslot);
				}
				case 2:
				{
					return XmlEntitySerializer.ToString(Level);
				}
				case 3:
				{
					return ServerId;
				}
				case 4:
				{
					return XmlEntitySerializer.ToString(ServerMemory);
				}
				case 5:
				{
					return XmlEntitySerializer.ToString(Uptime);
				}
				case 6:
				{
					return XmlEntitySerializer.ToString(SqlQueries);
				}
				case 7:
				{
					return XmlEntitySerializer.ToString(DocsSpooled);
				}
				case 8:
				{
					return XmlEntitySerializer.ToString(PagesSpooled);
				}
				case 9:
				{
					return XmlEntitySerializer.ToString(DocsPrinted);
				}
				case 10:
				{
					return XmlEntitySerializer.ToString(PagesPrinted);
				}
				case 11:
				{
					return XmlEntitySerializer.ToString(DocsDeleted);
				}
				case 12:
				{
					return XmlEntitySerializer.ToString(PagesDeleted);
				}
				case 13:
				{
					return XmlEntitySerializer.ToString(Stations);
				}
				case 14:
				{
					return XmlEntitySerializer.ToString(SpoolFreeDisk);
				}
				case 15:
				{
					return XmlEntitySerializer.ToString(FreeMemory);
				}
				case 16:
				{
					return XmlEntitySerializer.ToString(LoadAverage);
				}
				case 17:
				{
					return XmlEntitySerializer.ToString(QueuedJobs);
				}
				case 18:
				{
					return XmlEntitySerializer.ToString(MovedFlag);
				}
				case 19:
				{
					return WatchdocVersion;
				}
				case 20:
				{
					return XmlEntitySerializer.ToString(NumQueues);
				}
				case 21:
				{
					return XmlEntitySerializer.ToString(NumFIR);
				}
				case 22:
				{
					return XmlEntitySerializer.ToString(NumFIL);
				}
				case 23:
				{
					return XmlEntitySerializer.ToString(NumWES);
				}
				case 24:
				{
					return XmlEntitySerializer.ToString(WatchdocLoadAverage);
				}
				case 25:
				{
					return XmlEntitySerializer.ToString(SpoolerLoadAverage);
				}
				case 26:
				{
					return XmlEntitySerializer.ToString(SQLLoadAverage);
				}
				case 27:
				{
					return XmlEntitySerializer.ToString(LDAPLoadAverage);
				}
				default:
				{
					throw new InvalidOperationException("Internal error for ServerCounter51Entity.GetField(" + index + ")");
				}
			}
		}

		#endregion

		#region SetField...

		/// <summary>Sets the value of the field '<paramref name="field" />'</summary>
		/// <param name="field">Name of the field to set</param>
		/// <param name="value">New value of the field</param>
		public override void SetField(string field, object value)
		{
			SetField(ServerCounters51Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of the field with index <paramref name="index" /></summary>		
		/// <param name="index">Index comprised between 0 and <code>ServerCounter51Entity.GetFieldsCount() - 1</code>.</param>
		/// <param name="value">new value of the field</param>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			switch (index)
			{
				case 0:
				{
					Date = value == null ? DateTime.MinValue : (DateTime)value; break;
				}
				case 1:
				{
					Timeslot = value == null ? 0L : (Int64)value; break;
				}
				case 2:
				{
					Level = value == null ? 0 : (Int32)value; break;
				}
				case 3:
				{
					ServerId = (string)value; break;
				}
				case 4:
				{
					ServerMemory = value == null ? 0L : (Int64)value; break;
				}
				case 5:
				{
					Uptime = value == null ? 0 : (Int32)value; break;
				}
				case 6:
				{
					SqlQueries = value == null ? 0 : (Int32)value; break;
				}
				case 7:
				{
					DocsSpooled = value == null ? 0 : (Int32)value; break;
				}
				case 8:
				{
					PagesSpooled = value == null ? 0 : (Int32)value; break;
				}
				case 9:
				{
					DocsPrinted = value == null ? 0 : (Int32)value; break;
				}
				case 10:
				{
					PagesPrinted = value == null ? 0 : (Int32)value; break;
				}
				case 11:
				{
					DocsDeleted = value == null ? 0 : (Int32)value; break;
				}
				case 12:
				{
					PagesDeleted = value == null ? 0 : (Int32)value; break;
				}
				case 13:
				{
					Stations = value == null ? 0 : (Int32)value; break;
				}
				case 14:
				{
					SpoolFreeDisk = value == null ? 0L : (Int64)value; break;
				}
				case 15:
				{
					FreeMemory = value == null ? 0L : (Int64)value; break;
				}
				case 16:
				{
					LoadAverage = value == null ? 0 : (Int32)value; break;
				}
				case 17:
				{
					QueuedJobs = value == null ? 0 : (Int32)value; break;
				}
				case 18:
				{
					MovedFlag = (Int32?)value; break;
				}
				case 19:
				{
					WatchdocVersion = (string)value; break;
				}
				case 20:
				{
					NumQueues = (Int32?)value; break;
				}
				case 21:
				{
					NumFIR = (Int32?)value; break;
				}
				case 22:
				{
					NumFIL = (Int32?)value; break;
				}
				case 23:
				{
					NumWES = (Int32?)value; break;
				}
				case 24:
				{
					WatchdocLoadAverage = (Int32?)value; break;
				}
				case 25:
				{
					SpoolerLoadAverage = (Int32?)value; break;
				}
				case 26:
				{
					SQLLoadAverage = (Int32?)value; break;
				}
				case 27:
				{
					LDAPLoadAverage = (Int32?)value; break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for ServerCounter51Entity.GetField(" + index + ")");
				}
			}
		}

		/// <summary>Sets the value of the field with index <paramref name="index" /> from a <see cref="String" /></summary>
		/// <param name="index">Index of the field to set.</param>
		/// <param name="value">New value of the field, converted as a string, or <c>null</c>.</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 28)
			{
				throw new ArgumentOutOfRangeException("index", index, "There is only 28 fields in entity ServerCounter");
			}
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0:
				{
					Date = XmlEntitySerializer.ToDateTime(value); break;
				}
				case 1:
				{
					Timeslot = XmlEntitySerializer.ToLong(value); break;
				}
				case 2:
				{
					Level = XmlEntitySerializer.ToInt(value); break;
				}
				case 3:
				{
					ServerId = value; break;
				}
				case 4:
				{
					ServerMemory = XmlEntitySerializer.ToLong(value); break;
				}
				case 5:
				{
					Uptime = XmlEntitySerializer.ToInt(value); break;
				}
				case 6:
				{
					SqlQueries = XmlEntitySerializer.ToInt(value); break;
				}
				case 7:
				{
					DocsSpooled = XmlEntitySerializer.ToInt(value); break;
				}
				case 8:
				{
					PagesSpooled = XmlEntitySerializer.ToInt(value); break;
				}
				case 9:
				{
					DocsPrinted = XmlEntitySerializer.ToInt(value); break;
				}
				case 10:
				{
					PagesPrinted = XmlEntitySerializer.ToInt(value); break;
				}
				case 11:
				{
					DocsDeleted = XmlEntitySerializer.ToInt(value); break;
				}
				case 12:
				{
					PagesDeleted = XmlEntitySerializer.ToInt(value); break;
				}
				case 13:
				{
					Stations = XmlEntitySerializer.ToInt(value); break;
				}
				case 14:
				{
					SpoolFreeDisk = XmlEntitySerializer.ToLong(value); break;
				}
				case 15:
				{
					FreeMemory = XmlEntitySerializer.ToLong(value); break;
				}
				case 16:
				{
					LoadAverage = XmlEntitySerializer.ToInt(value); break;
				}
				case 17:
				{
					QueuedJobs = XmlEntitySerializer.ToInt(value); break;
				}
				case 18:
				{
					MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 19:
				{
					WatchdocVersion = value; break;
				}
				case 20:
				{
					NumQueues = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 21:
				{
					NumFIR = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 22:
				{
					NumFIL = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 23:
				{
					NumWES = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 24:
				{
					WatchdocLoadAverage = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 25:
				{
					SpoolerLoadAverage = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 26:
				{
					SQLLoadAverage = XmlEntitySerializer.ToIntNullable(value); break;
				}
				case 27:
				{
					LDAPLoadAverage = XmlEntitySerializer.ToIntNullable(value); break;
				}
				default:
				{
					throw new InvalidOperationException("Internal error for ServerCounter51Entity.SetFieldFromString(" + index + ")");
				}
			}
		}

		#endregion

		#region Copy and Same...

		/// <summary>Returns a copy of the current instance.</summary>
		/// <remarks>Calling <code>instance.Copy()</code> is equivalent to calling <code>new ServerCounter51Entity(instance)</code></remarks>
		public override IEntityInfo Copy()
		{
			return new ServerCounter51Entity(this);
		}

		/// <summary>Returns a copy of the current instance.</summary>
		/// <remarks>Calling <code>instance.Duplicate()</code> is equivalent to calling <code>new ServerCounter51Entity(instance)</code></remarks>
		public ServerCounter51Entity Duplicate()
		{
			return new ServerCounter51Entity(this);
		}


		/// <summary>Compares this instance with another 'ServerCounter' for equality, based on their primary keys</summary>
		/// <param name="info">Other instance of a 'ServerCounter' entity.</param>
		/// <returns>true if both instances are considered to be the same instance (same primary key).</returns>
		public override bool IsSame(IEntityInfo info)
		{
			if (info == null)
			{
				return false;
			}
			if (object.ReferenceEquals(this, info))
			{
				return true;
			}
			ServerCounter51Entity instance = info as ServerCounter51Entity;
			if (instance == null)
			{
				return false;
			}
			if (Date != instance.Date)
			{
				return false;
			}
			if (Timeslot != instance.Timeslot)
			{
				return false;
			}
			if (Level != instance.Level)
			{
				return false;
			}
			return true;
		}

		#endregion

		#region GetHashCode virtual...

		/// <summary>Returns a hashcode that is computed from all fields composing the primary key</summary>
		/// <remarks>Be very carefull if you are using this entity in a hashtable !</remarks>
		public override int GetHashCode()
		{
			int num = 0;
			num = num ^ Date.GetHashCode();
			num = num ^ Timeslot.GetHashCode();
			num = num ^ Level.GetHashCode();
			return num;
		}

		#endregion

		#region CheckNotNullConstraints virtual...

		/// <summary>Checks that all the not-null constraints on fields are satisfied</summary>		
		/// <param name="fieldIndex">Receives the index of one of the null fields, or -1 if no constraint failed.</param>
		/// <returns>True if all non-null constaints are satisfied, otherwise false.</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (Date == DateTime.MinValue)
			{
				fieldIndex = 0;
				return false;
			}
			if (ServerId == null)
			{
				fieldIndex = 3;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region Equals overrides...

		public bool Equals(ServerCounter51Entity other)
		{
			if (ReferenceEquals(other, this)) return true;
			return
				!ReferenceEquals(other, null)
				&& Date == other.Date
				&& Timeslot == other.Timeslot
				&& Level == other.Level
				&& ServerId == other.ServerId
				&& ServerMemory == other.ServerMemory
				&& Uptime == other.Uptime
				&& SqlQueries == other.SqlQueries
				&& DocsSpooled == other.DocsSpooled
				&& PagesSpooled == other.PagesSpooled
				&& DocsPrinted == other.DocsPrinted
				&& PagesPrinted == other.PagesPrinted
				&& DocsDeleted == other.DocsDeleted
				&& PagesDeleted == other.PagesDeleted
				&& Stations == other.Stations
				&& SpoolFreeDisk == other.SpoolFreeDisk
				&& FreeMemory == other.FreeMemory
				&& LoadAverage == other.LoadAverage
				&& QueuedJobs == other.QueuedJobs
				&& MovedFlag == other.MovedFlag
				&& WatchdocVersion == other.WatchdocVersion
				&& NumQueues == other.NumQueues
				&& NumFIR == other.NumFIR
				&& NumFIL == other.NumFIL
				&& NumWES == other.NumWES
				&& WatchdocLoadAverage == other.WatchdocLoadAverage
				&& SpoolerLoadAverage == other.SpoolerLoadAverage
				&& SQLLoadAverage == other.SQLLoadAverage
				&& LDAPLoadAverage == other.LDAPLoadAverage
				;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this)) return true;
			return info is ServerCounter51Entity instance && !ReferenceEquals(instance, null) && Equals(instance);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this)) return true;
			return obj is ServerCounter51Entity instance && !ReferenceEquals(instance, null) && Equals(instance);
		}

		public static bool operator ==(ServerCounter51Entity a, ServerCounter51Entity b)
		{
			return a?.Equals(b) ?? b is null;
		}

		public static bool operator !=(ServerCounter51Entity a, ServerCounter51Entity b)
		{
			return !a?.Equals(b) ?? !(b is null);
		}

		#endregion

		#region IBinarySerializable Members...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact) SerializeToCompactBinary(writer);
			else SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			BinarySerializationMode mode = reader.OpenEntity("ServerCounter", 28);
			if (mode == BinarySerializationMode.Compact) DeserializeFromCompactBinary(reader);
			else DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(28);

			writer.Write(Date);
			writer.Write(Timeslot);
			writer.Write(Level);
			writer.Write(ServerId);
			writer.Write(ServerMemory);
			writer.Write(Uptime);
			writer.Write(SqlQueries);
			writer.Write(DocsSpooled);
			writer.Write(PagesSpooled);
			writer.Write(DocsPrinted);
			writer.Write(PagesPrinted);
			writer.Write(DocsDeleted);
			writer.Write(PagesDeleted);
			writer.Write(Stations);
			writer.Write(SpoolFreeDisk);
			writer.Write(FreeMemory);
			writer.Write(LoadAverage);
			writer.Write(QueuedJobs);
			writer.Write(MovedFlag);
			writer.Write(WatchdocVersion);
			writer.Write(NumQueues);
			writer.Write(NumFIR);
			writer.Write(NumFIL);
			writer.Write(NumWES);
			writer.Write(WatchdocLoadAverage);
			writer.Write(SpoolerLoadAverage);
			writer.Write(SQLLoadAverage);
			writer.Write(LDAPLoadAverage);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			Date = reader.ReadFieldDateTime();
			Timeslot = reader.ReadFieldLong();
			Level = reader.ReadFieldInt();
			ServerId = reader.ReadFieldString();
			ServerMemory = reader.ReadFieldLong();
			Uptime = reader.ReadFieldInt();
			SqlQueries = reader.ReadFieldInt();
			DocsSpooled = reader.ReadFieldInt();
			PagesSpooled = reader.ReadFieldInt();
			DocsPrinted = reader.ReadFieldInt();
			PagesPrinted = reader.ReadFieldInt();
			DocsDeleted = reader.ReadFieldInt();
			PagesDeleted = reader.ReadFieldInt();
			Stations = reader.ReadFieldInt();
			SpoolFreeDisk = reader.ReadFieldLong();
			FreeMemory = reader.ReadFieldLong();
			LoadAverage = reader.ReadFieldInt();
			QueuedJobs = reader.ReadFieldInt();
			MovedFlag = reader.ReadFieldIntNullable();
			WatchdocVersion = reader.ReadFieldString();
			NumQueues = reader.ReadFieldIntNullable();
			NumFIR = reader.ReadFieldIntNullable();
			NumFIL = reader.ReadFieldIntNullable();
			NumWES = reader.ReadFieldIntNullable();
			WatchdocLoadAverage = reader.ReadFieldIntNullable();
			SpoolerLoadAverage = reader.ReadFieldIntNullable();
			SQLLoadAverage = reader.ReadFieldIntNullable();
			LDAPLoadAverage = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("ServerCounter", 28);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[0].Name, Date);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[1].Name, Timeslot);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[2].Name, Level);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[3].Name, ServerId);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[4].Name, ServerMemory);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[5].Name, Uptime);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[6].Name, SqlQueries);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[7].Name, DocsSpooled);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[8].Name, PagesSpooled);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[9].Name, DocsPrinted);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[10].Name, PagesPrinted);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[11].Name, DocsDeleted);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[12].Name, PagesDeleted);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[13].Name, Stations);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[14].Name, SpoolFreeDisk);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[15].Name, FreeMemory);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[16].Name, LoadAverage);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[17].Name, QueuedJobs);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[18].Name, MovedFlag);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[19].Name, WatchdocVersion);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[20].Name, NumQueues);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[21].Name, NumFIR);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[22].Name, NumFIL);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[23].Name, NumWES);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[24].Name, WatchdocLoadAverage);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[25].Name, SpoolerLoadAverage);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[26].Name, SQLLoadAverage);
			writer.WriteField(ServerCounters51Type.AttributesDefinition[27].Name, LDAPLoadAverage);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 28; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				IEntityAttributeDefinition attr = ServerCounters51Type.Instance[name];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attr.Index)
				{
					case 0:
					{
						Date = reader.ReadFieldDateTime();
						break;
					}
					case 1:
					{
						Timeslot = reader.ReadFieldLong();
						break;
					}
					case 2:
					{
						Level = reader.ReadFieldInt();
						break;
					}
					case 3:
					{
						ServerId = reader.ReadFieldString();
						break;
					}
					case 4:
					{
						ServerMemory = reader.ReadFieldLong();
						break;
					}
					case 5:
					{
						Uptime = reader.ReadFieldInt();
						break;
					}
					case 6:
					{
						SqlQueries = reader.ReadFieldInt();
						break;
					}
					case 7:
					{
						DocsSpooled = reader.ReadFieldInt();
						break;
					}
					case 8:
					{
						PagesSpooled = reader.ReadFieldInt();
						break;
					}
					case 9:
					{
						DocsPrinted = reader.ReadFieldInt();
						break;
					}
					case 10:
					{
						PagesPrinted = reader.ReadFieldInt();
						break;
					}
					case 11:
					{
						DocsDeleted = reader.ReadFieldInt();
						break;
					}
					case 12:
					{
						PagesDeleted = reader.ReadFieldInt();
						break;
					}
					case 13:
					{
						Stations = reader.ReadFieldInt();
						break;
					}
					case 14:
					{
						SpoolFreeDisk = reader.ReadFieldLong();
						break;
					}
					case 15:
					{
						FreeMemory = reader.ReadFieldLong();
						break;
					}
					case 16:
					{
						LoadAverage = reader.ReadFieldInt();
						break;
					}
					case 17:
					{
						QueuedJobs = reader.ReadFieldInt();
						break;
					}
					case 18:
					{
						MovedFlag = reader.ReadFieldIntNullable();
						break;
					}
					case 19:
					{
						WatchdocVersion = reader.ReadFieldString();
						break;
					}
					case 20:
					{
						NumQueues = reader.ReadFieldIntNullable();
						break;
					}
					case 21:
					{
						NumFIR = reader.ReadFieldIntNullable();
						break;
					}
					case 22:
					{
						NumFIL = reader.ReadFieldIntNullable();
						break;
					}
					case 23:
					{
						NumWES = reader.ReadFieldIntNullable();
						break;
					}
					case 24:
					{
						WatchdocLoadAverage = reader.ReadFieldIntNullable();
						break;
					}
					case 25:
					{
						SpoolerLoadAverage = reader.ReadFieldIntNullable();
						break;
					}
					case 26:
					{
						SQLLoadAverage = reader.ReadFieldIntNullable();
						break;
					}
					case 27:
					{
						LDAPLoadAverage = reader.ReadFieldIntNullable();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "ServerCounter:H#" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return Date + ":" + Timeslot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
