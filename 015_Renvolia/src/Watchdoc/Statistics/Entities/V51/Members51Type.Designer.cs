using System;
using Renvolia.Data.Entities;

using Renvolia.Diagnostics.Contracts;

using System.CodeDom.Compiler;

#pragma warning disable RS1024 // Symbols should be compared for equality

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>Type of entity 'Member'</summary>
	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members51Type : EntityType<Member51Entity>
	{
		/// <summary>Gets an object that represents the attributes of entity type 'Member'</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}
		/// <summary>Gets an object that represents the relationships of entity type 'Member</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}
		private Members51Type()
			: base("Members", "Member", AttributesDefinition, RelationshipsDefinition)
		{
		}
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "DocId", EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<long>(1, "RoleId", EntityAttributeProperties.PrimaryKey, 8)
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];
		/// <summary>Immutable instance of this type</summary>
		public static readonly Members51Type Instance = new Members51Type();

		/// <summary>Simulation d'une enum</summary>
		public sealed class AttributeNames
		{
			/// <summary>Gets the definition of attribute 'DocId'</summary>
			public IEntityAttributeDefinition DocId
			{
				get { return AttributesDefinition[0]; }
			}
			/// <summary>Gets the definition of attribute 'RoleId'</summary>
			public IEntityAttributeDefinition RoleId
			{
				get { return AttributesDefinition[1]; }
			}
			/// <summary>Default (immutable) instance</summary>
			public static readonly AttributeNames Instance = new AttributeNames();
		}
		/// <summary>Simulation d'une enum</summary>
		public sealed class RelationshipNames
		{
			/// <summary>Default (immutable) instance</summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}
}
