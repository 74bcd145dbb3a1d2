namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using Renvolia.Data.Entities;


	#region WmpsLog54Entity

	/// <summary>Log de 5.4</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsLog54Type : EntityType<WmpsLog54Entity>
	{
		private WmpsLog54Type() : base("WmpsLogs", "WmpsLog", AttributesDefinition, RelationshipsDefinition) { }

		/// <summary>Espace de nommage des attributs de ce type d'entité</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Espace de nommage des relations de ce type d'entité</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		/// <summary>Liste des attributs associés à ce type d'entité</summary>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<Int32>
			(
			index: 0,
			name: "LogId",
			properties: EntityAttributeProperties.NotNull,
			maxLength: 4
			),
			new EntityAttribute<Guid>
			(
			index: 1,
			name: "OperationId",
			properties: EntityAttributeProperties.NotNull,
			maxLength: 16
			),
			new EntityAttribute<DateTime>
			(
			index: 2,
			name: "Date",
			properties: EntityAttributeProperties.NotNull,
			maxLength: 8
			),
			new EntityAttribute<Int32>
			(
			index: 3,
			name: "MessageTypeId",
			properties: EntityAttributeProperties.NotNull,
			maxLength: 4
			),
			new EntityAttribute<String>
			(
			index: 4,
			name: "Message",
			properties: EntityAttributeProperties.None,
			maxLength: 0
			),
			new EntityAttribute<String>
			(
			index: 5,
			name: "Source",
			properties: EntityAttributeProperties.None,
			maxLength: 0
			)
		};

		/// <summary>Liste des relations associées à ce type d'entité</summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		
		};

		/// <summary>Singleton de ce type d'entité</summary>
		public static readonly WmpsLog54Type Instance = new WmpsLog54Type();

		/// <summary>Espace de nommage des attributs de WmpsLog54Entity</summary>
		public sealed class AttributeNames
		{
			public AttributeNames() { }

			public static readonly AttributeNames Instance = new AttributeNames();

			/// <summary>Retourne la définition pour "LogId"</summary>
			public IEntityAttributeDefinition LogId { get { return AttributesDefinition[0]; } }

			/// <summary>Retourne la définition pour "OperationId"</summary>
			public IEntityAttributeDefinition OperationId { get { return AttributesDefinition[1]; } }

			/// <summary>Retourne la définition pour "Date"</summary>
			public IEntityAttributeDefinition Date { get { return AttributesDefinition[2]; } }

			/// <summary>Retourne la définition pour "MessageTypeId"</summary>
			public IEntityAttributeDefinition MessageTypeId { get { return AttributesDefinition[3]; } }

			/// <summary>Retourne la définition pour "Message"</summary>
			public IEntityAttributeDefinition Message { get { return AttributesDefinition[4]; } }

			/// <summary>Retourne la définition pour "Source"</summary>
			public IEntityAttributeDefinition Source { get { return AttributesDefinition[5]; } }

		}

		/// <summary>Espace de nommage des relations de WmpsLog54Entity</summary>
		public sealed class RelationshipNames
		{
			public RelationshipNames() { }

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}


	}

	#endregion

}
