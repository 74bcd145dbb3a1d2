namespace Renvolia.Watchdoc.Statistics.Entities.V54 {
	using Renvolia.Data.Entities;
	using System;
	using System.CodeDom.Compiler;

	/// <summary>Entité correspondant aux événements de documents (table existante)</summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class DocumentsEvents54Type : EntityType<DocumentsEvents54Entity> {

        internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
				new EntityAttribute<long>(0, "DocumentID", EntityAttributeProperties.Indexed, 8)
,				new EntityAttribute<int>(1, "EvenType", EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.DateTime>(2, "EventDate", EntityAttributeProperties.Indexed, 8)
,				new EntityAttribute<global::System.String>(3, "Filter", EntityAttributeProperties.Nullable, 64)
,				new EntityAttribute<System.Nullable<float>>(4, "Savings", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.Nullable<int>>(5, "MovedFlag", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<global::System.String>(6, "WatchdocObjectID", EntityAttributeProperties.Nullable, 255)
,				new EntityAttribute<global::System.String>(7, "Origin", EntityAttributeProperties.Nullable, 255)
,				new EntityAttribute<System.Nullable<int>>(8, "Field", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.Nullable<int>>(9, "Value", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.Nullable<int>>(10, "Previous", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.Nullable<int>>(11, "Flag", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<System.Nullable<float>>(12, "Amount", EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, 4)
,				new EntityAttribute<global::System.String>(13, "Text", EntityAttributeProperties.Nullable, 255)
,				new EntityAttribute<global::System.String>(14, "Extra", EntityAttributeProperties.Nullable, 0)
};
        internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] { 
            //empty
        };

        public static readonly DocumentsEvents54Type Instance = new DocumentsEvents54Type();

        private DocumentsEvents54Type() 
		: base("DocumentsEvents", "DocumentsEvents", AttributesDefinition, RelationshipsDefinition) {
        }

        public AttributeNames Attributes
        {
            get
            {
                return AttributeNames.Instance;
            }
        }

        public RelationshipNames Relationships
        {
            get
            {
                return RelationshipNames.Instance;
            }
        }

        public sealed class AttributeNames {
            public static readonly AttributeNames Instance = new AttributeNames();


			public global::Renvolia.Data.Entities.IEntityAttributeDefinition DocumentID
			{
				get { return AttributesDefinition[0]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition EvenType
			{
				get { return AttributesDefinition[1]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition EventDate
			{
				get { return AttributesDefinition[2]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Filter
			{
				get { return AttributesDefinition[3]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Savings
			{
				get { return AttributesDefinition[4]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition MovedFlag
			{
				get { return AttributesDefinition[5]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition WatchdocObjectID
			{
				get { return AttributesDefinition[6]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Origin
			{
				get { return AttributesDefinition[7]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Field
			{
				get { return AttributesDefinition[8]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Value
			{
				get { return AttributesDefinition[9]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Previous
			{
				get { return AttributesDefinition[10]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Flag
			{
				get { return AttributesDefinition[11]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Amount
			{
				get { return AttributesDefinition[12]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Text
			{
				get { return AttributesDefinition[13]; }
			}

			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Extra
			{
				get { return AttributesDefinition[14]; }
			}
        }

        public sealed class RelationshipNames {
            public static readonly RelationshipNames Instance = new RelationshipNames();

        }
    }
}
