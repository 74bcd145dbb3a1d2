using System;
using System.Data.Common;
using Renvolia;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using System.CodeDom.Compiler;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
#pragma warning disable 1591

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("mfpcounters", Version = 10, FieldPrefix = "uc", SerializedSchema = "ucUSER!|ucQUEUE!|#ucCOOKIE|@ucLASTCHECK|#ucCNT1|#ucCNT2|#ucCNT3|#ucCNT4|#ucCNT5|#ucCNT6|#ucCNT7|#ucCNT8|#ucCNT9|#ucCNTA")]
	public sealed class MfpCounters54Table : EntityStore<MfpCounter54Entity>
	{

		#region Columns...

		public const string ColumnNameForPropertyUser = "ucUSER";

		public const string ColumnNameForPropertyQueueId = "ucQUEUE";

		public const string ColumnNameForPropertyCookie = "ucCOOKIE";

		public const string ColumnNameForPropertyLaskCheck = "ucLASTCHECK";

		public const string ColumnNameForPropertyCounter1 = "ucCNT1";

		public const string ColumnNameForPropertyCounter2 = "ucCNT2";

		public const string ColumnNameForPropertyCounter3 = "ucCNT3";

		public const string ColumnNameForPropertyCounter4 = "ucCNT4";

		public const string ColumnNameForPropertyCounter5 = "ucCNT5";

		public const string ColumnNameForPropertyCounter6 = "ucCNT6";

		public const string ColumnNameForPropertyCounter7 = "ucCNT7";

		public const string ColumnNameForPropertyCounter8 = "ucCNT8";

		public const string ColumnNameForPropertyCounter9 = "ucCNT9";

		public const string ColumnNameForPropertyCounterA = "ucCNTA";

		#endregion

		public MfpCounters54Table(EntitySqlRepository repository) : base(repository) { }

		internal MfpCounters54Table(MfpCounters54Table source, EntitySqlRepository repository) : base(source, repository) { }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, MfpCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ascii: true);
			return q;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, MfpCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 14;
			q.AddValue(entity.User, 64);
			q.AddValueAscii(entity.QueueId, 64);
			q.AddValue(entity.Cookie);
			q.AddValueOrNULL(entity.LaskCheck, DateTime.MinValue);
			q.AddValue(entity.Counter1);
			q.AddValue(entity.Counter2);
			q.AddValue(entity.Counter3);
			q.AddValue(entity.Counter4);
			q.AddValue(entity.Counter5);
			q.AddValue(entity.Counter6);
			q.AddValue(entity.Counter7);
			q.AddValue(entity.Counter8);
			q.AddValue(entity.Counter9);
			q.AddValue(entity.CounterA);
			return q;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, MfpCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ascii: true);
			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, MfpCounter54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, MfpCounter54Entity entity, MfpCounter54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, MfpCounter54Entity entity, MfpCounter54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateUpdateQuery(this);

			var create = (before == null);
			q.ValuesCountHint = 14;
			if (create || entity.Cookie != before.Cookie)
			{
				q.AddSetValue(ColumnNameForPropertyCookie, entity.Cookie);
			}
			if (create || entity.LaskCheck != before.LaskCheck)
			{
				q.AddSetValue(ColumnNameForPropertyLaskCheck, entity.LaskCheck);
			}
			if (create || entity.Counter1 != before.Counter1)
			{
				q.AddSetValue(ColumnNameForPropertyCounter1, entity.Counter1);
			}
			if (create || entity.Counter2 != before.Counter2)
			{
				q.AddSetValue(ColumnNameForPropertyCounter2, entity.Counter2);
			}
			if (create || entity.Counter3 != before.Counter3)
			{
				q.AddSetValue(ColumnNameForPropertyCounter3, entity.Counter3);
			}
			if (create || entity.Counter4 != before.Counter4)
			{
				q.AddSetValue(ColumnNameForPropertyCounter4, entity.Counter4);
			}
			if (create || entity.Counter5 != before.Counter5)
			{
				q.AddSetValue(ColumnNameForPropertyCounter5, entity.Counter5);
			}
			if (create || entity.Counter6 != before.Counter6)
			{
				q.AddSetValue(ColumnNameForPropertyCounter6, entity.Counter6);
			}
			if (create || entity.Counter7 != before.Counter7)
			{
				q.AddSetValue(ColumnNameForPropertyCounter7, entity.Counter7);
			}
			if (create || entity.Counter8 != before.Counter8)
			{
				q.AddSetValue(ColumnNameForPropertyCounter8, entity.Counter8);
			}
			if (create || entity.Counter9 != before.Counter9)
			{
				q.AddSetValue(ColumnNameForPropertyCounter9, entity.Counter9);
			}
			if (create || entity.CounterA != before.CounterA)
			{
				q.AddSetValue(ColumnNameForPropertyCounterA, entity.CounterA);
			}

			if (!q.HasValues)
			{
				return null;
			}

			if (before != null && entity.User != before.User)
			{
				throw new InvalidOperationException($"Cannot update entity MfpCounter because primary key 'User' has changed from '{before.User}' to '{entity.User}'!");
			}
			q.AddWhereEQ(ColumnNameForPropertyUser, entity.User);
			if (before != null && entity.QueueId != before.QueueId)
			{
				throw new InvalidOperationException($"Cannot update entity MfpCounter because primary key 'QueueId' has changed from '{before.QueueId}' to '{entity.QueueId}'!");
			}
			q.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId, ascii: true);
			return q;
		}

		public override MfpCounter54Entity LoadItem(DbDataReader reader)
		{
			return MfpCounters54Table.FromReader(reader);
		}

		public static MfpCounter54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 14)
			{
				throw new ArgumentException($"Expecting 14 fields (got {reader.FieldCount}). Check that you are reading from a MfpCounter table, and that the Database version is correct", nameof(reader));
			}

			var item = new MfpCounter54Entity();

			item.User = SqlHelper.GetFieldString(reader, 0, default);
			item.QueueId = SqlHelper.GetFieldString(reader, 1, default);
			item.Cookie = SqlHelper.GetFieldLong(reader, 2, 0);
			item.LaskCheck = SqlHelper.GetFieldDate(reader, 3, default);
			item.Counter1 = SqlHelper.GetFieldInt(reader, 4, 0);
			item.Counter2 = SqlHelper.GetFieldInt(reader, 5, 0);
			item.Counter3 = SqlHelper.GetFieldInt(reader, 6, 0);
			item.Counter4 = SqlHelper.GetFieldInt(reader, 7, 0);
			item.Counter5 = SqlHelper.GetFieldInt(reader, 8, 0);
			item.Counter6 = SqlHelper.GetFieldInt(reader, 9, 0);
			item.Counter7 = SqlHelper.GetFieldInt(reader, 10, 0);
			item.Counter8 = SqlHelper.GetFieldInt(reader, 11, 0);
			item.Counter9 = SqlHelper.GetFieldInt(reader, 12, 0);
			item.CounterA = SqlHelper.GetFieldInt(reader, 13, 0);
			return item;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
			{
				case ColumnNameForPropertyUser: { return 0; }
				case ColumnNameForPropertyQueueId: { return 1; }
				case ColumnNameForPropertyCookie: { return 2; }
				case ColumnNameForPropertyLaskCheck: { return 3; }
				case ColumnNameForPropertyCounter1: { return 4; }
				case ColumnNameForPropertyCounter2: { return 5; }
				case ColumnNameForPropertyCounter3: { return 6; }
				case ColumnNameForPropertyCounter4: { return 7; }
				case ColumnNameForPropertyCounter5: { return 8; }
				case ColumnNameForPropertyCounter6: { return 9; }
				case ColumnNameForPropertyCounter7: { return 10; }
				case ColumnNameForPropertyCounter8: { return 11; }
				case ColumnNameForPropertyCounter9: { return 12; }
				case ColumnNameForPropertyCounterA: { return 13; }
			}
			throw new ArgumentException($"The column '{columnName}' does not exist in entity MfpCounter", nameof(columnName));
		}

		public static readonly string[] Columns = [
			ColumnNameForPropertyUser, ColumnNameForPropertyQueueId, ColumnNameForPropertyCookie, ColumnNameForPropertyLaskCheck, ColumnNameForPropertyCounter1, ColumnNameForPropertyCounter2, ColumnNameForPropertyCounter3, ColumnNameForPropertyCounter4, ColumnNameForPropertyCounter5, ColumnNameForPropertyCounter6, ColumnNameForPropertyCounter7, ColumnNameForPropertyCounter8, ColumnNameForPropertyCounter9, ColumnNameForPropertyCounterA
		];

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= MfpCounters54Table.Columns.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			}
			return MfpCounters54Table.Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return MfpCounters54Table.Columns[MfpCounters54Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for(int i=0;i<attributeNames.Length;i++)
			{
				columns[i] = MfpCounters54Table.Columns[MfpCounters54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}

#pragma warning restore 1591
}
