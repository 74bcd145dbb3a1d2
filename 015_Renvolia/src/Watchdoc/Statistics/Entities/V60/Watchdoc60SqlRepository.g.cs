/* Renvolia.Data.Designer (v6.1.0.0) */
namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;


	#region Repository

	/// <summary>Database from the initial Watchdoc 6.0 (beta)</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), System.SerializableAttribute]
	public class Watchdoc60SqlRepository : Renvolia.Data.Entities.EntitySqlRepository
	{

		#region Tables...
		
		private Metadata60Table m_tableMetadatas;
		
		private Documents60Table m_tableDocuments;
		
		private Members60Table m_tableMembers;
		
		private Roles60Table m_tableRoles;
		
		private Transactions60Table m_tableTransactions;
		
		private Incidents60Table m_tableIncidents;
		
		private QueuesCounters60Table m_tableQueueCounters;
		
		private ServerCounters60Table m_tableServerCounters;
		
		private MfpCounters60Table m_tableMfpCounters;
		
		private BillingCodes60Table m_tableBillingCodes;
		
		private BillingCodesExceptions60Table m_tableBillingCodesExceptions;
		
		private DocumentsEvents60Table m_tableDocumentsEvents;
		
		private WmpsQueue60Table m_tableWmpsQueues;
		
		private WmpsQueueModel60Table m_tableWmpsQueueModels;
		
		private WmpsDriver60Table m_tableWmpsDrivers;
		
		private WmpsOperation60Table m_tableWmpsOperations;
		
		private WmpsLog60Table m_tableWmpsLogs;
		
		private DocumentMigrate54To60Table m_tableDocumentsMigrate54;
		
		private Locations60Table m_tableLocations;
		
		#endregion
        
        public Watchdoc60SqlRepository(Renvolia.Data.SqlProxy proxy)
            : base("Watchdoc60", proxy)
        {
            WireTables();
        }
        
        public Watchdoc60SqlRepository(Renvolia.Data.SqlProxy proxy, System.Data.Common.DbConnection cnx, System.Data.Common.DbTransaction transaction)
            : base("Watchdoc60", proxy, cnx, transaction)
        {
            WireTables();
        }
        
        protected Watchdoc60SqlRepository(Watchdoc60SqlRepository parent)
            : base(parent.Name, parent.Proxy)
        {
            m_tableMetadatas = new Metadata60Table(parent.m_tableMetadatas, this);
            m_tableDocuments = new Documents60Table(parent.m_tableDocuments, this);
            m_tableMembers = new Members60Table(parent.m_tableMembers, this);
            m_tableRoles = new Roles60Table(parent.m_tableRoles, this);
            m_tableTransactions = new Transactions60Table(parent.m_tableTransactions, this);
            m_tableIncidents = new Incidents60Table(parent.m_tableIncidents, this);
            m_tableQueueCounters = new QueuesCounters60Table(parent.m_tableQueueCounters, this);
            m_tableServerCounters = new ServerCounters60Table(parent.m_tableServerCounters, this);
            m_tableMfpCounters = new MfpCounters60Table(parent.m_tableMfpCounters, this);
            m_tableBillingCodes = new BillingCodes60Table(parent.m_tableBillingCodes, this);
            m_tableBillingCodesExceptions = new BillingCodesExceptions60Table(parent.m_tableBillingCodesExceptions, this);
            m_tableDocumentsEvents = new DocumentsEvents60Table(parent.m_tableDocumentsEvents, this);
            m_tableWmpsQueues = new WmpsQueue60Table(parent.m_tableWmpsQueues, this);
            m_tableWmpsQueueModels = new WmpsQueueModel60Table(parent.m_tableWmpsQueueModels, this);
            m_tableWmpsDrivers = new WmpsDriver60Table(parent.m_tableWmpsDrivers, this);
            m_tableWmpsOperations = new WmpsOperation60Table(parent.m_tableWmpsOperations, this);
            m_tableWmpsLogs = new WmpsLog60Table(parent.m_tableWmpsLogs, this);
            m_tableDocumentsMigrate54 = new DocumentMigrate54To60Table(parent.m_tableDocumentsMigrate54, this);
            m_tableLocations = new Locations60Table(parent.m_tableLocations, this);
        }
        
        private void WireTables()
        {
            m_tableMetadatas = new Metadata60Table(this);
            m_tableDocuments = new Documents60Table(this);
            m_tableMembers = new Members60Table(this);
            m_tableRoles = new Roles60Table(this);
            m_tableTransactions = new Transactions60Table(this);
            m_tableIncidents = new Incidents60Table(this);
            m_tableQueueCounters = new QueuesCounters60Table(this);
            m_tableServerCounters = new ServerCounters60Table(this);
            m_tableMfpCounters = new MfpCounters60Table(this);
            m_tableBillingCodes = new BillingCodes60Table(this);
            m_tableBillingCodesExceptions = new BillingCodesExceptions60Table(this);
            m_tableDocumentsEvents = new DocumentsEvents60Table(this);
            m_tableWmpsQueues = new WmpsQueue60Table(this);
            m_tableWmpsQueueModels = new WmpsQueueModel60Table(this);
            m_tableWmpsDrivers = new WmpsDriver60Table(this);
            m_tableWmpsOperations = new WmpsOperation60Table(this);
            m_tableWmpsLogs = new WmpsLog60Table(this);
            m_tableDocumentsMigrate54 = new DocumentMigrate54To60Table(this);
            m_tableLocations = new Locations60Table(this);
        }


        // ====== RELATED SESSION ======

        public Watchdoc60SqlRepository GetSession()
        {
            return new Watchdoc60SqlRepository(this);
        }


        // ====== GET STORE  ======

        public override Renvolia.Data.Entities.IEntityStore GetStore(string tableName)
        {
            if (tableName == null) throw new ArgumentNullException("tableName");

            switch(tableName)
            {
                case "Metadatas" : return m_tableMetadatas;
                case "Documents" : return m_tableDocuments;
                case "Members" : return m_tableMembers;
                case "Roles" : return m_tableRoles;
                case "Transactions" : return m_tableTransactions;
                case "Incidents" : return m_tableIncidents;
                case "QueueCounters" : return m_tableQueueCounters;
                case "ServerCounters" : return m_tableServerCounters;
                case "MfpCounters" : return m_tableMfpCounters;
                case "BillingCodes" : return m_tableBillingCodes;
                case "BillingCodesExceptions" : return m_tableBillingCodesExceptions;
                case "DocumentsEvents" : return m_tableDocumentsEvents;
                case "WmpsQueues" : return m_tableWmpsQueues;
                case "WmpsQueueModels" : return m_tableWmpsQueueModels;
                case "WmpsDrivers" : return m_tableWmpsDrivers;
                case "WmpsOperations" : return m_tableWmpsOperations;
                case "WmpsLogs" : return m_tableWmpsLogs;
                case "DocumentsMigrate54" : return m_tableDocumentsMigrate54;
                case "Locations" : return m_tableLocations;
            }
            throw new ArgumentException("Invalid table name '" + tableName + "'", "tableName");
        } // GetStore

        public override Renvolia.Data.Entities.IEntityStore GetStore(Renvolia.Data.Entities.IEntityInfo entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");
  
            if (entity is Metadata60Entity) return m_tableMetadatas;
            if (entity is Document60Entity) return m_tableDocuments;
            if (entity is Member60Entity) return m_tableMembers;
            if (entity is Role60Entity) return m_tableRoles;
            if (entity is Transaction60Entity) return m_tableTransactions;
            if (entity is Incident60Entity) return m_tableIncidents;
            if (entity is QueueCounter60Entity) return m_tableQueueCounters;
            if (entity is ServerCounter60Entity) return m_tableServerCounters;
            if (entity is MfpCounter60Entity) return m_tableMfpCounters;
            if (entity is BillingCodes60Entity) return m_tableBillingCodes;
            if (entity is BillingCodesExceptions60Entity) return m_tableBillingCodesExceptions;
            if (entity is DocumentsEvents60Entity) return m_tableDocumentsEvents;
            if (entity is WmpsQueue60Entity) return m_tableWmpsQueues;
            if (entity is WmpsQueueModel60Entity) return m_tableWmpsQueueModels;
            if (entity is WmpsDriver60Entity) return m_tableWmpsDrivers;
            if (entity is WmpsOperation60Entity) return m_tableWmpsOperations;
            if (entity is WmpsLog60Entity) return m_tableWmpsLogs;
            if (entity is DocumentMigrate54To60Entity) return m_tableDocumentsMigrate54;
            if (entity is Location60Entity) return m_tableLocations;

            throw new ArgumentException("Entity type " + entity.GetType().FullName + " not recognized by this provider", "entity");
        } // GetStore

        public override Renvolia.Data.Entities.IEntityStore GetStore(Type typeOfEntity)
        {
            if (typeOfEntity == null) throw new ArgumentNullException("typeOfEntity");

            if (typeOfEntity == typeof(Metadata60Entity)) return m_tableMetadatas;
            if (typeOfEntity == typeof(Document60Entity)) return m_tableDocuments;
            if (typeOfEntity == typeof(Member60Entity)) return m_tableMembers;
            if (typeOfEntity == typeof(Role60Entity)) return m_tableRoles;
            if (typeOfEntity == typeof(Transaction60Entity)) return m_tableTransactions;
            if (typeOfEntity == typeof(Incident60Entity)) return m_tableIncidents;
            if (typeOfEntity == typeof(QueueCounter60Entity)) return m_tableQueueCounters;
            if (typeOfEntity == typeof(ServerCounter60Entity)) return m_tableServerCounters;
            if (typeOfEntity == typeof(MfpCounter60Entity)) return m_tableMfpCounters;
            if (typeOfEntity == typeof(BillingCodes60Entity)) return m_tableBillingCodes;
            if (typeOfEntity == typeof(BillingCodesExceptions60Entity)) return m_tableBillingCodesExceptions;
            if (typeOfEntity == typeof(DocumentsEvents60Entity)) return m_tableDocumentsEvents;
            if (typeOfEntity == typeof(WmpsQueue60Entity)) return m_tableWmpsQueues;
            if (typeOfEntity == typeof(WmpsQueueModel60Entity)) return m_tableWmpsQueueModels;
            if (typeOfEntity == typeof(WmpsDriver60Entity)) return m_tableWmpsDrivers;
            if (typeOfEntity == typeof(WmpsOperation60Entity)) return m_tableWmpsOperations;
            if (typeOfEntity == typeof(WmpsLog60Entity)) return m_tableWmpsLogs;
            if (typeOfEntity == typeof(DocumentMigrate54To60Entity)) return m_tableDocumentsMigrate54;
            if (typeOfEntity == typeof(Location60Entity)) return m_tableLocations;

            throw new ArgumentException("Entity type " + typeOfEntity.FullName + " not recognized by this provider", "entity");
        } // GetStore

        #region Accessors ...
        
        public Metadata60Table Metadatas
        {
            get { return m_tableMetadatas; }
        }
        
        public Documents60Table Documents
        {
            get { return m_tableDocuments; }
        }
        
        public Members60Table Members
        {
            get { return m_tableMembers; }
        }
        
        public Roles60Table Roles
        {
            get { return m_tableRoles; }
        }
        
        public Transactions60Table Transactions
        {
            get { return m_tableTransactions; }
        }
        
        public Incidents60Table Incidents
        {
            get { return m_tableIncidents; }
        }
        
        public QueuesCounters60Table QueueCounters
        {
            get { return m_tableQueueCounters; }
        }
        
        public ServerCounters60Table ServerCounters
        {
            get { return m_tableServerCounters; }
        }
        
        public MfpCounters60Table MfpCounters
        {
            get { return m_tableMfpCounters; }
        }
        
        public BillingCodes60Table BillingCodes
        {
            get { return m_tableBillingCodes; }
        }
        
        public BillingCodesExceptions60Table BillingCodesExceptions
        {
            get { return m_tableBillingCodesExceptions; }
        }
        
        public DocumentsEvents60Table DocumentsEvents
        {
            get { return m_tableDocumentsEvents; }
        }
        
        public WmpsQueue60Table WmpsQueues
        {
            get { return m_tableWmpsQueues; }
        }
        
        public WmpsQueueModel60Table WmpsQueueModels
        {
            get { return m_tableWmpsQueueModels; }
        }
        
        public WmpsDriver60Table WmpsDrivers
        {
            get { return m_tableWmpsDrivers; }
        }
        
        public WmpsOperation60Table WmpsOperations
        {
            get { return m_tableWmpsOperations; }
        }
        
        public WmpsLog60Table WmpsLogs
        {
            get { return m_tableWmpsLogs; }
        }
        
        public DocumentMigrate54To60Table DocumentsMigrate54
        {
            get { return m_tableDocumentsMigrate54; }
        }
        
        public Locations60Table Locations
        {
            get { return m_tableLocations; }
        }

        #endregion

    }

	#endregion

} 
