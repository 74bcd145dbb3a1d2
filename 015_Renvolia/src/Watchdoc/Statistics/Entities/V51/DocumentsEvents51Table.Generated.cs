namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using System.Linq.Expressions;
	using System.CodeDom.Compiler;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	
	/// <summary>Table containing an instance of DocumentsEvents51Entity entities</summary>
	/// <remarks>This class can be used to access and/or manipulate instances of DocumentsEvents51Entity</remarks>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("documents_events", Version=10, FieldPrefix="docevt", SerializedSchema="#docID|#evtTYPE|@docevtTIMESTAMP|docevtFILTER|%docevtSAVINGS|#docevtMOVED|docevtOBJECTID|docevtORIGIN|#docevtFIELD|#docevtVALUE|#docevtPREVIOUS|#docevtFLAG|%docevtAMOUNT|docevtTEXT|docevtEXTRA")]
	public sealed class DocumentsEvents51Table : EntityStore<DocumentsEvents51Entity>
	{
		#region Constructors...

		/// <summary>Creates a table instance</summary>
		public DocumentsEvents51Table(EntitySqlRepository repository)
			: base(repository)
		{ //Note: we rely that repository is always not null !
		}

		internal DocumentsEvents51Table(DocumentsEvents51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}
		#endregion

		#region Schema...

		/// <summary>Array containing the names of the SQL columns</summary>
		public static readonly string[] Columns = new string[] {
			ColumnNameForPropertyDocumentID,
			ColumnNameForPropertyEvenType,
			ColumnNameForPropertyEventDate,
			ColumnNameForPropertyFilter,
			ColumnNameForPropertySavings,
			ColumnNameForPropertyMovedFlag,
			ColumnNameForPropertyWatchdocObjectID,
			ColumnNameForPropertyOrigin,
			ColumnNameForPropertyField,
			ColumnNameForPropertyValue,
			ColumnNameForPropertyPrevious,
			ColumnNameForPropertyFlag,
			ColumnNameForPropertyAmount,
			ColumnNameForPropertyText,
			ColumnNameForPropertyExtra,
		};

		/// <summary>Name of the "DocumentID" column (linked to the property <see cref="DocumentsEvents51Entity.DocumentID"/>)</summary>
		public const string ColumnNameForPropertyDocumentID = "docID";

		/// <summary>Name of the "EvenType" column (linked to the property <see cref="DocumentsEvents51Entity.EvenType"/>)</summary>
		public const string ColumnNameForPropertyEvenType = "evtTYPE";

		/// <summary>Name of the "EventDate" column (linked to the property <see cref="DocumentsEvents51Entity.EventDate"/>)</summary>
		public const string ColumnNameForPropertyEventDate = "docevtTIMESTAMP";

		/// <summary>Name of the "Filter" column (linked to the property <see cref="DocumentsEvents51Entity.Filter"/>)</summary>
		public const string ColumnNameForPropertyFilter = "docevtFILTER";

		/// <summary>Name of the "Savings" column (linked to the property <see cref="DocumentsEvents51Entity.Savings"/>)</summary>
		public const string ColumnNameForPropertySavings = "docevtSAVINGS";

		/// <summary>Name of the "MovedFlag" column (linked to the property <see cref="DocumentsEvents51Entity.MovedFlag"/>)</summary>
		public const string ColumnNameForPropertyMovedFlag = "docevtMOVED";

		/// <summary>Name of the "WatchdocObjectID" column (linked to the property <see cref="DocumentsEvents51Entity.WatchdocObjectID"/>)</summary>
		public const string ColumnNameForPropertyWatchdocObjectID = "docevtOBJECTID";

		/// <summary>Name of the "Origin" column (linked to the property <see cref="DocumentsEvents51Entity.Origin"/>)</summary>
		public const string ColumnNameForPropertyOrigin = "docevtORIGIN";

		/// <summary>Name of the "Field" column (linked to the property <see cref="DocumentsEvents51Entity.Field"/>)</summary>
		public const string ColumnNameForPropertyField = "docevtFIELD";

		/// <summary>Name of the "Value" column (linked to the property <see cref="DocumentsEvents51Entity.Value"/>)</summary>
		public const string ColumnNameForPropertyValue = "docevtVALUE";

		/// <summary>Name of the "Previous" column (linked to the property <see cref="DocumentsEvents51Entity.Previous"/>)</summary>
		public const string ColumnNameForPropertyPrevious = "docevtPREVIOUS";

		/// <summary>Name of the "Flag" column (linked to the property <see cref="DocumentsEvents51Entity.Flag"/>)</summary>
		public const string ColumnNameForPropertyFlag = "docevtFLAG";

		/// <summary>Name of the "Amount" column (linked to the property <see cref="DocumentsEvents51Entity.Amount"/>)</summary>
		public const string ColumnNameForPropertyAmount = "docevtAMOUNT";

		/// <summary>Name of the "Text" column (linked to the property <see cref="DocumentsEvents51Entity.Text"/>)</summary>
		public const string ColumnNameForPropertyText = "docevtTEXT";

		/// <summary>Name of the "Extra" column (linked to the property <see cref="DocumentsEvents51Entity.Extra"/>)</summary>
		public const string ColumnNameForPropertyExtra = "docevtEXTRA";


		#endregion

		#region Insert...

		/// <summary>Creates a command that will attach an unattached entity to its store (this will add it to the database)</summary>
		/// <param name="proxy">SQL proxy that will own the resulting query</param>
		/// <param name="entity">Entity that will be inserted</param>
		/// <returns>Query to execute to insert the entity in the database</returns>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, DocumentsEvents51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 15;
#pragma warning disable 618
			query.AddValue(entity.DocumentID); //DocumentID [docID]
			query.AddValue(entity.EvenType); //EvenType [evtTYPE]
			query.AddValueOrNULL(entity.EventDate, DateTime.MinValue); //EventDate [docevtTIMESTAMP]
			query.AddValue(entity.Filter, 64); //Filter [docevtFILTER]
			query.AddValue(entity.Savings); //Savings [docevtSAVINGS]
			query.AddValue(entity.MovedFlag); //MovedFlag [docevtMOVED]
			query.AddValue(entity.WatchdocObjectID, 255); //WatchdocObjectID [docevtOBJECTID]
			query.AddValue(entity.Origin, 255); //Origin [docevtORIGIN]
			query.AddValue(entity.Field); //Field [docevtFIELD]
			query.AddValue(entity.Value); //Value [docevtVALUE]
			query.AddValue(entity.Previous); //Previous [docevtPREVIOUS]
			query.AddValue(entity.Flag); //Flag [docevtFLAG]
			query.AddValue(entity.Amount); //Amount [docevtAMOUNT]
			query.AddValue(entity.Text, 255); //Text [docevtTEXT]
			query.AddValue(entity.Extra); //Extra [docevtEXTRA]
#pragma warning restore 618

			return query;
		}
		#endregion

		#region Delete...

		/// <summary>Creates a command that will detach an entity from its store (this will remove it from the database)</summary>
		/// <param name="proxy">SQL proxy that will own the resulting query</param>
		/// <param name="entity">Entity that will be deleted</param>
		/// <returns>Query to execute to delete the entity from the database</returns>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, DocumentsEvents51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			return proxy.CreateDeleteQuery(this);
		}
		#endregion

		#region Update...

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, DocumentsEvents51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, DocumentsEvents51Entity entity, DocumentsEvents51Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, DocumentsEvents51Entity entity, DocumentsEvents51Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);
			bool insert = (before == null);

			query.ValuesCountHint = 15;
#pragma warning disable 618
			if (insert || entity.DocumentID != before.DocumentID) query.AddSetValue(ColumnNameForPropertyDocumentID, entity.DocumentID);
			if (insert || entity.EvenType != before.EvenType) query.AddSetValue(ColumnNameForPropertyEvenType, entity.EvenType);
			if (insert || entity.EventDate != before.EventDate) query.AddSetValue(ColumnNameForPropertyEventDate, entity.EventDate);
			if (insert || entity.Filter != before.Filter) query.AddSetValue(ColumnNameForPropertyFilter, entity.Filter, 64);
			if (insert || entity.Savings != before.Savings) query.AddSetValue(ColumnNameForPropertySavings, entity.Savings);
			if (insert || entity.MovedFlag != before.MovedFlag) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (insert || entity.WatchdocObjectID != before.WatchdocObjectID) query.AddSetValue(ColumnNameForPropertyWatchdocObjectID, entity.WatchdocObjectID, 255);
			if (insert || entity.Origin != before.Origin) query.AddSetValue(ColumnNameForPropertyOrigin, entity.Origin, 255);
			if (insert || entity.Field != before.Field) query.AddSetValue(ColumnNameForPropertyField, entity.Field);
			if (insert || entity.Value != before.Value) query.AddSetValue(ColumnNameForPropertyValue, entity.Value);
			if (insert || entity.Previous != before.Previous) query.AddSetValue(ColumnNameForPropertyPrevious, entity.Previous);
			if (insert || entity.Flag != before.Flag) query.AddSetValue(ColumnNameForPropertyFlag, entity.Flag);
			if (insert || entity.Amount != before.Amount) query.AddSetValue(ColumnNameForPropertyAmount, entity.Amount);
			if (insert || entity.Text != before.Text) query.AddSetValue(ColumnNameForPropertyText, entity.Text, 255);
			if (insert || entity.Extra != before.Extra) query.AddSetValue(ColumnNameForPropertyExtra, entity.Extra);
#pragma warning restore 618

			if (!query.HasValues)
			{ //nothing changed, no query to execute
				return null;
			}

			return query;
		}
		#endregion

		#region Reader...

		/// <summary>Loads an instance of DocumentsEvents51Entity entity from a <see cref="DbDataReader">SQL result row</see></summary>
		/// <param name="reader">SQL reader that is positioned on the result row to deserialize</param>
		/// <returns>Instance of a DocumentsEvents51Entity entity created from the row</returns>
		/// <remarks>The DatabaseActivationStack method must be called with the current connection before calling this method!</remarks>
		public override DocumentsEvents51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Loads an instance of DocumentsEvents51Entity entity from a <see cref="DbDataReader">SQL result row</see></summary>
		/// <param name="reader">SQL reader that is positioned on the result row to deserialize</param>
		/// <returns>Instance of a DocumentsEvents51Entity entity created from the row</returns>
		public static DocumentsEvents51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 15) throw new ArgumentException("Expecting 15 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a DocumentsEvents table, and that the Database version is correct", "reader");

			var item = new DocumentsEvents51Entity();
#pragma warning disable 618
			item.DocumentID = SqlHelper.GetFieldLong(reader, 0, 0L);
			item.EvenType = SqlHelper.GetFieldInt(reader, 1, 0);
			item.EventDate = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue);
			item.Filter = SqlHelper.GetFieldString(reader, 3);
			item.Savings = SqlHelper.GetFieldFloatNullable(reader, 4);
			item.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 5);
			item.WatchdocObjectID = SqlHelper.GetFieldString(reader, 6);
			item.Origin = SqlHelper.GetFieldString(reader, 7);
			item.Field = SqlHelper.GetFieldIntNullable(reader, 8);
			item.Value = SqlHelper.GetFieldIntNullable(reader, 9);
			item.Previous = SqlHelper.GetFieldIntNullable(reader, 10);
			item.Flag = SqlHelper.GetFieldIntNullable(reader, 11);
			item.Amount = SqlHelper.GetFieldFloatNullable(reader, 12);
			item.Text = SqlHelper.GetFieldString(reader, 13);
			item.Extra = SqlHelper.GetFieldString(reader, 14);
#pragma warning restore 618

			return item;
		}
		#endregion

		#region Column <==> Properties mapping...

		/// <summary>Returns the position of the column matching a property name (case sensitive)</summary>
		/// <param name="columnName">Name of the column to look up</param>
		/// <returns>Position of the column in the table (0-based), or an exception if the name is not a know column</returns>
		/// <remarks>Throws an exception if the column is unknown</remarks>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch(columnName)
			{
				case ColumnNameForPropertyDocumentID: return 0; //DocumentID [docID]
				case ColumnNameForPropertyEvenType: return 1; //EvenType [evtTYPE]
				case ColumnNameForPropertyEventDate: return 2; //EventDate [docevtTIMESTAMP]
				case ColumnNameForPropertyFilter: return 3; //Filter [docevtFILTER]
				case ColumnNameForPropertySavings: return 4; //Savings [docevtSAVINGS]
				case ColumnNameForPropertyMovedFlag: return 5; //MovedFlag [docevtMOVED]
				case ColumnNameForPropertyWatchdocObjectID: return 6; //WatchdocObjectID [docevtOBJECTID]
				case ColumnNameForPropertyOrigin: return 7; //Origin [docevtORIGIN]
				case ColumnNameForPropertyField: return 8; //Field [docevtFIELD]
				case ColumnNameForPropertyValue: return 9; //Value [docevtVALUE]
				case ColumnNameForPropertyPrevious: return 10; //Previous [docevtPREVIOUS]
				case ColumnNameForPropertyFlag: return 11; //Flag [docevtFLAG]
				case ColumnNameForPropertyAmount: return 12; //Amount [docevtAMOUNT]
				case ColumnNameForPropertyText: return 13; //Text [docevtTEXT]
				case ColumnNameForPropertyExtra: return 14; //Extra [docevtEXTRA]
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity DocumentsEvents", "columnName");
		}

		/// <summary>Returns the name of the column for the desired property</summary>
		/// <param name="index">Index of the column to get</param>
		/// <returns>Name of a database column</returns>
		/// <remarks>Throws an exception if the index is wrong</remarks>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= DocumentsEvents51Table.Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return DocumentsEvents51Table.Columns[index];
		}

		/// <summary>Returns the name of the database column that match the desired entity attribute</summary>
		/// <param name="attributeName">Name of an attribute of the DocumentsEvents entity type</param>
		/// <returns>Name of a column</returns>
		/// <remarks>Throws an exception if the attribute name does not exist!</remarks>
		public static string MapToColumn(string attributeName)
		{
			return DocumentsEvents51Table.Columns[DocumentsEvents51Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns the names of the database columns that match the desired entity attributes</summary>
		/// <param name="attributeNames">Names of attributes of the DocumentsEvents entity type</param>
		/// <returns>Array of column names</returns>
		/// <remarks>Throws an exception if one of the attributenames does not exist!</remarks>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = DocumentsEvents51Table.Columns[DocumentsEvents51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion

	}
}
