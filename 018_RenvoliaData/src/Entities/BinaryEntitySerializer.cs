/*
 * Converts entities to and from a binary format through BinarySerializationWriter and
 * BinarySerializationReader, framing each payload as a stream that holds one entity or an array of
 * entities. Entities implementing IBinarySerializable write and read themselves, and all others
 * are walked field by field through IEntityInfo. In compact mode fields go out by position with
 * nulls included, and on read their count must match exactly; in named mode each non-null field is
 * preceded by its name and is set by name on read.
 */
using System.IO;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;

namespace Renvolia.Data.Entities
{

	public static class BinaryEntitySerializer
	{

		public static byte[] Serialize(IEntityInfo entity, BinarySerializationMode mode)
		{
			Contract.NotNull(entity, "entity");

			using (var stream = new MemoryStream(512))
			{
				using (var writer = new BinarySerializationWriter(stream))
				{
					writer.BeginStream();
					SerializeTo(entity, writer, mode);
					writer.EndStream();
				}
				// The array is read after the writer's using block ends; MemoryStream.ToArray
				// still returns the contents once the stream is closed.
				return stream.ToArray();
			}
		}

		public static byte[] Serialize(ICollection<IEntityInfo> entities, BinarySerializationMode mode)
		{
			Contract.NotNull(entities, "entities");

			using (var stream = new MemoryStream(16 * 1024))
			{
				using (var writer = new BinarySerializationWriter(stream))
				{
					writer.BeginStream();
					SerializeTo(entities, writer, mode);
					writer.EndStream();
				}
				return stream.ToArray();
			}
		}

		public static void SerializeTo(ICollection<IEntityInfo> entities, BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(entities, "entities");
			Contract.NotNull(writer, "writer");

			// The element count is written first from entities.Count, and the readers use it to
			// size and drive their loops.
			writer.BeginArray(entities.Count);
			foreach (var entity in entities)
			{
				SerializeTo(entity, writer, mode);
			}
			writer.EndArray();
		}

		public static void SerializeTo(IEntityInfo entity, BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(entity, "entity");
			Contract.NotNull(writer, "writer");

			var bin = entity as IBinarySerializable;
			if (bin != null)
			{
				bin.SerializeToBinary(writer, mode);
				return;
			}

			bool compact = mode == BinarySerializationMode.Compact;
			int nb = entity.GetFieldsCount();
			if (compact)
			{
				writer.BeginEntity(nb);
			}
			else
			{
				writer.BeginEntity(entity.GetEntityName(), nb);
			}

			for (int i = 0; i < nb; i++)
			{
				var value = entity.GetField(i);
				if (!compact)
				{
					// Named mode leaves out null fields, but the header still announces nb. With 5
					// fields of which 2 are null, the header says 5 and only 3 name/value pairs
					// follow before the entity end.
					if (value == null) continue;
					writer.WriteFieldName(entity.GetFieldName(i));
				}
				writer.WriteFieldValue(value);

			}

			writer.EndEntity();
		}

		public static TEntityInfo Deserialize<TEntityInfo>(byte[] buffer)
			where TEntityInfo : IEntityInfo, new()
		{
			Contract.NotNull(buffer, "buffer");

			using (var reader = new BinarySerializationReader(buffer))
			{
				// This overload opens and closes the stream frame itself, so the buffer must hold
				// exactly one entity wrapped by BeginStream/EndStream.
				return Deserialize<TEntityInfo>(reader);
			}
		}

		public static TEntityInfo Deserialize<TEntityInfo>(BinarySerializationReader reader)
			where TEntityInfo : IEntityInfo, new()
		{
			Contract.NotNull(reader, "reader");

			reader.OpenStream();
			var entity = new TEntityInfo();
			DeserializeFrom(reader, entity);
			reader.CloseStream();

			return entity;
		}

		public static List<TEntityInfo> DeserializeArray<TEntityInfo>(byte[] buffer)
			where TEntityInfo : IEntityInfo, new()
		{
			Contract.NotNull(buffer, "buffer");

			var list = default(List<TEntityInfo>);
			using (var reader = new BinarySerializationReader(buffer))
			{
				reader.OpenStream();
				int n = reader.OpenArray();
				list = new List<TEntityInfo>(n);
				for (int i = 0; i < n; i++)
				{
					var entity = new TEntityInfo();
					DeserializeFrom(reader, entity);
					list.Add(entity);
				}
				reader.CloseArray();
				reader.CloseStream();
			}
			return list;
		}

		/// <summary>
		/// This runs lazily as an iterator. The reader is created on the first MoveNext, each
		/// entity is yielded as soon as it is read, and CloseArray/CloseStream run only if
		/// enumeration reaches the end, so the stream must stay open until then.
		/// </summary>
		public static IEnumerable<TEntityInfo> DeserializeStream<TEntityInfo>(Stream stream)
			 where TEntityInfo : IEntityInfo, new()
		{
			Contract.NotNull(stream, "stream");

			using (var reader = new BinarySerializationReader(stream))
			{
				reader.OpenStream();
				int n = reader.OpenArray();
				for (int i = 0; i < n; i++)
				{
					var entity = new TEntityInfo();
					DeserializeFrom(reader, entity);
					yield return entity;
				}
				reader.CloseArray();
				reader.CloseStream();
			}
		}

		public static void DeserializeFrom(BinarySerializationReader reader, IEntityInfo entity)
		{
			Contract.NotNull(reader, "reader");
			Contract.NotNull(entity, "entity");

			var bin = entity as IBinarySerializable;
			if (bin != null)
			{
				bin.DeserializeFromBinary(reader);
				return;
			}

			string name = null;
			bool end = false;

			var mode = reader.OpenEntity(entity.GetEntityName());
			bool compact = mode == BinarySerializationMode.Compact;

			int count = reader.ReadCounter();
			int nb = entity.GetFieldsCount();

			// Compact data carries no names, so any other count would shift every value onto the
			// wrong field.
			if (compact && count != nb) throw new InvalidOperationException("The number of fields does not match");
			if (!compact && count > nb) throw new InvalidOperationException("There are more fields than expected");

			for (int i = 0; i < count; i++)
			{
				if (!compact)
				{
					var type = reader.ReadType();
					if (type == BinaryType.EndOfEntity)
					{
						// ReadType has already consumed the end marker, so CloseEntity is skipped
						// below; this is the path taken when null fields were left out on write.
						end = true;
						break;
					}
					if (type != BinaryType.FieldName) throw new InvalidOperationException("Expected BinaryType.Property not found");
					name = reader.ReadString();
				}

				var value = reader.ReadField();
				// Null values are not written back, so the field keeps whatever the fresh instance
				// set.
				if (value != null)
				{
					if (compact)
					{
						entity.SetField(i, value);
					}
					else
					{
						entity.SetField(name, value);
					}
				}
			}

			if (!end) reader.CloseEntity();
		}

	}

}
