#pragma warning disable 618, 1591

using System;
using System.CodeDom.Compiler;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Entité [Transactions] -------------------------------------------------------

	/// <summary>Entity <see cref="Transaction51Entity"/></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions51Type : EntityType<Transaction51Entity>
	{

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[20]
		{
			/* 0 */ new EntityAttribute<Int64>(0, "Id", EntityAttributeProperties.NotNull | EntityAttributeProperties.PrimaryKey, 8),
			/* 1 */ new EntityAttribute<String>(1, "Domain", EntityAttributeProperties.Ascii, 64),
			/* 2 */ new EntityAttribute<String>(2, "User", EntityAttributeProperties.None, 255),
			/* 3 */ new EntityAttribute<String>(3, "From", EntityAttributeProperties.Ascii, 16),
			/* 4 */ new EntityAttribute<String>(4, "CardId", EntityAttributeProperties.None, 255),
			/* 5 */ new EntityAttribute<Double>(5, "Cost", EntityAttributeProperties.NotNull, 8),
			/* 6 */ new EntityAttribute<Double>(6, "Before", EntityAttributeProperties.NotNull, 8),
			/* 7 */ new EntityAttribute<Double>(7, "After", EntityAttributeProperties.NotNull, 8),
			/* 8 */ new EntityAttribute<String>(8, "To", EntityAttributeProperties.Ascii, 64),
			/* 9 */ new EntityAttribute<DateTime>(9, "Date", EntityAttributeProperties.NotNull, 8),
			/* 10 */ new EntityAttribute<Int32>(10, "Code", EntityAttributeProperties.NotNull, 4),
			/* 11 */ new EntityAttribute<String>(11, "Ip", EntityAttributeProperties.Ascii, 16),
			/* 12 */ new EntityAttribute<String>(12, "Agent", EntityAttributeProperties.Ascii, 255),
			/* 13 */ new EntityAttribute<Int64?>(13, "Canceled", EntityAttributeProperties.NotNull | EntityAttributeProperties.Indexed, 8),
			/* 14 */ new EntityAttribute<Boolean>(14, "IsBroken", EntityAttributeProperties.NotNull, 1),
			/* 15 */ new EntityAttribute<String>(15, "Error", EntityAttributeProperties.None, 255),
			/* 16 */ new EntityAttribute<Int64?>(16, "Linked", EntityAttributeProperties.NotNull | EntityAttributeProperties.Indexed, 8),
			/* 17 */ new EntityAttribute<String>(17, "FullName", EntityAttributeProperties.None, 255),
			/* 18 */ new EntityAttribute<Int32?>(18, "MovedFlag", EntityAttributeProperties.NotNull | EntityAttributeProperties.Indexed, 4),
			/* 19 */ new EntityAttribute<Int64?>(19, "SourceId", EntityAttributeProperties.NotNull | EntityAttributeProperties.Indexed, 8),
		};

		/// <summary>Index of each attribute in <see cref="AttributesDefinition"/></summary>
		public enum Index
		{
			Id, Domain, User, From, CardId, Cost, Before, After, To, Date, Code, Ip, Agent, Canceled, IsBroken, Error, Linked, FullName, MovedFlag, SourceId
		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		/// <summary>Singleton du type <see cref="Transactions51Type"/></summary>
		public static readonly Transactions51Type Instance = new Transactions51Type();

		private Transactions51Type()
			: base("Transactions", "Transaction", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>Provides access to all the attributes</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Provides access to all the relationships</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		/// <summary>Namespace that contains the names of the attributes</summary>
		public sealed class AttributeNames
		{

			/// <summary>Singleton <see cref="AttributeNames"/></summary>
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition Domain { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition User { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition From { get { return AttributesDefinition[3]; } }

			public IEntityAttributeDefinition CardId { get { return AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Cost { get { return AttributesDefinition[5]; } }

			public IEntityAttributeDefinition Before { get { return AttributesDefinition[6]; } }

			public IEntityAttributeDefinition After { get { return AttributesDefinition[7]; } }

			public IEntityAttributeDefinition To { get { return AttributesDefinition[8]; } }

			public IEntityAttributeDefinition Date { get { return AttributesDefinition[9]; } }

			public IEntityAttributeDefinition Code { get { return AttributesDefinition[10]; } }

			public IEntityAttributeDefinition Ip { get { return AttributesDefinition[11]; } }

			public IEntityAttributeDefinition Agent { get { return AttributesDefinition[12]; } }

			public IEntityAttributeDefinition Canceled { get { return AttributesDefinition[13]; } }

			public IEntityAttributeDefinition IsBroken { get { return AttributesDefinition[14]; } }

			public IEntityAttributeDefinition Error { get { return AttributesDefinition[15]; } }

			public IEntityAttributeDefinition Linked { get { return AttributesDefinition[16]; } }

			public IEntityAttributeDefinition FullName { get { return AttributesDefinition[17]; } }

			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[18]; } }

			public IEntityAttributeDefinition SourceId { get { return AttributesDefinition[19]; } }

		}

		/// <summary>Namespace that contains the names of the relationships</summary>
		public sealed class RelationshipNames
		{

			/// <summary>Singleton <see cref="RelationshipNames"/></summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}

	}

	#endregion

}
