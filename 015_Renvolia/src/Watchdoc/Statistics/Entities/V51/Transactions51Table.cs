using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data.Common;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>Entity Transaction</summary>
	[EntitySqlSchema("transactions", Version = 10, FieldPrefix = "tr", SerializedSchema = "#trID!|trDOMAIN|trUSER|trFROM|trCARDID|%trCOST|%trBEFORE|%trAFTER|trTO|@trDATE|#trCODE|trIP|trAGENT|#trCANCELED|?trBROKEN|trERROR|#trLINKED|trFULLNAME|#trMOVED|#trSOURCEID")]
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions51Table : IdentityBasedEntityStore<Transaction51Entity>
	{

		#region Fields...

		/// <summary>Nom de la colonne 'Id'</summary>
		public const string ColumnNameForPropertyId = "trID";

		/// <summary>Nom de la colonne 'Domain'</summary>
		public const string ColumnNameForPropertyDomain = "trDOMAIN";

		/// <summary>Nom de la colonne 'User'</summary>
		public const string ColumnNameForPropertyUser = "trUSER";

		/// <summary>Nom de la colonne 'From'</summary>
		public const string ColumnNameForPropertyFrom = "trFROM";

		/// <summary>Nom de la colonne 'CardId'</summary>
		public const string ColumnNameForPropertyCardId = "trCARDID";

		/// <summary>Nom de la colonne 'Cost'</summary>
		public const string ColumnNameForPropertyCost = "trCOST";

		/// <summary>Nom de la colonne 'Before'</summary>
		public const string ColumnNameForPropertyBefore = "trBEFORE";

		/// <summary>Nom de la colonne 'After'</summary>
		public const string ColumnNameForPropertyAfter = "trAFTER";

		/// <summary>Nom de la colonne 'To'</summary>
		public const string ColumnNameForPropertyTo = "trTO";

		/// <summary>Nom de la colonne 'Date'</summary>
		public const string ColumnNameForPropertyDate = "trDATE";

		/// <summary>Nom de la colonne 'Code'</summary>
		public const string ColumnNameForPropertyCode = "trCODE";

		/// <summary>Nom de la colonne 'Ip'</summary>
		public const string ColumnNameForPropertyIp = "trIP";

		/// <summary>Nom de la colonne 'Agent'</summary>
		public const string ColumnNameForPropertyAgent = "trAGENT";

		/// <summary>Nom de la colonne 'Canceled'</summary>
		public const string ColumnNameForPropertyCanceled = "trCANCELED";

		/// <summary>Nom de la colonne 'IsBroken'</summary>
		public const string ColumnNameForPropertyIsBroken = "trBROKEN";

		/// <summary>Nom de la colonne 'Error'</summary>
		public const string ColumnNameForPropertyError = "trERROR";

		/// <summary>Nom de la colonne 'Linked'</summary>
		public const string ColumnNameForPropertyLinked = "trLINKED";

		/// <summary>Nom de la colonne 'FullName'</summary>
		public const string ColumnNameForPropertyFullName = "trFULLNAME";

		/// <summary>Nom de la colonne 'MovedFlag'</summary>
		public const string ColumnNameForPropertyMovedFlag = "trMOVED";

		/// <summary>Nom de la colonne 'SourceId'</summary>
		public const string ColumnNameForPropertySourceId = "trSOURCEID";

		/// <summary>Liste des colonnes dans la base de données</summary>
		public static readonly string[] Columns = new[] { "trID", "trDOMAIN", "trUSER", "trFROM", "trCARDID", "trCOST", "trBEFORE", "trAFTER", "trTO", "trDATE", "trCODE", "trIP", "trAGENT", "trCANCELED", "trBROKEN", "trERROR", "trLINKED", "trFULLNAME", "trMOVED", "trSOURCEID" };

		#endregion

		#region Trivial Constructors...

		public Transactions51Table(EntitySqlRepository repository)
			: base(repository, "trID")
		{ }

		internal Transactions51Table(Transactions51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region Get SQL Query...

		/// <inheritdoc />
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Transaction51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateSelectQuery(
				"*",
				this
			);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		/// <inheritdoc />
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Transaction51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;

			query.FirstIsSeed = true;
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);

			return query;
		}

		/// <inheritdoc />
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Transaction51Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;

			query.AddField(ColumnNameForPropertyId);
			query.AddField(ColumnNameForPropertyDomain);
			query.AddField(ColumnNameForPropertyUser);
			query.AddField(ColumnNameForPropertyFrom);
			query.AddField(ColumnNameForPropertyCardId);
			query.AddField(ColumnNameForPropertyCost);
			query.AddField(ColumnNameForPropertyBefore);
			query.AddField(ColumnNameForPropertyAfter);
			query.AddField(ColumnNameForPropertyTo);
			query.AddField(ColumnNameForPropertyDate);
			query.AddField(ColumnNameForPropertyCode);
			query.AddField(ColumnNameForPropertyIp);
			query.AddField(ColumnNameForPropertyAgent);
			query.AddField(ColumnNameForPropertyCanceled);
			query.AddField(ColumnNameForPropertyIsBroken);
			query.AddField(ColumnNameForPropertyError);
			query.AddField(ColumnNameForPropertyLinked);
			query.AddField(ColumnNameForPropertyFullName);
			query.AddField(ColumnNameForPropertyMovedFlag);
			query.AddField(ColumnNameForPropertySourceId);

			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);

			return query;
		}
		
		/// <inheritdoc />
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Transaction51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <inheritdoc />
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Transaction51Entity entity, Transaction51Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Transaction51Entity entity, Transaction51Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);
			bool initial = before == null;
			query.ValuesCountHint = initial ? 20 : 5;

			if (initial || entity.Domain != before.Domain)
				query.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, maxSize: 64);
			if (initial || entity.User != before.User)
				query.AddSetValue(ColumnNameForPropertyUser, entity.User, maxSize: 255);
			if (initial || entity.From != before.From)
				query.AddSetValueAscii(ColumnNameForPropertyFrom, entity.From, maxSize: 16);
			if (initial || entity.CardId != before.CardId)
				query.AddSetValue(ColumnNameForPropertyCardId, entity.CardId, maxSize: 255);
			if (initial || entity.Cost != before.Cost)
				query.AddSetValue(ColumnNameForPropertyCost, entity.Cost);
			if (initial || entity.Before != before.Before)
				query.AddSetValue(ColumnNameForPropertyBefore, entity.Before);
			if (initial || entity.After != before.After)
				query.AddSetValue(ColumnNameForPropertyAfter, entity.After);
			if (initial || entity.To != before.To)
				query.AddSetValueAscii(ColumnNameForPropertyTo, entity.To, maxSize: 64);
			if (initial || entity.Date != before.Date)
				query.AddSetValue(ColumnNameForPropertyDate, entity.Date);
			if (initial || entity.Code != before.Code)
				query.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			if (initial || entity.Ip != before.Ip)
				query.AddSetValueAscii(ColumnNameForPropertyIp, entity.Ip, maxSize: 16);
			if (initial || entity.Agent != before.Agent)
				query.AddSetValueAscii(ColumnNameForPropertyAgent, entity.Agent, maxSize: 255);
			if (initial || entity.Canceled != before.Canceled)
				query.AddSetValue(ColumnNameForPropertyCanceled, entity.Canceled);
			if (initial || entity.IsBroken != before.IsBroken)
				query.AddSetValue(ColumnNameForPropertyIsBroken, entity.IsBroken);
			if (initial || entity.Error != before.Error)
				query.AddSetValue(ColumnNameForPropertyError, entity.Error, maxSize: 255);
			if (initial || entity.Linked != before.Linked)
				query.AddSetValue(ColumnNameForPropertyLinked, entity.Linked);
			if (initial || entity.FullName != before.FullName)
				query.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, maxSize: 255);
			if (initial || entity.MovedFlag != before.MovedFlag)
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (initial || entity.SourceId != before.SourceId)
				query.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);

			if (!query.HasValues)
			{ // rien à faire...
				return null;
			}

			if (before != null && entity.Id != before.Id)
				throw new InvalidOperationException("Cannot update entity Transaction because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");

			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		#endregion

		#region Load Entity...

		/// <inheritdoc />
		public override Transaction51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Transaction51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 20)
				throw new ArgumentException("Expecting 20 fields (got " + reader.FieldCount + "). Check that you are reading from a Transaction table, and that the Database version is correct", "reader");

			var entity = new Transaction51Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0);
			entity.Domain = SqlHelper.GetFieldString(reader, 1);
			entity.User = SqlHelper.GetFieldString(reader, 2);
			entity.From = SqlHelper.GetFieldString(reader, 3);
			entity.CardId = SqlHelper.GetFieldString(reader, 4);
			entity.Cost = SqlHelper.GetFieldDouble(reader, 5);
			entity.Before = SqlHelper.GetFieldDouble(reader, 6);
			entity.After = SqlHelper.GetFieldDouble(reader, 7);
			entity.To = SqlHelper.GetFieldString(reader, 8);
			entity.Date = SqlHelper.GetFieldDate(reader, 9);
			entity.Code = SqlHelper.GetFieldInt(reader, 10);
			entity.Ip = SqlHelper.GetFieldString(reader, 11);
			entity.Agent = SqlHelper.GetFieldString(reader, 12);
			entity.Canceled = SqlHelper.GetFieldLongNullable(reader, 13);
			entity.IsBroken = SqlHelper.GetFieldBool(reader, 14);
			entity.Error = SqlHelper.GetFieldString(reader, 15);
			entity.Linked = SqlHelper.GetFieldLongNullable(reader, 16);
			entity.FullName = SqlHelper.GetFieldString(reader, 17);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18);
			entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 19);

			return entity;
		}

		#endregion

		#region Columns to/from Attributes...

		/// <summary>Retourne l'index d'un champ à partir de son nom de colonne</summary>
		/// <param name="columnName">Nom de la colonne (en respectant les majuscules)</param>
		/// <exception cref="System.ArgumentException">Errur levée si le nom de la colonne n'existe pas</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch (columnName)
			{
				case ColumnNameForPropertyId: { return 0; }
				case ColumnNameForPropertyDomain: { return 1; }
				case ColumnNameForPropertyUser: { return 2; }
				case ColumnNameForPropertyFrom: { return 3; }
				case ColumnNameForPropertyCardId: { return 4; }
				case ColumnNameForPropertyCost: { return 5; }
				case ColumnNameForPropertyBefore: { return 6; }
				case ColumnNameForPropertyAfter: { return 7; }
				case ColumnNameForPropertyTo: { return 8; }
				case ColumnNameForPropertyDate: { return 9; }
				case ColumnNameForPropertyCode: { return 10; }
				case ColumnNameForPropertyIp: { return 11; }
				case ColumnNameForPropertyAgent: { return 12; }
				case ColumnNameForPropertyCanceled: { return 13; }
				case ColumnNameForPropertyIsBroken: { return 14; }
				case ColumnNameForPropertyError: { return 15; }
				case ColumnNameForPropertyLinked: { return 16; }
				case ColumnNameForPropertyFullName: { return 17; }
				case ColumnNameForPropertyMovedFlag: { return 18; }
				case ColumnNameForPropertySourceId: { return 19; }
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Transaction", "columnName");
		}

		/// <summary>Retourne le nom de la colonne d'un champ à partir de son index</summary>
		/// <param name="index">Index du champ de l'entité</param>
		/// <returns>Nom de la colonne dans la base de données correspondant au champs</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Retourne le nom de la colonne d'un champ à partir de son nom</summary>
		/// <param name="attributeName">Nom de l'attribut</param>
		/// <returns>Nom de la colonne dans la base de données correspondant a ce champ</returns>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Transactions51Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var res = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				res[i] = Columns[Transactions51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return res;
		}

		#endregion

	}


}
