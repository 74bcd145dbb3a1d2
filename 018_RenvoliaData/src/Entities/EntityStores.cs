using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Data.Entities
{
	/// <summary>Base class for stores in SQL tables that uses an Identity key</summary>
	/// <typeparam name="TEntityInfo">Type of the EntityInfo class used in this store.</typeparam>
	[Serializable]
	public abstract class IdentityBasedEntityStore<TEntityInfo> : UniqueKeyEntityStore<long, TEntityInfo> where TEntityInfo : UniqueKeyEntityInfo<long>
	{
		/// <summary>Constructor</summary>
		/// <param name="provider">Database provider used to communicate with DB</param>
		/// <param name="columnId">Name of the column used for storing the primary key</param>
		protected IdentityBasedEntityStore(EntitySqlRepository provider, string columnId)
			: base(provider, columnId)
		{
		}

		protected IdentityBasedEntityStore(IdentityBasedEntityStore<TEntityInfo> source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <summary>Add a WHERE clause using the ID</summary>
		/// <typeparam name="TQuery">Type of query object</typeparam>
		/// <param name="query">Query on which to add the clause</param>
		/// <param name="id">Value to compare</param>
		protected override void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, long id)
		{
			// -1 marks an item not yet inserted, since Insert rejects any other Id. The key is
			// then compared with NULL instead of -1, so no stored row is selected.
			if (id == -1)
			{ // Empty, cannot exist
				query.AddWhereNULL(m_columnId);
			}
			else
			{ // Restrict to specified ID
				query.AddWhereEQ(m_columnId, id);
			}
		}

		/// <summary>Insert a new instance in the table</summary>
		/// <param name="item">Item to insert</param>
		/// <param name="transaction">Optional SQL transaction under wich to execute this operation</param>
		/// <returns>Inserted data item</returns>
		public override TEntityInfo Insert(TEntityInfo item, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));

			var proxy = this.Proxy;
			if (proxy == null) throw new InvalidOperationException("No SqlProxy specified");

			// If the Id already exist, this is an error!
			if (item.Id != -1) throw new InvalidOperationException(String.Format("Item #{0} already exist in table {1}", item.Id, TableName));

			if (Sioux.IsProfile) Sioux.Profile("Adding new item to identity table " + this.TableName + " ...");

			// The insert and the provider's last-identity query go through in one call with the
			// transaction. The -1 fallback applies when no usable identity comes back, leaving the
			// item marked as not inserted.
			var iq = GetInsertQuery(proxy, item);
			// append the "SELECT LAST_INSERT_ID()" if necessary
			var id = SqlHelper.ObjectToLong(this.Repository.ExecuteNonQueryThenScalar(iq, proxy.GetLastIdentityQuery(this.TableName, this.PrimaryKey), transaction), -1);
			// The caller's instance gets its key in place and is the one returned; no copy is
			// made.
			item.Id = id;

			if (Sioux.IsProfile) Sioux.Profile(String.Format("Added new item #{0} to identity table {1}", id, this.TableName));

			return item;
		}

		public override string ToTrackingId(long key)
		{
			return ConvertToTrackingId(key);
		}

		public override long ParseTrackingId(string id)
		{
			return ConvertToKey(id);
		}

		/// <summary>
		/// Invariant culture keeps tracking ids independent of the thread culture, so ConvertToKey
		/// reads them back: 42 gives "42" and back.
		/// </summary>
		public static string ConvertToTrackingId(long id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws FormatException for non-numeric text and OverflowException outside the long
		/// range; a null string gives 0.
		/// </summary>
		public static long ConvertToKey(string trackingId)
		{
			return Convert.ToInt64(trackingId, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Type.Name of a generic type omits its type arguments, so every entity type logs under
		/// the same "IdentityBasedEntityStore`1" name.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", typeof(IdentityBasedEntityStore<TEntityInfo>).Name);

	}

	/// <summary>Base class for stores in SQL tables that use a String key</summary>
	/// <typeparam name="TEntityInfo">Type of the EntityInfo class used in this store.</typeparam>
	[Serializable]
	public abstract class StringBasedEntityStore<TEntityInfo> : UniqueKeyEntityStore<string, TEntityInfo> where TEntityInfo : UniqueKeyEntityInfo<string>
	{
		/// <summary>Constructor</summary>
		/// <param name="provider">Database provider used to communicate with DB</param>
		/// <param name="columnId">Name of the column used for storing the primary key</param>
		protected StringBasedEntityStore(EntitySqlRepository provider, string columnId)
			: base(provider, columnId)
		{
		}

		protected StringBasedEntityStore(StringBasedEntityStore<TEntityInfo> source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <summary>Add a WHERE clause using the String key</summary>
		/// <typeparam name="TQuery">Type of query object</typeparam>
		/// <param name="query">Query on which to add the clause</param>
		/// <param name="id">Value to compare</param>
		protected override void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, string id)
		{
			//Note: forceAsText: true because otherwise (with PostgreSQL at least) the query planer has a fit and decide to table-scan/seqscan
			query.AddWhereEQ(m_columnId, id, true);
		}

		public override string ToTrackingId(string key)
		{
			return ConvertToTrackingId(key);
		}

		public override string ParseTrackingId(string id)
		{
			return ConvertToKey(id);
		}

		/// <summary>
		/// Key and tracking id are the same text, null included.
		/// </summary>
		public static string ConvertToTrackingId(string id)
		{
			return id;
		}

		public static string ConvertToKey(string trackingId)
		{
			return trackingId;
		}

	}

	/// <summary>Base class for stores in SQL tables that use a GUID key</summary>
	/// <typeparam name="TEntityInfo">Type of the EntityInfo class used in this store.</typeparam>
	[Serializable]
	public abstract class GuidBasedEntityStore<TEntityInfo> : UniqueKeyEntityStore<Guid, TEntityInfo> where TEntityInfo : UniqueKeyEntityInfo<Guid>
	{
		/// <summary>Constructor</summary>
		/// <param name="provider">Database provider used to communicate with DB</param>
		/// <param name="columnId">Name of the column used for storing the primary key</param>
		protected GuidBasedEntityStore(EntitySqlRepository provider, string columnId)
			: base(provider, columnId)
		{
		}

		protected GuidBasedEntityStore(GuidBasedEntityStore<TEntityInfo> source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <summary>Add a WHERE clause using the Guid</summary>
		/// <typeparam name="TQuery">Type of query object</typeparam>
		/// <param name="query">Query on which to add the clause</param>
		/// <param name="id">Value to compare</param>
		protected override void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, Guid id)
		{
			query.AddWhereEQ(m_columnId, id);
		}

		public override string ToTrackingId(Guid key)
		{
			return ConvertToTrackingId(key);
		}

		public override Guid ParseTrackingId(string id)
		{
			return ConvertToKey(id);
		}

		public static string ConvertToTrackingId(Guid id)
		{
			// "D" is the hyphenated 36-character form.
			return id.ToString("D");
		}

		public static Guid ConvertToKey(string trackingId)
		{
			// Guid.Parse also accepts the N, B and P forms, so several tracking ids can map to one
			// key. Null throws ArgumentNullException.
			return Guid.Parse(trackingId);
		}
	}

	/// <summary>Base class for stores in SQL tables that use a date as key</summary>
	/// <typeparam name="TEntityInfo">Type of the EntityInfo class used in this store.</typeparam>
	/// <remarks>
	/// The keys IDs are the offset of days since {2005-01-01}
	/// </remarks>
	public abstract class DateDimensionEntityStore<TEntityInfo> : UniqueKeyEntityStore<int, TEntityInfo>
		where TEntityInfo : DateDimensionEntityInfo
	{
		/// <summary>{2005-01-01}</summary>
		public static readonly DateTime DateOrigin = new DateTime(2005, 1, 1);

		/// <summary>Column in the SQL table storing the Date values</summary>
		protected string m_columnDate;

		protected DateDimensionEntityStore(EntitySqlRepository provider, string columnId, string columnDate)
			: base(provider, columnId)
		{
			Contract.NotNull(columnDate, nameof(columnDate));

			m_columnDate = columnDate;
		}

		protected DateDimensionEntityStore(DateDimensionEntityStore<TEntityInfo> source, EntitySqlRepository repository)
			: base(source, repository)
		{
			this.m_columnDate = source.m_columnDate;
		}

		/// <summary>Add a WHERE clause using the Id</summary>
		/// <typeparam name="TQuery">Type of query object</typeparam>
		/// <param name="query">Query on which to add the clause</param>
		/// <param name="id">Value to compare</param>
		protected override void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, int id)
		{
			// Any negative id counts as empty, including the -1 from GetIdFromDate and ids of
			// dates before DateOrigin.
			if (id < 0)
			{ // Empty, cannot exist
				query.AddWhereNULL(m_columnId);
			}
			else
			{ // Restrict to specified ID
				query.AddWhereEQ(m_columnId, id);
			}
		}

		public static int GetIdFromDate(DateTime date)
		{
			// MinValue and MaxValue stand for "no date" and map to the empty id -1.
			if (date == DateTime.MinValue || date == DateTime.MaxValue) return -1;
			// Whole days since DateOrigin, truncated, with the time of day dropped: DateOrigin
			// plus 59 days and 18 hours gives 59.
			return (int)(date.Subtract(DateOrigin).Ticks / TimeSpan.TicksPerDay);
		}

		public static DateTime GetDateFromId(int id)
		{
			if (id < 0) return DateTime.MinValue;
			var origin = DateOrigin;
			// Always midnight, so GetDateFromId(GetIdFromDate(d)) equals d.Date for d on or after
			// DateOrigin.
			return origin.AddDays(id);
		}

		public TEntityInfo Select(DateTime date)
		{
			// Sentinel dates return null without querying the database.
			if (date == DateTime.MinValue || date == DateTime.MaxValue) return default(TEntityInfo);
			return base.Select(GetIdFromDate(date));
		}

		public int FindMinDate()
		{
			// The result is a day offset, not a date, and GetDateFromId converts it. An empty
			// table yields NULL, which becomes -1 and then DateTime.MinValue.
			var query = this.Proxy.CreateSelectQuery("MIN(" + m_columnId + ")", this);
			return SqlHelper.ObjectToInt(this.Repository.ExecuteScalar(query), -1);
		}

		public int FindMaxDate()
		{
			var query = this.Proxy.CreateSelectQuery("MAX(" + m_columnId + ")", this);
			return SqlHelper.ObjectToInt(this.Repository.ExecuteScalar(query), -1);
		}

		public override string ToTrackingId(int key)
		{
			return ConvertToTrackingId(key);
		}

		public override int ParseTrackingId(string id)
		{
			return ConvertToKey(id);
		}

		public static string ConvertToTrackingId(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}

		public static int ConvertToKey(string trackingId)
		{
			return Convert.ToInt32(trackingId, CultureInfo.InvariantCulture);
		}

	}

	/// <summary>Base class for stores in SQL tables that use a time of day as key</summary>
	/// <typeparam name="TEntityInfo">Type of the EntityInfo class used in this store.</typeparam>
	/// <remarks>
	/// The keys IDs are the offsets of minutes from the start of the day [0,1440[
	/// </remarks>
	public abstract class TimeDimensionEntityStore<TEntityInfo> : UniqueKeyEntityStore<int, TEntityInfo>
		where TEntityInfo : TimeDimensionEntityInfo
	{
		/// <summary>
		/// 1440, so valid ids run from 0 to 1439.
		/// </summary>
		public const int MinutesPerDay = 24 * 60;

		/// <summary>Column in the SQL table storing the Time values</summary>
		protected string m_columnTime;

		protected TimeDimensionEntityStore(EntitySqlRepository provider, string columnId, string columnTime)
			: base(provider, columnId)
		{
			Contract.NotNull(columnTime, nameof(columnTime));
			m_columnTime = columnTime;
		}

		protected TimeDimensionEntityStore(TimeDimensionEntityStore<TEntityInfo> source, EntitySqlRepository repository)
			: base(source, repository)
		{
			this.m_columnTime = source.m_columnTime;
		}

		/// <summary>Add a WHERE clause using the Id</summary>
		/// <typeparam name="TQuery">Type of query object</typeparam>
		/// <param name="query">Query on which to add the clause</param>
		/// <param name="id">Value to compare</param>
		protected override void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, int id)
		{
			// Negative ids, including -1 and the negative spans from GetIdFromTime, never match a
			// stored row.
			if (id < 0)
			{ // Empty, cannot exist
				query.AddWhereNULL(m_columnId);
			}
			else
			{ // Restrict to specified ID
				query.AddWhereEQ(m_columnId, id);
			}
		}

		public static int GetIdFromDate(DateTime date)
		{
			if (date == DateTime.MinValue || date == DateTime.MaxValue) return -1;
			// Seconds are truncated: 13:45:59 gives 825.
			int id = (int)date.TimeOfDay.TotalMinutes;
			if (id >= MinutesPerDay) return -1;
			return id;
		}

		public static DateTime GetDateFromId(int id, DateTime day)
		{
			if (id < 0) return DateTime.MinValue;
			// Ids past the end of the day map to MaxValue rather than rolling into the next day.
			if (id >= MinutesPerDay) return DateTime.MaxValue;
			// day.Date drops any time part of day, so the result is that day's midnight plus id
			// minutes: id 90 gives 01:30.
			return day.Date.AddMinutes(id);
		}

		public static int GetIdFromTime(TimeSpan time)
		{
			if (time == TimeSpan.MinValue || time == TimeSpan.MaxValue) return -1;
			// A span of one day or more gives -1. A negative span gives a negative id (-00:30
			// gives -30), not -1.
			int id = (int)time.TotalMinutes;
			if (id >= MinutesPerDay) return -1;
			return id;
		}

		public static TimeSpan GetTimeFromId(int id)
		{
			// Out-of-range ids return the same MinValue/MaxValue sentinels that GetIdFromTime maps
			// to -1.
			if (id < 0) return TimeSpan.MinValue;
			if (id >= MinutesPerDay) return TimeSpan.MaxValue;
			return TimeSpan.FromMinutes(id);
		}

		public TEntityInfo Select(DateTime date)
		{
			if (GetIdFromDate(date) == -1) return default(TEntityInfo);
			return base.Select(GetIdFromDate(date));
		}

		public TEntityInfo Select(TimeSpan time)
		{
			// Only -1 short-circuits. Other negative ids still reach base.Select and match nothing
			// through AddPrimaryKey.
			if (GetIdFromTime(time) == -1) return default(TEntityInfo);
			return base.Select(GetIdFromTime(time));
		}

		public override string ToTrackingId(int key)
		{
			return ConvertToTrackingId(key);
		}

		public override int ParseTrackingId(string id)
		{
			return ConvertToKey(id);
		}

		public static string ConvertToTrackingId(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}

		public static int ConvertToKey(string trackingId)
		{
			return Convert.ToInt32(trackingId, CultureInfo.InvariantCulture);
		}

	}

}
