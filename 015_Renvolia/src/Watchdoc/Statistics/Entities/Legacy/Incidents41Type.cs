/*
 * Holds the metadata for the incident entity: one attribute definition per column, in column
 * order, plus an empty relationship list. Both arrays are handed to the EntityType base through
 * the single shared Instance. The table class in the same namespace maps attribute names to
 * columns by taking the index from Instance.GetAttributeIndex and reading its Columns array at
 * that position. The order here must therefore match that array and the read order in FromReader.
 * AttributeNames gives named access to the same definitions by fixed index.
 */
namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using Renvolia.Data.Entities;

	/// <summary>Metadata that describe the entities of type <see cref="Incident41Entity"/></summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Incidents41Type : EntityType<Incident41Entity>
	{
		/// <summary>
		/// Private so that Instance is the only object of this type; it passes the two static
		/// arrays declared below, which must already be initialized when Instance is constructed.
		/// </summary>
		private Incidents41Type()
			: base("Incidents", "Incident", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>
		/// Returns the shared AttributeNames singleton rather than building a new object on each
		/// call.
		/// </summary>
		public AttributeNames Attributes => AttributeNames.Instance;

		public RelationshipNames Relationships => RelationshipNames.Instance;

		/// <summary>
		/// The first argument of each entry matches its index in this array and in the table's
		/// Columns, e.g. Queue is 4 in both. The last argument matches the length the table uses
		/// for that column, e.g. 64 for Queue in AddValueAscii and 255 for Error, with Description
		/// at 0 where the table passes no length.
		/// </summary>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.PrimaryKey|EntityAttributeProperties.Identity|EntityAttributeProperties.Mandatory, 8),
			new EntityAttribute<int>(1, "Code", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<long?>(2, "DocId", EntityAttributeProperties.NullableInt64, 8),
			new EntityAttribute<DateTime>(3, "DateCreated", EntityAttributeProperties.Mandatory, 8),
			new EntityAttribute<string>(4, "Queue", EntityAttributeProperties.ComparisonCaseInsensitive, 64),
			new EntityAttribute<string>(5, "Error", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(6, "Description", EntityAttributeProperties.Nullable, 0),
			new EntityAttribute<bool>(7, "IsRefund", EntityAttributeProperties.Mandatory, 1),
			new EntityAttribute<bool>(8, "IsDeleted", EntityAttributeProperties.Mandatory, 1),
			new EntityAttribute<int>(9, "Type", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<string>(10, "User", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(11, "Title", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(12, "Station", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<int>(13, "CacheYear", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(14, "CacheMonth", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(15, "CacheDay", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(16, "CacheHour", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(17, "CacheDayOfWeek", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<int>(18, "CacheMinute", EntityAttributeProperties.Mandatory, 4),
			new EntityAttribute<string>(19, "QueueGroup", EntityAttributeProperties.ComparisonCaseInsensitive, 64),
			new EntityAttribute<string>(20, "QueueSite", EntityAttributeProperties.ComparisonCaseInsensitive, 64),
			new EntityAttribute<DateTime?>(21, "DateResolved", EntityAttributeProperties.NullableInt64, 8),
		};

		/// <summary>
		/// Empty because the incident entity declares no relationships, which is also why
		/// RelationshipNames has no members besides its Instance.
		/// </summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{

		};

		/// <summary>
		/// Named shortcuts into AttributesDefinition; each property returns the shared entry at a
		/// fixed index, so reordering that array without updating these indexes would map names to
		/// the wrong attributes.
		/// </summary>
		public sealed class AttributeNames
		{

			public IEntityAttributeDefinition Id => Incidents41Type.AttributesDefinition[0];

			public IEntityAttributeDefinition Code => Incidents41Type.AttributesDefinition[1];

			public IEntityAttributeDefinition DocId => Incidents41Type.AttributesDefinition[2];

			public IEntityAttributeDefinition DateCreated => Incidents41Type.AttributesDefinition[3];

			public IEntityAttributeDefinition Queue => Incidents41Type.AttributesDefinition[4];

			public IEntityAttributeDefinition Error => Incidents41Type.AttributesDefinition[5];

			public IEntityAttributeDefinition Description => Incidents41Type.AttributesDefinition[6];

			public IEntityAttributeDefinition IsRefund => Incidents41Type.AttributesDefinition[7];

			public IEntityAttributeDefinition IsDeleted => Incidents41Type.AttributesDefinition[8];

			public IEntityAttributeDefinition Type => Incidents41Type.AttributesDefinition[9];

			public IEntityAttributeDefinition User => Incidents41Type.AttributesDefinition[10];

			public IEntityAttributeDefinition Title => Incidents41Type.AttributesDefinition[11];

			public IEntityAttributeDefinition Station => Incidents41Type.AttributesDefinition[12];

			public IEntityAttributeDefinition CacheYear => Incidents41Type.AttributesDefinition[13];

			public IEntityAttributeDefinition CacheMonth => Incidents41Type.AttributesDefinition[14];

			public IEntityAttributeDefinition CacheDay => Incidents41Type.AttributesDefinition[15];

			public IEntityAttributeDefinition CacheHour => Incidents41Type.AttributesDefinition[16];

			public IEntityAttributeDefinition CacheDayOfWeek => Incidents41Type.AttributesDefinition[17];

			public IEntityAttributeDefinition CacheMinute => Incidents41Type.AttributesDefinition[18];

			public IEntityAttributeDefinition QueueGroup => Incidents41Type.AttributesDefinition[19];

			public IEntityAttributeDefinition QueueSite => Incidents41Type.AttributesDefinition[20];

			public IEntityAttributeDefinition DateResolved => Incidents41Type.AttributesDefinition[21];

			/// <summary>
			/// Each property reads AttributesDefinition at call time, so building this singleton
			/// does not depend on when that array is initialized.
			/// </summary>
			public static readonly AttributeNames Instance = new AttributeNames();

		}

		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();

		}

		/// <summary>
		/// Declared after AttributesDefinition and RelationshipsDefinition because static field
		/// initializers run in textual order; moved above them, the constructor would pass null
		/// arrays to the base.
		/// </summary>
		public static readonly Incidents41Type Instance = new Incidents41Type();
	}

}
