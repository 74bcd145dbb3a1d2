using System;
using System.ComponentModel;
using System.Data.Common;
using System.Xml.Serialization;

using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	/// <summary>
	/// Journaux d'erreurs de WMPS
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsLog60Type : EntityType<WmpsLog60Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
			 new EntityAttribute<Int32>(0, "LogId", EntityAttributeProperties.NotNull, 4),
			 new EntityAttribute<Guid>(1, "OperationId", EntityAttributeProperties.NotNull, 16),
			 new EntityAttribute<DateTime>(2, "Date", EntityAttributeProperties.NotNull, 8),
			 new EntityAttribute<Int32>(3, "MessageTypeId", EntityAttributeProperties.NotNull, 4),
			 new EntityAttribute<String>(4, "Message", EntityAttributeProperties.None, 0),
			 new EntityAttribute<String>(5, "Source", EntityAttributeProperties.None, 0),
		};

		private WmpsLog60Type()
			: base ("WmpsLogs", "WmpsLog", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		
		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();
			
			public IEntityAttributeDefinition LogId { get { return WmpsLog60Type.AttributesDefinition[0]; } }
			public IEntityAttributeDefinition OperationId { get { return WmpsLog60Type.AttributesDefinition[1]; } }
			public IEntityAttributeDefinition Date { get { return WmpsLog60Type.AttributesDefinition[2]; } }
			public IEntityAttributeDefinition MessageTypeId { get { return WmpsLog60Type.AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Message { get { return WmpsLog60Type.AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Source { get { return WmpsLog60Type.AttributesDefinition[5]; } }
		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition	= new IEntityRelationship[0];

		public static readonly WmpsLog60Type Instance = new WmpsLog60Type();

		/// <summary>Noms des liaisons existantes pour l'entité WmpsLog</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		/// <summary>Noms des liaisons existantes pour l'entité WmpsLog</summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		} 
	}
}
