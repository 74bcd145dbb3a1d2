using System.CodeDom.Compiler;
using Renvolia.Data;
using Renvolia.Data.Entities;
// ReSharper disable CheckNamespace, RedundantNameQualifier, ConvertPropertyToAutoProperty
// ReSharper disable PartialMethodWithSinglePart
// ReSharper disable RedundantOverriddenMember
namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	/// <summary>Table in the Watchdoc v4.1 schema</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions41Type : EntityType<Transaction41Entity>
	{

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{

			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.IsPrimaryKey | EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<string>(1, "Domain", EntityAttributeProperties.Ascii, 64),

			new EntityAttribute<string>(2, "User", EntityAttributeProperties.None, 255),

			new EntityAttribute<string>(3, "From", EntityAttributeProperties.Ascii, 16),

			new EntityAttribute<string>(4, "CardId", EntityAttributeProperties.None, 255),

			new EntityAttribute<double>(5, "Cost", EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<double>(6, "Before", EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<double>(7, "After", EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<string>(8, "To", EntityAttributeProperties.Ascii, 64),

			new EntityAttribute<System.DateTime>(9, "Date", EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<int>(10, "Code", EntityAttributeProperties.IsValueType, 4),

			new EntityAttribute<string>(11, "Ip", EntityAttributeProperties.Ascii, 16),

			new EntityAttribute<string>(12, "Agent", EntityAttributeProperties.Ascii, 255),

			new EntityAttribute<System.Nullable<long>>(13, "Canceled", EntityAttributeProperties.AllowNull | EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<bool>(14, "IsBroken", EntityAttributeProperties.IsValueType, 1),

			new EntityAttribute<string>(15, "Error", EntityAttributeProperties.None, 255),

			new EntityAttribute<System.Nullable<long>>(16, "Linked", EntityAttributeProperties.AllowNull | EntityAttributeProperties.IsValueType, 8),

			new EntityAttribute<string>(17, "FullName", EntityAttributeProperties.None, 255)

		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		public static readonly Transactions41Type Instance = new Transactions41Type();

		private Transactions41Type()
			: base("Transactions", "Transaction", AttributesDefinition, RelationshipsDefinition)
		{
		}

		/// <summary>Container for attributes of Transaction</summary>
		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			/// <summary>Primary key (trID) [Long]</summary>
			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }

			/// <summary>(trDOMAIN) [String]</summary>
			public IEntityAttributeDefinition Domain { get { return AttributesDefinition[1]; } }

			/// <summary>(trUSER) [String]</summary>
			public IEntityAttributeDefinition User { get { return AttributesDefinition[2]; } }

			/// <summary>(trFROM) [String]</summary>
			public IEntityAttributeDefinition From { get { return AttributesDefinition[3]; } }

			/// <summary>(trCARDID) [String]</summary>
			public IEntityAttributeDefinition CardId { get { return AttributesDefinition[4]; } }

			/// <summary>(trCOST) [Double]</summary>
			public IEntityAttributeDefinition Cost { get { return AttributesDefinition[5]; } }

			/// <summary>(trBEFORE) [Double]</summary>
			public IEntityAttributeDefinition Before { get { return AttributesDefinition[6]; } }

			/// <summary>(trAFTER) [Double]</summary>
			public IEntityAttributeDefinition After { get { return AttributesDefinition[7]; } }

			/// <summary>(trTO) [String]</summary>
			public IEntityAttributeDefinition To { get { return AttributesDefinition[8]; } }

			/// <summary>(trDATE) [DateTime]</summary>
			public IEntityAttributeDefinition Date { get { return AttributesDefinition[9]; } }

			/// <summary>(trCODE) [Int]</summary>
			public IEntityAttributeDefinition Code { get { return AttributesDefinition[10]; } }

			/// <summary>(trIP) [String]</summary>
			public IEntityAttributeDefinition Ip { get { return AttributesDefinition[11]; } }

			/// <summary>(trAGENT) [String]</summary>
			public IEntityAttributeDefinition Agent { get { return AttributesDefinition[12]; } }

			/// <summary>(trCANCELED) [Long]</summary>
			public IEntityAttributeDefinition Canceled { get { return AttributesDefinition[13]; } }

			/// <summary>(trBROKEN) [Bool]</summary>
			public IEntityAttributeDefinition IsBroken { get { return AttributesDefinition[14]; } }

			/// <summary>(trERROR) [String]</summary>
			public IEntityAttributeDefinition Error { get { return AttributesDefinition[15]; } }

			/// <summary>(trLINKED) [Long]</summary>
			public IEntityAttributeDefinition Linked { get { return AttributesDefinition[16]; } }

			/// <summary>(trFULLNAME) [String]</summary>
			public IEntityAttributeDefinition FullName { get { return AttributesDefinition[17]; } }

		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Container for relationships of Transaction</summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();

		}

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
	}

}
