namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Xml.Serialization;
	
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members60Type : EntityType<Member60Entity>
	{
		#region Private Constructor
		
		private Members60Type()
			: base(
				"Members",
				"Member",
				AttributesDefinition,
				RelationshipsDefinition
			)
		{
		}
		#endregion
		#region Public attributes accessors...
		
		public AttributeNames Attributes
		{
			get
			{
				return AttributeNames.Instance;
			}
		}
		#endregion
		#region Public relationships accessors...
		
		public RelationshipNames Relationships
		{
			get
			{
				return RelationshipNames.Instance;
			}
		}
		#endregion
		
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>( 	0, "DocId", EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<long>( 	1, "RoleId", EntityAttributeProperties.Nullable, 8),
		};
		
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		#region Singleton Instance...
		
		/// <summary>Singleton Instance</summary>
		public static readonly Members60Type Instance = new Members60Type();
		#endregion
		#region Inner Class AttributeNames...
		
		public sealed class AttributeNames
		{
			/// <summary>Singleton Instance</summary>
			public static readonly AttributeNames Instance = new AttributeNames();
			
			public IEntityAttributeDefinition DocId
			{
				get { return Members60Type.AttributesDefinition[0]; }
			}
			
			public IEntityAttributeDefinition RoleId
			{
				get { return Members60Type.AttributesDefinition[1]; }
			}
		}
		#endregion
		#region Inner Class RelationshipNames...
		
		public sealed class RelationshipNames
		{
			/// <summary>Singleton Instance</summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();
			
		}
		#endregion
	}
}
