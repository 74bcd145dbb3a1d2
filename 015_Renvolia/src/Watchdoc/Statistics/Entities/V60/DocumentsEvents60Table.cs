namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.CodeDom.Compiler;
	using System.Data.SqlClient;
	using System.Data.Common;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;
	using Renvolia.Data;

	/// <summary>Store that contains instances of <see cref="T:Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity"/></summary>
	[EntitySqlSchema("documents_events", SerializedSchema = "#docID|#evtTYPE|@docevtTIMESTAMP|docevtFILTER|%docevtSAVINGS|#docevtMOVED|docevtOBJECTID|docevtORIGIN|#docevtFIELD|#docevtVALUE|#docevtPREVIOUS|#docevtFLAG|%docevtAMOUNT|docevtTEXT|docevtEXTRA", Version= 10, FieldPrefix= "docevt")]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable()]
	public sealed class DocumentsEvents60Table : EntityStore<DocumentsEvents60Entity>
	{

		public DocumentsEvents60Table(EntitySqlRepository repository) :base(repository)
		{ }

		internal DocumentsEvents60Table(DocumentsEvents60Table source, EntitySqlRepository repository) :base(source, repository)
		{}


		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, DocumentsEvents60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);

			query.FieldsCountHint = 15; //15 fields in the entity

			query.AddValue(entity.DocumentID);
			query.AddValue(entity.EvenType);
			query.AddValueOrNULL(entity.EventDate, DateTime.MinValue);
			query.AddValue(entity.Filter, 64);
			query.AddValue(entity.Savings);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.WatchdocObjectID, 255);
			query.AddValue(entity.Origin, 255);
			query.AddValue(entity.Field);
			query.AddValue(entity.Value);
			query.AddValue(entity.Previous);
			query.AddValue(entity.Flag);
			query.AddValue(entity.Amount);
			query.AddValue(entity.Text, 255);
			query.AddValue(entity.Extra);

			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, DocumentsEvents60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDocumentID, entity.DocumentID);
			query.AddWhereEQ(ColumnNameForPropertyEvenType, entity.EvenType);
			query.AddWhereEQ(ColumnNameForPropertyEventDate, entity.EventDate);

			return query;
		}

		/// <summary>Query that writes events one at a time, each replacing the rows of the same document, type and date</summary>
		public ReplaceQuery CreateReplaceQuery()
		{
			return new ReplaceQuery(this);
		}

		/// <summary>Deletes the rows of an event's document, type and date, then inserts the event, in the repository's current transaction</summary>
		public sealed class ReplaceQuery
		{
			private readonly DocumentsEvents60Table m_table;

			internal ReplaceQuery(DocumentsEvents60Table table)
			{
				m_table = table;
			}

			public void Execute(DocumentsEvents60Entity entity)
			{
				Contract.NotNull(entity, "entity");

				var delete = m_table.Proxy.CreateDeleteQuery(m_table);
				delete.AddWhereEQ(ColumnNameForPropertyDocumentID, entity.DocumentID);
				delete.AddWhereEQ(ColumnNameForPropertyEvenType, entity.EvenType);
				delete.AddWhereEQ(ColumnNameForPropertyEventDate, entity.EventDate);
				m_table.Repository.ExecuteNonQuery(delete, m_table.Repository.CurrentTransaction);
				m_table.Repository.ExecuteNonQuery(m_table.GetInsertQuery(m_table.Proxy, entity), m_table.Repository.CurrentTransaction);
			}
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, DocumentsEvents60Entity entity)
		{
			//no previous state, so that all fields are modified
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, DocumentsEvents60Entity entity, DocumentsEvents60Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, DocumentsEvents60Entity entity, DocumentsEvents60Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);

			bool full = before == null;
			query.ValuesCountHint = 15; //15 fields in the entity

			if (full || entity.DocumentID!= before.DocumentID)
				query.AddSetValue(ColumnNameForPropertyDocumentID, entity.DocumentID);
			if (full || entity.EvenType!= before.EvenType)
				query.AddSetValue(ColumnNameForPropertyEvenType, entity.EvenType);
			if (full || entity.EventDate!= before.EventDate)
				query.AddSetValue(ColumnNameForPropertyEventDate, entity.EventDate);
			if (full || entity.Filter!= before.Filter)
				query.AddSetValue(ColumnNameForPropertyFilter, entity.Filter, 64);
			if (full || entity.Savings!= before.Savings)
				query.AddSetValue(ColumnNameForPropertySavings, entity.Savings);
			if (full || entity.MovedFlag!= before.MovedFlag)
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (full || entity.WatchdocObjectID!= before.WatchdocObjectID)
				query.AddSetValue(ColumnNameForPropertyWatchdocObjectID, entity.WatchdocObjectID, 255);
			if (full || entity.Origin!= before.Origin)
				query.AddSetValue(ColumnNameForPropertyOrigin, entity.Origin, 255);
			if (full || entity.Field!= before.Field)
				query.AddSetValue(ColumnNameForPropertyField, entity.Field);
			if (full || entity.Value!= before.Value)
				query.AddSetValue(ColumnNameForPropertyValue, entity.Value);
			if (full || entity.Previous!= before.Previous)
				query.AddSetValue(ColumnNameForPropertyPrevious, entity.Previous);
			if (full || entity.Flag!= before.Flag)
				query.AddSetValue(ColumnNameForPropertyFlag, entity.Flag);
			if (full || entity.Amount!= before.Amount)
				query.AddSetValue(ColumnNameForPropertyAmount, entity.Amount);
			if (full || entity.Text!= before.Text)
				query.AddSetValue(ColumnNameForPropertyText, entity.Text, 255);
			if (full || entity.Extra!= before.Extra)
				query.AddSetValue(ColumnNameForPropertyExtra, entity.Extra);


			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyDocumentID, entity.DocumentID);
			query.AddWhereEQ(ColumnNameForPropertyEvenType, entity.EvenType);
			query.AddWhereEQ(ColumnNameForPropertyEventDate, entity.EventDate);
			return query;

		}
			
		public override Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			//ensure reader has correct metadata
			if (reader.FieldCount != 15) throw new ArgumentException("Expecting 15 fields (got " + reader.FieldCount + "). Check that you are reading from a DocumentsEvents table, and that the Database version is correct", "reader");
 
			var item = new Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity();

			item.DocumentID = SqlHelper.GetFieldLong(reader, 0, 0);
			item.EvenType = SqlHelper.GetFieldInt(reader, 1, 0);
			item.EventDate = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue);
			item.Filter= SqlHelper.GetFieldString(reader, 3, null);
			item.Savings = SqlHelper.GetFieldFloatNullable(reader, 4, null);
			item.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 5, null);
			item.WatchdocObjectID = SqlHelper.GetFieldString(reader, 6, null);
			item.Origin = SqlHelper.GetFieldString(reader, 7, null);
			item.Field = SqlHelper.GetFieldIntNullable(reader, 8, null);
			item.Value = SqlHelper.GetFieldIntNullable(reader, 9, null);
			item.Previous = SqlHelper.GetFieldIntNullable(reader, 10, null);
			item.Flag = SqlHelper.GetFieldIntNullable(reader, 11, null);
			item.Amount = SqlHelper.GetFieldFloatNullable(reader, 12, null);
			item.Text= SqlHelper.GetFieldString(reader, 13, null);
			item.Extra= SqlHelper.GetFieldString(reader, 14, null);

			return item;
		}

		public const string ColumnNameForPropertyDocumentID = "docID";
		public const string ColumnNameForPropertyEvenType = "evtTYPE";
		public const string ColumnNameForPropertyEventDate = "docevtTIMESTAMP";
		public const string ColumnNameForPropertyFilter = "docevtFILTER";
		public const string ColumnNameForPropertySavings = "docevtSAVINGS";
		public const string ColumnNameForPropertyMovedFlag = "docevtMOVED";
		public const string ColumnNameForPropertyWatchdocObjectID = "docevtOBJECTID";
		public const string ColumnNameForPropertyOrigin = "docevtORIGIN";
		public const string ColumnNameForPropertyField = "docevtFIELD";
		public const string ColumnNameForPropertyValue = "docevtVALUE";
		public const string ColumnNameForPropertyPrevious = "docevtPREVIOUS";
		public const string ColumnNameForPropertyFlag = "docevtFLAG";
		public const string ColumnNameForPropertyAmount = "docevtAMOUNT";
		public const string ColumnNameForPropertyText = "docevtTEXT";
		public const string ColumnNameForPropertyExtra = "docevtEXTRA";


		///<summary>Columns of the <see cref="T:Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity"/> store.</summary>
		///<remarks>These columns are exposed so that you do not have to create instances of the entity itself to read its schema</remarks>
		public static readonly string[] Columns = new string[] { "docID", "evtTYPE", "docevtTIMESTAMP", "docevtFILTER", "docevtSAVINGS", "docevtMOVED", "docevtOBJECTID", "docevtORIGIN", "docevtFIELD", "docevtVALUE", "docevtPREVIOUS", "docevtFLAG", "docevtAMOUNT", "docevtTEXT", "docevtEXTRA" };

		/// <summary>Return the index of the column named <paramref name="columnName"/></summary>
		/// <param name="columnName">Name of the column to search</param>
		/// <returns>Index of the corresponding field or property of the entity</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch (columnName) {  
				case ColumnNameForPropertyDocumentID: return 0;
				case ColumnNameForPropertyEvenType: return 1;
				case ColumnNameForPropertyEventDate: return 2;
				case ColumnNameForPropertyFilter: return 3;
				case ColumnNameForPropertySavings: return 4;
				case ColumnNameForPropertyMovedFlag: return 5;
				case ColumnNameForPropertyWatchdocObjectID: return 6;
				case ColumnNameForPropertyOrigin: return 7;
				case ColumnNameForPropertyField: return 8;
				case ColumnNameForPropertyValue: return 9;
				case ColumnNameForPropertyPrevious: return 10;
				case ColumnNameForPropertyFlag: return 11;
				case ColumnNameForPropertyAmount: return 12;
				case ColumnNameForPropertyText: return 13;
				case ColumnNameForPropertyExtra: return 14;

				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity DocumentsEvents", "columnName");
			}
		}

		/// <summary>Return the name of the column that is mapped to the property or field indexed by <paramref name="index"/></summary>
		/// <param name="index">Index of the field to search</param>
		/// <returns>Name of the attribute of the corresponding field or property of the entity</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index>= Columns.Length)
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}
		///<summary>Return the name of the table's column that correspond to the specified attribute name</summary>
		/// <param name="attributeName">Name of the entity's attribute (ex: <c>Customer.Id</c>)</param>
		/// <returns>Name of the SQL column that stores this attribute (ex: <c><![CDATA[[CUST_Id]]></c>)</returns>
		/// <exception cref="System.ArgumentException">If the attribute does not exist</exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[DocumentsEvents60Type.Instance.GetAttributeIndex(attributeName)];
		}
		
		///<summary>Return the name of the tables' column that correspond to the specified attribute names</summary>
		/// <param name="attributeNames">Name of the entity's attributes (ex: <c>Customer.Id</c>)</param>
		/// <returns>Name of the SQL columns that stores these attributes (ex: <c><![CDATA[[CUST_Id]]></c>)</returns>
		/// <exception cref="System.ArgumentException">If at least one attribute does not exist</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var array = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				array[i] = Columns[DocumentsEvents60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return array;
		}
	}

	/// <summary>Type description for entities of type <see cref="T:Renvolia.Watchdoc.Statistics.Entities.V60.DocumentsEvents60Entity"/></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentsEvents60Type : EntityType<DocumentsEvents60Entity>
	{

		private DocumentsEvents60Type()
            : base("DocumentsEvents", "DocumentsEvents", AttributesDefinition, RelationshipsDefinition)
		{
		}


		/// <summary>Attributes that are supported by instances of <see cref="DocumentsEvents60Entity"/></summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Relationships that are supported by instances of <see cref="DocumentsEvents60Entity"/></summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }


		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "DocumentID", EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<int>(1, "EvenType", EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<DateTime>(2, "EventDate", EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<string>(3, "Filter", EntityAttributeProperties.None, maxLength: 64),
			new EntityAttribute<float?>(4, "Savings", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<int?>(5, "MovedFlag", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<string>(6, "WatchdocObjectID", EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<string>(7, "Origin", EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<int?>(8, "Field", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<int?>(9, "Value", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<int?>(10, "Previous", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<int?>(11, "Flag", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<float?>(12, "Amount", EntityAttributeProperties.AcceptNull, maxLength: 4),
			new EntityAttribute<string>(13, "Text", EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<string>(14, "Extra", EntityAttributeProperties.None, maxLength: 0),
		};


		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};


		/// <summary>Static instance of the type description for entities of type <see cref="DocumentsEvents60Entity"/></summary>
		public static readonly DocumentsEvents60Type Instance = new DocumentsEvents60Type();


		/// <summary>Metadata about the attributes (columns) of entities of type <see cref="DocumentsEvents60Entity"/></summary>
		public sealed class AttributeNames
		{

			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition DocumentID { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition EvenType { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition EventDate { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition Filter { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Savings { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition WatchdocObjectID { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition Origin { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition Field { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Value { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition Previous { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition Flag { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Amount { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Text { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition Extra { get { return AttributesDefinition[14]; } }

		}

		/// <summary>Metadata about the relationships of entities of type <see cref="DocumentsEvents60Entity"/></summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

	}

}
