namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Data.Common;
	using System.Diagnostics.CodeAnalysis;

	using Renvolia.Data.Entities;

	/// <summary>Entity Type &lsquo;WmpsQueue&rsquo;</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsQueue60Type : EntityType<WmpsQueue60Entity>
	{

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
					new EntityAttribute<Guid>(0, "QueueId", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16),
					new EntityAttribute<Int32>(1, "ModelId", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 4),
					new EntityAttribute<Int32>(2, "DriverId", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 4),
					new EntityAttribute<String>(3, "VendorId", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(4, "NorriniaQueueId", EntityAttributeProperties.Mandatory, 0),
					new EntityAttribute<String>(5, "WesId", EntityAttributeProperties.Default, 0),
					new EntityAttribute<Int32>(6, "StatusId", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 4),
					new EntityAttribute<String>(7, "ServerId", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(8, "ServerFqdn", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(9, "Name", EntityAttributeProperties.Mandatory, 64),
					new EntityAttribute<String>(10, "Fqdn", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(11, "IpAddress", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(12, "Location", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(13, "Comment", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(14, "PortName", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(15, "QueueName", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(16, "PrintingMode", EntityAttributeProperties.Default, 0),
					new EntityAttribute<String>(17, "Quality", EntityAttributeProperties.Default, 0),
					new EntityAttribute<Boolean>(18, "IsColor", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 1),
					new EntityAttribute<Boolean>(19, "IsDuplex", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 1),
					new EntityAttribute<Int32>(20, "SecurityMode", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 4),
					new EntityAttribute<Boolean>(21, "IsSync", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 1),
					new EntityAttribute<DateTime>(22, "CreationDate", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 8),
					new EntityAttribute<Guid>(23, "CreationOperation", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16),
					new EntityAttribute<DateTime>(24, "ModificationDate", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 8),
					new EntityAttribute<Guid>(25, "ModificationOperation", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16),
					new EntityAttribute<DateTime>(26, "MoveDate", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 8),
					new EntityAttribute<Guid>(27, "MoveOperation", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16),
					new EntityAttribute<DateTime>(28, "SynchronisationDate", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 8),
					new EntityAttribute<Guid>(29, "SynchronisationOperation", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16),
					new EntityAttribute<DateTime>(30, "DeletionDate", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 8),
					new EntityAttribute<Guid>(31, "DeletionOperation", EntityAttributeProperties.Readonly | EntityAttributeProperties.NonEditable, 16)
					};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] { };


		private WmpsQueue60Type() : base("WmpsQueues", "WmpsQueue", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		public static readonly WmpsQueue60Type Instance = new WmpsQueue60Type();

		/// <summary>Static class containing the list of attribute names for type &lsquo;WmpsQueue&rsquo;</summary>
		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition QueueId { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition ModelId { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition DriverId { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition VendorId { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition NorriniaQueueId { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition WesId { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition StatusId { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition ServerId { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition ServerFqdn { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Name { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition Fqdn { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition IpAddress { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Location { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Comment { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition PortName { get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition QueueName { get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition PrintingMode { get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition Quality { get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition IsColor { get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition IsDuplex { get { return AttributesDefinition[19]; } }
			public IEntityAttributeDefinition SecurityMode { get { return AttributesDefinition[20]; } }
			public IEntityAttributeDefinition IsSync { get { return AttributesDefinition[21]; } }
			public IEntityAttributeDefinition CreationDate { get { return AttributesDefinition[22]; } }
			public IEntityAttributeDefinition CreationOperation { get { return AttributesDefinition[23]; } }
			public IEntityAttributeDefinition ModificationDate { get { return AttributesDefinition[24]; } }
			public IEntityAttributeDefinition ModificationOperation { get { return AttributesDefinition[25]; } }
			public IEntityAttributeDefinition MoveDate { get { return AttributesDefinition[26]; } }
			public IEntityAttributeDefinition MoveOperation { get { return AttributesDefinition[27]; } }
			public IEntityAttributeDefinition SynchronisationDate { get { return AttributesDefinition[28]; } }
			public IEntityAttributeDefinition SynchronisationOperation { get { return AttributesDefinition[29]; } }
			public IEntityAttributeDefinition DeletionDate { get { return AttributesDefinition[30]; } }
			public IEntityAttributeDefinition DeletionOperation { get { return AttributesDefinition[31]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		/// <summary>Static class containing the list of relationship names for type &lsquo;WmpsQueue&rsquo;</summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}
}
