/*
 * Converts a file type tag plus a list of FilePart records into a compact binary form and back.
 * SerializeTo writes a one-byte type, an Int32 part count, then each part through SerializePartTo.
 * Deserialize reads those fields in the same order and calls DeserializePart once per counted
 * part. The write and read halves must stay in step: a field added, removed or reordered on one
 * side only shifts every later byte and garbles the result.
 */
namespace Renvolia.HAL.FileAccess
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;

	public class SerializableNWE
	{
		public List<FilePart> Parts { get; }

		public NoWriteEditableFileType Type { get; }

		public SerializableNWE(NoWriteEditableFileType type, FilePart[] parts)
		{
			this.Type = type;
			// The array is copied into a new list, so later changes to the caller's array do not
			// reach Parts; a null array makes the List constructor throw.
			this.Parts = new List<FilePart>(parts);
		}

		public void SerializeTo(Stream stream)
		{
			Contract.NotNull(stream, nameof(stream));

			if (!stream.CanWrite)
			{
				throw new InvalidOperationException("Cannot serialize in a non writable stream...");
			}

			// leaveOpen is true, so disposing the writer flushes it but leaves the caller's stream
			// open for further use.
			using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				writer.Write((byte) this.Type);
				writer.Write(this.Parts.Count);

				foreach (var part in this.Parts)
				{
					this.SerializePartTo(writer, part);
				}
			}
		}

		public static SerializableNWE Deserialize(Stream stream)
		{
			Contract.NotNull(stream, nameof(stream));
			if (!stream.CanRead)
			{
				throw new InvalidOperationException("Cannot deserialize from non readable stream...");
			}

			using (var reader = new BinaryReader(stream))
			{
				var type = (NoWriteEditableFileType) reader.ReadByte();
				var count = reader.ReadInt32();
				FilePart[] parts = new FilePart[count];

				for (int i = 0; i < count; i++)
				{
					var part = DeserializePart(reader);
					parts[i] = part;
				}

				return new SerializableNWE(type, parts);
			}
		}

		public void SerializePartTo(BinaryWriter writer, FilePart part)
		{
			writer.Write(part.Begin);
			writer.Write(part.Length);
			writer.Write(part.DataOffset);
			writer.Write(part.DataLength);

			// The flag keeps null apart from an empty array: empty Data is written with length 0
			// and reads back as an empty array, while null writes no length and reads back as
			// null.
			var hasData = part.Data != null;
			writer.Write(hasData);
			if (hasData)
			{
				var length = part.Data.Length;
				writer.Write(length);
				writer.Write(part.Data);
			}
		}

		public static FilePart DeserializePart(BinaryReader reader)
		{
			// Starts from default(FilePart) and fills each field in exactly the order
			// SerializePartTo wrote them: four Int64 values, the flag, then the optional length
			// and bytes.
			FilePart part = default(FilePart);
			part.Begin = reader.ReadInt64();
			part.Length = reader.ReadInt64();
			part.DataOffset = reader.ReadInt64();
			part.DataLength = reader.ReadInt64();
			var hasData = reader.ReadBoolean();
			if (hasData)
			{
				var length = reader.ReadInt32();
				part.Data = reader.ReadBytes(length);
			}
			else
			{
				part.Data = null;
			}

			return part;
		}
	}
}
