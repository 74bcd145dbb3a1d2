namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	#region Table...

	/// <summary>Table BillingCodesExceptions</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("billingcodesexceptions", Version = 10, FieldPrefix = "bce", SerializedSchema = "bceOBJECTNAME!|bceBILLINGCODE!|#bceOBJECTTYPE!|?bceALLOWED")]
	[System.Serializable]
	public sealed class BillingCodesExceptions54Table : EntityStore<BillingCodesExceptions54Entity>
	{

		#region Columns...

		/// <summary>Name of column used by the property 'ObjectName'</summary>
		public const string ColumnNameForPropertyObjectName = "bceOBJECTNAME";
		/// <summary>Name of column used by the property 'BillingCode'</summary>
		public const string ColumnNameForPropertyBillingCode = "bceBILLINGCODE";
		/// <summary>Name of column used by the property 'ObjectType'</summary>
		public const string ColumnNameForPropertyObjectType = "bceOBJECTTYPE";
		/// <summary>Name of column used by the property 'IsAllowed'</summary>
		public const string ColumnNameForPropertyIsAllowed = "bceALLOWED";

		/// <summary>Array of the names of each columns of BillingCodesExceptions</summary>
		/// <remarks>Do NOT change the order of this array without also changing the constants GetColumnIndex() and GetColumnName()</remarks>
		public static readonly string[] Columns = new [] { ColumnNameForPropertyObjectName, ColumnNameForPropertyBillingCode, ColumnNameForPropertyObjectType, ColumnNameForPropertyIsAllowed };

		#endregion

		#region Constructor...

		/// <summary>Create a table instance</summary>
		/// <param name="repository">Repository of the entity store</param>
		public BillingCodesExceptions54Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		/// <summary>Create a copy of an existing table instance</summary>
		/// <param name="source">Source table</param>
		/// <param name="repository">Repository that will own the new instance</param>
		internal BillingCodesExceptions54Table(BillingCodesExceptions54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region GetSelectOneQuery

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");
			var qry = proxy.CreateSelectQuery("*", this);
			qry.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			qry.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			qry.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return qry;
		}

		#endregion

		#region GetInsertQuery

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");
			var qry = proxy.CreateInsertQuery(this);
			qry.FieldsCountHint = 4;
			qry.AddValue(entity.ObjectName, 128); 
			qry.AddValue(entity.BillingCode, 255); 
			qry.AddValue(entity.ObjectType); 
			qry.AddValue(entity.IsAllowed); 
			return qry;
		}
		#endregion

		#region GetDeleteQuery

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");
			var qry = proxy.CreateDeleteQuery(this);
			qry.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			qry.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			qry.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return qry;
		}

		#endregion

		#region GetUpdateAllFieldsQuery

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		#endregion

		#region GetUpdateModifiedFieldsQuery

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity, BillingCodesExceptions54Entity previousState)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, BillingCodesExceptions54Entity entity, BillingCodesExceptions54Entity before)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			var qry = proxy.CreateUpdateQuery(this);
			bool exists = before != null;
			qry.ValuesCountHint = 4;
			if (!exists || entity.IsAllowed != before.IsAllowed) qry.AddSetValue(ColumnNameForPropertyIsAllowed, entity.IsAllowed); 
			if (!qry.HasValues) return default(SqlUpdateQuery);

			if (before != null && entity.ObjectName != before.ObjectName) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectName' has changed from '" + before.ObjectName + "' to '" + entity.ObjectName +"'!");
			qry.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			if (before != null && entity.BillingCode != before.BillingCode) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'BillingCode' has changed from '" + before.BillingCode + "' to '" + entity.BillingCode +"'!");
			qry.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			if (before != null && entity.ObjectType != before.ObjectType) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectType' has changed from '" + before.ObjectType + "' to '" + entity.ObjectType +"'!");
			qry.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return qry;
		}
		#endregion

		#region LoadItem / FromReader

		public override BillingCodesExceptions54Entity LoadItem(DbDataReader reader)
		{ 
			return FromReader(reader);
		}

		public static BillingCodesExceptions54Entity FromReader(DbDataReader reader)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 4) throw new ArgumentException("Expecting 4 fields (got " + reader.FieldCount + "). Check that you are reading from a BillingCodesExceptions table, and that the Database version is correct", "reader");

			var obj = new BillingCodesExceptions54Entity();
			obj.ObjectName = SqlHelper.GetFieldString(reader, 0, null);
			obj.BillingCode = SqlHelper.GetFieldString(reader, 1, null);
			obj.ObjectType = SqlHelper.GetFieldInt(reader, 2, 0);
			obj.IsAllowed = SqlHelper.GetFieldBool(reader, 3, false);
			return obj;
		}

		#endregion

		#region Misc...
		public static int GetColumnIndex(string columnName)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(columnName, "columnName");
			switch(columnName)
			{
				case ColumnNameForPropertyObjectName: return 0;
				case ColumnNameForPropertyBillingCode: return 1;
				case ColumnNameForPropertyObjectType: return 2;
				case ColumnNameForPropertyIsAllowed: return 3;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity BillingCodesExceptions", "columnName");
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Maps an entity attribute to its corresponding column</summary>
		/// <param name="attributeName">Name of the atribute to map</param>
		/// <returns>Name of the corresponding column</returns>
		/// <exception cref="System.ArgumentException">If attributeName does not exist within the entity BillingCodesExceptions</exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[BillingCodesExceptions54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Maps a list of entity attributes to their corresponding columns</summary>
		/// <param name="attributeNames">Name of the atributes to map</param>
		/// <returns>Name of the corresponding columns</returns>
		/// <exception cref="System.ArgumentNullException">If the <paramref name="attributeNames"/> list is null</exception>
		/// <exception cref="System.ArgumentException">If one of the entity attributes in the list does not exist within the entity BillingCodesExceptions</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] results = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				results[i] = Columns[BillingCodesExceptions54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return results;
		}
		#endregion

	}
	#endregion
}
