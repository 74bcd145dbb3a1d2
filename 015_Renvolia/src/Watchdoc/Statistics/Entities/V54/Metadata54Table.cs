#pragma warning disable 1591 // 1591 warnings on missing doc comments
// ReSharper disable RedundantNameQualifier

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using System.Xml.Serialization;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("metadata", Version = 10, FieldPrefix = "meta", SerializedSchema = "metaID|metaVALUE")]
	public sealed partial class Metadata54Table : EntityStore<Metadata54Entity>
	{
		public static readonly string[] Columns = new string[] { "metaID","metaVALUE" };
		public const string ColumnNameForPropertyId = "metaID";
		public const string ColumnNameForPropertyValue = "metaVALUE";

		public Metadata54Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal Metadata54Table(Metadata54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Metadata54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			// ID as TEXT
			q.FieldsCountHint = 2;
			q.AddValueAscii(entity.Id, 128);
			q.AddValue(entity.Value, 255);
			return q;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Metadata54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id, true);
			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Metadata54Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Metadata54Entity entity, Metadata54Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");

			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Metadata54Entity entity, Metadata54Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);
		  bool allFields = (before == null);
			q.ValuesCountHint = 2;
			if (allFields || entity.Id != before.Id)
      {
        q.AddSetValueAscii(ColumnNameForPropertyId, entity.Id, 128);
      }
			if (allFields || entity.Value != before.Value)
      {
        q.AddSetValue(ColumnNameForPropertyValue, entity.Value, 255);
      }
			if (!q.HasValues) return null;
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id, true);
			return q;
		}

		public override Metadata54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Metadata54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 2) throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount + "). Check that you are reading from a Metadata table, and that the Database version is correct", "reader");

			var item = new Metadata54Entity();
			item.Id = SqlHelper.GetFieldString(reader, 0);
			item.Value = SqlHelper.GetFieldString(reader, 1);
			return item;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch (columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyValue: return 1;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Metadata", "columnName");
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[Metadata54Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Metadata54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}
}
#pragma warning restore 1591
