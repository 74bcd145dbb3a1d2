namespace Renvolia.Watchdoc.Statistics.Entities.V54 {
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Entité correspondant aux événements de documents (table existante)</summary>
	/// <remarks>
	/// Correspond à la table 'documents_events'
	///</remarks>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("documents_events", Version = 10, FieldPrefix = "docevt", SerializedSchema = "#docID|#evtTYPE|@docevtTIMESTAMP|docevtFILTER|%docevtSAVINGS|#docevtMOVED|docevtOBJECTID|docevtORIGIN|#docevtFIELD|#docevtVALUE|#docevtPREVIOUS|#docevtFLAG|%docevtAMOUNT|docevtTEXT|docevtEXTRA")]
	public sealed class DocumentsEvents54Table : EntityStore<DocumentsEvents54Entity>
	{
		#region Constructors...

		public DocumentsEvents54Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal DocumentsEvents54Table(DocumentsEvents54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region Query Builders...

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, DocumentsEvents54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 15;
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

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, DocumentsEvents54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDocumentID, entity.DocumentID);
			query.AddWhereEQ(ColumnNameForPropertyEvenType, entity.EvenType);
			query.AddWhereEQ(ColumnNameForPropertyEventDate, entity.EventDate);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, DocumentsEvents54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, DocumentsEvents54Entity entity, DocumentsEvents54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, DocumentsEvents54Entity entity, DocumentsEvents54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool isCreationQuery = before == null;
			query.ValuesCountHint = 15;
			if (isCreationQuery || entity.DocumentID != before.DocumentID)
			{
				query.AddSetValue(ColumnNameForPropertyDocumentID, entity.DocumentID);
			}
			if (isCreationQuery || entity.EvenType != before.EvenType)
			{
				query.AddSetValue(ColumnNameForPropertyEvenType, entity.EvenType);
			}
			if (isCreationQuery || entity.EventDate != before.EventDate)
			{
				query.AddSetValue(ColumnNameForPropertyEventDate, entity.EventDate);
			}
			if (isCreationQuery || entity.Filter != before.Filter)
			{
				query.AddSetValue(ColumnNameForPropertyFilter, entity.Filter, 64);
			}
			if (isCreationQuery || entity.Savings != before.Savings)
			{
				query.AddSetValue(ColumnNameForPropertySavings, entity.Savings);
			}
			if (isCreationQuery || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (isCreationQuery || entity.WatchdocObjectID != before.WatchdocObjectID)
			{
				query.AddSetValue(ColumnNameForPropertyWatchdocObjectID, entity.WatchdocObjectID, 255);
			}
			if (isCreationQuery || entity.Origin != before.Origin)
			{
				query.AddSetValue(ColumnNameForPropertyOrigin, entity.Origin, 255);
			}
			if (isCreationQuery || entity.Field != before.Field)
			{
				query.AddSetValue(ColumnNameForPropertyField, entity.Field);
			}
			if (isCreationQuery || entity.Value != before.Value)
			{
				query.AddSetValue(ColumnNameForPropertyValue, entity.Value);
			}
			if (isCreationQuery || entity.Previous != before.Previous)
			{
				query.AddSetValue(ColumnNameForPropertyPrevious, entity.Previous);
			}
			if (isCreationQuery || entity.Flag != before.Flag)
			{
				query.AddSetValue(ColumnNameForPropertyFlag, entity.Flag);
			}
			if (isCreationQuery || entity.Amount != before.Amount)
			{
				query.AddSetValue(ColumnNameForPropertyAmount, entity.Amount);
			}
			if (isCreationQuery || entity.Text != before.Text)
			{
				query.AddSetValue(ColumnNameForPropertyText, entity.Text, 255);
			}
			if (isCreationQuery || entity.Extra != before.Extra)
			{
				query.AddSetValue(ColumnNameForPropertyExtra, entity.Extra);
			}
			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyDocumentID, entity.DocumentID);
			query.AddWhereEQ(ColumnNameForPropertyEvenType, entity.EvenType);
			query.AddWhereEQ(ColumnNameForPropertyEventDate, entity.EventDate);
			return query;
		}
		#endregion

		#region ORM methods...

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

		/// <summary>Returns the columns of this table</summary>
		public static readonly string[] Columns = new string[]
		{
"docID",
"evtTYPE",
"docevtTIMESTAMP",
"docevtFILTER",
"docevtSAVINGS",
"docevtMOVED",
"docevtOBJECTID",
"docevtORIGIN",
"docevtFIELD",
"docevtVALUE",
"docevtPREVIOUS",
"docevtFLAG",
"docevtAMOUNT",
"docevtTEXT",
"docevtEXTRA"
		};

		/// <inheritdoc />
		public override DocumentsEvents54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Transforme un DataReader en nouvelle entité</summary>
		public static DocumentsEvents54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 15) throw new ArgumentException("Expecting 15 fields (got " + reader.FieldCount + "). Check that you are reading from a DocumentsEvents table, and that the Database version is correct", nameof(reader));

			var obj = new DocumentsEvents54Entity
			{
DocumentID = SqlHelper.GetFieldLong(reader, 0, 0L), //"docID", long, NotNull
EvenType = SqlHelper.GetFieldInt(reader, 1, 0), //"evtTYPE", int, NotNull
EventDate = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue), //"docevtTIMESTAMP", System.DateTime, NotNull
Filter = SqlHelper.GetFieldString(reader, 3), //"docevtFILTER", string, MaxLength(64)
Savings = SqlHelper.GetFieldFloatNullable(reader, 4), //"docevtSAVINGS", float
MovedFlag = SqlHelper.GetFieldIntNullable(reader, 5), //"docevtMOVED", int
WatchdocObjectID = SqlHelper.GetFieldString(reader, 6), //"docevtOBJECTID", string, MaxLength(255)
Origin = SqlHelper.GetFieldString(reader, 7), //"docevtORIGIN", string, MaxLength(255)
Field = SqlHelper.GetFieldIntNullable(reader, 8), //"docevtFIELD", int
Value = SqlHelper.GetFieldIntNullable(reader, 9), //"docevtVALUE", int
Previous = SqlHelper.GetFieldIntNullable(reader, 10), //"docevtPREVIOUS", int
Flag = SqlHelper.GetFieldIntNullable(reader, 11), //"docevtFLAG", int
Amount = SqlHelper.GetFieldFloatNullable(reader, 12), //"docevtAMOUNT", float
Text = SqlHelper.GetFieldString(reader, 13), //"docevtTEXT", string, MaxLength(255)
Extra = SqlHelper.GetFieldString(reader, 14), //"docevtEXTRA", string, MaxLength(2147483647)
};

			return obj;
		}

		/// <summary>Returns the ordinal of the column in this table, or throws an exception if it does not exist</summary>
		/// <returns>Position de la colonne, de 0 à <see cref="Columns"/>.Length</returns>
		/// <exception cref="System.ArgumentException">Si le <paramref name="columnName"/> n'est pas le nom d'une colonne de l'entité <see cref="DocumentsEvents54Entity"/> (<see cref="T:DocumentsEvents"/>).</exception>
		/// <remarks>
		/// <para>Note: cela ne marchera que si le nom est en "dur" dans le code. Si le nom provient d'un calcul dynamique ou d'une conversion depuis un autre DBMS, il faudra construire un dictionnaire de conversion à la demande!</para>
		/// </remarks>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case "docID": return 0;
				case "evtTYPE": return 1;
				case "docevtTIMESTAMP": return 2;
				case "docevtFILTER": return 3;
				case "docevtSAVINGS": return 4;
				case "docevtMOVED": return 5;
				case "docevtOBJECTID": return 6;
				case "docevtORIGIN": return 7;
				case "docevtFIELD": return 8;
				case "docevtVALUE": return 9;
				case "docevtPREVIOUS": return 10;
				case "docevtFLAG": return 11;
				case "docevtAMOUNT": return 12;
				case "docevtTEXT": return 13;
				case "docevtEXTRA": return 14;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity DocumentsEvents", nameof(columnName));
			};
		}

		/// <summary>Obtient le nom de la colonne à un index donné</summary>
		/// <param name="index">Position de la colonne, de 0 à <see cref="Columns"/>.Length</param>
		/// <returns>Nom de la colonne (doit être encore être mis entre crochets par le SqlBuilder)</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si <paramref name="index"/> n'est pas un index valide</exception>
		public static string GetColumnName(int index)
		{
			if ((index < 0) || (index >= Columns.Length))
			{
				throw new ArgumentOutOfRangeException(nameof(index), (int)index, "Column index out of range");
			}
			return Columns[index];
		}

		/// <summary>Renvoie le nom du champs correspondant à un nom d'attribut</summary>
		/// <param name="attributeName">Nom d'un attribut (insensible à la case)</param>
		/// <returns>Nom du champs en base de donnée</returns>
		/// <exception cref="ArgumentException">Si le nom d'attribut est null ou ne correspond à aucun champs de cette table</exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[DocumentsEvents54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Renvoie le nom des champs correspondant à une liste de nom d'attributs</summary>
		/// <param name="attributeNames">Tableau de noms d'attributs (insensibles à la case)</param>
		/// <returns>Tableau des noms de champs en base de données</returns>
		/// <exception cref="ArgumentException">Si un des noms d'attribut est null ou ne correspond à aucun champs de cette table</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[DocumentsEvents54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

	}
}
