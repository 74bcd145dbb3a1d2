using System;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{

	/// <summary>Class representing the Incident model entity</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incidents60Type : EntityType<Incident60Entity>
	{
		/// <summary>Name for each of the properties of the Incident model entity</summary>
		public sealed class AttributeNames
		{

			/// <see cref="Incident60Entity.Id" />
			public IEntityAttributeDefinition Id { get { return Incidents60Type.AttributesDefinition[0]; } }

			/// <see cref="Incident60Entity.Code" />
			public IEntityAttributeDefinition Code { get { return Incidents60Type.AttributesDefinition[1]; } }

			/// <see cref="Incident60Entity.DocId" />
			public IEntityAttributeDefinition DocId { get { return Incidents60Type.AttributesDefinition[2]; } }

			/// <see cref="Incident60Entity.DateCreated" />
			public IEntityAttributeDefinition DateCreated { get { return Incidents60Type.AttributesDefinition[3]; } }

			/// <see cref="Incident60Entity.Queue" />
			public IEntityAttributeDefinition Queue { get { return Incidents60Type.AttributesDefinition[4]; } }

			/// <see cref="Incident60Entity.Error" />
			public IEntityAttributeDefinition Error { get { return Incidents60Type.AttributesDefinition[5]; } }

			/// <see cref="Incident60Entity.Description" />
			public IEntityAttributeDefinition Description { get { return Incidents60Type.AttributesDefinition[6]; } }

			/// <see cref="Incident60Entity.IsRefund" />
			public IEntityAttributeDefinition IsRefund { get { return Incidents60Type.AttributesDefinition[7]; } }

			/// <see cref="Incident60Entity.IsDeleted" />
			public IEntityAttributeDefinition IsDeleted { get { return Incidents60Type.AttributesDefinition[8]; } }

			/// <see cref="Incident60Entity.Type" />
			public IEntityAttributeDefinition Type { get { return Incidents60Type.AttributesDefinition[9]; } }

			/// <see cref="Incident60Entity.User" />
			public IEntityAttributeDefinition User { get { return Incidents60Type.AttributesDefinition[10]; } }

			/// <see cref="Incident60Entity.Title" />
			public IEntityAttributeDefinition Title { get { return Incidents60Type.AttributesDefinition[11]; } }

			/// <see cref="Incident60Entity.Station" />
			public IEntityAttributeDefinition Station { get { return Incidents60Type.AttributesDefinition[12]; } }

			/// <see cref="Incident60Entity.CacheYear" />
			public IEntityAttributeDefinition CacheYear { get { return Incidents60Type.AttributesDefinition[13]; } }

			/// <see cref="Incident60Entity.CacheMonth" />
			public IEntityAttributeDefinition CacheMonth { get { return Incidents60Type.AttributesDefinition[14]; } }

			/// <see cref="Incident60Entity.CacheDay" />
			public IEntityAttributeDefinition CacheDay { get { return Incidents60Type.AttributesDefinition[15]; } }

			/// <see cref="Incident60Entity.CacheHour" />
			public IEntityAttributeDefinition CacheHour { get { return Incidents60Type.AttributesDefinition[16]; } }

			/// <see cref="Incident60Entity.CacheDayOfWeek" />
			public IEntityAttributeDefinition CacheDayOfWeek { get { return Incidents60Type.AttributesDefinition[17]; } }

			/// <see cref="Incident60Entity.CacheMinute" />
			public IEntityAttributeDefinition CacheMinute { get { return Incidents60Type.AttributesDefinition[18]; } }

			/// <see cref="Incident60Entity.QueueGroup" />
			public IEntityAttributeDefinition QueueGroup { get { return Incidents60Type.AttributesDefinition[19]; } }

			/// <see cref="Incident60Entity.QueueSite" />
			public IEntityAttributeDefinition QueueSite { get { return Incidents60Type.AttributesDefinition[20]; } }

			/// <see cref="Incident60Entity.DateResolved" />
			public IEntityAttributeDefinition DateResolved { get { return Incidents60Type.AttributesDefinition[21]; } }

			/// <see cref="Incident60Entity.MovedFlag" />
			public IEntityAttributeDefinition MovedFlag { get { return Incidents60Type.AttributesDefinition[22]; } }

			/// <see cref="Incident60Entity.SourceId" />
			public IEntityAttributeDefinition SourceId { get { return Incidents60Type.AttributesDefinition[23]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		/// <summary>Name for each of the associations of the Incident model entity</summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		private Incidents60Type() : base(@"Incidents", @"Incident", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, @"Id", EntityAttributeProperties.Mandatory | EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<int>(1, @"Code", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<long?>(2, @"DocId", EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<DateTime>(3, @"DateCreated", EntityAttributeProperties.Mandatory, 8),
			new EntityAttribute<string>(4, @"Queue", EntityAttributeProperties.AnsiText | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<string>(5, @"Error", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(6, @"Description", EntityAttributeProperties.Nullable, 0),
			new EntityAttribute<bool>(7, @"IsRefund", EntityAttributeProperties.Mandatory, 1),
			new EntityAttribute<bool>(8, @"IsDeleted", EntityAttributeProperties.Mandatory, 1),
			new EntityAttribute<int>(9, @"Type", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<string>(10, @"User", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(11, @"Title", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(12, @"Station", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<int>(13, @"CacheYear", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(14, @"CacheMonth", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(15, @"CacheDay", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(16, @"CacheHour", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(17, @"CacheDayOfWeek", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(18, @"CacheMinute", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<string>(19, @"QueueGroup", EntityAttributeProperties.AnsiText | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<string>(20, @"QueueSite", EntityAttributeProperties.AnsiText | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<DateTime?>(21, @"DateResolved", EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<int?>(22, @"MovedFlag", EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<long?>(23, @"SourceId", EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, 8)
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		public static readonly Incidents60Type Instance = new Incidents60Type();
	}
}
