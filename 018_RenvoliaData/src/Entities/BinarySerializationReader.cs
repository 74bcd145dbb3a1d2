/*
 * Reads back a stream of tokens in which each value starts with a one-byte BinaryType tag, through
 * a BinaryReader that this instance holds and closes when disposed. The plain Read methods read
 * only a payload. The ReadField methods first read the tag and check it, return null on a Null tag
 * where the result type is nullable, and throw InvalidOperationException on any other tag.
 * Structure calls must follow the order of the stream: OpenStream, then for each entity
 * OpenEntity, field names and values, and CloseEntity, with arrays inside OpenArray and
 * CloseArray, and finally CloseStream.
 */
#nullable enable

namespace Renvolia.Data.Entities
{
	using System;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;

	public class BinarySerializationReader : IDisposable
	{
		/// <summary>
		/// Every read advances this reader, so the methods must be called in the same order the
		/// values were written.
		/// </summary>
		private readonly BinaryReader m_reader;

		/// <summary>
		/// The MemoryStream is created read-only over the given array.
		/// </summary>
		public BinarySerializationReader(byte[] data)
			: this(new BinaryReader(new MemoryStream(data, writable: false)))
		{
		}

		public BinarySerializationReader(Stream stream)
			: this(new BinaryReader(stream))
		{
		}

		/// <summary>
		/// All constructors end here, so a null reader is rejected no matter which overload was
		/// used.
		/// </summary>
		public BinarySerializationReader(BinaryReader reader)
		{
			Contract.NotNull(reader);
			m_reader = reader;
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
				// Closing the BinaryReader made by the byte[] or Stream overloads also closes the
				// stream under it.
				m_reader.Close();
			}
		}

		#region Read...

		/// <summary>
		/// The byte is cast without any check, so an unknown value only fails later, in a
		/// comparison or in the default case of ReadFieldValue.
		/// </summary>
		public BinaryType ReadType()
		{
			return (BinaryType)m_reader.ReadByte();
		}

		/// <summary>
		/// Returns the exception rather than throwing it, so callers write "throw
		/// FailUnexpectedType(...)" and the compiler sees that the path ends.
		/// </summary>
		public Exception FailUnexpectedType(BinaryType found, BinaryType expected)
		{
			return new InvalidOperationException("Read token of type " + found + " instead of expected type " + expected);
		}

		public void CheckNextIs(BinaryType type)
		{
			var foundType = this.ReadType();
			if (foundType != type) throw this.FailUnexpectedType(foundType, type);
		}

		/// <summary>
		/// Counters are unsigned 16-bit, so the result is always in 0..65535.
		/// </summary>
		public int ReadCounter()
		{
			return m_reader.ReadUInt16();
		}

		public string ReadFieldName()
		{
			this.CheckNextIs(BinaryType.FieldName);
			return this.ReadString();
		}

		/// <summary>
		/// Payload is a UInt16 byte count followed by that many UTF-8 bytes, with no leading type
		/// tag. For example 00 03 in little-endian order followed by three bytes gives a three-byte
		/// string.
		/// </summary>
		public string ReadString()
		{
			int len = m_reader.ReadUInt16();
			// A zero length returns the empty string without allocating a buffer.
			if (len == 0) return string.Empty;

			byte[] bytes = new byte[len];
			_ = m_reader.Read(bytes, 0, bytes.Length);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Unlike ReadString, this first consumes a tag, either String or Null.
		/// </summary>
		public string? ReadFieldString()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.String) return this.ReadString();

			throw this.FailUnexpectedType(type, BinaryType.String);
		}

		/// <summary>
		/// The Int64 is taken as raw ticks. The Kind is Unspecified because no kind is stored.
		/// </summary>
		public DateTime ReadDateTime()
		{
			return new DateTime(m_reader.ReadInt64());
		}

		/// <summary>
		/// The Null tag is not accepted here, so a field written as Null, which the writer does for
		/// DateTime.MinValue, needs ReadFieldDateTimeNullable.
		/// </summary>
		public DateTime ReadFieldDateTime()
		{
			this.CheckNextIs(BinaryType.DateTime);
			return this.ReadDateTime();
		}

		public DateTime? ReadFieldDateTimeNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.DateTime) return this.ReadDateTime();

			throw this.FailUnexpectedType(type, BinaryType.DateTime);
		}

		public TimeSpan ReadTimeSpan()
		{
			return TimeSpan.FromTicks(m_reader.ReadInt64());
		}

		public TimeSpan ReadFieldTimeSpan()
		{
			this.CheckNextIs(BinaryType.TimeSpan);
			return this.ReadTimeSpan();
		}

		public TimeSpan? ReadFieldTimeSpanNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.TimeSpan) return this.ReadTimeSpan();

			throw this.FailUnexpectedType(type, BinaryType.TimeSpan);
		}

		/// <summary>
		/// The value is carried by the tag itself and no payload byte follows.
		/// </summary>
		public bool ReadFieldBoolean()
		{
			var type = this.ReadType();
			if (type == BinaryType.BooleanFalse) return false;
			if (type == BinaryType.BooleanTrue) return true;

			// Either boolean tag is accepted, but the error message names BooleanFalse as the
			// expected type.
			throw this.FailUnexpectedType(type, BinaryType.BooleanFalse);
		}

		public bool? ReadFieldBooleanNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.BooleanFalse) return false;
			if (type == BinaryType.BooleanTrue) return true;

			throw this.FailUnexpectedType(type, BinaryType.BooleanFalse);
		}

		public int ReadInt()
		{
			return m_reader.ReadInt32();
		}

		public long ReadLong()
		{
			return m_reader.ReadInt64();
		}

		public byte ReadByte()
		{
			return m_reader.ReadByte();
		}

		public short ReadShort()
		{
			return m_reader.ReadInt16();
		}

		/// <summary>
		/// Accepts any of the three widths the writer may pick for an int. Int_Byte is read as an
		/// unsigned byte (0..255) and Int_Int16 as a signed short, then both are widened to int.
		/// </summary>
		public int ReadFieldInt()
		{
			var type = this.ReadType();
			switch (type)
			{
				case BinaryType.Int_Byte:
					return this.ReadByte();
				case BinaryType.Int_Int16:
					return this.ReadShort();
				case BinaryType.Int_Int32:
					return this.ReadInt();
			}

			throw new InvalidOperationException("Read token " + type + " instead of expected int type (32 bits)");
		}

		public int? ReadFieldIntNullable()
		{
			var type = this.ReadType();
			switch (type)
			{
				case BinaryType.Null:
					return null;
				case BinaryType.Int_Byte:
					return this.ReadByte();
				case BinaryType.Int_Int16:
					return this.ReadShort();
				case BinaryType.Int_Int32:
					return this.ReadInt();
			}

			throw new InvalidOperationException("Read token " + type + " instead of expected int type (32 bits)");
		}

		/// <summary>
		/// Uses the Long_* tags, which are separate from the Int_* tags, so an int field cannot be
		/// read with this method.
		/// </summary>
		public long ReadFieldLong()
		{
			var type = this.ReadType();
			switch (type)
			{
				case BinaryType.Long_Byte:
					return this.ReadByte();
				case BinaryType.Long_Int16:
					return this.ReadShort();
				case BinaryType.Long_Int32:
					return this.ReadInt();
				case BinaryType.Long_Int64:
					return this.ReadLong();
			}

			throw new InvalidOperationException("Read token " + type + " instead of expected long type (64 bits)");
		}

		public long? ReadFieldLongNullable()
		{
			var type = this.ReadType();
			switch (type)
			{
				case BinaryType.Null:
					return null;
				case BinaryType.Long_Byte:
					return this.ReadByte();
				case BinaryType.Long_Int16:
					return this.ReadShort();
				case BinaryType.Long_Int32:
					return this.ReadInt();
				case BinaryType.Long_Int64:
					return this.ReadLong();
			}

			throw new InvalidOperationException("Read token " + type + " instead of expected long type (64 bits)");
		}

		public float ReadFloat()
		{
			return m_reader.ReadSingle();
		}

		public float ReadFieldFloat()
		{
			this.CheckNextIs(BinaryType.Single);
			return this.ReadFloat();
		}

		public float? ReadFieldFloatNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.Single) return this.ReadFloat();

			throw this.FailUnexpectedType(type, BinaryType.Single);
		}

		public double ReadDouble()
		{
			return m_reader.ReadDouble();
		}

		public double ReadFieldDouble()
		{
			this.CheckNextIs(BinaryType.Double);
			return this.ReadDouble();
		}

		public double? ReadFieldDoubleNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.Double) return this.ReadDouble();

			throw this.FailUnexpectedType(type, BinaryType.Double);
		}

		/// <summary>
		/// Reads exactly the 16 bytes in Guid.ToByteArray order, which matches what the writer
		/// emits.
		/// </summary>
		public Guid ReadGuid()
		{
			byte[] bytes = new byte[16];
			m_reader.Read(bytes, 0, 16);
			return new Guid(bytes);
		}

		public Guid ReadFieldGuid()
		{
			this.CheckNextIs(BinaryType.Guid);
			return this.ReadGuid();
		}

		public Guid? ReadFieldGuidNullable()
		{
			var type = this.ReadType();
			if (type == BinaryType.Null) return null;
			if (type == BinaryType.Guid) return this.ReadGuid();

			throw this.FailUnexpectedType(type, BinaryType.Guid);
		}

		/// <summary>
		/// The Stream tag is followed by a one-byte format version, and only version 1 is accepted.
		/// </summary>
		public void OpenStream()
		{
			this.CheckNextIs(BinaryType.Stream);
			int version = m_reader.ReadByte();
			if (version != 1) throw new InvalidOperationException("Invalid stream version number " + version);
		}

		public void CloseStream()
		{
			this.CheckNextIs(BinaryType.EndOfStream);
		}

		/// <summary>
		/// Returns the element count written by BeginArray. The caller reads that many items and
		/// then calls CloseArray.
		/// </summary>
		public int OpenArray()
		{
			this.CheckNextIs(BinaryType.Array);
			return this.ReadCounter();
		}

		public void CloseArray()
		{
			this.CheckNextIs(BinaryType.EndOfArray);
		}

		/// <summary>
		/// EntityFull carries the entity name, which must equal the given name exactly (ordinal).
		/// EntityCompact carries no name, so the name argument is not checked in that case.
		/// </summary>
		public BinarySerializationMode OpenEntity(string name)
		{
			var type = this.ReadType();
			if (type != BinaryType.EntityCompact && type != BinaryType.EntityFull)
			{
				throw new InvalidOperationException("Expected BinaryType.EntityFull or EntityCompact not found");
			}

			if (type == BinaryType.EntityFull)
			{
				var found = this.ReadString();
				if (name != found) throw new InvalidOperationException($"Found a '{found}' entity while trying to read a '{name}'");
				return BinarySerializationMode.Full;
			}

			return BinarySerializationMode.Compact;
		}

		/// <summary>
		/// Also reads the field counter that follows the header. In Full mode the stored count may
		/// be less than or equal to fieldsCount, for example 3 stored against 5 expected passes.
		/// Compact mode needs an exact match.
		/// </summary>
		public BinarySerializationMode OpenEntity(string name, int fieldsCount)
		{
			var mode = this.OpenEntity(name);
			int found = this.ReadCounter();
			if (mode == BinarySerializationMode.Full)
			{
				if (found > fieldsCount) throw new InvalidOperationException("Was expecting at most " + fieldsCount + " fields for a 'Dummy1EntityInfo' entity, but got " + found);
			}
			else
			{
				if (fieldsCount != found) throw new InvalidOperationException("Was expecting " + fieldsCount + " fields, but got only " + found);
			}
			return mode;
		}

		public void CloseEntity()
		{
			this.CheckNextIs(BinaryType.EndOfEntity);
		}

		/// <summary>
		/// Drives the loop over named fields: it returns null once EndOfEntity has been read, which
		/// also consumes that tag, so CloseEntity must not be called afterwards.
		/// </summary>
		public string? ReadNextFieldName()
		{
			BinaryType type = this.ReadType();
			if (type == BinaryType.EndOfEntity) return null;
			if (type != BinaryType.FieldName) throw this.FailUnexpectedType(type, BinaryType.FieldName);

			return this.ReadString();
		}

		/// <summary>
		/// Reads the tag and the value in one call. Used when the field type is not known in
		/// advance.
		/// </summary>
		public object? ReadField()
		{
			return ReadFieldValue(this.ReadType());
		}

		public object? ReadFieldValue(BinaryType type)
		{
			switch (type)
			{
				case BinaryType.Null:
					return null;
				case BinaryType.String:
					return this.ReadString();
				case BinaryType.BooleanTrue:
					return true;
				case BinaryType.BooleanFalse:
					return false;
				// The boxed type follows the tag family: Int_* tags give a boxed int and Long_*
				// tags give a boxed long, even when only one byte was stored.
				case BinaryType.Int_Byte:
					return (int)this.ReadByte();
				case BinaryType.Int_Int16:
					return (int)this.ReadShort();
				case BinaryType.Int_Int32:
					return this.ReadInt();
				case BinaryType.Long_Byte:
					return (long)this.ReadByte();
				case BinaryType.Long_Int16:
					return (long)this.ReadShort();
				case BinaryType.Long_Int32:
					return (long)this.ReadInt();
				case BinaryType.Long_Int64:
					return this.ReadLong();
				case BinaryType.DateTime:
					return this.ReadDateTime();
				case BinaryType.TimeSpan:
					return this.ReadTimeSpan();
				case BinaryType.Guid:
					return this.ReadGuid();
				case BinaryType.Single:
					return this.ReadFloat();
				case BinaryType.Double:
					return this.ReadDouble();
				default:
					throw new InvalidOperationException("Unknown field type " + type);
			}
		}

		#endregion

	}
}
