namespace Renvolia.Data
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Text;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;

	/// <summary>Représente une commande SQL de type "INSERT"</summary>
	[DebuggerDisplay("{Type}: {ToString()}")]
	public sealed class SqlInsertQuery : ISqlQuery
	{
		/// <summary>Value that represents a literal "NULL" in SQL</summary>
		private const string SQL_NULL = "NULL";
		/// <summary>Value that represents a literal "DEFAULT" in SQL</summary>
		private const string SQL_DEFAULT = "DEFAULT";
		/// <summary>
		/// Lets OutputValues write a NULL that follows another item in one append.
		/// </summary>
		private const string SQL_COMMA_NULL = ",NULL";

		public SqlServerType Type { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public string Into { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>
		/// Names are stored already formatted for the dialect. Clear leaves this list untouched.
		/// </summary>
		public List<string> Fields { [DebuggerStepThrough] get; [DebuggerStepThrough] private set; } = new List<string>();

		/// <summary>
		/// A null entry means SQL NULL. Every other entry is written verbatim, in the same order as
		/// Fields.
		/// </summary>
		public List<string> Values { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>
		/// When set, a leading NULL or DEFAULT is written for the identity column in dialects
		/// flagged for it. That placeholder is never stored in Values.
		/// </summary>
		public bool FirstIsSeed { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public SqlProxy Proxy { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>
		/// Running character estimate: value length plus one for the comma, and 5 per NULL
		/// (",NULL"). Values "ab" and NULL give 3 + 5 = 8.
		/// </summary>
		internal int SizeHint { [DebuggerStepThrough] get; [DebuggerStepThrough] private set; }

		/// <summary>Construit une nouvelle commande SQL de type "INSERT"</summary>
		/// <param name="type">Type de serveur SQL pour lequel générer les commandes</param>
		/// <param name="into">nom de la table utilisée par l'insertion</param>
		public SqlInsertQuery(SqlServerType type, string into)
			: this(type, into, null)
		{
		}

		/// <summary>Construit une nouvelle commande SQL de type "INSERT"</summary>
		/// <param name="type">Type de serveur SQL pour lequel générer les commandes</param>
		/// <param name="into">nom de la table utilisée par l'insertion</param>
		public SqlInsertQuery(SqlServerType type, string into, SqlProxy proxy)
		{
			this.Type = type;
			this.Into = into;
			this.Proxy = proxy;
		}

		/// <summary>Ajoute un champ dans être une insertion dans l'object queryhesis le plus récent</summary>
		/// <param name="fieldName">Nom du champ à ajouter</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlInsertQuery AddField(string fieldName)
		{
			// The name is formatted with the Type current at add time. Changing Type later does
			// not reformat it.
			this.Fields.Add(SqlHelper.FormatField(this.Type, fieldName));
			return this;
		}

		public void Clear()
		{
			this.Into = null;
			this.FirstIsSeed = false;
			// Values is dropped together with its capacity. Fields, Type and Proxy are kept.
			this.Values = null;
			this.SizeHint = 0;
		}

		/// <summary>
		/// Despite its name, this sizes the Values list. The setter only ever grows the capacity.
		/// </summary>
		public int FieldsCountHint
		{
			[DebuggerStepThrough]
			get { return this.Values != null ? this.Values.Capacity : 0; }
			[DebuggerStepThrough]
			set
			{
				if (this.Values == null)
				{
					this.Values = new List<string>(value);
				}
				else if (this.Values.Capacity < value)
				{ // augmente le capacité du buffer interne
					this.Values.Capacity = value;
				}
			}
		}

		public QueryType QueryType { [DebuggerStepThrough] get { return QueryType.Insert; } }

		#region VALUES

		private List<string> GetValues()
		{
			// Created on first use with 100 slots.
			return this.Values ?? (this.Values = new List<string>(100));
		}

		/// <summary>Add a raw SQL encoded value to the query</summary>
		/// <remarks>Warning: the caller is responsible security against SQL injection!</remarks>
		public SqlInsertQuery Add(string value)
		{
			this.GetValues().Add(value);
			// value must not be null: value.Length throws. Use AddNULL for SQL NULL.
			this.SizeHint += (value.Length + 1);
			return this;
		}

		/// <summary>Add a NULL value to the query</summary>
		public SqlInsertQuery AddNULL()
		{
			// The null placeholder is rendered as NULL by OutputValues. 5 is the length of
			// ",NULL".
			this.GetValues().Add(null);
			this.SizeHint += 5;
			return this;
		}

		/// <summary>Add the SQL keyword representing the current time</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public SqlInsertQuery AddNOW()
		{
			return Add(SqlHelper.KeywordNow(this.Type));
		}

		/// <summary>Add a string, escaped to be SQL-safe</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public SqlInsertQuery AddValue(string value)
		{
			if (value == null) return AddNULL();
			// Encoded with utf8 enabled. The ascii overloads pass false.
			return Add(SqlHelper.SQLEncode(value, this.Type, utf8: true));
		}

		/// <summary>Add a string, escaped to be SQL-safe</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlInsertQuery AddValue(string value, bool ascii)
		{
			if (value == null) return AddNULL();
			return Add(SqlHelper.SQLEncode(value, this.Type, utf8: !ascii));
		}

		/// <summary>Add a truncated string, escaped to be SQL-safe</summary>
		public SqlInsertQuery AddValue(string value, int maxSize)
		{
			// Truncation happens before encoding, so maxSize counts raw characters, not those of
			// the escaped literal.
			if (value != null && value.Length > maxSize) value = value.Substring(0, maxSize);
			return AddValue(value);
		}

		/// <summary>Add a string, escaped to be SQL-safe, assuming at most a basic ASCII</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlInsertQuery AddValueAscii(string value)
		{
			if (value == null) return AddNULL();
			return Add(SqlHelper.SQLEncode(value, this.Type, utf8: false));
		}

		/// <summary>Add a truncated string, escaped to be SQL-safe, assuming at most a basic ASCII</summary>
		public SqlInsertQuery AddValueAscii(string value, int maxSize)
		{
			if (value != null && value.Length > maxSize) value = value.Substring(0, maxSize);
			return AddValueAscii(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public SqlInsertQuery AddValue(int value)
		{
			return Add(StringConverters.ToString(value));
		}

		public SqlInsertQuery AddValue(int? value)
		{
			return (value != null) ? Add(StringConverters.ToString(value.Value)) : AddNULL();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public SqlInsertQuery AddValue(long value)
		{
			return Add(StringConverters.ToString(value));
		}

		public SqlInsertQuery AddValue(long? value)
		{
			return (value != null) ? Add(StringConverters.ToString(value.Value)) : AddNULL();
		}

		public SqlInsertQuery AddValue(float value)
		{
			// NaN has no SQL literal and becomes NULL. InvariantCulture keeps '.' as the decimal
			// separator.
			if (float.IsNaN(value)) return AddNULL();
			return Add(value.ToString(CultureInfo.InvariantCulture));
		}

		public SqlInsertQuery AddValue(float? value)
		{
			if (value == null || float.IsNaN(value.Value)) return AddNULL();
			return Add(value.Value.ToString(CultureInfo.InvariantCulture));
		}

		public SqlInsertQuery AddValue(double value)
		{
			if (double.IsNaN(value)) return AddNULL();
			return Add(value.ToString(CultureInfo.InvariantCulture));
		}

		public SqlInsertQuery AddValue(double? value)
		{
			if (value == null || double.IsNaN(value.Value)) return AddNULL();
			return Add(value.Value.ToString(CultureInfo.InvariantCulture));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SqlInsertQuery AddValue(bool value)
		{
			return Add(value ? "1" : "0");
		}

		public SqlInsertQuery AddValue(bool? value)
		{
			if(value == null) return AddNULL();
			
			return Add(value.GetValueOrDefault() ? "1" : "0");

		}

		public SqlInsertQuery AddValue(DateTime value)
		{
			// DateTime.MinValue and MaxValue act as "no date" markers and become NULL.
			if (value == DateTime.MinValue || value == DateTime.MaxValue) return AddNULL();
			return Add(SqlHelper.DateToString(value, this.Type));
		}

		public SqlInsertQuery AddValue(DateTime? value)
		{
			if (value != null && value.GetValueOrDefault() != DateTime.MinValue && value.GetValueOrDefault() != DateTime.MaxValue)
			{
				return Add(SqlHelper.DateToString(value.Value, this.Type));
			}
			return AddNULL();
		}

		public SqlInsertQuery AddValue(TimeSpan value)
		{
			if (value == TimeSpan.MinValue || value == TimeSpan.MaxValue) return AddNULL();
			// The fraction is kept: 1.5 s gives "1.5".
			return Add(value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
		}

		public SqlInsertQuery AddValue(TimeSpan? value)
		{
			if (value != null && value.GetValueOrDefault() != TimeSpan.MinValue && value.GetValueOrDefault() != TimeSpan.MaxValue)
			{
				// The fraction is kept here: 1.5 s gives "1.5".
				return Add(value.GetValueOrDefault().TotalSeconds.ToString(CultureInfo.InvariantCulture));
			}
			return AddNULL();
		}

		public SqlInsertQuery AddValue(Guid value)
		{
			// Guid.Empty is treated as absent and written as NULL.
			if (value == default(Guid)) return AddNULL();
			return Add(SqlHelper.EncodeGuid(value, this.Type));
		}

		public SqlInsertQuery AddValue(Guid? value)
		{
			if (value != null && value.GetValueOrDefault() != default(Guid)) return Add(SqlHelper.EncodeGuid(value.GetValueOrDefault(), this.Type));
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(string value, string nullValue)
		{
			// A value equal to nullValue gives NULL. A null value that differs from nullValue also
			// ends as NULL through AddValue.
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(bool value, bool nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(int value, int nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(long value, long nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(double value, double nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(DateTime value, DateTime nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		public SqlInsertQuery AddValueOrNULL(TimeSpan value, TimeSpan nullValue)
		{
			if (value != nullValue) return AddValue(value);
			return AddNULL();
		}

		#endregion

		internal void OutputValues(StringBuilder sb)
		{
			// True once anything has been written, so every later item is preceded by a comma.
			bool bFirst = false;

			sb.Append('(');

			if (this.FirstIsSeed)
			{
				// The seed placeholder counts as the first item. When neither flag is set, nothing
				// is written for the seed column and the values start directly.
				if (this.Type.RequiresNullSuffixForIdentities)
				{ // MSSQL n'accepte pas NULL pour un seed en entrée
					sb.Append(SQL_NULL);
					bFirst = true;
				}
				else if (this.Type.RequiresDefaultSuffixForIdentities)
				{ //PostgreSQL n'accepte pas NULL pour un seed en entrée 
					sb.Append(SQL_DEFAULT);
					bFirst = true;
				}
			}

			if (this.Values != null)
			{
				foreach (var s in this.Values)
				{
					if (s == null)
					{
						if (bFirst) sb.Append(SQL_COMMA_NULL);
						else
						{
							sb.Append(SQL_NULL);
							bFirst = true;
						}
					}
					else
					{
						if (bFirst) sb.Append(',');
						else bFirst = true;
						sb.Append(s);
					}
				}
			}
			sb.Append(')');
		}

		public string RawSql { get { return this.ToString(); } }

		public override string ToString()
		{
			int fields = this.Fields.Count;
			// With FirstIsSeed set and no values, the output is still produced and holds only the
			// seed tuple.
			if (!this.FirstIsSeed && (this.Values == null || this.Values.Count == 0))
			{ // la commande insert est vide
				return String.Empty;
			}

			// Initial capacity is SizeHint plus 64, aligned on 64.
			var sb = StringBuilderCache.Acquire(BitHelpers.Align(SizeHint + 64, 64, 0))
				.Append("INSERT INTO ").Append(SqlHelper.FormatTables(this.Type, this.Into));

			if (fields > 0)
			{
				sb.Append(" (" + string.Join(", ", this.Fields) + ")");
			}

			sb.Append(" VALUES");

			OutputValues(sb);

			if (this.Type.EndsWithSemicolon)
			{
				sb.Append(';');
			}

			return StringBuilderCache.GetStringAndRelease(sb);
		}
	}

}
