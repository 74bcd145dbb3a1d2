namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Diagnostics.CodeAnalysis;

	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	///<summary>Table <code>Transactions</code>, storing Transaction entities</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("transactions", Version = 10, FieldPrefix = "tr", SerializedSchema= "#trID!|trDOMAIN|trUSER|trFROM|trCARDID|%trCOST|%trBEFORE|%trAFTER|trTO|@trDATE|#trCODE|trIP|trAGENT|#trCANCELED|?trBROKEN|trERROR|#trLINKED|trFULLNAME|#trMOVED|#trSOURCEID")]
	public sealed class Transactions60Table : IdentityBasedEntityStore<Transaction60Entity>
	{

		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Id">Id</see></summary>
		public const string ColumnNameForPropertyId = "trID";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Domain">Domain</see></summary>
		public const string ColumnNameForPropertyDomain = "trDOMAIN";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.User">User</see></summary>
		public const string ColumnNameForPropertyUser = "trUSER";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.From">From</see></summary>
		public const string ColumnNameForPropertyFrom = "trFROM";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.CardId">CardId</see></summary>
		public const string ColumnNameForPropertyCardId = "trCARDID";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Cost">Cost</see></summary>
		public const string ColumnNameForPropertyCost = "trCOST";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Before">Before</see></summary>
		public const string ColumnNameForPropertyBefore = "trBEFORE";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.After">After</see></summary>
		public const string ColumnNameForPropertyAfter = "trAFTER";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.To">To</see></summary>
		public const string ColumnNameForPropertyTo = "trTO";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Date">Date</see></summary>
		public const string ColumnNameForPropertyDate = "trDATE";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Code">Code</see></summary>
		public const string ColumnNameForPropertyCode = "trCODE";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Ip">Ip</see></summary>
		public const string ColumnNameForPropertyIp = "trIP";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Agent">Agent</see></summary>
		public const string ColumnNameForPropertyAgent = "trAGENT";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Canceled">Canceled</see></summary>
		public const string ColumnNameForPropertyCanceled = "trCANCELED";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.IsBroken">IsBroken</see></summary>
		public const string ColumnNameForPropertyIsBroken = "trBROKEN";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Error">Error</see></summary>
		public const string ColumnNameForPropertyError = "trERROR";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.Linked">Linked</see></summary>
		public const string ColumnNameForPropertyLinked = "trLINKED";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.FullName">FullName</see></summary>
		public const string ColumnNameForPropertyFullName = "trFULLNAME";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.MovedFlag">MovedFlag</see></summary>
		public const string ColumnNameForPropertyMovedFlag = "trMOVED";
		/// <summary>Name of the column for the property <see cref="Transaction60Entity.SourceId">SourceId</see></summary>
		public const string ColumnNameForPropertySourceId = "trSOURCEID";
		
		/// <summary>List of entity column names</summary>
		public static readonly string[] Columns = new string[] { ColumnNameForPropertyId, ColumnNameForPropertyDomain, ColumnNameForPropertyUser, ColumnNameForPropertyFrom, ColumnNameForPropertyCardId, ColumnNameForPropertyCost, ColumnNameForPropertyBefore, ColumnNameForPropertyAfter, ColumnNameForPropertyTo, ColumnNameForPropertyDate, ColumnNameForPropertyCode, ColumnNameForPropertyIp, ColumnNameForPropertyAgent, ColumnNameForPropertyCanceled, ColumnNameForPropertyIsBroken, ColumnNameForPropertyError, ColumnNameForPropertyLinked, ColumnNameForPropertyFullName, ColumnNameForPropertyMovedFlag, ColumnNameForPropertySourceId };
		
		public Transactions60Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		internal Transactions60Table(Transactions60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

#region Load...
		/// <summary>Creates a base query to load the content of a <see cref="Transaction60Entity"/></summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Transaction60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}
#endregion

#region Insert...
		/// <summary>Create a query to insert the entity into the table <code>Transactions</code></summary>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Transaction60Entity entity)
		{

			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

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

		/// <summary>Create a query to insert the entity into the table <code>Transactions</code> and immediately retreive the new Primary Key</summary>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Transaction60Entity entity)
		{

			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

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
#endregion

#region Update...

		/// <summary>Create a query to update all fields of the <code>EntityStore&lt;Transactions, Transaction&gt;</code></summary>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Transaction60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create a query to update the modified fields of the <code>EntityStore&lt;Transactions, Transaction&gt;</code></summary>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Transaction60Entity entity, Transaction60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Transaction60Entity entity, Transaction60Entity before)
		{

			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool full = (before == null);
			query.ValuesCountHint = full ? 20 : 5;
			if ((full) || (entity.Domain != before.Domain)) query.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			if ((full) || (entity.User != before.User)) query.AddSetValue(ColumnNameForPropertyUser, entity.User, 255);
			if ((full) || (entity.From != before.From)) query.AddSetValueAscii(ColumnNameForPropertyFrom, entity.From, 16);
			if ((full) || (entity.CardId != before.CardId)) query.AddSetValue(ColumnNameForPropertyCardId, entity.CardId, 255);
			if ((full) || (entity.Cost != before.Cost)) query.AddSetValue(ColumnNameForPropertyCost, entity.Cost);
			if ((full) || (entity.Before != before.Before)) query.AddSetValue(ColumnNameForPropertyBefore, entity.Before);
			if ((full) || (entity.After != before.After)) query.AddSetValue(ColumnNameForPropertyAfter, entity.After);
			if ((full) || (entity.To != before.To)) query.AddSetValueAscii(ColumnNameForPropertyTo, entity.To, 64);
			if ((full) || (entity.Date != before.Date)) query.AddSetValue(ColumnNameForPropertyDate, entity.Date);
			if ((full) || (entity.Code != before.Code)) query.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			if ((full) || (entity.Ip != before.Ip)) query.AddSetValueAscii(ColumnNameForPropertyIp, entity.Ip, 16);
			if ((full) || (entity.Agent != before.Agent)) query.AddSetValueAscii(ColumnNameForPropertyAgent, entity.Agent, 255);
			if ((full) || (entity.Canceled != before.Canceled)) query.AddSetValue(ColumnNameForPropertyCanceled, entity.Canceled);
			if ((full) || (entity.IsBroken != before.IsBroken)) query.AddSetValue(ColumnNameForPropertyIsBroken, entity.IsBroken);
			if ((full) || (entity.Error != before.Error)) query.AddSetValue(ColumnNameForPropertyError, entity.Error, 255);
			if ((full) || (entity.Linked != before.Linked)) query.AddSetValue(ColumnNameForPropertyLinked, entity.Linked);
			if ((full) || (entity.FullName != before.FullName)) query.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 255);
			if ((full) || (entity.MovedFlag != before.MovedFlag)) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if ((full) || (entity.SourceId != before.SourceId)) query.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);

			if (!query.HasValues) return null; // nothing to update!

			if ((before != null) && (entity.Id != before.Id)) throw new InvalidOperationException($"Cannot update entity Transaction because primary key 'Id' has changed from '{before.Id}' to '{entity.Id}'!");
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}
		#endregion

#region Load...

		/// <summary>Read an instance of <see cref="Transaction60Entity"/> from the current position of a <see cref="DbDataReader"/></summary>
		/// <param name="reader">Reader positionned on a valid row of <code>Transactions</code></param>
		/// <returns>New instance of <see cref="Transaction60Entity"/> initialized from the specified reader</returns>
		public override Transaction60Entity LoadItem(System.Data.Common.DbDataReader reader) => FromReader(reader);
		
		/// <summary>Read an instance of <see cref="Transaction60Entity"/> from the current position of a <see cref="DbDataReader"/></summary>
		/// <param name="reader">Reader positionned on a valid row of <code>Transactions</code></param>
		/// <returns>New instance of <see cref="Transaction60Entity"/> initialized from the specified reader</returns>
		public static Transaction60Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 20) throw new ArgumentException($"Expecting 20 fields (got {reader.FieldCount}). Check that you are reading from a Transaction table, and that the Database version is correct", nameof(reader));

			var item = new Transaction60Entity();
			item.Id = reader.GetFieldLong(0, -1L);
			item.Domain = reader.GetFieldString(1);
			item.User = reader.GetFieldString(2);
			item.From = reader.GetFieldString(3);
			item.CardId = reader.GetFieldString(4);
			item.Cost = reader.GetFieldDouble(5);
			item.Before = reader.GetFieldDouble(6);
			item.After = reader.GetFieldDouble(7);
			item.To = reader.GetFieldString(8);
			item.Date = reader.GetFieldDate(9);
			item.Code = reader.GetFieldInt(10);
			item.Ip = reader.GetFieldString(11);
			item.Agent = reader.GetFieldString(12);
			item.Canceled = reader.GetFieldLongNullable(13);
			item.IsBroken = reader.GetFieldBool(14);
			item.Error = reader.GetFieldString(15);
			item.Linked = reader.GetFieldLongNullable(16);
			item.FullName = reader.GetFieldString(17);
			item.MovedFlag = reader.GetFieldIntNullable(18);
			item.SourceId = reader.GetFieldLongNullable(19);
			return item;
		}

		/// <summary>Returns the index of a given column in the table <code>Transactions</code></summary>
		/// <param name="columnName">Name of the column (ex: <see cref="ColumnNameForPropertyId">"trID"</see>, <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see>, <see cref="ColumnNameForPropertyUser">"trUSER"</see>, <see cref="ColumnNameForPropertyFrom">"trFROM"</see>, <see cref="ColumnNameForPropertyCardId">"trCARDID"</see>, <see cref="ColumnNameForPropertyCost">"trCOST"</see>, <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see>, <see cref="ColumnNameForPropertyAfter">"trAFTER"</see>, <see cref="ColumnNameForPropertyTo">"trTO"</see>, <see cref="ColumnNameForPropertyDate">"trDATE"</see>, <see cref="ColumnNameForPropertyCode">"trCODE"</see>, <see cref="ColumnNameForPropertyIp">"trIP"</see>, <see cref="ColumnNameForPropertyAgent">"trAGENT"</see>, <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see>, <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see>, <see cref="ColumnNameForPropertyError">"trERROR"</see>, <see cref="ColumnNameForPropertyLinked">"trLINKED"</see>, <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see>, <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see>, <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see>)</param>
		/// <returns>Index of the column (0-based) in the table. Throws an <see cref="ArgumentException"/> if the column does not exist. You need to use the index to search inside the results of a SqlSelectQuery</returns>
		/// <example>If you search for the column <see cref="ColumnNameForPropertyId">"trID"</see>, you will get back <c>0</c> ; for <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see>, you will get back <c>1</c> ; for <see cref="ColumnNameForPropertyUser">"trUSER"</see>, you will get back <c>2</c> ; for <see cref="ColumnNameForPropertyFrom">"trFROM"</see>, you will get back <c>3</c> ; for <see cref="ColumnNameForPropertyCardId">"trCARDID"</see>, you will get back <c>4</c> ; for <see cref="ColumnNameForPropertyCost">"trCOST"</see>, you will get back <c>5</c> ; for <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see>, you will get back <c>6</c> ; for <see cref="ColumnNameForPropertyAfter">"trAFTER"</see>, you will get back <c>7</c> ; for <see cref="ColumnNameForPropertyTo">"trTO"</see>, you will get back <c>8</c> ; for <see cref="ColumnNameForPropertyDate">"trDATE"</see>, you will get back <c>9</c> ; for <see cref="ColumnNameForPropertyCode">"trCODE"</see>, you will get back <c>10</c> ; for <see cref="ColumnNameForPropertyIp">"trIP"</see>, you will get back <c>11</c> ; for <see cref="ColumnNameForPropertyAgent">"trAGENT"</see>, you will get back <c>12</c> ; for <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see>, you will get back <c>13</c> ; for <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see>, you will get back <c>14</c> ; for <see cref="ColumnNameForPropertyError">"trERROR"</see>, you will get back <c>15</c> ; for <see cref="ColumnNameForPropertyLinked">"trLINKED"</see>, you will get back <c>16</c> ; for <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see>, you will get back <c>17</c> ; for <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see>, you will get back <c>18</c> ; for <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see>, you will get back <c>19</c></example>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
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
				case ColumnNameForPropertyMovedFlag: return 18;
				case ColumnNameForPropertySourceId: return 19;
				default: throw new ArgumentException($"The column '{columnName}' does not exist in entity Transaction", nameof(columnName));
			}
		}

		/// <summary>Returns the name of a given column, given its index in the table <code>Transactions</code></summary>
		/// <param name="index">Index of the column (0-based)</param>
		/// <returns>Name of the column, that you can ouse with a SqlSelectQuery.</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}
		
		/// <summary>Maps a property name onto its corresponding column of the table <code>Transactions</code></summary>
		/// <param name="attributeName">Name of the attribute to map (ex: <see cref="Transaction60Entity.Id"/>, <see cref="Transaction60Entity.Domain"/>, <see cref="Transaction60Entity.User"/>, <see cref="Transaction60Entity.From"/>, <see cref="Transaction60Entity.CardId"/>, <see cref="Transaction60Entity.Cost"/>, <see cref="Transaction60Entity.Before"/>, <see cref="Transaction60Entity.After"/>, <see cref="Transaction60Entity.To"/>, <see cref="Transaction60Entity.Date"/>, <see cref="Transaction60Entity.Code"/>, <see cref="Transaction60Entity.Ip"/>, <see cref="Transaction60Entity.Agent"/>, <see cref="Transaction60Entity.Canceled"/>, <see cref="Transaction60Entity.IsBroken"/>, <see cref="Transaction60Entity.Error"/>, <see cref="Transaction60Entity.Linked"/>, <see cref="Transaction60Entity.FullName"/>, <see cref="Transaction60Entity.MovedFlag"/>, <see cref="Transaction60Entity.SourceId"/>)</param>
		/// <returns>Name of the corresponding column in the table (ex: <see cref="ColumnNameForPropertyId">"trID"</see>, <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see>, <see cref="ColumnNameForPropertyUser">"trUSER"</see>, <see cref="ColumnNameForPropertyFrom">"trFROM"</see>, <see cref="ColumnNameForPropertyCardId">"trCARDID"</see>, <see cref="ColumnNameForPropertyCost">"trCOST"</see>, <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see>, <see cref="ColumnNameForPropertyAfter">"trAFTER"</see>, <see cref="ColumnNameForPropertyTo">"trTO"</see>, <see cref="ColumnNameForPropertyDate">"trDATE"</see>, <see cref="ColumnNameForPropertyCode">"trCODE"</see>, <see cref="ColumnNameForPropertyIp">"trIP"</see>, <see cref="ColumnNameForPropertyAgent">"trAGENT"</see>, <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see>, <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see>, <see cref="ColumnNameForPropertyError">"trERROR"</see>, <see cref="ColumnNameForPropertyLinked">"trLINKED"</see>, <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see>, <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see>, <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see>), that you can use to execute a SqlSelectQuery.</returns>
		/// <example>If you search for <see cref="Transaction60Entity.Id">"Id"</see>, you will get back <see cref="ColumnNameForPropertyId">"trID"</see> ; for <see cref="Transaction60Entity.Domain">"Domain"</see>, you will get back <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see> ; for <see cref="Transaction60Entity.User">"User"</see>, you will get back <see cref="ColumnNameForPropertyUser">"trUSER"</see> ; for <see cref="Transaction60Entity.From">"From"</see>, you will get back <see cref="ColumnNameForPropertyFrom">"trFROM"</see> ; for <see cref="Transaction60Entity.CardId">"CardId"</see>, you will get back <see cref="ColumnNameForPropertyCardId">"trCARDID"</see> ; for <see cref="Transaction60Entity.Cost">"Cost"</see>, you will get back <see cref="ColumnNameForPropertyCost">"trCOST"</see> ; for <see cref="Transaction60Entity.Before">"Before"</see>, you will get back <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see> ; for <see cref="Transaction60Entity.After">"After"</see>, you will get back <see cref="ColumnNameForPropertyAfter">"trAFTER"</see> ; for <see cref="Transaction60Entity.To">"To"</see>, you will get back <see cref="ColumnNameForPropertyTo">"trTO"</see> ; for <see cref="Transaction60Entity.Date">"Date"</see>, you will get back <see cref="ColumnNameForPropertyDate">"trDATE"</see> ; for <see cref="Transaction60Entity.Code">"Code"</see>, you will get back <see cref="ColumnNameForPropertyCode">"trCODE"</see> ; for <see cref="Transaction60Entity.Ip">"Ip"</see>, you will get back <see cref="ColumnNameForPropertyIp">"trIP"</see> ; for <see cref="Transaction60Entity.Agent">"Agent"</see>, you will get back <see cref="ColumnNameForPropertyAgent">"trAGENT"</see> ; for <see cref="Transaction60Entity.Canceled">"Canceled"</see>, you will get back <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see> ; for <see cref="Transaction60Entity.IsBroken">"IsBroken"</see>, you will get back <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see> ; for <see cref="Transaction60Entity.Error">"Error"</see>, you will get back <see cref="ColumnNameForPropertyError">"trERROR"</see> ; for <see cref="Transaction60Entity.Linked">"Linked"</see>, you will get back <see cref="ColumnNameForPropertyLinked">"trLINKED"</see> ; for <see cref="Transaction60Entity.FullName">"FullName"</see>, you will get back <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see> ; for <see cref="Transaction60Entity.MovedFlag">"MovedFlag"</see>, you will get back <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see> ; for <see cref="Transaction60Entity.SourceId">"SourceId"</see>, you will get back <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see></example>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Transactions60Type.Instance.GetAttributeIndex(attributeName)];
		}
		
		/// <summary>Maps a set of properties names onto their corresponding columns of the table <code>Transactions</code></summary>
		/// <param name="attributeNames">Names of the attribute to map (ex: <see cref="Transaction60Entity.Id"/>, <see cref="Transaction60Entity.Domain"/>, <see cref="Transaction60Entity.User"/>, <see cref="Transaction60Entity.From"/>, <see cref="Transaction60Entity.CardId"/>, <see cref="Transaction60Entity.Cost"/>, <see cref="Transaction60Entity.Before"/>, <see cref="Transaction60Entity.After"/>, <see cref="Transaction60Entity.To"/>, <see cref="Transaction60Entity.Date"/>, <see cref="Transaction60Entity.Code"/>, <see cref="Transaction60Entity.Ip"/>, <see cref="Transaction60Entity.Agent"/>, <see cref="Transaction60Entity.Canceled"/>, <see cref="Transaction60Entity.IsBroken"/>, <see cref="Transaction60Entity.Error"/>, <see cref="Transaction60Entity.Linked"/>, <see cref="Transaction60Entity.FullName"/>, <see cref="Transaction60Entity.MovedFlag"/>, <see cref="Transaction60Entity.SourceId"/>)</param>
		/// <returns>Array of columns (in the same order as the search) in the table (ex: <see cref="ColumnNameForPropertyId">"trID"</see>, <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see>, <see cref="ColumnNameForPropertyUser">"trUSER"</see>, <see cref="ColumnNameForPropertyFrom">"trFROM"</see>, <see cref="ColumnNameForPropertyCardId">"trCARDID"</see>, <see cref="ColumnNameForPropertyCost">"trCOST"</see>, <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see>, <see cref="ColumnNameForPropertyAfter">"trAFTER"</see>, <see cref="ColumnNameForPropertyTo">"trTO"</see>, <see cref="ColumnNameForPropertyDate">"trDATE"</see>, <see cref="ColumnNameForPropertyCode">"trCODE"</see>, <see cref="ColumnNameForPropertyIp">"trIP"</see>, <see cref="ColumnNameForPropertyAgent">"trAGENT"</see>, <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see>, <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see>, <see cref="ColumnNameForPropertyError">"trERROR"</see>, <see cref="ColumnNameForPropertyLinked">"trLINKED"</see>, <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see>, <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see>, <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see>), that you can use to execute a SqlSelectQuery.</returns>
		/// <example>If you search for properties <see cref="Transaction60Entity.Id">"Id"</see> and <see cref="Transaction60Entity.Domain">"Domain"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyId">"trID"</see> and <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see> ; for <see cref="Transaction60Entity.Domain">"Domain"</see> and <see cref="Transaction60Entity.User">"User"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyDomain">"trDOMAIN"</see> and <see cref="ColumnNameForPropertyUser">"trUSER"</see> ; for <see cref="Transaction60Entity.User">"User"</see> and <see cref="Transaction60Entity.From">"From"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyUser">"trUSER"</see> and <see cref="ColumnNameForPropertyFrom">"trFROM"</see> ; for <see cref="Transaction60Entity.From">"From"</see> and <see cref="Transaction60Entity.CardId">"CardId"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyFrom">"trFROM"</see> and <see cref="ColumnNameForPropertyCardId">"trCARDID"</see> ; for <see cref="Transaction60Entity.CardId">"CardId"</see> and <see cref="Transaction60Entity.Cost">"Cost"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyCardId">"trCARDID"</see> and <see cref="ColumnNameForPropertyCost">"trCOST"</see> ; for <see cref="Transaction60Entity.Cost">"Cost"</see> and <see cref="Transaction60Entity.Before">"Before"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyCost">"trCOST"</see> and <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see> ; for <see cref="Transaction60Entity.Before">"Before"</see> and <see cref="Transaction60Entity.After">"After"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyBefore">"trBEFORE"</see> and <see cref="ColumnNameForPropertyAfter">"trAFTER"</see> ; for <see cref="Transaction60Entity.After">"After"</see> and <see cref="Transaction60Entity.To">"To"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyAfter">"trAFTER"</see> and <see cref="ColumnNameForPropertyTo">"trTO"</see> ; for <see cref="Transaction60Entity.To">"To"</see> and <see cref="Transaction60Entity.Date">"Date"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyTo">"trTO"</see> and <see cref="ColumnNameForPropertyDate">"trDATE"</see> ; for <see cref="Transaction60Entity.Date">"Date"</see> and <see cref="Transaction60Entity.Code">"Code"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyDate">"trDATE"</see> and <see cref="ColumnNameForPropertyCode">"trCODE"</see> ; for <see cref="Transaction60Entity.Code">"Code"</see> and <see cref="Transaction60Entity.Ip">"Ip"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyCode">"trCODE"</see> and <see cref="ColumnNameForPropertyIp">"trIP"</see> ; for <see cref="Transaction60Entity.Ip">"Ip"</see> and <see cref="Transaction60Entity.Agent">"Agent"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyIp">"trIP"</see> and <see cref="ColumnNameForPropertyAgent">"trAGENT"</see> ; for <see cref="Transaction60Entity.Agent">"Agent"</see> and <see cref="Transaction60Entity.Canceled">"Canceled"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyAgent">"trAGENT"</see> and <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see> ; for <see cref="Transaction60Entity.Canceled">"Canceled"</see> and <see cref="Transaction60Entity.IsBroken">"IsBroken"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyCanceled">"trCANCELED"</see> and <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see> ; for <see cref="Transaction60Entity.IsBroken">"IsBroken"</see> and <see cref="Transaction60Entity.Error">"Error"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyIsBroken">"trBROKEN"</see> and <see cref="ColumnNameForPropertyError">"trERROR"</see> ; for <see cref="Transaction60Entity.Error">"Error"</see> and <see cref="Transaction60Entity.Linked">"Linked"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyError">"trERROR"</see> and <see cref="ColumnNameForPropertyLinked">"trLINKED"</see> ; for <see cref="Transaction60Entity.Linked">"Linked"</see> and <see cref="Transaction60Entity.FullName">"FullName"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyLinked">"trLINKED"</see> and <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see> ; for <see cref="Transaction60Entity.FullName">"FullName"</see> and <see cref="Transaction60Entity.MovedFlag">"MovedFlag"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyFullName">"trFULLNAME"</see> and <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see> ; for <see cref="Transaction60Entity.MovedFlag">"MovedFlag"</see> and <see cref="Transaction60Entity.SourceId">"SourceId"</see>, you will get back an array with the columns <see cref="ColumnNameForPropertyMovedFlag">"trMOVED"</see> and <see cref="ColumnNameForPropertySourceId">"trSOURCEID"</see></example>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Transactions60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion

	}

	///<summary>Type for entity <see cref="Transaction60Entity"/> that maps to the table <code>Transactions</code></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions60Type : EntityType<Transaction60Entity>
	{
		private Transactions60Type()
			: base("Transactions", "Transaction", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>Class that holds the attributes definitions for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		public sealed class AttributeNames
		{
			public AttributeNames() { }
			public static readonly AttributeNames Instance = new AttributeNames();
			public IEntityAttributeDefinition Id => AttributesDefinition[0];
			public IEntityAttributeDefinition Domain => AttributesDefinition[1];
			public IEntityAttributeDefinition User => AttributesDefinition[2];
			public IEntityAttributeDefinition From => AttributesDefinition[3];
			public IEntityAttributeDefinition CardId => AttributesDefinition[4];
			public IEntityAttributeDefinition Cost => AttributesDefinition[5];
			public IEntityAttributeDefinition Before => AttributesDefinition[6];
			public IEntityAttributeDefinition After => AttributesDefinition[7];
			public IEntityAttributeDefinition To => AttributesDefinition[8];
			public IEntityAttributeDefinition Date => AttributesDefinition[9];
			public IEntityAttributeDefinition Code => AttributesDefinition[10];
			public IEntityAttributeDefinition Ip => AttributesDefinition[11];
			public IEntityAttributeDefinition Agent => AttributesDefinition[12];
			public IEntityAttributeDefinition Canceled => AttributesDefinition[13];
			public IEntityAttributeDefinition IsBroken => AttributesDefinition[14];
			public IEntityAttributeDefinition Error => AttributesDefinition[15];
			public IEntityAttributeDefinition Linked => AttributesDefinition[16];
			public IEntityAttributeDefinition FullName => AttributesDefinition[17];
			public IEntityAttributeDefinition MovedFlag => AttributesDefinition[18];
			public IEntityAttributeDefinition SourceId => AttributesDefinition[19];
		}
		
		/// <summary>Class that holds the relationship definitions for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		public sealed class RelationshipNames
		{
			public RelationshipNames() { }
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
		
		/// <summary>Array that holds the properties metadata for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(index: 0, name: "Id", properties: EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.Mandatory, maxLength: 8),
			new EntityAttribute<string>(index: 1, name: "Domain", properties: EntityAttributeProperties.Ascii, maxLength: 64),
			new EntityAttribute<string>(index: 2, name: "User", properties: EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<string>(index: 3, name: "From", properties: EntityAttributeProperties.Ascii, maxLength: 16),
			new EntityAttribute<string>(index: 4, name: "CardId", properties: EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<double>(index: 5, name: "Cost", properties: EntityAttributeProperties.Mandatory, maxLength: 8),
			new EntityAttribute<double>(index: 6, name: "Before", properties: EntityAttributeProperties.Mandatory, maxLength: 8),
			new EntityAttribute<double>(index: 7, name: "After", properties: EntityAttributeProperties.Mandatory, maxLength: 8),
			new EntityAttribute<string>(index: 8, name: "To", properties: EntityAttributeProperties.Ascii, maxLength: 64),
			new EntityAttribute<System.DateTime>(index: 9, name: "Date", properties: EntityAttributeProperties.Mandatory, maxLength: 8),
			new EntityAttribute<int>(index: 10, name: "Code", properties: EntityAttributeProperties.Mandatory, maxLength: 4),
			new EntityAttribute<string>(index: 11, name: "Ip", properties: EntityAttributeProperties.Ascii, maxLength: 16),
			new EntityAttribute<string>(index: 12, name: "Agent", properties: EntityAttributeProperties.Ascii, maxLength: 255),
			new EntityAttribute<System.Nullable<long>>(index: 13, name: "Canceled", properties: EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<bool>(index: 14, name: "IsBroken", properties: EntityAttributeProperties.Mandatory, maxLength: 1),
			new EntityAttribute<string>(index: 15, name: "Error", properties: EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<System.Nullable<long>>(index: 16, name: "Linked", properties: EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<string>(index: 17, name: "FullName", properties: EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<System.Nullable<int>>(index: 18, name: "MovedFlag", properties: EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<long>>(index: 19, name: "SourceId", properties: EntityAttributeProperties.Mandatory | EntityAttributeProperties.Nullable, maxLength: 8)
		};
		
		/// <summary>Array that holds the relationships definitions for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		public static readonly Transactions60Type Instance = new Transactions60Type();

		/// <summary>Class that holds the attributes definitions for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		/// <remarks>You can use this class to automatically resolve the definition of a property, using a lambda syntax like "<c>Transactions60Type.Attributes.Domain</c>"</remarks>
		public AttributeNames Attributes => AttributeNames.Instance;

		/// <summary>Class that holds the relationship definitions for the type <c>Transaction</c> (maps to table <code>Transactions</code>)</summary>
		public RelationshipNames Relationships => RelationshipNames.Instance;
		
	}
}
