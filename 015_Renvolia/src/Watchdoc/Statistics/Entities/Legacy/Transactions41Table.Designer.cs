using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

// ReSharper disable PartialMethodWithSinglePart
// ReSharper disable ForCanBeConvertedToForeach

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	/// <summary>Table in the Watchdoc v4.1 schema</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	[EntitySqlSchema("transactions", Version = 10, FieldPrefix = "tr", SerializedSchema = "#trID!|trDOMAIN|trUSER|trFROM|trCARDID|%trCOST|%trBEFORE|%trAFTER|trTO|@trDATE|#trCODE|trIP|trAGENT|#trCANCELED|?trBROKEN|trERROR|#trLINKED|trFULLNAME")]
	public sealed class Transactions41Table : IdentityBasedEntityStore<Transaction41Entity>
	{

		#region Constructors...

		public Transactions41Table(EntitySqlRepository repository) : base(repository, ColumnNameForPropertyId)
		{ }

		internal Transactions41Table(Transactions41Table source, EntitySqlRepository repository) : base(source, repository)
		{ }

		#endregion

		#region Columns...

		/// <summary>List of the names of the columns in this table</summary>
		public static readonly string[] Columns = new[]
		{
			"trID",
			"trDOMAIN",
			"trUSER",
			"trFROM",
			"trCARDID",
			"trCOST",
			"trBEFORE",
			"trAFTER",
			"trTO",
			"trDATE",
			"trCODE",
			"trIP",
			"trAGENT",
			"trCANCELED",
			"trBROKEN",
			"trERROR",
			"trLINKED",
			"trFULLNAME",
		};

		#region Id (Column #0)

		/// <summary>Name of the primary key column (trID)</summary>
		public const string ColumnNameForPropertyId = "trID";

		#endregion

		#region Domain (Column #1)

		/// <summary>Name of the 'Domain' column (trDOMAIN)</summary>
		public const string ColumnNameForPropertyDomain = "trDOMAIN";

		#endregion

		#region User (Column #2)

		/// <summary>Name of the 'User' column (trUSER)</summary>
		public const string ColumnNameForPropertyUser = "trUSER";

		#endregion

		#region From (Column #3)

		/// <summary>Name of the 'From' column (trFROM)</summary>
		public const string ColumnNameForPropertyFrom = "trFROM";

		#endregion

		#region CardId (Column #4)

		/// <summary>Name of the 'CardId' column (trCARDID)</summary>
		public const string ColumnNameForPropertyCardId = "trCARDID";

		#endregion

		#region Cost (Column #5)

		/// <summary>Name of the 'Cost' column (trCOST)</summary>
		public const string ColumnNameForPropertyCost = "trCOST";

		#endregion

		#region Before (Column #6)

		/// <summary>Name of the 'Before' column (trBEFORE)</summary>
		public const string ColumnNameForPropertyBefore = "trBEFORE";

		#endregion

		#region After (Column #7)

		/// <summary>Name of the 'After' column (trAFTER)</summary>
		public const string ColumnNameForPropertyAfter = "trAFTER";

		#endregion

		#region To (Column #8)

		/// <summary>Name of the 'To' column (trTO)</summary>
		public const string ColumnNameForPropertyTo = "trTO";

		#endregion

		#region Date (Column #9)

		/// <summary>Name of the 'Date' column (trDATE)</summary>
		public const string ColumnNameForPropertyDate = "trDATE";

		#endregion

		#region Code (Column #10)

		/// <summary>Name of the 'Code' column (trCODE)</summary>
		public const string ColumnNameForPropertyCode = "trCODE";

		#endregion

		#region Ip (Column #11)

		/// <summary>Name of the 'Ip' column (trIP)</summary>
		public const string ColumnNameForPropertyIp = "trIP";

		#endregion

		#region Agent (Column #12)

		/// <summary>Name of the 'Agent' column (trAGENT)</summary>
		public const string ColumnNameForPropertyAgent = "trAGENT";

		#endregion

		#region Canceled (Column #13)

		/// <summary>Name of the 'Canceled' column (trCANCELED)</summary>
		public const string ColumnNameForPropertyCanceled = "trCANCELED";

		#endregion

		#region IsBroken (Column #14)

		/// <summary>Name of the 'IsBroken' column (trBROKEN)</summary>
		public const string ColumnNameForPropertyIsBroken = "trBROKEN";

		#endregion

		#region Error (Column #15)

		/// <summary>Name of the 'Error' column (trERROR)</summary>
		public const string ColumnNameForPropertyError = "trERROR";

		#endregion

		#region Linked (Column #16)

		/// <summary>Name of the 'Linked' column (trLINKED)</summary>
		public const string ColumnNameForPropertyLinked = "trLINKED";

		#endregion

		#region FullName (Column #17)

		/// <summary>Name of the 'FullName' column (trFULLNAME)</summary>
		public const string ColumnNameForPropertyFullName = "trFULLNAME";

		#endregion

		#endregion

		#region Queries...

		/// <summary>Returns a SqlSelectQuery that will return a single entity from this store, with the specified key</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">Entity being selected</param>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Transaction41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		/// <summary>Returns a SqlInsertQuery that will insert the specified entity in this table</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">Entity being inserted</param>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Transaction41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 18;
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

			return query;
		}

		/// <summary>Returns a SqlInsertQuery that will insert the specified entity in this table, using an explicit identity value</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">Entity being inserted</param>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Transaction41Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 18;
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

			return query;
		}

		/// <summary>Returns a SqlUpdateQuery that will save the specified entity in this table</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">Entity being modified</param>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Transaction41Entity entity)
		{
			// Since the previousState is not specified, ALL the fields will be saved...
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Returns a SqlUpdateQuery that will save the specified entity in this table in the most optimized way possible</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">New state of the entity</param>
		/// <param name="previousState">Previous state of the entity</param>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Transaction41Entity entity, Transaction41Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			// We will only save the changed fields...
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Returns a SqlUpdateQuery that will update the specified entity, only saving the columns that have been modified</summary>
		/// <param name="proxy">SqlProxy to use</param>
		/// <param name="entity">Entity being modified</param>
		/// <param name="before">If null, all the fields are always modified. Else, only changed fields will be modified</param>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Transaction41Entity entity, Transaction41Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			bool all = before == null;

			query.ValuesCountHint = all ? 18 : 0 + 4 /* changed on average */;

			if (all || entity.Domain != before.Domain)
			{
				query.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			}
			if (all || entity.User != before.User)
			{
				query.AddSetValue(ColumnNameForPropertyUser, entity.User, 255);
			}
			if (all || entity.From != before.From)
			{
				query.AddSetValueAscii(ColumnNameForPropertyFrom, entity.From, 16);
			}
			if (all || entity.CardId != before.CardId)
			{
				query.AddSetValue(ColumnNameForPropertyCardId, entity.CardId, 255);
			}
			if (all || entity.Cost != before.Cost)
			{
				query.AddSetValue(ColumnNameForPropertyCost, entity.Cost);
			}
			if (all || entity.Before != before.Before)
			{
				query.AddSetValue(ColumnNameForPropertyBefore, entity.Before);
			}
			if (all || entity.After != before.After)
			{
				query.AddSetValue(ColumnNameForPropertyAfter, entity.After);
			}
			if (all || entity.To != before.To)
			{
				query.AddSetValueAscii(ColumnNameForPropertyTo, entity.To, 64);
			}
			if (all || entity.Date != before.Date)
			{
				query.AddSetValue(ColumnNameForPropertyDate, entity.Date);
			}
			if (all || entity.Code != before.Code)
			{
				query.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			}
			if (all || entity.Ip != before.Ip)
			{
				query.AddSetValueAscii(ColumnNameForPropertyIp, entity.Ip, 16);
			}
			if (all || entity.Agent != before.Agent)
			{
				query.AddSetValueAscii(ColumnNameForPropertyAgent, entity.Agent, 255);
			}
			if (all || entity.Canceled != before.Canceled)
			{
				query.AddSetValue(ColumnNameForPropertyCanceled, entity.Canceled);
			}
			if (all || entity.IsBroken != before.IsBroken)
			{
				query.AddSetValue(ColumnNameForPropertyIsBroken, entity.IsBroken);
			}
			if (all || entity.Error != before.Error)
			{
				query.AddSetValue(ColumnNameForPropertyError, entity.Error, 255);
			}
			if (all || entity.Linked != before.Linked)
			{
				query.AddSetValue(ColumnNameForPropertyLinked, entity.Linked);
			}
			if (all || entity.FullName != before.FullName)
			{
				query.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 255);
			}
			if (!query.HasValues)
				return null; // nothing to update

			// We have modified something
			if (before != null && entity.Id != before.Id)
				throw new InvalidOperationException($"Cannot update entity Transaction because primary key 'Id' has changed from '{before.Id}' to '{entity.Id}'!");

			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		#endregion

		#region Loaders...

		/// <summary>Load an entity from the query's current position</summary>
		/// <param name="reader">Reader on the query results</param>
		public override /*IEntity*/ Transaction41Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Load an entity from the current position of the data reader</summary>
		/// <param name="reader">Reader on the query results</param>
		public static Transaction41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 18)
				throw new ArgumentException("Expecting 18 fields (got " + reader.FieldCount + "). Check that you are reading from a Transaction table, and that the Database version is correct", nameof(reader));

			var item = new Transaction41Entity();

			item.Id = SqlHelper.GetFieldLong(reader, 0, -1L); // trID
			item.Domain = SqlHelper.GetFieldString(reader, 1); // trDOMAIN
			item.User = SqlHelper.GetFieldString(reader, 2); // trUSER
			item.From = SqlHelper.GetFieldString(reader, 3); // trFROM
			item.CardId = SqlHelper.GetFieldString(reader, 4); // trCARDID
			item.Cost = SqlHelper.GetFieldDouble(reader, 5, 0); // trCOST
			item.Before = SqlHelper.GetFieldDouble(reader, 6, 0); // trBEFORE
			item.After = SqlHelper.GetFieldDouble(reader, 7, 0); // trAFTER
			item.To = SqlHelper.GetFieldString(reader, 8); // trTO
			item.Date = SqlHelper.GetFieldDate(reader, 9, DateTime.MinValue); // trDATE
			item.Code = SqlHelper.GetFieldInt(reader, 10, 0); // trCODE
			item.Ip = SqlHelper.GetFieldString(reader, 11); // trIP
			item.Agent = SqlHelper.GetFieldString(reader, 12); // trAGENT
			item.Canceled = SqlHelper.GetFieldLongNullable(reader, 13, null); // trCANCELED
			item.IsBroken = SqlHelper.GetFieldBool(reader, 14, false); // trBROKEN
			item.Error = SqlHelper.GetFieldString(reader, 15); // trERROR
			item.Linked = SqlHelper.GetFieldLongNullable(reader, 16, null); // trLINKED
			item.FullName = SqlHelper.GetFieldString(reader, 17); // trFULLNAME

			return item;
		}

		/// <summary>Map the name of a column to its index</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Index of the column</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyDomain: return 1;
				case ColumnNameForPropertyUser: return 2;
				case ColumnNameForPropertyFrom: return 3;
				case ColumnNameForPropertyCardId: return 4;
				case ColumnNameForPropertyCost: return 5;
				case ColumnNameForPropertyBefore: return 6;
				case ColumnNameForPropertyAfter: return 7;
				case ColumnNameForPropertyTo: return 8;
				case ColumnNameForPropertyDate: return 9;
				case ColumnNameForPropertyCode: return 10;
				case ColumnNameForPropertyIp: return 11;
				case ColumnNameForPropertyAgent: return 12;
				case ColumnNameForPropertyCanceled: return 13;
				case ColumnNameForPropertyIsBroken: return 14;
				case ColumnNameForPropertyError: return 15;
				case ColumnNameForPropertyLinked: return 16;
				case ColumnNameForPropertyFullName: return 17;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Transaction", nameof(columnName));
			}
		}

		/// <summary>Get the name of the table column a column by its ordinal</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Map the name of an attribrute to a column</summary>
		/// <param name="attributeName">Name of the attribute</param>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Transactions41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Map the name of multiple attribrutes to columns</summary>
		/// <param name="attributeNames">Names of the attributes</param>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Transactions41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

	}

}
