namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;

	[EntitySqlSchema("members", Version=10, FieldPrefix="mbr", SerializedSchema="#mbrDOC|#mbrROLE")]
	[Serializable()]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Members60Table : EntityStore<Member60Entity>
	{
		#region Constructors
		
		public Members60Table(EntitySqlRepository repository) : base(repository)
		{
		}
		
		internal Members60Table(Members60Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}
		#endregion
		#region Public CRUD methods...

		#region Insert...
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Member60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			
			SqlInsertQuery query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 2;
			query.AddValueOrNULL(entity.DocId, -1L);
			query.AddValueOrNULL(entity.RoleId, -1L);
			return query;
		}
		#endregion
		#region Delete...
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Member60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			
			SqlDeleteQuery query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			return query;
		}
		#endregion
		#region Update...
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Member60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}
		
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Member60Entity entity, Member60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}
			
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Member60Entity entity, Member60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			
			SqlUpdateQuery query = proxy.CreateUpdateQuery(this);
			
			bool isNew = before == null;
			query.ValuesCountHint = 2;
			if (isNew || entity.DocId != before.DocId) query.AddSetValueOrNULL(ColumnNameForPropertyDocId, entity.DocId, -1L);
			if (isNew || entity.RoleId != before.RoleId) query.AddSetValueOrNULL(ColumnNameForPropertyRoleId, entity.RoleId, -1L);
			query.AddWhereEQ(ColumnNameForPropertyDocId, entity.DocId);
			query.AddWhereEQ(ColumnNameForPropertyRoleId, entity.RoleId);
			
			return query.HasValues ? query : null;
		}
		#endregion
		#region Fetch...
		public override Member60Entity LoadItem(DbDataReader reader)
		{
			return Members60Table.FromReader(reader);
		}
		
		public static Member60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			
			if (reader.FieldCount != 2) throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount + "). Check that you are reading from a Member table, and that the Database version is correct", nameof(reader));
			
			Member60Entity obj = new Member60Entity();
			obj.DocId = SqlHelper.GetFieldLong(reader, 0, -1L);
			obj.RoleId = SqlHelper.GetFieldLong(reader, 1, -1L);
			
			return obj;
		}
		#endregion
		#endregion
		#region ColumnNames...
		
		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyDocId,
			ColumnNameForPropertyRoleId,
		};
		
		public const string ColumnNameForPropertyDocId = "mbrDOC";
		
		public const string ColumnNameForPropertyRoleId = "mbrROLE";
		
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case ColumnNameForPropertyDocId:
				 	return 0;
				case ColumnNameForPropertyRoleId:
				 	return 1;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Member", nameof(columnName));
		}
		
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}
		#endregion
		#region MapTo...
		
		public static string MapToColumn(string attributeName)
		{
			return Columns[Members60Type.Instance.GetAttributeIndex(attributeName)];
		}
		
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
			 	columns[i] = Columns[Members60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion
	}
}
