/*
 * Turns every row of a DbDataReader into a JsonObject keyed by column name and collects the
 * objects into a JsonArray, in a blocking variant and an asynchronous variant. Both methods
 * dispose the reader when they finish, so the caller can't use it afterward. Both work out the
 * column names once, from the first row.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Data.Common;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Serialization.Json;

	public static class JsonDbReaderExtensions
	{

		/// <summary>Convert a SQL reader into a standard JsonArray</summary>
		/// <param name="reader">Source reader</param>
		public static JsonArray ReadAsJsonArray(this DbDataReader reader, string tablePrefix)
		{
			var iterator = new JsonArray();
			using (reader)
			{
				// Names stay null until the first row arrives, so a result with no rows returns an
				// empty array without reading any column metadata.
				string[] names = null;
				while (reader.Read())
				{
					int n = reader.FieldCount;
					if (names == null)
					{
						names = new string[n];
						for (int i = 0; i < names.Length; i++)
						{
							string name = reader.GetName(i);
							// The prefix is cut and the rest upper-cased only when the name starts
							// with it, compared case-insensitively; for example, prefix "JOB_"
							// turns "job_name" into "NAME", while "queue" keeps its original case.
							if (!string.IsNullOrEmpty(tablePrefix) && name.StartsWith(tablePrefix, StringComparison.OrdinalIgnoreCase))
							{
								name = name.Substring(tablePrefix.Length).ToUpperInvariant();
							}
							names[i] = name;
						}
					}
					var o = new JsonObject(n);
					for (int i = 0; i < n; i++)
					{
						o[names[i]] = JsonValue.FromValue(reader.GetValue(i));
					}
					iterator.Add(o);
				}
			}
			return iterator;
		}

		/// <summary>Convert a SQL reader into a standard JsonArray</summary>
		/// <param name="reader">Source reader</param>
		public static async Task<JsonArray> ReadAsJsonArrayAsync(this DbDataReader reader, string tablePrefix, bool includeNulls, CancellationToken ct)
		{
			// Cancellation is checked once before any row is read, and ReadAsync checks it again
			// on each row.
			ct.ThrowIfCancellationRequested();

			var iterator = new JsonArray();
			using (reader)
			{
				string[] names = null;
				while (await reader.ReadAsync(ct))
				{
					int n = reader.FieldCount;
					if (names == null)
					{
						names = new string[n];
						for (int i = 0; i < names.Length; i++)
						{
							string name = reader.GetName(i);
							if (!string.IsNullOrEmpty(tablePrefix) && name.StartsWith(tablePrefix, StringComparison.OrdinalIgnoreCase))
							{
								name = name.Substring(tablePrefix.Length).ToUpperInvariant();
							}
							names[i] = name;
						}
					}
					var o = new JsonObject(n);
					for (int i = 0; i < n; i++)
					{
						object val = reader.GetValue(i);
						// DBNull is mapped to null so that, when includeNulls is false, SQL NULL
						// columns are left out of the object entirely.
						if (val is DBNull) val = null;
						if (includeNulls || val != null)
						{
							o[names[i]] = JsonValue.FromValue(reader.GetValue(i));
						}
					}
					iterator.Add(o);
				}
			}
			return iterator;
		}

	}
}
