namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Using Directives...

	using System;
	using System.CodeDom.Compiler;

	using Renvolia.Collections.Generic;
	using Renvolia.Data.Entities;

	#endregion

	/// <summary>Descriptor for the EntityType <see cref="Incident51Entity">Incident</see></summary>
	/// <remarks>
	/// <para><c>Incident</c> entity: no description</para>
	/// </remarks>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incidents51Type : Renvolia.Data.Entities.EntityType<Incident51Entity>
	{
		private Incidents51Type()
			: base("Incidents", "Incident", Incidents51Type.AttributesDefinition, Incidents51Type.RelationshipsDefinition)
		{ }

		#region Attributes Definition...

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public Renvolia.Data.Entities.IEntityAttributeDefinition Id { get { return Incidents51Type.AttributesDefinition[0]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Code { get { return Incidents51Type.AttributesDefinition[1]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition DocId { get { return Incidents51Type.AttributesDefinition[2]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition DateCreated { get { return Incidents51Type.AttributesDefinition[3]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Queue { get { return Incidents51Type.AttributesDefinition[4]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Error { get { return Incidents51Type.AttributesDefinition[5]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Description { get { return Incidents51Type.AttributesDefinition[6]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsRefund { get { return Incidents51Type.AttributesDefinition[7]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsDeleted { get { return Incidents51Type.AttributesDefinition[8]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Type { get { return Incidents51Type.AttributesDefinition[9]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition User { get { return Incidents51Type.AttributesDefinition[10]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Title { get { return Incidents51Type.AttributesDefinition[11]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Station { get { return Incidents51Type.AttributesDefinition[12]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheYear { get { return Incidents51Type.AttributesDefinition[13]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheMonth { get { return Incidents51Type.AttributesDefinition[14]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheDay { get { return Incidents51Type.AttributesDefinition[15]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheHour { get { return Incidents51Type.AttributesDefinition[16]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheDayOfWeek { get { return Incidents51Type.AttributesDefinition[17]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CacheMinute { get { return Incidents51Type.AttributesDefinition[18]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition QueueGroup { get { return Incidents51Type.AttributesDefinition[19]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition QueueSite { get { return Incidents51Type.AttributesDefinition[20]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition DateResolved { get { return Incidents51Type.AttributesDefinition[21]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition MovedFlag { get { return Incidents51Type.AttributesDefinition[22]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SourceId { get { return Incidents51Type.AttributesDefinition[23]; } }
		}

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new Renvolia.Data.Entities.EntityAttribute<System.Int64>(0, "Id", EntityAttributeProperties.Identity | EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(1, "Code", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.Int64>>(2, "DocId", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter | EntityAttributeProperties.Nullable, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime>(3, "DateCreated", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(4, "Queue", EntityAttributeProperties.Ascii | EntityAttributeProperties.Nullable, 64),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(5, "Error", EntityAttributeProperties.None, 255),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(6, "Description", EntityAttributeProperties.Nullable, 0),
			new Renvolia.Data.Entities.EntityAttribute<System.Boolean>(7, "IsRefund", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 1),
			new Renvolia.Data.Entities.EntityAttribute<System.Boolean>(8, "IsDeleted", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 1),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(9, "Type", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(10, "User", EntityAttributeProperties.Nullable, 255),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(11, "Title", EntityAttributeProperties.Nullable, 255),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(12, "Station", EntityAttributeProperties.Nullable, 128),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(13, "CacheYear", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(14, "CacheMonth", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(15, "CacheDay", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(16, "CacheHour", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(17, "CacheDayOfWeek", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32>(18, "CacheMinute", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(19, "QueueGroup", EntityAttributeProperties.Ascii | EntityAttributeProperties.Nullable, 64),
			new Renvolia.Data.Entities.EntityAttribute<System.String>(20, "QueueSite", EntityAttributeProperties.Ascii | EntityAttributeProperties.Nullable, 64),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.DateTime>>(21, "DateResolved", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter | EntityAttributeProperties.Nullable, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.Int32>>(22, "MovedFlag", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter | EntityAttributeProperties.Nullable, 4),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.Int64>>(23, "SourceId", EntityAttributeProperties.Getter | EntityAttributeProperties.Setter | EntityAttributeProperties.Nullable, 8)
		};

		#endregion

		#region Relationships Definition...

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		#endregion

		public static readonly Incidents51Type Instance = new Incidents51Type();
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
	}

}
