using System;
using System.CodeDom.Compiler;

using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsQueue54Type : EntityType<WmpsQueue54Entity>
	{
		private WmpsQueue54Type() : base("WmpsQueues", "WmpsQueue", AttributesDefinition, RelationshipsDefinition)
		{ }
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = {
			new EntityAttribute<Guid>(0, "QueueId", EntityAttributeProperties.DataBinary, 16),
			new EntityAttribute<int>(1, "ModelId", EntityAttributeProperties.DataBinary, 4),
			new EntityAttribute<int>(2, "DriverId", EntityAttributeProperties.DataBinary, 4),
			new EntityAttribute<string>(3, "VendorId", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(4, "WatchdocQueueId", EntityAttributeProperties.Mandatory, 0),
			new EntityAttribute<string>(5, "WesId", EntityAttributeProperties.None, 0),
			new EntityAttribute<int>(6, "StatusId", EntityAttributeProperties.DataBinary, 4),
			new EntityAttribute<string>(7, "ServerId", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(8, "ServerFqdn", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(9, "Name", EntityAttributeProperties.Mandatory, 64),
			new EntityAttribute<string>(10, "Fqdn", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(11, "IpAddress", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(12, "Location", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(13, "Comment", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(14, "PortName", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(15, "QueueName", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(16, "PrintingMode", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(17, "Quality", EntityAttributeProperties.None, 0),
			new EntityAttribute<bool>(18, "IsColor", EntityAttributeProperties.DataBinary, 1),
			new EntityAttribute<bool>(19, "IsDuplex", EntityAttributeProperties.DataBinary, 1),
			new EntityAttribute<int>(20, "SecurityMode", EntityAttributeProperties.DataBinary, 4),
			new EntityAttribute<bool>(21, "IsSync", EntityAttributeProperties.DataBinary, 1),
			new EntityAttribute<DateTime>(22, "CreationDate", EntityAttributeProperties.DataBinary, 8),
			new EntityAttribute<Guid>(23, "CreationOperation", EntityAttributeProperties.DataBinary, 16),
			new EntityAttribute<DateTime>(24, "ModificationDate", EntityAttributeProperties.DataBinary, 8),
			new EntityAttribute<Guid>(25, "ModificationOperation", EntityAttributeProperties.DataBinary, 16),
			new EntityAttribute<DateTime>(26, "MoveDate", EntityAttributeProperties.DataBinary, 8),
			new EntityAttribute<Guid>(27, "MoveOperation", EntityAttributeProperties.DataBinary, 16),
			new EntityAttribute<DateTime>(28, "SynchronisationDate", EntityAttributeProperties.DataBinary, 8),
			new EntityAttribute<Guid>(29, "SynchronisationOperation", EntityAttributeProperties.DataBinary, 16),
			new EntityAttribute<DateTime>(30, "DeletionDate", EntityAttributeProperties.DataBinary, 8),
			new EntityAttribute<Guid>(31, "DeletionOperation", EntityAttributeProperties.DataBinary, 16),
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = {
		};

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition QueueId { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition ModelId { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition DriverId { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition VendorId { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition WatchdocQueueId { get { return AttributesDefinition[4]; } }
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
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
		public static readonly WmpsQueue54Type Instance = new WmpsQueue54Type();
	}
}
