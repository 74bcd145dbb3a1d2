namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using Renvolia.Data.Entities;

	#region Entity 'Transaction41'...

	/// <summary>Transaction</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transaction41Entity : IdentityBasedEntityInfo, IEquatable<Transaction41Entity>, IBinarySerializable
	{
		public string Domain;
		public string User;
		public string From;
		public string CardId;
		public double Cost;
		public double Before;
		public double After;
		public string To;
		public DateTime Date;
		public int Code;
		public string Ip;
		public string Agent;
		public long? Canceled;
		public bool IsBroken;
		public string Error;
		public long? Linked;
		public string FullName;

		/// <summary>Constructs a new entity Transaction</summary>
		public Transaction41Entity() { }

		/// <summary>Constructs a new entity Transaction by cloning an existing instance</summary>
		public Transaction41Entity(Transaction41Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, nameof(source));
			this.Id = source.Id;
			this.Domain = source.Domain;
			this.User = source.User;
			this.From = source.From;
			this.CardId = source.CardId;
			this.Cost = source.Cost;
			this.Before = source.Before;
			this.After = source.After;
			this.To = source.To;
			this.Date = source.Date;
			this.Code = source.Code;
			this.Ip = source.Ip;
			this.Agent = source.Agent;
			this.Canceled = source.Canceled;
			this.IsBroken = source.IsBroken;
			this.Error = source.Error;
			this.Linked = source.Linked;
			this.FullName = source.FullName;
		}

		public override Renvolia.Data.Entities.IEntityType GetEntityType()
		{
			return Transactions41Type.Instance;
		}

		[System.Xml.Serialization.XmlIgnore]
		public Transactions41Type EntityType
		{
			get { return Transactions41Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "Transaction";
		}

		public override int GetFieldsCount()
		{
			return 18;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			return Transactions41Type.AttributesDefinition[index].Name;
		}

		public override System.Type GetFieldType(int index)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			return Transactions41Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return this.GetField(Transactions41Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			switch (index)
			{
				case 0: return this.Id;
				case 1: return this.Domain;
				case 2: return this.User;
				case 3: return this.From;
				case 4: return this.CardId;
				case 5: return this.Cost;
				case 6: return this.Before;
				case 7: return this.After;
				case 8: return this.To;
				case 9: return this.Date;
				case 10: return this.Code;
				case 11: return this.Ip;
				case 12: return this.Agent;
				case 13: return this.Canceled;
				case 14: return this.IsBroken;
				case 15: return this.Error;
				case 16: return this.Linked;
				case 17: return this.FullName;
				default: throw new System.InvalidOperationException("Internal error for Transaction41Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			switch (index)
			{
				case 0: return this.Id == -1L ? default(string) : this.Id.ToString(CultureInfo.InvariantCulture);
				case 1: return this.Domain;
				case 2: return this.User;
				case 3: return this.From;
				case 4: return this.CardId;
				case 5: return XmlEntitySerializer.ToString(this.Cost);
				case 6: return XmlEntitySerializer.ToString(this.Before);
				case 7: return XmlEntitySerializer.ToString(this.After);
				case 8: return this.To;
				case 9: return XmlEntitySerializer.ToString(this.Date);
				case 10: return XmlEntitySerializer.ToString(this.Code);
				case 11: return this.Ip;
				case 12: return this.Agent;
				case 13: return (!this.Canceled.HasValue || this.Canceled.Value == -1L) ? default(string) : this.Canceled.Value.ToString(CultureInfo.InvariantCulture);
				case 14: return XmlEntitySerializer.ToString(this.IsBroken);
				case 15: return this.Error;
				case 16: return (!this.Linked.HasValue || this.Linked.Value == -1L) ? default(string) : this.Linked.Value.ToString(CultureInfo.InvariantCulture);
				case 17: return this.FullName;
				default: throw new System.InvalidOperationException("Internal error for Transaction41Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			this.SetField(Transactions41Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			switch (index)
			{
				case 0: this.Id = value != null ? ((long)value) : 0; break;
				case 1: this.Domain = (string)value; break;
				case 2: this.User = (string)value; break;
				case 3: this.From = (string)value; break;
				case 4: this.CardId = (string)value; break;
				case 5: this.Cost = value != null ? ((double)value) : 0d; break;
				case 6: this.Before = value != null ? ((double)value) : 0d; break;
				case 7: this.After = value != null ? ((double)value) : 0d; break;
				case 8: this.To = (string)value; break;
				case 9: this.Date = value != null ? ((DateTime)value) : System.DateTime.MinValue; break;
				case 10: this.Code = value != null ? ((int)value) : 0; break;
				case 11: this.Ip = (string)value; break;
				case 12: this.Agent = (string)value; break;
				case 13: this.Canceled = (long?)value; break;
				case 14: this.IsBroken = (value != null) ? ((bool)value) : false; break;
				case 15: this.Error = (string)value; break;
				case 16: this.Linked = (long?)value; break;
				case 17: this.FullName = (string)value; break;
				default: throw new System.InvalidOperationException("Internal error for Transaction41Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 18) throw new System.ArgumentOutOfRangeException(nameof(index), index, "There is only 18 fields in entity Transaction");
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;
				case 1: this.Domain = value; break;
				case 2: this.User = value; break;
				case 3: this.From = value; break;
				case 4: this.CardId = value; break;
				case 5: this.Cost = XmlEntitySerializer.ToDouble(value); break;
				case 6: this.Before = XmlEntitySerializer.ToDouble(value); break;
				case 7: this.After = XmlEntitySerializer.ToDouble(value); break;
				case 8: this.To = value; break;
				case 9: this.Date = XmlEntitySerializer.ToDateTime(value); break;
				case 10: this.Code = XmlEntitySerializer.ToInt(value); break;
				case 11: this.Ip = value; break;
				case 12: this.Agent = value; break;
				case 13: this.Canceled = XmlEntitySerializer.ToLongNullable(value); break;
				case 14: this.IsBroken = XmlEntitySerializer.ToBool(value); break;
				case 15: this.Error = value; break;
				case 16: this.Linked = XmlEntitySerializer.ToLongNullable(value); break;
				case 17: this.FullName = value; break;
				default: throw new System.InvalidOperationException("Internal error for Transaction41Entity.SetFieldFromString(" + index.ToString() + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new Transaction41Entity(this);
		}

		public Transaction41Entity Duplicate()
		{
			return new Transaction41Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0) { fieldIndex = 0; return false; }
			if (this.Domain == null) { fieldIndex = 1; return false; }
			if (this.User == null) { fieldIndex = 2; return false; }
			if (this.From == null) { fieldIndex = 3; return false; }
			if (this.CardId == null) { fieldIndex = 4; return false; }
			if (Double.IsNaN(this.Cost)) { fieldIndex = 5; return false; }
			if (Double.IsNaN(this.Before)) { fieldIndex = 6; return false; }
			if (Double.IsNaN(this.After)) { fieldIndex = 7; return false; }
			if (this.To == null) { fieldIndex = 8; return false; }
			if (this.Date == System.DateTime.MinValue) { fieldIndex = 9; return false; }
			if (this.Ip == null) { fieldIndex = 11; return false; }
			if (this.Agent == null) { fieldIndex = 12; return false; }
			if (this.Error == null) { fieldIndex = 15; return false; }
			if (this.FullName == null) { fieldIndex = 17; return false; }
			fieldIndex = -1;
			return true;
		}

		public bool Equals(Transaction41Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			return !object.ReferenceEquals(other, null)
				&& (this.Id == other.Id)
				&& (this.Domain == other.Domain)
				&& (this.User == other.User)
				&& (this.From == other.From)
				&& (this.CardId == other.CardId)
				&& (this.Cost == other.Cost)
				&& (this.Before == other.Before)
				&& (this.After == other.After)
				&& (this.To == other.To)
				&& (this.Date == other.Date)
				&& (this.Code == other.Code)
				&& (this.Ip == other.Ip)
				&& (this.Agent == other.Agent)
				&& (this.Canceled == other.Canceled)
				&& (this.IsBroken == other.IsBroken)
				&& (this.Error == other.Error)
				&& (this.Linked == other.Linked)
				&& (this.FullName == other.FullName)
			;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var e = info as Transaction41Entity;
			return !object.ReferenceEquals(e, null) && this.Equals(e);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var e = obj as Transaction41Entity;
			return !object.ReferenceEquals(e, null) && this.Equals(e);
		}

		public static bool operator ==(Transaction41Entity a, Transaction41Entity b)
		{
			if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(Transaction41Entity a, Transaction41Entity b)
		{
			if (object.ReferenceEquals(a, null)) return !object.ReferenceEquals(b, null);
			return !a.Equals(b);
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(writer, nameof(writer));

			switch (mode)
			{
				case BinarySerializationMode.Compact: { SerializeToCompactBinary(writer); break; }
				default: { SerializeToFullBinary(writer); break; }
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, nameof(reader));

			BinarySerializationMode mode = reader.OpenEntity("Transaction", 18);
			switch (mode)
			{
				case BinarySerializationMode.Compact: { DeserializeFromCompactBinary(reader); break; }
				default: { DeserializeFromFullBinary(reader); break; }
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(18);
			writer.Write(this.Id);
			writer.Write(this.Domain);
			writer.Write(this.User);
			writer.Write(this.From);
			writer.Write(this.CardId);
			writer.Write(this.Cost);
			writer.Write(this.Before);
			writer.Write(this.After);
			writer.Write(this.To);
			writer.Write(this.Date);
			writer.Write(this.Code);
			writer.Write(this.Ip);
			writer.Write(this.Agent);
			writer.Write(this.Canceled);
			writer.Write(this.IsBroken);
			writer.Write(this.Error);
			writer.Write(this.Linked);
			writer.Write(this.FullName);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Domain = reader.ReadFieldString();
			this.User = reader.ReadFieldString();
			this.From = reader.ReadFieldString();
			this.CardId = reader.ReadFieldString();
			this.Cost = reader.ReadFieldDouble();
			this.Before = reader.ReadFieldDouble();
			this.After = reader.ReadFieldDouble();
			this.To = reader.ReadFieldString();
			this.Date = reader.ReadFieldDateTime();
			this.Code = reader.ReadFieldInt();
			this.Ip = reader.ReadFieldString();
			this.Agent = reader.ReadFieldString();
			this.Canceled = reader.ReadFieldLongNullable();
			this.IsBroken = reader.ReadFieldBoolean();
			this.Error = reader.ReadFieldString();
			this.Linked = reader.ReadFieldLongNullable();
			this.FullName = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Transaction", 18);

			writer.WriteField(Transactions41Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Transactions41Type.AttributesDefinition[1].Name, this.Domain);
			writer.WriteField(Transactions41Type.AttributesDefinition[2].Name, this.User);
			writer.WriteField(Transactions41Type.AttributesDefinition[3].Name, this.From);
			writer.WriteField(Transactions41Type.AttributesDefinition[4].Name, this.CardId);
			writer.WriteField(Transactions41Type.AttributesDefinition[5].Name, this.Cost);
			writer.WriteField(Transactions41Type.AttributesDefinition[6].Name, this.Before);
			writer.WriteField(Transactions41Type.AttributesDefinition[7].Name, this.After);
			writer.WriteField(Transactions41Type.AttributesDefinition[8].Name, this.To);
			writer.WriteField(Transactions41Type.AttributesDefinition[9].Name, this.Date);
			writer.WriteField(Transactions41Type.AttributesDefinition[10].Name, this.Code);
			writer.WriteField(Transactions41Type.AttributesDefinition[11].Name, this.Ip);
			writer.WriteField(Transactions41Type.AttributesDefinition[12].Name, this.Agent);
			writer.WriteField(Transactions41Type.AttributesDefinition[13].Name, this.Canceled);
			writer.WriteField(Transactions41Type.AttributesDefinition[14].Name, this.IsBroken);
			writer.WriteField(Transactions41Type.AttributesDefinition[15].Name, this.Error);
			writer.WriteField(Transactions41Type.AttributesDefinition[16].Name, this.Linked);
			writer.WriteField(Transactions41Type.AttributesDefinition[17].Name, this.FullName);

			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 18; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				IEntityAttributeDefinition attrib = Transactions41Type.Instance[name];
				if (attrib == null) throw new System.InvalidOperationException("Unknown field '" + name + "'");
				switch (attrib.Index)
				{
					case 0: { this.Id = reader.ReadFieldLong(); break; }
					case 1: { this.Domain = reader.ReadFieldString(); break; }
					case 2: { this.User = reader.ReadFieldString(); break; }
					case 3: { this.From = reader.ReadFieldString(); break; }
					case 4: { this.CardId = reader.ReadFieldString(); break; }
					case 5: { this.Cost = reader.ReadFieldDouble(); break; }
					case 6: { this.Before = reader.ReadFieldDouble(); break; }
					case 7: { this.After = reader.ReadFieldDouble(); break; }
					case 8: { this.To = reader.ReadFieldString(); break; }
					case 9: { this.Date = reader.ReadFieldDateTime(); break; }
					case 10: { this.Code = reader.ReadFieldInt(); break; }
					case 11: { this.Ip = reader.ReadFieldString(); break; }
					case 12: { this.Agent = reader.ReadFieldString(); break; }
					case 13: { this.Canceled = reader.ReadFieldLongNullable(); break; }
					case 14: { this.IsBroken = reader.ReadFieldBoolean(); break; }
					case 15: { this.Error = reader.ReadFieldString(); break; }
					case 16: { this.Linked = reader.ReadFieldLongNullable(); break; }
					case 17: { this.FullName = reader.ReadFieldString(); break; }
					default: throw new System.InvalidOperationException("Unknown field '" + attrib.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		/// <summary>Gets a string representation of this entity</summary>
		public override string ToString()
		{
			return "Transaction:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}

	}

	#endregion

	#region Service class 'Watchdoc41DataModel'...

	/// <summary>Notre modèle</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc41DataModel
	{
		public static readonly Watchdoc41DataModel Instance = new Watchdoc41DataModel();

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.Documents41Type Documents
		{
			get { return Documents41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.Members41Type Members
		{
			get { return Members41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.Roles41Type Roles
		{
			get { return Roles41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.Transactions41Type Transactions
		{
			get { return Transactions41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.Incidents41Type Incidents
		{
			get { return Incidents41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type QueueCounters
		{
			get { return QueuesCounters41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.ServerCounters41Type ServerCounters
		{
			get { return ServerCounters41Type.Instance; }
		}

		public Renvolia.Watchdoc.Statistics.Entities.Legacy.MfpCounters41Type MfpCounters
		{
			get { return MfpCounters41Type.Instance; }
		}
	}
	#endregion

	#region Service class 'Watchdoc41SqlRepository'...

	/// <summary>Notre modèle</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc41SqlRepository : Renvolia.Data.Entities.EntitySqlRepository
	{

		/// <summary>Constructs a new SQL repository connected to the default database</summary>
		public Watchdoc41SqlRepository(Renvolia.Data.SqlProxy proxy)
			: base("Watchdoc41", proxy)
		{
			WireTables();
		}

		/// <summary>Constructs a new SQL repository connected to the default database, using the specified connection and transaction</summary>
		public Watchdoc41SqlRepository(Renvolia.Data.SqlProxy proxy, System.Data.Common.DbConnection cnx, System.Data.Common.DbTransaction transaction)
			: base("Watchdoc41", proxy, cnx, transaction)
		{
			WireTables();
		}

		/// <summary>Protected constructor used by the .GetSession() method</summary>
		protected Watchdoc41SqlRepository(Watchdoc41SqlRepository parent)
			: base(parent.Name, parent.Proxy)
		{
			m_tableDocuments = new Documents41Table(parent.m_tableDocuments, this);
			m_tableMembers = new Members41Table(parent.m_tableMembers, this);
			m_tableRoles = new Roles41Table(parent.m_tableRoles, this);
			m_tableTransactions = new Transactions41Table(parent.m_tableTransactions, this);
			m_tableIncidents = new Incidents41Table(parent.m_tableIncidents, this);
			m_tableQueueCounters = new QueuesCounters41Table(parent.m_tableQueueCounters, this);
			m_tableServerCounters = new ServerCounters41Table(parent.m_tableServerCounters, this);
			m_tableMfpCounters = new MfpCounters41Table(parent.m_tableMfpCounters, this);
		}

		private void WireTables()
		{
			m_tableDocuments = new Documents41Table(this);
			m_tableMembers = new Members41Table(this);
			m_tableRoles = new Roles41Table(this);
			m_tableTransactions = new Transactions41Table(this);
			m_tableIncidents = new Incidents41Table(this);
			m_tableQueueCounters = new QueuesCounters41Table(this);
			m_tableServerCounters = new ServerCounters41Table(this);
			m_tableMfpCounters = new MfpCounters41Table(this);
		}

		/// <summary>Gets an new instance of the repository sharing the same context and underlying connection and transaction</summary>
		public Watchdoc41SqlRepository GetSession()
		{
			return new Watchdoc41SqlRepository(this);
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(string tableName)
		{
			if (tableName == null) throw new System.ArgumentNullException(nameof(tableName));
			switch (tableName)
			{
				case "Documents": return m_tableDocuments;
				case "Members": return m_tableMembers;
				case "Roles": return m_tableRoles;
				case "Transactions": return m_tableTransactions;
				case "Incidents": return m_tableIncidents;
				case "QueueCounters": return m_tableQueueCounters;
				case "ServerCounters": return m_tableServerCounters;
				case "MfpCounters": return m_tableMfpCounters;
				default: throw new ArgumentException("Invalid table name '" + tableName + "'", nameof(tableName));
			}
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(Renvolia.Data.Entities.IEntityInfo entity)
		{
			if (entity == null) throw new System.ArgumentNullException(nameof(entity));

			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.Document41Entity) { return m_tableDocuments; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.Member41Entity) { return m_tableMembers; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.Role41Entity) { return m_tableRoles; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.Transaction41Entity) { return m_tableTransactions; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.Incident41Entity) { return m_tableIncidents; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.QueueCounter41Entity) { return m_tableQueueCounters; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.ServerCounter41Entity) { return m_tableServerCounters; }
			if (entity is Renvolia.Watchdoc.Statistics.Entities.Legacy.MfpCounter41Entity) { return m_tableMfpCounters; }

			throw new System.ArgumentException("Entity type " + entity.GetType().FullName + " not recognized by this provider", nameof(entity));
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(System.Type typeOfEntity)
		{
			if (typeOfEntity == null) throw new System.ArgumentNullException(nameof(typeOfEntity));

			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.Document41Entity)) { return m_tableDocuments; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.Member41Entity)) { return m_tableMembers; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.Role41Entity)) { return m_tableRoles; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.Transaction41Entity)) { return m_tableTransactions; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.Incident41Entity)) { return m_tableIncidents; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueueCounter41Entity)) { return m_tableQueueCounters; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.ServerCounter41Entity)) { return m_tableServerCounters; }
			if (typeOfEntity == typeof(Renvolia.Watchdoc.Statistics.Entities.Legacy.MfpCounter41Entity)) { return m_tableMfpCounters; }

			throw new System.ArgumentException("Entity type " + typeOfEntity.FullName + " not recognized by this provider", "entity");
		}

		public Documents41Table Documents
		{
			get { return m_tableDocuments; }
		}
		private Documents41Table m_tableDocuments;

		public Members41Table Members
		{
			get { return m_tableMembers; }
		}
		private Members41Table m_tableMembers;

		public Roles41Table Roles
		{
			get { return m_tableRoles; }
		}
		private Roles41Table m_tableRoles;

		public Transactions41Table Transactions
		{
			get { return m_tableTransactions; }
		}
		private Transactions41Table m_tableTransactions;

		public Incidents41Table Incidents
		{
			get { return m_tableIncidents; }
		}
		private Incidents41Table m_tableIncidents;

		public QueuesCounters41Table QueueCounters
		{
			get { return m_tableQueueCounters; }
		}
		private QueuesCounters41Table m_tableQueueCounters;

		public ServerCounters41Table ServerCounters
		{
			get { return m_tableServerCounters; }
		}
		private ServerCounters41Table m_tableServerCounters;

		public MfpCounters41Table MfpCounters
		{
			get { return m_tableMfpCounters; }
		}
		private MfpCounters41Table m_tableMfpCounters;
	}
	#endregion

}
