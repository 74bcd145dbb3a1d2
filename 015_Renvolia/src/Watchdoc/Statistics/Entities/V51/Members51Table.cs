using System;
using Renvolia.Data;
using System.Data.Common;
using Renvolia.Data.Entities;

using Renvolia.Diagnostics.Contracts;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;


#pragma warning disable RS1024 // Symbols should be compared for equality

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>
	/// Represents the 'members' table in the 'stats' database
	/// </summary>
	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("members", SerializedSchema = "#mbrDOC|#mbrROLE", Version = 10, FieldPrefix = "mbr")]
	[Serializable]
	public sealed class Members51Table : EntityStore<Member51Entity>
	{
		/// <summary>Name of the properties mapped onto by the 'DocId' column</summary>
		public const string ColumnNameForPropertyDocId = "mbrDOC";
		/// <summary>Name of the properties mapped onto by the 'RoleId' column</summary>
		public const string ColumnNameForPropertyRoleId = "mbrROLE";

		#region Table Mapping

		/// <summary>List of columns used by the table 'members')</summary>
		public static readonly string[] Columns = new string[2]
		{
			ColumnNameForPropertyDocId, // [mbrDOC]
			ColumnNameForPropertyRoleId // [mbrROLE]
		};


		/// <summary>Returns the index of the column that matches a certain name</summary>
		/// <param name="columnName">Name of the column to lookup</param>
		/// <returns>Index of the column (base 0)</returns>
		/// <exception cref="System.ArgumentException">If no column does not match the name <paramref name="columnName"/></exception>
		/// <exception cref="System.ArgumentNullException">If <paramref name="columnName"/> is null</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
			{
				case ColumnNameForPropertyDocId: return 0;
				case ColumnNameForPropertyRoleId: return 1;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Member", nameof(columnName));
			}
		}

		/// <summary>Returns the name of the column with the matching index</summary>
		/// <param name="index">Index of the column in the table (base 0)</param>
		/// <returns>Name of the column (case sensitive)</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is outside the bounds of the array</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Convert the name 'attributeName' of a property into the corresponding column name in the SQL database</summary>
		public static string MapToColumn(string attributeName)
		{
			return Members51Table.Columns[Members51Type.Instance.GetAttributeIndex(attributeName)];
		}
		/// <summary>Convert a list of attribute names into the array containing the mapped name for each one (in the same order)</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Members51Table.Columns[Members51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}


		#endregion

		#region Constructors...

		/// <summary>Create a new instance of this table</summary>
		public Members51Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		/// <summary>Clone this table, with a new repository</summary>
		/// <param name="source"></param>
		/// <param name="repository"></param>
		internal Members51Table(Members51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region Save...

		/// <summary>Create an INSERT command from this entity</summary>
		/// <param name="proxy">SqlProxy that needs this command</param>
		/// <param name="entity">Entity instance to serialize</param>
		/// <returns>Command prepared to save the specified entity</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="entity"/> is null</exception>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Member51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var insert = proxy.CreateInsertQuery(this);
			insert.FieldsCountHint = 2;

			insert.AddValueOrNULL(entity.DocId, -1L); // mbrDOC
			insert.AddValueOrNULL(entity.RoleId, -1L); // mbrROLE

			return insert;
		}

		/// <summary>Create a DELETE command from this entity</summary>
		/// <param name="proxy">SqlProxy that needs this command</param>
		/// <param name="entity">Entity instance to serialize</param>
		/// <returns>Command prepared to save the specified entity</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="entity"/> is null</exception>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, Member51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var delete = proxy.CreateDeleteQuery(this);

			return delete;
		}

		/// <summary>Create a UPDATE command from this entity</summary>
		/// <param name="proxy">SqlProxy that needs this command</param>
		/// <param name="entity">Entity instance to serialize</param>
		/// <returns>Command prepared to save the specified entity, or null if the entity does not contain any updatable columns</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="entity"/> is null</exception>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Member51Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create a UPDATE command from this entity</summary>
		/// <param name="proxy">SqlProxy that needs this command</param>
		/// <param name="entity">Entity instance to serialize</param>
		/// <param name="previousState">Previous state of the entity</param>
		/// <returns>Command prepared to save the specified entity, or null if the entity did not changed</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="entity"/> is null</exception>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Member51Entity entity, Member51Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Member51Entity entity, Member51Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			SqlUpdateQuery update = proxy.CreateUpdateQuery(this);

			bool allFields = (before == null);
			update.ValuesCountHint = 2;

			if (allFields || entity.DocId != before.DocId) update.AddSetValueOrNULL(Members51Table.ColumnNameForPropertyDocId, entity.DocId, -1L); // mbrDOC
			if (allFields || entity.RoleId != before.RoleId) update.AddSetValueOrNULL(Members51Table.ColumnNameForPropertyRoleId, entity.RoleId, -1L); // mbrROLE

			if (!update.HasValues) return null;
			return update;
		}

		#endregion

		/// <summary>Deserialize a DataReader into an instance of the associated entity class</summary>
		/// <remarks>The reader is NOT closed, and is expected to be on the row to read on the current thread</remarks>
		public override Member51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Deserialize a DataReader into an instance of the associated entity class</summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static Member51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 2) throw new ArgumentException("Expecting 2 fields (got " + reader.FieldCount + "). Check that you are reading from a Member table, and that the Database version is correct", nameof(reader));
			var entity = new Member51Entity();
			// all columns
			entity.DocId = SqlHelper.GetFieldLong(reader, 0, -1L); // [mbrDOC] (key)
			entity.RoleId = SqlHelper.GetFieldLong(reader, 1, -1L); // [mbrROLE]
			return entity;
		}
	}
}
