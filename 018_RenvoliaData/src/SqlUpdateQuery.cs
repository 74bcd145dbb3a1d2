/*
 * Builds the text of an SQL UPDATE command for one server type. Each assignment is stored
 * ready-made as a "field=value" string in Sets by the AddSet family. ToString then joins them
 * after "UPDATE", an optional TOP and the table, and appends the inherited WHERE condition, an
 * optional LIMIT and a semicolon as the server type requires. The typed overloads turn null and
 * sentinel inputs (NaN, MinValue/MaxValue, an empty Guid) into "field=NULL", so each overload adds
 * exactly one assignment.
 */
namespace Renvolia.Data
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Runtime.CompilerServices;
	using System.Text;

	/// <summary>Représente une commande de type "UPDATE"</summary>
	[DebuggerDisplay("{Type}: {ToString()}")]
	public sealed class SqlUpdateQuery : SqlWhereQuery<SqlUpdateQuery>
	{

		public string Table { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>
		/// Each entry is a complete assignment such as "Name='x'" and is joined with ", " in
		/// ToString. It stays null until the first AddSet call or until ValuesCountHint is set.
		/// </summary>
		public List<string> Sets { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>
		/// A row cap. When above zero it is written as "TOP (n)" after UPDATE or as "LIMIT n" at
		/// the end, depending on the server type flags; zero or a negative value adds neither.
		/// </summary>
		public int Count { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public SqlUpdateQuery(SqlServerType type, string table)
			: this(type, table, null)
		{
		}

		public SqlUpdateQuery(SqlServerType type, string table, SqlProxy proxy)
			: base(type, proxy)
		{
			this.Table = table;
		}

		/// <summary>
		/// Resets the inherited WHERE state, then the table, the assignments and the row cap, so
		/// the object can be reused once Table is assigned again.
		/// </summary>
		public override void Clear()
		{
			base.Clear();

			this.Table = null;
			this.Sets = null;
			this.Count = 0;
		}

		public override QueryType QueryType { [DebuggerStepThrough] get { return QueryType.Update; } }

		public bool HasValues { [DebuggerStepThrough] get { return (this.Sets != null && this.Sets.Count > 0); } }

		/// <summary>
		/// Reads back the list capacity, not the number of assignments. Setting it creates the list
		/// with that capacity, or only grows an existing one; it never shrinks it.
		/// </summary>
		public int ValuesCountHint
		{
			[DebuggerStepThrough]
			get { return this.Sets != null ? this.Sets.Capacity : 0; }
			[DebuggerStepThrough]
			set
			{
				if (this.Sets == null)
				{
					this.Sets = new List<string>(value);
				}
				else if (this.Sets.Capacity < value)
				{ // augmente le capacité du buffer interne
					this.Sets.Capacity = value;
				}
			}
		}

		#region SETs

		private List<string> GetSetValues()
		{
			// Creates the list lazily with room for 32 assignments, so a query that never sets a
			// value allocates nothing.
			return this.Sets ?? (this.Sets = new List<string>(32));
		}

		/// <summary>
		/// Appends the text verbatim with no escaping; every other overload funnels into this after
		/// building "field=value".
		/// </summary>
		public SqlUpdateQuery AddSet(string value)
		{
			this.GetSetValues().Add(value);
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetNULL(string field)
		{
			// The field name is concatenated as given, with no quoting or formatting for the
			// server type.
			return AddSet(field + "=NULL");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetNOW(string field)
		{
			return AddSet(field + "=" + SqlHelper.KeywordNow(this.Type));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetValue(string field, string value)
		{
			// The value text comes from the inherited SQLEncode; the ASCII variant below differs
			// only in calling SQLEncodeAscii.
			return AddSet(field + "=" + SQLEncode(value));
		}

		public SqlUpdateQuery AddSetValue(string field, string value, int maxSize)
		{
			// Truncation applies to the raw text before encoding, so escaping can make the stored
			// literal longer: "abcdef" with maxSize 4 encodes "abcd". A null value passes through
			// untouched.
			if (value != null && value.Length > maxSize) value = value.Substring(0, maxSize);
			return AddSetValue(field, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetValueAscii(string field, string value)
		{
			return AddSet(field + "=" + SQLEncodeAscii(value));
		}

		public SqlUpdateQuery AddSetValueAscii(string field, string value, int maxSize)
		{
			if (value != null && value.Length > maxSize) value = value.Substring(0, maxSize);
			return AddSetValueAscii(field, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetValue(string field, int value)
		{
			return AddSet(field + "=" + StringConverters.ToString(value));
		}

		public SqlUpdateQuery AddSetValue(string field, int? value)
		{
			if (value != null) return AddSet(field + "=" + StringConverters.ToString(value.Value));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValue(string field, long value)
		{
			return AddSet(field + "=" + StringConverters.ToString(value));
		}

		public SqlUpdateQuery AddSetValue(string field, long? value)
		{
			if (value != null) return AddSet(field + "=" + StringConverters.ToString(value.Value));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValue(string field, double value)
		{
			// NaN maps to NULL. The invariant culture keeps '.' as the decimal separator, so 1.5
			// gives "field=1.5" on any machine locale.
			if (double.IsNaN(value)) return AddSetNULL(field);
			return AddSet(field + "=" + value.ToString(CultureInfo.InvariantCulture));
		}

		public SqlUpdateQuery AddSetValue(string field, double? value)
		{
			if (value != null && !double.IsNaN(value.Value)) return AddSet(field + "=" + value.Value.ToString(CultureInfo.InvariantCulture));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValue(string field, float value)
		{
			if (float.IsNaN(value)) return AddSetNULL(field);
			return AddSet(field + "=" + value.ToString(CultureInfo.InvariantCulture));
		}

		public SqlUpdateQuery AddSetValue(string field, float? value)
		{
			if (value != null && !float.IsNaN(value.Value)) return AddSet(field + "=" + value.Value.ToString(CultureInfo.InvariantCulture));
			return AddSetNULL(field);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlUpdateQuery AddSetValue(string field, bool value)
		{
			return AddSet(field + (value ? "=1" : "=0"));
		}

		public SqlUpdateQuery AddSetValue(string field, bool? value)
		{
			if (value == null) return AddSetNULL(field);
			return AddSet(field + (value.GetValueOrDefault() ? "=1" : "=0"));
		}

		public SqlUpdateQuery AddSetValue(string field, DateTime value)
		{
			// MinValue and MaxValue are treated as "no date" and written as NULL rather than
			// formatted.
			if (value == DateTime.MinValue || value == DateTime.MaxValue) return AddSetNULL(field);
			return AddSet(field + "=" + SqlHelper.DateToString(value, this.Type));
		}

		public SqlUpdateQuery AddSetValue(string field, DateTime? value)
		{
			if (value != null && value.GetValueOrDefault() != DateTime.MinValue && value.GetValueOrDefault() != DateTime.MaxValue) return AddSet(field + "=" + SqlHelper.DateToString(value.GetValueOrDefault(), this.Type));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValue(string field, TimeSpan value)
		{
			if (value == TimeSpan.MinValue || value == TimeSpan.MaxValue) return AddSetNULL(field);
			// Stored as total seconds, keeping the fraction: 90 seconds gives "=90", and 1.5
			// seconds gives "=1.5".
			return AddSet(field + "=" + value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
		}

		public SqlUpdateQuery AddSetValue(string field, TimeSpan? value)
		{
			if (value != null && value != TimeSpan.MinValue && value != TimeSpan.MaxValue) return AddSet(field + "=" + value.GetValueOrDefault().TotalSeconds.ToString(CultureInfo.InvariantCulture));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValue(string field, Guid value)
		{
			// The all-zero Guid is treated as absent and becomes NULL.
			if (value == default(Guid)) return AddSetNULL(field);
			return AddSet(field + "=" + SqlHelper.EncodeGuid(value, this.Type));
		}

		public SqlUpdateQuery AddSetValue(string field, Guid? value)
		{
			if (value != null && value.GetValueOrDefault() != default(Guid)) return AddSet(field + "=" + SqlHelper.EncodeGuid(value.GetValueOrDefault(), this.Type));
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, string value, string nullValue)
		{
			// When the value equals the caller's sentinel the field is set to NULL. For example,
			// AddSetValueOrNULL("Age", 0, 0) adds "Age=NULL", while 5 adds "Age=5". String
			// equality here is by value.
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, bool value, bool nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, int value, int nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, long value, long nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, float value, float nullValue)
		{
			// NaN never equals nullValue, so a NaN input still reaches AddSetValue, which turns it
			// into NULL anyway.
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, double value, double nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, DateTime value, DateTime nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		public SqlUpdateQuery AddSetValueOrNULL(string field, TimeSpan value, TimeSpan nullValue)
		{
			if (value != nullValue) return AddSetValue(field, value);
			return AddSetNULL(field);
		}

		#endregion

		public override string ToString()
		{
			var proxy = this.Type;

			var sb = new StringBuilder("UPDATE ");
			// On servers with SupportsTop, a Count of 10 yields "UPDATE TOP (10) " followed by the
			// formatted table name.
			if (this.Count > 0 && proxy.SupportsTop) { sb.Append(String.Format("TOP ({0}) ", this.Count)); }
			sb.Append(SqlHelper.FormatTables(proxy, this.Table));

			#region SETs

			// With no assignments, the SET clause is left out entirely rather than written empty.
			if (this.Sets != null && this.Sets.Count > 0)
			{
				sb.Append(" SET ");
				sb.Append(string.Join(", ", this.Sets));
			}
			#endregion

			#region WHERE

			if (this.HasWhere)
			{
				// The base ToString supplies only the condition text; the " WHERE " keyword is
				// added here.
				sb.Append(" WHERE ").Append(base.ToString());
			}

			#endregion

			// LIMIT goes after the WHERE clause. It is decided independently of the TOP check,
			// from SupportsLimit.
			if (this.Count > 0 && proxy.SupportsLimit)
			{
				sb.Append(" LIMIT ").Append(this.Count);
			}

			if (proxy.EndsWithSemicolon)
			{ 
				sb.Append(';');
			}

			return sb.ToString();
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are compiled only when the
		/// FULL_DEBUG symbol is defined; otherwise they are removed at the call site.
		/// </summary>
		[Conditional("FULL_DEBUG")]
		private static void PrettyPrint(StringBuilder sb)
		{
			sb.Append(Environment.NewLine);
		}
	}

}
