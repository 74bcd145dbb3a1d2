namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.Diagnostics;
	using System.Linq.Expressions;
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Describes the DocumentsEvents entity type</summary>
	/// <remarks>This class describes the properties and attributes of DocumentsEvents, and provides link information between the raw data and their usage as strongly-typed .NET types</remarks> 
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentsEvents51Type : EntityType<DocumentsEvents51Entity>
	{

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
#pragma warning disable 618
			new EntityAttribute<System.Int64>(index: 0, name: "DocumentID", properties: EntityAttributeProperties.Mutable, maxLength: 8),
			new EntityAttribute<System.Int32>(index: 1, name: "EvenType", properties: EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.DateTime>(index: 2, name: "EventDate", properties: EntityAttributeProperties.Mutable, maxLength: 8),
			new EntityAttribute<System.String>(index: 3, name: "Filter", properties: EntityAttributeProperties.Nullable, maxLength: 64),
			new EntityAttribute<System.Single?>(index: 4, name: "Savings", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.Int32?>(index: 5, name: "MovedFlag", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.String>(index: 6, name: "WatchdocObjectID", properties: EntityAttributeProperties.Nullable, maxLength: 255),
			new EntityAttribute<System.String>(index: 7, name: "Origin", properties: EntityAttributeProperties.Nullable, maxLength: 255),
			new EntityAttribute<System.Int32?>(index: 8, name: "Field", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.Int32?>(index: 9, name: "Value", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.Int32?>(index: 10, name: "Previous", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.Int32?>(index: 11, name: "Flag", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.Single?>(index: 12, name: "Amount", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Mutable, maxLength: 4),
			new EntityAttribute<System.String>(index: 13, name: "Text", properties: EntityAttributeProperties.Nullable, maxLength: 255),
			new EntityAttribute<System.String>(index: 14, name: "Extra", properties: EntityAttributeProperties.Nullable, maxLength: 0),
#pragma warning restore 618
		};

		#region Public accessors >> This makes dealing with dynamic columns easier

		/// <summary>Grants access to the list of attributes of the DocumentsEvents entity type</summary>
		public AttributeNames Attributes
		{
			[DebuggerNonUserCode]
			get { return AttributeNames.Instance; }
		}
		#endregion

		/// <summary>Holds the list of attributes for the DocumentsEvents type</summary>
		public sealed class AttributeNames
		{
			/// <summary>DocumentID [docID] INT64 NOT NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition DocumentID { get { return DocumentsEvents51Type.AttributesDefinition[0]; } }
			/// <summary>EvenType [evtTYPE] INT32 NOT NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition EvenType { get { return DocumentsEvents51Type.AttributesDefinition[1]; } }
			/// <summary>EventDate [docevtTIMESTAMP] DATE NOT NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition EventDate { get { return DocumentsEvents51Type.AttributesDefinition[2]; } }
			/// <summary>Filter [docevtFILTER] STRING(64) NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Filter { get { return DocumentsEvents51Type.AttributesDefinition[3]; } }
			/// <summary>Savings [docevtSAVINGS] SINGLE NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Savings { get { return DocumentsEvents51Type.AttributesDefinition[4]; } }
			/// <summary>MovedFlag [docevtMOVED] INT32 NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition MovedFlag { get { return DocumentsEvents51Type.AttributesDefinition[5]; } }
			/// <summary>WatchdocObjectID [docevtOBJECTID] STRING(255) NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition WatchdocObjectID { get { return DocumentsEvents51Type.AttributesDefinition[6]; } }
			/// <summary>Origin [docevtORIGIN] STRING(255) NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Origin { get { return DocumentsEvents51Type.AttributesDefinition[7]; } }
			/// <summary>Field [docevtFIELD] INT32 NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Field { get { return DocumentsEvents51Type.AttributesDefinition[8]; } }
			/// <summary>Value [docevtVALUE] INT32 NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Value { get { return DocumentsEvents51Type.AttributesDefinition[9]; } }
			/// <summary>Previous [docevtPREVIOUS] INT32 NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Previous { get { return DocumentsEvents51Type.AttributesDefinition[10]; } }
			/// <summary>Flag [docevtFLAG] INT32 NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Flag { get { return DocumentsEvents51Type.AttributesDefinition[11]; } }
			/// <summary>Amount [docevtAMOUNT] SINGLE NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Amount { get { return DocumentsEvents51Type.AttributesDefinition[12]; } }
			/// <summary>Text [docevtTEXT] STRING(255) NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Text { get { return DocumentsEvents51Type.AttributesDefinition[13]; } }
			/// <summary>Extra [docevtEXTRA] STRING_UNLIMITED NULL</summary>
			[DebuggerNonUserCode]
			public IEntityAttributeDefinition Extra { get { return DocumentsEvents51Type.AttributesDefinition[14]; } }

			/// <summary>Static instance that can be used to access the attributes if the DocumentsEvents table</summary>
			public static readonly AttributeNames Instance = new AttributeNames();

		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{

		};

		#region Public accessors >> This makes dealing with dynamic data easier

		/// <summary>Grants access to the list of relationships of the DocumentsEvents type</summary>
		public RelationshipNames Relationships
		{
			[DebuggerNonUserCode]
			get { return RelationshipNames.Instance; }
		}
		#endregion
		/// <summary>Holds the list of relationships for the DocumentsEvents entity type</summary>
		public sealed class RelationshipNames
		{

			/// <summary>Static instance that can be used to access the relationships of the DocumentsEvents table</summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		/// <summary>Static instance of this type</summary>
		public static readonly DocumentsEvents51Type Instance = new DocumentsEvents51Type();

		private DocumentsEvents51Type()
			: base(collectionName: "DocumentsEvents", entityName: "DocumentsEvents", attributes: AttributesDefinition, relationships: RelationshipsDefinition)
		{
		}
	}
}
