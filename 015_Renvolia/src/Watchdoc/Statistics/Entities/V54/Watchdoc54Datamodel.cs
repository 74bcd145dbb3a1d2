using System;
using Renvolia.Data.Entities;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	/// <summary>Class that represents the database model «Watchdoc54DataModel»</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc54DataModel
	{

		/// <summary>Shared instance of the model</summary>
		public static readonly Watchdoc54DataModel Instance = new Watchdoc54DataModel();

		#region Entity Types...

		/// <summary>Type info about entity «Metadata» (table: 'Metadata'; primary key: 'Name, Tenant')</summary>
		public Metadata54Type Metadatas => Metadata54Type.Instance;

		/// <summary>Type info about entity «Document» (table: 'Document'; primary key: 'Id, Tenant'; domains: 'Id' > 'Document.Id'; 'Editing Status' > 'EditingStatusEnum'; 'Job origin' > 'JobOriginEnum'; 'ProvidedType' > 'ProvidedStatusEnum'; 'Type' > 'DocumentTypeEnum')</summary>
		public Documents54Type Documents => Documents54Type.Instance;

		/// <summary>Type info about entity «Member» (table: 'Member'; primary key: 'Id, Tenant'; domains: 'Id' > 'Member.Id')</summary>
		public Members54Type Members => Members54Type.Instance;

		/// <summary>Type info about entity «Role» (table: 'Role'; domains: 'Id' > 'Role.Id')</summary>
		public Roles54Type Roles => Roles54Type.Instance;

		/// <summary>Type info about entity «Transaction» (table: 'Transaction'; domains: 'Id' > 'Transaction.Id')</summary>
		public Transactions54Type Transactions => Transactions54Type.Instance;

		/// <summary>Type info about entity «Incident» (table: 'Incident'; primary key: 'Code, Tenant')</summary>
		public Incidents54Type Incidents => Incidents54Type.Instance;

		/// <summary>Type info about entity «QueueCounter» (table: 'Queue0Counter'; primary key: 'Queue, QuotaProfile, Year, Month, Day, Hour, Tenant'; domains: 'Queue' > 'Queues.Id'; 'QuotaProfile' > 'QuotaProfiles.Id'; 'TenantName' > 'Tenants.Name')</summary>
		public QueuesCounters54Type QueueCounters => QueuesCounters54Type.Instance;

		/// <summary>Type info about entity «ServerCounter» (table: 'Server0Counter'; primary key: 'ServerId, QuotaProfileName, Year, Month, Day, Hour, Tenant'; domains: 'QuotaProfileName' > 'QuotaProfiles.Name')</summary>
		public ServerCounters54Type ServerCounters => ServerCounters54Type.Instance;

		/// <summary>Type info about entity «MfpCounter» (table: 'Mfp0Counter'; primary key: 'MfpId, QuotaProfile, Year, Month, Day, Hour, Tenant'; domains: 'QuotaProfile' > 'QuotaProfiles.Id'; 'TenantName' > 'Tenants.Name')</summary>
		public MfpCounters54Type MfpCounters => MfpCounters54Type.Instance;

		/// <summary>Type info about entity «BillingCode» (table: 'BillingCodes'; primary key: 'Id, Tenant'; domains: 'CurrencyId' > 'Currencies.Id'; 'Id' > 'BillingCode.Id')</summary>
		public BillingCodes54Type BillingCodes => BillingCodes54Type.Instance;

		/// <summary>Type info about entity «BillingCodesExceptions» (table: 'BillingCodesExceptions'; primary key: 'BillingCodeIdException, CodeException, RuleNumber, Tenant'; domains: 'BillingCodeIdException' > 'BillingCodes.Id')</summary>
		public BillingCodesExceptions54Type BillingCodesExceptions => BillingCodesExceptions54Type.Instance;

		/// <summary>Type info about entity «DocumentsEvents» (table: 'DocumentsEvents'; primary key: 'DocumentId, Tenant'; domains: 'DocId' > 'Document.Id'; 'Status' > 'DocumentFinalizationStatusEnum'; 'Type' > 'DocumentTypeEnum')</summary>
		public DocumentsEvents54Type DocumentsEvents => DocumentsEvents54Type.Instance;

		/// <summary>Type info about entity «WmpsQueue» (table: 'WmpsQueues'; primary key: 'Id, Tenant'; domains: 'QueueModelId' > 'WmpsQueueModels.Id')</summary>
		public WmpsQueue54Type WmpsQueues => WmpsQueue54Type.Instance;

		/// <summary>Type info about entity «WmpsQueueModel» (table: 'WmpsQueueModels'; primary key: 'Id, Tenant'; domains: 'QueueName' > 'QueueNameEnum')</summary>
		public WmpsQueueModel54Type WmpsQueueModels => WmpsQueueModel54Type.Instance;

		/// <summary>Type info about entity «WmpsDriver» (table: 'WmpsDrivers'; primary key: 'Id, Tenant'; domains: 'ModelId' > 'WmpsModels.Id')</summary>
		public WmpsDriver54Type WmpsDrivers => WmpsDriver54Type.Instance;

		/// <summary>Type info about entity «WmpsOperation» (table: 'WmpsOperations'; primary key: 'Id, Tenant'; domains: 'ExportedStatus' > 'ExportedStatusEnum'; 'LinkedInfo' > 'LinkedInfoEnum')</summary>
		public WmpsOperation54Type WmpsOperations => WmpsOperation54Type.Instance;

		/// <summary>Type info about entity «WmpsLog» (table: 'WmpsLogs'; primary key: 'Id, Tenant'; domains: 'Event' > 'WmpsLogEventEnum')</summary>
		public WmpsLog54Type WmpsLogs => WmpsLog54Type.Instance;

		/// <summary>Type info about entity «DocumentMigrate51To54» (table: 'DocumentMigrate51To54'; primary key: 'OriginalId, Tenant')</summary>
		public DocumentMigrate51To54Type DocumentsMigrate51 => DocumentMigrate51To54Type.Instance;
		#endregion

	}
}
