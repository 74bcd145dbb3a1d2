/*
 * Assembles one delimited text line at a time in a StringBuilder, adding fields left to right with
 * the separator placed before every field but the first. Reset must run before any field is added:
 * it derives the separator, quote, culture and date format from Target and creates the buffer. The
 * CurrentLine setter is the only member that calls Reset on demand. Typed Add overloads turn each
 * value into text, map sentinels and nulls to an empty field, and quote only strings, while
 * AddObject dispatches boxed values to them. Commit and Next clear the line for the next row, and
 * Dispose drops the buffer until Reset runs again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace Renvolia.Serialization.Csv
{
	public abstract class CsvWriter : IFlatFileWriter, IDisposable
	{

		#region Private Members...

		/// <summary>
		/// Null until Reset runs, and null again after Dispose; every Add writes into it.
		/// </summary>
		protected StringBuilder m_line;

		protected char m_sep;             // separateur de champs

		protected char m_quote;           // caractère de protection

		protected string m_quoteAsString; // caractère de protection (version string pour concatenes substrings)

		protected string m_quoteDouble;   // double caractères de protection

		/// <summary>
		/// True until the first field of the current line is written; it decides whether a
		/// separator goes before the next field.
		/// </summary>
		protected bool m_first = true;    // indique si on est au premier champs

		/// <summary>
		/// Format string for DateTime fields, taken from Target by Reset.
		/// </summary>
		protected string m_date;          // format de traduction pour les dates

		/// <summary>
		/// Holds the already quoted and joined header text that SetHeaders produces.
		/// </summary>
		protected string m_header;        // première ligne

		/// <summary>
		/// Only Reset reads this, so a change to Target takes effect on the next Reset.
		/// </summary>
		protected CsvTarget m_target = CsvTarget.SemicolonSeparated;

		protected CultureInfo m_culture = CultureInfo.InvariantCulture;

		#endregion

		public virtual void Start()
		{
		}

		/// <summary>
		/// Overwrites Separator and Quote with the target's defaults, so custom values must be set
		/// after it runs; it also replaces the buffer and loses any partial line.
		/// </summary>
		protected void Reset()
		{
			// series de methode rapide pour optenir les infos principales
			m_sep = CsvHelper.GetSeparator(m_target);
			m_quote = CsvHelper.GetQuote(m_target);
			m_quoteAsString = new string(m_quote, 1);
			m_quoteDouble = new string(m_quote, 2);

			m_culture = CsvHelper.GetCulture(m_target);
			m_date = CsvHelper.GetDateFormat(m_target);

			m_line = new StringBuilder();
			m_first = true;
		}

		#region IFlatFileWriter Membres...

		protected void Next()
		{
			// Clearing keeps the buffer's capacity for the next row.
			m_line.Clear();
			m_first = true;
		}

		/// <summary>
		/// In this class Commit only discards the line, so anything that needs its text must read
		/// CurrentLine before the base Commit runs.
		/// </summary>
		public virtual void Commit()
		{
			this.Next();
		}

		/// <summary>
		/// Returns null before Reset. Setting it replaces the whole line with the given text and
		/// clears m_first, so the next Add puts a separator after that text.
		/// </summary>
		public string CurrentLine
		{
			get { return m_line == null ? null : m_line.ToString(); }
			set
			{
				if(m_line == null)
					Reset();
				m_line.Clear();
				m_line.Append(value);
				m_first = false;
			}
		}

		public string Header
		{
			get { return m_header; }
		}

		public ICollection<string> GetHeaders()
		{
			if (String.IsNullOrEmpty(m_header))
				return null;

			int L = m_header.Length;
			// Undoes SetHeaders: with quote " and separator ;, the stored text "a";"b" loses its
			// outer quotes and splits on ";" into a and b. An empty collection stored as two
			// quotes comes back as one empty name, and a header without surrounding quotes is
			// split on the bare separator.
			if (m_header[0] == m_quote && m_header[L - 1] == m_quote)
			{ // il faut enlever les quotes qui traine
				return m_header.Substring(1, L - 2).Split(new[] { m_quoteAsString + m_sep + m_quoteAsString }, StringSplitOptions.None);
			}

			return m_header.Split(m_sep);
		}

		public void SetHeaders(ICollection<string> value)
		{
			if (value == null)
			{
				m_header = null;
				return;
			}

			// Uses the quote and separator in force at the time of the call, so call it after
			// Reset or after the setters.
			m_header = m_quote + string.Join(m_quoteAsString + m_sep + m_quoteAsString, value) + m_quote;
		}

		#endregion

		#region IFlatFileWriterWithSettings Membres

		public CsvTarget Target
		{
			get { return m_target; }
			set { m_target = value; }
		}

		public char Separator
		{
			get { return this.m_sep; }
			set { this.m_sep = value; }
		}

		/// <summary>
		/// Keeps the single and doubled string forms in step with the char, because AddQuotedField
		/// and the header code use all three.
		/// </summary>
		public char Quote
		{
			get { return this.m_quote; }
			set
			{
				this.m_quote = value;
				this.m_quoteAsString = new string(this.m_quote, 1);
				this.m_quoteDouble = new string(this.m_quote, 2);
			}
		}

		protected string m_true = "1";
		public string True
		{
			get { return this.m_true; }
			set { this.m_true = value; }
		}

		protected string m_false = "0";
		public string False
		{
			get { return this.m_false; }
			set { this.m_false = value; }
		}

		/// <summary>
		/// Sentinel shared by all integer overloads: a value equal to it is written as an empty
		/// field instead of a number.
		/// </summary>
		protected int m_nullInt = int.MinValue;
		public int NullInteger
		{
			get { return m_nullInt; }
			set { this.m_nullInt = value; }
		}

		#endregion

		#region Add basic fields...

		/// <summary>
		/// Writes the text as is, with no quoting or escaping, so callers pass only text that holds
		/// neither the separator nor the quote. A null value still adds the separator and so leaves
		/// an empty field.
		/// </summary>
		protected void AddNormalField(string value)
		{
			if (m_first)
			{
				m_first = false;
			}
			else
			{
				m_line.Append(m_sep);
			}

			if (value != null)
			{
				m_line.Append(value);
			}
		}

		protected void AddQuotedField(string value)
		{
			if (m_first)
			{
				m_first = false;
			}
			else
			{
				m_line.Append(m_sep);
			}

			if (value != null)
			{ // besoin de mettre des doubles quotes ?

				// Embedded quotes are doubled, so He said "hi" becomes "He said ""hi""".
				if (value.IndexOf(m_quote) >= 0)
				{ // on remplace les \" par des \"\"
					m_line.Append(m_quote).Append(value.Replace(m_quoteAsString, m_quoteDouble)).Append(m_quote);
				}
				else
				{
					m_line.Append(m_quote).Append(value).Append(m_quote);
				}

			}
		}

		#endregion

		#region Add...

		public void AddNull()
		{
			this.AddNormalField(null);
		}

		/// <summary>
		/// A null goes out unquoted as an empty field, while an empty string is written as two
		/// quotes, so readers can tell the two apart.
		/// </summary>
		public void Add(string value)
		{
			if (value == null)
			{
				this.AddNormalField(null);
			}
			else
			{
				this.AddQuotedField(value);
			}
		}

		/// <summary>Ajoute un champs peut contenir des valeurs contenant des mots réservés: True, False, et les nombres</summary>
		/// <param name="value">contenu brut du champs (SANS les quotes)</param>
		/// <example>AddNormalField("True")</example>
		/// <example>AddNormalField("123")</example>
		public void AddKeyword(string value)
		{
			this.AddNormalField(value);
		}

		/// <summary>
		/// SByte, Byte, Int16 and UInt16 are widened to int for this test, so with the default
		/// int.MinValue sentinel they are never blanked; only a NullInteger inside their range,
		/// such as 0, makes that value empty.
		/// </summary>
		public void Add(SByte value)
		{
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<SByte> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Byte value)
		{
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<Byte> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Int16 value)
		{
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<Int16> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(UInt16 value)
		{
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<UInt16> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Int32 value)
		{
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<Int32> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(UInt32 value)
		{
			// The sentinel is reinterpreted as unsigned in the default unchecked context, so with
			// int.MinValue the value 2147483648 is written as an empty field.
			if (value == (UInt32)m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<UInt32> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Int64 value)
		{
			// The sentinel widens to long, so by default only -2147483648 is blanked.
			if (value == m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<Int64> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(UInt64 value)
		{
			// The sentinel is sign-extended, so the default int.MinValue becomes
			// 18446744071562067968 here.
			if (value == (UInt64)m_nullInt)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<UInt64> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Single value)
		{
			// "R" gives text that parses back to the same value; the floating types have no null
			// sentinel.
			this.AddNormalField(value.ToString("R", m_culture));
		}

		public void Add(Nullable<Single> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Double value)
		{
			this.AddNormalField(value.ToString("R", m_culture));
		}

		public void Add(Nullable<Double> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Decimal value)
		{
			this.AddNormalField(value.ToString(m_culture));
		}

		public void Add(Nullable<Decimal> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		/// <summary>
		/// Writes the True or False text (by default 1 and 0) without quotes.
		/// </summary>
		public void Add(Boolean value)
		{
			this.AddNormalField(value ? m_true : m_false);
		}

		public void Add(Nullable<Boolean> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(DateTime value)
		{
			// DateTime.MinValue stands for a missing date and becomes an empty field; other dates
			// use the format chosen by Reset.
			if (value == DateTime.MinValue)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString(m_date, m_culture));
		}

		public void Add(Nullable<DateTime> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(TimeSpan value)
		{
			if (value == TimeSpan.MinValue)
			{
				this.AddNull();
				return;
			}
			// Written as a number of days, so 36 hours becomes 1.5.
			this.AddNormalField(value.TotalDays.ToString("R", m_culture));
		}

		public void Add(Nullable<TimeSpan> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Guid value)
		{
			// Guid.Empty is treated as missing.
			if (value == Guid.Empty)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString());
		}

		public void Add(Nullable<Guid> value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.Add(value.GetValueOrDefault());
		}

		public void Add(Version value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString());
		}

		public void Add(IPAddress value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			this.AddNormalField(value.ToString());
		}

		public void Add(Enum value)
		{
			// Writes the member name without quotes.
			this.AddNormalField(value.ToString());
		}

		public void AddObject(object value)
		{
			if (value == null)
			{
				this.AddNull();
				return;
			}
			// Checked before the TypeCode switch because an enum reports the TypeCode of its
			// underlying integer type and would otherwise be written as a number.
			if (value is Enum)
			{
				this.Add((Enum)value);
				return;
			}
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Empty: this.AddNull(); break;
				case TypeCode.DBNull: this.AddNull(); break;
				case TypeCode.Boolean: this.Add((Boolean)value); break;
				// A char goes through Add(string), so unlike numbers it is quoted.
				case TypeCode.Char: this.Add(((char)value).ToString()); break;
				case TypeCode.SByte: this.Add((SByte)value); break;
				case TypeCode.Byte: this.Add((Byte)value); break;
				case TypeCode.Int16: this.Add((Int16)value); break;
				case TypeCode.UInt16: this.Add((UInt16)value); break;
				case TypeCode.Int32: this.Add((Int32)value); break;
				case TypeCode.UInt32: this.Add((UInt32)value); break;
				case TypeCode.Int64: this.Add((Int64)value); break;
				case TypeCode.UInt64: this.Add((UInt64)value); break;
				case TypeCode.Single: this.Add((Single)value); break;
				case TypeCode.Double: this.Add((Double)value); break;
				case TypeCode.Decimal: this.Add((Decimal)value); break;
				case TypeCode.DateTime: this.Add((DateTime)value); break;
				case TypeCode.String: this.Add((string)value); break;
				// Types with TypeCode.Object are matched in this order. Anything else that
				// implements IFormattable is formatted with the writer's culture and quoted as a
				// string, and any other type throws FormatException.
				default:
				{
					if (value is IPAddress)
					{
						this.Add((IPAddress)value);
						break;
					}
					if (value is TimeSpan)
					{
						this.Add((TimeSpan)value);
						break;
					}
					if (value is Guid)
					{
						this.Add((Guid)value);
						break;
					}
					if (value is Version)
					{
						this.Add((Version)value);
						break;
					}
					IFormattable iformattable = value as IFormattable;
					if (iformattable != null)
					{
						this.Add(iformattable.ToString(null, m_culture));
						break;
					}
					throw new FormatException(String.Format("Unknown object type {0} for {1}", value.GetType().Name, value.ToString()));
				}
			}
		}

		public void AddObjects(object[] values)
		{
			// A null array throws, while null entries become empty fields.
			if (values == null) throw new ArgumentNullException("values");

			for (int i = 0; i < values.Length; i++)
			{
				AddObject(values[i]);
			}
		}
		#endregion

		#region IDisposable Members...

		public void Close()
		{
			this.Dispose(true);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Drops the buffer and culture without writing anything; an Add after this fails on the
		/// null buffer until Reset creates a new one.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			m_line = null;
			m_culture = null;
		}
		#endregion
	}

}
