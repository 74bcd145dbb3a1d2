#pragma warning disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using System.Data.Common;
using System.CodeDom.Compiler;

using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	/// <summary>Implements the SQL storage for Role entities.</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("roles", Version = 10, FieldPrefix = "role", SerializedSchema = "#roleID!|roleFILTER|roleNAME|roleDESC")]
	[Serializable]
	public sealed class Roles54Table : IdentityBasedEntityStore<Role54Entity>
	{

		/// <summary>Name of the column "roleID"</summary>
		public const string ColumnNameForPropertyId = "roleID";
		/// <summary>Name of the column "roleFILTER"</summary>
		public const string ColumnNameForPropertyFilter = "roleFILTER";
		/// <summary>Name of the column "roleNAME"</summary>
		public const string ColumnNameForPropertyName = "roleNAME";
		/// <summary>Name of the column "roleDESC"</summary>
		public const string ColumnNameForPropertyDescription = "roleDESC";
		/// <summary>List of the names of each column in the associated SQL table</summary>
		public static readonly string[] Columns = new string[] { "roleID", "roleFILTER", "roleNAME", "roleDESC" };

		#region Constructors...

		/// <summary>Creates a table that stores instances of <see cref="Role54Entity"/></summary>
		/// <param name="repository">The repository that contains this table instance.</param>
		public Roles54Table(EntitySqlRepository repository)
			: base(repository, "roleID")
		{
		}

		internal Roles54Table(Roles54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region SELECT Queries...

		/// <summary>Prepares an SQL query to fetch the 'Role' entity from the 'roles' table</summary>
		/// <param name="proxy">SqlProxy that will execute the query</param>
		/// <param name="entity">Instance of '<see cref="Role54Entity"/>' that specifies the primary key of the entity instance to fetch.</param>
		/// <returns>SqlSelectQuery that can be executed to return the entity.</returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Role54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(Roles54Table.ColumnNameForPropertyId, entity.Id);
			return query;
		}

		#endregion

		#region INSERT Queries...

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Role54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;
			query.FirstIsSeed = true;

			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);

			return query;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Role54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 4;

			query.AddField(Roles54Table.ColumnNameForPropertyId);
			query.AddField(Roles54Table.ColumnNameForPropertyFilter);
			query.AddField(Roles54Table.ColumnNameForPropertyName);
			query.AddField(Roles54Table.ColumnNameForPropertyDescription);
		
			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Filter, 128);
			query.AddValue(entity.Name, 128);
			query.AddValue(entity.Description, 255);

			return query;
		}
		#endregion

		#region UPDATE Queries...

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Role54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Role54Entity entity, Role54Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Role54Entity entity, Role54Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);
			var isNew = before == null;

			query.ValuesCountHint = 4;

			if (isNew || entity.Filter != before.Filter) query.AddSetValueAscii(Roles54Table.ColumnNameForPropertyFilter, entity.Filter, 128);
			if (isNew || entity.Name != before.Name) query.AddSetValue(Roles54Table.ColumnNameForPropertyName, entity.Name, 128);
			if (isNew || entity.Description != before.Description) query.AddSetValue(Roles54Table.ColumnNameForPropertyDescription, entity.Description, 255);

			if (!query.HasValues)
			{ // no change!
				return null; // nothing to update!
			}

			if (before != null && entity.Id != before.Id)
			{ // you should not use an update query to change the ID!
				throw new InvalidOperationException("Cannot update entity Role because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}

			query.AddWhereEQ(Roles54Table.ColumnNameForPropertyId, entity.Id);

			return query;
		}

		#endregion

		#region SqlReader...

		public override Role54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Creates an instance of 'Role' from a reader using all the columns in their natural order</summary>
		/// <param name="reader">Reader that is currently positionned on a row that contains all the columns of the 'roles' table (in their natural order).</param>
		/// <returns>Instance of 'Role54Entity' filled with the values from the reader</returns>
		/// <exception cref="ArgumentNullException"> reader is null</exception>
		/// <exception cref="ArgumentException"> reader does not have exactly 4 fields</exception>
		public static Role54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 4) throw new ArgumentException("Expecting 4 fields (got " + reader.FieldCount.ToString(CultureInfo.InvariantCulture) + "). Check that you are reading from a Role table, and that the Database version is correct", "reader");

			var entity = new Role54Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			entity.Filter = SqlHelper.GetFieldString(reader, 1, null);
			entity.Name = SqlHelper.GetFieldString(reader, 2, null);
			entity.Description = SqlHelper.GetFieldString(reader, 3, null);
			return entity;
		}

		#endregion

		#region Columns...

		/// <summary>Returns the zero-based index of the specified column in a SqlDataReader</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch (columnName)
			{
				case Roles54Table.ColumnNameForPropertyId: { return 0; }
				case Roles54Table.ColumnNameForPropertyFilter: { return 1; }
				case Roles54Table.ColumnNameForPropertyName: { return 2; }
				case Roles54Table.ColumnNameForPropertyDescription: { return 3; }
				default: { throw new ArgumentException("The column '" + columnName + "' does not exist in entity Role", "columnName"); }
			}
		}

		/// <summary>Returns the SQL name of the column associated with an attribute, given its zero-based index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Roles54Table.Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");

			return Roles54Table.Columns[index];
		}

		/// <summary>Returns the SQL name of the column associated with the specified attribute</summary>
		public static string MapToColumn(string attributeName)
		{
			return Roles54Table.Columns[Roles54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns a list of SQL names of the columns associated with a serie of attributes</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Roles54Table.Columns[Roles54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

	}

}
#pragma warning restore
