namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.Data.Common;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	#region WmpsLog54Entity

	/// <summary>Log de 5.4</summary>
	[EntitySqlSchema("pnp_log", Version = 10, FieldPrefix = "log", SerializedSchema = "#logID|logOPERATIONID|@logDATE|#logMESSAGETYPEID|logMESSAGE|logSOURCE")]
	[Serializable, System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsLog54Table : EntityStore<WmpsLog54Entity>
	{
		/// <summary>Nom de la colonne 'logID' pour la propriète 'LogId'</summary>
		public const string ColumnNameForPropertyLogId = "logID";

		/// <summary>Nom de la colonne 'logOPERATIONID' pour la propriète 'OperationId'</summary>
		public const string ColumnNameForPropertyOperationId = "logOPERATIONID";

		/// <summary>Nom de la colonne 'logDATE' pour la propriète 'Date'</summary>
		public const string ColumnNameForPropertyDate = "logDATE";

		/// <summary>Nom de la colonne 'logMESSAGETYPEID' pour la propriète 'MessageTypeId'</summary>
		public const string ColumnNameForPropertyMessageTypeId = "logMESSAGETYPEID";

		/// <summary>Nom de la colonne 'logMESSAGE' pour la propriète 'Message'</summary>
		public const string ColumnNameForPropertyMessage = "logMESSAGE";

		/// <summary>Nom de la colonne 'logSOURCE' pour la propriète 'Source'</summary>
		public const string ColumnNameForPropertySource = "logSOURCE";

		/// <summary>Constructeur</summary>
		public WmpsLog54Table(EntitySqlRepository repository) : base(repository) { }

		/// <summary>Constructeur de copie</summary>
		internal WmpsLog54Table(WmpsLog54Table source, EntitySqlRepository repository) : base(source, repository) { }

		/// <summary>Retourne une requete d'insertion des données de cette entité</summary>
		/// <param name="proxy">Connection vers la base de donnée</param>
		/// <param name="entity">Instance à insérer</param>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsLog54Entity entity)
		{
			// Values are added by position, not by name. Their order must follow Columns: logID,
			// logOPERATIONID, logDATE, logMESSAGETYPEID, logMESSAGE, logSOURCE.
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			SqlInsertQuery query = proxy.CreateInsertQuery(this);

			// 6 is the number of columns in pnp_log.
			query.FieldsCountHint = 6;

			// mise à jour des champs
			query.AddValue(entity.LogId);
			query.AddValue(entity.OperationId);
			// DateTime.MinValue is stored as SQL NULL. FromReader maps NULL back to MinValue, so
			// the value survives a round trip.
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.MessageTypeId);
			query.AddValue(entity.Message);
			query.AddValue(entity.Source);

			return query;
		}

		/// <summary>Retourne une requete de supression des données de cette entité</summary>
		/// <param name="proxy">Connection vers la base de donnée</param>
		/// <param name="entity">Instance à supprimer</param>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsLog54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			SqlDeleteQuery query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyLogId, entity.LogId);

			return query;
		}

		/// <summary>Retourne une requete de mise à jour TOUS les champs des données de cette entité</summary>
		/// <param name="proxy">Connection vers la base de donnée</param>
		/// <param name="entity">Instance à mettre à jour</param>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsLog54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Retourne une requete de mise à jour des données la plus efficiente pour cette entité</summary>
		/// <param name="proxy">Connection vers la base de donnée</param>
		/// <param name="entity">Instance à mettre à jour</param>
		/// <param name="previousState">Version précédente de l'instance</param>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsLog54Entity entity, WmpsLog54Entity previousState)
		{
			// The modified-fields path requires a previous state, because a null here would
			// silently turn into a full update.
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsLog54Entity entity, WmpsLog54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			SqlUpdateQuery query = proxy.CreateUpdateQuery(this);

			// With no previous state every column is set. When nothing differs from the previous
			// state, no value is added and the method returns null, so callers must treat null as
			// nothing to update.
			bool full = before == null;

			query.ValuesCountHint = 6;

			// mise à jour des champs modifiés
			if (full || entity.LogId != before.LogId)
				query.AddSetValue(ColumnNameForPropertyLogId, entity.LogId);
			if (full || entity.OperationId != before.OperationId)
				query.AddSetValue(ColumnNameForPropertyOperationId, entity.OperationId);
			if (full || entity.Date != before.Date)
				query.AddSetValue(ColumnNameForPropertyDate, entity.Date);
			if (full || entity.MessageTypeId != before.MessageTypeId)
				query.AddSetValue(ColumnNameForPropertyMessageTypeId, entity.MessageTypeId);
			if (full || entity.Message != before.Message)
				query.AddSetValue(ColumnNameForPropertyMessage, entity.Message);
			if (full || entity.Source != before.Source)
				query.AddSetValue(ColumnNameForPropertySource, entity.Source);

			// ok?
			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyLogId, entity.LogId);

			return query;
		}

		/// <summary>Transforme une ligne de résultats en une instance de cette entité</summary>
		public override WmpsLog54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Transforme une ligne de résultat en une instance de cette entité</summary>
		public static WmpsLog54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			// Only the column count is checked. Columns are then read by position 0 to 5, so the
			// SELECT must list them in the order of Columns.
			if (reader.FieldCount != 6) throw new ArgumentException("Expecting 6 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a WmpsLog table, and that the Database version is correct", "reader");
			// id
			//	"logID"
			//	logs Id.
			WmpsLog54Entity lo = new WmpsLog54Entity();
			lo.LogId = SqlHelper.GetFieldInt(reader, 0, 0);
			// guid
			//	"logOPERATIONID"
			//	Identifiant d'une opération.
			lo.OperationId = SqlHelper.GetFieldGuid(reader, 1);
			// date
			//	"logDATE"
			//	Date du message.
			lo.Date = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue);
			// id
			//	"logMESSAGETYPEID"
			//	Type de message.
			lo.MessageTypeId = SqlHelper.GetFieldInt(reader, 3, 0);
			// text
			//	"logMESSAGE"
			//	Texte du message.
			lo.Message = SqlHelper.GetFieldString(reader, 4, null);
			// text
			//	"logSOURCE"
			//	Source de la log.
			lo.Source = SqlHelper.GetFieldString(reader, 5, null);

			return lo;
		}

		/// <summary>Liste des noms de colonnes des champs de cette table</summary>
		public static readonly string[] Columns = new string[] {"logID", "logOPERATIONID", "logDATE", "logMESSAGETYPEID", "logMESSAGE", "logSOURCE"};

		/// <summary>Retourne l'index d'un champ à partir de son nom, ou lève une exception s'il n'existe pas</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			// switch rapide sur le nom de champ
			switch (columnName)
			{
				// The case labels are the column constants, so a renamed constant updates this
				// lookup too.
				case ColumnNameForPropertyLogId: return 0; // "logID"
				case ColumnNameForPropertyOperationId: return 1; // "logOPERATIONID"
				case ColumnNameForPropertyDate: return 2; // "logDATE"
				case ColumnNameForPropertyMessageTypeId: return 3; // "logMESSAGETYPEID"
				case ColumnNameForPropertyMessage: return 4; // "logMESSAGE"
				case ColumnNameForPropertySource: return 5; // "logSOURCE"
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsLog", "columnName");
			}
		}

		/// <summary>Retourne le nom d'un champ à l'index spécifié</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Transforme le nom d'un attribut en colonne dans la base de donnée</summary>
		public static string MapToColumn(string attributeName)
		{
			// Relies on the attribute indices in WmpsLog54Type following the order of Columns. For
			// example, attribute LogId at index 0 maps to "logID".
			return Columns[WmpsLog54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Converti la liste des noms d'attributs en équivalents DBMS</summary>
		public static string[] MapToColumns(params  string[] attributeNames)
		{
			// Calling it with no arguments returns an empty array. A null array throws on reading
			// its Length.
			string[] columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[WmpsLog54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}

	#endregion

}
