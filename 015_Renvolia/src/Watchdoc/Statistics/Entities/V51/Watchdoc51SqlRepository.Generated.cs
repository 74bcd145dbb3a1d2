namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.Data.Common;
	using System.ComponentModel;

	[System.Serializable()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc51SqlRepository : Renvolia.Data.Entities.EntitySqlRepository
	{

		private Documents51Table m_tableDocuments;
		private Members51Table m_tableMembers;
		private Roles51Table m_tableRoles;
		private Transactions51Table m_tableTransactions;
		private Incidents51Table m_tableIncidents;
		private QueuesCounters51Table m_tableQueueCounters;
		private ServerCounters51Table m_tableServerCounters;
		private MfpCounters51Table m_tableMfpCounters;
		private BillingCodes51Table m_tableBillingCodes;
		private BillingCodesExceptions51Table m_tableBillingCodesExceptions;
		private DocumentsEvents51Table m_tableDocumentsEvents;

		public Watchdoc51SqlRepository(Renvolia.Data.SqlProxy proxy)
			: base("Watchdoc51", proxy)
		{
			this.WireTables();
		}

		public Watchdoc51SqlRepository(Renvolia.Data.SqlProxy proxy, DbConnection cnx, DbTransaction transaction)
			: base("Watchdoc51", proxy, cnx, transaction)
		{
			this.WireTables();
		}

		protected Watchdoc51SqlRepository(Watchdoc51SqlRepository parent)
			: base(parent.Name, parent.Proxy)
		{
			m_tableDocuments = new Documents51Table(parent.m_tableDocuments, this);
			m_tableMembers = new Members51Table(parent.m_tableMembers, this);
			m_tableRoles = new Roles51Table(parent.m_tableRoles, this);
			m_tableTransactions = new Transactions51Table(parent.m_tableTransactions, this);
			m_tableIncidents = new Incidents51Table(parent.m_tableIncidents, this);
			m_tableQueueCounters = new QueuesCounters51Table(parent.m_tableQueueCounters, this);
			m_tableServerCounters = new ServerCounters51Table(parent.m_tableServerCounters, this);
			m_tableMfpCounters = new MfpCounters51Table(parent.m_tableMfpCounters, this);
			m_tableBillingCodes = new BillingCodes51Table(parent.m_tableBillingCodes, this);
			m_tableBillingCodesExceptions = new BillingCodesExceptions51Table(parent.m_tableBillingCodesExceptions, this);
			m_tableDocumentsEvents = new DocumentsEvents51Table(parent.m_tableDocumentsEvents, this);
		}

		private void WireTables()
		{
			m_tableDocuments = new Documents51Table(this);
			m_tableMembers = new Members51Table(this);
			m_tableRoles = new Roles51Table(this);
			m_tableTransactions = new Transactions51Table(this);
			m_tableIncidents = new Incidents51Table(this);
			m_tableQueueCounters = new QueuesCounters51Table(this);
			m_tableServerCounters = new ServerCounters51Table(this);
			m_tableMfpCounters = new MfpCounters51Table(this);
			m_tableBillingCodes = new BillingCodes51Table(this);
			m_tableBillingCodesExceptions = new BillingCodesExceptions51Table(this);
			m_tableDocumentsEvents = new DocumentsEvents51Table(this);
		}

		/// <summary>Returns a new instance of the repository attached to the same connection and transaction as the current instance.</summary>
		/// <remarks>
		/// If there is an ongoing transaction on this instance, the new repository will join it. It will not have its own transaction but all queries will be performed inside the same transaction.
		/// </remarks>
		public Watchdoc51SqlRepository GetSession()
		{
			return new Watchdoc51SqlRepository(this);
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(string tableName)
		{
			if (tableName == null) throw new ArgumentNullException("tableName");

			switch(tableName)
			{
				case "Documents":
					return m_tableDocuments;
				case "Members":
					return m_tableMembers;
				case "Roles":
					return m_tableRoles;
				case "Transactions":
					return m_tableTransactions;
				case "Incidents":
					return m_tableIncidents;
				case "QueueCounters":
					return m_tableQueueCounters;
				case "ServerCounters":
					return m_tableServerCounters;
				case "MfpCounters":
					return m_tableMfpCounters;
				case "BillingCodes":
					return m_tableBillingCodes;
				case "BillingCodesExceptions":
					return m_tableBillingCodesExceptions;
				case "DocumentsEvents":
					return m_tableDocumentsEvents;
			}

			throw new ArgumentException("Invalid table name '" + tableName + "'", "tableName");
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(Renvolia.Data.Entities.IEntityInfo entity)
		{
			if (entity == null) throw new ArgumentNullException("entity");

			if (entity is Document51Entity)
				return m_tableDocuments;

			if (entity is Member51Entity)
				return m_tableMembers;

			if (entity is Role51Entity)
				return m_tableRoles;

			if (entity is Transaction51Entity)
				return m_tableTransactions;

			if (entity is Incident51Entity)
				return m_tableIncidents;

			if (entity is QueueCounter51Entity)
				return m_tableQueueCounters;

			if (entity is ServerCounter51Entity)
				return m_tableServerCounters;

			if (entity is MfpCounter51Entity)
				return m_tableMfpCounters;

			if (entity is BillingCodes51Entity)
				return m_tableBillingCodes;

			if (entity is BillingCodesExceptions51Entity)
				return m_tableBillingCodesExceptions;

			if (entity is DocumentsEvents51Entity)
				return m_tableDocumentsEvents;

			throw new ArgumentException("Entity type " + entity.GetType().FullName + " not recognized by this provider", "entity");
		}

		public override Renvolia.Data.Entities.IEntityStore GetStore(System.Type typeOfEntity)
		{
			if (typeOfEntity == null) throw new ArgumentNullException("typeOfEntity");

			if (typeOfEntity == typeof(Document51Entity))
				return m_tableDocuments;

			if (typeOfEntity == typeof(Member51Entity))
				return m_tableMembers;

			if (typeOfEntity == typeof(Role51Entity))
				return m_tableRoles;

			if (typeOfEntity == typeof(Transaction51Entity))
				return m_tableTransactions;

			if (typeOfEntity == typeof(Incident51Entity))
				return m_tableIncidents;

			if (typeOfEntity == typeof(QueueCounter51Entity))
				return m_tableQueueCounters;

			if (typeOfEntity == typeof(ServerCounter51Entity))
				return m_tableServerCounters;

			if (typeOfEntity == typeof(MfpCounter51Entity))
				return m_tableMfpCounters;

			if (typeOfEntity == typeof(BillingCodes51Entity))
				return m_tableBillingCodes;

			if (typeOfEntity == typeof(BillingCodesExceptions51Entity))
				return m_tableBillingCodesExceptions;

			if (typeOfEntity == typeof(DocumentsEvents51Entity))
				return m_tableDocumentsEvents;

			throw new ArgumentException("Entity type " + typeOfEntity.FullName + " not recognized by this provider", "entity");
		}

		/// <summary>Access the Documents51 entity table</summary>
		public Documents51Table Documents
		{
			get { return m_tableDocuments; }
		}

		/// <summary>Access the Members51 entity table</summary>
		public Members51Table Members
		{
			get { return m_tableMembers; }
		}

		/// <summary>Access the Roles51 entity table</summary>
		public Roles51Table Roles
		{
			get { return m_tableRoles; }
		}

		/// <summary>Access the Transactions51 entity table</summary>
		public Transactions51Table Transactions
		{
			get { return m_tableTransactions; }
		}

		/// <summary>Access the Incidents51 entity table</summary>
		public Incidents51Table Incidents
		{
			get { return m_tableIncidents; }
		}

		/// <summary>Access the QueueCounters51 entity table</summary>
		public QueuesCounters51Table QueueCounters
		{
			get { return m_tableQueueCounters; }
		}

		/// <summary>Access the ServerCounters51 entity table</summary>
		public ServerCounters51Table ServerCounters
		{
			get { return m_tableServerCounters; }
		}

		/// <summary>Access the MfpCounters51 entity table</summary>
		public MfpCounters51Table MfpCounters
		{
			get { return m_tableMfpCounters; }
		}

		/// <summary>Access the BillingCodes51 entity table</summary>
		public BillingCodes51Table BillingCodes
		{
			get { return m_tableBillingCodes; }
		}

		/// <summary>Access the BillingCodesExceptions51 entity table</summary>
		public BillingCodesExceptions51Table BillingCodesExceptions
		{
			get { return m_tableBillingCodesExceptions; }
		}

		/// <summary>Access the DocumentsEvents51 entity table</summary>
		public DocumentsEvents51Table DocumentsEvents
		{
			get { return m_tableDocumentsEvents; }
		}

	}

}
