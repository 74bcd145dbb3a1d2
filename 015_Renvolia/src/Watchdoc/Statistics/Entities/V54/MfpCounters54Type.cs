#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using Renvolia.Data.Entities;
	using System.CodeDom.Compiler;

	#region Entity Type...

	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public sealed class MfpCounters54Type : EntityType<MfpCounter54Entity>
	{

		private MfpCounters54Type()
			: base("MfpCounters", "MfpCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public MfpCounters54Type.AttributeNames Attributes
		{
			get { return MfpCounters54Type.AttributeNames.Instance; }
		}


		public MfpCounters54Type.RelationshipNames Relationships
		{
			get { return MfpCounters54Type.RelationshipNames.Instance; }
		}


		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
			new EntityAttribute<string>(0, @"User", EntityAttributeProperties.PrimaryKey, 64),
			new EntityAttribute<string>(1, @"QueueId", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<long>(2, @"Cookie", EntityAttributeProperties.Mutable, 8),
			new EntityAttribute<DateTime>(3, @"LaskCheck", EntityAttributeProperties.Mutable, 8),
			new EntityAttribute<int>(4, @"Counter1", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(5, @"Counter2", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(6, @"Counter3", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(7, @"Counter4", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(8, @"Counter5", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(9, @"Counter6", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(10, @"Counter7", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(11, @"Counter8", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(12, @"Counter9", EntityAttributeProperties.Mutable, 4),
			new EntityAttribute<int>(13, @"CounterA", EntityAttributeProperties.Mutable, 4),
		};


		internal static readonly IEntityRelationship[] RelationshipsDefinition = [
		];


		#region Attributes...

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition User { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition QueueId { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition Cookie { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition LaskCheck { get { return AttributesDefinition[3]; } }

			public IEntityAttributeDefinition Counter1 { get { return AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Counter2 { get { return AttributesDefinition[5]; } }

			public IEntityAttributeDefinition Counter3 { get { return AttributesDefinition[6]; } }

			public IEntityAttributeDefinition Counter4 { get { return AttributesDefinition[7]; } }

			public IEntityAttributeDefinition Counter5 { get { return AttributesDefinition[8]; } }

			public IEntityAttributeDefinition Counter6 { get { return AttributesDefinition[9]; } }

			public IEntityAttributeDefinition Counter7 { get { return AttributesDefinition[10]; } }

			public IEntityAttributeDefinition Counter8 { get { return AttributesDefinition[11]; } }

			public IEntityAttributeDefinition Counter9 { get { return AttributesDefinition[12]; } }

			public IEntityAttributeDefinition CounterA { get { return AttributesDefinition[13]; } }

			public static readonly MfpCounters54Type.AttributeNames Instance = new MfpCounters54Type.AttributeNames();

		}

		#endregion

		#region Relationships...

		public sealed class RelationshipNames
		{
			public static readonly MfpCounters54Type.RelationshipNames Instance = new MfpCounters54Type.RelationshipNames();
		}

		#endregion

		public static readonly MfpCounters54Type Instance = new MfpCounters54Type();
	}

	#endregion
}

#pragma warning restore 1591
