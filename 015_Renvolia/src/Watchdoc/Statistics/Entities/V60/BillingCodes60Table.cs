namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Data.Common;
	using System.ComponentModel;

	[System.Serializable()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Renvolia.Data.Entities.EntitySqlSchema("billingcodes", Version=10, FieldPrefix="bc", SerializedSchema="bcVALUE!|bcLABEL|?bcDELETED|?bcHASANYPARENTDELETED|?bcSELECTABLE|#bcLEFT|#bcRIGHT|#bcDEPTH|bcRESERVED1|bcRESERVED2|bcRESERVED3|bcRESERVED4|bcRESERVED5|bcLOGINCREATION|@bcDATECREATION|bcLOGINLASTUPDATE|@bcDATELASTUPDATE|#bcMOVED")]
	public sealed class BillingCodes60Table : Renvolia.Data.Entities.EntityStore<BillingCodes60Entity>
	{
		#region Constants...

		/// <summary>Name of the column that maps the "value" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyValue = "bcVALUE";

		/// <summary>Name of the column that maps the "label" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyLabel = "bcLABEL";

		/// <summary>Name of the column that maps the "isDeleted" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyIsDeleted = "bcDELETED";

		/// <summary>Name of the column that maps the "hasParentDeleted" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyHasParentDeleted = "bcHASANYPARENTDELETED";

		/// <summary>Name of the column that maps the "isSelectable" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyIsSelectable = "bcSELECTABLE";

		/// <summary>Name of the column that maps the "left" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyLeft = "bcLEFT";

		/// <summary>Name of the column that maps the "right" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyRight = "bcRIGHT";

		/// <summary>Name of the column that maps the "depth" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyDepth = "bcDEPTH";

		/// <summary>Name of the column that maps the "reserved1" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyReserved1 = "bcRESERVED1";

		/// <summary>Name of the column that maps the "reserved2" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyReserved2 = "bcRESERVED2";

		/// <summary>Name of the column that maps the "reserved3" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyReserved3 = "bcRESERVED3";

		/// <summary>Name of the column that maps the "reserved4" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyReserved4 = "bcRESERVED4";

		/// <summary>Name of the column that maps the "reserved5" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyReserved5 = "bcRESERVED5";

		/// <summary>Name of the column that maps the "loginCreation" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyLoginCreation = "bcLOGINCREATION";

		/// <summary>Name of the column that maps the "dateCreation" property</summary>
		/// <remarks>This property matches a field of type DATETIME</remarks>
		public const string ColumnNameForPropertyDateCreation = "bcDATECREATION";

		/// <summary>Name of the column that maps the "loginLastUpdate" property</summary>
		/// <remarks>This property matches a field of type VARCHAR(255)</remarks>
		public const string ColumnNameForPropertyLoginLastUpdate = "bcLOGINLASTUPDATE";

		/// <summary>Name of the column that maps the "dateLastUpdate" property</summary>
		/// <remarks>This property matches a field of type DATETIME</remarks>
		public const string ColumnNameForPropertyDateLastUpdate = "bcDATELASTUPDATE";

		/// <summary>Name of the column that maps the "movedFlag" property</summary>
		/// <remarks>This property matches a field of type INT</remarks>
		public const string ColumnNameForPropertyMovedFlag = "bcMOVED";

		/// <summary>Array of all the columns defined in this table</summary>
		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyValue, ColumnNameForPropertyLabel, ColumnNameForPropertyIsDeleted, ColumnNameForPropertyHasParentDeleted, ColumnNameForPropertyIsSelectable, ColumnNameForPropertyLeft, ColumnNameForPropertyRight, ColumnNameForPropertyDepth, ColumnNameForPropertyReserved1, ColumnNameForPropertyReserved2, ColumnNameForPropertyReserved3, ColumnNameForPropertyReserved4, ColumnNameForPropertyReserved5, ColumnNameForPropertyLoginCreation, ColumnNameForPropertyDateCreation, ColumnNameForPropertyLoginLastUpdate, ColumnNameForPropertyDateLastUpdate, ColumnNameForPropertyMovedFlag
		};

		#endregion Constants...

		public BillingCodes60Table(Renvolia.Data.Entities.EntitySqlRepository repository)
			: base(repository)
		{ }

		internal BillingCodes60Table(BillingCodes60Table source, Renvolia.Data.Entities.EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#region Queries...

		public override Renvolia.Data.SqlSelectQuery GetSelectOneQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			// SELECT * FROM BillingCodes WHERE bcVALUE = @bcVALUE;
			var query = proxy.CreateSelectQuery("*", this);

			query.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		public override Renvolia.Data.SqlInsertQuery GetInsertQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 18;
			query.AddValue(entity.Value, 255);
			query.AddValue(entity.Label, 255);
			query.AddValue(entity.IsDeleted);
			query.AddValue(entity.HasParentDeleted);
			query.AddValue(entity.IsSelectable);
			query.AddValue(entity.Left);
			query.AddValue(entity.Right);
			query.AddValue(entity.Depth);
			query.AddValue(entity.Reserved1, 255);
			query.AddValue(entity.Reserved2, 255);
			query.AddValue(entity.Reserved3, 255);
			query.AddValue(entity.Reserved4, 255);
			query.AddValue(entity.Reserved5, 255);
			query.AddValue(entity.LoginCreation, 255);
			query.AddValueOrNULL(entity.DateCreation, DateTime.MinValue);
			query.AddValue(entity.LoginLastUpdate, 255);
			query.AddValue(entity.DateLastUpdate);
			query.AddValue(entity.MovedFlag);

			return query;
		}

		public override Renvolia.Data.SqlDeleteQuery GetDeleteQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		public override Renvolia.Data.SqlUpdateQuery GetUpdateAllFieldsQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}
		
		public override Renvolia.Data.SqlUpdateQuery GetUpdateModifiedFieldsQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity, BillingCodes60Entity previousState)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private Renvolia.Data.SqlUpdateQuery CreateUpdateQuery(Renvolia.Data.SqlProxy proxy, BillingCodes60Entity entity, BillingCodes60Entity before)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);
			bool fAllFields = before == null;
			query.ValuesCountHint = fAllFields ? 18 : 4;
			if (fAllFields || entity.Label != before.Label) query.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 255);
			if (fAllFields || entity.IsDeleted != before.IsDeleted) query.AddSetValue(ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			if (fAllFields || entity.HasParentDeleted != before.HasParentDeleted) query.AddSetValue(ColumnNameForPropertyHasParentDeleted, entity.HasParentDeleted);
			if (fAllFields || entity.IsSelectable != before.IsSelectable) query.AddSetValue(ColumnNameForPropertyIsSelectable, entity.IsSelectable);
			if (fAllFields || entity.Left != before.Left) query.AddSetValue(ColumnNameForPropertyLeft, entity.Left);
			if (fAllFields || entity.Right != before.Right) query.AddSetValue(ColumnNameForPropertyRight, entity.Right);
			if (fAllFields || entity.Depth != before.Depth) query.AddSetValue(ColumnNameForPropertyDepth, entity.Depth);
			if (fAllFields || entity.Reserved1 != before.Reserved1) query.AddSetValue(ColumnNameForPropertyReserved1, entity.Reserved1, 255);
			if (fAllFields || entity.Reserved2 != before.Reserved2) query.AddSetValue(ColumnNameForPropertyReserved2, entity.Reserved2, 255);
			if (fAllFields || entity.Reserved3 != before.Reserved3) query.AddSetValue(ColumnNameForPropertyReserved3, entity.Reserved3, 255);
			if (fAllFields || entity.Reserved4 != before.Reserved4) query.AddSetValue(ColumnNameForPropertyReserved4, entity.Reserved4, 255);
			if (fAllFields || entity.Reserved5 != before.Reserved5) query.AddSetValue(ColumnNameForPropertyReserved5, entity.Reserved5, 255);
			if (fAllFields || entity.LoginCreation != before.LoginCreation) query.AddSetValue(ColumnNameForPropertyLoginCreation, entity.LoginCreation, 255);
			if (fAllFields || entity.DateCreation != before.DateCreation) query.AddSetValue(ColumnNameForPropertyDateCreation, entity.DateCreation);
			if (fAllFields || entity.LoginLastUpdate != before.LoginLastUpdate) query.AddSetValue(ColumnNameForPropertyLoginLastUpdate, entity.LoginLastUpdate, 255);
			if (fAllFields || entity.DateLastUpdate != before.DateLastUpdate) query.AddSetValue(ColumnNameForPropertyDateLastUpdate, entity.DateLastUpdate);
			if (fAllFields || entity.MovedFlag != before.MovedFlag) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (!query.HasValues) return null;

			if (before != null && entity.Value != before.Value) throw new InvalidOperationException("Cannot update entity BillingCodes because primary key 'Value' has changed from '" + before.Value + "' to '" + entity.Value + "'!");
			query.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		#endregion Queries...


		#region Serialisation...

		public override BillingCodes60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Read a BillingCodes60Entity from a database query result</summary>
		/// <returns>Instance of a new BillingCodes60Entity filled with the current record, or null if the reader has already reached the end of the results</returns>
		public static BillingCodes60Entity FromReader(DbDataReader reader)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 18) throw new ArgumentException("Expecting 18 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a BillingCodes table, and that the Database version is correct", "reader");
			
			var item = new BillingCodes60Entity();
			item.Value = Renvolia.Data.SqlHelper.GetFieldString(reader, 0, null);
			item.Label = Renvolia.Data.SqlHelper.GetFieldString(reader, 1, null);
			item.IsDeleted = Renvolia.Data.SqlHelper.GetFieldBool(reader, 2, false);
			item.HasParentDeleted = Renvolia.Data.SqlHelper.GetFieldBool(reader, 3, false);
			item.IsSelectable = Renvolia.Data.SqlHelper.GetFieldBool(reader, 4, false);
			item.Left = Renvolia.Data.SqlHelper.GetFieldInt(reader, 5, 0);
			item.Right = Renvolia.Data.SqlHelper.GetFieldInt(reader, 6, 0);
			item.Depth = Renvolia.Data.SqlHelper.GetFieldInt(reader, 7, 0);
			item.Reserved1 = Renvolia.Data.SqlHelper.GetFieldString(reader, 8, null);
			item.Reserved2 = Renvolia.Data.SqlHelper.GetFieldString(reader, 9, null);
			item.Reserved3 = Renvolia.Data.SqlHelper.GetFieldString(reader, 10, null);
			item.Reserved4 = Renvolia.Data.SqlHelper.GetFieldString(reader, 11, null);
			item.Reserved5 = Renvolia.Data.SqlHelper.GetFieldString(reader, 12, null);
			item.LoginCreation = Renvolia.Data.SqlHelper.GetFieldString(reader, 13, null);
			item.DateCreation = Renvolia.Data.SqlHelper.GetFieldDate(reader, 14, DateTime.MinValue);
			item.LoginLastUpdate = Renvolia.Data.SqlHelper.GetFieldString(reader, 15, null);
			item.DateLastUpdate = Renvolia.Data.SqlHelper.GetFieldDateNullable(reader, 16, null);
			item.MovedFlag = Renvolia.Data.SqlHelper.GetFieldIntNullable(reader, 17, null);

			return item;

		}

		#endregion Serialisation...

		#region Mapping...

		/// <summary>Return the index of a column, based on its name</summary>
		/// <exception cref="System.ArgumentException">If the name is not a valid column name for this entity</exception>
		public static int GetColumnIndex(string columnName)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(columnName, "columnName");

			switch (columnName)
			{
				case ColumnNameForPropertyValue: return 0;
				case ColumnNameForPropertyLabel: return 1;
				case ColumnNameForPropertyIsDeleted: return 2;
				case ColumnNameForPropertyHasParentDeleted: return 3;
				case ColumnNameForPropertyIsSelectable: return 4;
				case ColumnNameForPropertyLeft: return 5;
				case ColumnNameForPropertyRight: return 6;
				case ColumnNameForPropertyDepth: return 7;
				case ColumnNameForPropertyReserved1: return 8;
				case ColumnNameForPropertyReserved2: return 9;
				case ColumnNameForPropertyReserved3: return 10;
				case ColumnNameForPropertyReserved4: return 11;
				case ColumnNameForPropertyReserved5: return 12;
				case ColumnNameForPropertyLoginCreation: return 13;
				case ColumnNameForPropertyDateCreation: return 14;
				case ColumnNameForPropertyLoginLastUpdate: return 15;
				case ColumnNameForPropertyDateLastUpdate: return 16;
				case ColumnNameForPropertyMovedFlag: return 17;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity BillingCodes", "columnName");
		}

		/// <summary>Return the name of a column, based on its index</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If the index does not correspond to an existing column</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Map the name of a property in this entity, and return the name of the corresponding SQL column</summary>
		/// <returns>Name of the column with the specified attribute name</returns>
		/// <exception cref="System.ArgumentException">If the name is not a valid property name for this entity</exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[BillingCodes60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Map a sequence of property names, and return an array of the corresponding SQL columns names</summary>
		/// <returns>Array of columns that map to the specified attributes</returns>
		/// <exception cref="System.ArgumentException">If an element in the list of properties names is not a valid property name for this entity</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] results = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				results[i] = Columns[BillingCodes60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return results;
		}

		#endregion Mapping...

	}

}
