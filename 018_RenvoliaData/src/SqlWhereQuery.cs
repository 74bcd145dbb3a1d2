/*
 * Builds the WHERE conditions and JOIN clauses of an SQL statement as plain text, in the dialect
 * held in Type. Each condition is a field expression, an operator token from Tokens, and a value
 * rendered by its type: strings go through SQLEncode or SQLEncodeAscii, numbers use invariant
 * formatting, and dates and Guids are formatted by SqlHelper for the dialect. The GetWhere*
 * methods only return condition text, which can be nested in GetWhereOR or GetWhereAND. The
 * AddWhere* methods append a condition to the lazily created Where list and return the derived
 * query for chaining. Joins accumulate in one string, ToString joins the stored conditions with
 * AND, and Clear resets both.
 */
namespace Renvolia.Data
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Helper object that allows to generate SQL queries that will be executed on a relational database (SqlServer, SqlCe, Oracle, MySql, SQLite, ...)</summary>
	/// <typeparam name="TQuery">Type of the derived query (ex: SqlWhereQuery&lt;SqlSelectQuery&gt;)</typeparam>
	public abstract class SqlWhereQuery<TQuery> : ISqlQuery
		where TQuery : SqlWhereQuery<TQuery>
	{

		/// <summary>
		/// Operator fragments that are glued straight between a field and a value, with no spaces
		/// added by the callers. The comparison tokens carry no spaces (Age&gt;=18). LIKE, NOT
		/// LIKE, IS NULL and the AND/OR separators carry their own spaces, so Name LIKE value stays
		/// well formed.
		/// </summary>
		private static class Tokens
		{
			/// <summary>
			/// Written in place of a null string or an empty Guid, so a null value gives e.g.
			/// Name=NULL.
			/// </summary>
			public const string NULL = "NULL";

			public const string EQ = "=";
			public const string NE = "!=";
			public const string GT = ">";
			public const string GE = ">=";
			public const string LT = "<";
			public const string LE = "<=";

			/// <summary>
			/// The leading and trailing spaces are needed because the field and the encoded value
			/// are concatenated directly against this token.
			/// </summary>
			public const string LIKE = " LIKE ";
			public const string NOT_LIKE = " NOT LIKE ";

			/// <summary>
			/// Boolean tests compare against 1 and 0 rather than a true/false literal: a true test
			/// gives Active=1, and a true not-equal test gives Active!=1.
			/// </summary>
			public const string IS_TRUE = "=1";
			public const string IS_NOT_TRUE = "!=1";
			public const string IS_FALSE = "=0";
			public const string IS_NOT_FALSE = "!=0";

			/// <summary>
			/// Used with nothing after it, by the unary NULL tests.
			/// </summary>
			public const string IS_NULL = " IS NULL";
			public const string IS_NOT_NULL = " IS NOT NULL";

			/// <summary>
			/// Separator that ToString places between stored conditions.
			/// </summary>
			public const string AND = " AND ";
			public const string OR = " OR ";
		}

		/// <summary>
		/// Implemented by each derived query to report its kind; none of the builder methods here
		/// read it.
		/// </summary>
		public abstract QueryType QueryType { get; }

		/// <summary>
		/// Dialect passed to every string encoder and to date and Guid formatting. Conditions are
		/// stored as finished strings, so changing Type later does not re-render conditions already
		/// added.
		/// </summary>
		public SqlServerType Type { get; set; }

		/// <summary>
		/// Conditions in the order they were added, each a complete SQL fragment. It is null until
		/// the first AddWhere and again after Clear.
		/// </summary>
		public List<string> Where { get; set; }

		/// <summary>
		/// All join clauses as one growing string, null until the first AddJoin. It is not part of
		/// ToString or RawSql.
		/// </summary>
		public string Joins { get; set; }

		public SqlProxy Proxy { get; set; }

		/// <summary>
		/// Where and Joins start null and are filled only by the AddWhere* and AddJoin methods.
		/// </summary>
		protected SqlWhereQuery(SqlServerType type, SqlProxy proxy)
		{
			this.Type = type;
			this.Proxy = proxy;
		}

		/// <summary>
		/// Returns the builder to its empty state for reuse; Type and Proxy are kept. It is
		/// virtual, so a derived query can reset its own parts as well.
		/// </summary>
		public virtual void Clear()
		{
			this.Where = null;
			this.Joins = null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected string SQLEncode(string value)
		{
			// A null string becomes the bare NULL token without calling SqlHelper. Otherwise
			// encoding is delegated with the dialect and true as the third argument, which is the
			// only difference from SQLEncodeAscii.
			return value == null ? Tokens.NULL : SqlHelper.SQLEncode(value, this.Type, true);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected string SQLEncodeAscii(string value)
		{
			// Same as SQLEncode but passes false as the third argument; the ascii flag on the
			// public overloads routes string values here.
			return value == null ? Tokens.NULL : SqlHelper.SQLEncode(value, this.Type, false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected string SQLConcat(IEnumerable<string> args)
		{
			// Dialect-specific concatenation of the given SQL expressions, delegated to SqlHelper
			// with the current Type.
			return SqlHelper.SQLConcat(args, this.Type);
		}

		private List<string> GetWhereValues()
		{
			// Creates the list on first use with room for six conditions and stores it, so Where
			// stays null for a query that never receives a condition.
			return this.Where ?? (this.Where = new List<string>(6));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test)
		{
			// Used for the unary tests (IS NULL, IS NOT NULL), where the token alone ends the
			// condition.
			return field + test;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test, string value, bool ascii = false)
		{
			// The ascii flag picks the encoder. A null value yields field+test+NULL, e.g.
			// Name!=NULL.
			return field + test + (ascii ? SQLEncodeAscii(value) : SQLEncode(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test, int value)
		{
			// The int and long forms render the number with StringConverters.ToString, e.g. Id=42.
			return field + test + StringConverters.ToString(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test, long value)
		{
			return field + test + StringConverters.ToString(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test, double value)
		{
			// InvariantCulture keeps the decimal separator a dot: 1.5 gives Price=1.5, even where
			// the current culture would write 1,5, which SQL would read as two values.
			return field + test + value.ToString(CultureInfo.InvariantCulture);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string GetWhere(string field, string test, DateTime value)
		{
			// The date text, including any quoting or function syntax, comes entirely from
			// SqlHelper.DateToString for the current dialect.
			return field + test + SqlHelper.DateToString(value, this.Type);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereOR(string cond1, string cond2)
		{
			// Each side gets its own parentheses and the whole result another pair, so the text
			// can be nested or joined with AND without changing precedence: a=1 and b=2 give
			// ((a=1) OR (b=2)).
			return "((" + cond1 + ") OR (" + cond2 + "))";
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereAND(string cond1, string cond2)
		{
			// Same shape as GetWhereOR with AND. Like every GetWhere* method, it only builds text
			// and never touches Where.
			return "((" + cond1 + ") AND (" + cond2 + "))";
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNULL(string field)
		{
			// Yields e.g. Deleted IS NULL; the space comes from the token.
			return GetWhere(field, Tokens.IS_NULL);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNOTNULL(string field)
		{
			return GetWhere(field, Tokens.IS_NOT_NULL);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLK(string field, string value)
		{
			// The value is encoded like any other string. Wildcards such as % are not added here,
			// so the caller must already have placed them in value.
			return GetWhere(field, Tokens.LIKE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLK(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.LIKE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNOTLK(string field, string value)
		{
			// NOT LIKE form; a null value gives field NOT LIKE NULL.
			return GetWhere(field, Tokens.NOT_LIKE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNOTLK(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.NOT_LIKE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, string value)
		{
			// Plain equality with the default encoder, equivalent to the three-argument form with
			// ascii false.
			return GetWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.EQ, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, int value)
		{
			// Gives e.g. Id=7; the long overload renders through the same converter.
			return GetWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, long value)
		{
			return GetWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, double value)
		{
			// Uses the double formatter, so the invariant dot applies here too.
			return GetWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, DateTime value)
		{
			// The DateTime overloads of every operator share the same SqlHelper formatting, so one
			// dialect's date syntax appears everywhere.
			return GetWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, bool value)
		{
			// Booleans produce no separate value: true gives Active=1 and false gives Active=0.
			return field + (value ? Tokens.IS_TRUE : Tokens.IS_FALSE);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereEQ(string field, Guid value)
		{
			// An empty Guid is written as NULL instead of being encoded, so an empty Id yields
			// Id=NULL. Any other Guid is formatted by SqlHelper.EncodeGuid for the dialect.
			return field + Tokens.EQ + (value == Guid.Empty ? Tokens.NULL : SqlHelper.EncodeGuid(value, this.Type));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, string value)
		{
			// Gives field!= followed by the encoded value, using the default encoder.
			return GetWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.NE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, int value)
		{
			return GetWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, long value)
		{
			return GetWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, double value)
		{
			return GetWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, DateTime value)
		{
			return GetWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, bool value)
		{
			// true gives Active!=1 and false gives Active!=0.
			return field + (value ? Tokens.IS_NOT_TRUE : Tokens.IS_NOT_FALSE);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereNE(string field, Guid value)
		{
			// As in GetWhereEQ, an empty Guid is replaced by NULL, giving Id!=NULL.
			return field + Tokens.NE + (value == Guid.Empty ? Tokens.NULL : SqlHelper.EncodeGuid(value, this.Type));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, string value)
		{
			// The GT, LT, GE and LE groups mirror EQ and NE for string, int, long, double and
			// DateTime values. They have no bool or Guid overloads.
			return GetWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.GT, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, int value)
		{
			return GetWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, long value)
		{
			return GetWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, double value)
		{
			return GetWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGT(string field, DateTime value)
		{
			return GetWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, string value)
		{
			// Less-than with the default string encoder; the encoded text is compared by the
			// database, not in .NET.
			return GetWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.LT, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, int value)
		{
			return GetWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, long value)
		{
			return GetWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, double value)
		{
			return GetWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLT(string field, DateTime value)
		{
			return GetWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, string value)
		{
			// GE string form; the encoding flag behaves as in the EQ overloads.
			return GetWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.GE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, int value)
		{
			return GetWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, long value)
		{
			return GetWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, double value)
		{
			return GetWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereGE(string field, DateTime value)
		{
			return GetWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, string value)
		{
			// LE string form, completing the set of string comparisons that return text only.
			return GetWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, string value, bool ascii)
		{
			return GetWhere(field, Tokens.LE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, int value)
		{
			return GetWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, long value)
		{
			return GetWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, double value)
		{
			return GetWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string GetWhereLE(string field, DateTime value)
		{
			return GetWhere(field, Tokens.LE, value);
		}

		/// <summary>
		/// Central append point that every other AddWhere* method ends in. The expression is stored
		/// verbatim, with no encoding or parentheses, and the derived query is returned for
		/// chaining. Because it is virtual, an override sees every condition that is added.
		/// </summary>
		public virtual TQuery AddWhere(string expr)
		{
			(this.Where ?? GetWhereValues()).Add(expr);
			// The cast holds when the derived class names itself as TQuery (class SqlSelectQuery :
			// SqlWhereQuery<SqlSelectQuery>); otherwise it throws InvalidCastException.
			return (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery Done()
		{
			// Returns this typed as TQuery without changing any state.
			return (TQuery)this;
		}

		private TQuery AddWhere(string field, string test, string value, bool ascii)
		{
			// Shared by all string overloads of AddWhere*. The ascii flag chooses SQLEncodeAscii
			// over SQLEncode, and a null value becomes NULL, as in the Get methods.
			return AddWhere(field + test + (ascii ? SQLEncodeAscii(value) : SQLEncode(value)));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, long value)
		{
			// The long and int forms below both build e.g. Count>=10 through StringConverters and
			// store it via AddWhere(string).
			return AddWhere(field + test + StringConverters.ToString(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, int value)
		{
			return AddWhere(field + test + StringConverters.ToString(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, double value)
		{
			// InvariantCulture keeps a dot as the decimal separator, so 2.5 gives Rate=2.5
			// whatever the thread culture is.
			return AddWhere(field + test + value.ToString(CultureInfo.InvariantCulture));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, float value)
		{
			// Formatting stays in float, so 0.1f renders as 0.1 rather than the longer text that
			// widening it to double would produce.
			return AddWhere(field + test + value.ToString(CultureInfo.InvariantCulture));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, DateTime value)
		{
			// Same dialect-specific date text as the GetWhere DateTime form.
			return AddWhere(field + test + SqlHelper.DateToString(value, this.Type));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TQuery AddWhere(string field, string test, Guid value)
		{
			// An empty Guid becomes NULL, matching GetWhereEQ(Guid); the EQ and NE Guid overloads
			// of AddWhere* all route through here.
			return AddWhere(field + test + (value == Guid.Empty ? Tokens.NULL : SqlHelper.EncodeGuid(value, this.Type)));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereOR(string cond1, string cond2)
		{
			// Parenthesized like GetWhereOR, so the OR group stays one term when ToString joins
			// the conditions with AND: a=1 AND ((b=2) OR (c=3)).
			return AddWhere("((" + cond1 + ") OR (" + cond2 + "))");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereOR(params string[] conds)
		{
			// Takes any number of conditions: three give ((x) OR (y) OR (z)), one gives ((x)), and
			// an empty array gives (()).
			return AddWhere("((" + String.Join(") OR (", conds) + "))");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereOR(IEnumerable<string> conds)
		{
			// Same layout as the array form, but the separator here has two spaces on each side of
			// OR, which only changes the whitespace of the text.
			return AddWhere("((" + String.Join(")  OR  (", conds) + "))");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNULL(string field)
		{
			// Adds e.g. ClosedAt IS NULL as its own condition.
			return AddWhere(field + Tokens.IS_NULL);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTNULL(string field)
		{
			return AddWhere(field + Tokens.IS_NOT_NULL);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNULL(bool condition, string field)
		{
			// The leading flag lets callers chain optional filters. When it is false nothing is
			// added and the query is returned as is, so Where may stay null.
			return condition ? AddWhere(field + Tokens.IS_NULL) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTNULL(bool condition, string field)
		{
			// Conditional IS NOT NULL; with a false condition, no list is created.
			return condition ? AddWhere(field + Tokens.IS_NOT_NULL) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLK(string field, string value)
		{
			// ascii: false selects SQLEncode, the default for string values across these
			// overloads.
			return AddWhere(field, Tokens.LIKE, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLK(string field, string value, bool ascii)
		{
			// The explicit ascii flag lets the caller pick SQLEncodeAscii per condition.
			return AddWhere(field, Tokens.LIKE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTLK(string field, string value)
		{
			// NOT LIKE with the default encoder; the caller supplies any wildcards in the value.
			return AddWhere(field, Tokens.NOT_LIKE, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTLK(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.NOT_LIKE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLK(bool condition, string field, string value)
		{
			// A false condition skips even the encoding of value.
			return condition ? AddWhere(field, Tokens.LIKE, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLK(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.LIKE, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTLK(bool condition, string field, string value)
		{
			return condition ? AddWhere(field, Tokens.NOT_LIKE, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTLK(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.NOT_LIKE, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, bool value)
		{
			return AddWhere(field + (value ? Tokens.IS_TRUE : Tokens.IS_FALSE));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, string value)
		{
			// Equality with the default encoder; a null value stores field=NULL.
			return AddWhere(field, Tokens.EQ, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.EQ, value, ascii);
		}

		/// <summary>field = value; with <paramref name="ignoreCase"/>, both sides are compared in lower case</summary>
		public TQuery AddWhereEQ(string field, string value, bool ascii = false, bool ignoreCase = false)
		{
			// Case folding applies only when value is not null. The field is wrapped as
			// LOWER(field) and the value is lowered with ToLowerInvariant, so Name with Bob gives
			// LOWER(Name)= followed by the encoded form of bob. A null value skips the folding and
			// yields field=NULL.
			return ignoreCase && value != null
				? AddWhere("LOWER(" + field + ")", Tokens.EQ, value.ToLowerInvariant(), ascii)
				: AddWhere(field, Tokens.EQ, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, long value)
		{
			// Integer equality, e.g. ParentId=15.
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, int value)
		{
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, double value)
		{
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, float value)
		{
			// Float overloads exist only on the AddWhere side and use the float formatter shown
			// above.
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, DateTime value)
		{
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(string field, Guid value)
		{
			// An empty Guid stores Id=NULL; any other Guid is encoded for the dialect.
			return AddWhere(field, Tokens.EQ, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, bool value)
		{
			// When condition is true this adds field=1 or field=0; when false it adds nothing.
			return condition ? AddWhere(field + (value ? Tokens.IS_TRUE : Tokens.IS_FALSE)) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, string value)
		{
			// Conditional string equality, always with the default encoder.
			return condition ? AddWhere(field, Tokens.EQ, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.EQ, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, long value)
		{
			// Conditional forms like this one let a filter be written unconditionally in a chain,
			// e.g. AddWhereEQ(id > 0, "Id", id) adds Id=5 for 5 and nothing for 0.
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereEQ(bool condition, string field, Guid value)
		{
			return condition ? AddWhere(field, Tokens.EQ, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, bool value)
		{
			// true gives Active!=1 and false gives Active!=0.
			return AddWhere(field + (value ? Tokens.IS_NOT_TRUE : Tokens.IS_NOT_FALSE));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, string value)
		{
			// Not-equal with the default encoder.
			return AddWhere(field, Tokens.NE, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.NE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, long value)
		{
			// Gives e.g. Status!=3.
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, int value)
		{
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, double value)
		{
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, float value)
		{
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, DateTime value)
		{
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(string field, Guid value)
		{
			// An empty Guid stores Id!=NULL through the shared Guid helper.
			return AddWhere(field, Tokens.NE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, bool value)
		{
			// Conditional boolean not-equal; with a false condition, Where is untouched.
			return condition ? AddWhere(field + (value ? Tokens.IS_NOT_TRUE : Tokens.IS_NOT_FALSE)) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, string value)
		{
			return condition ? AddWhere(field, Tokens.NE, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.NE, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, long value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNE(bool condition, string field, Guid value)
		{
			return condition ? AddWhere(field, Tokens.NE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, string value)
		{
			// Greater-than on strings with the default encoder; ordering follows whatever
			// comparison the database applies to the column.
			return AddWhere(field, Tokens.GT, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.GT, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, long value)
		{
			// Gives e.g. Version>100.
			return AddWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, int value)
		{
			return AddWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, double value)
		{
			return AddWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, float value)
		{
			// The float value is rendered with InvariantCulture.
			return AddWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(string field, DateTime value)
		{
			// Lower bounds on dates use the dialect's date text from SqlHelper.
			return AddWhere(field, Tokens.GT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, string value)
		{
			// The conditional GT, LT, GE and LE forms follow the same pattern: a false condition
			// returns the query unchanged.
			return condition ? AddWhere(field, Tokens.GT, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.GT, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, long value)
		{
			return condition ? AddWhere(field, Tokens.GT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.GT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.GT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.GT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGT(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.GT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, string value)
		{
			// Less-than with the default encoder.
			return AddWhere(field, Tokens.LT, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.LT, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, long value)
		{
			return AddWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, int value)
		{
			return AddWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, double value)
		{
			return AddWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, float value)
		{
			// Gives e.g. Score<0.5.
			return AddWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(string field, DateTime value)
		{
			return AddWhere(field, Tokens.LT, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, string value)
		{
			// Conditional string form; the ascii flag is fixed to false.
			return condition ? AddWhere(field, Tokens.LT, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.LT, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, long value)
		{
			return condition ? AddWhere(field, Tokens.LT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.LT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.LT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.LT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLT(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.LT, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, string value)
		{
			// Greater-or-equal with the default encoder.
			return AddWhere(field, Tokens.GE, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.GE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, long value)
		{
			return AddWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, int value)
		{
			return AddWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, double value)
		{
			return AddWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, float value)
		{
			// float lower bound, formatted invariantly.
			return AddWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(string field, DateTime value)
		{
			return AddWhere(field, Tokens.GE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, string value)
		{
			// With condition false, value is never encoded.
			return condition ? AddWhere(field, Tokens.GE, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.GE, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, long value)
		{
			return condition ? AddWhere(field, Tokens.GE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.GE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.GE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.GE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereGE(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.GE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, string value)
		{
			// Less-or-equal with the default encoder.
			return AddWhere(field, Tokens.LE, value, ascii: false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, string value, bool ascii)
		{
			return AddWhere(field, Tokens.LE, value, ascii);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, long value)
		{
			return AddWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, int value)
		{
			return AddWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, double value)
		{
			return AddWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, float value)
		{
			// float upper bound; pairing it with AddWhereGE gives two AND-joined conditions, e.g.
			// X>=1 AND X<=2.
			return AddWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(string field, DateTime value)
		{
			return AddWhere(field, Tokens.LE, value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, string value)
		{
			// Conditional string upper bound, default encoder.
			return condition ? AddWhere(field, Tokens.LE, value, ascii: false) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, string value, bool ascii)
		{
			return condition ? AddWhere(field, Tokens.LE, value, ascii) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, long value)
		{
			return condition ? AddWhere(field, Tokens.LE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, int value)
		{
			return condition ? AddWhere(field, Tokens.LE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, double value)
		{
			return condition ? AddWhere(field, Tokens.LE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, float value)
		{
			return condition ? AddWhere(field, Tokens.LE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereLE(bool condition, string field, DateTime value)
		{
			return condition ? AddWhere(field, Tokens.LE, value) : (TQuery)this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTIN(string field, IEnumerable<long> values)
		{
			// NOT IN is produced by appending " NOT" to the field, so AddWhereIN writes e.g. Id
			// NOT IN (1,2).
			return AddWhereIN(field + " NOT", values);
		}

		public TQuery AddWhereIN(string field, IEnumerable<long> values)
		{
			// values is passed to Contract.NotNull before any text is built. An empty sequence
			// gets through and yields field IN ().
			Contract.NotNull(values, nameof(values));

			// The builder starts from the field text, so a field expression such as a function
			// call is kept verbatim.
			var tmp = new StringBuilder(field);
			tmp.Append(" IN (");

			// sep is false only for the first value, so commas go between values and never before
			// the first one.
			bool sep = false;
			foreach (long value in values)
			{
				if (sep) tmp.Append(',');
				else sep = true;

				// Single digits 0 to 9 are appended as one char ('0' plus the value, so 7 gives
				// '7'). Everything else, including negatives, goes through StringConverters. For
				// {3, 12, -1} the result is Id IN (3,12,-1).
				if (value >= 0 && value < 10) tmp.Append((char)('0' + value));
				else tmp.Append(StringConverters.ToString(value));
			}
			tmp.Append(')');

			// The whole list is stored as one condition through AddWhere(string).
			return AddWhere(tmp.ToString());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTIN(string field, ICollection<int> values)
		{
			// This NOT IN overload takes ICollection<int>, which the IEnumerable<int> overload of
			// AddWhereIN accepts.
			return AddWhereIN(field + " NOT", values);
		}

		public TQuery AddWhereIN(string field, IEnumerable<int> values)
		{
			// The same null check as the long version; an empty collection gives field IN ().
			Contract.NotNull(values, nameof(values));

			var tmp = new StringBuilder(field);
			tmp.Append(" IN (");

			bool sep = false;
			foreach (int value in values)
			{
				if (sep) tmp.Append(',');
				else sep = true;

				// Same single-digit shortcut as the long version: {0, 25} gives Code IN (0,25).
				if (value >= 0 && value < 10) tmp.Append((char)('0' + value));
				else tmp.Append(StringConverters.ToString(value));
			}
			tmp.Append(')');

			return AddWhere(tmp.ToString());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTIN(string field, IEnumerable<string> values, bool ascii = false)
		{
			// The ascii flag is forwarded so that the NOT IN form encodes exactly like IN.
			return AddWhereIN(field + " NOT", values, ascii);
		}

		public TQuery AddWhereIN(string field, IEnumerable<string> values, bool ascii = false)
		{
			// The sequence is enumerated once, while the text is built.
			Contract.NotNull(values, nameof(values));

			var tmp = new StringBuilder(field);
			tmp.Append(" IN (");

			bool sep = false;
			foreach (string value in values)
			{
				if (sep) tmp.Append(',');
				else sep = true;
				// Each string is encoded separately with the same ascii choice. A null entry
				// becomes NULL, so {"a", null} gives the encoded a followed by ,NULL.
				tmp.Append(ascii ? SQLEncodeAscii(value) : SQLEncode(value));
			}
			tmp.Append(')');

			return AddWhere(tmp.ToString());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddWhereNOTIN(string field, IEnumerable<Guid> values)
		{
			// Produces field NOT IN with the Guid list below.
			return AddWhereIN(field + " NOT", values);
		}

		public TQuery AddWhereIN(string field, IEnumerable<Guid> values)
		{
			// The null check applies to the sequence only, not to its items.
			Contract.NotNull(values, nameof(values));

			var tmp = new StringBuilder(field);
			tmp.Append(" IN (");

			bool sep = false;
			foreach (Guid value in values)
			{
				if (sep) tmp.Append(',');
				else sep = true;
				// Unlike the single-value Guid methods, this passes an empty Guid to EncodeGuid
				// instead of replacing it with NULL.
				tmp.Append(SqlHelper.EncodeGuid(value, this.Type));
			}
			tmp.Append(')');

			return AddWhere(tmp.ToString());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddInnerJoin(string tableName, string leftField, string rightField)
		{
			// The INNER, LEFT and RIGHT helpers differ only in the join keyword they pass to
			// AddJoin.
			return AddJoin("INNER JOIN", tableName, leftField, rightField);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddInnerJoin(IEntitySqlStore table, string leftField, string rightField)
		{
			// The IEntitySqlStore form takes the table name from table.TableName inside AddJoin.
			return AddJoin("INNER JOIN", table, leftField, rightField);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddLeftJoin(string tableName, string leftField, string rightField)
		{
			// LEFT JOIN form; the join order follows the order of the calls.
			return AddJoin("LEFT JOIN", tableName, leftField, rightField);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddLeftJoin(IEntitySqlStore table, string leftField, string rightField)
		{
			return AddJoin("LEFT JOIN", table, leftField, rightField);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddRightJoin(string tableName, string leftField, string rightField)
		{
			// RIGHT JOIN form, built the same way.
			return AddJoin("RIGHT JOIN", tableName, leftField, rightField);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TQuery AddRightJoin(IEntitySqlStore table, string leftField, string rightField)
		{
			return AddJoin("RIGHT JOIN", table, leftField, rightField);
		}

		public TQuery AddJoin(string joinType, string tableName, string leftField, string rightField)
		{
			// All four arguments go through Contract.NotNull before Joins is changed.
			Contract.NotNull(joinType, nameof(joinType));
			Contract.NotNull(tableName, nameof(tableName));
			Contract.NotNull(leftField, nameof(leftField));
			Contract.NotNull(rightField, nameof(rightField));

			// The first join starts the string, and later joins are separated by a space. Two
			// calls give INNER JOIN A ON A.Id=B.AId LEFT JOIN C ON C.Id=A.CId.
			this.Joins = String.IsNullOrEmpty(this.Joins) ? joinType : this.Joins + " " + joinType;
			// The ON clause is always a single equality, leftField=rightField, and the names are
			// inserted verbatim.
			this.Joins = this.Joins + " " + tableName + " ON " + leftField + "=" + rightField;
			return (TQuery)this;
		}

		public TQuery AddJoin(string joinType, IEntitySqlStore table, string leftField, string rightField)
		{
			Contract.NotNull(joinType, nameof(joinType));
			Contract.NotNull(table, nameof(table));
			Contract.NotNull(leftField, nameof(leftField));
			Contract.NotNull(rightField, nameof(rightField));

			this.Joins = String.IsNullOrEmpty(this.Joins) ? joinType : this.Joins + " " + joinType;
			// Same layout as the string form, with the table name read from the store object.
			this.Joins = this.Joins + " " + table.TableName + " ON " + leftField + "=" + rightField;
			return (TQuery)this;
		}

		/// <summary>
		/// True only when at least one condition has been added since construction or since the
		/// last Clear.
		/// </summary>
		public bool HasWhere => this.Where != null && this.Where.Count > 0;

		/// <summary>
		/// Contains only the combined conditions from ToString; neither the WHERE keyword nor Joins
		/// is included.
		/// </summary>
		public string RawSql => this.ToString();

		public override string ToString()
		{
			var conds = this.Where;
			// No conditions, whether none were added or Clear was called, give an empty string
			// rather than null.
			if (conds == null || conds.Count == 0)
			{
				return string.Empty;
			}

			if (conds.Count == 1)
			{
				// A single condition is returned as the stored string itself, with no join.
				return conds[0];
			}

			// The conditions are joined with AND and are not wrapped in parentheses, so ["a=1",
			// "b=2"] gives a=1 AND b=2. Grouping for OR comes from AddWhereOR.
			return String.Join(Tokens.AND, conds);
		}

	}

}
