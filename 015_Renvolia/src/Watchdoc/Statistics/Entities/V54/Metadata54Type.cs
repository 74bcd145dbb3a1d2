namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Metadata54Type : EntityType<Metadata54Entity>
	{
		internal readonly static IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			/* [0] */ new EntityAttribute<string>(0, "Id", EntityAttributeProperties.PrimaryKey, 128),
			/* [1] */ new EntityAttribute<string>(1, "Value", EntityAttributeProperties.Mandatory, 255),
		};

		internal readonly static IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{ // No relationships
		};

		public static readonly Metadata54Type Instance = new Metadata54Type();

		private Metadata54Type()
			: base("Metadatas", "Metadata", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		#region Attributes & Relationships

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Value { get { return AttributesDefinition[1]; } }
		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		#endregion

	}
}
#pragma warning restore 1591
