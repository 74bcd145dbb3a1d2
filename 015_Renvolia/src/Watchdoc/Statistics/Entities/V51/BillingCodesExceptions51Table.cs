using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Data.Entities;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Table/Type definition...

	/// <summary>
	/// Holds informations about Table [BillingCodesExceptions]
	/// </summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("billingcodesexceptions", Version = 10, FieldPrefix = "bce", SerializedSchema = "bceOBJECTNAME!|bceBILLINGCODE!|#bceOBJECTTYPE!|?bceALLOWED")]
	public sealed class BillingCodesExceptions51Table : EntityStore<BillingCodesExceptions51Entity>
	{

		public const string ColumnNameForPropertyObjectName = "bceOBJECTNAME";
		public const string ColumnNameForPropertyBillingCode = "bceBILLINGCODE";
		public const string ColumnNameForPropertyObjectType = "bceOBJECTTYPE";
		public const string ColumnNameForPropertyIsAllowed = "bceALLOWED";

		public BillingCodesExceptions51Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal BillingCodesExceptions51Table(BillingCodesExceptions51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#region IEntitySqlStore Members

		/// <summary>Return the SQL query to load a specific entity using its unique identifier.</summary>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return query;
		}

		/// <summary>Return the query to insert a new entity in the Store.</summary>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.AddValue(entity.ObjectName, 128);
			query.AddValue(entity.BillingCode, 255);
			query.AddValue(entity.ObjectType);
			query.AddValue(entity.IsAllowed);
			return query;
		}

		/// <summary>Return the query to delete an existing entity in the Store.</summary>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return query;
		}

		/// <summary>Return the query to update an existing entity in the Store. All fields will be udpdated regardless of the values or tracking status. Will return NULL if the entity has not been modified.</summary>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Return the query to update an existing entity in the Store. Only field that have been modified since the specified state will be updated. Will return NULL if the entity has not been modified.</summary>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity, BillingCodesExceptions51Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Reusable implementation that will generate a WHERE query to update either all or only modified field</summary>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, BillingCodesExceptions51Entity entity, BillingCodesExceptions51Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			bool allFields = before == null;

			query.ValuesCountHint = 4;
			if (allFields || entity.IsAllowed != before.IsAllowed) query.AddSetValue(ColumnNameForPropertyIsAllowed, entity.IsAllowed);

			// if no column has changed, then no update will be performed
			if (!query.HasValues) return null;

			if (before != null && entity.ObjectName != before.ObjectName) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectName' has changed from '" + before.ObjectName + "' to '" + entity.ObjectName + "'!");
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			if (before != null && entity.BillingCode != before.BillingCode) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'BillingCode' has changed from '" + before.BillingCode + "' to '" + entity.BillingCode + "'!");
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			if (before != null && entity.ObjectType != before.ObjectType) throw new InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectType' has changed from '" + before.ObjectType + "' to '" + entity.ObjectType + "'!");
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return query;
		}

		/// <summary>Deserialize an entity from the database. The reader's cursor MUST already been positionned on a valid row.</summary>
		public override BillingCodesExceptions51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}
		#endregion

		/// <summary>
		/// Create a new entity instance and initialize it from the specified IDataRecord
		/// </summary>
		public static BillingCodesExceptions51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 4)
				throw new ArgumentException("Expecting 4 fields (got "+reader.FieldCount+"). Check that you are reading from a BillingCodesExceptions table, and that the Database version is correct", "reader");

			BillingCodesExceptions51Entity entity = new BillingCodesExceptions51Entity();

			entity.ObjectName = SqlHelper.GetFieldString(reader, 0);
			entity.BillingCode = SqlHelper.GetFieldString(reader, 1);
			entity.ObjectType = SqlHelper.GetFieldInt(reader, 2);
			entity.IsAllowed = SqlHelper.GetFieldBool(reader, 3);

			return entity;
		}

		public static readonly string[] Columns = new[] {
			ColumnNameForPropertyObjectName,
			ColumnNameForPropertyBillingCode,
			ColumnNameForPropertyObjectType,
			ColumnNameForPropertyIsAllowed,
		};

		/// <summary>Returns the zero-based index of a column in this entity, or throw an argument exception if the column name is not valid</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case ColumnNameForPropertyObjectName: return 0;
				case ColumnNameForPropertyBillingCode: return 1;
				case ColumnNameForPropertyObjectType: return 2;
				case ColumnNameForPropertyIsAllowed: return 3;
				default:
					throw new ArgumentException("The column '" + columnName + "' does not exist in entity BillingCodesExceptions", "columnName");
			}
		}

		/// <summary>Returns the name of the column, using its zero-based index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}
		/// <summary>Returns the column that is tied to a property of the entity</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[BillingCodesExceptions51Type.Instance.GetAttributeIndex(attributeName)];
		}
		/// <summary>Returns the list of columns that are tied to one or several properties of the entity</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for(int i=0;i<attributeNames.Length;i++)
			{
				columns[i] = Columns[BillingCodesExceptions51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}
	#endregion
}
#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
