#pragma warning disable
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Renvolia;
using Renvolia.IO;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System.CodeDom.Compiler;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Roles54Type : EntityType<Role54Entity>
	{

		#region AttributesDefinition...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(/*index:*/ 0, /*name:*/ @"Id", /*properties:*/ EntityAttributeProperties.NotNull | EntityAttributeProperties.Unique, /*size:*/ 8 ),
			new EntityAttribute<string>(/*index:*/ 1, /*name:*/ @"Filter", /*properties:*/ EntityAttributeProperties.NotNull | EntityAttributeProperties.AsciiOnly, /*size:*/ 128 ),
			new EntityAttribute<string>(/*index:*/ 2, /*name:*/ @"Name", /*properties:*/ EntityAttributeProperties.None, /*size:*/ 128 ),
			new EntityAttribute<string>(/*index:*/ 3, /*name:*/ @"Description", /*properties:*/ EntityAttributeProperties.Nullable, /*size:*/ 255 ),
		};

		/// <summary>Strongly typed helper used to refer to each attribute of the entity</summary>
		public sealed class AttributeNames
		{

			public IEntityAttributeDefinition Id { get { return Roles54Type.AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Filter { get { return Roles54Type.AttributesDefinition[1]; } }
			public IEntityAttributeDefinition Name { get { return Roles54Type.AttributesDefinition[2]; } }
			public IEntityAttributeDefinition Description { get { return Roles54Type.AttributesDefinition[3]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		#endregion

		#region RelationshipsDefinition...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		/// <summary>Strongly typed helper used to refer to each relationship of the entity</summary>
		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		#endregion

		// Singleton

		/// <summary>Unique instance of the type info for Role</summary>
		public static readonly Roles54Type Instance = new Roles54Type();


		private Roles54Type()
			: base("Roles", "Role", AttributesDefinition, RelationshipsDefinition)
		{ 
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

	}

}
#pragma warning restore
