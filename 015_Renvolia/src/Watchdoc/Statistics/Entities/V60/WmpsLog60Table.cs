using System;
using System.Data.Common;
using System.ComponentModel;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Mathematics.Statistics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	/// <summary>
	/// Journaux d'erreurs de WMPS
	/// </summary>
	[Serializable]
	[EntitySqlSchema("pnp_log", Version = 10, FieldPrefix = "log", SerializedSchema = "#logID|logOPERATIONID|@logDATE|#logMESSAGETYPEID|logMESSAGE|logSOURCE")]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsLog60Table : EntityStore<WmpsLog60Entity>
	{
		public WmpsLog60Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal WmpsLog60Table(WmpsLog60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsLog60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 6;
			query.AddValue(entity.LogId);
			query.AddValue(entity.OperationId);
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.MessageTypeId);
			query.AddValue(entity.Message);
			query.AddValue(entity.Source);
			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsLog60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			return proxy.CreateDeleteQuery(this).AddWhereEQ(ColumnNameForPropertyLogId, entity.LogId);
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsLog60Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsLog60Entity entity, WmpsLog60Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsLog60Entity entity, WmpsLog60Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
	
			var query = proxy.CreateUpdateQuery(this);
			var all = (before == null);
			query.ValuesCountHint = 6;
			if (all || entity.LogId != before.LogId) { query.AddSetValue(ColumnNameForPropertyLogId, entity.LogId); }
			if (all || entity.OperationId != before.OperationId) { query.AddSetValue(ColumnNameForPropertyOperationId, entity.OperationId); }
			if (all || entity.Date != before.Date) { query.AddSetValue(ColumnNameForPropertyDate, entity.Date); }
			if (all || entity.MessageTypeId != before.MessageTypeId) { query.AddSetValue(ColumnNameForPropertyMessageTypeId, entity.MessageTypeId); }
			if (all || entity.Message != before.Message) { query.AddSetValue(ColumnNameForPropertyMessage, entity.Message); }
			if (all || entity.Source != before.Source) { query.AddSetValue(ColumnNameForPropertySource, entity.Source); }
			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyLogId, entity.LogId);
			return query;
		}

		/// <summary>Charge une entité depuis un DataReader</summary>
		public override WmpsLog60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Charge une entité depuis un DataReader</summary>
		public static WmpsLog60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 6) throw new ArgumentException("Expecting 6 fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsLog table, and that the Database version is correct", nameof(reader));
			var entity = new WmpsLog60Entity();
			entity.LogId = reader.GetFieldInt(0, 0);
			entity.OperationId = reader.GetFieldGuid(1);
			entity.Date = reader.GetFieldDate(2, DateTime.MinValue);
			entity.MessageTypeId = reader.GetFieldInt(3, 0);
			entity.Message = reader.GetFieldString(4, null);
			entity.Source = reader.GetFieldString(5, null);
			return entity;
		}

		public static readonly string[] Columns = new string[] { "logID", 
 "logOPERATIONID", 
 "logDATE", 
 "logMESSAGETYPEID", 
 "logMESSAGE", 
 "logSOURCE" };



		public const string ColumnNameForPropertyLogId = "logID";

		public const string ColumnNameForPropertyOperationId = "logOPERATIONID";

		public const string ColumnNameForPropertyDate = "logDATE";

		public const string ColumnNameForPropertyMessageTypeId = "logMESSAGETYPEID";

		public const string ColumnNameForPropertyMessage = "logMESSAGE";

		public const string ColumnNameForPropertySource = "logSOURCE";

		/// <summary>Get the index of a field in the SQL Columns array based on the column's name</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Index of the column. The first column has an index of 0. So for example, LogId myst be returned 0</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch (columnName)
			{
				case ColumnNameForPropertyLogId: return 0;
				case ColumnNameForPropertyOperationId: return 1;
				case ColumnNameForPropertyDate: return 2;
				case ColumnNameForPropertyMessageTypeId: return 3;
				case ColumnNameForPropertyMessage: return 4;
				case ColumnNameForPropertySource: return 5;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsLog", nameof(columnName));
			}
		}

		/// <summary>Get the name of a column in the SQL Columns array based on its index</summary>
		/// <param name="index">Index of the column. The first column has an index of 0. So for example, LogId myst be 0</param>
		/// <returns>Name of the column</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= WmpsLog60Table.Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return WmpsLog60Table.Columns[index];
		}

		/// <summary>Determine le nom de la colonne correspondant à un champ d'une entité</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsLog60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Determine le nom de la colonne correspondant à un champ d'une entité</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var result = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; ++i) 
			{
				result[i] = Columns[WmpsLog60Type.Instance.GetAttributeIndex(attributeNames[i])]; 
			}
			return result;
		}

	}
}
