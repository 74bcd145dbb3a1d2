/*
 * Writes entities, arrays and fields as a stream of tokens, each a one-byte BinaryType tag
 * followed by an optional payload. This is the format that BinarySerializationReader parses.
 * Callers wrap output in BeginStream and EndStream, and each entity in BeginEntity and EndEntity
 * with WriteField calls in between. WriteField overloads for nullable values write nothing at all
 * when the value is null, so a reader meets only the fields that are present before EndOfEntity.
 * Integer values are stored at the smallest width that the range checks allow, and the tag records
 * that width.
 */
#nullable enable

namespace Renvolia.Data.Entities
{
	using System;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;

	public class BinarySerializationWriter : IDisposable
	{

		/// <summary>
		/// Owned by this instance and closed in Dispose.
		/// </summary>
		private readonly BinaryWriter m_writer;

		public BinarySerializationWriter(Stream stream)
			: this(new BinaryWriter(stream))
		{
		}

		public BinarySerializationWriter(BinaryWriter writer)
		{
			Contract.NotNull(writer);

			m_writer = writer;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_writer.Close();
			}
		}

		/// <summary>
		/// Bytes written straight to this writer carry no type tag, so the reader must know to
		/// expect them.
		/// </summary>
		public BinaryWriter Writer => m_writer;

		#region Low Level Methods...

		public void WriteType(BinaryType type)
		{
			m_writer.Write((byte)type);
		}

		/// <summary>
		/// Written as an unsigned 16-bit value, so only counts from 0 to 65535 read back unchanged.
		/// </summary>
		public void WriteCounter(int value)
		{
			m_writer.Write((ushort)value);
		}

		/// <summary>
		/// A UInt16 byte length and then the UTF-8 bytes, with no type tag. The length counts
		/// bytes, not characters.
		/// </summary>
		public void WriteName(string name)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(name);
			m_writer.Write((ushort)bytes.Length);
			m_writer.Write(bytes);
		}

		#endregion

		#region Write<Type> ...

		/// <summary>
		/// A null value writes the Null tag; otherwise the String tag comes before the same payload
		/// that WriteName uses.
		/// </summary>
		public void Write(string? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			WriteType(BinaryType.String);

			byte[] bytes = Encoding.UTF8.GetBytes(value);
			m_writer.Write((ushort)bytes.Length);
			m_writer.Write(bytes);
		}

		/// <summary>
		/// A null value skips both the name and the value, so the field is left out of the output.
		/// </summary>
		public void WriteField(string name, string? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value);
		}

		public void Write(DateTime value)
		{
			// DateTime.MinValue is written as the Null tag, so it reads back as null.
			if (value == DateTime.MinValue)
			{
				WriteType(BinaryType.Null);
				return;
			}

			WriteType(BinaryType.DateTime);
			m_writer.Write(value.Ticks);
		}

		public void Write(DateTime? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, DateTime value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, DateTime? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		/// <summary>
		/// TimeSpan.MinValue is treated the same way DateTime.MinValue is and written as Null.
		/// </summary>
		public void Write(TimeSpan value)
		{
			if (value == TimeSpan.MinValue)
			{
				WriteType(BinaryType.Null);
				return;
			}

			WriteType(BinaryType.TimeSpan);
			m_writer.Write(value.Ticks);
		}

		public void Write(TimeSpan? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, TimeSpan value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, TimeSpan? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		public void Write(bool value)
		{
			WriteType(value ? BinaryType.BooleanTrue : BinaryType.BooleanFalse);
		}

		/// <summary>
		/// Writes only a tag: BooleanTrue, BooleanFalse or Null.
		/// </summary>
		public void Write(bool? value)
		{
			WriteType(value != null ? (value.Value ? BinaryType.BooleanTrue : BinaryType.BooleanFalse) : BinaryType.Null);
		}

		public void WriteField(string name, bool value)
		{
			WriteFieldName(name);
			WriteType(value ? BinaryType.BooleanTrue : BinaryType.BooleanFalse);
		}

		public void WriteField(string name, bool? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			this.Write(value.Value);
		}

		/// <summary>
		/// Non-negative values below 256 use one unsigned byte. Otherwise values whose magnitude is
		/// below 32767 use a signed short. Example: 200 becomes Int_Byte, -5 and 300 become
		/// Int_Int16, and 40000 becomes Int_Int32.
		/// </summary>
		public void Write(int value)
		{
			// The magnitude is computed in long so that negating int.MinValue does not overflow.
			long l = value < 0 ? -((long)value) : value;
			if (value >= 0 && l < 256)
			{ // use byte
				WriteType(BinaryType.Int_Byte);
				m_writer.Write((byte)value);
			}
			else if (l < (1 << 15) - 1)
			{ // use signed short
				WriteType(BinaryType.Int_Int16);
				m_writer.Write((short)value);
			}
			else
			{ // use int
				WriteType(BinaryType.Int_Int32);
				m_writer.Write(value);
			}
		}

		public void Write(int? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, int value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, int? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		/// <summary>
		/// The same rule as for int, with one more step: magnitudes below 2147483647 use Int32 and
		/// anything larger uses Int64. Example: 5000000000 becomes Long_Int64.
		/// </summary>
		public void Write(long value)
		{
			long l = value < 0 ? -value : value;
			if (value >= 0 && l < 256)
			{ // use byte
				WriteType(BinaryType.Long_Byte);
				m_writer.Write((byte)value);
			}
			else if (l < (1L << 15) - 1)
			{ // use signed short
				WriteType(BinaryType.Long_Int16);
				m_writer.Write((short)value);
			}
			else if (l < (1L << 31) - 1)
			{ // use int
				WriteType(BinaryType.Long_Int32);
				m_writer.Write((int)value);
			}
			else
			{ // use long
				WriteType(BinaryType.Long_Int64);
				m_writer.Write(value);
			}
		}

		public void Write(long? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, long value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, long? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		public void Write(float value)
		{
			WriteType(BinaryType.Single);
			m_writer.Write(value);
		}

		public void Write(float? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, float value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, float? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		public void Write(double value)
		{
			WriteType(BinaryType.Double);
			m_writer.Write(value);
		}

		public void Write(double? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, double value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, double? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		/// <summary>
		/// Writes the 16 bytes from Guid.ToByteArray, which ReadGuid passes back to the Guid
		/// constructor.
		/// </summary>
		public void Write(Guid value)
		{
			WriteType(BinaryType.Guid);
			m_writer.Write(value.ToByteArray());
		}

		public void Write(Guid? value)
		{
			if (value == null)
			{
				WriteType(BinaryType.Null);
				return;
			}

			this.Write(value.Value);
		}

		public void WriteField(string name, Guid value)
		{
			WriteFieldName(name);
			Write(value);
		}

		public void WriteField(string name, Guid? value)
		{
			if (value == null) return;

			WriteFieldName(name);
			Write(value.Value);
		}

		#endregion

		#region Begin/End Stream ...

		/// <summary>
		/// The byte 1 after the tag is the format version that OpenStream requires.
		/// </summary>
		public void BeginStream()
		{
			WriteType(BinaryType.Stream);
			m_writer.Write((byte)1);
		}

		public void EndStream()
		{
			WriteType(BinaryType.EndOfStream);
		}

		#endregion

		#region Begin/End Entity...

		/// <summary>
		/// Compact form: the tag and field count only, with no name. The reader then needs the
		/// count to match exactly.
		/// </summary>
		public void BeginEntity(int fieldsCount)
		{
			WriteType(BinaryType.EntityCompact);
			WriteCounter(fieldsCount);
		}

		/// <summary>
		/// Full form adds the entity name, which OpenEntity compares to the name the caller
		/// expects.
		/// </summary>
		public void BeginEntity(string name, int fieldsCount)
		{
			Contract.NotNull(name);

			WriteType(BinaryType.EntityFull);
			WriteName(name);
			WriteCounter(fieldsCount);
		}

		public void EndEntity()
		{
			WriteType(BinaryType.EndOfEntity);
		}

		#endregion

		#region Write Field...

		/// <summary>
		/// A null name writes only the value, which suits array items.
		/// </summary>
		public void WriteField(string? name, object? value)
		{
			if (name != null) WriteFieldName(name);
			WriteFieldValue(value);
		}

		public void WriteFieldName(string name)
		{
			WriteType(BinaryType.FieldName);
			WriteName(name);
		}

		/// <summary>
		/// Dispatches on the runtime type. Types not listed, such as short or decimal, throw.
		/// </summary>
		public void WriteFieldValue(object? value)
		{
			switch(value)
			{
				case null: WriteType(BinaryType.Null); return;
				case string s: Write(s); return;
				case bool b: Write(b); return;
				case int n: Write(n); return;
				case long l: Write(l); return;
				case DateTime dt: Write(dt); return;
				case float f: Write(f); return;
				case double d: Write(d); return;
				case Guid g: Write(g); return;
				case TimeSpan ts: Write(ts); return;
			}
			throw new InvalidOperationException("Unsupported field value type " + value.GetType().Name);
		}

		#endregion

		#region Begin/End Array...

		public void BeginArray(int count)
		{
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), count, "Item count cannot be below zero");

			WriteType(BinaryType.Array);
			WriteCounter(count);
		}

		public void EndArray()
		{
			WriteType(BinaryType.EndOfArray);
		}

		#endregion

	}

}
